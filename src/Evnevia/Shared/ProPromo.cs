using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Evnevia.Shared;

static class ProPromo
{
    /// <summary>
    /// With no directory part in the license path, the flag becomes a bare relative name resolved
    /// against the current directory.
    /// </summary>
    static string FlagPath(string licensePath) =>
        Path.Combine(Path.GetDirectoryName(licensePath) ?? "", "pro-card-hidden");

    internal static bool IsHidden(string licensePath)
    {
        // Any I/O failure reads as "not hidden", so the card shows instead of the check throwing.
        try { return File.Exists(FlagPath(licensePath)); } catch { return false; }
    }

    /// <summary>
    /// Hiding lasts across runs: only the flag file's existence matters, not its content.
    /// </summary>
    internal static void Hide(string licensePath)
    {
        try
        {
            var p = FlagPath(licensePath);
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            // The round-trip UTC timestamp is written for reference only; IsHidden never reads it.
            File.WriteAllText(p, DateTime.UtcNow.ToString("O"));
        }
        catch { /* best effort */ }
    }

    /// <summary>The card's close button (shared look across apps).</summary>
    internal static void StyleCloseButton(Button b, string lang)
    {
        b.Content = "✕";
        b.FontSize = 12;
        b.Padding = new Thickness(7, 3, 7, 3);
        b.BorderThickness = new Thickness(0);
        b.Background = System.Windows.Media.Brushes.Transparent;
        b.Cursor = System.Windows.Input.Cursors.Hand;
        b.Template = ProKeyDialog.ButtonTemplate();
        // A resource reference rather than a brush, so the glyph follows theme switches.
        b.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "ThemeText3");
        b.ToolTip = Tooltip(lang);
        // The glyph alone gives screen readers nothing to announce, so the tooltip text doubles as
        // the automation name.
        System.Windows.Automation.AutomationProperties.SetName(b, Tooltip(lang));
    }

    /// <summary>Shrink the promo card when the window gets small so the scrollable
    /// middle (e.g. the file list) keeps a usable height instead of being squeezed.
    /// The card hides while the bottom overflows or the list is too short and comes
    /// back once the window is tall enough again.</summary>
    internal static void FitToWindow(System.Windows.FrameworkElement root, System.Windows.FrameworkElement card,
        System.Windows.FrameworkElement bottom, System.Windows.FrameworkElement? list,
        Func<bool> wanted, double minListHeight = 110)
    {
        // MaxValue means the card cannot come back until a collapse has recorded a real threshold.
        double neededHeight = double.MaxValue;
        bool compact = false, queued = false;

        double RootHeight()
        {
            var slot = System.Windows.Controls.Primitives.LayoutInformation.GetLayoutSlot(root).Height;
            // The layout slot can be shorter than ActualHeight when a parent clips the root, so
            // the smaller value counts; a zero slot means not yet arranged.
            return slot > 0 ? Math.Min(slot, root.ActualHeight) : root.ActualHeight;
        }

        double RootBottom()
        {
            try
            {
                // A positive result is how far the bottom element reaches past the root's usable
                // height. It throws when the bottom element is not under the root, which is
                // treated as no overflow.
                return bottom.TransformToAncestor(root)
                    .TransformBounds(new System.Windows.Rect(0, 0, bottom.ActualWidth, bottom.ActualHeight)).Bottom - RootHeight();
            }
            catch (InvalidOperationException) { return 0; }
        }

        // Fitting happens after layout: the list's height only settles on the
        // next layout pass.
        void Apply()
        {
            // Cleared first so layout passes caused by this run can queue another check.
            queued = false;
            var rh = RootHeight();
            // Zero height means layout has not happened yet, so there is nothing to measure.
            if (rh <= 0) return;
            // Only a card currently shown is collapsed here. A card hidden by other code leaves
            // compact false, so this method never brings it back.
            if (card.Visibility == Visibility.Visible && card.ActualHeight > 0)
            {
                var below = Math.Max(0, RootBottom());
                // Shortfall of the list below its minimum, e.g. list 80, minimum 110 gives 30.
                var grow = list is null ? 0 : Math.Max(0, minListHeight - list.ActualHeight);
                // The 1px tolerance ignores layout rounding.
                if (below > 1 || grow > 1)
                {
                    // E.g. height 500, overflow 12, shortfall 30 gives 544, so the card returns
                    // only at 544 or more. The extra 2 keeps it from flapping at the exact
                    // boundary.
                    neededHeight = rh + below + grow + 2;
                    compact = true;
                    card.Visibility = Visibility.Collapsed;
                }
            }
            else if (compact && card.Visibility != Visibility.Visible)
            {
                // Compact is cleared without restoring the card, so neither branch runs again and
                // the card stays collapsed.
                if (!wanted()) compact = false; // pro-unlocked
                else if (rh >= neededHeight) { compact = false; card.Visibility = Visibility.Visible; }
            }
        }

        void Queue()
        {
            if (queued) return;
            queued = true;
            // Many LayoutUpdated events fold into one dispatch. A visibility change here causes
            // another pass, which checks again.
            root.Dispatcher.BeginInvoke(new Action(Apply), System.Windows.Threading.DispatcherPriority.Render);
        }

        // Re-check after every layout pass, at most once per queued dispatch.
        root.LayoutUpdated += (_, _) => Queue();
    }

    // The footer button shows while the app is not Pro and the card is not
    // visible; it follows the card's visibility, so it updates no matter what
    // changed the card.
    internal static void AttachFooterButton(System.Windows.FrameworkElement card, System.Windows.Controls.Button btn,
        System.Windows.Media.Color accent, Func<bool> isPro, Func<string> lang, Action onClick)
    {
        btn.Padding = new Thickness(12, 0, 12, 0);
        btn.FontSize = 12;
        btn.FontWeight = System.Windows.FontWeights.SemiBold;
        btn.Foreground = System.Windows.Media.Brushes.White;
        btn.Background = new System.Windows.Media.SolidColorBrush(accent);
        // Same brush as the fill, so the 1px border blends in.
        btn.BorderBrush = btn.Background;
        btn.BorderThickness = new Thickness(1);
        btn.Cursor = System.Windows.Input.Cursors.Hand;
        btn.Template = ProKeyDialog.ButtonTemplate();
        btn.Click += (_, _) => onClick();
        void Update()
        {
            bool pro;
            // If the Pro check throws, the button keeps its last state.
            try { pro = isPro(); } catch { return; }
            // The label is set on every update, so a language change shows up on the next one.
            btn.Content = FooterText(lang());
            btn.Visibility = !pro && card.Visibility != Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
        }
        // Tag holds the update action that SyncFooterButton and Nudge read back, so Tag must not
        // be used for anything else on this button.
        btn.Tag = (Action)Update;
        // This fires on every visibility change of the card, whatever caused it. Update is not run
        // here, so the button keeps its initial visibility until the card changes or
        // SyncFooterButton runs.
        System.ComponentModel.DependencyPropertyDescriptor.FromProperty(System.Windows.UIElement.VisibilityProperty,
            typeof(System.Windows.UIElement)).AddValueChanged(card, (_, _) => Update());
    }

    // The Pro state can change while the card stays visible, so the owner
    // re-evaluates the footer button through the update action stored at
    // AttachFooterButton time.
    internal static void SyncFooterButton(System.Windows.Controls.Button btn) =>
        (btn.Tag as Action)?.Invoke();

    /// <summary>Label of the footer button offering Pro.</summary>
    internal static string FooterText(string lang) => (lang == "cs" ? "cz" : lang) switch
    {
        "sk" => "Odomknúť Pro",
        "cz" => "Odemknout Pro",
        "de" => "Pro freischalten",
        _ => "Unlock Pro",
    };

    /// <summary>Gentle nudge for a sample Pro feature: refresh the Pro offer
    /// button and float a small non-blocking hint above it.</summary>
    internal static void Nudge(System.Windows.Controls.Button footerBtn, string feature, string lang)
    {
        // Refreshed first so the IsVisible checks below see the current Pro and card state.
        if (footerBtn.Tag is Action sync) sync();
        var tb = new System.Windows.Controls.TextBlock
        {
            Text = string.Format(NudgeFormat(lang), feature),
            FontSize = 12, TextWrapping = TextWrapping.Wrap, MaxWidth = 320,
        };
        tb.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "ThemeText");
        var border = new System.Windows.Controls.Border
        {
            Child = tb, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 6),
            CornerRadius = new System.Windows.CornerRadius(8), BorderThickness = new Thickness(1),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 10, ShadowDepth = 2, Opacity = 0.18 },
        };
        border.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "ThemeCard");
        border.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "ThemeCtrlBorder");
        // A Popup anchored to the footer button itself, so the bubble trails the
        // button. When the button is not visible, the popup is centered on the
        // window instead.
        var popup = new System.Windows.Controls.Primitives.Popup
        {
            Child = border, AllowsTransparency = true, StaysOpen = true,
            PlacementTarget = footerBtn.IsVisible
                ? footerBtn : (System.Windows.UIElement?)System.Windows.Window.GetWindow(footerBtn),
            Placement = footerBtn.IsVisible
                ? System.Windows.Controls.Primitives.PlacementMode.Top
                : System.Windows.Controls.Primitives.PlacementMode.Center,
            PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Fade,
        };
        // StaysOpen keeps outside clicks from closing it. Only the timer, a click on the bubble,
        // or the window handlers below close it.
        popup.IsOpen = true;
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3.5) };
        // Stopping the timer makes Tick fire just once.
        timer.Tick += (_, _) => { timer.Stop(); popup.IsOpen = false; };
        timer.Start();
        border.MouseLeftButtonUp += (_, _) => popup.IsOpen = false;
        // Close the hint when the window moves or deactivates, so it stays pinned
        // to its button and doesn't land on another window.
        if (System.Windows.Window.GetWindow(footerBtn) is { } owner)
        {
            void Close(object? _, EventArgs __) => popup.IsOpen = false;
            owner.LocationChanged += Close;
            owner.Deactivated += Close;
            // Each hint adds its own pair of window handlers, so closing removes them and the
            // window keeps no reference to closed popups.
            popup.Closed += (_, _) => { owner.LocationChanged -= Close; owner.Deactivated -= Close; };
        }
    }

    /// <summary>
    /// "cs" and "cz" both select Czech, and any other unknown code gets English. {0} is the feature
    /// name.
    /// </summary>
    static string NudgeFormat(string lang) => (lang == "cs" ? "cz" : lang) switch
    {
        "sk" => "🔒 „{0}“ je súčasťou Pro — odomknete ho tlačidlom Odomknúť Pro.",
        "cz" => "🔒 „{0}“ je součástí Pro — odemknete ho tlačítkem Odemknout Pro.",
        "de" => "🔒 „{0}“ ist Teil von Pro — freischalten mit „Pro freischalten“.",
        _ => "🔒 “{0}” is part of Pro — unlock it with Unlock Pro.",
    };

    internal static string Tooltip(string lang) => (lang == "cs" ? "cz" : lang) switch
    {
        "sk" => "Skryť ponuku Pro — tlačidlo Odomknúť Pro ostane dole v pätičke",
        "cz" => "Skrýt nabídku Pro — tlačítko Odemknout Pro zůstane dole v patičce",
        "de" => "Pro-Angebot ausblenden — „Pro freischalten“ bleibt unten in der Fußzeile",
        _ => "Hide the Pro offer — Unlock Pro stays in the footer",
    };
}
