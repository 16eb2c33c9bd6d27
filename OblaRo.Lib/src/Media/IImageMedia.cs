/*
 * Loaded image media that can be cleared, saved to a stream or path, and edited through an image
 * context callback.
 */
using System;
using System.IO;

namespace OblaRo.Media;

public interface IImageMedia : IMedia<IImageParameters, IImageInfo>, IObservableObject, IEquivalence
{
    void Clear();
    void Save(Stream destination);
    void Save(string path);
    void Edit(Action<IImageContext> edit);
}
