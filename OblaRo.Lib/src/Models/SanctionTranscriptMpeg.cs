/*
 * Describes one media file attached to a transcript. It is a row keyed by Index that holds a media
 * group, an ID string, the file's full path, and float Duration and Offset values. Each setter
 * raises a change notification through Notifier. FillSerializableFields maps every property by
 * name, with ID stored under "ID", and PrimaryKey simply forwards to Index.
 */
using OblaRo.Data;

namespace OblaRo.Models;

public class SanctionTranscriptMpeg : Record<SanctionTranscriptMpeg>
{
    private int _index;
    private string _mediaGroup;
    private string _id;
    private string _fullPath;
    private float _duration;
    private float _offset;

    public SanctionTranscriptMpeg(IDataContext dataContext)
      : base(dataContext) { }

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);
        fields.ForType<SanctionTranscriptMpeg>()
            .Add("Index", r => r.Index, (r, v) => r.Index = v, DataKeyField.PrimaryKey)
            .Add("MediaGroup", r => r.MediaGroup, (r, v) => r.MediaGroup = v)
            .Add("ID", r => r.ID, (r, v) => r.ID = v)
            .Add("FullPath", r => r.FullPath, (r, v) => r.FullPath = v)
            .Add("Duration", r => r.Duration, (r, v) => r.Duration = v)
            .Add("Offset", r => r.Offset, (r, v) => r.Offset = v)
            ;
    }
    
    // Table key value //
    public int Index { get => _index; set => Notifier.SetProperty(ref _index, value); }

    public string MediaGroup { get => _mediaGroup; set => Notifier.SetProperty(ref _mediaGroup, value); }
    public string ID { get => _id; set => Notifier.SetProperty(ref _id, value); }
    public string FullPath { get => _fullPath; set => Notifier.SetProperty(ref _fullPath, value); }
    /// <summary>
    /// Duration and Offset are plain floats; this class fixes no unit and applies no range check to
    /// either.
    /// </summary>
    public float Duration { get => _duration; set => Notifier.SetProperty(ref _duration, value); }
    public float Offset { get => _offset; set => Notifier.SetProperty(ref _offset, value); }

    #region IModelBase

    public override int PrimaryKey { get => Index; set => Index = value; }

    #endregion
}
