/*
 * Maps between the application's page orientation and the System.Printing one, and turns a
 * PrintQueue's condition flags into readable text. The conversions are single comparisons; Status
 * checks each queue flag in turn.
 */
using System.Printing;
using System.Text;

namespace OblaRo.Extensions;

public static class PrintingExtensions
{
	/// <summary>
	/// Every value other than Landscape maps to Portrait.
	/// </summary>
	public static System.Printing.PageOrientation ToWindowsPageOrientation(this PageOrientation o)
		=> o == PageOrientation.Landscape ? System.Printing.PageOrientation.Landscape : System.Printing.PageOrientation.Portrait;

	/// <summary>
	/// A null orientation compares unequal to Landscape, so it returns false.
	/// </summary>
	public static bool IsLandscape(this System.Printing.PageOrientation? o)
		=> o == System.Printing.PageOrientation.Landscape;

	/// <summary>
	/// Each active condition adds its own line, so several problems produce several lines. A queue
	/// with none returns an empty string. Toner is the one negated check, reported when HasToner is
	/// false.
	/// </summary>
	public static string Status(this PrintQueue pq)
	{
		var result = new StringBuilder();

		if (pq.HasPaperProblem)
			result.AppendLine("Paper problem.");
		if (!pq.HasToner)
			result.AppendLine("Out of toner.");
		if (pq.IsDoorOpened)
			result.AppendLine("Open door.");
		if (pq.IsInError)
			result.AppendLine("Error reported.");
		if (pq.IsNotAvailable)
			result.AppendLine("Not available.");
		if (pq.IsOffline)
			result.AppendLine("Offline.");
		if (pq.IsOutOfMemory)
			result.AppendLine("Out of memory.");
		if (pq.IsOutOfPaper)
			result.AppendLine("Out of paper.");
		if (pq.IsOutputBinFull)
			result.AppendLine("Full output bin.");
		if (pq.IsPaperJammed)
			result.AppendLine("Paper jam.");
		if (pq.IsPaused)
			result.AppendLine("Paused.");
		if (pq.IsTonerLow)
			result.AppendLine("Low on toner.");
		if (pq.NeedUserIntervention)
			result.AppendLine("Needs attention.");

		return result.ToString();
	}
}
