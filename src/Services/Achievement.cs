/*
 * Holds one achievement's display data and turns its rarity into a list of hex color stops; the
 * optional Check maps PlayFacts to a pair of doubles.
 */
using System;

namespace Branetor.Services
{
    public sealed record Achievement(
        string Id,
        string Name,
        string Description,
        string Symbol,
        Rarity Rarity,
        Func<PlayFacts, (double, double)>? Check = null)
    {
        public string[] Colors
        {
            // Each read builds a new array, so a caller can change it without affecting later
            // reads.
            get
            {
                switch (Rarity)
                {
                    case Rarity.Common:
                        return new[] { "#94A3B8", "#CBD5E1" };
                    case Rarity.Rare:
                        return new[] { "#38BDF8", "#818CF8" };
                    case Rarity.Epic:
                        return new[] { "#C084FC", "#F472B6" };
                    // Any rarity other than Common, Rare or Epic lands here and gets three stops
                    // instead of two.
                    default:
                        return new[] { "#FACC15", "#FB7185", "#F97316" };
                }
            }
        }
    }
}
