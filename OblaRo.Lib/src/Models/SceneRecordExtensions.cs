using OblaRo.Settings;

namespace OblaRo.Models
{
    public static class SceneRecordExtensions
    {
        /// <summary>
        /// A new media scene takes the wait time and auto-advance of the media bar's media script
        /// defaults; designation and timeline scenes keep their own defaults.
        /// </summary>
        public static void SetDefaults(this ISceneRecord scene, IAppSettings settings)
        {
            if (scene is not MediaScene)
                return;

            scene.WaitTime = settings.MediaBar.MediaScriptWaitTimeDefault;
            scene.GetAttributes().IsAutoAdvance = settings.MediaBar.MediaScriptAutoAdvanceDefault;
        }

        /// <summary>
        /// Sets the scene's script (the scene's own Parent is read-only).
        /// </summary>
        public static void SetParent(this ISceneRecord scene, IScriptRecord script)
            => ((IChildRecord)scene).Parent = script;
    }
}
