using OblaRo.Collections;
using System;
using System.Xml.Serialization;

namespace OblaRo.Dto
{
	/// <summary>
	/// Root of a notebook export file; the version written identifies the file layout.
	/// </summary>
	[XmlRoot("OblaRoNotebooks")]
	public class NotebookExportDto : RootDto
	{
		public NotebookExportDto() : base(CurrentVersion)
		{
		}

		[XmlElement("Notebook")]
		public NotebookDto[] Notebooks { get; set; }

		static readonly Version CurrentVersion = new Version(1, 0, 0, 0);
	}
}
