/*
 * Snapshots a notebook tree for XML export. Every notebook keeps its attributes, display order and
 * flags. A plain notebook, when subnotebooks are wanted, also records its name and its children,
 * recursively; any other notebook records its attachment instead.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;
using System;
using System.Xml;
using System.Xml.Serialization;

namespace OblaRo.Dto
{
	[XmlType("Notebook")]
	public class NotebookDto : DataTransferObject
	{
		public NotebookDto()
		{
		}

		public NotebookDto(Notebook n, bool includeSubnotebooks) : this()
		{
			var at = n.Attributes;
			if (at != null) Attributes = new NotebookAttributesDto(at);

			DisplayOrder = n.DisplayOrder;
			Flags = (int)n.Flags;

			// In the other case, which includes every notebook that needs an attachment, Name and
			// Notebooks stay null and only the attachment barcode and key are kept.
			if (!n.IsAttachmentRequired && includeSubnotebooks)
			{
				Name = n.Name;
				Notebooks = n.Children.SelectToArray(a => new NotebookDto(a, true));
			}
			else
			{
				MediaId = n.Attachment?.Barcode;
				// Models.MediaId is qualified because, inside this class, MediaId names the string
				// property.
				MediaKey = 
					n.Attachment is { } attachment ? 
					new MediaDatabaseKey(n.AttachmentDatabaseId, attachment.MediaId) :
					new MediaDatabaseKey(n.AttachmentDatabaseId, Models.MediaId.EmptyL1);
			}
		}

		[XmlIgnore]
		public MediaDatabaseKey MediaKey { get; set; }

		[XmlAttribute]
		public string MediaId { get; set; }

		[XmlAttribute]
		public string Name { get; set; }

		[XmlAttribute]
		public int DisplayOrder { get; set; }

		[XmlAttribute]
		public int Flags { get; set; }

		[XmlElement("Notebook")]
		public NotebookDto[] Notebooks { get; set; }

		public NotebookAttributesDto Attributes { get; set; }
	}
}
