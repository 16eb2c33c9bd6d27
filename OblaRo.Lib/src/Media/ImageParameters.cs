namespace OblaRo.Media
{
    public class ImageParameters : MediaParameters, IImageParameters
    {
        public ImageParameters(IImageableFile source, int desiredVerticalResolution = Constants.MediaMaxVerticalResolutionDefault)
            : base(source, desiredVerticalResolution)
        {
        }

        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            if (!base.IsEquivalent(other, tolerance))
                return false;
            // The base check compares only resolution; this also requires the other to be image
            // parameters. SuppressStampsWithName is not compared.
            if (!(other is ImageParameters))
                return false;
            return true;
        }

        /// <summary>
        /// The copy keeps Source but resets resolution to the 4096 default.
        /// </summary>
        public override MediaParameters CloneEmpty()
            => new ImageParameters(Source, Constants.MediaMaxVerticalResolutionDefault);

        /// <summary>
        /// The constructor only accepts an IImageableFile, so this cast holds.
        /// </summary>
        public new IImageableFile Source => (IImageableFile)base.Source;

        /// <summary>
        /// Gets or sets the file name of the image to supress the specifying stamps when it is loaded.
        /// </summary>
        public string? SuppressStampsWithName { get; set; }
    }
}
