/*
 * Serializes a notebook's tags as repeated Tag elements and copies them back onto notebook
 * attributes.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;
using System.Xml;
using System.Xml.Serialization;

namespace OblaRo.Dto
{
	public class NotebookAttributesDto : DataTransferObject<NotebookAttributes>
	{
		public NotebookAttributesDto()
		{
		}

		public NotebookAttributesDto(NotebookAttributes a)
		{
			Tags = a.Tags.SelectToArray<Tag, ValueDto<Tag>>(Dto.Create);
		}

		public override void CopyTo(NotebookAttributes destination, bool deepCopy = false)
		{
			// The destination's tags are replaced as a set only when TryGetValues yields values;
			// otherwise they stay as they were.
			if (Tags.TryGetValues(out var tags))
			{
				destination.Tags.SetItems(tags);
			}
		}

		[XmlElement("Tag")]
		public ValueDto<Tag>[] Tags { get; set; }
	}
}
