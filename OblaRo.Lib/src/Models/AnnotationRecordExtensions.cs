using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.Models;

public static class AnnotationRecordExtensions
{
    /// <summary>
    /// Treatments always need a file; clips only once they share annotations with another record.
    /// </summary>
    public static bool IsTreatmentFileRequired(this IAnnotationRecord treatment)
    {
        return treatment is Treatment { } ||
               (treatment is Clip { } clip &&
                HasSharedAnnotations(clip));
    }

    public static IAnnotationAttributes GetAttributes(this IAnnotationRecord r)
    {
        return r switch
        {
            Clip { } clip => clip.GetAttributes(),
            Treatment { } tmt => tmt.GetAttributes(),
            _ => throw new ArgumentException(nameof(r))
        };
    }

    public static IAnnotateableAttributes GetAttributes(this IAnnotateableRecord r)
    {
        return r switch
        {
            Page { } page => page.GetAttributes(),
            AudiovisualSegment { } segment => segment.GetAttributes(),
            _ => throw new ArgumentException(nameof(r))
        };
    }

    #region Shared Annotation Helpers

    /// <summary>
    /// Determines if the specified annotation is considered a shared annotation
    /// </summary>
    /// <returns>bool</returns>
    public static bool HasSharedAnnotations(this IAnnotationRecord r)
    {
        // Counts ids recorded in the attributes, not the live SharedAnnotations list.
        return r.GetSharedL3Ids().Length > 0;
    }

    /// <summary>
    /// Determines if the specified annotation is considered a shared annotation
    /// </summary>
    /// <returns>bool</returns>
    public static bool HasSharedTreatments(this IAnnotationRecord r)
    {
        return r.GetSharedL3Ids<Treatment>().Length > 0;
    }

    /// <summary>
    /// Determines if the specified annotation is considered a shared annotation
    /// </summary>
    /// <returns>bool</returns>
    public static bool HasSharedClips(this IAnnotationRecord r)
    {
        return r.GetSharedL3Ids<Clip>().Length > 0;
    }

    /// <summary>
    /// Gets the default label for the current annotation
    /// </summary>
    public static string GetDefaultLabel(this IAnnotationRecord r, IMediaLabelSettings labelSettings = null)
    {
        labelSettings ??= new MediaTreeSettings();
        var sharedAnnotations = r.SharedAnnotations.ReadOnly;
        // One entry means only this annotation, so the normal configured label is used.
        if (sharedAnnotations.Count == 1)
            return r.GetLabel(labelSettings.L3LabelFields);

        var labelParts = new List<string>();

        var firstBarcode = r.Barcode;
        // Index 1 is the first other shared annotation; index 0 is taken to be this record.
        var secondBarcode = sharedAnnotations[1]?.Barcode;
        // Both barcodes are joined only when both are present, e.g. "A12 / B7"; otherwise the
        // first stands alone.
        var barcode = (!string.IsNullOrEmpty(firstBarcode) && !string.IsNullOrEmpty(secondBarcode))
            ? firstBarcode + " / " + secondBarcode
            : firstBarcode;
        if (labelSettings.L3LabelFields.HasFlag(MediaLabelField.Barcode))
            labelParts.Add(barcode);

        if (labelSettings.L3LabelFields.HasFlag(MediaLabelField.Name) && !string.IsNullOrEmpty(r.Name))
            labelParts.Add(r.Name);

        // The barcode is the fallback when no configured field contributed, even if it is empty.
        if (labelParts.Count == 0)
            labelParts.Add(barcode);

        return string.Join(" - ", labelParts);
    }

    /// <summary>
    /// Gets the default relative folder path for this annotation
    /// </summary>
    public static string GetDefaultRelativeFolderPath(this IAnnotationRecord r)
    {
        // Padding is the digit count of the grandparent's child count, e.g. 120 children gives 3
        // digits.
        var padding = r.Parent?.Parent?.ChildCount.ToString().Length ?? 0;

        var folder1 = r.Parent?.L1Id ?? 0;
        var folder2 = r.Parent?.AutoId ?? 0;

        // Ensure our folder systems are in place
        if (padding == 0 || folder1 <= 0 || folder2 <= 0)
            return string.Empty;

        // Create the new path
        var a = folder1.ToString();
        // Pads folder2 with zeros to that width, e.g. AutoId 7 with padding 3 gives "007".
        var b = string.Format($"{{0:D{padding}}}", folder2);
        return Path.Combine(a, b);
    }

    /// <summary>
    /// Gets the default filename for the file associated with the
    /// current annotation
    /// </summary>
    public static bool TryGetDefaultFilename(this IAnnotationRecord r, out string defaultFilename)
    {
        defaultFilename = string.Empty;

        if (r.Parent == null || r.IsPhantom)
            return false;

        // Ids are joined with "_"; a leading or trailing zero part means an unsaved id, so no name
        // is given.
        var sharedTreatmentIds = r.DatabaseId.ToString("_");
        if (sharedTreatmentIds == null ||
            sharedTreatmentIds.StartsWith("0_") ||
            sharedTreatmentIds.EndsWith("_0"))
            return false;

        // e.g. a DatabaseId of "4_17" gives "Z_4_17.xml".
        defaultFilename = "Z_" + sharedTreatmentIds + ".xml";
        return true;
    }

    public static void UpdateSharedAnnotationAttributes(this IAnnotationRecord r)
    {
        var treatments = r.SharedAnnotations.OfType<Treatment>().ToReadOnly();
        var clips = r.SharedAnnotations.OfType<Clip>().ToReadOnly();
        var attributes = r.GetAttributes();

        // If this annotation isn't shared, clear the shared info before exiting
        if ((r is Treatment && treatments.Count == 1 && r.IsEquivalent(treatments[0]) && clips.Count == 0) ||
            (r is Clip && clips.Count == 1 && r.IsEquivalent(clips[0]) && treatments.Count == 0))
        {
            // Checked here, yet the shared path below writes to attributes without a check.
            if (attributes != null)
            {
                attributes.SharedTreatments = null;
                attributes.SharedClips = null;
            }

            return;
        }

        // This record's own id is excluded, so the stored lists hold only the others.
        var othersTreatments = new List<DatabaseId>();
        foreach (var t in treatments)
        {
            var id = t.DatabaseId;
            if (id != r.DatabaseId)
                othersTreatments.Add(id);
        }

        var othersClips = new List<DatabaseId>();
        foreach (var t in clips)
        {
            var id = t.DatabaseId;
            if (id != r.DatabaseId)
                othersClips.Add(id);
        }

        attributes.SharedTreatments = othersTreatments.ToArray();
        attributes.SharedClips = othersClips.ToArray();
    }

    /// <summary>
    /// Gets the shared identifiers for the specified annotation
    /// </summary>
    public static MediaId[] GetSharedMediaIds(this IAnnotationRecord r)
    {
        return GetSharedMediaIds<IAnnotationRecord>(r);
    }

    /// <summary>
    /// Gets the shared identifiers for the specified annotation
    /// </summary>
    public static MediaId[] GetSharedMediaIds<TAnn>(this IAnnotationRecord r) where TAnn : IAnnotationRecord
    {
        // Skip(1) drops the first entry, assumed to be this annotation itself.
        return r.SharedAnnotations.ReadOnly
                .Skip(1)
                .OfType<TAnn>()
                .Select(t => t.MediaId)
                .ToArray();
    }

    /// <summary>
    /// Gets the shared identifiers for the specified annotation
    /// </summary>
    public static DatabaseId[] GetSharedDatabaseIds(this IAnnotationRecord r)
    {
        return GetSharedDatabaseIds<IAnnotationRecord>(r);
    }

    /// <summary>
    /// Gets the shared identifiers for the specified annotation
    /// </summary>
    public static DatabaseId[] GetSharedDatabaseIds<TAnn>(this IAnnotationRecord r) where TAnn : IAnnotationRecord
    {
        return r.SharedAnnotations.ReadOnly
                .Skip(1)
                .OfType<TAnn>()
                .Select(t => t.DatabaseId)
                .ToArray();
    }

    /// <summary>
    /// Gets the primary keys of all shared treatments
    /// </summary>
    /// <returns>An array containing the primary keys</returns>
    public static int[] GetSharedL3Ids(this IAnnotationRecord r, bool prependThisL3Id = false)
    {
        return GetSharedL3Ids<IAnnotationRecord>(r, prependThisL3Id);
    }

    /// <summary>
    /// Gets the primary keys of all shared treatments
    /// </summary>
    /// <returns>An array containing the primary keys</returns>
    public static int[] GetSharedL3Ids<TAnn>(this IAnnotationRecord r, bool prependThisL3Id = false) where TAnn : class, IAnnotationRecord
    {
        var attrs = r.GetAttributes();
        var treatmentIds = attrs.SharedTreatments?
            .Where(t => t.Is<TAnn>())
            .Select(s => s.PrimaryKey) ?? Array.Empty<int>();

        var clipIds = attrs.SharedClips?
            .Where(t => t.Is<TAnn>())
            .Select(s => s.PrimaryKey) ?? Array.Empty<int>();

        var combinedIds = treatmentIds.Concat(clipIds);
        // When requested, this record's AutoId is put first, before the treatment ids then clip
        // ids.
        if (prependThisL3Id) combinedIds = combinedIds.Prepend(r.AutoId);

        return combinedIds.ToArray();
    }

    #endregion // Shared Annotation Helpers

    #region File Path Helpers

    /// <summary>
    /// Tries to find the existing media path associated with the current annotation
    /// </summary>
    public static bool TryFindExistingMediaPath(this IAnnotationRecord r, out string absolutePath, IDataContext dataContext)
    {
        // Check the current absolute file path
        absolutePath = dataContext.GetAbsoluteFilePath(r as IRecordWithFile);
        // The recorded path is tried first; the folder search below runs only when it is missing.
        if (dataContext.FileManager.IsFile(absolutePath))
            return true;

        // Skip searching if the filename has not yet been assigned
        absolutePath = string.Empty;
        var filename = r.Filename;
        if (string.IsNullOrWhiteSpace(filename))
            return false;

        // Find the file
        if (!dataContext.Case.TryHold(out var context))
            return false;
        // The case context is held only for the search and released by the using block.
        using (context)
        {
            var annDir = context.CasePaths.GetAbsoluteFolderPath(CaseFolder.Treatments);

            // Walk the padded folder system
            var folder1 = r.Parent?.L1Id ?? 0;
            var folder2 = r.Parent?.AutoId ?? 0;

            // Ensure our folder systems are in place
            if (folder1 <= 0 || folder2 <= 0)
                return false;

            // Walk the padded folder system
            annDir = Path.Combine(annDir, folder1.ToString());

            var folder2Str = folder2.ToString();
            var iter = 0;
            const int maxIters = 6;
            string candidatePath;
            // Tries folder2 with 0 to 5 extra leading zeros, e.g. "7", "07" … "0000007", to cover
            // any padding width; stops after 6 tries.
            do
            {
                if (iter == maxIters)
                    return false;

                candidatePath = Path.Combine(annDir, folder2Str, filename);

                folder2Str = "0" + folder2Str;
                ++iter;
            }
            while (!dataContext.FileManager.IsFile(candidatePath));

            absolutePath = candidatePath;
            return true;
        }
    }

    #endregion // File Path Helpers

    #region Misc

    public static int GetSharedAnnotationCount(this IAnnotationRecord r, bool includeThis = false)
    {
        var count = 0;

        var attrs = r.Attributes;
        if (attrs != null)
            count = (attrs.SharedTreatments?.Length ?? 0) + (attrs.SharedClips?.Length ?? 0);

        if (includeThis) ++count;

        return count;
    }

    #endregion // Misc
}
