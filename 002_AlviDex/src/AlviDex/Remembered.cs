namespace AlviDex;

/// <summary>
/// One quiet fact/preference/detail the router carried.
/// </summary>
/// <param name="Kind">fact / preference / detail / note.</param>
/// <param name="Content">what was carried.</param>
public sealed record Remembered(string Kind, string Content);
