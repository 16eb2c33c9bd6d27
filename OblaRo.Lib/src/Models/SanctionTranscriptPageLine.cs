/*
 * Holds one line of a transcript page: page and line numbers, raw text, a float timecode, and
 * flags for display and redaction. GetTextOnly strips the leading line number from Text and, for
 * synced lines only, splits off a prefix using TranscriptToolkit. GetPageLine packs page and line
 * into one number. A line counts as synced only when its timecode is positive.
 */
using OblaRo.Data;
using OblaRo.Transcripts;

namespace OblaRo.Models;

public class SanctionTranscriptPageLine : Record<SanctionTranscriptPageLine>
{
    private int _index;
    private float _timecode;
    private string _timeStamp;
    private string _temp;
    private int _pageNum;
    private int _lineNum;
    private bool _noDisplay;
    private string _text;
    private bool _redact;

    public SanctionTranscriptPageLine(IDataContext dataContext)
      : base(dataContext) { }

    public string GetTextOnly(out string prefix)
    {
        prefix = String.Empty;

        // A LineNum of 0 has no body text, so both the result and the prefix come back empty.
        if (LineNum == 0)
            return string.Empty;

        string raw = Text;
        if (raw is null) return string.Empty;

        var content = raw.TrimStart(' ');
        // The line number may be written plain or zero-padded. For example, LineNum 7 matches "7"
        // or "07", and LineNum 12 matches "12" or "012".
        string[] excludes = [$"{LineNum}", $"0{LineNum}"];
        // A line holding nothing but its own number, once leading spaces are dropped, counts as
        // empty.
        if (excludes.Contains(content))
            return string.Empty;

        foreach (string exclude in excludes)
        {
            if (content.StartsWith($"{exclude} "))
            {
                // Only the first matching form is removed, and the slice keeps the separating
                // space. For example, "  07 Hello" gives content "07 Hello" and then raw " Hello".
                // If neither form matches, raw stays the original Text with its leading spaces.
                raw = content[exclude.Length..];
                break;
            }
        }

        // Unsynced lines are returned as they stand, with no prefix split.
        if (!IsSynced())
            return raw;

        if (TranscriptToolkit.TryParsePrefixAndText(raw, out string givenPrefix, out string text))
        {
            prefix = givenPrefix;
            return text;
        }

        // When no prefix is found, the text is returned with leading spaces trimmed and the prefix
        // stays empty.
        return raw.TrimStart(' ');
    }
    public int GetPageLine()
        => PageNum * 100 + Math.Max(LineNum, 1);
    /// <summary>
    /// A zero or negative timecode means the line has not been synced.
    /// </summary>
    public bool IsSynced()
        => Timecode > 0;

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);
        fields.ForType<SanctionTranscriptPageLine>()
            .Add("Index", r => r.Index, (r, v) => r.Index = v, DataKeyField.PrimaryKey)
            .Add("Timecode", r => r.Timecode, (r, v) => r.Timecode = v)
            .Add("TimeStamp", r => r.TimeStamp, (r, v) => r.TimeStamp = v)
            .Add("Temp", r => r.Temp, (r, v) => r.Temp = v)
            .Add("PageNum", r => r.PageNum, (r, v) => r.PageNum = v)
            .Add("LineNum", r => r.LineNum, (r, v) => r.LineNum = v)
            .Add("NoDisplay", r => r.NoDisplay, (r, v) => r.NoDisplay = v)
            .Add("Text", r => r.Text, (r, v) => r.Text = v)
            .Add("Redact", r => r.Redact, (r, v) => r.Redact = v)
            ;
    }
    
    // Table key value //
    public int Index { get => _index; set => Notifier.SetProperty(ref _index, value); }

    public float Timecode { get => _timecode; set => Notifier.SetProperty(ref _timecode, value); }
    public string TimeStamp { get => _timeStamp; set => Notifier.SetProperty(ref _timeStamp, value); }
    public string Temp { get => _temp; set => Notifier.SetProperty(ref _temp, value); }
    public int PageNum { get => _pageNum; set => Notifier.SetProperty(ref _pageNum, value); }
    public int LineNum { get => _lineNum; set => Notifier.SetProperty(ref _lineNum, value); }
    public bool NoDisplay { get => _noDisplay; set => Notifier.SetProperty(ref _noDisplay, value); }
    public string Text { get => _text; set => Notifier.SetProperty(ref _text, value); }
    public bool Redact { get => _redact; set => Notifier.SetProperty(ref _redact, value); }

    #region IModelBase

    public override int PrimaryKey { get => Index; set => Index = value; }

    #endregion
}
