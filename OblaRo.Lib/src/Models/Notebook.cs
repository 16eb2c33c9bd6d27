/*
 * Models a notebook node whose kind is held in flag bits: a media entry bound to an attachment, a
 * native entry whose name is a relative file path, or a container that holds children. Assigning
 * an attachment binds it, sets the media flag and copies its database id into Name, and later key
 * changes rewrite Name again. Parent links are kept in ParentId, which is serialized as the parent
 * foreign key. Tags and publish settings live in separate attributes.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Settings;
using System.IO;

namespace OblaRo.Models
{
    public class NotebookAttributes : SerializableObject<NotebookAttributes>
    {
        public NotebookAttributes() : base(DataObjectType.Unknown) { }

        public Tags Tags { get; } = new();

        private PublishConfig _publishConfig;
        public PublishConfig PublishConfig
        {
            get => _publishConfig;
            set => Notifier.SetProperty(ref _publishConfig, value, nameof(PublishConfig));
        }

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            // Tags are serialized through their text form, and PublishConfig is stored as is.
            fields.ForType<NotebookAttributes>()
                .Add("Tags", r => r.Tags.Text, (r, v) => r.Tags.Text = v)
                .Add("PublishConfig", r => r.PublishConfig, (r, v) => r.PublishConfig = v);
        }
    }

    public class Notebook : CaseRecord<Notebook, Notebook, Notebook>, IRecordWithAttachment
    {
        public Notebook(IDataContext dataContext) : base(dataContext) { }

        private int _parentId;
        public int ParentId
        {
            get => _parentId;
            set
            {
                // A change marks the record dirty and also notifies ParentPrimaryKey, which wraps
                // ParentId.
                if (!Notifier.SetProperty(ref _parentId, value, out _, true, nameof(ParentId))) return;
                SetDirty();
                OnPropertyChanged(nameof(ParentPrimaryKey));
                OnPropertyChanged(nameof(ParentId));
            }
        }

        public override int ParentPrimaryKey { get => ParentId; set => ParentId = value; }
        public override bool CanBeReparented => true;

        public override bool IsParentRequired => IsAttachmentRequired;
        /// <summary>
        /// True only for a media node whose Name parses as a database id, which is how
        /// SetNameFromAttachment leaves it. Such a node then requires a parent.
        /// </summary>
        public bool IsAttachmentRequired => IsMedia && DatabaseId.IsValid(Name);
        public DatabaseId AttachmentDatabaseId => IsAttachmentRequired
            ? Attachment?.DatabaseId ?? DatabaseId.Empty : DatabaseId.Empty;
        /// <summary>
        /// A container named with five or more hyphens, e.g. "-----", is a separator. A null name
        /// counts as empty and fails the length test.
        /// </summary>
        public bool IsSeparator { get => IsContainer && ((Name ?? string.Empty).Length >= 5) && ((Name ?? string.Empty).All(n => n == '-')); }
        public bool IsSeparatorDouble { get => IsContainer && ((Name ?? string.Empty).Length >= 5) && ((Name ?? string.Empty).All(n => n == '=')); }
        public bool IsContainer => !IsMedia && !IsNative;

        public NotebookFlags Flags { get; set; }
        /// <summary>
        /// Setting a flag that is already on returns without marking dirty. Other assignments
        /// update Flags, mark dirty and notify IsContainer, which depends on this flag.
        /// </summary>
        public bool IsMedia { get => (Flags & NotebookFlags.IsMedia) != 0; set { if (value && IsMedia) return; if (value) Flags |= NotebookFlags.IsMedia; else Flags &= ~NotebookFlags.IsMedia; SetDirty(); OnPropertyChanged(nameof(IsContainer)); OnPropertyChanged(nameof(IsMedia)); } }
        public bool IsNative { get => (Flags & NotebookFlags.IsNative) != 0; set { if (value && IsNative) return; if (value) Flags |= NotebookFlags.IsNative; else Flags &= ~NotebookFlags.IsNative; SetDirty(); OnPropertyChanged(nameof(IsContainer)); OnPropertyChanged(nameof(IsNative)); } }
        public bool IsTargetNotebook { get => (Flags & NotebookFlags.IsTargetNotebook) != 0; set { if (value && IsTargetNotebook) return; if (value) Flags |= NotebookFlags.IsTargetNotebook; else Flags &= ~NotebookFlags.IsTargetNotebook; SetDirty(); OnPropertyChanged(nameof(IsTargetNotebook)); } }

        private IMediaRecord _attachment;
        public IMediaRecord Attachment
        {
            get => _attachment;
            set
            {
                // The previous record is unbound before the new one is bound.
                if (!Notifier.SetProperty(ref _attachment, value, out var prev, true, nameof(Attachment))) return;
                prev?.Apply(UnbindAssociatedRecord);
                // The media flag is set on Flags directly, so the IsMedia setter's dirty marking
                // and notifications do not run here.
                value?.Apply(v => { SetNameFromAttachment(); Flags |= NotebookFlags.IsMedia; BindAssociatedRecord(v); });
                OnPropertyChanged(nameof(Attachment));
            }
        }

        private NotebookAttributes _attributes;
        public NotebookAttributes Attributes { get => _attributes; set => Notifier.SetProperty(ref _attributes, value, nameof(Attributes)); }

        public override string ToString() => this.ToDiagnostic(Name, AutoId);

        /// <summary>
        /// Creates and stores empty attributes on first use, so callers never receive null.
        /// </summary>
        public NotebookAttributes GetAttributes() => Attributes ?? (Attributes = new());

        public string GetAbsoluteNativeFilePath()
        {
            // Returns null for non-native notebooks or when the case cannot be held. The held case
            // is disposed once the path is built.
            if (!IsNative) return null;
            if (!DataContext.Case.TryHold(out var c)) return null;
            using (c)
            {
                return Path.Combine(c.CasePaths.GetAbsoluteFolderPath(CaseFolder.Native), GetRelativeNativeFilePath());
            }
        }

        public string GetRelativeNativeFilePath() => IsNative ? Name : null;

        public override bool CanHaveChild(IRecord child) => IsContainer && base.CanHaveChild(child);
        /// <summary>
        /// A parent that is not a Notebook yields null == true, which fails.
        /// </summary>
        public override bool CanHaveParent(IRecord parent) => base.CanHaveParent(parent) && (parent as Notebook)?.IsContainer == true;
        /// <summary>
        /// Only containers accept attachments, and never null, Link or DepositionSegment records.
        /// </summary>
        public override bool CanChildHaveAttachment(IMediaRecord record) =>
            IsContainer && record is not (null or Link or DepositionSegment);

        public override void CopyTo(Notebook destination, bool doNotCopyPrimaryKey, bool deepCopy)
        {
            base.CopyTo(destination, doNotCopyPrimaryKey, deepCopy);
            // Goes through the Attachment setter, so the destination binds the same record and
            // takes its id as Name.
            destination.Attachment = Attachment;
            destination.OnPropertyChanged(nameof(IsTargetNotebook));
        }

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);
            fields.ForType<Notebook>()
                .Add("ParentId", r => r.ParentId, (r, v) => r.ParentId = v, DataKeyField.ParentForeignKey)
                .Add("Flags", r => (int)r.Flags, (r, v) => r.Flags = (NotebookFlags)v)
                .Add("Options", r => r.Attributes, (r, v) => r.Attributes = v);
        }

        protected override void BindParent(Notebook parent)
        {
            base.BindParent(parent);
            // Rejects a parent that already sits below this notebook, which would form a cycle. A
            // null parent sets ParentId to 0.
            Guard.IsFalse(this.HasDescendant(parent), "has parent as descendant");
            ParentId = parent?.AutoId ?? 0;
        }

        private void SetNameFromAttachment() => Name = Attachment?.DatabaseId.ToString() ?? Name;

        protected override void OnChanging(IRecord changed)
        {
            base.OnChanging(changed);
            // Adopts the other notebook's attachment only when it has one that differs. A null
            // attachment on n leaves this one unchanged.
            if (changed is Notebook n && n.Attachment?.IsEquivalent(Attachment) == false) Attachment = n.Attachment;
        }

        protected override void OnAssociatedPrimaryKeyChanged(int currentValue, int previousValue)
        {
            base.OnAssociatedPrimaryKeyChanged(currentValue, previousValue);
            SetNameFromAttachment();
        }

        private void Value_PrimaryKeySet(object sender, ValueChangeEventArgs<int> e) => SetNameFromAttachment();
    }

    public static class NotebookExtensions
    {
        public static string GetLabel(this Notebook notebook, IMediaLabelSettings attachmentLabelSettings = null)
        {
            if (notebook == null) return string.Empty;

            // Media nodes use the attachment's label, or a placeholder naming the stored id when
            // the attachment is null. Native nodes show only the file name.
            if (notebook.IsMedia) return notebook.Attachment?.GetLabel(attachmentLabelSettings) ?? $"Missing media ({notebook.Name})";

            if (notebook.IsNative && notebook.Name is not null)
                return Path.GetFileName(notebook.Name);

            return notebook.Name ?? string.Empty;
        }
    }
}
