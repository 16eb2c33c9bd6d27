/*
 * Builds user-facing text for a media registration status. Ok, Processing and Waiting map to fixed
 * phrases and are checked in that order, so the first flag found wins. Otherwise the status must
 * carry an error or warning flag, and each recognised flag adds a message to either an errors list
 * or a conflicts list. The two lists are then joined into one string, with line breaks when the
 * parameter is true and a single line otherwise. A null value or NoStatus gives null.
 */
using OblaRo.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace OblaRo.Converters;

[ValueConversion(typeof(MediaRegistrationStatus), typeof(string))]
public sealed class MediaRegistrationStatusToTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter,
        CultureInfo culture)
    {
        MediaRegistrationStatus? status = value as MediaRegistrationStatus?;

        // Only a boxed bool turns multiline on; a string parameter such as "True" leaves it off.
        bool multiline = (parameter as bool?) ?? false;

        if (status != null && status != MediaRegistrationStatus.NoStatus)
        {
            if ((status & MediaRegistrationStatus.Ok) != 0)
            {
                return "Ready to add";
            }
            else if ((status & MediaRegistrationStatus.Processing) != 0)
            {
                return "Processing...";
            }
            else if ((status & MediaRegistrationStatus.Waiting) != 0)
            {
                return "Waiting";
            }

            MediaRegistrationStatus errorsAndWarnings =
                MediaRegistrationStatus.FatalErrorMask | MediaRegistrationStatus.WarningMask;

            Guard.IsTrue((status & errorsAndWarnings) != 0);      // Should be an error or warning flag
                
            // BatesConflict and IdConflictWithExisting go to conflicts; every other flag,
            // including IdConflictWithNew, is listed as an error.
            var conflicts = new List<string>();
            var errors = new List<string>();

            if ((status & MediaRegistrationStatus.BatesConflict) != 0)
            {
                conflicts.Add("Bates number is already in use");
            }

            if ((status & MediaRegistrationStatus.BatesInvalid) != 0)
            {
                errors.Add("Bates number is not valid");
            }

            if ((status & MediaRegistrationStatus.FileInvalid) != 0)
            {
                errors.Add("File is corrupt");
            }

            if ((status & MediaRegistrationStatus.FileFormatNotSupported) != 0)
            {
                errors.Add("File uses unknown encoding");
            }

            if ((status & MediaRegistrationStatus.FileEncryptionNotSupported) != 0)
            {
                errors.Add("File uses unknown encryption");
            }

            if ((status & MediaRegistrationStatus.FileMissing) != 0)
            {
                errors.Add("File not found");
            }

            if ((status & MediaRegistrationStatus.IdConflictWithNew) != 0)
            {
                errors.Add("Duplicate media ID");
            }

            if ((status & MediaRegistrationStatus.IdConflictWithExisting) != 0)
            {
                conflicts.Add("ID already assigned to existing media");
            }

            if ((status & MediaRegistrationStatus.IdInvalid) != 0)
            {
                errors.Add("Media ID is not valid");
            }

            string text = String.Empty;

            // A single error gets no trailing period, while a single conflict does. With
            // BatesInvalid and FileMissing set and multiline off, the text is "Errors: Bates
            // number is not valid, File not found."; adding BatesConflict appends "; Conflict:
            // Bates number is already in use."
            if (errors.Count == 1)
            {
                text += "Error: " + errors.Single();
            }
            else if (errors.Count > 1)
            {
                text += multiline
                    ? "Errors:" + Environment.NewLine + String.Join(
                        Environment.NewLine, errors.ToArray())
                    : "Errors: " + String.Join(", ", errors.ToArray()) + ".";
            }
                
            if (conflicts.Count > 0)
            {
                if (errors.Count > 0)
                {
                    // The separator goes only between the two sections, so text with conflicts
                    // alone starts with "Conflict".
                    text += multiline ? Environment.NewLine : "; ";
                }

                if (conflicts.Count == 1)
                {
                    text += "Conflict: " + conflicts.Single() + ".";
                }
                else if (conflicts.Count > 1)
                {
                    text += multiline
                        ? "Conflicts:" + Environment.NewLine + String.Join(
                            Environment.NewLine, conflicts.ToArray())
                        : "Conflicts: " + String.Join(", ", conflicts.ToArray()) + ".";
                }
            }

            // Can be empty when the set error or warning flags are none of those listed above.
            return text;
        }
            
        return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter,
        CultureInfo culture)
    {
        // UnsetValue keeps a two-way binding from writing anything back to the source.
        return DependencyProperty.UnsetValue;
    }
}
