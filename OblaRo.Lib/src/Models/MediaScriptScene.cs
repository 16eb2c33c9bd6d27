namespace OblaRo.Models
{
    /// <summary>
    /// Model for a single scene in a MediaScript
    /// </summary>
    public class MediaScriptScene : SceneBase<MediaScriptScene, MediaScript>
    {
		/// <summary>
		/// Script scenes keep the default options, so auto-advance starts off.
		/// </summary>
		public MediaScriptScene()
		{
        }
    }
}
