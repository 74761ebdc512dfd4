namespace BrolyMod
{
    // Names of Broly's forms, as form abbreviation values.
    internal static class BrolyForms
    {
        /// <summary>
        /// Compared against form abbreviations exactly, case-sensitive.
        /// </summary>
        public const string Primal = "PRIMAL";

        // True for any form whose abbreviation contains "LSSJ", and for Primal.
        public static bool IsLegendary(string abbreviation) => abbreviation != null && (abbreviation.Contains("LSSJ") || abbreviation == Primal);
    }
}
