/*
 * Lets a bound sequence of Inline objects supply the text content of a TextBlock or RichTextBox
 * through an attached property. On every change, the callback empties the target's inlines and
 * then adds the new ones, so a null value leaves the control empty. For a RichTextBox, only the
 * first Paragraph of its document is rewritten, and the document and paragraph are created when
 * missing. Any other element type stores the value but is left as it was.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace OblaRo.Windows.Controls.Behaviors
{
    public static class BindableInlines
    {
        /// <summary>
        /// The default is null, so the callback first runs when a non-null sequence is set.
        /// </summary>
        public static readonly DependencyProperty BindableInlinesProperty =
            DependencyProperty.RegisterAttached(
                "BindableInlines",
                typeof(IEnumerable<Inline>),
                typeof(BindableInlines),
                new PropertyMetadata(null, OnBindableInlinesChanged)
            );

        public static IEnumerable<Inline> GetBindableInlines(DependencyObject obj)
        {
            return (IEnumerable<Inline>)obj.GetValue(BindableInlinesProperty);
        }

        public static void SetBindableInlines(DependencyObject obj, IEnumerable<Inline> value)
        {
            obj.SetValue(BindableInlinesProperty, value);
        }

        private static void OnBindableInlinesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            switch (d)
            {
                case TextBlock textBlock:
                    textBlock.Inlines.Clear();

                    if (e.NewValue is IEnumerable<Inline> inlines)
                    {
                        textBlock.Inlines.AddRange(inlines);
                    }

                    break;

                case RichTextBox richTextBox:
                    var document = richTextBox.Document;

                    if (document is null)
                    {
                        document = new FlowDocument();
                        richTextBox.Document = document;
                    }

                    // Non-paragraph blocks are skipped, so a document that starts with another
                    // block type still has its first Paragraph rewritten and keeps its other
                    // blocks.
                    var firstParagraph = document.Blocks.OfType<Paragraph>().FirstOrDefault();

                    if (firstParagraph is null)
                    {
                        firstParagraph = new Paragraph();
                        document.Blocks.Add(firstParagraph);
                    }

                    firstParagraph.Inlines.Clear();

                    if (e.NewValue is IEnumerable<Inline> inlines2)
                    {
                        firstParagraph.Inlines.AddRange(inlines2);
                    }

                    break;
            }
        }
    }
}
