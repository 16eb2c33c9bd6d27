namespace OblaRo.Graphics
{
    /// <summary>
    /// Describes a media container for rundown scripts.
    /// </summary>
    public class ScriptedMediaContainer : MediaContainer<ScriptedMediaContainer>, IScriptedMediaContainer
    {
        /// <summary>
        /// Gets the scrolling text container.
        /// </summary>
        public Drawing ScrollingTextContainer { get; } = new();

        /// <summary>
        /// Gets the deposition container.
        /// </summary>
        public Drawing DepositionContainer { get; } = new();

        /// <summary>
        /// Initializes a new instance of the <see cref="ScriptedMediaContainer" /> class.
        /// </summary>
        public ScriptedMediaContainer()
        {
            // The deposition container is added before the scrolling text container, so the two
            // children keep this order after the pane and overlay containers.
            AddChild(DepositionContainer);
            AddChild(ScrollingTextContainer);
        }
    }
}
