namespace OblaRo.IO.Export
{
    /// <summary>
    /// An export that writes media files; while such exports run, the export context holds an
    /// image writer for them (<see cref="IExportContext.ImageWriter"/>).
    /// </summary>
    public interface IImageExport : IExportToFile
    {
    }
}
