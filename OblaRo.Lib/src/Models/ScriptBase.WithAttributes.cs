using OblaRo.Collections;
using OblaRo.Data;
using System.Linq;

namespace OblaRo.Models
{
	/// <summary>
	/// Represents a source script, such as a deposition or trial script or police
	/// interview transcript. The only difference between this type and its base type
	/// is that the direct children of this script (if any) must be scenes.
	/// </summary>
	public abstract class ScriptBase<TSelf, TAttr, TChild> : L1Media<TSelf, TAttr, TChild>,
		IScriptRecord
		where TSelf : ScriptBase<TSelf, TAttr, TChild>
		where TAttr : MediaAttributes<TAttr>, new()
		where TChild : class, ISceneRecord
	{
		protected ScriptBase(MediaType mediaType, IDataContext dataContext) : base(mediaType, dataContext)
		{
		}
		          
		/// <summary>
		/// A script takes its media source from its first child; with no children, or a first child
		/// that is not a media record, it is null.
		/// </summary>
		public override IMediaSourceRecord? MediaSourceRecord 
		{
			get 
			{
				return Children?.FirstOrDefault() is IMediaRecord m ? m.MediaSourceRecord : null;
			} 
		}

	}
}
