/*
 * Fills a message box that asks whether to continue an import despite Bates numbers that are
 * already assigned. The conflicts are first deduplicated ignoring case, and the wording switches
 * between singular and plural. The dialog gets a warning icon and Yes/No/Cancel button order
 * before Configure supplies the text and captions.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.ViewModels;

namespace OblaRo.Services;

public static class BatesNumberingServiceExtensions
{
    public static void PrepareConflictDialog(this IBatesNumberingService b, IMessageBoxViewModel dialog, IReadOnlyArray<string> batesNumberConflicts)
    {
        batesNumberConflicts = batesNumberConflicts.Distinct(StringComparer.OrdinalIgnoreCase).ToReadOnly();

        var many = batesNumberConflicts.Count > 1 ? "Bates Numbers are" : "Bates Number is";
        var conflicts = batesNumberConflicts.Join(Str.Nl, 5);

        var message = "The following " + many + " already assigned:" + Str.Nl2 + conflicts + Str.Nl2 + "If you continue, Bates Numbers may be duplicated in the case database. " + Str.Nl2 + "Would you like to continue importing?";
        var title = "Confirm";

        dialog.ButtonOrder = MessageBoxButtonOrder.YesNoCancel;
        dialog.Icon = MessageBoxIcon.Warning;
        dialog.Configure(message, title, "Continue Import", "Cancel");
    }
}
