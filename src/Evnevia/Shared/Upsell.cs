/*
 * Builds and runs the modal Pro upsell dialog and maps clicks on locked areas to feature names.
 * Build assembles the window from strings in the language tables read through L, and wires each
 * action control to report a Choice through the chosen callback before closing the window. Show
 * runs Build as a modal dialog, captures that choice in a local and, once the dialog has closed,
 * opens the matching purchase link with a tracking query. HitLockedZone returns a feature name, or
 * null, of the same type that Build and Show take as their highlight.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Evnevia.Shared;

static class Upsell
{
    /// <summary>
    /// None is what Show returns when the dialog closes without a pick: Escape, the Not now button
    /// or the window's own close button.
    /// </summary>
    internal enum Choice { None, BuyPro, BuyAllAccess, HaveKey }

    /// <summary>
    /// Show appends the same tracking query to this link as to the per-app Pro link.
    /// </summary>
    internal const string AllAccessUrl = "https://buy.stripe.com/ALL_ACCESS_PAYMENT_LINK";

    /// <summary>
    /// Outer keys are language codes and each inner table holds the same seven keys; "cs" is never
    /// stored because L maps it to "cz", and "head" and "feature" carry a {0} placeholder for
    /// string.Format.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, string>> S = new()
    {
        ["sk"] = new()
        {
            ["head"] = "Odomknite {0} Pro",
            ["feature"] = "Funkcia „{0}“ je súčasťou Pro.",
            ["buy"] = "Odomknúť Pro — €8.99",
            ["all"] = "All-Access — všetkých 8 appiek za €24.99",
            ["key"] = "Už mám licenčný kľúč",
            ["later"] = "Teraz nie",
            ["note"] = "Jednorazová platba · bez predplatného · 30-dňová záruka vrátenia peňazí",
        },
        ["en"] = new()
        {
            ["head"] = "Unlock {0} Pro",
            ["feature"] = "“{0}” is part of Pro.",
            ["buy"] = "Unlock Pro — €8.99",
            ["all"] = "All-Access — all 8 apps for €24.99",
            ["key"] = "I already have a license key",
            ["later"] = "Not now",
            ["note"] = "One-time payment · no subscription · 30-day money-back guarantee",
        },
        ["cz"] = new()
        {
            ["head"] = "Odemkněte {0} Pro",
            ["feature"] = "Funkce „{0}“ je součástí Pro.",
            ["buy"] = "Odemknout Pro — €8.99",
            ["all"] = "All-Access — všech 8 aplikací za €24.99",
            ["key"] = "Už mám licenční klíč",
            ["later"] = "Teď ne",
            ["note"] = "Jednorázová platba · bez předplatného · 30denní záruka vrácení peněz",
        },
        ["de"] = new()
        {
            ["head"] = "{0} Pro freischalten",
            ["feature"] = "„{0}“ ist Teil von Pro.",
            ["buy"] = "Pro freischalten — 8,99 €",
            ["all"] = "All-Access — alle 8 Apps für 24,99 €",
            ["key"] = "Ich habe bereits einen Lizenzschlüssel",
            ["later"] = "Jetzt nicht",
            ["note"] = "Einmalzahlung · kein Abo · 30 Tage Geld-zurück-Garantie",
        },
    };

    /// <summary>
    /// An unknown language falls back to the English table, while an unknown key throws because the
    /// indexer is used. For example, L("cs", "later") reads the "cz" table and gives "Teď ne", and
    /// L("fr", "later") gives "Not now".
    /// </summary>
    internal static string L(string lang, string key) =>
        (S.TryGetValue(lang == "cs" ? "cz" : lang, out var d) ? d : S["en"])[key];

    /// <summary>The upsell window, built but not shown.</summary>
    internal static System.Windows.Window Build(System.Windows.Window? owner, System.Windows.Media.Color accent,
        string lang, string appName, IReadOnlyList<string> features, string? highlight, Action<Choice> chosen)
    {
        // Width is fixed and height follows the content, so longer translations or more features
        // make the window taller rather than wider.
        var dlg = new System.Windows.Window
        {
            Title = $"{appName} Pro",
            Width = 440, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Owner = owner, ShowInTaskbar = false,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), FontSize = 12.5, UseLayoutRounding = true,
        };
        dlg.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "ThemeBg");
        // The title bar is styled on SourceInitialized, when the native window exists.
        dlg.SourceInitialized += (_, _) => WindowTitleBar.Apply(dlg, ProKeyDialog.IsDarkTheme());
        // Escape closes without calling chosen, so Show sees Choice.None.
        dlg.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) dlg.Close(); };

        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(22, 18, 22, 18) };
        var head = new System.Windows.Controls.TextBlock
        {
            Text = string.Format(L(lang, "head"), appName), FontSize = 17, FontWeight = System.Windows.FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6),
        };
        head.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "ThemeText");
        panel.Children.Add(head);

        // The extra sentence appears only when a highlight is given.
        if (highlight is not null)
        {
            var hl = new System.Windows.Controls.TextBlock
            {
                Text = string.Format(L(lang, "feature"), highlight),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4),
            };
            hl.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "ThemeText2");
            panel.Children.Add(hl);
        }

        var list = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, 10, 0, 16) };
        foreach (var f in features)
        {
            // Matching is by exact string equality, so a highlight that matches no entry still
            // gets the sentence above but no bold row.
            bool isHighlighted = f == highlight;
            var row = new System.Windows.Controls.TextBlock
            {
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 3),
                FontWeight = isHighlighted ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
            };
            // The check mark uses a fixed green brush rather than a theme resource, so it looks
            // the same in every theme.
            row.Inlines.Add(new System.Windows.Documents.Run("✓  ")
            {
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x16, 0xA3, 0x4A)),
                FontWeight = System.Windows.FontWeights.Bold,
            });
            row.Inlines.Add(new System.Windows.Documents.Run(f));
            row.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, isHighlighted ? "ThemeText" : "ThemeText2");
            list.Children.Add(row);
        }
        panel.Children.Add(list);

        var buy = new System.Windows.Controls.Button
        {
            Content = L(lang, "buy"), Padding = new Thickness(18, 10, 18, 10), FontSize = 14,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Background = new System.Windows.Media.SolidColorBrush(accent),
            BorderBrush = new System.Windows.Media.SolidColorBrush(accent),
            Foreground = System.Windows.Media.Brushes.White,
            BorderThickness = new Thickness(1), Cursor = System.Windows.Input.Cursors.Hand,
            Template = ProKeyDialog.ButtonTemplate(), IsDefault = true,
        };
        // chosen runs before Close, so Show's captured local is already set when ShowDialog
        // returns.
        buy.Click += (_, _) => { chosen(Choice.BuyPro); dlg.Close(); };
        panel.Children.Add(buy);

        var all = Neutral(L(lang, "all"), new Thickness(18, 9, 18, 9));
        all.Margin = new Thickness(0, 8, 0, 0);
        all.Click += (_, _) => { chosen(Choice.BuyAllAccess); dlg.Close(); };
        panel.Children.Add(all);

        var note = new System.Windows.Controls.TextBlock
        {
            Text = L(lang, "note"), FontSize = 11, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 10, 0, 14),
        };
        note.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "ThemeText3");
        panel.Children.Add(note);

        var bottom = new System.Windows.Controls.Grid();
        bottom.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        bottom.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        // This text acts as a link: releasing the left button on it reports HaveKey and closes the
        // window.
        var key = new System.Windows.Controls.TextBlock
        {
            Text = L(lang, "key"), FontSize = 12, Cursor = System.Windows.Input.Cursors.Hand,
            TextWrapping = TextWrapping.Wrap, TextDecorations = System.Windows.TextDecorations.Underline,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0),
        };
        key.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "ThemeText2");
        key.MouseLeftButtonUp += (_, _) => { chosen(Choice.HaveKey); dlg.Close(); };
        bottom.Children.Add(key);
        var later = Neutral(L(lang, "later"), new Thickness(16, 7, 16, 7));
        // IsCancel makes Escape-style cancel apply to this button; like Escape it closes without
        // reporting a choice.
        later.IsCancel = true;
        later.Click += (_, _) => dlg.Close();
        System.Windows.Controls.Grid.SetColumn(later, 1);
        bottom.Children.Add(later);
        panel.Children.Add(bottom);

        dlg.Content = panel;
        return dlg;
    }

    /// <summary>Modal upsell: opens the chosen purchase page and returns the choice.
    /// utmCampaign and utmContent tag the opened link; utmContent defaults to
    /// "button".</summary>
    internal static Choice Show(System.Windows.Window? owner, System.Windows.Media.Color accent, string lang,
        string appName, string utmCampaign, string buyProUrl,
        IReadOnlyList<string> features, string? highlight, string? utmContent)
    {
        var choice = Choice.None;
        // ShowDialog blocks until the window closes; the lambda writes the captured local that the
        // lines below read.
        Build(owner, accent, lang, appName, features, highlight, c => choice = c).ShowDialog();
        // Parameters are concatenated as given. For example, campaign "x" with a null utmContent
        // gives "?utm_source=app&utm_medium=upsell&utm_campaign=x&utm_content=button".
        string UtmQuery() => "?utm_source=app&utm_medium=upsell&utm_campaign=" + utmCampaign + "&utm_content=" + (utmContent ?? "button");
        // Only the two purchase choices open a page; HaveKey and None are returned for the caller
        // to handle.
        if (choice == Choice.BuyPro) ProKeyDialog.OpenUrl(buyProUrl + UtmQuery());
        if (choice == Choice.BuyAllAccess) ProKeyDialog.OpenUrl(AllAccessUrl + UtmQuery());
        return choice;
    }

    /// <summary>
    /// Colors come from resource references, so these secondary buttons pick up a theme change.
    /// </summary>
    static System.Windows.Controls.Button Neutral(string text, Thickness padding)
    {
        var b = new System.Windows.Controls.Button
        {
            Content = text, Padding = padding, FontSize = 12.5, BorderThickness = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand, Template = ProKeyDialog.ButtonTemplate()
        };
        b.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "ThemeCard2");
        b.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "ThemeText");
        b.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "ThemeCtrlBorder");
        return b;
    }

    /// <summary>Returns the display name of the Pro feature whose locked zone
    /// contains the click; null when the click missed every visible zone.</summary>
    internal static string? HitLockedZone(System.Windows.Input.MouseButtonEventArgs e,
        IEnumerable<(System.Windows.FrameworkElement? Zone, string Feature)> zones)
    {
        // Zones are checked in enumeration order and the first one containing the click wins, so
        // overlapping zones resolve to the earlier entry.
        foreach (var (zone, feature) in zones)
        {
            // Null, hidden or zero-width zones are skipped, so a zone that is not shown or not yet
            // laid out never matches.
            if (zone is null || !zone.IsVisible || zone.ActualWidth <= 0) continue;
            var p = e.GetPosition(zone);
            // The position is relative to the zone and the bounds are inclusive. For example, in a
            // 100×40 zone a click at (100, 40) matches and one at (101, 0) does not.
            if (p.X >= 0 && p.Y >= 0 && p.X <= zone.ActualWidth && p.Y <= zone.ActualHeight) return feature;
        }
        return null;
    }
}
