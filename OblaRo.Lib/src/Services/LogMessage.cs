/*
 * Holds one log entry: message, optional details, level, feature, local timestamp and caller
 * location. It formats the entry as tab-separated text. The constructor trims everything before
 * the OblaRo folder marker in details and keeps only the file name of the source path. ToString
 * gives timestamp, level, humanized feature and message, and verbose output adds details, member,
 * file and line. Only Message can change after construction, and it is set through
 * Notifier.SetProperty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Humanizer;
using MvvmCross.ViewModels;

namespace OblaRo.Services
{
    public class LogMessage : ObservableObject
    {
        /// <summary>
        /// These are the folder markers searched for in details. Text before the last occurrence of
        /// a marker is cut off, and the marker itself is kept.
        /// </summary>
        private static string _stripPrefix1 = "/OblaRo/";
        private static string _stripPrefix2 = @"\OblaRo\";

        public LogMessage(string message, Feature feature, LogLevel level = LogLevel.Information,
            string memberName = null, string sourceFilePath = null, int sourceLineNumber = 0) 
            : this(message, null, level, feature, memberName, sourceFilePath, sourceLineNumber)
        {
        }

        public LogMessage(string message, string details, LogLevel level, Feature feature,
             string memberName = null, string sourceFilePath = null, int sourceLineNumber = 0)
        {
            if (details != null)
            {
                // Some messages have paths that begin with "C:\Users...".  We want to chop off the
                //   C:\Users\{username} part, as it doesn't add value.
                int i;
                // The loop repeats while any marker is found past index 0. A kept marker sits at
                // index 0, and i > 0 skips it, so each pass shortens the string and the loop ends.
                // For example, "C:\Users\x\OblaRo\a.txt" becomes "\OblaRo\a.txt".
                bool shortenedPath;
                do
                {
                    shortenedPath = false;
                    i = details.LastIndexOf(_stripPrefix1);
                    if (i > 0)
                    {
                        shortenedPath = true;
                        // Example: "C:\Users\x/OblaRo/logs/a.txt" becomes
                        // "/OblaRo/logs/a.txt". The marker itself is kept.
                        details = "/OblaRo/" + details.Substring(i + _stripPrefix1.Length);
                    }
                    // This check runs on the string the forward-slash check may already have
                    // shortened in the same pass.
                    i = details.LastIndexOf(_stripPrefix2);
                    if (i > 0)
                    {
                        shortenedPath = true;
                        details = @"\OblaRo\" + details.Substring(i + _stripPrefix2.Length);
                    }
                } while (shortenedPath);
            }

            // Only the file name is stored, so the rest of the caller's path never reaches the
            // entry.
            if (sourceFilePath != null)
            {
                sourceFilePath = Path.GetFileName(sourceFilePath);
            }

            this.Message = message;
            Details = details;
            // The timestamp is taken at construction, in local time.
            DateTime = DateTime.Now;
            Feature = feature;
            Level = level;
            MemberName = memberName;
            SourceFilePath = sourceFilePath;
            SourceLineNumber = sourceLineNumber;
        }

        public override string ToString()
        {
            return ToString(false);
        }

        public string ToString(bool verbose, bool excludeTimestamp = false)
        {
            var messageProperties = new List<string>();

            // First add those properties that are not hidden for non-verbose output.
            messageProperties.Add(excludeTimestamp ? string.Empty : DateTime.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            messageProperties.Add(Level.ToString());
            messageProperties.Add(Feature.Humanize());
            messageProperties.Add(string.IsNullOrWhiteSpace(Message) ? string.Empty : Message);

            if (verbose) // Add the hidden properties for verbose.
            {
                messageProperties.Add(string.IsNullOrWhiteSpace(Details) ? string.Empty : Details);
                messageProperties.Add(string.IsNullOrWhiteSpace(MemberName) ? string.Empty : MemberName);
                messageProperties.Add(string.IsNullOrWhiteSpace(SourceFilePath) ? string.Empty : SourceFilePath);
                // A line number of zero or less gives an empty field, just as Source is empty in
                // that case.
                messageProperties.Add(SourceLineNumber <= 0 ? string.Empty : SourceLineNumber.ToString());
            }

            // Empty fields are kept, so every column stays in the same position. For example, with
            // excludeTimestamp set the text begins with a tab.
            return string.Join("\t", messageProperties);
        }

        public DateTime DateTime { get; }

        private string _message;
        public string Message
        {
            get => _message;
            set => Notifier.SetProperty(ref _message, value);
        }

        public string Details { get; }
        public string MemberName { get; }
        public string SourceFilePath { get; }
        public int SourceLineNumber { get; }

        /// <summary>
        /// This is empty unless a positive line number was given. Otherwise it reads as "member at
        /// file:line".
        /// </summary>
        public string Source => SourceLineNumber <= 0 ? string.Empty : $@"{MemberName} at {Path.GetFileName(SourceFilePath)}:{SourceLineNumber}";
        public LogLevel Level { get; }

        public Feature Feature { get; }
    }
}
