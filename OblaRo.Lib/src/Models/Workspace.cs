using OblaRo.Data;
using System.IO;

namespace OblaRo.Models
{
    /// <summary>
    /// A named reference to a project database file.
    /// </summary>
    public class Workspace : SerializableObject<Workspace>
    {
        #region Properties

        /// <summary>
        /// Gets or sets human readable project name.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the absolute path representing the project database
        /// file.
        /// </summary>
        public string Path { get; set; } = string.Empty;

        #endregion



        #region Constructors

        /// <summary>
        /// Creates a new <c>Workspace</c> instance.
        /// </summary>
        public Workspace() : base(DataObjectType.Unknown) { }

        /// <summary>
        /// Creates a new <c>Workspace</c> instance with given property values.
        /// </summary>
        public Workspace(string path, string name) : base(DataObjectType.Unknown)
        {
            // Neither value is checked, so a null path or name is stored as given.
            Path = path;
            Name = name;
        }

        /// <summary>
        /// Creates a new <c>Workspace</c> instance with given database path and
        /// default <c>Name</c> property value.
        /// </summary>
        public Workspace(string path) : base(DataObjectType.Unknown)
        {
            Path = path;
            // Takes the file name without its extension as the default name. For example,
            // "C:\cases\Smith.db" gives "Smith".
            Name = System.IO.Path.GetFileNameWithoutExtension(path);
        }

        #endregion



        #region IEquivalence Methods

        /// <summary>
        /// Equality covers only Name and Path and uses exact, case-sensitive string comparison, so
        /// the tolerance argument has no effect.
        /// </summary>
        public override bool IsEquivalent(object other, Tolerance tolerance) =>
            other is Workspace o && Name == o.Name && Path == o.Path;

        #endregion



        #region Data Methods

        /// <summary>
        /// The names "Name" and "Path" are the serialized field names, so renaming them would stop
        /// existing stored entries from loading into these properties.
        /// </summary>
        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            fields.ForType<Workspace>().Add(
                "Name",
                getValue: r => r.Name,
                setValue: (r, v) => r.Name = v
            ).Add(
                "Path",
                getValue: r => r.Path,
                setValue: (r, v) => r.Path = v
            );
        }

        #endregion
    }
}
