/*
 * Holds a case's identity and descriptive data on top of the shared case properties base: an Id
 * string with a Guid derived from it, names, creator, creation time and settings. Every setter
 * except Guid's returns early when the value is unchanged; otherwise it marks the record dirty and
 * raises the property change.
 */
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Settings;
using System;

namespace OblaRo.Models
{
    public class CaseProperties : CasePropertiesBase<CaseProperties>
    {
        #region Constructors

        public CaseProperties(IDataContext dataContext) : base(dataContext)
        {
            // Assigning through the Id setter rather than the field also fills Guid, here with the
            // parsed fresh value.
            Id = Guid.NewGuid().ToString();
            CreatedOn = DateTime.Now;
            // Settings is set on the field directly, so no dirty mark or notification is raised
            // for it.
            _settings = new CaseSettings();
        }

        #endregion
        #region Fields

        private string _id;
        private string _name;
        private string _briefName;
        private int _createdBy;
        private DateTime _createdOn;
        private CaseSettings _settings;
        private Guid _guid;

        #endregion
        #region Accessors

        public Guid Guid
        {
            get => _guid;
            set => Notifier.SetProperty(ref _guid, value);
        }

        public string Id
        {
            get => _id;
            set
            {
                // SetProperty's return value tells whether the value changed. An equal value
                // returns here, so no dirty mark or notification follows.
                if (!Notifier.SetProperty(ref _id, value, out _))
                    return;

                // A null or empty Id leaves Guid as it was. Guid text parses to that Guid, while
                // text such as "case-7" gets a fresh random Guid that then no longer matches Id.
                if (!string.IsNullOrEmpty(value))
                {
                    if (Guid.TryParse(value, out Guid guid))
                        Guid = guid;
                    else
                        Guid = Guid.NewGuid();
                }

                SetDirty();
                OnPropertyChanged(nameof(Id));
            }
        }

        public string Name
        {
            get => _name;
            set
            {
                if (!Notifier.SetProperty(ref _name, value, out _))
                    return;

                SetDirty();
                OnPropertyChanged(nameof(Name));
            }
        }

        public string BriefName
        {
            get => _briefName;
            set
            {
                if (!Notifier.SetProperty(ref _briefName, value, out _))
                    return;

                SetDirty();
                OnPropertyChanged(nameof(BriefName));
            }
        }

        public int CreatedBy
        {
            get => _createdBy;
            set
            {
                if (!Notifier.SetProperty(ref _createdBy, value, out _))
                    return;

                SetDirty();
                OnPropertyChanged(nameof(CreatedBy));
            }
        }

        public DateTime CreatedOn
        {
            get => _createdOn;
            set
            {
                if (!Notifier.SetProperty(ref _createdOn, value, out _))
                    return;

                SetDirty();
                OnPropertyChanged(nameof(CreatedOn));
            }
        }

        public CaseSettings Settings
        {
            get => _settings;
            set
            {
                // Null is replaced by a new CaseSettings, so Settings is never null after a set.
                value = value ?? new CaseSettings();

                if (!Notifier.SetProperty(ref _settings, value, out _))
                    return;

                SetDirty();
                OnPropertyChanged(nameof(Settings));
            }
        }

        #endregion
        #region Public methods        

        public override string ToString() => this.ToDiagnostic(Name);

        #endregion
        #region Protected methods

        /// <summary>
        /// Guid is not among these fields; on load it is restored through the Id setter.
        /// </summary>
        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);
            fields.ForType<CaseProperties>()
                .Add("Id", r => r.Id, (r, v) => r.Id = v)
                .Add("Name", r => r.Name, (r, v) => r.Name = v)
                .Add("BriefName", r => r.BriefName, (r, v) => r.BriefName = v)
                .Add("CreatedBy", r => r.CreatedBy, (r, v) => r.CreatedBy = v)
                .Add("CreatedOn", r => r.CreatedOn, (r, v) => r.CreatedOn = v)
                .Add("Settings", r => r.Settings, (r, v) => r.Settings = v);
        }

        #endregion

    }
}
