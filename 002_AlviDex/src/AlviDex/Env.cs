namespace AlviDex;

using System;
using System.Collections.Generic;

/// <summary>
/// Process environment snapshot. Uses <see cref="Environment.GetEnvironmentVariables()"/>,
/// which returns the live <i>process</i> block. Keys compare with OrdinalIgnoreCase;
/// a missing value becomes an empty string.
/// </summary>
internal static class Env
{
    public static Dictionary<string, string> All()
    {
        Dictionary<string, string> env = new(StringComparer.OrdinalIgnoreCase);
        // Keys differing only in case collapse into one entry. The last one enumerated wins, and
        // enumeration order is unspecified.
        foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
            env[(string)entry.Key] = entry.Value as string ?? "";
        return env;
    }
}
