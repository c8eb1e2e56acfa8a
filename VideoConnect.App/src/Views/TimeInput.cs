using System;
using System.Globalization;
using System.Windows.Forms;

namespace VideoConnect.App.Views
{
    /// <summary>Разбор времени воспроизведения из однострочного поля.</summary>
    internal static class TimeInput
    {
        /// <summary>ч:мм:сс и ч:мм, с одной или двумя цифрами часа.</summary>
        private static readonly string[] Formats = { @"hh\:mm\:ss", @"hh\:mm", @"h\:mm\:ss", @"h\:mm" };

        public static bool TryParse(string text, out TimeSpan time)
        {
            if (text == null)
            {
                time = TimeSpan.Zero;
                return false;
            }

            // "7:05" matches h\:mm and gives 07:05:00; the invariant culture keeps parsing
            // independent of user settings.
            return TimeSpan.TryParseExact(text.Trim(), Formats, CultureInfo.InvariantCulture, out time);
        }
    }
}
