using System;

namespace VideoConnect.Core.Model
{
    /// <summary>
    /// Matches a store by name. Pure and WinForms-free so it can be verified without a form.
    /// </summary>
    public static class StoreSearch
    {
        /// <summary>
        /// Trimmed and uppercased, with "Ё" treated as "Е", so either letter finds the other.
        /// </summary>
        public static string Normalize(string text)
        {
            return (text ?? "").Trim().ToUpperInvariant().Replace('Ё', 'Е');
        }

        public static bool Matches(string name, string normalizedQuery)
        {
            // The query must already be normalized; the name is normalized here, so the ordinal
            // test ignores case and treats Ё as Е.
            return string.IsNullOrEmpty(normalizedQuery)
                || Normalize(name).IndexOf(normalizedQuery, StringComparison.Ordinal) >= 0;
        }
    }
}
