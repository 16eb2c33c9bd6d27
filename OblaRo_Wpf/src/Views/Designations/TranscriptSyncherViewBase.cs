/*
 * Closes the generic dialog view base over the transcript syncher view-model interface.
 */
using OblaRo.ViewModels.Designations;

namespace OblaRo.Views.Designations;

public abstract class TranscriptSyncherViewBase : DialogViewBase<ITranscriptSyncherViewModel>;
