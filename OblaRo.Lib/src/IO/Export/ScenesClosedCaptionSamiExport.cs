/*
 * Scene-record form of the SAMI closed caption export, which adds a Clone keeping the same records
 * and context and a designation source that reads Designation attachments straight from the scene
 * records.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Dto;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Utils;
using System.Collections.Generic;
using System.Threading.Tasks;
using IRepositoryReadContext = OblaRo.Services.IRepositoryReadContext;

namespace OblaRo.IO.Export
{
	/// <summary>
	/// Represents a Closed Caption export for <see cref="ISceneRecord"/> records
	/// that output as a <see cref="SamiFile"/>.
	/// </summary>
	public class ScenesClosedCaptionSamiExport : ClosedCaptionSamiExport<ISceneRecord>
	{
		public ScenesClosedCaptionSamiExport(IReadOnlyArray<ISceneRecord> record, string outputPath, IExportContext exportContext)
			: base(record, outputPath, exportContext) { }

		public override IExportToFile Clone(string newOutputPath, bool deepCopy = false)
		{
			// The copy shares the same record array and context; deepCopy has no effect.
			return new ScenesClosedCaptionSamiExport(Records, newOutputPath, ExportContext);
		}

		/// <summary>
		/// The repository context is not used; the designations come from attachments already on
		/// the records and are returned as a completed task.
		/// </summary>
		protected override Task<List<Designation>> GetDesignations(IRepositoryReadContext repo) => Task.FromResult(Records.FindAttachments<Designation>());
	}
}
