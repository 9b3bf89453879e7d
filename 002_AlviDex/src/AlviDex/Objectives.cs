namespace AlviDex;

/// <summary>
/// Quality/Cost/Latency tradeoff posture for a turn: a 3-axis vector with 4 user-facing presets.
/// A vector that matches no preset is labelled "Custom".
/// </summary>
public sealed record Objective(double Quality, double Cost, double Latency)
{
    /// <summary>
    /// Each preset's weights sum to 1.0, for example 0.6 + 0.3 + 0.1.
    /// </summary>
    public static readonly Objective Balanced     = new(0.6,  0.3, 0.1);
    public static readonly Objective Cheapest     = new(0.2,  0.7, 0.1);
    public static readonly Objective BestQuality  = new(0.85, 0.1, 0.05);
    public static readonly Objective Fastest      = new(0.3,  0.1, 0.6);

    public static readonly IReadOnlyList<(string Label, Objective Vector)> Presets =
    [
        ("Balanced", Balanced),
        ("Cheapest", Cheapest),
        ("Best quality", BestQuality),
        ("Fastest", Fastest),
    ];

    /// <summary>
    /// The tuple default has a null Label, so an unmatched vector falls through to "Custom". Record
    /// equality compares exact doubles, so any tiny change drops the preset label.
    /// </summary>
    public string PresetLabel => Presets.FirstOrDefault(p => p.Vector == this).Label ?? "Custom";
}
