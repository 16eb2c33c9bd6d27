using OblaRo.Data;
using OblaRo.IO;

namespace OblaRo.Models;

public class DepositionSegment : SegmentBase<DepositionSegment, SegmentAttributes, Deposition, Designation>
{
    /// <summary>
    /// The no-sync filename keeps the segment from being treated as a file of its own.
    /// </summary>
    public DepositionSegment(IDataContext dataContext) : base(MediaType.DepositionSegment, dataContext) =>
        Filename = Constants.FilenameNoSync;

    public override bool TryFindExistingMediaPath(out string absolutePath)
    {
        if (base.TryFindExistingMediaPath(out absolutePath))
            return true;

        // When the base lookup fails, the same path is retried with each registered audiovisual
        // extension.
        var extensions = DataContext.AppSettings.MediaRegistration.AudiovisualFileExtensions;

        return PathHelper.TryFindExistingPath(GetAbsoluteFilePath(), out absolutePath, extensions);
    }

    //  Segments don't own a file, this records the same file as its parent, but with time data.
    public override bool OwnsFile => false;
}
