/*
 * Turns a MediaRegistrationStatus flag value into user-facing text for binding. The exact Queued
 * value and non-status input give null. The Ready, InProgress and InQueue bits are checked in that
 * order, and the first match returns a short label. Otherwise each error bit adds a message to an
 * errors or conflicts list, and the text is built as an error section followed by a conflict
 * section, with the bool parameter choosing the separators.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using OblaRo.Models;

namespace OblaRo.Windows.Converters
{
    /// <summary>
    /// Converts a media registration status value to descriptive text matching the overall
    /// level of trouble to indicate to the user; from error through warning to success, and
    /// finally no status at all if just <see cref="MediaRegistrationStatus.Queued" />.
    /// </summary>
    [ValueConversion(typeof(MediaRegistrationStatus), typeof(string))]
    public sealed class MediaRegistrationStatusToTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is MediaRegistrationStatus status)
            {
                // A parameter that is not a boxed bool counts as false.
                var singleLine = (parameter as bool?) ?? false;
                var mediaStatus = status;
                // Equality, not a bit test, so Queued combined with other bits still goes on to
                // the checks below.
                if (mediaStatus != MediaRegistrationStatus.Queued)
                {
                    // These early returns take precedence, so Ready together with an error bit
                    // still reads "Ready to add".
                    if ((mediaStatus & MediaRegistrationStatus.Ready) != 0)
                        return "Ready to add";
                    if ((mediaStatus & MediaRegistrationStatus.InProgress) != 0)
                        return "Processing...";
                    if ((mediaStatus & MediaRegistrationStatus.InQueue) != 0)
                        return "Waiting";
                    // Past the three progress bits, the status is expected to carry at least one
                    // ErrorTypes bit.
                    Guard.IsTrue((mediaStatus & MediaRegistrationStatus.ErrorTypes) != 0);

                    // Conflict and IdConflictDb fill conflicts and the other bits fill errors,
                    // each list in the order of the checks below.
                    var conflicts = new List<string>();
                    var errors = new List<string>();

                    if ((mediaStatus & MediaRegistrationStatus.Conflict) != 0)
                        conflicts.Add("Bates number is already in use");
                    if ((mediaStatus & MediaRegistrationStatus.BatesNumberInvalid) != 0)
                        errors.Add("Bates number is not valid");

                    if ((mediaStatus & MediaRegistrationStatus.Corrupt) != 0)
                        errors.Add("File is corrupt");
                    if ((mediaStatus & MediaRegistrationStatus.UnknownEncoding) != 0)
                        errors.Add("File uses unknown encoding");
                    if ((mediaStatus & MediaRegistrationStatus.UnknownEncryption) != 0)
                        errors.Add("File uses unknown encryption");
                    if ((mediaStatus & MediaRegistrationStatus.FileNotFound) != 0)
                        errors.Add("File not found");

                    if ((mediaStatus & MediaRegistrationStatus.IdConflict) != 0)
                        errors.Add("Duplicate media ID");
                    if ((mediaStatus & MediaRegistrationStatus.IdConflictDb) != 0)
                        conflicts.Add("ID already assigned to existing media");
                    if ((mediaStatus & MediaRegistrationStatus.IdInvalid) != 0)
                        errors.Add("Media ID is not valid");

                    // Example with a non-true parameter: Corrupt|FileNotFound|Conflict gives
                    // "Errors: File is corrupt, File not found." then "; " then "Conflict: Bates
                    // number is already in use.".
                    var result = string.Empty;
                    if (errors.Count == 1)
                    {
                        result += "Error: " + System.Linq.Enumerable.Single<string>(errors);
                    }
                    else if (errors.Count > 1)
                    {
                        // A true parameter puts the heading and each message on separate lines;
                        // otherwise messages are comma-joined and end with a period.
                        if (singleLine)
                        {
                            result += "Errors:" + Environment.NewLine + string.Join(Environment.NewLine, errors.ToArray());
                        }
                        else
                        {
                            result += "Errors: " + string.Join(", ", errors.ToArray()) + ".";
                        }
                    }

                    if (conflicts.Count > 0)
                    {
                        if (errors.Count > 0)
                        {
                            // The separator appears only when both sections are present, so a lone
                            // conflict section starts the text.
                            result += singleLine ? Environment.NewLine : "; ";
                        }

                        if (conflicts.Count == 1)
                        {
                            result += "Conflict: " + System.Linq.Enumerable.Single<string>(conflicts) + ".";
                        }
                        else if (conflicts.Count > 1)
                        {
                            if (singleLine)
                            {
                                result += "Conflicts:" + Environment.NewLine + string.Join(Environment.NewLine, conflicts.ToArray());
                            }
                            else
                            {
                                result += "Conflicts: " + string.Join(", ", conflicts.ToArray()) + ".";
                            }
                        }
                    }

                    return result;
                }
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only one-way bindings can use this converter, since text cannot be turned back into
            // a status.
            throw new NotImplementedException();
        }
    }
}
