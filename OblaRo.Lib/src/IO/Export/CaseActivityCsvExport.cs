/*
 * Writes case activity records to a CSV file with Time, Machine, User, Activity and Details
 * columns, and looks up each record's user in a user list read from the repository. The instance
 * Export reads the users and then calls the static Export. The static Export builds one formatter
 * per column, writes the header, then writes one escaped line per record while advancing the
 * progress status. BrowseForOutputPath asks for a destination through a save dialog and throws
 * OperationCanceledException if the user cancels.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.IO.Export;

public class CaseActivityCsvExport(IReadOnlyArray<CaseActivity> records, string outputPath, IExportContext exportContext) : TextExport<CaseActivity>(records, outputPath, exportContext)
{
    public override IExportToFile Clone(string newOutputPath, bool deepCopy = false)
        => new CaseActivityCsvExport(Records, newOutputPath, ExportContext);

    public override async Task Export(IExecutionStatus status)
    {
        var users = await ExportContext.Repository.Read(r => r.Select<User>());
        Export(Records, users, Path, FileManager, status);
    }

    static public void Export(IReadOnlyList<CaseActivity> activity, IReadOnlyList<User> users, string outputPath, IFileManager fileManager, IExecutionStatus status)
    {
        fileManager.EnsureFolder(System.IO.Path.GetDirectoryName(outputPath));
        // ToDictionary throws if two users share an AutoId; an activity whose ActivityBy matches
        // no user gets empty Machine and User cells.
        var usersById = users.ToDictionary(u => u.AutoId);

        string[] header = ["Time", "Machine", "User", "Activity", "Details"];
        // The formatters must stay in the same order as the header. The time uses a 12-hour clock
        // with AM/PM, so 14:05:09 is written as 02:05:09 PM.
        Func<CaseActivity, string>[] perLineValues =
        [
            a => a.ActivityOn.ToString("yyyy-MM-dd hh:mm:ss tt"),
            a => usersById.TryGetValue(a.ActivityBy, out var user) ? user.Machine ?? string.Empty : string.Empty,
            a => usersById.TryGetValue(a.ActivityBy, out var user) ? user.Name ?? string.Empty : string.Empty,
            a => a.ActivityCode.GetLabel(),
            a => a.Details?.GetSummary() ?? string.Empty
        ];

        // Writing replaces any existing file, so the export always starts with a single header
        // line.
        fileManager.EnsureFolder(System.IO.Path.GetDirectoryName(outputPath));
        using StreamWriter writer = new(outputPath, false);

        writer.WriteLine(string.Join(",", header));
        // With an empty list this is infinity, but the loop never runs and the status is still set
        // to 1 below.
        var statusIncrement = 1f / activity.Count;
        foreach (var a in activity)
        {
            var lineValues = perLineValues.Select(f => f(a)).ToArray();
            for (int i = 0; i < lineValues.Length; i++)
            {
                var content = lineValues[i];
                // A value with a comma or quote is wrapped in quotes with its inner quotes
                // doubled, so a,"b" becomes "a,""b""".
                if (content.Contains(',') || content.Contains('\"'))
                    lineValues[i] = $"\"{content.Replace("\"", "\"\"")}\"";
            }
            writer.WriteLine(string.Join(",", lineValues));
            status.PercentComplete += statusIncrement;
        }
        // Setting the status to exactly 1 is needed because summed float increments can fall
        // slightly short.
        status.PercentComplete = 1f;
    }

    public static async Task<string> BrowseForOutputPath(string folderPath, INavigationService navService)
    {
        // The file name uses a 24-hour clock, so 14:05 gives -1405.
        var defaultFilename = $"OblaRo-CaseActivity-{DateTime.Now:yyyy-MM-dd-HHmm}.csv";
        var defaultPath = System.IO.Path.Combine(folderPath, defaultFilename);
        var pathChoice = await navService.ShowSaveFileDialog(FileFilter.CsvFiles, defaultPath, "Export Case Log to File");
        if (!pathChoice.Result)
            throw new OperationCanceledException();
        // Only the first chosen path is returned.
        return pathChoice.Paths[0];
    }
}
