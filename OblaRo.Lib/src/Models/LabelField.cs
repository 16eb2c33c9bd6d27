/*
 * Holds one label field: a template string of bracketed tokens such as "<Name>", plus a position,
 * an enabled flag and a text style, all persisted through the serializable field list.
 * GetValue(record, …) scans the template for tokens, parses each as a LabelContent and swaps in
 * the text that the protected overload builds from the record, page number and case name. Position
 * and TextStyle are kept in step, because setting Position rewrites the style's alignment. Value
 * drives the derived DisplayValue and HasValue, so its setter raises change events for all three.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using OblaRo.Extensions;
using Humanizer;
using OblaRo.Data;
using OblaRo.Drawing;

namespace OblaRo.Models
{
	public class LabelField : SerializableObject<LabelField>
	{
		private string _value;
		private LabelPosition _position;

		/// <summary>
		/// Constructs a new instance. This is used when deserializing
		/// the object from a database.
		/// </summary>
		public LabelField()
			: this(LabelContent.Empty)
		{ }

		/// <summary>
		/// Constructs a new instance.
		/// </summary>
		/// <param name="content">The content of the field, specifying the property of a <see cref="IMediaRecord"/> instance to display when rendering.</param>
		public LabelField(LabelContent content)
			: base(DataObjectType.Unknown)
		{
			// The content is stored as its bracketed token, so LabelContent.Name becomes "<Name>";
			// rendering later parses it back.
			Value = content.EncloseInBrackets();
			TextStyle = CreateDefaultTextStyle();
		}

		/// <summary>
		/// Two fields count as equal when Value and IsEnabled match and the text styles are
		/// equivalent within the tolerance. Position is not compared itself, though the alignment
		/// it sets lives in TextStyle.
		/// </summary>
		public override bool IsEquivalent(object other, Tolerance tolerance)
		{
			LabelField item;
			if (other is null || (item = other as LabelField) is null)
				return false;

			if (this.Value != item.Value || !this.IsEnabled.Equals(item.IsEnabled))
				return false;

			return this.TextStyle.IsEquivalent(item.TextStyle, tolerance);
		}

		public string GetValue(IMediaRecord record, int pageNumber, string caseName, out bool isBarcode, int maxBarcodeSegments = 4)
		{
			var result = this.Value;
			isBarcode = false;

			// A disabled or blank field renders as an empty string and never reports a barcode.
			if (!this.IsEnabled || string.IsNullOrWhiteSpace(result))
				return string.Empty;

			// Tokens are letters between angle brackets, and names that do not parse as
			// LabelContent stay in the text as typed. For example, "<Name> p<PageNumber>" with
			// page 1234 gives the record name, then " p", then "1,234" under an en-US culture.
			foreach (var matchValue in Token.Matches(result))
			{
				var token = matchValue.ToString();
				var itemValue = token.Substring(1, token.Length - 2);
				if (Enum.TryParse(itemValue, out LabelContent item))
				{
					if (item == LabelContent.Barcode)
						isBarcode = true;

					var replacement = GetValue(item, record, pageNumber, caseName, maxBarcodeSegments);
					// Replace swaps every copy of the token at once, so a repeated token is fully
					// resolved on its first match.
					result = result.Replace(token, replacement);
				}
			}

			return result;
		}

		protected string GetValue(LabelContent content, IMediaRecord record, int pageNumber, string caseName, int maxBarcodeSegments = 4)
		{
			switch (content)
			{
				case LabelContent.Barcode:
					// Yields "*X", then the upper-cased barcode, then "*"; with no record this is
					// "*X*".
					return $"*X{record?.Barcode.ToUpper()}*";

				case LabelContent.Id:
					var value = record?.Barcode;

					// Only a segment limit below 4 shortens the barcode; the default of 4 returns
					// it whole.
					if ((maxBarcodeSegments < 4) && value is not null)
						value = BarcodeHelper.ReduceBarcode(value, maxBarcodeSegments);

					return value;

				case LabelContent.Name:
					if (!string.IsNullOrWhiteSpace(record?.Name))
						return record.Name;

					// A nameless record borrows the name of its attachment, or else of its parent,
					// recursing until a name is found or neither link exists.
					if (record is IRecordWithAttachment link)
						return GetValue(content, link.Attachment, pageNumber, caseName, maxBarcodeSegments);

					if (record is IChildMediaRecord attachment)
						return GetValue(content, attachment.Parent, pageNumber, caseName, maxBarcodeSegments);

					return string.Empty;

				case LabelContent.BatesNumber:
					if (record is IL2Media l2 && !string.IsNullOrWhiteSpace(l2.BatesNumber))
						return l2.BatesNumber;

					if (record is IRecordWithAttachment edge)
						return GetValue(content, edge.Attachment, pageNumber, caseName, maxBarcodeSegments);

					if (record is IChildMediaRecord l3)
						return GetValue(content, l3.Parent, pageNumber, caseName, maxBarcodeSegments);

					return string.Empty;

				case LabelContent.PageNumber:
					return $"{pageNumber:N0}";

				case LabelContent.SourceId:
					// Shows the Id of the scene's attachment, including any segment reduction.
					if (record is ISceneRecord scene && scene.Attachment is { } sceneAttachment)
						return GetValue(LabelContent.Id, sceneAttachment, pageNumber, caseName, maxBarcodeSegments);

					return string.Empty;

				case LabelContent.CaseName:
					return caseName;

				case LabelContent.Date:
					// Date and time use the local clock and the current culture's short formats.
					return DateTime.Now.ToShortDateString();

				case LabelContent.Time:
					return DateTime.Now.ToShortTimeString();

				case LabelContent.DateTime:
					return $"{DateTime.Now.ToShortDateString()} {DateTime.Now.ToShortTimeString()}";

				default:
					return string.Empty;
			}
		}

		protected override void FillSerializableFields(IDataFields fields)
		{
			base.FillSerializableFields(fields);
			fields.ForType<LabelField>()
				.Add<LabelPosition>(nameof(LabelField.Position), r => r.Position, (r, v) => r.Position = v)
				.Add<string>(nameof(LabelField.Value), r => r.Value, (r, v) => r.Value = v)
				.Add<bool>(nameof(LabelField.IsEnabled), r => r.IsEnabled, (r, v) => r.IsEnabled = v)
				.Add<TextStyle>(nameof(LabelField.TextStyle), r => r.TextStyle)
				;
		}

		/// <summary>
		/// Matches one or more ASCII letters between angle brackets; digits, spaces and underscores
		/// do not match.
		/// </summary>
		private static readonly Regex Token = new Regex(@"<[a-zA-Z]+>");

		public static TextStyle CreateDefaultTextStyle(LabelPosition position = LabelPosition.TopLeft, float fontSize = 22)
		{
			return new TextStyle()
			{
				Fill = Brushes.SolidBlack,
				Format =
				{
					FontSize = fontSize,
					FontFamily = "Source Sans Pro",
					Alignment = position.ToTextAlign()
				}
			};
		}

		public LabelPosition Position
		{
			get { return _position; }
			set
			{
				if (this.Notifier.SetProperty( ref _position, value, out _, true ))
				{
					// Keeps the text alignment in step with the chosen position, so TopRight, for
					// example, aligns right.
					this.TextStyle.Format.Alignment = this.Position.ToTextAlign();
					this.OnPropertyChanged( nameof( LabelField.Position ) );
				}
			}
		}

		public bool HasValue
		{
			get
			{
				return (!string.IsNullOrWhiteSpace( this.DisplayValue ));
			}
		}

		public string DisplayValue
		{
			get
			{
				// Strips brackets and spaces so that "<BatesNumber>" parses, and Humanizer then
				// yields title-case words such as "Bates Number", with "Id" shown as "ID". Text
				// that is not a token is returned unchanged.
				var itemValue = this.Value?.Trim(new char[] { ' ', '<', '>' });
				if (Enum.TryParse(itemValue, out LabelContent item))
					return item.Humanize(LetterCasing.Title).Replace(nameof(LabelContent.Id), "ID");

				return this.Value ?? string.Empty;
			}
		}

		public string Value
		{
			get { return _value; }
			set
			{
				if (this.Notifier.SetProperty( ref _value, value, out _, true ))
				{
					// DisplayValue and HasValue are derived from Value, so they are announced too.
					this.OnPropertyChanged( nameof( LabelField.DisplayValue ) );
					this.OnPropertyChanged( nameof( LabelField.HasValue ) );
					this.OnPropertyChanged( nameof( LabelField.Value ) );
				}
			}
		}

		private bool _isEnabled = true;

		public bool IsEnabled
		{
			get
			{
				return this._isEnabled;
			}
			set
			{
				this.Notifier.SetProperty( ref _isEnabled, value );
			}
		}

		public TextStyle TextStyle { get; }
	}
}
