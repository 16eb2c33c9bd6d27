using Moq;
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Services;
using OblaRo.Settings;
using Xunit;

namespace OblaRo.Tests.Data;

public class SettingsTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "oblaro-settings-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The preferences file written by Save reads back through Load into equal settings, the
    /// changed values included.
    /// </summary>
    [Fact]
    public async Task Saved_preferences_load_back()
    {
        var path = Path.Combine(_folder, "preferences.xml");
        var saved = CreateSettings();
        saved.Database.AutoOptimizeOnOpen = !saved.Database.AutoOptimizeOnOpen;
        saved.MediaRegistration.VideoFileExtensions = new[] { "mp4", "mkv" }.AsReadOnlyArray();
        saved.Designations.TuningPrerollSeconds = 7;

        await saved.Save(path);
        var loaded = CreateSettings();
        await loaded.Load(path);

        Assert.True(File.Exists(path));
        Assert.Equal(saved.Database.AutoOptimizeOnOpen, loaded.Database.AutoOptimizeOnOpen);
        Assert.Equal(new[] { "mp4", "mkv" }, loaded.MediaRegistration.VideoFileExtensions);
        Assert.Equal(7d, loaded.Designations.TuningPrerollSeconds);
        Assert.True(loaded.IsEquivalent(saved));
    }

    /// <summary>
    /// The shared case activity notify threshold is written by Save and read back by Load.
    /// </summary>
    [Fact]
    public async Task Saved_preferences_keep_the_shared_case_activity_threshold()
    {
        var path = Path.Combine(_folder, "preferences.xml");
        var saved = CreateSettings();
        saved.General.SharedCaseActivityNofifyThreshold = TimeSpan.FromMinutes(40);

        await saved.Save(path);
        var loaded = CreateSettings();
        await loaded.Load(path);

        Assert.Equal(TimeSpan.FromMinutes(40), loaded.General.SharedCaseActivityNofifyThreshold);
    }

    /// <summary>
    /// The highlight tool's follow-along choice is written by Save and read back by Load.
    /// </summary>
    [Fact]
    public async Task Saved_preferences_keep_the_highlight_follow_along_choice()
    {
        var path = Path.Combine(_folder, "preferences.xml");
        var saved = CreateSettings();
        saved.Presentation.ToolSettings.HighlightSettings.UseFollowAlong = true;

        await saved.Save(path);
        var loaded = CreateSettings();
        await loaded.Load(path);

        Assert.True(loaded.Presentation.ToolSettings.HighlightSettings.UseFollowAlong);
    }

    /// <summary>
    /// The player's chosen hardware decoder is written by the settings serializer and read back.
    /// </summary>
    [Fact]
    public void A_player_keeps_its_hardware_decoder_through_the_settings_serializer()
    {
        var serializer = new SettingsSerializer();
        var saved = new LavPlayerSettings { HardwareDecoder = "HWAccel_CUDA" };

        var loaded = serializer.DeserializeObject<LavPlayerSettings>(serializer.Serialize(saved));

        Assert.Equal("HWAccel_CUDA", loaded.HardwareDecoder);
    }

    /// <summary>
    /// A preferences file that is not XML leaves the settings as they were.
    /// </summary>
    [Fact]
    public async Task A_damaged_preferences_file_leaves_the_settings_unchanged()
    {
        var path = Path.Combine(_folder, "preferences.xml");
        Directory.CreateDirectory(_folder);
        File.WriteAllText(path, "not xml");
        var settings = CreateSettings();
        var defaults = CreateSettings();

        await settings.Load(path);

        Assert.True(settings.IsEquivalent(defaults));
    }

    /// <summary>
    /// A value edited on a copy of the settings makes the copy differ, and copying it back
    /// carries the edit over.
    /// </summary>
    [Fact]
    public void An_edited_copy_of_the_settings_differs_and_copies_back()
    {
        var audiovisuals = new AudiovisualSettings();
        audiovisuals.SetDefaults();
        var editedAudiovisuals = audiovisuals.Clone();
        editedAudiovisuals.BlankScreenWhenPresentedDesignationCompletes = !audiovisuals.BlankScreenWhenPresentedDesignationCompletes;
        Assert.False(audiovisuals.IsEquivalent(editedAudiovisuals));

        var registration = new RegistrationSettings();
        registration.SetDefaults();
        var editedRegistration = registration.Clone();
        editedRegistration.FilenamesAreBates = !registration.FilenamesAreBates;
        Assert.False(registration.IsEquivalent(editedRegistration));

        var designations = new DesignationSettings();
        designations.SetDefaults();
        var editedDesignations = designations.Clone();
        editedDesignations.UseSplitScreenForDynamicLinks = !designations.UseSplitScreenForDynamicLinks;
        editedDesignations.RemoveOverlapsMethod = OblaRo.ViewModels.Designations.RemoveDesignationOverlapsMethod.ToOverlapHighlighter;
        editedDesignations.CopyTo(designations);
        Assert.Equal(editedDesignations.UseSplitScreenForDynamicLinks, designations.UseSplitScreenForDynamicLinks);
        Assert.Equal(OblaRo.ViewModels.Designations.RemoveDesignationOverlapsMethod.ToOverlapHighlighter, designations.RemoveOverlapsMethod);

        var presentation = new PresentationSettings();
        presentation.SetDefaults();
        var editedPresentation = presentation.Clone(true);
        editedPresentation.AutoPrefetchMedia = !presentation.AutoPrefetchMedia;
        editedPresentation.ViewerWaveformSettings.ShowZeroLine = !presentation.ViewerWaveformSettings.ShowZeroLine;
        Assert.False(presentation.IsEquivalent(editedPresentation));
        editedPresentation.CopyTo(presentation, true);
        Assert.Equal(editedPresentation.AutoPrefetchMedia, presentation.AutoPrefetchMedia);
        Assert.Equal(editedPresentation.ViewerWaveformSettings.ShowZeroLine, presentation.ViewerWaveformSettings.ShowZeroLine);
    }

    /// <summary>
    /// A copy of the designation settings offers the split name formats the original offers.
    /// </summary>
    [Fact]
    public void A_copy_of_the_designation_settings_offers_the_originals_split_name_formats()
    {
        var designations = new DesignationSettings();
        designations.SetDefaults();
        designations.DesignationScriptSplitNameFormats.SetItems(ReadOnlyArray.AsReadOnlyArray(new[] { Option.Create("[LN] [BPG]:[BLN]") }));

        var copy = designations.Clone();

        Assert.Equal(["[LN] [BPG]:[BLN]"], copy.DesignationScriptSplitNameFormats.GetOptions().Select(o => o.Value));
    }

    /// <summary>
    /// A sticker template edited on a deep copy of the image stamper settings leaves the
    /// original's template as it was.
    /// </summary>
    [Fact]
    public void A_template_edited_on_a_deep_copy_of_the_image_stamper_settings_is_the_copys()
    {
        var stamper = new ImageStamperSettings();
        var copy = stamper.Clone(true);

        copy.ExhibitStickerTemplates[0]!.Value.Size = new OblaRo.Spatial.Size(60, 40);

        Assert.Equal(new OblaRo.Spatial.Size(100, 80), stamper.ExhibitStickerTemplates[0]!.Value.Size);
    }

    /// <summary>
    /// A delimiter picked on a copy of the export settings is the copy's, not the original's.
    /// </summary>
    [Fact]
    public void A_delimiter_picked_on_a_copy_of_the_export_settings_is_the_copys()
    {
        var export = new ExportSettings();
        var copy = export.Clone();

        copy.DelimiterOptions.GetOptions().First(o => o.Value == "|").IsSelected = true;

        Assert.Equal("|", copy.Delimiter);
        Assert.Equal("\t", export.Delimiter);
        Assert.True(copy.DelimiterOptions.GetOptions().Single(o => o.IsSelected).Value == "|");
    }

    /// <summary>
    /// A case folder given relative to the case folder is stored relative, so it still points
    /// into the case once the case folder moves.
    /// </summary>
    [Fact]
    public void A_relative_case_folder_is_stored_relative()
    {
        var caseContext = new Mock<ICaseContext>();
        caseContext.Setup(c => c.CasePaths.CaseFolder).Returns("/cases/Smith");
        var fileManager = new Mock<IFileManager>();
        fileManager.Setup(f => f.IsFolder(Path.Combine("/cases/Smith", "Exhibits"))).Returns(true);
        var paths = new List<OblaRo.Models.CaseFolderPath>();

        paths.SetFolderPath(CaseFolder.Documents, "Exhibits", caseContext.Object, fileManager.Object);

        Assert.True(paths.Single().IsRelative);
        Assert.Equal("Exhibits", paths.Single().Path);
    }

    private static AppSettings CreateSettings()
    {
        var fileManager = new Mock<IFileManager>();
        fileManager.Setup(f => f.IsFile(It.IsAny<string>())).Returns<string>(File.Exists);
        fileManager.Setup(f => f.EnsureFolder(It.IsAny<string>())).Callback<string>(p => Directory.CreateDirectory(p));
        fileManager.Setup(f => f.Replace(It.IsAny<string>(), It.IsAny<string>(), It.IsAny<string>()))
            .Callback<string, string, string>((source, destination, _) => { File.Copy(source, destination, true); File.Delete(source); });
        var context = new Mock<IOblaRoContext>();
        context.Setup(c => c.FileManager).Returns(fileManager.Object);

        var settings = new TestAppSettings(new SettingsSerializer(), context.Object);
        settings.SetDefaults();
        return settings;
    }

    public void Dispose()
    {
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, true);
    }
}
