/*
 * Appends scenes as plain text to the output file. Scenes are taken from the records directly or
 * loaded as the children of each script record; each time the parent script changes an [ID=...]
 * tag is written, then each scene's designation is written as a page and line range in the
 * configured format, or a media attachment as its barcode. The last transcript and highlighter
 * tags written are remembered in private state so repeats are suppressed, and that state is reset
 * at each new parent.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Threading;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IRepositoryReadContext = OblaRo.Services.IRepositoryReadContext;

namespace OblaRo.IO.Export
{
	public class ScenesTextExport : TextExport<IMediaRecord>
	{
		#region Constructors

		/// <summary>
		/// Script and scene arrays are both widened to media records; GetScenes later tells them
		/// apart by the first element.
		/// </summary>
		public ScenesTextExport(IReadOnlyArray<IScriptRecord> records, string outputPath, IExportContext exportContext)
			: this((IReadOnlyArray<IMediaRecord>)records, outputPath, exportContext) { }

		public ScenesTextExport(IReadOnlyArray<ISceneRecord> records, string outputPath, IExportContext exportContext)
			: this((IReadOnlyArray<IMediaRecord>)records, outputPath, exportContext) { }

		public ScenesTextExport(IReadOnlyArray<IMediaRecord> records, string outputPath, IExportContext exportContext)
			: base(records, outputPath, exportContext) { }

		#endregion

		#region Clone

		public override IExportToFile Clone(string newOutputPath, bool deepCopy = false)
		{
			return new ScenesTextExport(Records, newOutputPath, ExportContext);
		}

		#endregion

		#region Export

		public override async Task Export(IExecutionStatus status)
		{
			// Starts as null so the first scene with a parent always writes an ID tag.
			IScriptRecord taggedSceneParent = null;

			IReadOnlyArray<ISceneRecord> scenes;

			using (var repo = await ExportContext.Repository.OpenRead())
			{
				scenes = await GetScenes(repo);
			}

			this.FileManager.EnsureFolder(System.IO.Path.GetDirectoryName(this.Path));
			// The writer appends, so text already in the file is kept and the new text follows it.
			using (var writer = new StreamWriter(Path, true))
			{
				foreach (var sceneRecord in scenes)
				{
					var parent = sceneRecord.Parent;
					if (parent == null) continue;
					if (parent.AutoId != taggedSceneParent?.AutoId)
					{
						taggedSceneParent = parent;
						// Resetting makes the transcript and highlighter tags repeat under each
						// new parent.
						TaggedDeposition = null;
						TaggedHighlighterId = 0;
						// Trim removes the separating space when Id or Name is empty.
						WriteTag("ID", $@"{parent?.Id} {parent?.Name}".Trim(), writer);
					}

					// Attachments of any other type write nothing.
					switch (sceneRecord.Attachment)
					{
						case Designation designation:
							WriteDesignation(designation, writer);
							break;
						case IMediaRecord media:
							writer.WriteLine(media.Barcode);
							break;
					}
				}
			}
		}

		protected async Task<IReadOnlyArray<ISceneRecord>> GetScenes(IRepositoryReadContext repo)
		{
			// When Records is empty this test fails and the script branch returns an empty
			// composite.
			if (Records.FirstOrDefault() is ISceneRecord)
			{
				// Assign directly
				return Records.ToReadOnly<ISceneRecord>();
			}

			// Initialize with null
			var scenes = new IReadOnlyArray<ISceneRecord>[Records.Count];

			var i = 0;
			foreach (var script in Records.Cast<IScriptRecord>())
			{
				await script.LoadChildren(repo);
				scenes[i] = script.Children.ToReadOnly<ISceneRecord>();
				i++;
			}

			// The per-script scene arrays are joined in script order.
			return new CompositeReadOnlyArray<ISceneRecord>(scenes, true);
		}

		protected void WriteDesignation(Designation designation, TextWriter writer)
		{
			var limit = designation?.Limit;
			var deposition = designation?.Parent?.Parent;
			// A designation without a limit or a deposition two parents up writes nothing.
			if (limit == null || deposition == null) return;
			var highlighterId = limit.HighlighterId;
			var firstPageLine = limit.FirstPageLine;
			var lastPageLine = limit.LastPageLine;

			switch (LineFormat)
			{
				case DesignationLineFormat.Standard:
					if (deposition.AutoId != TaggedDeposition?.AutoId)
					{
						TaggedDeposition = deposition;
						WriteTag("transcript", deposition?.Id ?? string.Empty, writer);
					}
					if (highlighterId != TaggedHighlighterId)
					{
						TaggedHighlighterId = highlighterId;
						WriteTag("hl", TaggedHighlighterId.ToString(), writer);
					}
					writer.WriteLine($"{firstPageLine.Page} {firstPageLine.Line} {lastPageLine.Page} {lastPageLine.Line}");
					break;
				case DesignationLineFormat.Friendly:
					if (deposition.AutoId != TaggedDeposition?.AutoId)
					{
						TaggedDeposition = deposition;
						WriteTag("transcript", deposition?.Id ?? string.Empty, writer);
					}
					writer.WriteLine($"{firstPageLine.Page}:{firstPageLine.Line} - {lastPageLine.Page}:{lastPageLine.Line}");
					break;
				case DesignationLineFormat.FriendlyWithText:
					if (deposition.AutoId != TaggedDeposition?.AutoId)
					{
						TaggedDeposition = deposition;
						WriteTag("transcript", deposition?.Id ?? string.Empty, writer);
					}
					writer.WriteLine($"{firstPageLine.Page}:{firstPageLine.Line} - {lastPageLine.Page}:{lastPageLine.Line}");
					// Each transcript line follows as page:line and its text, with any prefix put
					// before the text, and a blank line closes the block.
					var designationLines = designation.GetDesignationLines(false);
					foreach (var line in designationLines)
					{
						var prefix = line.IsPrefixed ? $@" {line.Prefix}  {line.Text}" : line.Text;
						writer.WriteLine($"{line.Page}:{line.Line} {prefix}");
					}
					writer.WriteLine();
					break;
				case DesignationLineFormat.TabDelimited:
					writer.WriteLine($"{firstPageLine.Page}\t{firstPageLine.Line}\t{lastPageLine.Page}\t{lastPageLine.Line}\t{deposition.Id}\t{highlighterId}");
					break;
			}
		}

		/// <summary>
		/// Writes a tag line in the form [name=value].
		/// </summary>
		protected void WriteTag(string tagName, string tagValue, TextWriter writer)
		{
			writer.WriteLine($@"[{tagName}={tagValue}]");
		}

		#endregion

		#region Properties

		/// <summary>
		/// Last transcript tagged under the current parent, compared by AutoId to skip repeated
		/// transcript tags.
		/// </summary>
		private Deposition TaggedDeposition { get; set; }

		private int TaggedHighlighterId { get; set; }

		/// <summary>
		/// Read from the export settings on each access.
		/// </summary>
		public DesignationLineFormat LineFormat => this.ExportContext.Settings.DesignationLineFormat;

		#endregion
	}
}
