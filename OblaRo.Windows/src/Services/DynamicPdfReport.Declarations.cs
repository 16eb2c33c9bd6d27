using System.Data;

namespace OblaRo.Windows.Services
{
    public partial class DynamicPdfReportingEngine
    {
        private partial class DynamicPdfReport
        {
            /// <summary>
            /// The report layouts. No member is 0, so an unset type reads "0".
            /// </summary>
            public enum PDFType
            {
                TRANSCRIPT_STANDARD = 1,
                TRANSCRIPT_CONDENSED,
                TRANSCRIPT_CONDENSED_PROPER_LAYOUT,
                PRESENTATION_RUN_STANDARD,
                PRESENTATION_RUN_SUMMARY,
            }

            /// <summary>
            /// The table border styles. No member is 0, so an unset style reads "0".
            /// </summary>
            public enum PDFBorderStyle
            {
                CURVED_EDGES = 1,
                UNCURVED_EDGES,
            }

            /// <summary>
            /// The report's logo, a PNG in base 64; also the surface text is measured on. A blank
            /// placeholder.
            /// </summary>
            private const string logoB64 = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4//8/AwAI/AL+p5qgoAAAAABJRU5ErkJggg==";

            /// <summary>
            /// One row per highlighter element of the report: ID ("H" plus its number), name,
            /// colour name, and whether a scene used it.
            /// </summary>
            private readonly DataTable tblHighLights = CreateHighLightsTable();

            private static DataTable CreateHighLightsTable()
            {
                var table = new DataTable();
                table.Columns.Add("ID", typeof(string));
                table.Columns.Add("Name", typeof(string));
                table.Columns.Add("Color", typeof(string));
                table.Columns.Add("Used", typeof(bool));
                return table;
            }
        }
    }
}
