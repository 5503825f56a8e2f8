using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Evnevia.Shared;

namespace TvVideoCheckerWPF;

// Thin adapter over Evnevia.Shared.Upsell: the shared window does the work, this app only
// supplies its own accent colour.
internal static class UpsellDialog
{
    // Brand cyan (#0891B2).
    private static readonly System.Windows.Media.Color Accent =
        System.Windows.Media.Color.FromRgb(0x08, 0x91, 0xB2);

    /// <summary>
    /// The order must match the values the shared dialog returns, because Show casts that result
    /// straight to Choice.
    /// </summary>
    public enum Choice { None, BuyPro, BuyAllAccess, HaveKey }

    /// <summary>
    /// The result is cast, not mapped, so any value without a matching Choice member passes through
    /// unnamed.
    /// </summary>
    public static Choice Show(Window owner, string lang, string appName, string utmCampaign,
                              string buyProUrl, IReadOnlyList<string> features, string highlight,
                              string utmContent = "upsell") =>
        (Choice)Evnevia.Shared.Upsell.Show(owner, Accent, lang, appName, utmCampaign, buyProUrl,
                                           features, highlight, utmContent);

    /// Shared hit-test for the locked zones.
    public static string? HitLockedZone(MouseButtonEventArgs e,
                                        System.Collections.Generic.IEnumerable<(FrameworkElement el, string key)> zones)
        => Evnevia.Shared.Upsell.HitLockedZone(e, zones);
}
