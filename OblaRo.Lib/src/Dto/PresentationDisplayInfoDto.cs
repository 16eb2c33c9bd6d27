/*
 * Maps a presentation display's name, pixel bounds and selection flag to XML and back. CopyTo
 * writes each value only when it was stored, so missing elements keep the destination's values.
 */
using OblaRo.Models;
using OblaRo.Spatial;
using System.Xml.Serialization;

namespace OblaRo.Dto
{
	[XmlType("Display")]
	public class PresentationDisplayInfoDto : CreateableDto<PresentationDisplayInfo>
	{
		public PresentationDisplayInfoDto()
		{
		}

		public PresentationDisplayInfoDto(PresentationDisplayInfo display)
		{
			PixelBounds = Dto.Create(display.PixelBounds);
			Name = display.Name;
			IsSelected = Dto.Create(display.IsSelected);
		}

		public override void CopyTo(PresentationDisplayInfo destination, bool deepCopy = false)
		{
			if (IsSelected.TryGetValue(out var isSelected))
			{
				destination.IsSelected = isSelected;
			}

			if (PixelBounds.TryGetValue(out var pixelBounds))
			{
				destination.PixelBounds = pixelBounds;
			}

			// A null name leaves the current name in place, but an empty string still replaces it.
			if (Name != null) destination.Name = Name;
		}

		public string Name { get; set; }
		public ValueDto<ExtentI> PixelBounds { get; set; }
		public ValueDto<bool> IsSelected { get; set; }
	}
}
