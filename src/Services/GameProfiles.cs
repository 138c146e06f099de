/*
 * Stores per-game profiles in profiles.json through JsonStore, each holding a PerformanceSnapshot
 * and, optionally, a ModSnapshot of four cosmetic toggles. Save and Remove each reload the whole
 * list, edit it, write it back and then raise Changed. Save replaces any profile with the same
 * UniverseId and puts the new one first. ForLink finds a profile from a join link by pulling the
 * place id out of the link and matching it against PlaceId, not UniverseId.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Branetor.Settings;

namespace Branetor.Services;

// Saved optimisation settings and mods per game.
public sealed class GameProfile
{
    public long UniverseId { get; set; }
    public long PlaceId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Defaults to a fresh snapshot, so a newly made profile never has null settings.
    /// </summary>
    public PerformanceSnapshot Settings { get; set; } = new();

    // The cosmetic mods too. Null means the profile doesn't change them.
    public ModSnapshot? Mods { get; set; }
}

public sealed class ModSnapshot
{
    public bool UseOldCursor { get; set; }
    public bool UseCustomCursor { get; set; }
    public bool UseCustomDeathSound { get; set; }
    public bool UseCustomFont { get; set; }

    /// <summary>
    /// Capture and ApplyTo copy the same four flags in opposite directions, so applying a captured
    /// snapshot leaves those settings unchanged; a new mod toggle has to be added to both.
    /// </summary>
    public static ModSnapshot Capture(AppSettings s) => new()
    {
        UseOldCursor = s.UseOldCursor,
        UseCustomCursor = s.UseCustomCursor,
        UseCustomDeathSound = s.UseCustomDeathSound,
        UseCustomFont = s.UseCustomFont,
    };

    public void ApplyTo(AppSettings s)
    {
        s.UseOldCursor = UseOldCursor;
        s.UseCustomCursor = UseCustomCursor;
        s.UseCustomDeathSound = UseCustomDeathSound;
        s.UseCustomFont = UseCustomFont;
    }

    public string Describe()
    {
        var bits = new List<string>();
        if (UseOldCursor) bits.Add("old cursor");
        if (UseCustomCursor) bits.Add("custom cursor");
        if (UseCustomDeathSound) bits.Add("death sound");
        if (UseCustomFont) bits.Add("font");
        // With all four off this returns "no mods"; with only the custom cursor and font on it
        // returns "custom cursor, font".
        return bits.Count == 0 ? "no mods" : string.Join(", ", bits);
    }
}

public static partial class GameProfiles
{
    public static event Action? Changed;

    private static string FilePath => Path.Combine(AppSettings.DataFolder, "profiles.json");

    public static List<GameProfile> Load() => JsonStore.Load<List<GameProfile>>(FilePath) ?? [];

    public static void Save(GameProfile profile)
    {
        var list = Load();
        // Removing by UniverseId before inserting keeps at most one profile per game, and
        // inserting at index 0 puts the latest save first.
        list.RemoveAll(p => p.UniverseId == profile.UniverseId);
        list.Insert(0, profile);
        JsonStore.Save(FilePath, list);
        Changed?.Invoke();
    }

    public static void Remove(long universeId)
    {
        var list = Load();
        list.RemoveAll(p => p.UniverseId == universeId);
        JsonStore.Save(FilePath, list);
        Changed?.Invoke();
    }

    // The profile for a join link, matched on the place id inside it.
    public static GameProfile? ForLink(string link)
    {
        var placeId = PlaceIdFromLink(link);
        if (placeId is null) return null;
        return Load().FirstOrDefault(p => p.PlaceId == placeId);
    }

    // Links arrive URL-encoded more than once, so unwrap a few levels.
    public static long? PlaceIdFromLink(string? link)
    {
        if (string.IsNullOrEmpty(link)) return null;

        var text = link;
        // Unescapes at most three times and stops as soon as no '%' is left; for example
        // "placeId%253D42" becomes "placeId%3D42" and then "placeId=42".
        for (var i = 0; i < 3 && text.Contains('%'); i++)
            text = Uri.UnescapeDataString(text);

        var match = PlaceIdPattern().Match(text);
        // A digit run too long for a long fails TryParse, so the method returns null instead of
        // throwing.
        return match.Success && long.TryParse(match.Groups[1].Value, out var id) ? id : null;
    }

    [GeneratedRegex(@"placeId=([0-9]+)", RegexOptions.IgnoreCase)]
    private static partial Regex PlaceIdPattern();
}
