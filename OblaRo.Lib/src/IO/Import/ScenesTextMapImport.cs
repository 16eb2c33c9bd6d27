using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Threading;

using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using static OblaRo.IO.Import.ScenesTextMapImport;

namespace OblaRo.IO.Import
{
    /// <summary>
    /// Encapsulates the import functionality for the scenes text map format.
    /// </summary>
    public class ScenesTextMapImport : ScenesTextImport<DesignationScript, DesignationScene>
    {
        #region Constants

        /// <summary>
        /// Designation text map fields.
        /// </summary>
        private enum DesignationTextMapFields
        {
            /// <summary>
            /// Transcript field.
            /// </summary>
            Transcript = 0,

            /// <summary>
            /// Page From field.
            /// </summary>
            PgFrom = 1,

            /// <summary>
            /// Line From field.
            /// </summary>
            LnFrom = 2,

            /// <summary>
            /// Page To field.
            /// </summary>
            PgTo = 3,

            /// <summary>
            /// Line To field.
            /// </summary>
            LnTo = 4,

            /// <summary>
            /// Notes field.
            /// </summary>
            Notes = 5,

            /// <summary>
            /// Associated highlighters (comma separated)
            /// </summary>
            Issues = 6
        }

        #endregion

        /// <summary>
        /// Each match is one field without its surrounding quotes: a quoted field may contain
        /// commas, and an empty field yields an empty match, so "T1,5,1,6,10,,H2" gives seven
        /// matches with an empty Notes value.
        /// </summary>
        private static readonly Regex ParseExpr = new Regex(@"((?<=\"")[^\""]*(?=\""(,|$)+)|(?<=,|^)[^,\""]*(?=,|$))");

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ScenesTextMapImport"/> class.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="importContext">The import context.</param>
        public ScenesTextMapImport(string path, IImportContext importContext)
            : this(path, (Notebook)null, importContext)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ScenesTextMapImport"/> class.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="addToNotebook">The notebook.</param>
        /// <param name="importContext">The import context.</param>
        public ScenesTextMapImport(
            string path,
            Notebook addToNotebook,
            IImportContext importContext)
            : this(path, (DesignationScript)null, addToNotebook, importContext)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ScenesTextMapImport"/> class.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="parent">The parent.</param>
        /// <param name="addToNotebook">The notebook.</param>
        /// <param name="importContext">The import context.</param>
        public ScenesTextMapImport(string path, DesignationScript parent, Notebook addToNotebook, IImportContext importContext)
            : base(path, parent, addToNotebook, importContext)
        {
            Delimiter = ReadOnlyArray.AsReadOnlyArrayOf<string>(",");
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Handles imports a single line
        /// </summary>
        /// <param name="line">The line.</param>
        /// <param name="status">The status handler.</param>
        protected override async Task ImportLine(TaggedImportLine line, IExecutionStatus status)
        {
            if (line.IsEmpty)
                return;

            // A row with no digit cannot hold page or line numbers, so it is skipped without
            // error.
            if (string.IsNullOrEmpty(line.Text) || !line.Text.Any(char.IsDigit))
                return;

            MatchCollection splits = ParseExpr.Matches(line.Text);
            // At least six fields, up to Notes, are required; the Issues field is optional and
            // only read when present.
            if (splits.Count >= 6)
            {
                line.DepositionId = splits[(int)DesignationTextMapFields.Transcript].Value;
                if (splits.Count > (int)DesignationTextMapFields.Issues)
                    line.HighlighterId = splits[(int)DesignationTextMapFields.Issues].Value;
                // DataFields is reset so it holds only the four range values in order, page from,
                // line from, page to, line to.
                line.DataFields.Clear();
                line.DataFields.Add(splits[(int)DesignationTextMapFields.PgFrom].Value);
                line.DataFields.Add(splits[(int)DesignationTextMapFields.LnFrom].Value);
                line.DataFields.Add(splits[(int)DesignationTextMapFields.PgTo].Value);
                line.DataFields.Add(splits[(int)DesignationTextMapFields.LnTo].Value);
                // The text becomes the space-joined range, for example "5 1 6 10", and the notes
                // are dropped from it.
                line.Text = line.DataFields.Join(" ");
            }

            // An unknown highlighter or transcript ID throws with the row's line number, so that
            // row is never passed to the base import.
            if (line.HasHighlighterId)
            {
                IReadOnlyArray<Models.Highlighter> allAvailableHighlighters = ImportContext.TranscriptToolkit.Highlighters;
                CurrentHighlighter = LoadHighlighter(line, out bool ignoreLine, allAvailableHighlighters);
                if (CurrentHighlighter == null)
                    throw new TextImportException($"Unknown highlighter ID: {line.HighlighterId}", line.LineNumber, this);
            }

            if (line.HasDepositionId)
            {
                IReadOnlyArray<Deposition> allAvailableDepositions = ImportContext.TranscriptToolkit.Depositions;
                CurrentDeposition = LoadDeposition(line, out bool ignoreLine, allAvailableDepositions);
                if (CurrentDeposition == null)
                    throw new TextImportException($"Unknown transcript ID: {line.DepositionId}", line.LineNumber, this);

                // The transcript's content is loaded before the base import records the clip
                // against it.
                await CurrentDeposition.LoadChildren(ImportContext.Repository);
            }

            await base.ImportLine(line, status);
        }

        #endregion
    }
}
