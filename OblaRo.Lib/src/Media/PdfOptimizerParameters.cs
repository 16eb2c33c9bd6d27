using OblaRo.Data;

namespace OblaRo.Media;

/// <summary>
/// Option set for the qpdf run, serialized field by field; each flag maps to command-line switches
/// through ToArguments.
/// </summary>
public class PdfOptimizerParameters : SerializableObject<PdfOptimizerParameters>, IMediaOptimizerParameters, ICanClone
{
    /// <summary>
    /// Linearize, DisableObjectStreams, CoalescePageContents, OptimizeImages and
    /// RemoveUnreferencedResources start true; every other flag starts false.
    /// </summary>
    private bool _keepOriginal, _linearize = true;
    private bool disableObjectStreams = true, coalescePageContents = true;
    private bool optimizeImages = true, _autoRecover;
    private bool _flattenAnnotations, _disableStreamCompression;
    private bool removeUnreferencedResources = true, _rasterizeContents;
    private string _inputFilePath, _outputFilePath;

    /// <summary>
    /// Each property listed here is read and written through its public setter, so loading also
    /// raises change notifications.
    /// </summary>
    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);

        // A new option must be added here as well, or it is lost when the parameters are
        // serialized.
        fields.ForType<PdfOptimizerParameters>()
            .Add(nameof(InputFilePath), r => r.InputFilePath, (r, v) => r.InputFilePath = v)
            .Add(nameof(OutputFilePath), r => r.OutputFilePath, (r, v) => r.OutputFilePath = v)
            .Add(nameof(KeepOriginal), r => r.KeepOriginal, (r, v) => r.KeepOriginal = v)
            .Add(nameof(Linearize), r => r.Linearize, (r, v) => r.Linearize = v)
            .Add(nameof(AutoRecover), r => r.AutoRecover, (r, v) => r.AutoRecover = v)
            .Add(nameof(FlattenAnnotations), r => r.FlattenAnnotations, (r, v) => r.FlattenAnnotations = v)
            .Add(nameof(DisableObjectStreams), r => r.DisableObjectStreams, (r, v) => r.DisableObjectStreams = v)
            .Add(nameof(CoalescePageContents), r => r.CoalescePageContents, (r, v) => r.CoalescePageContents = v)
            .Add(nameof(OptimizeImages), r => r.OptimizeImages, (r, v) => r.OptimizeImages = v)
            .Add(nameof(DisableStreamCompression), r => r.DisableStreamCompression, (r, v) => r.DisableStreamCompression = v)
            .Add(nameof(RemoveUnreferencedResources), r => r.RemoveUnreferencedResources, (r, v) => r.RemoveUnreferencedResources = v)
            .Add(nameof(RasterizeContents), r => r.RasterizeContents, (r, v) => r.RasterizeContents = v);

    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PdfOptimizerParameters"/> class.
    /// </summary>
    public PdfOptimizerParameters() : base(DataObjectType.Unknown) { }

    /// <summary>
    /// Gets or sets the input pdf file path.
    /// </summary>
    public string InputFilePath
    {
        get => _inputFilePath;
        // Every setter goes through the notifier, so bound views see changes made by the optimizer
        // itself, such as the adjusted output path.
        set => Notifier.SetProperty(ref _inputFilePath, value);
    }

    /// <summary>
    /// Gets or sets the output pdf file path.
    /// </summary>
    public string OutputFilePath
    {
        get => _outputFilePath;
        set => Notifier.SetProperty(ref _outputFilePath, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to keep the original pdf file.
    /// </summary>
    public bool KeepOriginal
    {
        get => _keepOriginal;
        set => Notifier.SetProperty(ref _keepOriginal, value);
    }
    /// <summary>
    /// Gets or sets a value indicating whether to linearize the pdf file.
    /// </summary>
    public bool Linearize
    {
        get => _linearize;
        set => Notifier.SetProperty(ref _linearize, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to recover file automatically.
    /// </summary>
    public bool AutoRecover
    {
        get => _autoRecover;
        set => Notifier.SetProperty(ref _autoRecover, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to flatten annotations.
    /// </summary>
    public bool FlattenAnnotations
    {
        get => _flattenAnnotations;
        set => Notifier.SetProperty(ref _flattenAnnotations, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to disables object streams.
    /// </summary>
    public bool DisableObjectStreams
    {
        // Emitted as "--object-streams=disable" when true.
        get => disableObjectStreams;
        set => Notifier.SetProperty(ref disableObjectStreams, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to coalesce page contents.
    /// </summary>
    public bool CoalescePageContents
    {
        get => coalescePageContents;
        set => Notifier.SetProperty(ref coalescePageContents, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to optimize images.
    /// </summary>
    public bool OptimizeImages
    {
        // When true, adds six switches that drop every size threshold to zero, so even tiny and
        // inline images are considered.
        get => optimizeImages;
        set => Notifier.SetProperty(ref optimizeImages, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to disables stream compression .
    /// </summary>
    public bool DisableStreamCompression
    {
        // When true, streams are written uncompressed and fully decoded, which usually makes the
        // file larger.
        get => _disableStreamCompression;
        set => Notifier.SetProperty(ref _disableStreamCompression, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to removes unused resources.
    /// </summary>
    public bool RemoveUnreferencedResources
    {
        get => removeUnreferencedResources;
        set => Notifier.SetProperty(ref removeUnreferencedResources, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to rasterize contents.
    /// </summary>
    public bool RasterizeContents
    {
        // Not a qpdf switch; after qpdf finishes, each page is rendered to an image and the file
        // is rebuilt from those images.
        get => _rasterizeContents;
        set => Notifier.SetProperty(ref _rasterizeContents, value);
    }
}
