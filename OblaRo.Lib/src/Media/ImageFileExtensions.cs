namespace OblaRo.Media
{
    public static class ImageFileExtensions
    {
        /// <summary>
        /// Saves the specified file to the given path.
        /// </summary>
        public static void Save(this IImageableFile f, string path, IImageParameters? parameters, int maxVerticalResolution)
        {
            // CreateNew throws if the file already exists, so this never overwrites; the image
            // stream is disposed after copying.
            using (var src = f.GetImage(parameters, maxVerticalResolution))
            using (var dst = new System.IO.FileStream(path, System.IO.FileMode.CreateNew))
                src.CopyTo(dst);
        }

        /// <inheritdoc cref="Save(IImageableFile, string, IImageParameters?, int)"/>
        public static void Save(this IImageableFile f, string path, int maxVerticalResolution)
        {
            f.Save(path, null, maxVerticalResolution);
        }
    }
}
