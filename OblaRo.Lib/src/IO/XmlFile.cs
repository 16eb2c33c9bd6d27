/*
 * Loads an XML file into DTO roots, optionally converts the root into a model object, and reports
 * success as a bool instead of throwing. A null path, a missing file or any exception gives false,
 * and exceptions are logged.
 */
using OblaRo.Dto;
using OblaRo.Extensions;
using OblaRo.Utils;
using System;

namespace OblaRo.IO
{
    public class XmlFile : TextFile
    {
        public XmlFile(string path, IFileManager fileManager)
            : base(path, fileManager)
        {
        }

        public bool TryLoad<TDtoRoot, T>(out T instance)
            where TDtoRoot : CreateableRootDto<T>
            where T : class, new()
        {
            // The DTO root is discarded; callers get only the created instance.
            return TryLoad<TDtoRoot, T>(out instance, out var dtoroot);
        }

        public bool TryLoad<TDtoRoot, T>(out T instance, out TDtoRoot dtoRoot)
            where TDtoRoot : CreateableRootDto<T>
            where T : class, new()
        {
            instance = default;
            dtoRoot = default;

            try
            {
                var path = Path;
                if ((path == null) || (!Exists))
                {
                    return false;
                }

                dtoRoot = XmlUtil.Load<TDtoRoot>(path);
                // If the DTO loads but Create returns null, the result is false while dtoRoot is
                // still handed back to the caller.
                if ((instance = ((ICanCreate<T>)dtoRoot).Create()) is not null)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Handle(ex, LogAspect.IO_Filesystem, false);
            }

            return false;
        }

        public bool TryLoad<TDtoRoot>(out TDtoRoot dtoRoot) where TDtoRoot : RootDto
        {
            dtoRoot = default;

            try
            {
                var path = Path;
                if ((path == null) || (!Exists))
                {
                    return false;
                }

                dtoRoot = XmlUtil.Load<TDtoRoot>(path);
                return true;
            }
            catch (Exception ex)
            {
                // This overload routes errors through a virtual hook that subclasses can override;
                // the other overloads log directly.
                OnLoadError(ex);
            }

            return false;
        }

        protected virtual void OnLoadError(Exception ex)
        {
            Log.Handle(ex, LogAspect.IO_Filesystem, false);
        }
    }
}
