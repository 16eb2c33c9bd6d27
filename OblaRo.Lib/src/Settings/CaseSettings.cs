using System.Collections.Generic;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.Settings
{
    /// <summary>
    /// Settings associated with cases.
    /// </summary>
    public class CaseSettings : Settings<CaseSettings>
    {
        #region METHODS

        /// <inheritdoc/>
        public override void SetDefaults()
        {
            FolderPaths.Clear();
            ExhibitStickerSettings.SetDefaults();
            ActivityLogAspects.Clear();
        }

        /// <inheritdoc/>
        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            if (other is not CaseSettings otherSettings)
            {
                return false;
            }

            if (!otherSettings.FolderPaths.IsSequenceEquivalent(
                FolderPaths))
            {
                return false;
            }

            if (!otherSettings.ExhibitStickerSettings.IsEquivalent(
                ExhibitStickerSettings))
            {
                return false;
            }

            // Aspects are compared in sorted order, so the same set saved in a different order
            // still counts as equivalent. Folder paths above are compared in their stored order.
            if (!otherSettings.ActivityLogAspects
                .OrderBy(a => a)
                .SequenceEqual(ActivityLogAspects.OrderBy(a => a)))
            {
                return false;
            }

            return true;
        }

        /// <inheritdoc/>
        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            fields
                .ForType<CaseSettings>()
                .Add(
                    "ExhibitStickerSettings",
                    r => r.ExhibitStickerSettings,
                    (r, v) => r.ExhibitStickerSettings = v)
                .Add(
                    "ActivityLogAspects",
                    GetActivityLogAspects,
                    SetActivityLogAspects)
                .AddListField(
                    "FolderPaths",
                    r => r.FolderPaths);
        }

        /// <summary>
        /// Gets the activity log aspects in their string serialized
        /// form.
        /// </summary>
        /// <param name="s">
        /// The <see cref="CaseSettings" /> instance.
        /// </param>
        /// <returns>
        /// Gets the log aspects, separated by commas.
        /// </returns>
        private static string GetActivityLogAspects(CaseSettings s)
        {
            var aspects = s.ActivityLogAspects;
            return aspects is null
                ? null
                : aspects
                    .Select(a => a.ToString())
                    .Join(", ", maxCount: int.MaxValue);
        }

        /// <summary>
        /// Sets the activity log aspects from their string serialized form.
        /// </summary>
        /// <param name="s">
        /// The <see cref="CaseSettings" /> instance.
        /// </param>
        /// <param name="value">
        /// The log aspects, separated by commas.
        /// </param>
        private static void SetActivityLogAspects(CaseSettings s, string value)
        {
            // The old list is cleared first, so a null or unreadable value leaves no aspects at
            // all.
            s.ActivityLogAspects.Clear();

            if (value is null)
            {
                return;
            }

            // Split never yields an empty array for a non-null string, and an empty string yields
            // one empty entry that fails to parse. For example, "A, B" splits into "A" and " B",
            // because the getter joins with a space after each comma.
            var values = value.Split(',');
            if (values.Length == 0)
            {
                return;
            }

            var aspects = new List<LogAspect>();
            foreach (var item in values)
            {
                // An entry that does not parse as a LogAspect is dropped silently, so unknown
                // names are lost on the next save.
                if (!Enum.TryParse(item, out LogAspect aspect))
                {
                    continue;
                }

                aspects.Add(aspect);
            }

            // Duplicates are removed, so for example "A, A" loads as a single A.
            aspects.Dedupe();
            s.ActivityLogAspects.AddRange(aspects);
        }

        #endregion

        #region PROPERTIES

        /// <include
        /// file='DocComments.xml'
        /// path='Settings/Members[@name="P:ExhibitStickerSettings"]/*'/>
        public ExhibitStickerSettings ExhibitStickerSettings { get; set; } = new();

        /// <summary>
        /// Gets the log aspects that should be logged of user activity.
        /// </summary>
        public List<LogAspect> ActivityLogAspects { get; } = new();

        /// <summary>
        /// Gets the paths to case folders.
        /// </summary>
        public ObservableList<CaseFolderPath> FolderPaths { get; } = new();

        #endregion
    }

    /// <summary>
    /// Extensions for the <see cref="CaseSettings" /> class.
    /// </summary>
    public static class CaseSettingsExtensions
    {
        /// <summary>
        /// Sets the path for a folder to use.
        /// </summary>
        /// <param name="paths">
        /// The <see cref="CaseFolderPath" /> instances.
        /// </param>
        /// <param name="folder">
        /// The <see cref="CaseFolder" /> for the folder whose path is being
        /// changed.
        /// </param>
        /// <param name="path">
        /// The <see cref="string" /> path.
        /// </param>
        /// <param name="caseContext">
        /// The <see cref="ICaseContext" />.
        /// </param>
        /// <param name="fileManager">
        /// The <see cref="IFileManager" />.
        /// </param>
        public static void SetFolderPath(
            this IList<CaseFolderPath> paths,
            CaseFolder folder,
            string path,
            ICaseContext caseContext,
            IFileManager fileManager)
        {
            var isRelative = false;

            // An absolute path inside the case folder is stored relative to it. Any other absolute
            // path is kept as given and is marked as not relative.
            if (IO.PathHelper.IsAbsolutePath(path))
            {
                if (fileManager.TryGetRelativePath(
                    caseContext.CasePaths.CaseFolder,
                    path,
                    out var relativePath))
                {
                    path = relativePath;
                    isRelative = true;
                }
            }
            else
            {
                // A relative path counts as relative only when it names an existing folder under
                // the case folder. Otherwise it is kept as given and is marked as not relative.
                var folderPath = System.IO.Path.Combine(
                    caseContext.CasePaths.CaseFolder,
                    path);
                if (fileManager.IsFolder(folderPath))
                {
                    isRelative = true;
                }
            }

            // Each folder keeps at most one entry. An existing entry is updated in place, and a
            // new one is added only when that folder has none yet.
            var existingPath = paths
                .FirstOrDefault(f => f.Folder == folder);
            if (existingPath is null)
            {
                existingPath = new()
                {
                    Folder = folder,
                    IsRelative = isRelative,
                    Path = path,
                };
                paths.Add(existingPath);
            }
            else
            {
                existingPath.IsRelative = isRelative;
                existingPath.Path = path;
            }
        }
    }
}
