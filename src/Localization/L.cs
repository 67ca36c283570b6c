using System;

namespace Cashier.Localization
{
    /// <summary>
    /// Cadrul bilingv minim al pluginului: romana sau engleza, dupa cultura curenta.
    /// </summary>
    public static class L
    {
        /// <summary>
        /// Furnizeaza cultura curenta (ex: din <c>Accept-Language</c>); fara ea, mesajele raman in romana.
        /// </summary>
        public static Func<string?>? Culture { get; set; }

        /// <summary>Adevarat cand cultura lipseste sau incepe cu "ro".</summary>
        public static bool IsRomanian
        {
            // Any exception from the culture provider is swallowed and treated as no culture, so
            // message lookup never throws.
            get
            {
                string? culture;

                try
                {
                    culture = Culture?.Invoke();
                }
                catch
                {
                    culture = null;
                }

                // Romanian is the fallback, so an unset or blank culture gives Romanian text; any
                // "ro…" prefix such as "ro-RO" matches.
                return string.IsNullOrWhiteSpace(culture)
                    || culture.Trim().StartsWith("ro", StringComparison.OrdinalIgnoreCase);
            }
        }

        public static string T(string ro, string en)
            => IsRomanian ? ro : en;
    }
}
