/*
 * Loads the cues of a SubRip subtitle file as transcript text lines for the text transcript
 * importer. LoadLines reads the whole file with a detected encoding and calls TryGetNextLine once
 * per expected cue number. Each call advances a shared search index past one cue. Every cue
 * becomes one line on page 1, with its start time and its joined text.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Threading;
using OblaRo.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace OblaRo.IO.Import
{
    public class TranscriptsSubRipImport : TranscriptsTextImport
    {

        #region Constructors

        public TranscriptsSubRipImport(string path, IImportContext importContext) : base(path, importContext)
        {
        }

        public TranscriptsSubRipImport(string path, Models.Notebook addToNotebook, IImportContext importContext) : base(path, addToNotebook, importContext)
        {
        }

        #endregion

        /// <summary>
        /// Line numbering is sequential from 1 no matter what numbers the cues carry; progress is
        /// reported as the search index out of the file's line count.
        /// </summary>
        public override IReadOnlyArray<TranscriptTextLine> LoadLines(IExecutionStatus status)
        {
            status.ThrowIfCancellationRequested();

            var encoding =
                TextEncodingHelper.DetectTextFileEncoding(Path) ??
                Globals.DefaultEncoding;

            string[] allLines = File.ReadAllLines(Path, encoding);

            int searchIndex = 0;
            int lineSequence = 1;

            //we don't know for sure that we will have the same amount of lines left over
            //but it can be a good estimate
            List<TranscriptTextLine> lines = new List<TranscriptTextLine>(allLines.Length);
            while (
                TryGetNextLine(allLines, lineSequence, ref searchIndex, out TranscriptTextLine? line, status))
            {
                status.ThrowIfCancellationRequested();

                // A cue takes at least one file line, so a sequence number larger than the line
                // count marks the end of the useful input.
                if (allLines.Length < lineSequence)
                {
                    break;
                }
                lineSequence += 1;
                lines.Add(line);

                status.SetPercentComplete(searchIndex, allLines.Length);


            }
            return lines.AsReadOnlyArray();
        }

        /// <summary>
        /// Returns false with no line when the search index is at or past the end, when no numbered
        /// line is found, or when parsing throws.
        /// </summary>
        private bool TryGetNextLine(IReadOnlyList<string> allLines, int lineSequence, ref int searchIndex, out TranscriptTextLine? line, IExecutionStatus status)
        {
            if (searchIndex >= allLines.Count)
            {
                line = null;
                return false;
            }
            try
            {
                //Forward to the desired line number.
                int i = searchIndex;
                string text = string.Empty;
                TimeSpan timeStamp = new TimeSpan(0);

                bool foundLine = false;
                bool foundTimeStamp = false;

                // Lines before the cue number, including blank ones, are skipped, and any number
                // at or above the expected sequence is accepted, so gaps in the numbering are
                // tolerated.
                foreach (string s in allLines.Skip(searchIndex))
                {
                    if (foundLine && string.IsNullOrWhiteSpace(s))
                    {
                        break;
                    }

                    if (!foundLine)
                    {
                        //During this sequence we are looking for the current line number

                        if (int.TryParse(s, out var res) && res >= lineSequence)
                        {
                            foundLine = true;
                        }
                    }
                    else if (!foundTimeStamp)
                    {
                        //next we find the time stamp 
                        if (s.Contains(':') && s.Contains(','))
                        {
                            foundTimeStamp = true;
                            //FORMAT  00:00:40,832 --> 00:00:42,976
                            string? tStamp = s.Split(' ')[0];

                            if (tStamp != null)
                            {
                                // Only the start time before the first space is parsed; for
                                // example, 01:02:03,004 gives 1 hour, 2 minutes, 3 seconds and 4
                                // milliseconds, and a malformed stamp throws into the catch below.
                                var strArry = tStamp.Split(':');
                                int hours = int.Parse(strArry[0]);
                                int minutes = int.Parse(strArry[1]);
                                var secondsArry = strArry[2].Split(',');

                                int seconds = int.Parse(secondsArry[0]);
                                int milisecs = int.Parse(secondsArry[1]);
                                timeStamp = new TimeSpan(0, hours, minutes, seconds, milisecs);
                            }


                        }
                    }
                    else
                    {
                        //Here we get the text
                        text += s + " ";
                    }

                    // The blank line that ends a cue is not counted, so the next call starts on it
                    // and skips it while looking for the next number.
                    i += 1;
                }

                searchIndex = i;

                // Index is the zero-based sequence, and each text line of the cue ends with one
                // trailing space.
                line = new TranscriptTextLine()
                {
                    Index = lineSequence - 1,
                    TranscriptLineNumber = lineSequence,
                    TranscriptPageNumber = 1,
                    TranscriptVideoTime = timeStamp,
                    Text = text
                };

                // Blank lines after the last cue hold no sequence number and give no line.
                return foundLine;
            }
            catch (Exception error)
            {
                // The error is recorded on the status and the index moves one line past where this
                // call started, but returning false ends the loop in LoadLines.
                status.Exceptions.AddImportExceptions(error, this);
                searchIndex = searchIndex + 1;
                line = null;
                return false;
            }
        }
    }
}
