using System;

namespace RarityHUD
{
    // suffix shortening of large numbers, otherwise the plain ToString(fmt)
    internal static class NumberFormat
    {
        static readonly string[] Suffixes = { "k", "M", "B", "T" };

        public static string Format(float v, string fmt)
        {
            // needs the toggle on and |v| at or above both the threshold and 1000, so a threshold
            // under 1000 acts like 1000.
            if (!Plugin.ShortenNumbers.Value || Math.Abs(v) < Plugin.ShortenThreshold.Value || Math.Abs(v) < 1000f)
                return v.ToString(fmt);

            // keep the format's literal x prefix and % suffix
            string prefix = fmt.StartsWith("'x'") ? "x" : "";
            string suffix = fmt.Contains("'%'") ? "%" : "";
            return prefix + Short(v) + suffix;
        }

        public static string Short(float v)
        {
            double a = Math.Abs(v);
            if (a < 1000) return v.ToString("0");
            int i = -1;
            // stops at T, so 5e15 prints as 5000T.
            while (a >= 1000 && i < Suffixes.Length - 1) { a /= 1000; i++; }
            // rounding can land on 1000 right after each step, which would
            // print "1000k", carry into the next unit instead
            if (a >= 999.5 && i < Suffixes.Length - 1) { a /= 1000; i++; }
            // one decimal below 99.95, so 12345 gives 12.3k, 123456 gives 123k and 999600 carries
            // to 1.0M.
            string s = a < 99.95 ? a.ToString("0.0") : a.ToString("0");
            return (v < 0 ? "-" : "") + s + Suffixes[i];
        }
    }
}
