/*
 * Holds a server status and a list of help topic links, registered for serialization under the
 * names ServerStatus and Help.
 */
using System.Collections.Generic;
using OblaRo.Data;
using OblaRo.Net;

namespace OblaRo.Models
{
    //========================================================================================================

    public class HelpConfig : SerializableObject<HelpConfig>
    {
        //----------------------------------------------------------------------------------------------------

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            fields.ForType<HelpConfig>()
                .Add<ServerStatus>("ServerStatus", r => r.ServerStatus, (r, v) => r.ServerStatus = v)
                .AddListField<List<HelpTopicUri>>("Help", r => r.Help);
        }

        public ServerStatus ServerStatus { get; set; }
        /// <summary>
        /// Starts as an empty list, though the public setter can replace it.
        /// </summary>
        public List<HelpTopicUri> Help { get; set; } = new List<HelpTopicUri>();
        public HelpConfig() : base(DataObjectType.Unknown) { }
    }
}
