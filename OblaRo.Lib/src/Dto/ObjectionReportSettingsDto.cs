/*
 * Carries objection report settings to and from XML. The constructor wraps each scalar setting and
 * builds one column DTO per report column. CopyTo writes each setting back only when its wrapper
 * yields a value. It replaces the destination's columns as a whole, and only when TryCreateEach
 * succeeds.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Reporting;
using OblaRo.Settings;
using System.Xml.Serialization;

namespace OblaRo.Dto
{
	[XmlType("ObjectionReportSettings")]
	public class ObjectionReportSettingsDto : DataTransferObject<ObjectionReportSettings>
	{
		/// <summary>
		/// Backing store for Columns; it is null until the constructor or the deserializer sets it.
		/// </summary>
		private ObjectionReportColumnDto[] _columns = null;

		public ObjectionReportSettingsDto()
		{
		}

		public ObjectionReportSettingsDto(ObjectionReportSettings s)
		{
			ShowInViewer = Dto.Create(s.ShowInViewer);
			ShowInFilesystem = Dto.Create(s.ShowInFilesystem);
			FilenameFormat = Dto.Create(s.FilenameFormat);
			FileType = Dto.Create(s.FileType);
			DesignationArrangement = Dto.Create(s.DesignationArrangement);
			ConfirmBeforeOverwrite = Dto.Create(s.ConfirmBeforeOverwrite);
			MaxPerceivedTextLightness = Dto.Create(s.MaxPerceivedTextLightness);
			// Each column DTO keeps its own kind-specific data, so the column kinds survive the
			// round trip.
			Columns = s.Columns.SelectToArray(c => new ObjectionReportColumnDto(c));
		}

		public override void CopyTo(ObjectionReportSettings destination, bool deepCopy = false)
		{
			if (ShowInViewer.TryGetValue(out var showInViewer))
			{
				destination.ShowInViewer = showInViewer;
			}

			if (ShowInFilesystem.TryGetValue(out var showInFilesystem))
			{
				destination.ShowInFilesystem = showInFilesystem;
			}

			// The columns are assigned as one collection rather than merged with the existing
			// ones, so a stored list fully defines the report's columns.
			if (Columns.TryCreateEach(out var columns))
			{
				destination.Columns = columns;
			}

			if (FilenameFormat.TryGetValue(out var filenameFormat))
			{
				destination.FilenameFormat = filenameFormat;
			}

			if (FileType.TryGetValue(out var fileType))
			{
				destination.FileType = fileType;
			}

			if (DesignationArrangement.TryGetValue(out var da))
			{
				destination.DesignationArrangement = da;
			}

			if (ConfirmBeforeOverwrite.TryGetValue(out var confirm))
			{
				destination.ConfirmBeforeOverwrite = confirm;
			}

			if (MaxPerceivedTextLightness.TryGetValue(out var maxL))
			{
				// The lightness cap is passed through as stored; nothing here enforces a range on
				// it.
				destination.MaxPerceivedTextLightness = maxL;
			}
		}

		public ValueDto<bool> ShowInViewer { get; set; }
		public ValueDto<bool> ShowInFilesystem { get; set; }
		public string OutputFolderPath { get; set; }
		public ObjectionReportColumnDto[] Columns
		{
			get
			{
				return _columns;
			}
			set
			{
				_columns = value;
			}
		}
		public ValueDto<DesignationArrangement> DesignationArrangement { get; set; }
		public ValueDto<bool> ConfirmBeforeOverwrite { get; set; }

		public ValueDto<FilenameFormat> FilenameFormat { get; set; }
		public ValueDto<FileType> FileType { get; set; }

		public ValueDto<float> MaxPerceivedTextLightness { get; set; }
	}
}
