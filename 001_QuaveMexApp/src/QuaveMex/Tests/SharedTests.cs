using QuaveMex.App.Models;
using QuaveMex.App.Services;

namespace QuaveMex.Tests;

public sealed class SharedTests
{
    [Fact]
    public void FreeEditionRefusesEveryProFeature()
    {
        // Every feature the app names is a Pro feature, so the Free build must refuse them all.
        Assert.False(EditionService.IsPro);
        Assert.All(Enum.GetValues<AppFeatureId>(), feature => Assert.False(EditionService.CanUseFeature(feature)));
    }
}
