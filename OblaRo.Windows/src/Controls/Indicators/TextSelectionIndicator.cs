/*
 * Edits a text item in place through a TextBox child. BeginEditingText snapshots the text, the
 * text scale and a clone of the shape, then shows and focuses the box and attaches its handlers.
 * Each text change is written to the shape, refitted at the original scale, and the target is
 * redrawn. Enter, lost focus or unloading ends the edit and keeps the text, while Escape cancels
 * it. EndEditingText requires an active edit, removes an item left blank, and reports an undo
 * change through OnEndEdit.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.ViewModels;
using OblaRo.Windows.Extensions;
using OblaRo.Windows.Media;

using Key = System.Windows.Input.Key;
using Size = OblaRo.Spatial.Size;
using Vector = OblaRo.Spatial.Vector;

namespace OblaRo.Windows.Controls.Indicators
{
	public partial class TextSelectionIndicator : SelectionIndicator
	{
		#region Constructors

		/// <summary>
		/// The target's shape must be a text boundary; otherwise the guard fails at critical level.
		/// </summary>
		public TextSelectionIndicator(ItemVisual<CanvasDrawing> target, ICanvasViewModel canvasViewModel)
			: base(target, canvasViewModel)
		{
			var text = this.Target.Item?.Shape as TextBoundary;
			Guard.IsNotNull(text, nameof(text), LogLevel.Critical);

			this.TextBox = new TextBox();
			this.FormatTextBox(this.TextBox, text);
			this.Children.Add(this.TextBox);
		}

		#endregion

		#region Methods

		/// <summary>
		/// Returns false and changes nothing if an edit is already running.
		/// </summary>
		public bool BeginEditingText()
		{
			bool isEditingText = this.IsEditingText;
			if (isEditingText)
				return false;

			Guard.IsFalse(isEditingText, nameof(isEditingText), null, LogLevel.Critical);

			this.IsEditingText = true;

			var shape = this.TargetShape;
			Guard.IsNotNull(shape, nameof(shape), LogLevel.Critical);

			// These snapshots serve cancelling and undo. The scale keeps text size fixed while the
			// shape is refitted to new text.
			this.OriginalValue = shape.Text;
			this.OriginalScale = shape.GetTextMetrics().Transform.Scale;
			this.OriginalShape = (TextBoundary)shape.Clone(true);
			this.TextBox.Visibility = Visibility.Visible;
			this.TextBox.Focus();
			this.TextBox.SelectAll();
			// Handlers are attached only for the length of an edit.
			this.TextBox.PreviewKeyDown += this.TextBox_PreviewKeyDown;
			this.TextBox.TextChanged += this.HandleTextChanged;
			this.TextBox.LostFocus += this.TextBox_LostFocus;

			this.OnBeginEdit();

			this.InvalidateRender(true);
			return true;
		}

		public bool EndEditingText(bool cancelChanges = false)
		{
			bool isEditingText = this.IsEditingText;
			Guard.IsTrue(isEditingText, nameof(isEditingText), null, LogLevel.Critical);

			// The flag is cleared and the handlers detached before anything else, so a focus loss
			// or key press during the rest cannot end the edit a second time.
			this.IsEditingText = false;
			this.TextBox.Visibility = Visibility.Hidden;

			this.TextBox.TextChanged -= this.HandleTextChanged;
			this.TextBox.LostFocus -= this.TextBox_LostFocus;
			this.TextBox.PreviewKeyDown -= this.TextBox_PreviewKeyDown;

			var shape = this.TargetShape;
			Guard.IsNotNull(shape, nameof(shape), LogLevel.Critical);

			// An edit that leaves only whitespace deletes the item outright, and no undo change is
			// raised for it. A cancelled edit deletes it only if its original text was blank.
			if (string.IsNullOrWhiteSpace(cancelChanges ? this.OriginalValue : shape.Text))
			{
				this.Target.Item.Parent.Children.Remove(this.Target.Item);
				return true;
			}
		
			if (cancelChanges)
			{
				// Cancelling writes the original text back through the same refit path used for
				// typing.
				this.UpdateTargetText(this.OriginalValue);
			}

			// Begins and at once ends a drawing interaction on the item, as each text update also
			// does.
			var effectiveDrawing = this.Target.Item.BeginInteraction<DrawingInteraction>(this.CanvasContext).End();

			this.InvalidateRender(true);

			// The undo record is the clone of the shape taken at edit start, so both the text and
			// the fitting that followed it are restored.
			var originalShape = this.OriginalShape;
			originalShape.Text = this.OriginalValue;
			var originalData = originalShape.ToDataObject();
			var change = CanvasChange.CreateShapeChange(this.Target.Item, originalData);
			this.OnEndEdit(change);

			return true;
		}

		/// <summary>
		/// Unloading in the middle of an edit ends it and keeps the typed text.
		/// </summary>
		protected override void OnUnloaded()
		{
			base.OnUnloaded();
			if (this.IsEditingText)
			{ 
				this.EndEditingText();
			}
		}

		/// <summary>
		/// Sets the text, measures it at the scale saved when the edit began, and fits the shape to
		/// the measured bounds unless they are empty, which leaves the previous geometry. It then
		/// ends an interaction and redraws the target.
		/// </summary>
		private void UpdateTargetText(string text)
		{
			var shape = this.TargetShape;
			Guard.IsNotNull(text, nameof(text), LogLevel.Critical);

			shape.Text = text;
			var bounds = shape.GetTextMetrics(this.OriginalScale, this);
			if (!bounds.Bounds.IsEmpty)
			{ 
				shape.FitWithinBounds(bounds.Bounds, false);
			}

			var effectiveDrawing = this.Target.Item.BeginInteraction<DrawingInteraction>(this.CanvasContext).End();
			this.Target.InvalidateRender(true, true);
		}

		#endregion

		#region Event Handling

		/// <summary>
		/// Every change in the box is pushed to the shape at once.
		/// </summary>
		private void HandleTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			this.UpdateTargetText(this.TextBox.Text);
		}

		private void TextBox_LostFocus(object sender, RoutedEventArgs e)
		{
			if(this.IsEditingText)
			{ 
				this.EndEditingText();
			}
		}

		/// <summary>
		/// Enter ends the edit and is marked handled, so the TextBox does not process it too.
		/// Because the edit is then over, the Escape branch cannot also run. Escape is not marked
		/// handled.
		/// </summary>
		private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			bool enterKeyPressed = e.Key == Key.Return;
			if (enterKeyPressed && this.IsEditingText)
			{
				this.EndEditingText();
				e.Handled = true;
			}

			// Escape cancels the edit and restores the original text.
			if (e.Key == Key.Escape && this.IsEditingText)
			{
				this.EndEditingText(true);
			}
		}
		
		#endregion

		#region Properties

		private TextBox TextBox { get; }

		private TextBoundary TargetShape => this.Target.Item?.Shape as TextBoundary;

		private bool IsEditingText { get; set; }

		private Vector OriginalScale { get; set; }

		private string OriginalValue { get; set; }

		private TextBoundary OriginalShape { get; set; }
		
		/// <summary>
		/// The angle is constrained only while a corner handle is dragged; holding Shift lifts the
		/// constraint.
		/// </summary>
		protected override bool IsAngleConstrained => this.IsDraggingCornerHandle && !this.IsShiftPressed;

		#endregion
	}
}
