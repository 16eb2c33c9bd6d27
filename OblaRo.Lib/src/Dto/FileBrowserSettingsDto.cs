/*
 * Captures four file browser column visibility flags in optional bool wrappers and restores them
 * onto a settings object. The constructor records every flag. CopyTo assigns a flag only when its
 * wrapper yields a value, leaving the rest of the destination as it was.
 */
using OblaRo.Settings;
using System.Xml.Serialization;

namespace OblaRo.Dto
{
    [XmlType("FileBrowserSettings")]
    public class FileBrowserSettingsDto : DataTransferObject<FileBrowserSettings>
    {
        public FileBrowserSettingsDto()
        {
        }

        public FileBrowserSettingsDto(FileBrowserSettings s)
        {
            IsSizeColumnVisible = Dto.Create(s.IsSizeColumnVisible);
            IsTypeColumnVisible = Dto.Create(s.IsTypeColumnVisible);

            IsCreatedDateColumnVisible = Dto.Create(s.IsCreatedDateColumnVisible);
            IsModifiedDateColumnVisible = Dto.Create(s.IsModifiedDateColumnVisible);
        }

        /// <summary>
        /// Each flag is applied on its own. For example, a DTO where only IsSizeColumnVisible has a
        /// value changes the size column and leaves the type, created-date and modified-date
        /// columns unchanged.
        /// </summary>
        public override void CopyTo(FileBrowserSettings destination, bool deepCopy = false)
        {
            if (IsSizeColumnVisible.TryGetValue(out var isSizeColumnVisible)) destination.IsSizeColumnVisible = isSizeColumnVisible;
            if (IsTypeColumnVisible.TryGetValue(out var isTypeColumnVisible)) destination.IsTypeColumnVisible = isTypeColumnVisible;

            if (IsCreatedDateColumnVisible.TryGetValue(out var isCreatedDateColumnVisible)) destination.IsCreatedDateColumnVisible = isCreatedDateColumnVisible;
            if (IsModifiedDateColumnVisible.TryGetValue(out var isModifiedDateColumnVisible)) destination.IsModifiedDateColumnVisible = isModifiedDateColumnVisible;
        }

        public ValueDto<bool> IsTypeColumnVisible { get; set; }
        public ValueDto<bool> IsSizeColumnVisible { get; set; }

        public ValueDto<bool> IsCreatedDateColumnVisible { get; set; }
        public ValueDto<bool> IsModifiedDateColumnVisible { get; set; }
    }
}
