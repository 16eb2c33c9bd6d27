/*
 * Adds one serializable flag, IsTrialTranscript, to the base media options, plus extensions that
 * count a deposition or segment as synced when its filename differs from the no-sync marker.
 */
using Humanizer;
using OblaRo.Data;
using OblaRo.Services;
using Autofac;

namespace OblaRo.Models
{
	public class DepositionOptions : MediaOptions<DepositionOptions>
	{
		private bool _isTrialTranscript;

		protected override void FillSerializableFields(IDataFields fields)
		{
			base.FillSerializableFields(fields);
			fields.ForType<DepositionOptions>()
				.Add("IsTrialTranscript", r => r.IsTrialTranscript, (r, v) => r.IsTrialTranscript = v, false);
		}

		public bool IsTrialTranscript
		{
			get { return _isTrialTranscript; }
			set { Notifier.SetProperty(ref _isTrialTranscript, value); }
		}
	}

	public static class DepositionExtensions
	{
		public static bool IsTranscriptSynched(this Deposition d)
		{
			// A null deposition gives a null filename, so it counts as synced unless the marker
			// itself is null.
			return d?.Filename != Constants.FilenameNoSync;
		}

		public static bool IsTranscriptSynched(this DepositionSegment d)
		{
			return d?.Filename != Constants.FilenameNoSync;
		}
	}
}
