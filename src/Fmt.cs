/*
 * Formats traffic rates and adapter link speeds as Russian-culture strings. Speed takes bytes per
 * second and returns number and unit separately, stepping by 1024 for bytes and by 1000 for bits.
 * Palette holds the fixed widget colors.
 */
using System;
using System.Globalization;

namespace NetWidget
{
    internal static class Fmt
    {
        /// <summary>
        /// ru-RU gives comma decimals and space-style group separators.
        /// </summary>
        private static readonly CultureInfo Ru = new CultureInfo("ru-RU");

        // → число и единица отдельно
        public static string[] Speed(double bps, bool bytes)
        {
            double v; string u;
            bool big;
            if (bytes)
            {
                // Example: 1,572,864 B/s is at least 1,048,576, so v is 1.5 and the result is
                // "1,5" and "МБ/с".
                big = bps >= 1048576;
                v = big ? bps / 1048576 : bps / 1024;
                u = big ? "МБ/с" : "КБ/с";
            }
            else
            {
                // Example: 200,000 B/s is 1,600,000 bits, so v is 1.6 in Мбит/с.
                double b = bps * 8;
                big = b >= 1e6;
                v = big ? b / 1e6 : b / 1000;
                u = big ? "Мбит/с" : "Кбит/с";
            }
            string number;
            // Only the large unit below 100 shows one decimal; the small unit and values of 100 or
            // more are rounded to whole numbers, e.g. 1500.4 КБ/с is not reached because of the
            // switch, while 150.3 МБ/с shows "150".
            if (big && v < 100)
                number = v.ToString("0.0", Ru);
            else
                number = Math.Round(v).ToString("#,0", Ru);
            return new[] { number, u };
        }

        public static string LinkSpeed(long bits)
        {
            // Example: 2,500,000,000 gives "2,5 Гбит/с" and exactly 1,000,000,000 gives "1
            // Гбит/с"; 100,000,000 falls through to "100 Мбит/с".
            if (bits >= 1000000000L)
                return (bits / 1e9).ToString("0.#", Ru) + " Гбит/с";
            return (bits / 1e6).ToString("0", Ru) + " Мбит/с";
        }
    }

    internal static class Palette
    {
        public static readonly System.Drawing.Color
            Bg = System.Drawing.Color.FromArgb(31, 33, 37),
            Border = System.Drawing.Color.FromArgb(60, 63, 69),
            GraphBg = System.Drawing.Color.FromArgb(39, 42, 47),
            Fg = System.Drawing.Color.FromArgb(232, 234, 237),
            Dim = System.Drawing.Color.FromArgb(150, 156, 164),
            Down = System.Drawing.Color.FromArgb(79, 195, 247),
            Up = System.Drawing.Color.FromArgb(255, 183, 77),
            Good = System.Drawing.Color.FromArgb(129, 199, 132),
            Warn = System.Drawing.Color.FromArgb(255, 213, 79),
            Bad = System.Drawing.Color.FromArgb(239, 115, 115),
            Vpn = System.Drawing.Color.FromArgb(74, 92, 196),
            Alarm = System.Drawing.Color.FromArgb(200, 30, 30),
            Hover = System.Drawing.Color.FromArgb(62, 66, 73),
            CloseHover = System.Drawing.Color.FromArgb(196, 43, 28),
            Button = System.Drawing.Color.FromArgb(56, 118, 207),
            ButtonDim = System.Drawing.Color.FromArgb(58, 61, 68);
    }
}
