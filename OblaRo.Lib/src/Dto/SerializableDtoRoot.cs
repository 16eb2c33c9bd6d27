/*
 * Base for root DTOs that carry a version string. FillSerializableFields adds a Version field
 * after the fields the base class registers.
 */
using System;
using System.Xml.Serialization;
using OblaRo.Data;

namespace OblaRo.Dto
{
    public abstract class SerializableDtoRoot<TSelf, TSource> : SerializableDto<TSelf, TSource>
       where TSelf : SerializableDtoRoot<TSelf, TSource>, new()
       where TSource : class
    {
        protected SerializableDtoRoot()
        { }

        protected SerializableDtoRoot(Version version)
        {
            Version = version?.ToString(3);
        }

        /// <summary>
        /// Reports no upgrade by default; derived roots may override it.
        /// </summary>
        public virtual bool Upgrade(Version from, Version to) => false;

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            fields.ForType<TSelf>().Add(
                "Version",
                r => r.Version,
                (r, v) => r.Version = v);
        }

        [XmlAttribute]
        public string Version { get; set; }
    }
}
