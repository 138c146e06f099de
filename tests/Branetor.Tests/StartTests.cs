using System.Text.Json;
using Branetor.Services;

namespace Branetor.Tests;

public class StartTests
{
    [Fact]
    public void BanListMarksOnlyListedAccounts()
    {
        var list = BanList.Parse("""{"banned":[{"userId":"123","reason":"Cheating"},{"userId":456}]}""");

        Assert.True(list.IsBanned(123));
        Assert.True(list.IsBanned(456));
        Assert.False(list.IsBanned(789));
        Assert.Equal("Cheating", list.ReasonFor(123));
        // A broken download throws, so it can't replace the cached list with an empty one.
        Assert.ThrowsAny<JsonException>(() => BanList.Parse("<html>rate limited</html>"));
    }

    [Fact]
    public void BadgeListGivesBadgesAndRolesOnlyToListedAccounts()
    {
        var list = BadgeList.Parse("""
            {"members":[
              {"userId":1,"badges":["Tester","unknown"],"roles":["plus"]},
              {"userId":2,"badges":["beta"]}
            ]}
            """);

        // The shared instances, so `Badges.Mine().Contains(Badges.Tester)` works as ThemeMaker uses it.
        Assert.Equal([Badges.Tester], list.BadgesOf(1));
        Assert.Contains(Badges.Beta, list.BadgesOf(2));
        Assert.Empty(list.BadgesOf(3));
        Assert.True(list.HasRole(1, "Plus"));
        Assert.False(list.HasRole(2, "plus"));
        Assert.False(list.HasRole(3, "plus"));
    }

    [Fact]
    public void UpdateIsOfferedOnlyForALaterVersion()
    {
        Assert.True(SelfUpdater.IsNewer("v1.10.0", "1.9.3"));
        Assert.True(SelfUpdater.IsNewer("1.0.1", AppInfo.Version));
        Assert.False(SelfUpdater.IsNewer("1.2.0", "1.2"));
        Assert.False(SelfUpdater.IsNewer("1.2.0-beta", "1.2.0"));
        Assert.False(SelfUpdater.IsNewer("0.9.9", "1.0.0"));
        Assert.False(SelfUpdater.IsNewer("nightly", "1.0.0"));

        var update = SelfUpdater.ParseRelease("""
            {"tag_name":"v1.3.0","assets":[
              {"name":"notes.txt","browser_download_url":"https://example.test/notes.txt","size":10},
              {"name":"Branetor.exe","browser_download_url":"https://example.test/Branetor.exe","size":4096}
            ]}
            """);
        Assert.Equal(new UpdateInfo("1.3.0", "https://example.test/Branetor.exe", 4096), update);
        Assert.Null(SelfUpdater.ParseRelease("""{"tag_name":"v1.3.0","assets":[]}"""));
    }

    [Fact]
    public void InstallIsOfferedOnlyToACopyStartedByHandFromElsewhere()
    {
        var downloaded = Path.Combine(TestData.Root, "Downloads", "Branetor.exe");

        Assert.True(SelfInstaller.ShouldOfferInstall([], downloaded));
        Assert.False(SelfInstaller.ShouldOfferInstall(["--updated"], downloaded));
        Assert.False(SelfInstaller.ShouldOfferInstall(["roblox-player:1+launchmode:play"], downloaded));
        Assert.False(SelfInstaller.ShouldOfferInstall(["roblox-studio:1+launchmode:edit"], downloaded));
        Assert.False(SelfInstaller.ShouldOfferInstall([], SelfInstaller.InstalledExe));
        Assert.False(SelfInstaller.ShouldOfferInstall([], @"C:\src\Branetor\src\bin\Debug\net10.0-windows\Branetor.exe"));
        // What the README's dotnet publish writes is the release, not a dev build.
        Assert.True(SelfInstaller.ShouldOfferInstall([], @"C:\src\Branetor\src\bin\Release\net10.0-windows\win-x64\publish\Branetor.exe"));
        Assert.False(SelfInstaller.ShouldOfferInstall([], null));
    }
}
