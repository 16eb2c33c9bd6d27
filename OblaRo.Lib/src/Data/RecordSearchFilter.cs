/*
 * Describes one search criterion: media type, scene type, linking, notebook kind, root status and
 * transcript sync. Every property is read-only once the constructor sets it. Static factories
 * build single filters or read-only arrays of them. Clone rebuilds the filter through the same
 * constructor.
 */
using System.Linq;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
namespace OblaRo.Data;

public class RecordSearchFilter : ICanClone<RecordSearchFilter>
{
	/// <summary>
	/// Built once at type initialization: one filter per MediaType value except None.
	/// </summary>
	public static IReadOnlyArray<RecordSearchFilter> AllMediaTypes { get; } =
		ForMediaType(
			Enum.GetValues(typeof(Models.MediaType)).Cast<Models.MediaType>()
			    .Where((i) => i != Models.MediaType.None)
			    .ToArray());

	public RecordSearchFilter(MediaType? mediaType, MediaType? sceneType = null, bool? isLinked = null, bool? hasSynchedTranscript = null,
		RecordSearchNotebookType? notebookType = null, bool? isRoot = null)
	{
		MediaType = mediaType;
		SceneType = sceneType;
		IsLinked = isLinked;
		NotebookType = notebookType;
		// When isRoot is omitted, it comes from the media type's IsL1MediaType, or stays null if
		// there is no media type.
		IsRoot = isRoot ?? (mediaType?.IsL1MediaType());
		HasSyncedTranscript = hasSynchedTranscript;
		// True only for an explicit false; null gives false rather than null, so
		// ForDeposition(false) sets HasSyncedTranscript false and HasUnsynchedTranscript true.
		HasUnsynchedTranscript = hasSynchedTranscript == false;
	}

	public MediaType? MediaType { get; }

	public MediaType? SceneType { get; }

	public bool? IsLinked { get; }

	public RecordSearchNotebookType? NotebookType { get; }

	public bool? IsNotebookMedia => NotebookType.HasValue ? NotebookType.GetValueOrDefault() == RecordSearchNotebookType.Media : null;

	public bool? IsNotebookContainer => NotebookType.HasValue ? NotebookType.GetValueOrDefault() == RecordSearchNotebookType.Container : null;

	public bool? IsNotebookNativeFile => NotebookType.HasValue ? NotebookType.GetValueOrDefault() == RecordSearchNotebookType.NativeFile : null;

	/// <summary>
	/// Requires a Container notebook type and IsRoot true; null when no notebook type is set.
	/// </summary>
	public bool? IsNotebookRoot => NotebookType.HasValue ? IsNotebookContainer == true && IsRoot == true : null;

	/// <summary>
	/// None counts as no notebook, the same as an absent type.
	/// </summary>
	public bool IsAnyNotebook => NotebookType.HasValue && NotebookType.GetValueOrDefault() != RecordSearchNotebookType.None;

	public bool IsAnyMedia => MediaType != null || SceneType != null || IsLinked == true;

	public bool? IsRoot { get; }

	public bool? HasSyncedTranscript { get; }

	public bool? HasUnsynchedTranscript { get; }

	/// <summary>
	/// One filter each for Container, Media, NativeFile and Smart; None is left out.
	/// </summary>
	public static IReadOnlyArray<RecordSearchFilter> ForAnyNotebook()
	{
		return new RecordSearchFilter[]
		{
			new(null, notebookType: RecordSearchNotebookType.Container),
			new(null, notebookType: RecordSearchNotebookType.Media),
			new(null, notebookType: RecordSearchNotebookType.NativeFile),
			new(null, notebookType: RecordSearchNotebookType.Smart)
		}.AsReadOnlyArray();
	}

	public static RecordSearchFilter ForDeposition(bool? hasSynchedTranscript = null)
	{
		return new RecordSearchFilter(Models.MediaType.Deposition, hasSynchedTranscript: hasSynchedTranscript);
	}

	public static RecordSearchFilter ForMedia(MediaType? mediaType, MediaType? sceneType = null, bool? isLinked = null, bool? hasSynchedTranscript = null)
	{
		return new RecordSearchFilter(mediaType, sceneType, isLinked, hasSynchedTranscript);
	}

	public static IReadOnlyArray<RecordSearchFilter> ForMediaType(params MediaType[] mediaTypes)
	{
		return mediaTypes.SelectToArray((t) => new RecordSearchFilter(t)).AsReadOnlyArray();
	}

	public RecordSearchFilter Clone(bool deepCopy = false)
	{
		// deepCopy has no effect, because all values are immutable. IsRoot is passed explicitly,
		// so it is not derived again.
		return new RecordSearchFilter(MediaType, SceneType, IsLinked, HasSyncedTranscript, NotebookType, IsRoot);
	}

	object ICanClone.Clone(bool deepCopy)
	{
		return Clone(deepCopy);
	}
}
