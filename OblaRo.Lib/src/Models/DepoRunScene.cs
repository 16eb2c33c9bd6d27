namespace OblaRo.Models
{
    /// <summary>
    /// Model for a single scene in a DepoRun
    /// </summary>
    public class DepoRunScene : SceneBase<DepoRunScene, DepoRun>
    {
        /// <summary>
        /// Deposition playback scenes advance on their own by default when the media finishes.
        /// </summary>
        public DepoRunScene()
        {
            Options = new SceneOptions { IsAutoAdvance = true };
        }
    }
}
