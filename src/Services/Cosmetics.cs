/*
 * Declares bitwise-combinable hotkey modifier flags and ordered rarity tiers.
 */
namespace Branetor.Services;

[Flags]
public enum HotkeyMods
{
    None = 0,
    Alt = 1,
    Ctrl = 2,
    Shift = 4,
    Win = 8,
}

public enum Rarity
{
    Common,
    Rare,
    Epic,
    Legendary
}
