/*
 * Turns word sequences into a bigram grammar in OpenFst text form and compiles it into a graph
 * file with an external tool. Each word becomes a node whose arcs go to the words that may follow
 * it, and all arcs out of a node share an equal cost. <unk> loops on itself and leads to each
 * sequence's first word. MakeBigramLanguageModel writes the text to a temp file, runs the graph
 * builder on it and returns the output path, which the caller then owns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace OblaRo.Transcripts.Gentle;

public static class LanguageModel
{
    public const string OovTerm = "<unk>";

    // Builds a bigram grammar over the word sequences as G.fst acceptor text.
    // The full transcript is allowed, plus <unk> and optional disfluencies.
    public static byte[] MakeBigramLmFst(IEnumerable<string> wordSequence, bool conservative = false, bool disfluency = false, IEnumerable<string> disfluencies = null)
    {
        // A null sequence becomes one empty sequence, which adds no arcs beyond the <unk>
        // self-loop.
        List<List<string>> wordSequences = new()
        {
            wordSequence?.ToList() ?? new List<string>()
        };
        return MakeBigramLmFst(wordSequences, conservative, disfluency, disfluencies);
    }

    public static byte[] MakeBigramLmFst(IEnumerable<IEnumerable<string>> wordSequences,
                                                bool conservative = false,
                                                bool disfluency = false,
                                                IEnumerable<string> disfluencies = null)
    {
        // A null disfluency list counts as empty. The graph is seeded with the <unk> self-loop,
        // which is the only arc when every sequence is empty.
        List<string> diFluencies = (disfluencies ?? []).ToList();

        // Build adjacency: word -> set of successor words
        var g = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal)
        {
            [OovTerm] = new(StringComparer.Ordinal) { OovTerm }
        };

        foreach (IEnumerable<string> wordSequence in wordSequences)
        {
            List<string> wSeq = (wordSequence?.ToList() ?? new List<string>());
            if (wSeq.Count == 0)
            {
                continue;
            }

            // Each sequence's first word becomes a successor of <unk>.
            string prevWord = wSeq[0];

            // Optional starts
            g[OovTerm].Add(prevWord);

            // With disfluency on, <unk> can go to each disfluency word, and each disfluency can go
            // to the first word and back to <unk>.
            if (disfluency)
            {
                foreach (string d in diFluencies)
                {
                    g[OovTerm].Add(d);
                }
                foreach (string d in diFluencies)
                {
                    if (!g.TryGetValue(d, out HashSet<string> set))
                    {
                        set = new HashSet<string>(StringComparer.Ordinal);
                        g[d] = set;
                    }

                    set.Add(prevWord);
                    g[d].Add(OovTerm);
                }
            }

            for (int i = 1; i < wSeq.Count; i++)
            {
                string currWord = wSeq[i];

                if (!g.TryGetValue(prevWord, out HashSet<string> s))
                {
                    s = new HashSet<string>(StringComparer.Ordinal);
                    g[prevWord] = s;
                }

                s.Add(currWord);
                // Conservative mode lets each word inside a sequence fall back to <unk>, which
                // raises its successor count and so its outgoing cost.
                if (conservative)
                {
                    s.Add(OovTerm);
                }

                // Disfluencies may sit between any two adjacent words: prev goes to each
                // disfluency, and each disfluency goes to the current word.
                if (disfluency)
                {
                    // from prev to each disfluency
                    foreach (string d in diFluencies)
                    {
                        s.Add(d);
                    }
                    // from each disfluency to curr
                    foreach (string d in diFluencies)
                    {
                        if (!g.TryGetValue(d, out HashSet<string> sd))
                        {
                            sd = new HashSet<string>(StringComparer.Ordinal);
                            g[d] = sd;
                        }

                        sd.Add(currWord);
                    }
                }

                prevWord = currWord;
            }

            if (!g.TryGetValue(prevWord, out HashSet<string> final))
            {
                final = new HashSet<string>(StringComparer.Ordinal);
                g[prevWord] = final;
            }

            // The last word of each sequence gets an arc back to <unk>.
            final.Add(OovTerm); // last -> <unk>
        }

        // Stable node name -> id mapping
        var nodeIds = new Dictionary<string, int>(StringComparer.Ordinal);
        // Ids start at 1 and follow first use during the sorted walk below, so the same grammar
        // always yields the same numbering.
        int GetNodeId(string word)
        {
            if (!nodeIds.TryGetValue(word, out int id))
            {
                id = nodeIds.Count + 1;
                nodeIds[word] = id;
            }
            return id;
        }

        // Sort by key for reproducibility
        var order = g.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();

        var sb = new StringBuilder(capacity: 1024);

        foreach (string w1 in order)
        {
            int id1 = GetNodeId(w1);
            HashSet<string> succ = g[w1];

            // The cost is -ln(1/n) for n successors, a uniform split. For ['the','cat'], <unk> has
            // successors <unk> and the, so both arcs cost 0.69314718, while the and cat each have
            // one successor and cost 0.
            double cost = succ.Count > 0 ? -Math.Log(1.0 / succ.Count) : 0.0;

            // Arc fields are src, dst, input label, output label and cost, separated by four
            // spaces, and both labels are the destination word. For ['the','cat'] the ids are
            // <unk>=1, the=2, cat=3, and the arcs are 1->1, 1->2, 3->1 and 2->3.
            foreach (string w2 in succ.OrderBy(k => k, StringComparer.Ordinal))
            {
                int id2 = GetNodeId(w2);
                // tab FST arc: src    dst    lhs    rhs    weight
                sb.Append(id1).Append("    ").Append(id2).Append("    ")
                  .Append(w2).Append("    ")
                  .Append(w2).Append("    ")
                  .Append(cost.ToString("0.########", CultureInfo.InvariantCulture))
                  .Append('\n');
            }
        }

        // Final line: number of nodes and terminal marker
        sb.Append(nodeIds.Count).Append("    0").Append('\n');

        // The text ends with a two-field line marking node nodeIds.Count, the last id given out,
        // as final with weight 0; for ['the','cat'] that is node 3.
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    // compiles the grammar into a persisted HCLG.fst which is loaded by the worker
    public static string MakeBigramLanguageModel(IEnumerable<string> kaldiSequence,
                                                IGentleResources resources,
                                                string tempFolderPath,
                                                bool conservative = false,
                                                bool disfluency = false,
                                                IEnumerable<string> disfluencies = null)
    {
        // Build adjacency graph
        byte[] fstBytes = MakeBigramLmFst(kaldiSequence, conservative, disfluency, disfluencies);

        // Paths
        string fstTxtPath = Path.Combine(tempFolderPath, $"fst_{Guid.NewGuid():N}.txt");
        // Random names let several graphs share one temp folder. The text file is removed in
        // finally, and the graph file only when a step throws.
        string hclgPath = Path.Combine(tempFolderPath, $"{Guid.NewGuid():N}_HCLG.fst");

        try
        {
            //  G.fst acceptor text write
            File.WriteAllBytes(fstTxtPath, fstBytes);


            // Launch `mkgraph.exe`
            // Required args: <path-to-graph-text> <path-to-hclg-out>
            var psi = new ProcessStartInfo
            {
                FileName = resources.MkgraphPath,
                Arguments = $"\"{fstTxtPath}\" \"{hclgPath}\"",

                UseShellExecute = false,
                RedirectStandardOutput = false,
                RedirectStandardError = true,   // capture diagnostics
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(resources.WorkerPath)
            };

            using Process proc = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start mkgraph process.");

            var stderr = new StringBuilder();
            // Stderr is gathered asynchronously and only read after a nonzero exit, as part of the
            // exception message.
            proc.ErrorDataReceived += (_, e) => { if (e.Data != null) stderr.AppendLine(e.Data); };
            proc.BeginErrorReadLine();

            // wait a finite time
            if (!proc.WaitForExit(60_000))
            {
                // The builder gets 60 seconds. On timeout it is killed and a TimeoutException is
                // thrown, which the catch below answers by removing any partial graph.
                try { proc.Kill(); } catch { /* ignore */ }
                throw new TimeoutException("mkgraph timed out.");
            }

            if (proc.ExitCode != 0)
            {
                var msg = stderr.ToString();
                throw new InvalidOperationException($"mkgraph failed (exit {proc.ExitCode}). {msg}");
            }

            return hclgPath;
        }
        catch
        {
            // Cleanup on error
            try { if (File.Exists(hclgPath)) File.Delete(hclgPath); } catch { /* ignore */ }
            throw;
        }
        finally
        {
            // Removes the grammar text on success and failure alike.
            try { if (File.Exists(fstTxtPath)) File.Delete(fstTxtPath); } catch { /* ignore */ }
        }
    }
}
