/*
 * Shows a small themed status popup near the mouse cursor while an AI action runs, then switches
 * it to success, manual-copy or error. ShowProcessing creates the single shared window or reuses
 * the one in _current, and later calls on that instance move it between states. Each public method
 * runs its work through a Dispatcher.Invoke, so callers on any thread reach the UI thread. One
 * DispatcherTimer holds the pending auto-close, which each state schedules or cancels.
 * DismissImmediate fades the window out, closes it and clears _current.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WinClip.Actions;

namespace WinClip.UI;

public partial class AIPreviewWindow : Window
{
    private const string SpinnerGlyph = "\uE823";
    private const string SuccessGlyph = "\uE73E";
    private const string ErrorGlyph = "\uE783";
    /// <summary>
    /// The popup ShowProcessing hands back for reuse; it is set when a window is created and
    /// cleared by that window's own fade-out.
    /// </summary>
    private static AIPreviewWindow? _current;

    private readonly Storyboard _spinStoryboard;
    private readonly DispatcherTimer _autoCloseTimer;
    /// <summary>
    /// Set once by DismissImmediate and never reset, so a closing window ignores further dismiss
    /// calls and is never reused.
    /// </summary>
    private bool _closing;

    private Button? _copyResultButton;
    /// <summary>
    /// The full result, not the trimmed preview, so Copy always puts the whole text on the
    /// clipboard.
    /// </summary>
    private string _manualCopyText = "";

    private AIPreviewWindow()
    {
        InitializeComponent();

        // Spinning glyph for processing state.
        var spinAnim = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.2))
        {
            RepeatBehavior = RepeatBehavior.Forever
        };
        // The animation turns GlyphSpin's Angle from 0 to 360 every 1.2 seconds, repeating until
        // the storyboard is stopped.
        Storyboard.SetTarget(spinAnim, GlyphSpin);
        Storyboard.SetTargetProperty(spinAnim, new PropertyPath(RotateTransform.AngleProperty));
        _spinStoryboard = new Storyboard();
        _spinStoryboard.Children.Add(spinAnim);

        _autoCloseTimer = new DispatcherTimer();
        // The tick stops the timer first, so each ScheduleAutoClose fires at most one dismiss.
        _autoCloseTimer.Tick += (_, _) =>
        {
            _autoCloseTimer.Stop();
            DismissImmediate();
        };

        Loaded += (_, _) => FadeIn();
        Deactivated += (_, _) =>
        {
            // Leave open — the user may still be reading.
        };
    }

    // ---------- public API (called from any thread via Dispatcher) ----------

    public static AIPreviewWindow ShowProcessing(string actionName, PopupThemeKind theme)
    {
        var app = Application.Current ?? throw new InvalidOperationException("No WPF Application context");
        // Invoke blocks until the window is built or reused, so the caller gets a window that is
        // already shown.
        return app.Dispatcher.Invoke(() =>
        {
            // A popup still fading out is never reused: a new window is built instead, and the old
            // one clears _current only if it still points to itself. A reused one takes the theme
            // again, which also clears an earlier error's colours.
            if (_current is { } existing && !existing._closing)
            {
                existing.ApplyTheme(theme);
                _current.SetProcessing(actionName);
                return _current;
            }
            var w = new AIPreviewWindow();
            w.ApplyTheme(theme);
            w.SetProcessing(actionName);
            _current = w;
            w.PositionNearCursor();
            w.Show();
            return w;
        });
    }

    public void SetProcessing(string actionName)
    {
        Dispatcher.Invoke(() =>
        {
            StatusGlyph.Text = SpinnerGlyph;
            TitleText.Text = actionName + "…";
            StatusText.Text = "Working with your AI provider";
            // A reused window hides the previous result's Copy button while this action runs.
            if (_copyResultButton != null) _copyResultButton.Visibility = Visibility.Collapsed;
            // Begun as controllable, because Stop(this) in the other states can only halt a
            // controllable storyboard.
            _spinStoryboard.Begin(this, true);
            // Cancels an auto-close left from an earlier success or error, so a reused window does
            // not vanish mid-action.
            _autoCloseTimer.Stop();
        });
    }

    public void ShowSuccess(string actionName, string? detail = null)
    {
        Dispatcher.Invoke(() =>
        {
            _spinStoryboard.Stop(this);
            // Stopping removes the animated value; the base angle is set to 0 as well so the glyph
            // rests upright.
            GlyphSpin.Angle = 0;
            StatusGlyph.Text = SuccessGlyph;
            TitleText.Text = actionName + " done";
            StatusText.Text = detail ?? "Result copied to clipboard";
            ScheduleAutoClose(TimeSpan.FromSeconds(1.6));
        });
    }

    public void ShowResultForManualCopy(string actionName, string resultText)
    {
        Dispatcher.Invoke(() =>
        {
            _spinStoryboard.Stop(this);
            GlyphSpin.Angle = 0;
            StatusGlyph.Text = SuccessGlyph;
            TitleText.Text = actionName + " — copy needed";
            // Show first 320 chars as a preview + a "Copy" button.
            var preview = resultText.Length > 320 ? resultText[..317] + "…" : resultText;
            StatusText.Text = preview;
            // These limits stay on StatusText afterwards, including in later states of a reused
            // window.
            StatusText.MaxWidth = 320;
            StatusText.MaxHeight = 100;
            StatusText.TextWrapping = TextWrapping.Wrap;
            _manualCopyText = resultText;

            if (_copyResultButton == null)
            {
                // Built once and kept. Its brushes copy GlyphBrush's colour at this moment, so
                // they keep that accent after later theme changes.
                _copyResultButton = new Button
                {
                    Content = "Copy",
                    FontSize = 12,
                    Padding = new Thickness(12, 4, 12, 4),
                    Margin = new Thickness(0, 8, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Background = Brushes.Transparent,
                    BorderBrush = new SolidColorBrush(GlyphBrush.Color),
                    BorderThickness = new Thickness(1),
                    Foreground = new SolidColorBrush(GlyphBrush.Color),
                    Cursor = Cursors.Hand
                };
                _copyResultButton.Click += (_, _) =>
                {
                    // Reads _manualCopyText at click time, so on a reused window it copies the
                    // newest result.
                    if (ClipboardService.TrySet(_manualCopyText, 30))
                    {
                        StatusText.Text = "Copied to clipboard";
                        // Disabling after a successful copy stops repeat copies; a later result
                        // turns the button back on.
                        _copyResultButton.IsEnabled = false;
                        _copyResultButton.Content = "Copied";
                        ScheduleAutoClose(TimeSpan.FromSeconds(1.5));
                    }
                    else
                    {
                        StatusText.Text = "Clipboard still busy — try again in a moment";
                    }
                };
                ((StackPanel)StatusText.Parent).Children.Add(_copyResultButton);
            }
            else
            {
                _copyResultButton.IsEnabled = true;
                _copyResultButton.Content = "Copy";
                _copyResultButton.Visibility = Visibility.Visible;
            }
            // No auto-close here: the window stays until the user copies, which then closes it
            // after 1.5 seconds.
            _autoCloseTimer.Stop();
        });
    }

    public void ShowError(string actionName, string detail)
    {
        Dispatcher.Invoke(() =>
        {
            _spinStoryboard.Stop(this);
            GlyphSpin.Angle = 0;
            StatusGlyph.Text = ErrorGlyph;
            // The error state overwrites the themed accent on this window's brushes; a reused
            // window gets the theme back in ShowProcessing.
            GlyphBrush.Color = (Color)ColorConverter.ConvertFromString("#F87171");
            // Same low-alpha tint as the themed icon background in ApplyTheme, but in the error
            // red.
            IconBg.Background = new SolidColorBrush(Color.FromArgb(0x1C, 0xF8, 0x71, 0x71));
            TitleText.Text = actionName + " failed";
            // Same trimming as the preview, with a 280 limit: a 300-character detail becomes 277
            // characters plus an ellipsis.
            StatusText.Text = detail.Length > 280 ? detail[..277] + "…" : detail;
            // Errors stay up longest, six seconds, so the detail can be read.
            ScheduleAutoClose(TimeSpan.FromSeconds(6));
        });
    }

    public void DismissImmediate()
    {
        if (_closing) return;
        _closing = true;
        _spinStoryboard.Stop(this);
        // The fade starts from the current opacity, so a dismiss during the fade-in does not jump
        // back to full opacity.
        var fadeOut = new DoubleAnimation(RootBorder.Opacity, 0, TimeSpan.FromMilliseconds(160))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };
        fadeOut.Completed += (_, _) =>
        {
            // Any exception from Close is swallowed, so _current is still cleared below.
            try { Close(); } catch { }
            if (ReferenceEquals(_current, this)) _current = null;
        };
        RootBorder.BeginAnimation(OpacityProperty, fadeOut);
    }

    private void FadeIn()
    {
        var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        // The content rises 6 units into place while it fades in.
        var slideUp = new DoubleAnimation(6, 0, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        RootBorder.BeginAnimation(OpacityProperty, fadeIn);
        EnterTransform.BeginAnimation(TranslateTransform.YProperty, slideUp);
    }

    private void ScheduleAutoClose(TimeSpan delay)
    {
        // Restarting with the new interval replaces any close still pending.
        _autoCloseTimer.Stop();
        _autoCloseTimer.Interval = delay;
        _autoCloseTimer.Start();
    }

    private void ApplyTheme(PopupThemeKind theme)
    {
        var colors = PopupTheme.GetColors(theme);
        RootBg.Color = (Color)ColorConverter.ConvertFromString(colors.Background);
        RootBorderBrush.Color = (Color)ColorConverter.ConvertFromString(colors.Border);
        TitleBrush.Color = (Color)ColorConverter.ConvertFromString(colors.TextHover);
        StatusBrush.Color = (Color)ColorConverter.ConvertFromString(colors.Text);
        var accentColor = (Color)ColorConverter.ConvertFromString(colors.AccentColor);
        GlyphBrush.Color = accentColor;
        // The icon background is the accent colour at a low alpha of 0x1C, a faint tint behind the
        // glyph.
        IconBg.Background = new SolidColorBrush(Color.FromArgb(0x1C, accentColor.R, accentColor.G, accentColor.B));
    }

    private void PositionNearCursor()
    {
        var p = System.Windows.Forms.Cursor.Position;
        var area = System.Windows.Forms.Screen.FromPoint(p).WorkingArea;
        // The cursor and work area are device pixels and Left/Top are WPF units, so both are
        // scaled by that monitor's DPI (144 DPI gives 96/144).
        double scale = 1;
        var hMonitor = Native.NativeMethods.MonitorFromPoint(new Native.NativeMethods.POINT { X = p.X, Y = p.Y }, Native.NativeMethods.MONITOR_DEFAULTTONEAREST);
        // GetDpiForMonitor returns 0 on success; on failure the scale stays 1, as for 96 DPI.
        if (hMonitor != nint.Zero && Native.NativeMethods.GetDpiForMonitor(hMonitor, 0, out uint dpiX, out _) == 0) scale = 96.0 / dpiX;
        var screen = new Rect(area.X * scale, area.Y * scale, area.Width * scale, area.Height * scale);
        const double width = 320;
        // The popup is centred on the cursor and placed 110 units below it. At 144 DPI a cursor at
        // device point (1500, 900) gives scale 2/3, so x = 1000 − 160 = 840 and y = 600 + 110 =
        // 710.
        double x = p.X * scale - width / 2.0;
        double y = p.Y * scale + 110;
        // Keeps a 12-unit margin inside the monitor's work area on both sides.
        if (x < screen.Left + 12) x = screen.Left + 12;
        if (x + width > screen.Right - 12) x = screen.Right - width - 12;
        // If a 70-unit-high popup would pass the bottom margin, it flips above the cursor, 94
        // units up.
        if (y + 70 > screen.Bottom - 12) y = p.Y * scale - 70 - 24;
        // The top clamp runs last, so on a very short work area the top margin wins over the
        // bottom.
        if (y < screen.Top + 12) y = screen.Top + 12;
        Width = width;
        Left = x;
        Top = y;
    }
}
