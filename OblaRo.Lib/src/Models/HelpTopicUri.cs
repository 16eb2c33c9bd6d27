/*
 * Pairs a help topic name with a URI string and registers both for serialization under their
 * property names; both are plain auto-properties with no change notification.
 */
using System;
using OblaRo.Data;
using OblaRo.Web;

namespace OblaRo.Models
{
    //========================================================================================================

    public class HelpTopicUri : SerializableObject<HelpTopicUri>
    {
        //----------------------------------------------------------------------------------------------------

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            fields.ForType<HelpTopicUri>()
                .Add<string>("HelpTopic", r => r.HelpTopic, (r, v) => r.HelpTopic = v)
                .Add<string>("Uri", r => r.Uri, (r, v) => r.Uri = v);
        }

        public string HelpTopic { get; set; }
        public string Uri { get; set; }
        /// <summary>
        /// Both strings stay null until assigned or loaded.
        /// </summary>
        public HelpTopicUri() : base(DataObjectType.Unknown) { }
    }
}
