/*
 * Tests view models one at a time, most built directly over a ViewModelContext that Context()
 * assembles from mocks. The first test instead resolves its dialog from an Autofac container and
 * shows it through a real MvvmCross navigation service backed by ViewDispatcher. The app mock
 * carries a real messenger, so messages sent in a test reach the view models that subscribed to
 * them. A message dialog made through Context's navigation answers Yes. Show() stands in for a
 * view, and the tests then set properties or call TryClose and check the settings, records or
 * mocks left behind.
 */
using Autofac;
using Moq;
using MvvmCross.Navigation;
using MvvmCross.Presenters.Hints;
using MvvmCross.ViewModels;
using MvvmCross.Views;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.IO;
using OblaRo.IO.Import;
using OblaRo.Licensing;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.Preferences;
using Xunit;

namespace OblaRo.Tests.ViewModels;

/// <summary>
/// View models as the program uses them: made by the container, shown and closed through
/// navigation, with the platform part's services as mocks.
/// </summary>
public class ViewModelTests
{
    /// <summary>
    /// Shows a view model as a view would: attached, then appearing and appeared; a close hint
    /// tells it its view closed.
    /// </summary>
    private sealed class ViewDispatcher : IMvxViewDispatcher
    {
        /// <summary>
        /// Only navigation by instance reaches here, as the cast to MvxViewModelInstanceRequest
        /// requires; the instance is then driven through the three view calls in order.
        /// </summary>
        public Task<bool> ShowViewModel(MvxViewModelRequest request)
        {
            var vm = (IViewModel)((MvxViewModelInstanceRequest)request).ViewModelInstance;
            vm.ViewAttached(new object());
            vm.ViewAppearing();
            vm.ViewAppeared();
            return Task.FromResult(true);
        }

        /// <summary>
        /// Every hint is cast to a close hint; ViewClosed tells the view model its view is gone.
        /// </summary>
        public Task<bool> ChangePresentation(MvxPresentationHint hint)
        {
            ((ICloseableViewModel)((MvxClosePresentationHint)hint).ViewModelToClose).ViewClosed();
            return Task.FromResult(true);
        }
    }

    private static void Show(IViewModel vm)
    {
        vm.ViewAttached(new object());
        vm.ViewAppearing();
        vm.ViewAppeared();
    }

    /// <summary>
    /// The program's view model context over mocks of the app and its navigation.
    /// </summary>
    private static (ViewModelContext Context, Mock<IOblaRoContext> App, Mock<INavigationService> Navigation) Context()
    {
        // DefaultValue.Mock lets chained setups such as a.AppSettings.Presentation and
        // a.FileManager.IsFolder reach mocks instead of null.
        var app = new Mock<IOblaRoContext> { DefaultValue = DefaultValue.Mock };
        // A real messenger, so SendAsync reaches subscribers; the Lazy defers reading app.Object
        // until the messenger needs it.
        app.Setup(a => a.AppMessenger).Returns(new CommunityToolkitMessenger(new Lazy<IOblaRoContext>(() => app.Object)));
        var navigation = new Mock<INavigationService> { DefaultValue = DefaultValue.Mock };
        // Close answers true, so a dialog's TryClose can succeed without a real navigation
        // service.
        navigation.Setup(n => n.Close(It.IsAny<IDialogViewModel<DialogResult>>(), It.IsAny<DialogResult>())).ReturnsAsync(true);
        app.Setup(a => a.AppSettings.Presentation).Returns(new PresentationSettings());
        // The drag-drop and undo services come from factories that make a new mock on each call.
        var context = new ViewModelContext(() => new Mock<IDragDropListener>().Object, () => new Mock<IUndoService>().Object,
            new Mock<IViewBoundCollectionFactory>().Object, new Mock<IClipboardService>().Object, navigation.Object,
            new Mock<IViewModelThreadDispatcher>().Object, new Mock<ICommandManager> { DefaultValue = DefaultValue.Mock }.Object, app.Object);
        // Warnings a view model raises through CreateMessageDialog get this box, which answers Yes
        // and shares the same context and navigation.
        var messageBox = new Mock<IMessageBoxViewModel> { DefaultValue = DefaultValue.Mock };
        messageBox.Setup(m => m.ViewModelContext).Returns(context);
        messageBox.Setup(m => m.NavigationService).Returns(navigation.Object);
        messageBox.Setup(m => m.ShowDialog()).ReturnsAsync(DialogResult.Yes);
        navigation.Setup(n => n.CreateMessageDialog(It.IsAny<IMessageBoxConfig>())).Returns(messageBox.Object);
        return (context, app, navigation);
    }

    [Fact]
    public async Task Navigation_prepares_and_initialises_a_dialog_the_container_made_and_returns_its_result()
    {
        // ViewDispatcher stands in for the views, so showing and closing go through MvvmCross
        // itself.
        var mvx = new MvxNavigationService(new ViewDispatcher());
        var navigation = new Mock<INavigationService> { DefaultValue = DefaultValue.Mock };
        // Closing is forwarded to MvvmCross, which completes the task Navigate returned with the
        // given result.
        navigation.Setup(n => n.Close(It.IsAny<IDialogViewModel<DialogResult>>(), It.IsAny<DialogResult>()))
            .Returns((IDialogViewModel<DialogResult> d, DialogResult r) => mvx.Close(d, r));
        var app = new Mock<IOblaRoContext> { DefaultValue = DefaultValue.Mock };
        var builder = new ContainerBuilder();
        // Registers the program's own assembly, the one holding ServiceRegistration, so the dialog
        // is built as the program builds it.
        builder.Register(ReadOnlyArray.AsReadOnlyArray(new[] { typeof(OblaRo.ServiceRegistration).Assembly }));
        builder.RegisterInstance(app.Object).As<IOblaRoContext>();
        builder.RegisterInstance(navigation.Object).As<INavigationService>();
        builder.RegisterInstance(new Mock<ICommandManager> { DefaultValue = DefaultValue.Mock }.Object).As<ICommandManager>();
        // A registration source, which Autofac consults for services no other registration
        // provides.
        builder.RegisterSource(new PlatformMocks(skipCommands: false, DefaultValue.Mock));
        using var container = builder.Build();

        var prompt = container.Resolve<ITextPromptDialogViewModel>();
        // Not awaited here: the task ends only once the dialog closes, so it is held until after
        // TryClose.
        var shown = mvx.Navigate<DialogResult>(prompt);
        prompt.Value = "Trial day 1";

        Assert.True(await prompt.TryClose(DialogResult.Yes));
        Assert.Equal(DialogResult.Yes, await shown);
        // A completed, unfaulted InitializeTask shows that navigation ran the dialog's
        // initialisation.
        Assert.True(prompt.InitializeTask.Task.IsCompleted && !prompt.InitializeTask.Task.IsFaulted);
        Assert.Equal("Trial day 1", prompt.Value);
    }

    /// <summary>
    /// Each refused row lacks one thing: a name, a location, a location that exists, or a case
    /// folder not yet there; only the last row has all.
    /// </summary>
    [Theory]
    [InlineData("", "/cases", false, false)]
    [InlineData("Smith v Jones", null, false, false)]
    [InlineData("Smith v Jones", "/missing", false, false)]
    [InlineData("Smith v Jones", "/cases", true, false)]
    [InlineData("Smith v Jones", "/cases", false, true)]
    public async Task New_case_dialog_closes_on_OK_only_with_a_name_and_a_new_folder(string name, string? location, bool caseFolderExists, bool closes)
    {
        var (context, app, navigation) = Context();
        // Only /cases is a folder; any other path, /missing included, falls to Moq's default of
        // false, and the case folder under /cases exists as the row says.
        app.Setup(a => a.FileManager.IsFolder("/cases")).Returns(true);
        app.Setup(a => a.FileManager.IsFolder(Path.Combine("/cases", "Smith v Jones"))).Returns(caseFolderExists);
        var dialog = new NewCaseViewModel(context);
        Show(dialog);
        dialog.CaseName = name;
        // The null-forgiving operator passes the null row on unchanged.
        dialog.Path = location!;

        Assert.Equal(closes, await dialog.TryClose(DialogResult.Yes));
        // A refused OK warns and leaves the dialog open for another answer; Cancel always closes.
        navigation.Verify(n => n.CreateMessageDialog(It.IsAny<IMessageBoxConfig>()), closes ? Times.Never() : Times.Once());
        if (!closes)
        {
            Assert.True(await dialog.TryClose(DialogResult.Cancel));
            Assert.Equal(DialogResult.Cancel, dialog.Result);
        }
        else
        {
            Assert.Equal(DialogResult.Yes, dialog.Result);
        }
    }

    [Fact]
    public async Task Import_dialog_saves_the_custom_delimiter_choice_for_the_import_and_the_next_dialog()
    {
        var (context, app, _) = Context();
        var settings = new ImportSettings();
        app.Setup(a => a.AppSettings.Import).Returns(settings);
        var dialog = new ImportViewModel(new Lazy<IFileManager>(Mock.Of<IFileManager>), context) { Format = ImportFormat.MediaNames };
        Show(dialog);
        // The option with no value is the custom one, whose text comes from CustomDelimiter.
        dialog.SelectedDelimiter = settings.DelimiterOptions.Single(o => o!.Value == null);
        dialog.CustomDelimiter = ";";

        // OK writes the choice into the shared ImportSettings, which both the import and the next
        // dialog read.
        Assert.True(await dialog.TryClose(DialogResult.Yes));

        var import = new Mock<IImportContext> { DefaultValue = DefaultValue.Mock };
        import.Setup(c => c.Settings).Returns(settings);
        // An import reading those settings splits on the custom text alone.
        Assert.Equal([";"], new TranscriptsSubRipImport("names.txt", import.Object).Delimiter);
        var next = new ImportViewModel(new Lazy<IFileManager>(Mock.Of<IFileManager>), context) { Format = ImportFormat.MediaNames };
        Show(next);
        // A new dialog over the same settings opens on the custom choice with its text filled in.
        Assert.True(next.IsCustomDelimiterVisible);
        Assert.Equal(";", next.CustomDelimiter);
    }

    /// <summary>
    /// The transcript text dialog holding the given texts as lines of the page from its first line on,
    /// the first of them at the given index in the transcript.
    /// </summary>
    private static EditTranscriptTextViewModel TranscriptTextDialog(int page, int firstLineIndex, params string[] texts)
    {
        var (context, _, _) = Context();
        var dialog = new EditTranscriptTextViewModel(Mock.Of<ICaseContext>(), Mock.Of<ITranscriptToolkit>(), context, () => null!);
        var deposition = new Deposition(new Mock<OblaRo.Data.IDataContext> { DefaultValue = DefaultValue.Mock }.Object);
        // Text i becomes line i+1 of the page, at transcript index firstLineIndex+i; for page 1,
        // index 0 and two texts that gives 1:01 at 0 and 1:02 at 1.
        dialog.Lines.SetItems(texts.Select((text, i) => (ITranscriptLineViewModel)new TranscriptLineViewModel(deposition, context)
            { Item = new TranscriptLine { PageLine = new PageLine(page, i + 1), Text = text }, LineIndex = firstLineIndex + i }).ToReadOnly());
        return dialog;
    }

    [Fact]
    public void Find_previous_in_an_excerpt_of_a_transcript_wraps_to_the_match_above()
    {
        // Lines 4:01-4:03, the 101st to 103rd of the transcript; only the second holds the word.
        var dialog = TranscriptTextDialog(4, 100, "Good morning.", "I object.", "Go on.");
        dialog.SearchText = "object";

        // Run on a worker with a ten-second limit, so a search that never returns fails the test
        // instead of hanging it.
        Assert.True(Task.Run(dialog.FindPrevious).Wait(TimeSpan.FromSeconds(10)));
        // The only match, on the second line, is reached by wrapping and becomes the top line.
        Assert.Same(dialog.Lines[1], dialog.TranscriptTopLine);
    }

    [Fact]
    public void Find_previous_in_the_transcript_text_onto_an_earlier_line_selects_its_last_match()
    {
        // The first line holds two matches, The and the, so the search ignores case; the second
        // line holds one.
        var dialog = TranscriptTextDialog(1, 0, "The car and the truck.", "And the bus.");
        dialog.SearchText = "the";
        dialog.FindAll();
        dialog.FindNext();

        // Going back from the match on the later line must land on the last match of the line
        // before, not its first.
        dialog.FindPrevious();

        Assert.Same(dialog.Lines[0].MatchInfo.Matches[1], dialog.ActiveMatch);
    }

    [Theory]
    [InlineData("The cat saw a cat.", "cat", "tiger", "The tiger saw a tiger.")]
    [InlineData("I saw a big|dog and a big dog.", "big dog", "small kitten", "I saw a small|kitten and a small kitten.")]
    public void Replace_all_with_a_longer_text_replaces_each_match_of_a_line_in_its_place(string text, string find, string replacement, string replaced)
    {
        // Lines are split at '|'; in the second case a match runs over from the first line onto the second.
        var dialog = TranscriptTextDialog(1, 0, text.Split('|'));
        dialog.SearchText = find;
        dialog.ReplaceText = replacement;

        dialog.ReplaceAll();

        // Lines are joined back with '|' so the expected text shows where the break stays; in the
        // second row each word of the replacement keeps to its own line.
        Assert.Equal(replaced, string.Join("|", dialog.Lines.Select(l => l.Item.Text)));
    }

    [Fact]
    public void Replacing_a_match_over_two_lines_with_one_word_keeps_the_word_on_the_first_line()
    {
        // The match starts at big at the end of the first line and takes dog and its space from
        // the start of the second.
        var dialog = TranscriptTextDialog(1, 0, "I saw a big", "dog and a cat.");
        dialog.SearchText = "big dog";
        dialog.ReplaceText = "pup";
        dialog.FindAll();

        dialog.Replace();

        // The second line loses the matched part and its following space, and pup takes the place
        // of big.
        Assert.Equal(["I saw a pup", "and a cat."], dialog.Lines.Select(l => l.Item.Text));
    }

    /// <summary>
    /// The Edit Names dialog the Edit command opens for several records, in Replace Text mode.
    /// </summary>
    private static (BatchEditViewModel Dialog, Document[] Records) BatchEditNames(params string[] names)
    {
        // A dispatcher whose IsSynchronized returns true.
        var (context, app, _) = Context();
        app.Setup(a => a.MainThreadDispatcher).Returns(Mock.Of<IMainThreadDispatcher>(d => d.IsSynchronized));
        var data = new Mock<OblaRo.Data.IDataContext> { DefaultValue = DefaultValue.Mock }.Object;
        var records = names.Select(n => new Document(data) { Name = n }).ToArray();
        // The field edited is the Name field, looked up from the first record's DataFields.
        var dialog = new BatchEditViewModel(Mock.Of<ICaseContext>(), context)
            { Items = records.ToReadOnly<object>(), Field = (OblaRo.Data.IValueProvider<string>)OblaRo.Data.DataFieldsExtensions.Find(records[0].DataFields, "Name")! };
        Show(dialog);
        dialog.SelectedEditMode = dialog.EditModes.Single(m => m.Value == BatchEditMode.ReplaceText);
        return (dialog, records);
    }

    [Fact]
    public void Batch_edit_preview_of_a_find_text_that_is_no_pattern_shows_no_example_instead_of_throwing()
    {
        var (dialog, _) = BatchEditNames("Contract [draft]", "Letter [draft]");
        dialog.ReplaceTextFind = "draft";
        // With an empty replacement each name loses draft, and the preview joins the results with
        // a comma and a space.
        Assert.Equal("Contract [], Letter []", dialog.ExampleText);

        // An unclosed bracket is no valid pattern, so the preview cannot be built and stays empty.
        dialog.ReplaceTextFind = "[draft";

        Assert.Equal("", dialog.ExampleText);
    }

    [Fact]
    public async Task Batch_edit_replacing_only_the_first_instance_ignoring_case_replaces_only_the_first()
    {
        // One record: EXHIBIT must match Exhibit ignoring case, and the later lower-case exhibit
        // must stay.
        var (dialog, records) = BatchEditNames("Exhibit A, exhibit B");
        dialog.OnlyReplaceFirstInstance = true;
        dialog.ReplaceTextFind = "EXHIBIT";
        dialog.ReplaceTextReplacement = "Ex.";

        Assert.True(await dialog.TryClose(DialogResult.Yes));

        Assert.Equal("Ex. A, exhibit B", records[0].Name);
    }

    [Fact]
    public void Prompts_flag_a_number_or_a_count_of_seconds_too_large_to_hold_instead_of_throwing()
    {
        var (context, _, _) = Context();
        var number = new NumericPromptDialogViewModel(context) { AllowedDecimalPlaces = 2 };
        var timecode = new TimecodePromptDialogViewModel(context);

        // Both values are beyond what the prompts accept; each is flagged by its own property and
        // neither is valid.
        number.Value = "1234567890123456789012345678.5";
        timecode.Value = "99999999999999";

        Assert.True(number.IsOutOfRangeAbove);
        Assert.False(number.IsValid);
        Assert.True(timecode.IsBadFormat);
        Assert.False(timecode.IsValid);
    }

    [Fact]
    public void Scrubbing_the_timeline_while_it_plays_pauses_it_and_plays_on_once_the_scrub_ends()
    {
        var (context, _, _) = Context();
        var timeline = new Mock<OblaRo.Graphics.Animation.ITimeline> { DefaultValue = DefaultValue.Mock };
        // Playing, so BeginScrub has something to pause and EndScrub something to resume.
        timeline.Setup(t => t.IsPlaying).Returns(true);
        var model = new TimelineViewModel(Mock.Of<IMediaProvider>(), context) { Timeline = timeline.Object };

        model.BeginScrub();
        timeline.Verify(t => t.Pause(), Times.Once());
        model.EndScrub();

        timeline.Verify(t => t.Play(), Times.Once());
    }

    /// <summary>
    /// 0 is raised to 1 and 2,000,000,000 lowered to 1,000,000,000, so in these rows the saved
    /// value keeps within those bounds.
    /// </summary>
    [Theory]
    [InlineData(250, 250)]
    [InlineData(0, 1)]
    [InlineData(2_000_000_000, 1_000_000_000)]
    public async Task Preferences_save_a_changed_media_bar_setting_on_OK(int entered, int saved)
    {
        var mediaBar = new MediaBarSettings();
        var settings = new Mock<IAppSettings> { DefaultValue = DefaultValue.Mock };
        settings.Setup(s => s.MediaBar).Returns(mediaBar);
        settings.Setup(s => s.MediaRegistration).Returns(new RegistrationSettings());
        settings.Setup(s => s.General).Returns(new GeneralSettings());
        var context = new Mock<IPreferencesViewModelContext> { DefaultValue = DefaultValue.Mock };
        context.Setup(c => c.AppSettings).Returns(settings.Object);
        // Both paths to the settings give the same object, whichever one the pane and the dialog
        // read.
        context.Setup(c => c.OblaRoContext.AppSettings).Returns(settings.Object);
        // The context's navigation service is itself a default mock; its Close must answer true
        // for TryClose to succeed.
        Mock.Get(context.Object.NavigationService)
            .Setup(n => n.Close(It.IsAny<IDialogViewModel<DialogResult>>(), It.IsAny<DialogResult>())).ReturnsAsync(true);
        var pane = new MediaBarPreferencesViewModel(context.Object);
        // Only the media bar pane is real; the other panes are bare mocks.
        var preferences = new PreferencesViewModel(Mock.Of<IGeneralPreferencesViewModel>(), Mock.Of<ICasePreferencesViewModel>(),
            Mock.Of<IAudiovisualPreferencesViewModel>(), Mock.Of<IDesignationsPreferencesViewModel>(), Mock.Of<IPresentationPreferencesViewModel>(),
            Mock.Of<IRegistrationPreferencesViewModel>(), Mock.Of<IKeyboardPreferencesViewModel>(), Mock.Of<IDiagnosticsPreferencesViewModel>(),
            pane, () => null!, Mock.Of<ITranscriptToolkit>(), context.Object);
        Show(preferences);

        pane.MediaTreeNodeInitialBatchSize = entered;
        // The changed value marks the pane dirty before OK.
        Assert.True(await pane.IsDirty());
        Assert.True(await preferences.TryClose(DialogResult.Yes));

        Assert.Equal(saved, mediaBar.MediaTreeNodeInitialBatchSize);
        // Saved exactly once on OK.
        settings.Verify(s => s.Save(), Times.Once());
    }

    [Fact]
    public async Task Checking_the_general_pane_for_changes_leaves_the_program_at_its_saved_scale()
    {
        var context = new Mock<IPreferencesViewModelContext> { DefaultValue = DefaultValue.Mock };
        var pane = new GeneralPreferencesViewModel(Mock.Of<IThemeManager>(), Mock.Of<ISystemInfo>(), context.Object);
        // Globals.UIScale is static and shared by every test; reading it first lets the check see
        // whether IsDirty changed it.
        var saved = Globals.UIScale;
        pane.UIScale = saved + 0.5f;

        Assert.True(await pane.IsDirty());

        Assert.Equal(saved, Globals.UIScale);
    }

    [Fact]
    public async Task Main_window_shows_the_case_that_opens_and_drops_it_when_it_closes()
    {
        var (context, app, _) = Context();
        var caseContext = new Mock<ICaseContext> { DefaultValue = DefaultValue.Mock };
        caseContext.Setup(c => c.CaseName).Returns("Smith v Jones");
        caseContext.Setup(c => c.CasePaths.CaseFolderLocation).Returns("/cases/Smith v Jones");
        var held = caseContext.Object;
        var isOpen = true;
        // TryHold hands out held and answers whatever isOpen holds at each call, so flipping
        // isOpen changes what main finds.
        app.Setup(a => a.Case.TryHold(out held)).Returns(() => isOpen);
        var main = new MainViewModel(Mock.Of<ISystemInfo>(), Mock.Of<IThemeManager>(), Mock.Of<IStatusBarViewModel>(), Mock.Of<IMenuViewModel>(),
            Mock.Of<IToolbarViewModel>(), Mock.Of<IDockViewModel>(), context);
        var properties = new CaseProperties(new Mock<OblaRo.Data.IDataContext> { DefaultValue = DefaultValue.Mock }.Object);

        // Sent through the real messenger; main takes the case's name and folder from the held
        // context.
        await app.Object.AppMessenger.SendAsync(new CaseOpenedMessage(properties));

        Assert.True(main.IsCaseOpen);
        Assert.Equal("Smith v Jones", main.CaseName);
        Assert.Equal("/cases/Smith v Jones", main.CaseFolderPath);
        Assert.EndsWith("Smith v Jones", main.DisplayName);

        // Cleared before the close message, so holding the case fails once it arrives.
        isOpen = false;
        await app.Object.AppMessenger.SendAsync(new CaseClosedMessage(properties));

        Assert.False(main.IsCaseOpen);
        Assert.Null(main.CaseName);
        // With no case the title falls back to the bare app name.
        Assert.Equal(Properties.Resources.App_Name, main.DisplayName);
    }

    /// <summary>
    /// Rows: enabled gives Show Properties but not Open Case, which needs a licence; disabled gives
    /// neither.
    /// </summary>
    [Theory]
    [InlineData(true, true, false)]
    [InlineData(false, false, false)]
    public void Commands_run_only_while_enabled_and_licensed_when_they_need_a_licence(bool enabled, bool showsProperties, bool opensCase)
    {
        // No licence is active here: a command that needs one stays unavailable.
        var context = new Mock<ICommandContext> { DefaultValue = DefaultValue.Mock };
        context.Setup(c => c.IsExecutionEnabled).Returns(enabled);
        context.Setup(c => c.LicenseStatus).Returns(new LicenseStatus(Mock.Of<ILicenseProviderInfo>(), LicenseState.Unknown));

        // Show Properties is checked through the plain System.Windows.Input.ICommand with a null
        // parameter.
        System.Windows.Input.ICommand showProperties = new ShowPropertiesViewCommand(() => null!, context.Object);
        ICommand<string> openCase = new OpenCaseCommand(context.Object);

        Assert.Equal(showsProperties, showProperties.CanExecute(null));
        Assert.Equal(opensCase, openCase.CanExecute("/cases/Smith v Jones"));
    }
}
