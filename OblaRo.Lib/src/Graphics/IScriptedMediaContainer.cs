using OblaRo.Collections;
using OblaRo.Data;

namespace OblaRo.Graphics
{
    /// <summary>
    /// Represents any OblaRo script media item that is playing.
    /// </summary>
    public interface IScriptedMediaContainer : IMediaContainer
    {
        /// <summary>
        /// Container for the transcript text that scrolls beside the media.
        /// </summary>
        public Drawing ScrollingTextContainer { get; }

        /// <summary>
        /// Container for the deposition drawing shown by a scripted media item.
        /// </summary>
        public Drawing DepositionContainer { get; }
    }
}
