using OblaRo.Data;
using System;

namespace OblaRo.Models
{
    /// <summary>
    /// A local identity used for creating <c>Case</c>s unique to an OblaRo user.
    /// </summary>
    public class User : Record<User>
    {
        #region Fields / Observable Properties

        /// <summary>
        /// Values are kept in backing fields so each setter can compare the old and new value
        /// through the Notifier before it marks the record dirty.
        /// </summary>
        private int _autoId;
        private string _name;
        private string _machine;
        private DateTime? _lastTime;

        #endregion



        #region Constructors

        public User(IDataContext dataContext) : base(dataContext) { }

        #endregion



        #region Data Methods

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            // AutoId is registered as the primary key field, and PrimaryKey below reads and writes
            // the same value.
            fields.ForType<User>().Add(
                "AutoId",
                getValue: r => r.AutoId,
                setValue: (r, v) => r.AutoId = v,
                DataKeyField.PrimaryKey
            ).Add(
                "Name",
                getValue: r => r.Name,
                setValue: (r, v) => r.Name = v
            ).Add(
                "Machine",
                getValue: r => r.Machine,
                setValue: (r, v) => r.Machine = v
            ).Add(
                "LastTime",
                getValue: r => r.LastTime,
                setValue: (r, v) => r.LastTime = v
            );
        }

        #endregion



        #region Properties

        /// <inheritdoc/>
        public override int PrimaryKey { get => AutoId; set => AutoId = value; }

        /// <summary>
        /// Gets a combination of this object's user-friendly <c>Name</c> and
        /// <c>Machine</c> values for display.
        /// </summary>
        public string DisplayName
        {
            get
            {
                // When Name is null and Machine is not, concatenation treats the null as empty.
                // For example, null and "PC1" give " (PC1)".
                string s = Name;
                string m = Machine;
                // The machine part is added only when Machine is non-empty. For example, "Ann" and
                // "PC1" give "Ann (PC1)".
                if (!string.IsNullOrEmpty(m))
                    s += " (" + m + ")";
                // Returns an empty string only when both Name and Machine are null or empty.
                return s ?? string.Empty;
            }
        }

        /// <summary>
        /// Gets/sets the primary key as stored in the database.
        /// </summary>
        public int AutoId
        {
            get { return _autoId; }
            set
            {
                // Returns without marking the record dirty or raising a notice when the new value
                // equals the current one.
                if (!Notifier.SetProperty(ref _autoId, value, out _, true, nameof(AutoId)))
                    return;
                // The record is marked dirty before listeners hear of the change, so a handler
                // already sees it as needing a save.
                SetDirty();
                OnPropertyChanged(nameof(AutoId));
            }
        }

        /// <summary>
        /// Gets/sets the user-friendly name of the user.
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                if (!Notifier.SetProperty(ref _name, value, out _, true, nameof(Name)))
                    return;
                SetDirty();
                OnPropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// Gets/sets the machine name associated with the user.
        /// </summary>
        public string Machine
        {
            get { return _machine; }
            set
            {
                if (!Notifier.SetProperty(ref _machine, value, out _, true, nameof(Machine)))
                    return;
                SetDirty();
                OnPropertyChanged(nameof(Machine));
            }
        }

        /// <summary>
        /// Indicates the most recently recorded activity time of the user.
        /// </summary>
        public DateTime? LastTime
        {
            get { return _lastTime; }
            set
            {
                if (!Notifier.SetProperty(ref _lastTime, value, out _, true, nameof(LastTime)))
                    return;
                SetDirty();
                OnPropertyChanged(nameof(LastTime));
            }
        }

        #endregion
    }
}
