using OblaRo.Data;
using System.Security.Cryptography;
using System.Text;
using Encoding = System.Text.Encoding;

namespace OblaRo.Models
{
        /// <summary>
        /// Represents a source script, such as a deposition or trial script or police
        /// interview transcript.
        /// </summary>
        public abstract class ScriptBase<TSelf, TChild> : ScriptBase<TSelf, MediaAttributes, TChild>, IScriptRecord
                where TSelf : ScriptBase<TSelf, TChild>
                where TChild : class, ISceneRecord
        {
                /// <summary>
                /// Fixes the attribute type to MediaAttributes for scripts that need no custom
                /// attributes; the media type is passed through to the base.
                /// </summary>
                protected ScriptBase(MediaType mediaType, IDataContext dataContext) : base(mediaType, dataContext)
                {
                }
        }
}
