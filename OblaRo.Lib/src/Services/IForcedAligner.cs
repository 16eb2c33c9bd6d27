using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Serialization;
using OblaRo.Controller;
using OblaRo.Controller.Event;
using OblaRo.Controller.Workspace;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Services;

/// <summary>
/// Forced alignment is the name attached to the process of auto-syncing a transcript file to its
/// corresponding audio (or video) file.
/// </summary>
public interface IForcedAligner {
	/// <summary>
	/// Apply the forced aligner to the given deposition with the given settings.
	/// </summary>
	Task<AlignmentJob> Align(Deposition deposition, ForcedAlignerSettings settings);
	
	/// <summary>
	/// Apply the forced aligner to the given deposition with the given settings.
	/// </summary>
	AlignmentJob Align(Deposition deposition, IReadOnlyList<ITranscriptLineViewModel> alignLines, IReadOnlyList<ITranscriptLineViewModel> allLines, IReadOnlyList<ITranscriptSegmentViewModel> allSegments, ForcedAlignerSettings settings);

	/// <summary>
	/// Jobs started by Align, including those still running.
	/// </summary>
	IReadOnlyList<AlignmentJob> Jobs { get; }
}
