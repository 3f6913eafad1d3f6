/*
 * The few modern .NET APIs the sources call that neither net48 nor the Polyfill package provides.
 * Compiled into each part that needs them.
 */
namespace System
{
    internal static class MathF
    {
        public const float PI = (float)Math.PI;
        public static float Round(float x) => (float)Math.Round(x);
        public static float Cos(float x) => (float)Math.Cos(x);
    }

    internal static class EnvironmentPolyfill
    {
        extension(Environment)
        {
            /// <summary>Milliseconds since start-up, without the 25-day wrap of TickCount.</summary>
            public static long TickCount64 => Diagnostics.Stopwatch.GetTimestamp() * 1000 / Diagnostics.Stopwatch.Frequency;
        }
    }
}

namespace System.Text
{
    internal static class RunePolyfill
    {
        /// <summary>
        /// The text's code points, each as its own string: a surrogate pair stays whole, and a lone
        /// surrogate becomes U+FFFD as it does in .NET.
        /// </summary>
        public static IEnumerable<string> EnumerateRunes(this string text)
        {
            for (var i = 0; i < text.Length; i++)
            {
                if (char.IsSurrogatePair(text, i)) yield return text.Substring(i++, 2);
                else yield return char.IsSurrogate(text[i]) ? "\uFFFD" : text[i].ToString();
            }
        }
    }
}
