/*
 * Parses one line of a TaggedTextFile, where bracketed tags may sit between runs of plain text.
 * Parse strips quotes, splits the line into tag contents and the text runs around them, and splits
 * each run into DataFields with the file's delimiter. Each tag is offered to ProcessTagField, and
 * tags left unhandled are kept in UnusedTagFields. Parse only appends to both lists, so Clear must
 * run between lines when an instance is reused.
 */
using System;
using System.Collections.Generic;
using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo.IO
{
    public class TaggedTextLine : DelimitedTextLine
    {
        #region Properties

        public List<string> DataFields { get; } = new List<string>();

        public List<string> UnusedTagFields { get; } = new List<string>();
        #endregion // Properties

        #region Init / Cleanup

        public TaggedTextLine()
        {

        }

        #endregion // Init / Cleanup

        #region Methods

        public override bool Parse(string line, TextFile file)
        {
            try
            {
                // The base parse must accept the line first. The file must be a TaggedTextFile,
                // because the delimiter and comment prefix are read from it.
                if (!base.Parse(line, file))
                {
                    return false;
                }

                var taggedTextFile = file as TaggedTextFile;
                if (taggedTextFile == null)
                {
                    return false;
                }

                // Pound signs denote a comment, so don't parse this into a data row.

                line = line.Trim();
                // Every double quote is removed, not only enclosing ones, before the comment check
                // and splitting.
                line = line.Replace("\"", String.Empty);

                if (CanParse(line, taggedTextFile))
                {
                    var tagFields = new List<string>();
                    var subparts = new List<string>();
                    ParseTagFields(line, tagFields, subparts);

                    for (int i = 0; i < subparts.Count; ++i)
                    {
                        // Only the last text run has trailing empty fields dropped; earlier runs
                        // keep theirs. Fields from all runs are appended to DataFields in line
                        // order.
                        ParseDataFields(subparts[i], i == subparts.Count - 1, taggedTextFile);
                    }

                    for (int i = 0; i < tagFields.Count; ++i)
                    {
                        // The base ProcessTagField returns false, so without an override every tag
                        // ends up in UnusedTagFields.
                        if(!ProcessTagField(tagFields[i]))
                        {
                            UnusedTagFields.Add(tagFields[i]);
                        }
                    }
                }
            }
            catch
            {

            }

            // Any exception above is swallowed, so the result reflects whatever was collected
            // before it. True means at least one data field, tagged datum or unused tag is
            // present.
            return !IsEmpty;
        }

        public override void Clear()
        {
            base.Clear();

            DataFields.Clear();
            UnusedTagFields.Clear();
        }

        protected string GetTagText(string strKey, string strValue)
        {
            return $"[{strKey}={strValue}]";
        }

        protected bool CanParse(string line, TaggedTextFile file)
        {
            if (!string.IsNullOrWhiteSpace(line))
            {
                line = line.Trim();
                // A null comment prefix turns off comment detection, so only blank lines are
                // rejected.
                if (file.CommentPrefix == null || !line.StartsWith(file.CommentPrefix))
                {
                    return true;
                }
            }

            return false;
        }


        private int ParseDataFields(string strAscii, bool bStripEmpty, TaggedTextFile file)
        {
            // Returns number of fields added

            string[] strFields = null;
            int nTerm = 0;
            int nAdded = 0;
            int nEmptyStart = -1;

            try
            {
                try
                {
                    // Empty entries are kept, so two adjacent delimiters yield an empty field.
                    strFields = strAscii.Split(file.Delimiter.ToArray(), StringSplitOptions.None);
                }
                catch
                {
                }

                if (strFields != null && strFields.GetUpperBound(0) >= 0)
                {
                    for (int i = 0; i <= strFields.GetUpperBound(0); ++i)
                    {
                        try
                        {
                            strFields[i] = strFields[i].Trim();
                        }
                        catch
                        {
                        }

                        // After the loop, nEmptyStart is the index of the first field in the
                        // trailing run of empty fields, or -1 when the last field has text. A
                        // value of 0 means every field is empty, and then nothing is added. For
                        // example, "a", empty, "b" gives -1 and all three are added; "a", empty,
                        // empty gives 1, so only "a" is added when stripping.
                        if (strFields[i].Length == 0)
                        {
                            if (nEmptyStart < 0)
                            {
                                nEmptyStart = i;
                            }
                        }
                        else
                        {
                            nEmptyStart = -1;
                        }
                    }


                    // Check for entries and add

                    if (nEmptyStart != 0)
                    {
                        if (nEmptyStart > 0 && bStripEmpty != false)
                        {
                            // If last field(s) are empty strip
                            nTerm = nEmptyStart;
                        }
                        else
                        {
                            // Without stripping, or with no trailing empties, every field is
                            // added, including interior empty ones.
                            nTerm = strFields.GetUpperBound(0) + 1;
                        }


                        for (int i = 0; i < nTerm; ++i)
                        {
                            // Remember order added in case you want to store it
                            DataFields.Add(strFields[i]);
                            ++nAdded;
                        }
                    }
                }
            }
            catch
            {
            }

            return nAdded;
        }

        private int ParseTagFields(string strAscii, List<string> tagFields, List<string> asciiSubStrings)
        {
            // Returns number of tag fields added

            int nAdded = 0;
            // Calls ParseNextTag on the remainder until it returns an empty string. The returned
            // count covers only tags added by this call, since tagFields may already hold entries.
            try
            {
                // Remember our start point and initialize main loop each pass

                nAdded = tagFields.Count;

                // Look for a tag, if found get it and save the rest, if any, for the next pass

                for (; strAscii.Length > 0; strAscii = ParseNextTag(strAscii, tagFields, asciiSubStrings))
                {
                }
            }
            catch
            {
            }

            return tagFields.Count - nAdded;
        }

        private string ParseNextTag(string strAscii, List<string> tagFields, List<string> asciiSubStrings)
        {
            // Returns next ascii sub string to be parsed - if any

            string strTag = String.Empty;
            string strRemaining = String.Empty;

            int nOpenBracketPos = 0;
            int nCloseBracketPos = -1;

            try
            {
                // Initialize vars
                // Look for open tag, if found find close tag

                for (; nOpenBracketPos < strAscii.Length && strAscii[nOpenBracketPos] != '['; nOpenBracketPos++)
                {
                }

                if (nOpenBracketPos < strAscii.Length)
                {
                    nCloseBracketPos = nOpenBracketPos + 1;
                    // The close bracket is the first ']' after the opening one, so nested brackets
                    // are not balanced: [a[b]c] yields tag a[b and leaves c] as text. If no ']'
                    // follows, the whole string, bracket included, is kept as plain text.
                    for (; nCloseBracketPos < strAscii.Length; ++nCloseBracketPos)
                    {
                        if (strAscii[nCloseBracketPos] == ']')
                        {
                            break;
                        }
                    }
                }

                // If we found tag, extract it
                if (nCloseBracketPos > 0 && nCloseBracketPos < strAscii.Length)
                {
                    // Any ascii text before tag gets saved for later processing
                    if (nOpenBracketPos > 0)
                    {
                        // Text before a tag is trimmed at its end and text after it at its start,
                        // so spaces around tags never reach the data fields.
                        asciiSubStrings.Add(strAscii.Substring(0, nOpenBracketPos).TrimEnd());
                    }

                    // Get the tag w/o brackets
                    if (nCloseBracketPos - nOpenBracketPos > 1)
                    {
                        // Tag text excludes both brackets and is trimmed; an empty or all-space
                        // tag such as [] or [ ] is dropped.
                        strTag = strAscii.Substring(nOpenBracketPos + 1, (nCloseBracketPos - nOpenBracketPos - 1));
                        strTag = strTag.Trim();
                    }

                    // Save it
                    if (strTag.Length > 0)
                    {
                        tagFields.Add(strTag);
                    }

                    // Anything beyond the tag gets returned and will be processed next time round
                    if (nCloseBracketPos + 1 < strAscii.Length)
                    {
                        strRemaining = strAscii.Substring(nCloseBracketPos + 1).TrimStart();
                    }
                }
                else
                {
                    // No tag, just save ascii
                    asciiSubStrings.Add(strAscii);
                }
            }
            catch
            {
            }

            // Example: a [k=v] b returns b after recording text a and tag k=v. The next pass finds
            // no bracket, records b and returns empty, which ends the loop.
            return strRemaining;
        }

        #endregion // Methods

        #region Callbacks

        /// <summary>
        /// Override to consume known tags and return true; tags left unhandled are kept as unused.
        /// </summary>
        protected virtual bool ProcessTagField(string strTagField)
        {
            // @strTagField has brackets removed
            return false;
        }

        #endregion // Callbacks

        #region Property Overrides

        public bool HasDataFields { get { return DataFields.Count > 0; } }

        /// <summary>
        /// Subclasses that store consumed tag values can override this so that IsEmpty counts them.
        /// By default it reflects only unused tags.
        /// </summary>
        public virtual bool HasTaggedData { get { return HasUnusedTagFields; } }

        public bool HasUnusedTagFields { get { return UnusedTagFields.Count > 0; } }

        public override bool IsEmpty { get { return !HasDataFields && !HasTaggedData && !HasUnusedTagFields; } }

        #endregion // Property Overrides
    }
}
