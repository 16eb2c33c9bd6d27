/*
 * Edits a text drawing's text in place through a hidden TextBox placed over it. BeginEditingText
 * records the starting text, scale and a clone of the shape, then shows, focuses and hooks the
 * box. Each text change writes into the shape, refits it using metrics at the starting scale, and
 * re-renders it. Enter or losing focus commits and Escape cancels. EndEditingText unhooks the box,
 * deletes the item if the text is blank, and otherwise records a shape change built from the
 * clone. While editing, no indicator parts are drawn; only the box is positioned.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Spatial;
using OblaRo.ViewModels;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Settings;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using Vector = OblaRo.Spatial.Vector;
using OblaRo.Windows.Controls.Indicators;
using Thickness = System.Windows.Thickness;

namespace OblaRo.Controls.Indicators;

public class TextSelectionIndicator : SelectionIndicator {
    /// <summary>
    /// This holds the text at the start of the edit, used both to restore a cancelled edit and to
    /// build the undo record.
    /// </summary>
    private string OriginalValue { get; set; } = string.Empty;

    public TextSelectionIndicator(ItemVisual<CanvasDrawing> target, ICanvasViewModel canvasViewModel) : 
        base(target, canvasViewModel) {
        
        // The target must be a TextBoundary shape, and the Guard checks this before the box is
        // built from it.
        var text = Target.Item?.Shape as TextBoundary;
        Guard.IsNotNull(text, nameof(text));

        TextBox = new TextBox();
        FormatTextBox(TextBox, text);
        Children.Add(TextBox);
    }

    /// <summary>
    /// The indicator that edits a text drawing's text in place, for the canvas view model that
    /// shows it and takes input, while the text or select tool is in use. Null for any other
    /// drawing or tool, or when no such view model shows the drawing's canvas.
    /// </summary>
    public static TextSelectionIndicator? CreateFromTextSelection(ItemVisual<CanvasDrawing> target, CanvasToolSettings? toolSettings) {
        var canvas = target.Item.Canvas;
        // Takes the first visible view model that accepts interaction and whose content includes
        // the drawing's canvas.
        var viewModel = target.CanvasContext.VisibleViewModels.FirstOrDefault(vm =>
            vm.IsInteractionEnabled && vm.Content?.ReadOnly.Contains(canvas) == true);
        if (viewModel == null) {
            return null;
        }

        bool isTextTool = toolSettings?.IsTextToolSelected == true || toolSettings?.IsSelectToolSelected == true;
        return target.Item.Shape is TextBoundary && isTextTool
            ? new TextSelectionIndicator(target, viewModel)
            : null;
    }

    /// <summary>
    /// Returns false without changes if an edit is already active.
    /// </summary>
    public bool BeginEditingText() {
        var isActive = IsEditingText;
        if (isActive) {
            return false;
        }

        Guard.IsFalse(isActive, "isEditingText");
        
        IsEditingText = true;
        
        var shape = TargetShape;
        Guard.IsNotNull(shape, nameof(shape));
        OriginalValue = shape.Text;
        // Metrics during the edit are computed at this starting scale, so refits do not build on
        // each other.
        OriginalScale = shape.GetTextMetrics().Transform.Scale;
        OriginalShape = (TextBoundary)shape.Clone(true)!;
        
        TextBox.Visibility = Visibility.Visible;
        TextBox.Focus();
        TextBox.SelectAll();
        // These handlers are removed in EndEditingText, so each begin and end pair leaves none
        // attached.
        TextBox.PreviewKeyDown += TextBox_PreviewKeyDown;
        TextBox.TextChanged += HandleTextChanged;
        TextBox.LostFocus += TextBox_LostFocus;
        
        OnBeginEdit();
        InvalidateRender(true);
        return true;
    }

    public bool EndEditingText(bool cancelChanges = false) {
        Guard.IsTrue(IsEditingText, "isEditingText");
        
        IsEditingText = false;
        TextBox.Visibility = Visibility.Hidden;
        TextBox.TextChanged -= HandleTextChanged;
        TextBox.LostFocus -= TextBox_LostFocus;
        TextBox.PreviewKeyDown -= TextBox_PreviewKeyDown;

        var original = TargetShape;
        Guard.IsNotNull(original, "shape");

        // If only whitespace is left when editing ends, the item is removed, and no undo change is
        // recorded. A cancelled edit removes it only if its original text was blank.
        if (string.IsNullOrWhiteSpace(cancelChanges ? OriginalValue : original.Text)) {
            // The item is removed from its parent without OnEndEdit, so no change record is made.
            Target.Item.Parent?.Children.Remove(Target.Item);
            return true;
        }
        
        if (cancelChanges) {
            UpdateTargetText(OriginalValue);
        }
        
        Target.Item.BeginInteraction<DrawingInteraction>(CanvasContext).End();
        InvalidateRender(true);

        // The undo record is the copy of the shape taken at edit start, so both the text and the
        // fitting that followed it are restored.
        var shape = OriginalShape!;
        shape.Text = OriginalValue;

        var originalData = shape.ToDataObject(); 
        var change = CanvasChange.CreateShapeChange(Target.Item, originalData);
        
        OnEndEdit(change);
        return true;
    }

    /// <summary>
    /// While editing, this returns no parts and only moves the TextBox, sets its caret brush to the
    /// text's fill and syncs its text. Without metrics or a view model, the box is left where it
    /// is.
    /// </summary>
    protected override IReadOnlyList<IndicatorPart> GetIndicatorParts(out GeometryDrawing? targetDrawing) {
        if (!IsEditingText) {
            return base.GetIndicatorParts(out targetDrawing);
        }

        var shape = TargetShape;
        var metrics = shape?.GetTextMetrics(OriginalScale, this);
        var viewModel = CanvasViewModel;

        if (metrics == null || viewModel == null) {
            targetDrawing = null;
            return ReadOnlyArray<IndicatorPart>.Empty;    
        }

        var transform = metrics.Transform.Apply(Target.Item.Transforms.ToScreen(viewModel, false));
        // The box is moved up and left by a fixed offset that is scaled along with the transform.
        transform.Translate -= new Vector(4.7f, 2.9f) * transform.Scale;
        
        var baseFill = Target.Item.Style is FilledStyle filled ? filled.PredominantBrush : null;
        // The caret uses the drawing's platform brush and falls back to black when none is found.
        var fill = MediaProvider.GetPlatformBrush(baseFill, Target.Item, CanvasContext) ?? Brushes.Black;
        
        TextBox.RenderTransform = transform.ToWpfTransform();
        TextBox.CaretBrush = fill;
        TextBox.Text = shape!.Text;
        
        targetDrawing = null;
        return ReadOnlyArray<IndicatorPart>.Empty;
    }

    /// <summary>
    /// Unloading during an edit commits it rather than cancelling it.
    /// </summary>
    protected override void OnUnloaded() {
        base.OnUnloaded();

        if (IsEditingText) {
            EndEditingText();
        }
    }

    /// <summary>
    /// Writes the text into the shape and fits the shape within the bounds that the metrics give at
    /// the starting scale, skipping the fit when those bounds are empty. A TextAnnotation target
    /// also gets the new text, and the visual is then re-rendered.
    /// </summary>
    private void UpdateTargetText(string text) {
        var shape = TargetShape;
        Guard.IsNotNull(text, nameof(text));

        shape!.Text = text;

        var update = shape.GetTextMetrics(OriginalScale, this);

        if (!update.Bounds.IsEmpty) {
            shape.FitWithinBounds(update.Bounds, false);
        }

        if (Target.Item is TextAnnotation annotation) {
            annotation.Text = text;
        }

        Target.Item.BeginInteraction<DrawingInteraction>(CanvasContext).End(); 
        Target.InvalidateRender(true, true);
    }

    private TextBox TextBox { get; }
    private TextBoundary? TargetShape => Target.Item.Shape as TextBoundary;
    private bool IsEditingText { get; set; }
    private Vector OriginalScale { get; set; }

    private TextBoundary? OriginalShape { get; set; }
    
    private void HandleTextChanged(object sender, TextChangedEventArgs e) {
        UpdateTargetText(TextBox.Text);
    }

    /// <summary>
    /// Losing focus commits the edit.
    /// </summary>
    private void TextBox_LostFocus(object sender, System.Windows.RoutedEventArgs e) {
        if (IsEditingText) {
            EndEditingText();
        }
    }

    private void TextBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
        if ((e.Key == Key.Return || e.Key == Key.Enter) && IsEditingText) {
            // Enter does not insert a new line.
            EndEditingText();
            e.Handled = true;
        }

        // Escape cancels the edit and restores the original text.
        if (e.Key == Key.Escape && IsEditingText) {
            EndEditingText(true);
        }
    }
    
    /// <summary>
    /// The box copies the shape's font size, family, weight and italic style. It has no background
    /// or border and a transparent foreground, so on screen only its caret shows over the drawing.
    /// </summary>
    private static void FormatTextBox(TextBox box, TextBoundary textShape) {
        box.Foreground = Brushes.Transparent;                                            // Start invisible.
        box.Background = null;
        box.BorderThickness = new Thickness(0);
        box.Text = textShape.Text;
        box.FontSize = textShape.Format.FontSize;
        box.FontFamily = textShape.Format.ToFontFamily();
        box.FontWeight = textShape.Format.Weight.ToFontWeight();
        box.FontStyle = textShape.Format.IsItalic ? FontStyles.Italic : FontStyles.Normal;
        box.HorizontalAlignment = HorizontalAlignment.Stretch;
        box.VerticalAlignment = VerticalAlignment.Stretch;
        box.Visibility = Visibility.Hidden;
    }

    /// <summary>
    /// Corner drags always keep their angle unless Shift is held, whatever the interaction.
    /// </summary>
    protected override bool IsAngleConstrained {
        get {
            return IsDraggingCornerHandle && !IsShiftPressed;
        }
    }
}
