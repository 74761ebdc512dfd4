using FaintAnimeUtilities;

namespace BrolyMod
{
    // The camera framings of his full transformations and of the rage eruption; BrolySurvivor.CreateForms
    // sets their framing once, and the forms and RageActivateState play them.
    internal static class BrolyCinematics
    {
        public static FighterCinematic TransformFull = new FighterCinematic();
        public static FighterCinematic TransformLegendaryFull = new FighterCinematic();
        public static FighterCinematic TransformLimitBreakerFull = new FighterCinematic();
        public static FighterCinematic RageStill = new FighterCinematic();
        public static FighterCinematic RageFirstTime = new FighterCinematic();
    }
}
