using System.Reflection;

namespace AlviDex;

/// The FendaRex brand. One source of truth for the name, the hosted endpoints,
/// the client identity and the deep-link scheme.
public static class Brand
{
    public const string Name = "FendaRex";
    public const string AppName = "FendaRex for Windows";

    // ── Backend ────────────────────────────────────────────────────────────────

    /// The client name this app identifies itself with.
    public const string ClientApp = "desktop-win";

    /// The desktop app id.
    public const string AppId = "example.service.win";

    // ── Hosted service ─────────────────────────────────────────────────────────

    public const string HostedUrl = "https://service.example";
    public const string DefaultApiPrefix = "/api/v1";
    public const string ProductPage = "https://service.example/desktop";
    public const string DocsPage = "https://service.example/docs/desktop";

    /// The `solrodor://` deep-link scheme.
    public const string UrlScheme = "solrodor";

    public const string SupportFolder = "FendaRex\\win";

    /// Where `managed.json` is read — `%ProgramData%\FendaRex\managed.json`.
    public static string ManagedSettingsPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Name, "managed.json");

    /// The informational version without build metadata (anything after `+`);
    /// "dev" when there is none or for an unversioned debug build.
    public static string Version
    {
        get
        {
            var informational = (Assembly.GetEntryAssembly() ?? typeof(Brand).Assembly)
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion ?? "dev";
            var plus = informational.IndexOf('+');
            if (plus > 0)
                informational = informational[..plus];
            return informational is "0.0.0-dev" ? "dev" : informational;
        }
    }
}

/// A flat RGB-per-scheme colour atom: a colour with identical `light`/`dark`
/// variants is one RGB value here; one that differs carries both.
public readonly record struct BrandColor(uint Light, uint Dark)
{
    public uint For(bool dark) => dark ? Dark : Light;

    // The accent + semantic palette.
    public static readonly BrandColor Clay = new(0xB04E2C, 0xE6926F);
    public static readonly BrandColor Ink = new(0x141413, 0xF0EEE6);
    public static readonly BrandColor Muted = new(0x63605A, 0xA6A298);
    public static readonly BrandColor Blue = new(0x2563EB, 0x60A5FA);
    public static readonly BrandColor Cyan = new(0x0E7490, 0x22D3EE);
    public static readonly BrandColor Violet = new(0x7C3AED, 0xA78BFA);
    public static readonly BrandColor Success = new(0x15803D, 0x4ADE80);
    public static readonly BrandColor Warning = new(0xB45309, 0xFBBF24);
    public static readonly BrandColor Danger = new(0xB91C1C, 0xF87171);

    // The logo's own colours.
    public const uint LogoTeal = 0x0D9488;
    public const uint LogoBlue = 0x2563EB;
    public const uint LogoViolet = 0x7C3AED;
    public const uint LogoRoute = 0x3B82F6;
}
