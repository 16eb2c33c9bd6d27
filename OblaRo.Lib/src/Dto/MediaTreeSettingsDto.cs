/*
 * Carries media tree settings to and from XML. The constructor wraps the label fields of four
 * levels and the level-one sort field and direction, and CopyTo writes them back onto a settings
 * object. Any wrapper left null, as when its element is missing from the XML, leaves the matching
 * setting as it was.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Models;
using OblaRo.Settings;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using ExtentI = OblaRo.Spatial.ExtentI;

namespace OblaRo.Dto
{
	[XmlType("MediaTreeSettings")]
	public class MediaTreeSettingsDto : DataTransferObject<MediaTreeSettings>
	{
		public MediaTreeSettingsDto()
		{
		}

		public MediaTreeSettingsDto(MediaTreeSettings s)
		{
			L1LabelFields = Dto.Create(s.L1LabelFields);
			L2LabelFields = Dto.Create(s.L2LabelFields);
			L3LabelFields = Dto.Create(s.L3LabelFields);
			L4LabelFields = Dto.Create(s.L4LabelFields);
			L1SortField = Dto.Create(s.L1SortField);
			IsL1SortAscending = Dto.Create(s.IsL1SortAscending);
		}

		/// <summary>
		/// Each setting is checked on its own, so a partial DTO updates only the fields it holds.
		/// The deepCopy argument is not used.
		/// </summary>
		public override void CopyTo(MediaTreeSettings destination, bool deepCopy = false)
		{
			if (L1LabelFields != null) destination.L1LabelFields = L1LabelFields.Value;
			if (L2LabelFields != null) destination.L2LabelFields = L2LabelFields.Value;
			if (L3LabelFields != null) destination.L3LabelFields = L3LabelFields.Value;
			if (L4LabelFields != null) destination.L4LabelFields = L4LabelFields.Value;
			if (IsL1SortAscending != null) destination.IsL1SortAscending = IsL1SortAscending.Value;
			if (L1SortField != null) destination.L1SortField = L1SortField.Value;
		}

		public ValueDto<bool> IsL1SortAscending { get; set; }
		public ValueDto<MediaSortField> L1SortField { get; set; }
		public ValueDto<MediaLabelField> L1LabelFields { get; set; }
		public ValueDto<MediaLabelField> L2LabelFields { get; set; }
		public ValueDto<MediaLabelField> L3LabelFields { get; set; }
		public ValueDto<MediaLabelField> L4LabelFields { get; set; }
	}
}
