using System.IO.Compression;
using System.Net;
using System.Text;
using Branetor.Services;
using Branetor.Settings;

namespace Branetor.Tests;

public class SettingsTests
{
    /// <summary>Roblox's users and avatar APIs, answered from memory; the avatar wears <paramref name="parts"/>.</summary>
    private static HttpClient FakeRoblox(Func<int[]> parts) => new(new Answer(request =>
        {
            string url = request.RequestUri!.ToString();
            string json = url.Contains("/usernames/users")
                ? """{"data":[{"id":42,"name":"builder","displayName":"Builder"}]}"""
                : url.EndsWith("/v1/users/42")
                    ? """{"id":42,"name":"builder","displayName":"Builder"}"""
                : url.EndsWith("/v1/users/42/avatar")
                    ? $$$"""{"bodyColors":{"headColorId":{{{parts()[0]}}},"torsoColorId":{{{parts()[1]}}},"leftArmColorId":{{{parts()[2]}}},"rightArmColorId":{{{parts()[3]}}},"leftLegColorId":{{{parts()[4]}}},"rightLegColorId":{{{parts()[5]}}}}}"""
                    : throw new InvalidOperationException("unexpected request " + url);
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        }));

    [Fact]
    public async Task VerificationTargetIsOnNoBodyPartNow()
    {
        var original = RobloxDeployment.Http;
        // Six of the loud target tones are on the avatar already.
        int[] worn = [11, 24, 29, 105, 107, 305];
        RobloxDeployment.Http = FakeRoblox(() => worn);
        try
        {
            for (int i = 0; i < 40; i++)
            {
                var pending = await RobloxAccount.StartAsync("@builder ");
                Assert.DoesNotContain(pending.Target.Id, worn);
                Assert.Equal((42L, "Builder", "Pastel Blue"), (pending.UserId, pending.DisplayName, pending.Original.Name));
            }
            await Assert.ThrowsAsync<InvalidOperationException>(() => RobloxAccount.StartAsync("  "));
        }
        finally { RobloxDeployment.Http = original; }
    }

    [Fact]
    public async Task VerificationSignsInOnlyWhenEveryPartWearsTheTargetInTime()
    {
        var original = RobloxDeployment.Http;
        int[] worn = [125, 125, 125, 125, 125, 125];
        RobloxDeployment.Http = FakeRoblox(() => worn);
        int changed = 0;
        Action count = () => changed++;
        RobloxAccount.Changed += count;
        try
        {
            var pending = await RobloxAccount.StartAsync("builder");
            Assert.Equal("Light orange", pending.Original.Name);
            Assert.Null(await RobloxAccount.CheckAsync(pending, default));

            // Only the head changed: not yet.
            worn = [pending.Target.Id, 125, 125, 125, 125, 125];
            Assert.Null(await RobloxAccount.CheckAsync(pending, default));
            Assert.Null(RobloxAccount.Current);

            worn = Enumerable.Repeat(pending.Target.Id, 6).ToArray();
            var account = await RobloxAccount.CheckAsync(pending, default);
            Assert.Equal((42L, "builder", false), (account!.UserId, account.Username, account.Beta));
            Assert.Equal(42L, RobloxAccount.Current?.UserId);
            Assert.Equal(1, changed);

            // Past the code's lifetime it throws before asking Roblox at all.
            RobloxDeployment.Http = new HttpClient(new Answer(_ => throw new InvalidOperationException("no request expected")));
            var stale = pending with { Created = DateTime.Now - RobloxAccount.CodeLifetime - TimeSpan.FromMinutes(1) };
            await Assert.ThrowsAsync<TimeoutException>(() => RobloxAccount.CheckAsync(stale, default));
        }
        finally
        {
            RobloxDeployment.Http = original;
            RobloxAccount.SignOut();
            RobloxAccount.Changed -= count;
        }
        Assert.Null(RobloxAccount.Current);
    }

    [Fact]
    public void ShowcasePicksTheChosenTitleGameAndTheActiveBanner()
    {
        var s = AppSettings.Current;
        var (game, banner) = (s.ShowcaseTitleGame, s.ShowcaseBanner);
        try
        {
            // 25 hours in one game earns "Regular" (20h).
            for (int i = 0; i < 3; i++)
                Playtime.Add(new PlaySegment { UniverseId = 880001, Name = "Obby Tower", Start = DateTime.Now.AddDays(-i - 1), Minutes = 500 });

            s.ShowcaseTitleGame = 880001;
            Assert.Equal(("Regular", "Obby Tower"), Showcase.Title() is { } t ? (t.Title.Name, t.Game) : default);
            // A game without a title falls back to the best one.
            s.ShowcaseTitleGame = 880002;
            var best = Titles.Earned()[0];
            Assert.Equal((best.Title!.Name, best.Name), Showcase.Title() is { } b ? (b.Title.Name, b.Game) : default);

            s.ShowcaseBanner = "t1";
            Assert.Equal("t1", Showcase.Banner?.Id);
            s.ShowcaseBanner = "none";
            Assert.Null(Showcase.Banner);
            // The Plus banner shows only with Plus; nobody is signed in here.
            s.ShowcaseBanner = Showcase.Banners.First(x => x.Plus).Id;
            Assert.Null(Showcase.Banner);
            Assert.Equal(Plus.FreeShowcase, Showcase.MaxAchievements);
        }
        finally { (s.ShowcaseTitleGame, s.ShowcaseBanner) = (game, banner); }
    }

    [Fact]
    public void PlusRememberedAnswerGrantsOnlyForItsAccountInTime()
    {
        var now = DateTimeOffset.FromUnixTimeMilliseconds(1_800_000_000_000);
        long day = 86_400_000, t = now.ToUnixTimeMilliseconds();
        PlusAnswer Answer(bool lifetime = false, long? until = null, long checkedAgo = 0) =>
            new() { UserId = 42, Plus = true, Lifetime = lifetime, Until = until, CheckedAt = t - checkedAgo };

        Assert.True(Plus.Grants(Answer(until: t + day), 42, now));
        Assert.False(Plus.Grants(Answer(until: t + day), 43, now));                    // another account
        Assert.False(Plus.Grants(Answer(until: t - 1), 42, now));                      // run out
        Assert.True(Plus.Grants(Answer(lifetime: true, until: t - day), 42, now));     // lifetime ignores Until
        Assert.False(Plus.Grants(Answer(lifetime: true, checkedAgo: 8 * day), 42, now)); // past the offline grace
        Assert.False(Plus.Grants(new PlusAnswer { UserId = 42, Plus = false, CheckedAt = t }, 42, now));
        Assert.False(Plus.Grants(null, 42, now));
    }

    [Fact]
    public void BackupRoundTripAndRefusesForeignZips()
    {
        string mod = Path.Combine(AppSettings.DataFolder, "Modifications", "settings-test", "sky.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(mod)!);
        File.WriteAllText(mod, "blue");
        string zip = Path.Combine(TestData.NewFolder(), "backup.zip");

        Assert.True(Backup.Create(zip) >= 2);
        File.WriteAllText(mod, "red");
        Backup.Restore(zip);
        Assert.Equal("blue", File.ReadAllText(mod));

        string Zip(params string[] names)
        {
            string path = Path.Combine(TestData.NewFolder(), "odd.zip");
            using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
            foreach (var name in names) using (var w = new StreamWriter(archive.CreateEntry(name).Open())) w.Write("x");
            return path;
        }
        Assert.Throws<InvalidDataException>(() => Backup.Restore(Zip("Modifications/a.txt")));
        Assert.Throws<InvalidDataException>(() => Backup.Restore(Zip("settings.json", "Modifications/../../escape.txt")));
        Assert.Equal("blue", File.ReadAllText(mod));
    }

    [Fact]
    public void SyncCodeRoundTripAndRejectsBadCodes()
    {
        var from = new AppSettings { Theme = "ocean", CustomAccent = "#12AB34", CustomLightBase = true };
        var pinned = new List<RecentGame> { new() { UniverseId = 770001, PlaceId = 770002, Name = "Racing" } };
        var profiles = new List<GameProfile> { new() { UniverseId = 770011, PlaceId = 770012, Name = "Shooter" } };
        string code = SyncCode.Create(from, pinned, profiles);

        var to = new AppSettings();
        SyncCode.Apply(SyncCode.Read(code), to);
        Assert.Equal(("ocean", "#12AB34", true), (to.Theme, to.CustomAccent, to.CustomLightBase));
        Assert.True(Favorites.IsPinned(770001));
        Assert.Contains(GameProfiles.Load(), p => p.UniverseId == 770011);

        Assert.Throws<FormatException>(() => SyncCode.Read("hello"));
        Assert.Throws<FormatException>(() => SyncCode.Read(code[..(code.Length / 2)] + "@@"));
    }
}
