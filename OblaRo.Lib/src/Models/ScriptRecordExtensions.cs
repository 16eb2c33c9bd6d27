using OblaRo.Data;
using OblaRo.Collections;
using OblaRo.Extensions;
using IRepositoryReadContext = OblaRo.Services.IRepositoryReadContext;

namespace OblaRo.Models
{
    public static class ScriptRecordExtensions
    {
        /// <summary>
        /// Loads the script's children before reading them, so the result holds only the children
        /// that are scene records, in stored order.
        /// </summary>
        public static async Task<List<ISceneRecord>> GetScenes(this IScriptRecord s, IRepositoryReadContext repo)
        {
            await s.LoadChildren(repo);
            return s.Children.ReadOnly.OfType<ISceneRecord>().ToList();
        }

        /// <summary>
        /// The scenes that play as one with the scene, in script order: back to the first scene
        /// after one that does not auto advance, and on while each scene auto advances to the next.
        /// </summary>
        public static async Task<List<ISceneRecord>> GetAutoAdvanceGroup(this ISceneRecord scene, IRepositoryReadContext repo)
        {
            var scenes = scene.Parent is null ? new List<ISceneRecord>() : await scene.Parent.GetScenes(repo);
            var first = scenes.FindIndex(s => s.IsEquivalent(scene));
            if (first < 0)
                return new List<ISceneRecord> { scene };

            var last = first;
            while (first > 0 && scenes[first - 1].Attributes?.IsAutoAdvance == true)
                first--;
            while (last < scenes.Count - 1 && scenes[last].Attributes?.IsAutoAdvance == true)
                last++;
            return scenes.GetRange(first, last - first + 1);
        }

        /// <summary>
        /// The attachments of type T of the scenes, in scene order; scenes without one are skipped.
        /// </summary>
        public static List<T> FindAttachments<T>(this IEnumerable<ISceneRecord> scenes) where T : class, IMediaRecord
            => scenes.Select(s => s.Attachment as T).WhereNotNull().ToList();

        public static async Task<List<T>> FindSceneAttachments<T>(this IScriptRecord s, IRepositoryReadContext repo)
            where T : class, IMediaRecord
        {
            // A phantom script is never loaded from the repository, so only the children it
            // already holds in memory are read.
            if (!s.IsPhantom)
            {
                await s.LoadChildren(repo);
            }
            // Children that are not scenes, scenes with no attachment, and attachments not of type
            // T are all dropped.
            return s.Children.ReadOnly.Select(c => (c as ISceneRecord)?.Attachment as T).WhereNotNull().ToList();
        }
    }
}
