using OblaRo.Data;

namespace OblaRo.Models
{
        public class MediaScript : ScriptBase<MediaScript, MediaScene>
        {
                public MediaScript(IDataContext dataContext) : base(MediaType.MediaScript, dataContext)
                {
                }

	        /// <summary>
	        /// Returns a value indicating whether the given child record can have an attachment.
	        /// </summary>
	        public override bool CanChildHaveAttachment(IMediaRecord? record) => record is 
		        not null and not Link and not DepositionSegment and not ISceneRecord and not Deposition;
        }
}
