/*
 * Configures the shared ProKeyDialog with this app's title, accent color, license path, text
 * lookup, buy link and LicenseValidator's key check and cache reset.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Evnevia.Shared;

namespace TvVideoCheckerWPF;

/// <summary>Pro key activation window.</summary>
internal sealed class LicenseDialog : ProKeyDialog
{
    internal LicenseDialog(string licensePath, Func<string, string> t, string buyUrl) : base(
        "TV Video Checker", Color.FromRgb(0x08, 0x91, 0xB2), licensePath, t, buyUrl,
        LicenseValidator.VerifyKey, LicenseValidator.InvalidateCache, false) {}
}
