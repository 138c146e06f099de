using Branetor.Services;
using Branetor.Theming;

namespace Branetor.Tests;

/// <summary>The shared rules that several jobs rest on: codes, links, limits, hotkeys, formatting.</summary>
public class CoreTests
{
    [Fact]
    public void PresetCodeRoundTripsAndRefusesJunk()
    {
        var snapshot = new PerformanceSnapshot { RobloxGraphicsQuality = 3, RobloxFpsCap = 144, GreySky = true, DisableTransparency = true };
        var back = PresetCode.Decode(PresetCode.Encode(snapshot));
        Assert.Equal((3, 144, true, true, false), (back.RobloxGraphicsQuality, back.RobloxFpsCap, back.GreySky, back.DisableTransparency, back.NoTextures));
        Assert.Throws<FormatException>(() => PresetCode.Decode("hello"));
        Assert.Throws<FormatException>(() => PresetCode.Decode("SOUL1-3.x.1"));
    }

    [Fact]
    public void ThemeCodeRoundTripsAndRefusesBadColours()
    {
        var design = new ThemeDesign { Name = "Dusk|\u0001", Accent = "#FF8800", Accent2 = "#00FF00" };
        var back = ThemeMaker.FromCode(ThemeMaker.ToCode(design))!;
        Assert.Equal(("Dusk", "#FF8800", "#00FF00"), (back.Name, back.Accent, back.Accent2));
        Assert.Null(ThemeMaker.FromCode(ThemeMaker.ToCode(new ThemeDesign { Text = "white" })));
    }

    [Fact]
    public void PrivateServerLinksNeedAPlaceOrAServerShare()
    {
        var parsed = PrivateServers.Parse("https://www.roblox.com/games/606849621/Jailbreak?privateServerLinkCode=12345678");
        Assert.Equal(("roblox://experiences/start?placeId=606849621&linkCode=12345678", 606849621L), parsed);
        Assert.Equal(0, PrivateServers.Parse("https://www.roblox.com/share?code=abc123&type=Server")!.Value.PlaceId);
        Assert.Null(PrivateServers.Parse("https://www.roblox.com/share?code=abc123&type=ExperienceDetails"));
    }

    [Fact]
    public void StreakDailyLimitAndBreakReminderCountOnce()
    {
        Directory.CreateDirectory(Settings.AppSettings.DataFolder);
        File.WriteAllText(Path.Combine(Settings.AppSettings.DataFolder, "playtime.json"), "[]");
        var today = DateTime.Today;
        foreach (var day in new[] { -1, -2, -4 })
            Playtime.Add(new PlaySegment { UniverseId = 42, Name = "Streak game", Start = today.AddDays(day).AddHours(12), Minutes = 30 });
        Assert.Equal((2, false), Streak.Current());

        Assert.Equal(1, DailyLimit.Check(110, 120, 0));
        Assert.Equal(0, DailyLimit.Check(115, 120, 1));
        Assert.Equal(2, DailyLimit.Check(120, 120, 1));
        Assert.Equal(0, DailyLimit.Check(500, 0, 0));

        Assert.Equal(0, BreakReminder.Due(TimeSpan.FromMinutes(59), 60, 0));
        Assert.Equal(1, BreakReminder.Due(TimeSpan.FromMinutes(61), 60, 0));
        Assert.Equal(0, BreakReminder.Due(TimeSpan.FromMinutes(100), 60, 1));
        Assert.Equal(0, BreakReminder.Due(TimeSpan.FromHours(5), 0, 0));
    }

    [Fact]
    public void HotkeysParseBackAndRefuseBareKeys()
    {
        var hotkey = Hotkey.Parse(" ctrl + alt + c ");
        Assert.Equal(new Hotkey(HotkeyMods.Ctrl | HotkeyMods.Alt, "C"), hotkey);
        Assert.Equal("Ctrl+Alt+C", hotkey!.ToString());
        Assert.Equal(new Hotkey(HotkeyMods.None, "F9"), Hotkey.Parse("f9"));
        Assert.Null(Hotkey.Parse("C"));
        Assert.NotNull(Hotkey.Problem(new Hotkey(HotkeyMods.None, "C")));
        Assert.Null(Hotkey.Parse("Alt+Hyper+C"));
        Assert.Null(Hotkey.Parse("Alt+OemTilde"));
    }

    [Fact]
    public void SessionFiguresAndComparison()
    {
        Assert.Equal(("1.5 GB", "300 MB", "1h 05m", "12 min"), (SessionFormat.Ram(1536), SessionFormat.Ram(300), SessionFormat.Duration(65), SessionFormat.Duration(12)));
        var history = new List<SessionRecord>
        {
            new() { AvgCpu = 20, AvgRamMb = 1000 },
            new() { AvgCpu = 30, AvgRamMb = 1000 },
            new() { AvgCpu = 30, AvgRamMb = 1000 },
        };
        Assert.Equal("CPU 10% lower, RAM about the same, against your average of 2 earlier sessions.", SessionFormat.Compare(history));
        Assert.Equal("Game 7", SessionFormat.Game(new SessionRecord { UniverseIds = [7] }));
    }

    [Fact]
    public void ColourTextReadsHexAndPicksReadableText()
    {
        Assert.Equal(((byte)0x8B, (byte)0x6C, (byte)0xFF), ColorText.Parse("#8b6cff"));
        Assert.Null(ColorText.Parse("#12345"));
        Assert.True(ColorText.PrefersDarkText(255, 224, 0));
        Assert.False(ColorText.PrefersDarkText(30, 30, 60));
    }
}
