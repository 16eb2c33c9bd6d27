/*
 * Generic abstract base for audiovisual records. It forwards the media type and data context to
 * the file-backed media base and adds the audiovisual record interface.
 */
using OblaRo.Data;
using OblaRo.Media;

namespace OblaRo.Models;

public abstract class AudiovisualBase<TSelf, TAttr, TChild> : L1MediaWithFile<TSelf, TAttr, TChild>,
    IAudiovisualRecord
where TSelf : AudiovisualBase<TSelf, TAttr, TChild>
where TAttr : MediaAttributes<TAttr>, new()
 where TChild : class, IL2Media
{
    #region Constructors

    protected AudiovisualBase(MediaType mediaType, IDataContext dataContext) : base(mediaType, dataContext)
    {
    }
    #endregion Constructors
}
