using QuaveMex.App;
using QuaveMex.App.Models;
using QuaveMex.App.Services;

namespace QuaveMex.Tests;

public sealed class SharedTests
{
    [Fact]
    public void AppFoldersLieInTheAppFolderAndLogsAndReportsExist()
    {
        // The sensor probe, started with the app folder, writes into <app>/logs and loads its
        // library from <app>/Runtime, so the app must read the same places.
        var paths = new AppPaths();

        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "logs"), paths.LogsDir);
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "Runtime"), paths.RuntimeDir);
        Assert.True(Directory.Exists(paths.LogsDir));
        Assert.True(Directory.Exists(paths.ReportsDir));
    }

    [Fact]
    public void VersionsCompareNumericallyPartByPart()
    {
        Assert.True(UpdateVersionParser.Compare("1.10.0", "1.9.0") > 0);
        Assert.True(UpdateVersionParser.Compare("1.4.9", "1.5.0") < 0);
        Assert.Equal(0, UpdateVersionParser.Compare("1.5", "1.5.0"));
    }

    [Fact]
    public void ReleaseNotesShowProItemsOnlyToProAndEnglishToOtherLanguages()
    {
        var free = ReleaseNotes.Load("ru", pro: false).SelectMany(r => r.Items).ToList();
        var pro = ReleaseNotes.Load("ru", pro: true).SelectMany(r => r.Items).ToList();
        Assert.DoesNotContain(free, item => item.ProOnly);
        Assert.Contains(pro, item => item.ProOnly);

        string Titles(string language) => string.Join("|", ReleaseNotes.Load(language, false).SelectMany(r => r.Items).Select(i => i.Title));
        Assert.NotEqual(Titles("ru"), Titles("en"));
        Assert.Equal(Titles("en"), Titles("de"));

        // The installed version must have its own notes.
        Assert.NotNull(ReleaseNotes.ForInstalledVersion("en", false, AppBuildInfo.VersionNumber).Current);
    }

    [Fact]
    public void FreeEditionRefusesEveryProFeature()
    {
        // Every feature the app names is a Pro feature, so the Free build must refuse them all.
        Assert.False(EditionService.IsPro);
        Assert.All(Enum.GetValues<AppFeatureId>(), feature => Assert.False(EditionService.CanUseFeature(feature)));
    }
}
