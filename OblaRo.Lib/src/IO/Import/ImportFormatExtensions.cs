/*
 * Classifies ImportFormat values by their flags. The single-flag predicates test one bit each with
 * HasFlag. GetTypeFlag keeps only the bits under Mask_Type, and IsValidParent uses that result to
 * decide which record may receive the imported items. IsCompatible matches a format against the
 * kind of path an IFileManager reports. Every method is static and keeps no state.
 */
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Extensions;

namespace OblaRo.IO.Import
{
  /// <summary>
  /// Extensions for <see cref="ImportFormat"/> values.
  /// </summary>
  public static class ImportFormatExtensions
  {
    /// <summary>
    /// True when either media flag is set, so a value carrying both bits also counts.
    /// </summary>
    public static bool IsMediaProperties(this ImportFormat i) => i.IsMediaBatesNumbers() || i.IsMediaNames();

    public static bool IsMediaNames(this ImportFormat i) => i.HasFlag(ImportFormat.MediaNames);

    public static bool IsMediaBatesNumbers(this ImportFormat i) => i.HasFlag(ImportFormat.MediaBatesNumbers);

    public static bool IsNotebook(this ImportFormat i) => i.HasFlag(ImportFormat.Notebooks);

    public static bool IsTreatment(this ImportFormat i) => i.HasFlag(ImportFormat.Treatments);

    public static bool IsMediaScript(this ImportFormat i) => i.HasFlag(ImportFormat.MediaScripts);

    public static bool IsDesignationScript(this ImportFormat i) => i.HasFlag(ImportFormat.DesignationScripts);

    public static bool IsXmlFormat(this ImportFormat i) => i.HasFlag(ImportFormat.AsXml);

    public static bool IsPackageFormat(this ImportFormat i) => i.HasFlag(ImportFormat.AsPackage);

    public static bool IsPlainTextFormat(this ImportFormat i) => i.HasFlag(ImportFormat.AsText);

    public static bool IsTextMapFormat(this ImportFormat i) => i.HasFlag(ImportFormat.AsTextMap);

    public static bool IsSubRipFormat(this ImportFormat i) => i.HasFlag(ImportFormat.AsSubRip);

    public static ImportFormat GetTypeFlag(this ImportFormat i)
    {
      // Guard checks that the value does not hold every bit of Mask_Type before the masked bits
      // are returned.
      Guard.AreNotEqual(i & ImportFormat.Mask_Type, ImportFormat.Mask_Type, "flag");
      return i & ImportFormat.Mask_Type;
    }

    public static bool IsValidParent(this ImportFormat format, Models.ICaseRecord? parent)
    {
      // Name and Bates number imports accept any parent, null included. Script and notebook types
      // accept null or only their matching model type. Every other type requires no parent. For
      // example, a Notebooks format with a MediaScript parent gives false.
      return format.GetTypeFlag() switch
      {
        ImportFormat.MediaNames or ImportFormat.MediaBatesNumbers => true,
        ImportFormat.DesignationScripts => parent is null or Models.DesignationScript,
        ImportFormat.MediaScripts => parent is null or Models.MediaScript,
        ImportFormat.Notebooks => parent is null or Models.Notebook,
        ImportFormat.TimelineScripts => parent is null or Models.TimelineScript,
        _ => parent == null,
      };
    }

    /// <summary>
    /// A null file gives false; otherwise the check uses the file's own path and file manager.
    /// </summary>
    public static bool IsCompatible(this ImportFormat format, IFile? file) => file != null && format.IsCompatible(file.Path, file.FileManager);
    public static bool IsCompatible(this ImportFormat format, string filePath, IFileManager fileManager)
    {
      // A null, empty or whitespace path is never compatible with any format.
      if (string.IsNullOrWhiteSpace(filePath))
        return false;

      // The path checks run in the order text, SubRip, text map, XML, package, and the first one
      // that matches decides the answer. A path that matches none of them gives false.
      if (fileManager.IsTextPath(filePath))
      {
        return format.EqualsAny(ImportFormat.DesignationScripts,
                                ImportFormat.DesignationScriptsAsText,
                                ImportFormat.DesignationScriptsTextMap,
                                ImportFormat.MediaBatesNumbers,
                                ImportFormat.MediaBatesNumbersAsText,
                                ImportFormat.MediaNames,
                                ImportFormat.MediaNamesAsText,
                                ImportFormat.MediaScripts,
                                ImportFormat.MediaScriptsAsText,
                                ImportFormat.TimelineScriptsAsText,
                                ImportFormat.Transcripts,
                                ImportFormat.TranscriptsAsText,
                                ImportFormat.Notebooks,
                                ImportFormat.NotebooksAsText);
      }
      else if (fileManager.IsSubRipPath(filePath))
      {
        // SubRip files accept only the SubRip transcript format.
        return format.EqualsAny(ImportFormat.TranscriptsAsSubRip);
      }
      else if (fileManager.IsTextMapPath(filePath))
      {
        // Text map files accept only the generic and text-map designation script formats.
        return format.EqualsAny(ImportFormat.DesignationScripts, ImportFormat.DesignationScriptsTextMap);
      }
      else if (fileManager.IsXmlPath(filePath))
      {
        return format.EqualsAny(ImportFormat.DesignationScripts,
                                ImportFormat.DesignationScriptsAsXml,
                                ImportFormat.MediaScripts,
                                ImportFormat.MediaScriptsAsXml,
                                ImportFormat.TimelineScripts,
                                ImportFormat.TimelineScriptsAsXml,
                                ImportFormat.Notebooks,
                                ImportFormat.NotebooksAsXml,
                                ImportFormat.Treatments,
                                ImportFormat.TreatmentsAsXml);
      }
      else if (fileManager.IsPackagePath(filePath))
      {
        // Package files accept only the AnyAsPackage value.
        return format.EqualsAny(ImportFormat.AnyAsPackage);
      }
      return false;
    }
  }
}
