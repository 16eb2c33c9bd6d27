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
