/*
 * Maps report columns of several kinds to one flat XML shape and back. The constructor fills only
 * the properties that belong to the source column's runtime types. It tests each kind in turn, so
 * a column that matches several kinds fills each set. CopyTo tests the destination's types the
 * same way. It writes a property only when that property holds a value, and leaves the rest of the
 * column unchanged.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Models;
using OblaRo.Reporting;
using OblaRo.Spatial;
using System;
using System.Linq;
using System.Xml.Serialization;

namespace OblaRo.Dto
{
	[XmlType("Column")]
	public class ObjectionReportColumnDto : CreateableDto<ObjectionReportColumn>
	{
		public ObjectionReportColumnDto() : base("Column")
		{
		}

		public ObjectionReportColumnDto(ObjectionReportColumn s) : base(s, "Column")
		{
			Header = s.Header;
			IsPlaceholder = Dto.Create(s.IsPlaceholder);
			if (s is ObjectionsColumnBase ob)
			{
				PlaintiffColor = Dto.Create(ob.PlaintiffColor);
				DefendantColor = Dto.Create(ob.DefendantColor);
				PlaintiffFormat = ob.PlaintiffFormat;
				DefendantFormat = ob.DefendantFormat;
				ParseExpression = ob.ParseExpression;
				FilePath = ob.FilePath;
			}
			if (s is ObjectionsColumn obc)
			{
				ObjectingTo = Dto.Create(obc.ObjectingToColumnIndex);
				Position = Dto.Create(obc.Position);
				AllowDuplicateObjections = Dto.Create(obc.AllowDuplicateObjections);
			}

			if (s is ResponsesColumn rb) RespondingTo = Dto.Create(rb.RespondingToColumnIndex);

			if (s is DesignationsColumnBase res)
			{
				// The ids are stored as one comma-joined string, so ids 3 and 7 become "3,7". An
				// empty id list gives an empty string.
				HighlighterIds = string.Join(",", res.HighlighterIds);
			}
		}

		public override void CopyTo(ObjectionReportColumn destination, bool deepCopy = false)
		{
			if (Header != null) destination.Header = Header;
			// TryGetValue guards every wrapper-typed property, so a missing element does not
			// overwrite the destination's current value.
			if (IsPlaceholder.TryGetValue(out var isPlaceholder))
			{
				destination.IsPlaceholder = isPlaceholder;
			}

			if (destination is ObjectionsColumnBase ob)
			{
				if (PlaintiffColor.TryGetValue(out var plaintiffColor))
				{
					ob.PlaintiffColor = plaintiffColor;
				}
				if (DefendantColor.TryGetValue(out var defendantColor))
				{
					ob.DefendantColor = defendantColor;
				}
				if (PlaintiffFormat != null) ob.PlaintiffFormat = PlaintiffFormat;
				if (DefendantFormat != null) ob.DefendantFormat = DefendantFormat;
				if (ParseExpression != null) ob.ParseExpression = ParseExpression;
				// FilePath is applied here and captured by the constructor.
				if (FilePath != null) ob.FilePath = FilePath;
			}

			if (destination is ObjectionsColumn obc)
			{
				if (ObjectingTo.TryGetValue(out var ot)) obc.ObjectingToColumnIndex = ot;
				if (Position.TryGetValue(out var position)) obc.Position = position;
				if (AllowDuplicateObjections.TryGetValue(out var allowDupObjections)) obc.AllowDuplicateObjections = allowDupObjections;
			}

			if (destination is ResponsesColumn r)
			{
				if (RespondingTo.TryGetValue(out var rt)) r.RespondingToColumnIndex = rt;
			}

			if (destination is DesignationsColumnBase res)
			{
				// Entries that are not integers are dropped, so "3,,x,7" yields [3, 7]. An empty
				// string yields an empty array, which still replaces the current ids; null leaves
				// them as they are.
				if (HighlighterIds != null)
				{
					var highlighters = new System.Collections.Generic.List<int>();
					var split = HighlighterIds.Split(',');
					foreach (var s in split)
					{
						if (int.TryParse(s, out var id))
						{
							highlighters.Add(id);
						}
					}
					res.HighlighterIds = highlighters.AsReadOnlyArray();
				}
			}
		}

		public string Format { get; set; }
		public string HighlighterIds { get; set; }
		public ValueDto<int> RespondingTo { get; set; }
		public ValueDto<int> ObjectingTo { get; set; }
		public ValueDto<DesignationPosition> Position { get; set; }
		public ValueDto<Color> PlaintiffColor { get; set; }
		public ValueDto<Color> DefendantColor { get; set; }
		public ValueDto<bool> IsPlaceholder { get; set; }
		public ValueDto<bool> AllowDuplicateObjections { get; set; }
		public string PlaintiffFormat { get; set; }
		public string DefendantFormat { get; set; }
		public string FilePath { get; set; }
		public string ParseExpression { get; set; }
		public string Header { get; set; }
	}
}
