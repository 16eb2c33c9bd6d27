/*
 * Drives a diagnostic stress run that performs random actions against the currently held case and
 * logs each one. StartMonkey takes a hold on the case and builds the list of enabled actions from
 * the view/edit toggles. It then runs RunTimer and GoBananas in parallel until either one calls
 * StopMonkey. Both loops poll IsMonkeyWorking, which is changed only under SyncLock together with
 * HeldContext. Each action reads random pages, treatments or designation scenes through the
 * repository and then shows, adds, edits or deletes them through the viewer, commands or
 * transcript toolkit. A null result from an action means there was nothing suitable to act on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Commands.Presentation;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Transcripts;
using OblaRo.ViewModels.Presentation;
using OblaRo.Threading;

namespace OblaRo.ViewModels.Diagnostics
{
	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IMonkeyViewModel))]
	public class MonkeyViewModel : DialogViewModelBase, IMonkeyViewModel
	{
		/// <summary>
		/// Seeded from the current millisecond, so only 1000 distinct seeds are possible; every
		/// random pick in this class draws from this one instance.
		/// </summary>
		private readonly Random _random;

		/// <summary>
		/// Rebuilt by StartMonkey on each run; GetRandomMonkeyDo picks every entry with equal
		/// chance, so the toggles decide the mix of actions.
		/// </summary>
		protected IndexedList<MonkeyDo> MonkeyDos { get; } = new();
		/// <summary>
		/// Newest entry first, because GoBananas inserts at index 0; the constructor enables view
		/// synchronization for it.
		/// </summary>
		public ObservableList<string> MonkeyDones { get; } = new();

		/// <summary>
		/// The case hold taken by StartMonkey; StopMonkey takes it out under the lock and disposes
		/// it.
		/// </summary>
		private ICaseContext? HeldContext { get; set; }

		private ITranscriptToolkit TranscriptToolkit { get; }

		#region Bindings

		private bool _stopAtFirstError;

		private string? _speedDescription;
		private bool _viewAnnotations;
		private bool _editAnnotations;
		private bool _viewDesignations;
		private bool _editDesignations;
		private float _secondsBetweenOperations;

		/// <summary>
		/// OnSpeedChanged takes the first entry whose key is at or below the delay, so it relies on
		/// these entries being enumerated from the largest key down, as written.
		/// </summary>
		private readonly Dictionary<float, string> SpeedDescriptions = new()
		{
			{ 3.99F, "Too slow" },
			{ 2.99F, "Nice 'n easy" },
			{ 1.99F, "At a normal monkey pace" },
			{ 0.99F, "Heckin fast" },
			{ 0.00F, "oh no" },
		};

		private bool _stopAtTimerElapsed;
		private float _timerMinutes;
		private float _designationRuntimeLimitSeconds;
		private bool _isDesignationRuntimeLimited;
		private bool _isMonkeyWorking;
		private TimeSpan _timerElapsed;
		private TimeSpan? _timerRemaining;
		private DateTime _startTime;
		private DateTime? _stopTime;

		public bool ViewDesignations
		{
			get => _viewDesignations;
			set => Notifier.SetProperty(ref _viewDesignations, value);
		}

		public bool EditDesignations
		{
			get => _editDesignations;
			set => Notifier.SetProperty(ref _editDesignations, value);
		}

		public bool IsDesignationRuntimeLimited
		{
			get => _isDesignationRuntimeLimited;
			set => Notifier.SetProperty(ref _isDesignationRuntimeLimited, value);
		}

		public float DesignationRuntimeLimitSeconds
		{
			get => _designationRuntimeLimitSeconds;
			set => Notifier.SetProperty(ref _designationRuntimeLimitSeconds, value);
		}
		public DateTime StartTime
		{
			get => _startTime;
			set => Notifier.SetProperty(ref _startTime, value);
		}
		public DateTime? StopTime
		{
			get => _stopTime;
			set => Notifier.SetProperty(ref _stopTime, value);
		}
		public TimeSpan TimerElapsed
		{
			get => _timerElapsed;
			set => Notifier.SetProperty(ref _timerElapsed, value);
		}
		public TimeSpan? TimerRemaining
		{
			get => _timerRemaining;
			set => Notifier.SetProperty(ref _timerRemaining, value);
		}

		public bool IsMonkeyWorking
		{
			get => _isMonkeyWorking;
			set => Notifier.SetProperty(ref _isMonkeyWorking, value);
		}

		public string? SpeedDescription
		{
			get => _speedDescription;
			set => Notifier.SetProperty(ref _speedDescription, value);
		}

		public bool ViewAnnotations
		{
			get => _viewAnnotations;
			set => Notifier.SetProperty(ref _viewAnnotations, value);
		}

		public bool EditAnnotations
		{
			get => _editAnnotations;
			set => Notifier.SetProperty(ref _editAnnotations, value);
		}

		public float SecondsBetweenOperations
		{
			get => _secondsBetweenOperations;
			set
			{
				// Returns early when the value is unchanged, so the description and the
				// SpeedFactor notification are raised only on a real change.
				if (!Notifier.SetProperty(ref _secondsBetweenOperations, value, out _))
					return;

				OnSpeedChanged();
				OnPropertyChanged(nameof(SpeedFactor));
				OnPropertyChanged(nameof(SecondsBetweenOperations));
			}
		}

		/// <summary>
		/// Mirrors the delay around the median so a higher factor means faster: with a median of 2,
		/// a factor of 1.5 gives a delay of 0.5 s, and the factor ranges from -2 to 2.
		/// </summary>
		public float SpeedFactor
		{
			get => MedianSecondsBetweenOperations - SecondsBetweenOperations;
			set => SecondsBetweenOperations = MedianSecondsBetweenOperations - value;
		}

		public float MaxSpeedFactor => MedianSecondsBetweenOperations - MinSecondsBetweenOperations;
		public float MinSpeedFactor => MedianSecondsBetweenOperations - MaxSecondsBetweenOperations;
		public float MaxSecondsBetweenOperations => 4f;
		public float MinSecondsBetweenOperations => 0f;
		/// <summary>
		/// (4 - 0) / 2 = 2.
		/// </summary>
		public float MedianSecondsBetweenOperations => (MaxSecondsBetweenOperations - MinSecondsBetweenOperations) / 2;

		public bool StopAtFirstError
		{
			get => _stopAtFirstError;
			set => Notifier.SetProperty(ref _stopAtFirstError, value);
		}
		public bool StopAtTimerElapsed
		{
			get => _stopAtTimerElapsed;
			set => Notifier.SetProperty(ref _stopAtTimerElapsed, value);
		}
		public float TimerMinutes
		{
			get => _timerMinutes;
			set => Notifier.SetProperty(ref _timerMinutes, value);
		}

		#endregion Bindings

		public MonkeyViewModel(ITranscriptToolkit transcriptToolkit, IViewModelContext viewModelContext)
			: base(viewModelContext)
		{
			IsAlwaysOnTop = false;
			DisplayName = "Monkey in the Hot Seat";

			// Set through the property so OnSpeedChanged runs: 2 falls through 3.99 and 2.99 and
			// matches 1.99, giving "At a normal monkey pace".
			SecondsBetweenOperations = 2f;

			StopAtFirstError = true;
			StopAtTimerElapsed = true;
			TimerMinutes = 30;

			ViewAnnotations = true;
			EditAnnotations = true;

			EditDesignations = true;
			DesignationRuntimeLimitSeconds = 5f;
			IsDesignationRuntimeLimited = true;

			ViewAnnotations = true;

			TranscriptToolkit = transcriptToolkit;
			_random = new Random(DateTime.Now.Millisecond);

			this.SetViewSynchronizationEnabled(MonkeyDones);
		}

		/// <summary>
		/// Returns without doing anything if the case cannot be held. After both loops finish it
		/// calls StopMonkey, which does nothing if a loop has already stopped the run.
		/// </summary>
		public async Task StartMonkey()
		{
			if (!this.ViewModelContext!.Case.TryHold(out var held))
				return;

			using (TimedLocker.Lock(SyncLock))
			{
				if (IsMonkeyWorking)
				{
					// A second start while a run is active releases its own new hold, so only the
					// first run's hold stays in HeldContext.
					held?.Dispose();
					return;
				}

				IsMonkeyWorking = true;
				HeldContext = held;
			}

			TimerElapsed = TimeSpan.Zero;
			// With no time limit both TimerRemaining and StopTime stay null, and RunTimer's lifted
			// comparison now >= null is false, so only the action loop or the user ends the run.
			TimerRemaining = StopAtTimerElapsed ? TimeSpan.FromMinutes(TimerMinutes) : null;

			StartTime = DateTime.Now;
			// For example, a 30-minute limit starting at 10:00 gives a StopTime of 10:30.
			StopTime = StopAtTimerElapsed ? StartTime + TimerRemaining!.Value : null;

			MonkeyDones.Clear();

			MonkeyDos.Clear();

			// Each toggle appends its own group of actions, and a group can appear in the list
			// only once per run.
			if (ViewAnnotations)
			{
				MonkeyDos.Add(MonkeyDo.ViewPages);
				MonkeyDos.Add(MonkeyDo.ViewAnnotations);
			}

			if (EditAnnotations)
			{
				MonkeyDos.Add(MonkeyDo.AddAnnotations);
				MonkeyDos.Add(MonkeyDo.EditAnnotations);
				MonkeyDos.Add(MonkeyDo.DeleteAnnotations);
			}

			if (ViewDesignations)
			{
				MonkeyDos.Add(MonkeyDo.ViewDesignations);
			}

			if (EditDesignations)
			{
				MonkeyDos.Add(MonkeyDo.AddDesignations);
				MonkeyDos.Add(MonkeyDo.EditDesignations);
				MonkeyDos.Add(MonkeyDo.DeleteDesignations);
			}

			// Task.Run moves both loops off the calling context; they share no state except the
			// properties, IsMonkeyWorking and MonkeyDones.
			var tasks = new[]
			{
				Task.Run(RunTimer),
				Task.Run(GoBananas)
			};

			await Task.WhenAll(tasks);

			await StopMonkey();
		}

		/// <summary>
		/// Can be called more than once: the timer, the error path and StartMonkey may all call it,
		/// and only the call that still sees IsMonkeyWorking set disposes the hold. The disposal
		/// happens outside the lock.
		/// </summary>
		public Task StopMonkey()
		{
			return TaskHelper.InvokeAndReturnAsTask(() =>
			{
				ICaseContext? held;

				using (TimedLocker.Lock(SyncLock))
				{
					if (!IsMonkeyWorking)
						return;

					held = HeldContext;
					HeldContext = null;
					IsMonkeyWorking = false;
				}

				Guard.IsNotNull(held);
				held.Dispose();
			});
		}

		/// <summary>
		/// The prompt appears only while a run is active; closing goes ahead only when the user
		/// answers Yes.
		/// </summary>
		protected override async Task<bool> CanClose(object? parameter)
		{
			if (!IsMonkeyWorking)
				return true;

			const string message = "Are you sure you want to stop Monkey and close?";
			var messageBox = NavigationService.CreateMessageDialog();
			messageBox.Configure(message, "Close Monkey", "Stop Monkey and Close", "Cancel");
			messageBox.Icon = MessageBoxIcon.Question;

			return await messageBox.ShowDialog() == DialogResult.Yes;
		}

		/// <summary>
		/// Refreshes the elapsed and remaining time every 50 ms. On the final tick TimerRemaining
		/// can reach zero or slightly below before the stop.
		/// </summary>
		private async Task RunTimer()
		{
			while (IsMonkeyWorking)
			{
				var now = DateTime.Now;
				var elapsed = now - StartTime;
				TimerElapsed = elapsed;

				if (StopAtTimerElapsed && StopTime != null)
					TimerRemaining = StopTime.Value - now;

				if (now >= StopTime)
				{
					await StopMonkey();
					break;
				}

				await Task.Delay(50);
			}
		}

		/// <summary>
		/// Takes a second, separate hold for the lifetime of the loop, which the using block
		/// releases. Each cycle waits 100 ms, times one action, then waits the configured delay, so
		/// at the default 2 s a cycle lasts at least 2.1 s plus the action's own time.
		/// </summary>
		private async Task GoBananas()
		{
			var sw = new Stopwatch();

			if (!this.ViewModelContext!.Case.TryHold(out ICaseContext? caseContext))
				return;

			using (caseContext)
			{
				while (IsMonkeyWorking)
				{
					try
					{
						await Task.Delay(100);

						sw.Restart();

						var monkeyDo = await MonkeyDoRandom(caseContext);

						// Null means the action found nothing to work on; no line is logged for
						// it.
						if (monkeyDo != null)
							MonkeyDones.Insert(0, $"{monkeyDo} (+{sw.ElapsedMilliseconds:N0} ms)");
					}
					catch (Exception ex)
					{
						// The run stops only when StopAtFirstError is set; otherwise the error is
						// logged and the loop carries on.
						if (StopAtFirstError)
							await StopMonkey();

						Log.Handle(ex, LogAspect.App_Events);
					}

					// The cast truncates the delay, so 0.5 s becomes 500 ms.
					await Task.Delay((int)(SecondsBetweenOperations * 1000));
				}
			}
		}

		/// <summary>
		/// With a delay of 2.5, the 3.99 and 2.99 entries don't match and 1.99 does; a delay of 0
		/// maps to "oh no". A negative value matches no entry and leaves the description empty.
		/// </summary>
		private void OnSpeedChanged()
		{
			var value = SecondsBetweenOperations;

			SpeedDescription = string.Empty;

			foreach (var pair in SpeedDescriptions)
			{
				if (pair.Key <= value)
				{
					SpeedDescription = pair.Value;
					break;
				}
			}
		}

		/// <summary>
		/// Any action without a case here resolves to a null result, so no line is logged for it.
		/// </summary>
		private Task<string?> MonkeyDoRandom(ICaseContext caseContext)
		{
			return GetRandomMonkeyDo() switch
			{
				MonkeyDo.ViewPages => MonkeyDoViewPage(caseContext),
				MonkeyDo.ViewAnnotations => MonkeyDoViewAnnotation(caseContext),
				MonkeyDo.ViewDesignations => MonkeyDoViewDesignations(caseContext),
				MonkeyDo.AddAnnotations => MonkeyDoAddAnnotation(caseContext),
				MonkeyDo.AddDesignations => MonkeyDoAddDesignation(caseContext),
				MonkeyDo.EditDesignations => MonkeyDoEditDesignations(caseContext),
				MonkeyDo.DeleteAnnotations => MonkeyDoDeleteAnnotation(caseContext),
				MonkeyDo.DeleteDesignations => MonkeyDoDeleteDesignation(caseContext),
				_ => Task.FromResult<string?>(null)
			};
		}

		/// <summary>
		/// The page is chosen inside a read context, then shown in the viewer and selected in the
		/// media bar.
		/// </summary>
		private async Task<string?> MonkeyDoViewPage(ICaseContext caseContext)
		{
			var page = await caseContext.Repository.Read(GetRandomPage);
			if (page == null)
				return null;

			await NavigationService!.Presentation.Viewer!.Content.ShowMedia(page);
			SetMediaBarSelection(page);
			return $"View page: {page.GetLabel()}";
		}

		private async Task<string?> MonkeyDoViewAnnotation(ICaseContext caseContext)
		{
			var annotation = await caseContext.Repository.Read(GetRandomTreatment);
			if (annotation == null)
				return null;

			await NavigationService!.Presentation.Viewer!.Content.ShowMedia(annotation);
			SetMediaBarSelection(annotation);
			return $"View annotation: {annotation.GetLabel()}";
		}

		/// <summary>
		/// Deletes the record and its files, with no confirmation prompt and no notifications.
		/// </summary>
		private async Task<string?> MonkeyDoDeleteAnnotation(ICaseContext caseContext)
		{
			var annotation = await caseContext.Repository.Read(GetRandomTreatment);
			if (annotation == null)
				return null;

			var parameter = new DeleteRecordsCommandParameter
			{
				DeleteFiles = true,
				SuppressConfirmationPrompt = true,
				SuppressNotifications = true,
				Records = annotation.AsReadOnlyArrayOf()
			};
			await Commands!.DeleteRecords.Execute(parameter);
			return $"Delete annotation: {annotation.GetLabel()}";
		}

		/// <summary>
		/// Shows a random page, places a highlight with a random fill on the viewer's first media
		/// drawing, and saves it as a treatment through the SaveTreatment command. It then reloads
		/// the page's children to find the new treatment and waits for that treatment's file to
		/// exist.
		/// </summary>
		private async Task<string?> MonkeyDoAddAnnotation(ICaseContext caseContext)
		{
			var page = await caseContext.Repository.Read(GetRandomPage);
			if (page == null)
				return null;

			await NavigationService!.Presentation.Viewer!.Content.ShowMedia(page);

			await Task.Delay(100); // Allow UI to update.

			var drawing = NavigationService.Presentation.Viewer.Content.DescendantMediaDrawings.FirstOrDefault();
			if (drawing == null)
				return null;

			var bounds = drawing.Bounds;
			// Draws two random points inside the drawing's bounds and orders them. For example,
			// with Left 0 and Width 100, x1 = 70 and x2 = 20 give left 20, right 70 and width 50.
			var x1 = bounds.Left + (float)_random.NextDouble() * bounds.Width;
			var x2 = bounds.Left + (float)_random.NextDouble() * bounds.Width;
			var y1 = bounds.Top + (float)_random.NextDouble() * bounds.Height;
			var y2 = bounds.Top + (float)_random.NextDouble() * bounds.Height;

			var left = Math.Min(x1, x2);
			var right = Math.Max(x1, x2);
			var top = Math.Min(y1, y2);
			var bottom = Math.Max(y1, y2);

			bounds = new Extent(left, top, right - left, bottom - top);

			var annotation = new HighlightAnnotation(bounds);
			AppSettings.Presentation.ToolSettings.HighlightSettings.CopyTo(annotation, false);
			annotation.Style.Fill = new SolidColorBrush(Color.Random());
			drawing.Children.Add(annotation);

			// If the save leaves the page's ChildCount unchanged, the count is raised by one
			// before the children are reloaded.
			var oldChildCount = page.ChildCount;

			await Commands!.Presentation.SaveTreatment.Execute(NavigationService.Presentation.Viewer);

			if (oldChildCount == page.ChildCount)
				page.ChildCount++;

			await caseContext.Repository.Read(r => r.LoadChildren(page.AsReadOnlyArrayOf()));

			// The last loaded child is taken to be the new treatment.
			var treatment = page.Children.LastOrDefault();
			if (treatment == null)
				return null;

			var treatmentPath = treatment.GetAbsoluteFilePath();
			// Waits up to about 1.5 s in total for the file: 500 ms first, then 1000 ms more once,
			// and after that the action gives up with null.
			await Task.Delay(500);

			if (!OblaRoContext.FileManager.IsFile(treatmentPath))
				await Task.Delay(1000);

			if (!OblaRoContext.FileManager.IsFile(treatmentPath))
				return null;

			await NavigationService.Presentation.Viewer.Content.ShowMedia(treatment);
			SetMediaBarSelection(treatment);
			return $"Add annotation: {treatment.GetLabel()}";
		}

		/// <summary>
		/// Publishes a random scene, lets it play for DesignationRuntimeLimitSeconds, then stops
		/// presenting through the command and then through the navigation service, with short
		/// pauses after each.
		/// </summary>
		private async Task<string?> MonkeyDoViewDesignations(ICaseContext caseContext)
		{
			var scene = await caseContext.Repository.Read(GetRandomDesignationScene);
			if (scene == null)
				return null;

			var parameter = new PublishCommandParameter
			{
				Records = scene.AsReadOnlyArrayOf()
			};
			await Commands!.Presentation.Publish.Execute(parameter);

			await Task.Delay(TimeSpan.FromSeconds(DesignationRuntimeLimitSeconds));

			await Commands.Presentation.StopPresenting.Execute();
			await Task.Delay(100);

			await NavigationService!.Presentation.StopPresenting();
			await Task.Delay(100);

			return $"View designation: {scene.GetLabel()}";
		}

		private async Task<string?> MonkeyDoDeleteDesignation(ICaseContext caseContext)
		{
			var scene = await caseContext.Repository.Read(GetRandomDesignationScene);
			var script = scene?.Parent;

			// Skips a scene that is its script's only child, so this action never empties a
			// script.
			if (scene == null || script == null || script.ChildCount <= 1)
				return null;

			var parameter = new DeleteRecordsCommandParameter
			{
				DeleteFiles = true,
				SuppressConfirmationPrompt = true,
				SuppressNotifications = true,
				Records = scene.AsReadOnlyArrayOf()
			};
			await Commands!.DeleteRecords.Execute(parameter);
			return $"Delete designation: {scene.GetLabel()}";
		}

		/// <summary>
		/// Works inside one read-write context: it picks an existing script or creates a new one,
		/// picks a deposition with a synced transcript, inserts a scene built from random
		/// transcript lines, and commits. The media bar selection happens after the context is
		/// disposed.
		/// </summary>
		private async Task<string?> MonkeyDoAddDesignation(ICaseContext caseContext)
		{
			ISceneRecord? scene;

			using (var repo = await caseContext.Repository.OpenReadWrite())
			{
				var script = await GetRandomL1<DesignationScript>(true, repo);
				var depo = await GetRandomL1<Deposition>(false, repo);

				if (script == null || depo == null || !MediaRecord.IsTranscriptSynced(depo))
					return null;

				if (!depo.TryGetTranscriptLines(out var lines))
					return null;

				// lineOffset, from 0 to 29, is the length of the designation, and five lines are
				// kept clear at each end. For example, with 100 lines and an offset of 20, 70
				// start lines are usable, the start falls between 5 and 74, and 20 lines are
				// taken.
				var lineOffset = _random.Next(30);
				var lineHead = 5;
				var lineTail = 5;
				var excludedCount = lineHead + lineTail + lineOffset;
				var useableCount = lines.Count - excludedCount;
				if (useableCount <= 0)
					return null;

				var lineBegin = lineHead + _random.Next(useableCount);
				IReadOnlyArray<TranscriptLine> designationLines = lines.Skip(lineBegin).Take(lineOffset).ToReadOnly();

				// A phantom script is saved before any scenes are inserted into it.
				if (script.IsPhantom)
					await repo.Save(script);

				var highlighters = TranscriptToolkit.Highlighters;
				var highlightIndex = _random.Next(highlighters.Count);
				var highlighter = highlighters[highlightIndex];
				// Using the current child count as the index places the new scene after the
				// existing ones.
				var sceneIndex = script.ChildCount;

				var inserted = await TranscriptToolkit.InsertDesignationScenes(sceneIndex, script, depo, highlighter, designationLines, repo);
				scene = inserted.FirstOrDefault();

				await repo.CommitChanges();
			}

			if (scene == null)
				return null;

			SetMediaBarSelection(scene);
			return $"Add designation: {scene.GetLabel()}";
		}

		/// <summary>
		/// Widens a random scene's designation by 0.2 s at each end, but only where there is room:
		/// the begin moves only if it is past 2 s, and the end moves only if it is more than 2 s
		/// short of Begin plus Duration. Both the designation and its limit are saved, then the
		/// changes are committed.
		/// </summary>
		private async Task<string?> MonkeyDoEditDesignations(ICaseContext caseContext)
		{
			DesignationScene? scene;

			using (var repo = await caseContext.Repository.OpenReadWrite())
			{
				scene = await GetRandomDesignationScene(repo);
				if (scene == null)
					return null;

				var designation = scene.Attachment as Designation;
				var segment = designation?.Parent;
				var limit = designation?.Limit;

				if (limit == null || segment == null)
					return null;

				var timeRange = designation!.TimeRange;

				if (timeRange.Begin > TimeSpan.FromSeconds(2))
					limit.SetBeginTime(timeRange.Begin.Subtract(TimeSpan.FromSeconds(0.2)), !limit.IsStartTuned);

				if (timeRange.End < (timeRange.Begin + designation.Duration.Subtract(TimeSpan.FromSeconds(2))))
					limit.SetEndTime(timeRange.End.Add(TimeSpan.FromSeconds(0.2)), !limit.IsStopTuned);

				// The name and the max line time are recalculated from the new range before
				// saving.
				designation.SetDefaultName();
				designation.SetMaxLineTime();

				await repo.Save(designation);
				await repo.Save(limit);

				await repo.CommitChanges();
			}

			SetMediaBarSelection(scene);
			return $"Edit designation: {scene.GetLabel()}";
		}

		/// <summary>
		/// Only the listed record types are sent. The message is sent without awaiting, and a
		/// faulted send is logged as a background operation.
		/// </summary>
		private void SetMediaBarSelection(ICaseRecord record)
		{
			if (record is not (Document or Page or Treatment or DesignationScene or Designation or Link))
				return;

			var message = new ShowInMediaBarMessage(record, null, true, true, false, false);
			this.ViewModelContext!.AppMessenger.SendAsync(message).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
		}

		/// <summary>
		/// When createAtRandom is set, one extra slot is added past the existing records, and
		/// picking it creates a new record. For example, 3 scripts give Next(4), and 3 means
		/// create. With no existing records it returns null even when creation is allowed.
		/// </summary>
		private async Task<TL1?> GetRandomL1<TL1>(bool createAtRandom, IRepositoryReadWriteContext repo) where TL1 : class, IL1Media
		{
			var type = MediaRecord.GetMediaType(typeof(TL1));
			if (type == MediaType.None)
				return null;

			var typeFilter = new MediaTypeInFilter(type);
			var l1s = await repo.Select<IL1Media>(new RecordRange(typeFilter, null));
			if (l1s.Count == 0)
				return null;

			var count = l1s.Count;
			if (createAtRandom)
				count++;

			var index = _random.Next(count);
			if (index == l1s.Count)
			{
				var l1 = repo.CreateRecord<TL1>();
				l1.Id = await BarcodeHelper.GetFirstAvailableId("MONKEY1", repo);
				l1.Name = "Made by Monkey!";
				await repo.Insert(l1);
				return l1;
			}

			return l1s[index] as TL1;
		}

		/// <summary>
		/// Picks a page from a document that has at least one child.
		/// </summary>
		private Task<Page?> GetRandomPage(IRepositoryReadContext repo) => GetRandomL2<Page, Document>(repo);

		private Task<DesignationScene?> GetRandomDesignationScene(IRepositoryReadContext repo) => GetRandomL2<DesignationScene, DesignationScript>(repo);

		/// <summary>
		/// Makes up to 101 random tries for a treatment that has a parent and whose file exists,
		/// and returns null if none is found. Repeated picks are possible.
		/// </summary>
		private async Task<Treatment?> GetRandomTreatment(IRepositoryReadContext repo)
		{
			var typeFilter = new MediaTypeInFilter(MediaType.Treatment);
			var treatments = await repo.Select<Treatment>(new RecordRange(typeFilter, null));
			if (treatments.Count == 0)
				return null;

			Treatment? treatment;
			var index = 0;
			var repeatLimit = 100;
			do
			{
				index = _random.Next(treatments.Count);
				treatment = treatments[index];

				if (treatment.Parent == null)
				{
					treatment = null;
				}
				else
				{
					var treatmentPath = treatment.GetAbsoluteFilePath();
					if (!OblaRoContext.FileManager.IsFile(treatmentPath))
					{
						treatment = null;
					}
				}

				if (treatment != null) break;
			} while (repeatLimit-- > 0);

			return treatment;
		}

		/// <summary>
		/// Selects parents of the TParent media type with more than zero children, picks one, loads
		/// its children, and picks one of them. Returns null if no parent matches or if the loaded
		/// children are empty.
		/// </summary>
		private async Task<TL2?> GetRandomL2<TL2, TParent>(IRepositoryReadContext repo) where TL2 : class, IL2Media where TParent : class, IL1Media, IParent<TL2>
		{
			var typeFilter = new MediaTypeInFilter(MediaRecord.GetMediaType(typeof(TParent)));
			var childFilter = new ChildCountFilter(0, ComparisonOperator.GreaterThan);
			var filter = new RecordFilterList(RecordFilterCombineMethod.And, typeFilter, childFilter);
			var l1s = await repo.Select<IL1Media>(new RecordRange(filter, null));
			if (l1s.Count == 0)
				return null;

			var index = _random.Next(l1s.Count);

			var l1 = l1s[index] as TParent;
			// The filter selects by TParent's media type, and the guard asserts that the cast
			// succeeded.
			Guard.IsNotNull(l1);

			await l1.LoadChildren(repo);

			var l2s = ((IParent<TL2>)l1).Children;
			if (l2s.Count == 0)
				return null;

			index = _random.Next(l2s.Count);
			return l2s[index];
		}

		/// <summary>
		/// Each enabled action has an equal chance of being picked.
		/// </summary>
		private MonkeyDo GetRandomMonkeyDo()
		{
			var monkeyDos = MonkeyDos.ReadOnly;
			var index = _random.Next(monkeyDos.Count);
			return monkeyDos[index];
		}
	}
}
