using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Tests.Jobs;
using Xunit;

namespace OblaRo.Tests.ViewModels;

/// <summary>
/// The designations tab's right-click menu on lists selected as they show, not expanded: their
/// scenes not loaded when the menu is prepared. The case and lists are
/// <see cref="MediaTreeMenuJobTests"/>'s.
/// </summary>
[Collection(nameof(MvxContainer))]
public class CollapsedListMenuJobTests : IAsyncLifetime
{
    private readonly MediaTreeMenuJobTests _tree = new();

    public Task InitializeAsync() => _tree.InitializeAsync();

    public Task DisposeAsync() => _tree.DisposeAsync();

    /// <summary>
    /// The lists' scenes as the case holds them.
    /// </summary>
    private static async Task<ISceneRecord[]> Scenes(IRepositoryReadContext read)
    {
        var scenes = new List<ISceneRecord>();
        foreach (var list in await read.Select<DesignationScript>())
            scenes.AddRange(await read.FindScenes(list));
        return scenes.ToArray();
    }

    /// <summary>
    /// Lists P-1 and D-1, their scenes waiting 5 s without auto-advance and highlighted with
    /// highlighter 1: the menu shows those once their scenes load, and ticking Auto-advance and
    /// highlighter 2 writes both to them when it closes, the wait kept.
    /// </summary>
    [Fact]
    public async Task The_menu_on_collapsed_lists_shows_their_scenes_settings_and_writes_what_is_ticked_to_them()
    {
        await _tree.DesignateTwoLists();
        using (var repo = await _tree._case.Repository.OpenReadWrite())
        {
            var scenes = await Scenes(repo);
            foreach (var scene in scenes)
                (scene.WaitSeconds, scene.GetAttributes().IsAutoAdvance) = (5, false);
            await repo.Update(scenes.ToReadOnly<IRecord>());
            await repo.CommitChanges();
        }
        var menu = await _tree.MenuOnBoth(bar => bar.DesignationsTabModel);
        var view = new object();

        Assert.True(menu.PrepareForShow());
        await Poll.Until(() => menu.Highlighters.Any(h => h!.IsSelected));
        Assert.Equal("5 False 1", $"{menu.AutoAdvanceWaitTime} {menu.IsAutoAdvance} {menu.Highlighters.Single(h => h!.IsSelected)!.Value.Id}");
        menu.ViewAttached(view);
        menu.ViewAppearing();
        menu.ViewAppeared();
        menu.IsAutoAdvance = true;
        menu.Highlighters.Single(h => h!.Value.Id == 2)!.IsSelected = true;
        menu.ViewDisappearing();
        menu.ViewDisappeared();

        // The menu sets the scenes inside its write; a write opened after it waits for it to end.
        await Poll.Until(() => menu.SelectedRecords.Cast<IScriptRecord>().All(s => s.Children.Count > 0 && s.Children.ReadOnly.All(c => ((ISceneRecord)c).Attributes?.IsAutoAdvance == true)));
        using var read = await _tree._case.Repository.OpenReadWrite();
        Assert.Equal(["5 True 2", "5 True 2"], (await Scenes(read)).Select(s => $"{s.WaitSeconds} {s.Attributes?.IsAutoAdvance} {((Designation)s.Attachment!).Limit!.HighlighterId}"));
    }
}
