/*
 * Maps each sync quality level to the minimum score it requires, and any other level to 0.
 */
namespace OblaRo.Transcripts;

public static class TranscriptSyncQualityExtensions
{
	/// <summary>
	/// The cutoffs rise from Low to High, so a score of 0.7 reaches Medium's 0.6 but not High's
	/// 0.8.
	/// </summary>
	public static float GetMinScore(this TranscriptSyncQuality quality) => quality switch
	{
		TranscriptSyncQuality.Low => 0.4f,
		TranscriptSyncQuality.Medium => 0.6f,
		TranscriptSyncQuality.High => 0.8f,
		_ => 0f
	};
}
