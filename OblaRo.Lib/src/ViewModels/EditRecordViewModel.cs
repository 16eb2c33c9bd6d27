using System.ComponentModel;
using System.Threading.Tasks;
using Autofac;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Transcripts;
using Color = OblaRo.Drawing.Color;

namespace OblaRo.ViewModels;

[ServiceRegistration(
	ServiceInstanceScope.InstancePerDependency,
	typeof(IEditRecordViewModel)
)]
public class EditRecordViewModel :
	CaseScopedDialogViewModel,
	IEditRecordViewModel
{
	#region L1Media Properties

	#region ID / Bates Number

	#region BatesNumber Property

	/// <summary>
	/// Holds the value of the <see cref="BatesNumber"/> property.
	/// </summary>
	/// <value>
	/// A <see cref="string"/> value.
	/// </value>
	/// <seealso cref="BatesNumber"/>
	private string _batesNumber;
	/// <summary>
	/// Gets or sets the Bates number of the record when editing an L2 record.
	/// </summary>
	/// <value>
	/// A <see cref="string"/> value.
	/// </value>
	public string BatesNumber
	{
		get => _batesNumber;
		set
		{
			if (!Notifier.SetProperty(ref _batesNumber, value))
			{
				return;
			}

			OnPropertyChanged();
		}
	}

	/// <summary>
	/// Holds the value of the <see cref="IsBatesNumberVisible"/> property.
	/// </summary>
	/// <value>
	/// A <see cref="T:bool"/> value.
	/// </value>
	/// <seealso cref="IsBatesNumberVisible"/>
	private bool _isBatesNumberVisible;
	/// <summary>
	/// Gets or sets a value that indicates whether the Bates number column is visible.
	/// </summary>
	/// <value>
	/// A <see cref="T:bool"/> value.
	/// </value>
	public bool IsBatesNumberVisible
	{
		get => _isBatesNumberVisible;
		set
		{
			if (!Notifier.SetProperty(ref _isBatesNumberVisible, value))
			{
				return;
			}

			OnPropertyChanged(nameof(IsIdNameOrBatesVisible));
			OnPropertyChanged();
		}
	}

	#endregion

	#region ID Properties

	/// <summary>
	/// Holds the value of the <see cref="Id"/> property.
	/// </summary>
	/// <value>
	/// A <see cref="System.String"/> value.
	/// </value>
	/// <seealso cref="Id"/>
	private string _id;
	/// <summary>
	/// Gets or sets the identifier of the record being edited.
	/// </summary>
	/// <value>
	/// A string value.
	/// </value>
	/// <remarks>
	/// This class exposes a model validation calculated property/boolean "IsValid" indicating when this property's value is valid.
	/// </remarks>
	/// <seealso cref="IsNameRequired"/>
	public string Id
	{
		get => _id;
		set
		{
			if (!Notifier.SetProperty(ref _id, value))
			{
				return;
			}

			OnPropertyChanged();
		}
	}

	/// <summary>
	/// Holds the value of the <see cref="IdInConflict"/> property.
	/// </summary>
	/// <value>
	/// A <see cref="T:string"/> value.
	/// </value>
	/// <seealso cref="IdInConflict"/>
	private string _idInConflict;
	/// <summary>
	/// Gets or sets an ID which is in conflict with an existing ID located in the database.
	/// </summary>
	/// <value>
	/// A <see cref="T:string"/> value.
	/// </value>
	public string IdInConflict
	{
		get => _idInConflict;
		set
		{
			if (!Notifier.SetProperty(ref _idInConflict, value))
			{
				return;
			}

			OnPropertyChanged(nameof(HasIdConflict));
			OnPropertyChanged(nameof(IsValid));
			OnPropertyChanged();
		}
	}

	#endregion

	#region Name Properties

	/// <summary>
	/// Holds the value of the <see cref="Name"/> property.
	/// </summary>
	/// <value>
	/// A <see cref="System.String"/> value, or <c>null</c> when undefined.
	/// </value>
	/// <seealso cref="Name"/>
	private string _name;
	/// <summary>
	/// Gets or sets the name of the record being edited.
	/// </summary>
	/// <value>
	/// A string value.
	/// </value>
	/// <seealso cref="IsNameRequired"/>
	public string Name
	{
		get => _name;
		set
		{
			if (!Notifier.SetProperty(ref _name, value))
			{
				return;
			}

			OnPropertyChanged();
		}
	}

	/// <summary>
	/// Holds the value of the <see cref="NameInConflict"/> property.
	/// </summary>
	/// <value>
	/// A <see cref="T:string"/>, or <see langword="null" />.
	/// </value>
	/// <seealso cref="NameInConflict"/>
	private string _nameInConflict;
	/// <summary>
	/// Gets or sets the value of the name which conflicts with an existing media's name.
	/// </summary>
	/// <value>
	/// A <see cref="T:string"/> value.
	/// </value>
	public string NameInConflict
	{
		get => _nameInConflict;
		set
		{
			if (!Notifier.SetProperty(ref _nameInConflict, value))
			{
				return;
			}

			OnPropertyChanged(nameof(HasNameConflict));
			OnPropertyChanged(nameof(IsValid));
			OnPropertyChanged();
		}
	}

	/// <summary>
	/// Gets or sets a value that indicates whether the conflicting name is allowed.
	/// </summary>
	/// <value>
	/// A <see cref="bool"/> value.
	/// </value>
	/// <remarks>
	/// A few media types are allowed to reference other records with the same name, as that is sometimes how you associate records together.  For example, you can have the same Name between an L1 image record with a barcode of 'A00001' and an L2 image record of Bates number 'ABC001'.  Imaging I/II audio and video files, "clips", have exactly this pattern, where the L1 image contains the image data while the L2 image simply points to an area within the overall image (usually paging through an image file is not possible with Imaging I and II' file-type support).
	/// </remarks>
	public bool IsNameConflictAllowed
	{
		get => _isNameConflictAllowed;
		set
		{
			if (!Notifier.SetProperty(ref _isNameConflictAllowed, value))
			{
				return;
			}

			OnPropertyChanged(nameof(IsNameConflictAllowed));
		}
	}
	/// <summary>
	/// The default is true, so name clashes are allowed unless the caller turns this off.
	/// </summary>
	private bool _isNameConflictAllowed = true;

	/// <summary>
	/// Gets a value that indicates whether the edited values are valid, i.e. there are no ID conflicts, no disallowed name conflicts and no invalid ID or name.
	/// </summary>
	/// <value>
	/// A <see cref="System.Boolean"/> value.
	/// </value>
	public bool IsValid
	{
		get
		{
			// A name conflict makes the record invalid only when IsNameConflictAllowed is false.
			// An ID conflict always does.
			if (HasIdConflict ||
			    (!IsNameConflictAllowed &&
			     HasNameConflict) ||
			    HasInvalidId ||
			    HasInvalidIdAndDeposition)
			{
				return false;
			}

			return !HasInvalidName;
		}
	}

	/// <summary>
	/// Holds the value of the <see cref="IsValidating"/> property.
	/// </summary>
	/// <value>
	/// A <see cref="T:bool"/> value.
	/// </value>
	/// <seealso cref="IsValidating"/>
	private bool _isValidating;
	/// <summary>
	/// Gets or sets a value that indicates whether this instance is validating.
	/// </summary>
	/// <value>
	/// A <see cref="T:bool"/> value.
	/// </value>
	public bool IsValidating
	{
		get => _isValidating;
		set => Notifier.SetProperty(ref _isValidating, value);
	}

	#endregion

	#region IsIdNameOrBatesVisible / IsIdVisible / IsNameVisible / IsBatesNumberVisible

	/// <summary>
	/// Gets a value that indicates whether any column is visible.
	/// </summary>
	/// <value>
	/// A <see cref="T:bool"/> value.
	/// </value>
	public bool IsIdNameOrBatesVisible => IsIdVisible || IsNameVisible || IsBatesNumberVisible;

	/// <summary>
	/// Holds the value of the <see cref="IsIdVisible"/> property.
	/// </summary>
	/// <value>
	/// A <see cref="T:bool"/> value.
	/// </value>
	/// <seealso cref="IsIdVisible"/>
	private bool _isIdVisible;
	/// <summary>
	/// Gets or sets a value that indicates whether the ID column is visible.
	/// </summary>
	/// <value>
	/// A <see cref="T:bool"/> value.
	/// </value>
	public bool IsIdVisible
	{
		get => _isIdVisible;
		set
		{
			if (!Notifier.SetProperty(ref _isIdVisible, value))
			{
				return;
			}

			OnPropertyChanged(nameof(IsIdNameOrBatesVisible));
			OnPropertyChanged();
		}
	}

	/// <summary>
	/// Holds the value of the <see cref="IsNameVisible"/> property.
	/// </summary>
	/// <value>
	/// A <see cref="T:bool"/> value.
	/// </value>
	/// <seealso cref="IsNameVisible"/>
	private bool _isNameVisible;
	/// <summary>
	/// Gets or sets a value that indicates whether the "Name" column is visible.
	/// </summary>
	/// <value>
	/// A <see cref="T:bool"/> value.
	/// </value>
	public bool IsNameVisible
	{
		get => _isNameVisible;
		set
		{
			if (!Notifier.SetProperty(ref _isNameVisible, value))
			{
				return;
			}

			OnPropertyChanged(nameof(IsIdNameOrBatesVisible));
			OnPropertyChanged();
		}
	}

	#endregion
	#endregion

	#region Transcript Properties

	#region IsDeposition / IsDepositionTranscript / IsNonDepositionTranscript

	/// <summary>
	/// Gets a value that indicates whether this edit session is for a deposition.
	/// </summary>
	/// <value>
	/// A <see cref="T:bool"/> value.
	/// </value>
	public bool IsDeposition =>
		Record is Deposition;

	/// <summary>
	/// Holds the value of the <see cref="IsNonDepositionTranscript"/> property.
	/// </summary>
	/// <value>
	/// A <see cref="T:bool"/> value.
	/// </value>
	/// <seealso cref="IsNonDepositionTranscript"/>
	private bool _isNonDepositionTranscript;
	/// <summary>
	/// Gets or sets a value that indicates whether this instance is a transcript that is not associated with a deposition.
	/// </summary>
	/// <value>
	/// A <see cref="T:bool"/> value.
	/// </value>
	/// <seealso cref="TranscriptName"/>
	public bool IsNonDepositionTranscript
	{
		get => _isNonDepositionTranscript;
		set
		{
			if (!Notifier.SetProperty(ref _isNonDepositionTranscript, value))
			{
				return;
			}

			OnPropertyChanged(nameof(IsDepositionTranscript));
			OnPropertyChanged();
		}
	}

	/// <summary>
	/// Gets a value indicating whether this instance is a transcript related to a deposition.
	/// </summary>
	/// <value>
	/// <see langword="true" /> if this instance is a transcript related to a deposition; otherwise, <see langword="false" />.
	/// </value>
	public bool IsDepositionTranscript =>
		IsDeposition &&
		!IsNonDepositionTranscript;

	#endregion

	#region DeponentFirstName Property

	/// <summary>
	/// Holds the value of the <see cref="DeponentFirstName"/> property.
	/// </summary>
	/// <value>
	/// A <see cref="string"/> value.
	/// </value>
	/// <seealso cref="DeponentFirstName"/>
	private string _deponentFirstName;
	/// <summary>
	/// Gets or sets the first name of the deposed witness for the transcript.
	/// </summary>
	/// <value>
	/// A <see cref="string"/> value.
	/// </value>
	public string DeponentFirstName
	{
		get => _deponentFirstName;
		set => Notifier.SetProperty(ref _deponentFirstName, value);
	}

	#endregion

	#region DeponentLastName Property

	/// <summary>
	/// Holds the value of the <see cref="DeponentLastName"/> property.
	/// </summary>
	/// <value>
	/// A <see cref="string"/> value.
	/// </value>
	/// <seealso cref="DeponentLastName"/>
	private string _deponentLastName;
	/// <summary>
	/// Gets or sets the last name of the deposed witness for the transcript.
	/// </summary>
	/// <value>
	/// A <see cref="string"/> value.
	/// </value>
	public string DeponentLastName
	{
		get => _deponentLastName;
		set => Notifier.SetProperty(ref _deponentLastName, value);
	}

	#endregion

	#region TranscriptDateText Property

	/// <summary>
	/// Holds the value of the <see cref="TranscriptDateText"/> property.
	/// </summary>
	/// <value>
	/// A <see cref="System.String"/> value.
	/// </value>
	/// <seealso cref="TranscriptDateText"/>
	private string _transcriptDateText;
	/// <summary>
	/// Gets or sets the date text for the transcript.
	/// </summary>
	/// <value>
	/// A <see cref="System.String"/> value.
	/// </value>
	public string TranscriptDateText
	{
		get => _transcriptDateText;
		set
		{
			if (!Notifier.SetProperty(ref _transcriptDateText, value))
			{
				return;
			}

			// If the text does not parse, TranscriptDate is cleared, which sets the preview to "No
			// date". The text the user typed is kept.
			if (TranscriptToolkit.TryParseTranscriptDate(
				    value,
				    out DateTime date
			    ))
			{
				TranscriptDate = date;
			}
			else
			{
				TranscriptDate = null;
			}

			OnPropertyChanged();
		}
	}

	#endregion

	#region TranscriptDatePreview / TranscriptDate Properties

	/// <summary>
	/// Holds the value of the <see cref="TranscriptDatePreview"/> property.
	/// </summary>
	/// <value>
	/// A <see cref="System.String"/> value.
	/// </value>
	/// <seealso cref="TranscriptDatePreview"/>
	private string _transcriptDatePreview;
	/// <summary>
	/// Gets or sets text representing the date of the transcript which is to be presented to the user as a preview.
	/// </summary>
	/// <value>
	/// A <see cref="System.String"/> value.
	/// </value>
	public string TranscriptDatePreview
	{
		get => _transcriptDatePreview;
		set => Notifier.SetProperty(ref _transcriptDatePreview, value);
	}

	/// <summary>
	/// Holds the value of the <see cref="TranscriptDate"/> property.
	/// </summary>
	/// <value>
	/// A <see cref="System.Nullable{System.DateTime}"/> value, or <c>null</c> when undefined.
	/// </value>
	/// <seealso cref="TranscriptDate"/>
	private DateTime? _transcriptDate;
	/// <summary>
	/// Gets or sets the date for the transcript.
	/// </summary>
	/// <value>
	/// A <see cref="System.Nullable{System.DateTime}"/> value, or <c>null</c> when undefined.
	/// </value>
	public DateTime? TranscriptDate
	{
		get => _transcriptDate;
		set
		{
			if (!Notifier.SetProperty(ref _transcriptDate, value))
			{
				return;
			}

			if (value.HasValue)
			{
				// The text is filled in only when it is blank, so typed text is never reformatted.
				// This also stops a loop with TranscriptDateText, which sets this property.
				if (string.IsNullOrWhiteSpace(TranscriptDateText))
				{
					TranscriptDateText = value.ToTranscriptDateTimeString();
				}

				TranscriptDatePreview = value.ToTranscriptDateTimeString(true);
			}
			else
			{
				TranscriptDatePreview = "No date";
			}

			OnPropertyChanged();
		}
	}

	#endregion

	#region TranscriptName Properties

	/// <summary>
	/// Holds the value of the <see cref="TranscriptName"/> property.
	/// </summary>
	/// <value>
	/// A <see cref="T:string"/>, or <see langword="null" />.
	/// </value>
	/// <seealso cref="TranscriptName"/>
	private string _transcriptName;
	/// <summary>
	/// Gets or sets the name of the transcript.
	/// </summary>
	/// <value>
	/// A <see cref="T:string" /> value representing the transcript's name.
	/// </value>
	/// <remarks>
	/// This property's value is only relevant for transcripts which are not associated with a deposition.
	/// </remarks>
	/// <seealso cref="IsNonDepositionTranscript"/>
	public string TranscriptName
	{
		get => _transcriptName;
		set => Notifier.SetProperty(ref _transcriptName, value);
	}
	#endregion

	#endregion

	#region Timeline Properties

	/// <summary>
	/// Gets options for the style of the timeline's items.
	/// </summary>
	/// <value>
	/// An <see cref="Options{TItem}" /> instance.
	/// </value>
	public Options<TimelineItemStyle> TimelineStyles { get; } = new();

	#region TimelineTitle / TimelineDescription Properties

	/// <summary>
	/// Holds the value of the <see cref="TimelineTitle"/> property.
	/// </summary>
	/// <value>A <see cref="string" /> value.</value>
	/// <seealso cref="TimelineTitle"/>
	private string _timelineTitle;
	/// <summary>
	/// Gets or sets the title to be used for the timeline's item.
	/// </summary>
	/// <value>
	/// A <see cref="string" /> value.
	/// </value>
	/// <seealso cref="TimelineDescription"/>
	/// <seealso cref="TimelineDate"/>
	public string TimelineTitle
	{
		get => _timelineTitle;
		set => Notifier.SetProperty(ref _timelineTitle, value);
	}

	/// <summary>
	/// Holds the value of the <see cref="TimelineDescription"/> property.
	/// </summary>
	/// <value>
	/// A <see cref="string" /> value.
	/// </value>
	/// <seealso cref="TimelineDescription"/>
	private string _timelineDescription;
	/// <summary>
	/// Gets or sets the timeline's description.
	/// </summary>
	/// <value>
	/// A <see cref="string" /> value.
	/// </value>
	/// <seealso cref="TimelineTitle"/>
	/// <seealso cref="TimelineDate"/>
	/// <seealso cref="IAttributedItem.Description"/>
	public string TimelineDescription
	{
		get => _timelineDescription;
		set
		{
			if (!Notifier.SetProperty(ref _timelineDescription, value))
			{
				return;
			}

			OnPropertyChanged(nameof(HasTimelineDescription));
			OnPropertyChanged();
		}
	}

	/// <summary>
	/// Gets a value that indicates whether the timeline description has a value.
	/// </summary>
	/// <value>
	/// <see langword="true" /> if [has timeline description]; otherwise, <see langword="false" />.
	/// </value>
	/// <seealso cref="TimelineDescription"/>
	public bool HasTimelineDescription =>
		!string.IsNullOrWhiteSpace(TimelineDescription);

	#endregion

	#region TimelineStyles / SelectedTimelineStyle Properties

	/// <summary>
	/// Holds the value of the <see cref="TimelineColor"/> property.
	/// </summary>
	/// <value>
	/// A <see cref="Nullable{Color}" /> value, or <c>null</c> when undefined.
	/// </value>
	/// <seealso cref="TimelineColor"/>
	private Color? _timelineColor;
	/// <summary>
	/// Gets or sets the color of the timeline's items.
	/// </summary>
	/// <value>
	/// A <see cref="Nullable{Color}"/> value.
	/// </value>
	/// <remarks>
	/// A color of <see langword="null" /> indicates to the timeline to use the default/automatic color.
	/// </remarks>
	/// <seealso cref="SelectedTimelineStyle"/>
	public Color? TimelineColor
	{
		get => _timelineColor;
		set => Notifier.SetProperty(ref _timelineColor, value);
	}

	/// <summary>
	/// Holds the value of the <see cref="SelectedTimelineStyle"/> property.
	/// </summary>
	/// <value>
	/// A <see cref="OblaRo.Option{OblaRo.Models.TimelineItemStyle}" /> value.
	/// </value>
	/// <seealso cref="SelectedTimelineStyle"/>
	private Option<TimelineItemStyle> _selectedTimelineStyle;
	/// <summary>
	/// Gets or sets the style of the timeline's items.
	/// </summary>
	/// <value>
	/// An <see cref="Option{TimelineItemStyle}" /> instance.
	/// </value>
	/// <remarks>
	/// When <see langword="null" />, indicates the timeline should use its default/automatic style selection.
	/// </remarks>
	/// <seealso cref="TimelineColor"/>
	public Option<TimelineItemStyle> SelectedTimelineStyle
	{
		get => _selectedTimelineStyle;
		set => Notifier.SetProperty(ref _selectedTimelineStyle, value);
	}

	#endregion

	#region TimelineDate Properties

	/// <summary>
	/// Holds the value of the <see cref="TimelineDateText"/> property.
	/// </summary>
	/// <value>
	/// A <see cref="string" /> value.
	/// </value>
	/// <seealso cref="TimelineDateText"/>
	private string _timelineDateText;
	/// <summary>
	/// Gets or sets the date for the timeline's item.
	/// </summary>
	/// <value>
	/// A <see cref="string" /> value.
	/// </value>
	/// <seealso cref="TimelineDatePreview"/>
	/// <seealso cref="TimelineDate"/>
	/// <seealso cref="TimelineTitle"/>
	/// <seealso cref="TimelineDescription"/>
	public string TimelineDateText
	{
		get => _timelineDateText;
		set
		{
			if (!Notifier.SetProperty(ref _timelineDateText, value))
			{
				return;
			}

			// Timeline dates use the same parser as transcript dates. Text that cannot be parsed
			// clears TimelineDate.
			if (TranscriptToolkit.TryParseTranscriptDate(
				    value,
				    out DateTime date
			    ))
			{
				TimelineDate = date;
			}
			else
			{
				TimelineDate = null;
			}

			OnPropertyChanged();
		}
	}

	/// <summary>
	/// Holds the value of the <see cref="TimelineDatePreview"/> property.
	/// </summary>
	/// <value>
	/// A <see cref="string" />, or <see langword="null" />.
	/// </value>
	/// <seealso cref="TimelineDatePreview"/>
	private string _timelineDatePreview;
	/// <summary>
	/// Gets or sets text representing the date of the timeline's item which is to be presented to the user as a preview.
	/// </summary>
	/// <value>
	/// A <see cref="string" /> value.
	/// </value>
	/// <seealso cref="TimelineDateText"/>
	/// <seealso cref="TimelineDate"/>
	/// <seealso cref="TimelineTitle"/>
	/// <seealso cref="TimelineDescription"/>
	public string TimelineDatePreview
	{
		get => _timelineDatePreview;
		set => Notifier.SetProperty(ref _timelineDatePreview, value);
	}

	/// <summary>
	/// Holds the value of the <see cref="TimelineDate"/> property.
	/// </summary>
	/// <value>
	/// A <see cref="System.Nullable{System.DateTime}" /> value, or <c>null</c> when undefined.
	/// </value>
	/// <seealso cref="TimelineDate"/>
	private DateTime? _timelineDate;
	/// <summary>
	/// Gets or sets the date for the timeline.
	/// </summary>
	/// <value>
	/// A <see cref="System.Nullable{System.DateTime}"/> value, or <c>null</c> when undefined.
	/// </value>
	/// <seealso cref="TimelineTitle"/>
	/// <seealso cref="TimelineDescription"/>
	public DateTime? TimelineDate
	{
		get => _timelineDate;
		set
		{
			if (!Notifier.SetProperty(ref _timelineDate, value))
			{
				return;
			}

			if (value.HasValue)
			{
				// This follows the same rule as TranscriptDate. The text is filled only when
				// blank, so the two setters do not keep updating each other.
				if (string.IsNullOrWhiteSpace(TimelineDateText))
				{
					TimelineDateText = value.ToTranscriptDateTimeString();
				}

				TimelineDatePreview = value.ToTranscriptDateTimeString(true);
			}
			else
			{
				TimelineDatePreview = "No date";
			}

			OnPropertyChanged();
		}
	}

	#endregion

	#region IsTimelineScene

	/// <summary>
	/// Gets a value indicating whether <see cref="Record" /> is a <see cref="TimelineScene" />.
	/// </summary>
	/// <value>
	/// <see langword="true" /> if [is timeline scene]; otherwise, <see langword="false" />.
	/// </value>
	/// <seealso cref="TimelineScene"/>
	public bool IsTimelineScene =>
		Record is TimelineScene;

	#endregion

	#endregion
	#endregion

	#region Props

	/// <summary>
	/// Gets or sets a list of media names which are not allowed to be used as the name of the new record.
	/// </summary>
	/// <value>
	/// A <see cref="IReadOnlyArray{T}">IReadonlyArray&lt;T&gt;</see> of string values.
	/// </value>
	/// <remarks>
	/// A few media types are allowed to reference other records with the same name, as that is sometimes how you associate records together.  For example, you can have the same Name between an L1 image record with a barcode of 'A00001' and an L2 image record of Bates number 'ABC001'.  Imaging I/II audio and video files, "clips", have exactly this pattern, where the L1 image contains the image data while the L2 image simply points to an area within the overall image (usually paging through an image file is not possible with Imaging I and II' file-type support).
	/// This property can be set to indicate which, if any, names are not allowed to be used as the name of the new record.
	/// </remarks>
	public IReadOnlyArray<string> DisallowedNames { get; set; }
	/// <summary>
	/// Gets or sets a list of media IDs which are not allowed to be used as the ID of the new record.
	/// </summary>
	/// <value>
	/// A <see cref="IReadOnlyArray{T}">IReadonlyArray&lt;T&gt;</see> of string values.
	/// </value>
	/// <remarks>
	/// This property can be set to indicate which, if any, IDs are not allowed to be used as the ID of the new record.
	/// </remarks>
	public IReadOnlyArray<string> DisallowedIds { get; set; }

	#region HasConflictWith Properties

	/// <summary>
	/// Holds the value of the <see cref="HasConflictWithName"/> property.
	/// </summary>
	/// <value>
	/// A <see cref="T:bool"/> value.
	/// </value>
	/// <seealso cref="HasConflictWithName"/>
	private bool _hasConflictWithName;
	/// <summary>
	/// Gets or sets a value that indicates whether there is a conflict with an existing media's name.
	/// </summary>
	/// <value>
	/// A <see cref="T:bool"/> value.
	/// </value>
	public bool HasConflictWithName
	{
		get => _hasConflictWithName;
		set => Notifier.SetProperty(ref _hasConflictWithName, value);
	}

	/// <summary>
	/// Holds the value of the <see cref="HasConflictWithID"/> property.
	/// </summary>
	/// <value>
	/// A <see cref="T:bool"/> value.
	/// </value>
	/// <seealso cref="HasConflictWithID"/>
	private bool _hasConflictWithID;
	/// <summary>
	/// Gets or sets a value that indicates whether there is a conflict with an existing media's ID.
	/// </summary>
	/// <value>
	/// A <see cref="T:bool"/> value.
	/// </value>
	public bool HasConflictWithID
	{
		get => _hasConflictWithID;
		set => Notifier.SetProperty(ref _hasConflictWithID, value);
	}

	/// <summary>
	/// Holds the value of the <see cref="HasConflictWithBatesNumber"/> property.
	/// </summary>
	/// <value>
	/// A <see cref="T:bool"/> value.
	/// </value>
	/// <seealso cref="HasConflictWithBatesNumber"/>
	private bool _hasConflictWithBatesNumber;
	/// <summary>
	/// Gets or sets a value that indicates whether there is a conflict with an existing media's Bates number.
	/// </summary>
	/// <value>
	/// A <see cref="T:bool"/> value.
	/// </value>
	public bool HasConflictWithBatesNumber
	{
		get => _hasConflictWithBatesNumber;
		set => Notifier.SetProperty(ref _hasConflictWithBatesNumber, value);
	}

	#endregion

	/// <summary>
	/// Holds the value of the <see cref="Prompt"/> property.
	/// </summary>
	/// <value>
	/// A <see cref="T:string"/> value.
	/// </value>
	/// <seealso cref="Prompt"/>
	private string _prompt;
	/// <summary>
	/// Gets or sets a text prompt which can be presented to the user for extra information (a "caption" in this case).
	/// </summary>
	/// <value>
	/// A <see cref="T:string"/> value.
	/// </value>
	public string Prompt
	{
		get => _prompt;
		set
		{
			if (!Notifier.SetProperty(ref _prompt, value))
			{
				return;
			}

			OnPropertyChanged(nameof(HasPrompt));
			OnPropertyChanged();
		}
	}

	/// <summary>
	/// Gets a value that indicates whether <see cref="Prompt"/> is not <c>null</c> or whitespace.
	/// </summary>
	/// <value>
	/// A <see cref="T:bool"/> value.
	/// </value>
	/// <seealso cref="Prompt"/>
	public bool HasPrompt => !string.IsNullOrWhiteSpace(Prompt);

	/// <summary>
	/// Gets or sets the record being edited.
	/// </summary>
	/// <value>
	/// An <see cref="ICaseRecord"/> value.
	/// </value>
	/// <remarks>
	/// This value should be set before the view-model is presented, and will be interrogated when the view appears in order to prepare the view for editing.
	/// </remarks>
	public ICaseRecord Record { get; set; }

	/// <summary>
	/// Gets a value that indicates whether <see cref="IdInConflict"/> has a value.
	/// </summary>
	/// <value>
	/// A <see cref="T:bool"/> value.
	/// </value>
	/// <seealso cref="IdInConflict"/>
	public bool HasIdConflict => !string.IsNullOrWhiteSpace(IdInConflict);
	/// <summary>
	/// Gets a value that indicates whether <see cref="NameInConflict"/> has a value.
	/// </summary>
	/// <value>
	/// A <see cref="T:bool"/> value.
	/// </value>
	/// <seealso cref="NameInConflict"/>
	public bool HasNameConflict => !string.IsNullOrWhiteSpace(NameInConflict);

	/// <summary>
	/// Holds the value of the <see cref="HasInvalidId"/> property.
	/// </summary>
	/// <value>
	/// A <see cref="T:bool"/> value.
	/// </value>
	/// <seealso cref="HasInvalidId"/>
	private bool _hasInvalidId;
	/// <summary>
	/// Gets or sets a value that indicates whether the ID is invalid.
	/// </summary>
	/// <value>
	/// A <see cref="T:bool"/> value.
	/// </value>
	public bool HasInvalidId
	{
		get => _hasInvalidId;
		set
		{
			if (!Notifier.SetProperty(ref _hasInvalidId, value))
			{
				return;
			}

			OnPropertyChanged(nameof(IsValid));
			OnPropertyChanged();
		}
	}

	/// <summary>
	/// Holds the value of the <see cref="HasInvalidIdAndDeposition"/> property.
	/// </summary>
	/// <value>
	/// A <see cref="T:bool"/> value.
	/// </value>
	/// <seealso cref="HasInvalidIdAndDeposition"/>
	private bool _hasInvalidIdAndDeposition;
	/// <summary>
	/// Gets or sets a value that indicates whether the record is a deposition and its ID is empty.
	/// </summary>
	/// <value>
	/// A <see cref="T:bool"/> value.
	/// </value>
	public bool HasInvalidIdAndDeposition
	{
		get => _hasInvalidIdAndDeposition;
		set
		{
			if (!Notifier.SetProperty(ref _hasInvalidIdAndDeposition, value))
			{
				return;
			}

			OnPropertyChanged(nameof(IsValid));
			OnPropertyChanged();
		}
	}

	/// <summary>
	/// Holds the value of the <see cref="HasInvalidName"/> property.
	/// </summary>
	/// <value>
	/// A <see cref="T:bool"/> value.
	/// </value>
	/// <seealso cref="HasInvalidName"/>
	private bool _hasInvalidName;
	/// <summary>
	/// Gets or sets a value that indicates whether the name is invalid, i.e. a required name is empty, neither of the deponent's names is set, or the transcript doesn't have a name defined.
	/// </summary>
	/// <value>
	/// A <see cref="T:bool"/> value.
	/// </value>
	public bool HasInvalidName
	{
		get => _hasInvalidName;
		set
		{
			if (!Notifier.SetProperty(ref _hasInvalidName, value))
			{
				return;
			}

			OnPropertyChanged(nameof(IsValid));
			OnPropertyChanged();
		}
	}

	/// <summary>
	/// Gets or sets a value that indicates whether <see cref="Name"/> is required.
	/// </summary>
	/// <value>
	/// A <see cref="T:bool"/> value.
	/// </value>
	/// <remarks>
	/// When this property is <c>false</c>, value of <see cref="Name"/> can be set to a value of whitespace or <c>null</c> when saving.
	/// </remarks>
	public bool IsNameRequired { get; set; }

	#endregion

	#region Member routines

	/// <summary>
	/// Initializes a new instance of the view-model.
	/// </summary>
	/// <param name="caseContext">The case context.</param>
	/// <param name="viewModelContext">
	/// The view-model context. Users shouldn't set this property manually or pass AutoFac a value for this parameter. Some extension methods for the <see cref="IViewModelContext"/> interface will set this value automatically when creating view-models.
	/// </param>
	public EditRecordViewModel(
		ICaseContext caseContext,
		IViewModelContext viewModelContext) :
		base(
			caseContext,
			viewModelContext
		)
	{
		DisplayName = "Edit Record";

		// The default selection is passed, and OnViewAppearing chooses the actual style for a
		// timeline scene.
		TimelineStyles.SetItems(
			new Option<TimelineItemStyle>[]
			{
				Option.Create(
					"Rounded",
					TimelineItemStyle.Rounded,
					false
				),
				Option.Create(
					"Squared",
					TimelineItemStyle.Squared,
					false
				)
			}.AsReadOnlyArray(),
			default
		);
	}

	/// <summary>
	/// Updates the captions.
	/// </summary>
	protected void UpdateCaptions()
	{
		switch (Record)
		{
			// New (phantom) records get "Add" titles and an OK button. Existing records get "Edit"
			// titles and Save Changes.
			case { IsPhantom: true }:
			{
				switch (Record)
				{
					case Deposition:
					{
						DisplayName = "Edit Transcript ID";
						break;
					}
					case TimelineScript:
					{
						DisplayName = "Add Timeline";
						break;
					}
					case IMediaRecord media:
					{
						DisplayName = "Add " + media.MediaType.GetLabel();
						break;
					}
					case Notebook:
					{
						DisplayName = "Add Notebook";
						break;
					}
				}

				YesOkCaption = "OK";
				break;
			}
			default:
			{
				YesOkCaption = "Save Changes";

				// The title is taken from the visible fields when the name is shown. The record
				// type is used only when the name is hidden.
				if (IsNameVisible)
				{
					if (IsBatesNumberVisible)
					{
						DisplayName = "Edit Name and Bates Number";
					}
					else if (IsIdVisible)
					{
						DisplayName = "Edit Name and ID";
					}
					else
					{
						DisplayName = "Rename";
					}

					break;
				}

				switch (Record)
				{
					case TimelineScene:
					{
						DisplayName = "Edit Timeline Info";
						break;
					}
					case Deposition:
					{
						DisplayName = "Edit Transcript ID";
						break;
					}
					case IMediaRecord media:
					{
						DisplayName = "Edit " + media.MediaType.GetLabel();
						break;
					}
					case Notebook:
					{
						DisplayName = "Edit Notebook";
						break;
					}
					case not null:
					{
						DisplayName = "Edit Record";
						break;
					}
				}

				break;
			}
		}
	}

	/// <summary>
	/// Validates the user's changes before closing the view-model.
	/// </summary>
	/// <returns>A <see cref="Task" /> that completes when the operation finishes. The task's result is <c>true</c> when the caller can continue; otherwise the view-model should remain presented.</returns>
	protected override async Task<bool> ValidateYesResult()
	{
		try
		{
			// IsValidating is cleared in the finally block, so it is reset on every return path,
			// including an early false and an exception.
			IsValidating = true;
			if (!await base.ValidateYesResult())
			{
				return false;
			}

			// These flags are reset on every attempt, so a conflict found on an earlier attempt
			// cannot leak into this one.
			HasConflictWithName = false;
			HasConflictWithID = false;
			HasConflictWithBatesNumber = false;

			// With no record there is nothing to check against the repository, so the dialog may
			// close.
			if (Record == default)
			{
				return true;
			}

			IRepository repo = CaseContext.Repository;

			using IRepositoryReadContext readCtx =
				await repo.OpenRead(CancellationToken.None);

			// Hard failures, such as an ID conflict, an invalid ID or a missing name, stop the
			// save here without asking. The conflicts found below only produce a prompt.
			if (!await ValidateIdName(readCtx))
			{
				return false;
			}

			int batesConflictWithNameIdBatesCount = 0;
			int nameConflictWithNameIdCount = 0;

			// Names and IDs are compared as given, but the Bates number is trimmed before lookup.
			// An empty or whitespace Bates number skips the Bates conflict search entirely.
			string batesNumber = BatesNumber?.Trim() ?? string.Empty;
			bool validateBatesNumber = IsBatesNumberVisible &&
			                           !string.IsNullOrEmpty(batesNumber);

			bool validateName = IsNameVisible &&
			                    Name != default &&
			                    Record is IMediaRecord;

			if (validateBatesNumber)
			{
				// The Bates number is matched against three fields of other records: name, barcode
				// and, for L2 media only, Bates number. The record being edited is excluded
				// through IsEquivalent, so its own stored values never count as a conflict.
				var mediaFound =
					(await readCtx.Find(batesNumber))
					.Where(c => !c.IsEquivalent(Record))
					.ToReadOnly();

				var mediaNameMatched =
					mediaFound
						.Where(c => MediaNameComparer.Default.Equals(c.Name, batesNumber))
						.ToReadOnly();

				var mediaIdMatched =
					mediaFound
						.Where(c => BarcodeComparer.Default.Equals(c.Barcode, batesNumber))
						.ToReadOnly();

				var l2Matched =
					mediaFound
						.OfType<IL2Media>()
						.Where(c => BarcodeComparer.Default.Equals(c.BatesNumber, batesNumber))
						.ToReadOnly();

				HasConflictWithName = mediaNameMatched.Count > 0;
				HasConflictWithID = mediaIdMatched.Count > 0;
				HasConflictWithBatesNumber = l2Matched.Count > 0;

				// This count only decides the wording of the warning. For example, one name match
				// plus one barcode match plus zero Bates matches gives 2, which selects a
				// Bates-number message.
				batesConflictWithNameIdBatesCount = mediaNameMatched.Count + mediaIdMatched.Count + l2Matched.Count;
			}

			// This block runs after the Bates check and adds to HasConflictWithName and
			// HasConflictWithID. When both checks run, a conflict found by either check is kept
			// for those two flags. HasConflictWithBatesNumber keeps the Bates result.
			if (validateName)
			{
				var mediaFound =
					(await readCtx.Find(Name))
					.Where(c => !c.IsEquivalent(Record))
					.ToReadOnly();

				var mediaNameMatched =
					mediaFound
						.Where(c => MediaNameComparer.Default.Equals(c.Name, Name))
						.ToReadOnly();

				var mediaIdMatched =
					mediaFound
						.Where(c => BarcodeComparer.Default.Equals(c.Barcode, Name))
						.ToReadOnly();

				HasConflictWithName |= mediaNameMatched.Count > 0;
				HasConflictWithID |= mediaIdMatched.Count > 0;

				nameConflictWithNameIdCount = mediaNameMatched.Count + mediaIdMatched.Count;
			}

			// This is a warning, not a block. If the user answers Yes, the save goes ahead with
			// the duplicates in place. Any other answer keeps the dialog open.
			if (HasConflictWithName ||
			    HasConflictWithID ||
			    HasConflictWithBatesNumber)
			{
				string msg = "The ";

				// Both counts above zero means both the Bates number and the name matched
				// something. When only the Bates number matched, the Bates count drives the
				// wording.
				if (batesConflictWithNameIdBatesCount > 0 && nameConflictWithNameIdCount > 0)
				{
					msg += "name and Bates number conflict";
				}
				else if (batesConflictWithNameIdBatesCount > 0)
				{
					msg += $"Bates number '{BatesNumber}' conflicts";
				}
				else if (nameConflictWithNameIdCount > 0)
				{
					msg += $"name '{Name}' conflicts";
				}

				msg += " with existing media.";
				msg += Str.Nl2;
				msg +=
					"This may cause in unexpected results when retrieving media by ID, Name, or Bates number.";
				msg += Str.Nl2;
				msg += "Do you want to continue saving your changes?";

				var msgBox = ViewModelContext.NavigationService
					.CreateMessageDialog();

				msgBox.Configure(
					msg,
					"Conflict",
					"Yes, Save Changes",
					"No, Go Back"
				);

				msgBox.ButtonOrder =
					MessageBoxButtonOrder.YesNoCancel;

				msgBox.Icon =
					MessageBoxIcon.Warning;

				var result = await msgBox.ShowDialog();
				if (result != DialogResult.Yes)
				{
					return false;
				}
			}

			// A timeline scene needs both a date and a title to be shown on the timeline. If
			// either is missing the user is warned, but may still save.
			if (IsTimelineScene)
			{
				if (!TimelineDate.HasValue ||
				    string.IsNullOrWhiteSpace(TimelineTitle))
				{
					var msgBox = ViewModelContext.NavigationService
						.CreateMessageDialog();

					const string msg =
						"The title and/or date are empty. These must both be set in order for this to appear on the timeline view when it's presented." +
						"Do you want to continue saving your changes?";

					msgBox.Configure(
						msg,
						"Missing Timeline Info",
						"Yes, Save Changes",
						"No, Go Back"
					);

					msgBox.ButtonOrder =
						MessageBoxButtonOrder.YesNoCancel;

					msgBox.Icon =
						MessageBoxIcon.Warning;

					var result = await msgBox.ShowDialog();
					if (result != DialogResult.Yes)
					{
						return false;
					}
				}
			}

			return true;
		}
		finally
		{
			IsValidating = false;
		}
	}

	/// <summary>
	/// Invoked when <see cref="CaseDialogViewModel{TDialogResult}.Yes"/> is executed.
	/// </summary>
	protected override Task OnYesResult()
	{
		// Values are trimmed when saved. A whitespace-only entry becomes an empty string, and null
		// stays null.
		string id = Id?.Trim();
		string name = Name?.Trim();
		string batesNumber = BatesNumber?.Trim();

		// The case order matters. TimelineScene and Deposition are tested before the media
		// interfaces, and IL1Media is tested before IL2Media. A record that matches more than one
		// case is handled only by the first.
		switch (Record)
		{
			case TimelineScene scene:
			{
				TimelineSceneAttributes attrs =
					scene.GetAttributes();

				// If there is no parsed date, the scene gets an empty range and not a stale date.
				attrs.DateRange = TimelineDate.HasValue
					? new DateTimeRange(TimelineDate.Value)
					: DateTimeRange.Empty;

				// When no style or colour is selected, the existing attribute is kept, not
				// cleared. Title is saved as an empty string instead of null.
				attrs.Style = SelectedTimelineStyle?.Value ?? attrs.Style;
				attrs.Color = TimelineColor ?? attrs.Color;
				attrs.Title = TimelineTitle ?? string.Empty;
				attrs.Description = TimelineDescription;

				break;
			}
			case Deposition deposition:
			{
				deposition.Id = id;
				deposition.GetAttributes().IsNonDepoTranscript =
					IsNonDepositionTranscript;
				Transcript transcript = deposition.Transcript;

				// The transcript fields are written only when a transcript exists. The ID and the
				// non-depo flag are saved either way.
				if (transcript != null)
				{
					if (IsNonDepositionTranscript)
					{
						transcript.Deponent = TranscriptName;
					}
					else
					{
						// First and last name are joined back into the single Deponent string.
						// OnViewAppearing splits that string the same way when the dialog opens.
						transcript.Deponent = TranscriptToolkit.JoinName(
							DeponentFirstName,
							DeponentLastName,
							true
						);
					}

					transcript.Date = TranscriptDate;
				}

				break;
			}
			case IL1Media media:
			{
				media.Id = id;
				media.Name = name;

				break;
			}
			case IL2Media onceMedia:
			{
				onceMedia.BatesNumber = batesNumber;
				onceMedia.Name = name;

				break;
			}
			case not null:
			{
				Record.Name = name;

				break;
			}
		}

		return base.OnYesResult();
	}

	/// <summary>
	/// Validates the ID and/or name of the record being edited.
	/// </summary>
	/// <param name="repo">A read context for the repository.</param>
	/// <returns><c>True</c> when both the <see cref="Id"/> and <see cref="Name"/> are valid; otherwise, <c>false</c>.</returns>
	protected async Task<bool> ValidateIdName(IRepositoryReadContext repo)
	{
		bool hasConflict;

		if (IsIdVisible)
		{
			string id = Id?.Trim() ?? string.Empty;

			// This is true only for an ID on a record that is not a deposition. Deposition IDs
			// are checked separately through HasInvalidIdAndDeposition.
			HasInvalidId = Record is not Deposition &&
			               !BarcodeHelper.IsValidId(id);

			if (!string.IsNullOrWhiteSpace(id))
			{
				var range = new RecordRange(
					new RecordFilterList(
						new MediaTypeInFilter(MediaRecord.AllMediaTypes),
						new L1BarcodeFilter(id)
					)
				);

				// The comparison goes by primary key, so the record's own row does not count as a
				// conflict. When Record is null, every match counts.
				hasConflict =
					(await repo.Select<IL1Media>(range))
					.Any(m => m.PrimaryKey != Record?.PrimaryKey);

				// The caller-supplied DisallowedIds are checked only when the repository found no
				// clash. Either source marks the ID as in conflict.
				if (!hasConflict &&
				    DisallowedIds is { Count: > 0 })
				{
					hasConflict =
						DisallowedIds
							.Where(d => BarcodeComparer.Default.Equals(d, id))
							.Any();
				}

				// Only the trimmed ID is stored. A non-empty IdInConflict is what makes
				// HasIdConflict true, and that makes IsValid false.
				IdInConflict = hasConflict ? id : default;
			}
			else
			{
				IdInConflict = default;
			}
		}

		if (IsNameVisible)
		{
			string name = Name?.Trim() ?? string.Empty;

			// Name clashes are looked up only when they are disallowed and the record is media.
			// Otherwise NameInConflict keeps its earlier value.
			if (!IsNameConflictAllowed && Record is IMediaRecord)
			{
				if (!string.IsNullOrWhiteSpace(name))
				{
					var range = new RecordRange(
						new MediaNameInFilter(name)
					);

					hasConflict =
						(await repo.Select<IL1Media>(range))
						.Where(m => m.PrimaryKey != Record.PrimaryKey)
						.Any();

					if (!hasConflict &&
					    DisallowedNames is { Count: > 0 })
					{
						hasConflict =
							DisallowedNames
								.Where(d => d.Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
								.Any();
					}

					NameInConflict = hasConflict ? name : default;
				}
				else
				{
					NameInConflict = default;
				}
			}

			if (IsNameRequired)
			{
				// When IsNameRequired is false, HasInvalidName is left unchanged here. The
				// deposition branch below may overwrite it.
				HasInvalidName = string.IsNullOrWhiteSpace(name);
			}
		}

		// For depositions, the name check applies to the transcript fields instead of Name. A
		// non-deposition transcript needs TranscriptName. A deposition transcript needs at least
		// one of the deponent's first or last name.
		if (IsDeposition)
		{
			HasInvalidIdAndDeposition = string.IsNullOrWhiteSpace(Id);

			if ((IsNonDepositionTranscript &&
			     string.IsNullOrWhiteSpace(TranscriptName)) ||
			    (IsDepositionTranscript &&
			     string.IsNullOrWhiteSpace(DeponentFirstName) &&
			     string.IsNullOrWhiteSpace(DeponentLastName)))
			{
				HasInvalidName = true;
			}
			else
			{
				HasInvalidName = false;
			}
		}

		// IsValid combines every flag that was set above, so it includes results left over from
		// earlier calls for any section that was skipped this time.
		return IsValid;
	}

	/// <summary>
	/// Invoked when the view is about to appear.
	/// </summary>
	protected override void OnViewAppearing()
	{
		base.OnViewAppearing();

		// Visibility and the ID conflict are reset before every appearance, so a reused instance
		// does not keep the previous record's layout. The switch below then turns on only the
		// fields that apply to this record type.
		IsIdVisible = false;
		IsNameVisible = true;
		IsBatesNumberVisible = false;
		IdInConflict = default;

		switch (Record)
		{
			case TimelineScene scene:
			{
				IsNameVisible = false;
				ITimelineSceneInfo attrs = scene.GetTimelineInfo();

				// The date is loaded only from a valid range. Setting TimelineDate also fills
				// TimelineDateText when that text is blank, and it also sets the preview.
				if (attrs.DateRange.IsValid)
				{
					TimelineDate = attrs.DateRange.Begin;
				}

				// If no option matches the stored style, the first option is used, so the picker
				// never starts empty.
				Option<TimelineItemStyle> style =
					TimelineStyles
						.FirstOrDefault(s => s?.Value == attrs.Style) ??
					TimelineStyles.FirstOrDefault();

				SelectedTimelineStyle = style;
				TimelineColor = attrs.Color;
				TimelineTitle = attrs.Title;
				TimelineDescription = attrs.Description;

				break;
			}
			case Deposition deposition:
			{
				IsIdVisible = true;
				IsNameVisible = false;
				Id = deposition.Id?.Trim();

				if (deposition.Attributes?.IsNonDepoTranscript == true)
				{
					IsNonDepositionTranscript = true;
					TranscriptName = deposition.Transcript?.Deponent;
				}
				else
				{
					var parts = TranscriptToolkit.SplitToFirstLastName(
						deposition.Transcript?.Deponent,
						true
					);

					DeponentFirstName = parts[0];
					DeponentLastName = parts[1];
				}

				// Setting the text parses it back into TranscriptDate, which in turn refreshes the
				// preview.
				TranscriptDateText = deposition.Transcript?.Date.ToTranscriptDateTimeString();

				break;
			}
			case IL1Media media:
			{
				IsIdVisible = true;
				Id = media.Id?.Trim();
				Name = media.Name?.Trim();

				break;
			}
			case IL2Media once:
			{
				IsBatesNumberVisible = true;
				BatesNumber = once.BatesNumber?.Trim();
				Name = once.Name?.Trim();

				break;
			}
			case not null:
			{
				Name = Record.Name?.Trim();

				break;
			}
		}

		// Captions depend on the visibility flags set above, so this must run after the switch.
		UpdateCaptions();
	}
	#endregion
}
