using FaintAnimeUtilities;
using RoR2;
using RoR2.Orbs;
using UnityEngine;

namespace BrolyMod
{
    /// A barrier grown with mastery: 20% of his full health, 1% more per mastery level, capped at 75%.
    public static class BrolyBarrier
    {
        public const float BaseFraction = 0.20f;
        public const float FractionPerMastery = 0.01f;
        public const float MaxFraction = 0.75f;

        /// <summary>The barrier to grant, scaled by <paramref name="multiplier"/>.</summary>
        public static float GetAmount(CharacterBody body, float multiplier = 1f)
        {
            // With no body or health component, no barrier is given.
            if (!body || !body.healthComponent) return 0f;
            var fighter = body.GetComponent<FighterIdentity>();
            var mastery = fighter && fighter.Survivor != null
                ? MasteryController.GetTotalMastery(body, fighter.Survivor.Forms) : 0;
            // Example: 30 mastery gives 0.20 + 0.30 = 50%; 55 or more mastery reaches the 75% cap.
            var fraction = Mathf.Min(MaxFraction, BaseFraction + FractionPerMastery * mastery);
            return body.healthComponent.fullCombinedHealth * fraction * multiplier;
        }
    }
}
