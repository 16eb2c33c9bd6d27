/*
 * Keeps a RichTextBox and one transcript line view model in step in both directions. Setting the
 * attached Line property subscribes to that line's MatchInfoChanged and rebuilds the box's
 * paragraph, showing each search match span as a bold run and the active match on a yellow
 * background. Typing in the box raises TextChanged, which is throttled through the AsyncNotifier
 * and written back to the line's text on the dispatcher. Both directions share the IsUpdatingLines
 * flag, so a rebuild is never taken for a user edit.
 */
namespace OblaRo.Windows.Views.Designations;

using OblaRo.ViewModels.Designations;
using OblaRo.Utils;
using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.ComponentModel;
using System.Windows.Controls;

public partial class TranscriptLineViewModelBehaviors : Behavior<RichTextBox>, ISender
{
    /// <summary>
    /// Attached property that holds the line shown; LinePropertyChanged runs on every change,
    /// including one from null, to move the event subscription and rebuild the runs.
    /// </summary>
    public static readonly DependencyProperty LineProperty = DependencyProperty.RegisterAttached(
        "Line",
        typeof(ITranscriptLineViewModel),
        typeof(TranscriptLineViewModelBehaviors),
        new UIPropertyMetadata(null, LinePropertyChanged));

    private Paragraph _paragraph;

    public static ITranscriptLineViewModel GetLine(DependencyObject obj)
    {
        return (ITranscriptLineViewModel)obj.GetValue(LineProperty);
    }

    public static void SetLine(DependencyObject obj, ITranscriptLineViewModel value)
    {
        obj.SetValue(LineProperty, value);
    }

#region Properties

    /// <summary>
    /// Instance view of the attached property as stored on this behavior; CopyLinesToXaml and
    /// ParseTextToLines read it through GetLine().
    /// </summary>
    public ITranscriptLineViewModel Line
    {
        get => GetLine(this);
        set => SetValue(LineProperty, value);
    }

#endregion

#region Methods

    public ITranscriptLineViewModel GetLine()
    {
        return GetLine(this);
    }

    public void SetLine(ITranscriptLineViewModel value)
    {
        SetLine(this, value);
    }

#endregion

#region ISender

    public event PropertyChangedEventHandler PropertyChanged;

    PropertyChangedEventHandler ISender.PropertyChanged => this.PropertyChanged;

#endregion

    private TimeSpan _buffer = TimeSpan.FromMilliseconds(250);

    public TranscriptLineViewModelBehaviors()
    {
        // The notifier takes this behavior as its sender; the throttled write-back in
        // AssociatedObject_TextChanged goes through it.
        this.Notifier = new AsyncNotifier(this);
    }

    public NotifySynchronizationScope BeginNotifySynchronizationScope(bool propagate = false)
    {
        return this.Notifier.BeginSynchronizationScope();
    }

    public NotifySuspensionScope BeginNotifySuspensionScope(bool propagate = false)
    {
        return this.Notifier.BeginSuspensionScope();
    }

    protected override void OnAttached()
    {
        base.OnAttached();
        this.AssociatedObject.TextChanged += this.AssociatedObject_TextChanged;
        // Builds the runs at once, because Line may have been set before attachment, when
        // CopyLinesToXaml had no box to fill and returned early.
        this.CopyLinesToXaml();
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();
        this.AssociatedObject.TextChanged -= this.AssociatedObject_TextChanged;
    }

    /// <summary>
    /// Rebuilds the box's paragraph from the line's text and matches. It returns at once when an
    /// update is already under way, and otherwise holds IsUpdatingLines for the whole rebuild, so
    /// the TextChanged events caused by replacing inlines are ignored.
    /// </summary>
    private void CopyLinesToXaml()
    {
        if (this.IsUpdatingLines)
        {
            return;
        }

        this.IsUpdatingLines = true;
        try
        {
        // Clear and populate the FlowDocument blocks
        this.AssociatedObject?.Document?.Blocks?.Clear();
        var line = this.GetLine();
        // With no line the box stays empty, because its blocks were cleared just above.
        if (line is null)
        {
            return;
        }

        var richTextBox = this.AssociatedObject;
        if (richTextBox is null)
        {
            return;
        }

        // A box without a document gets a new one, so the paragraph has somewhere to go.
        if (richTextBox.Document is not { } document)
        {
            document = new();
            richTextBox.Document = document;
        }

        // Reuse the existing RichTextBoxParagraph from the document
        if (document.Blocks.OfType<Paragraph>().FirstOrDefault() is not { } paragraph)
        {
            paragraph = new();
            document.Blocks.Add(paragraph);
        }

        paragraph.Inlines.Clear();

        // Build runs for the paragraph inlines
        var runs = new List<Run>();
        var index = 0;
        var length = 0;
        var text = line.Item.Text;
        var matches = line.MatchInfo.Matches;
        // Matches are walked in order, and each adds at most one span, the one whose Line is this
        // very view model; matches without such a span are skipped. Spans are expected to be
        // ascending and non-overlapping: plain text is emitted only while index is behind Begin,
        // so an earlier span reaching past Begin would make the bold run repeat text.
        foreach (var match in matches)
        {
            var span = match.Spans.FirstOrDefault(s => object.ReferenceEquals(s.Line, line));
            if (span is null)
            {
                continue;
            }

            // For the text "one two" and a span with Begin 4 and Length 3, the plain run is
            // Substring(0, 4) = "one " and the bold run is "two".
            if (index < span.Range.Begin)
            {
                length = span.Range.Begin - index;
                runs.Add(new(text.Substring(index, length)));
            }

            length = span.Range.Length;
            var matchRun = new Run(text.Substring(span.Range.Begin, length))
                           {
                               FontWeight = FontWeights.Bold,
                               Foreground = Brushes.Black,
                           };

            if (object.ReferenceEquals(match, line.MatchInfo.ActiveMatch))
            {
                matchRun.Background = Brushes.Yellow;
            }

            runs.Add(matchRun);
            // The next plain run starts one past Range.End, so End is used as the index of the
            // span's last character.
            index = span.Range.End + 1;
        }

        // Whatever follows the last span, or the whole text when no span belongs to this line,
        // becomes one trailing plain run; a zero or negative length adds nothing.
        length = text.Length - index;
        if (length > 0)
        {
            runs.Add(new(text.Substring(index, length)));
        }

        // Populate the RichTextBoxParagraph inlines
        paragraph.Inlines.AddRange(runs);
        }
        finally
        {
            // Reset in finally, so an exception or an early return inside the try never leaves
            // user edits being ignored.
            this.IsUpdatingLines = false;
        }
    }

    private void AssociatedObject_TextChanged(
        object sender,
        TextChangedEventArgs e)
    {
        // Edits made by CopyLinesToXaml or ParseTextToLines are skipped here, so only user typing
        // is written back.
        if (this.IsUpdatingLines)
        {
            return;
        }

        // Bursts of typing go to the notifier's throttled invocation with an interval of 500,
        // instead of writing the line on every keystroke.
        this.Notifier.InvokeThrottled(this.ParseTextToLines, 500, true);
    }

    protected AsyncNotifier Notifier { get; }

    /// <summary>
    /// Copies the edited text of the box back to the line, which is then marked modified; runs on
    /// the box's thread and never feeds back into the rebuild of the runs.
    /// </summary>
    private void ParseTextToLines()
    {
        // Invoke waits for the dispatcher to run the write, since the throttled call may arrive
        // off the box's thread and the document can only be read on that thread.
        this.Dispatcher.Invoke(() =>
        {
            var line = this.GetLine();
            if (line is null || this.AssociatedObject?.Document is not { } document)
            {
                return;
            }

            // A FlowDocument's text ends with the paragraph's line break, so trailing CR and LF
            // are stripped before comparing; an unchanged text returns without marking the line
            // modified.
            var text = new TextRange(document.ContentStart, document.ContentEnd).Text.TrimEnd('\r', '\n');
            if (text == line.Item.Text)
            {
                return;
            }

            this.IsUpdatingLines = true;
            try
            {
                line.Item.Text = text;
                line.IsTextModified = true;
            }
            finally
            {
                this.IsUpdatingLines = false;
            }
        });
    }

    private void LineMatchInfoChanged(object sender, EventArgs e)
    {
        // InvokeAsync queues the rebuild on the box's thread and returns at once, so the event can
        // be raised from any thread.
        this.Dispatcher.InvokeAsync(this.CopyLinesToXaml);
    }

    public static void LinePropertyChanged(
        DependencyObject o,
        DependencyPropertyChangedEventArgs e)
    {
        // The callback is static; the behavior whose Line changed arrives as o.
        if (o is not TranscriptLineViewModelBehaviors singleton)
        {
            return;
        }

        if (e.OldValue is ITranscriptLineViewModel oldLine)
        {
            // Unsubscribing the old line stops a replaced line from rebuilding this box when its
            // matches change later.
            oldLine.MatchInfoChanged -= singleton.LineMatchInfoChanged;
        }

        if (e.NewValue is ITranscriptLineViewModel line)
        {
            line.MatchInfoChanged += singleton.LineMatchInfoChanged;
        }

        singleton.CopyLinesToXaml();
    }

    /// <summary>
    /// True while this behavior is writing the box's content or the line's text; it stops each
    /// direction from setting off the other.
    /// </summary>
    private bool IsUpdatingLines
    {
        get;
        set;
    }

    public bool IsNotifyingSynchronously => this.Notifier.IsNotifyingSynchronously;
}
