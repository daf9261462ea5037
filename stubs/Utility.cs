// Stand-in for the maker's rage.ToolLib library: only the members src/Program.cs calls.
using System;
using System.Collections.Generic;

namespace rage.ToolLib
{
    public static class Utility
    {
        private static readonly Random s_Random = new Random();

        // Reads "KEY=value,KEY2=value2" into a dictionary.
        public static Dictionary<string, string> ParseKeyValueString(string text)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (string pair in text.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split('=', 2);
                values[parts[0].Trim()] = parts.Length > 1 ? parts[1].Trim() : "";
            }
            return values;
        }

        public static double RoundSample16Bit(double sample)
        {
            return Math.Clamp(Math.Round(sample), Int16.MinValue, Int16.MaxValue);
        }

        // Triangular dither: the difference of two uniform values spans one step either way.
        public static double DitherAndRoundSample16Bit(double sample)
        {
            return RoundSample16Bit(sample + s_Random.NextDouble() - s_Random.NextDouble());
        }
    }
}
