/*
 * Shows a small non-activating popup strip near a screen point after a copy, a paste or a text
 * selection. The strip offers Copy, Cut and Paste buttons and a row of pluggable actions, and it
 * closes itself on a timer. The host fills and places it through ShowCopied, ShowSelection or
 * ShowPasted, handles the Requested events to do the real clipboard or action work, and reports
 * back through ShowActionResult. One dismiss timer is restarted with a different interval for each
 * state and is held off while the mouse is over the window or the action flyout is open; when it
 * fires, FadeOutAndClose runs, while DismissImmediately skips the animation. The "…" button builds
 * a separate Popup flyout that lists the filtered actions, with search, keyboard navigation, pin
 * toggling and a clipboard-history list. The flags _isDismissing, _actionProcessing and
 * _flyoutOpen are shared by timer ticks, mouse handlers and button handlers, so any new path has
 * to set them the same way the existing ones do.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using WinClip.Actions;
using WinClip.Native;
using WinClip.Services;

namespace WinClip.UI;

public partial class PopupWindow : Window
{
    /// <summary>
    /// Entrance and exit animation lengths. FadeInDuration drives the opacity, scale and slide of
    /// the whole strip together. ButtonStaggerDelay is the gap between successive buttons in
    /// AnimateButtonsStaggered.
    /// </summary>
    private static readonly TimeSpan FadeInDuration = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan FadeOutDuration = TimeSpan.FromMilliseconds(160);
    private static readonly TimeSpan ButtonStaggerDelay = TimeSpan.FromMilliseconds(40);
    private static readonly TimeSpan HoverTransitionDuration = TimeSpan.FromMilliseconds(180);
    private static readonly TimeSpan PressScaleDuration = TimeSpan.FromMilliseconds(80);
    /// <summary>
    /// Each DismissAfter value is loaded into the single _dismissTimer just before it is started,
    /// so the one that applies is whichever state was entered last. For example, a Copy click with
    /// pending actions replaces the 2-second selection interval with 1.75 seconds.
    /// </summary>
    private static readonly TimeSpan DismissAfterPasted = TimeSpan.FromSeconds(0.5);
    private static readonly TimeSpan DismissAfterCopiedNoActions = TimeSpan.FromSeconds(0.8);
    private static readonly TimeSpan DismissAfterMouseLeave = TimeSpan.FromSeconds(0.4);
    private static readonly TimeSpan DismissAfterFlyoutClose = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan DismissAfterCopiedDeferred = TimeSpan.FromSeconds(1.5);
    private static readonly TimeSpan DismissAfterCopiedWithPaste = TimeSpan.FromSeconds(1.75);
    private static readonly TimeSpan DismissAfterSelection = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan DismissAfterActionResult = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan DismissAfterCopyClick = TimeSpan.FromSeconds(0.4);
    private static readonly TimeSpan DismissAfterCopyClickWithActions = TimeSpan.FromSeconds(1.75);
    private static readonly TimeSpan FlyoutHoverDuration = TimeSpan.FromMilliseconds(80);

    /// <summary>
    /// Keyed by IAction.IconName, not by action name. Every lookup falls back to "•" through
    /// GetValueOrDefault, so an action with an unlisted icon name still gets a button.
    /// </summary>
    private static readonly Dictionary<string, string> ActionIcons = new()
    {
        ["Copy"] = "⎘",
        ["TextTransform"] = "Aa",
        ["Hash"] = "#",
        ["Code"] = "{ }",
        ["Sort"] = "↕",
        ["Palette"] = "◉",
        ["Lock"] = "⚿",
        ["Email"] = "@",
        ["History"] = "⧖",
        ["Table"] = "☷",
        ["Dictionary"] = "≡",
        ["Globe"] = "☉",
        ["Calculator"] = "Σ",
        ["Find"] = "⌕",
        ["QrCode"] = "▣",
        ["Clean"] = "−",
        ["List"] = "№",
        ["Link"] = "⛓",
        ["Text"] = "T",
        ["Clock"] = "⌚",
        ["Translate"] = "⇄",
        ["Search"] = "⌕",
        ["Statistics"] = "σ",
        ["Extract"] = "↗",
        ["Snippet"] = "✂",
        ["Wrap"] = "↩",
        ["Grammar"] = "✓",
        ["Expand"] = "↔",
        ["Summarize"] = "…",
        ["Rephrase"] = "↻",
        ["CustomPrompt"] = "★",
        ["Twitter"] = "❧",
    };

    /// <summary>
    /// These events only ask the host to act; the popup changes nothing on the clipboard itself,
    /// except in the history list. Dismissed is raised after the window closes on both the animated
    /// and the immediate path.
    /// </summary>
    public event Action? PasteRequested;
    public event Action? CopyRequested;
    public event Action? CutRequested;
    /// <summary>
    /// Carries the chosen IAction from a pinned button, a flyout click or Enter in the flyout. The
    /// host is expected to answer with ShowActionResult, which also ends the processing state.
    /// </summary>
    public event Action<IAction>? ActionRequested;
    public event Action? Dismissed;
    /// <summary>
    /// Receives the action's Name when a pinned button or a flyout item is right-clicked.
    /// ClearEventHandlers leaves this event attached.
    /// </summary>
    public event Action<string>? PinToggleRequested;
    /// <summary>
    /// When set, the flyout item named exactly "Clipboard History" opens the history list instead
    /// of raising ActionRequested.
    /// </summary>
    public ClipboardHistory? ClipboardHistorySource { get; set; }

    /// <summary>
    /// The only auto-close timer. Its tick stops it at once, so it acts as a one-shot that each
    /// state restarts with its own interval.
    /// </summary>
    private readonly DispatcherTimer _dismissTimer;
    /// <summary>
    /// Set by the strip's MouseEnter and cleared by MouseLeave. A tick that fires while this is
    /// true does nothing; the next MouseLeave restarts the timer.
    /// </summary>
    private bool _isMouseOver;
    /// <summary>
    /// A one-way latch set by FadeOutAndClose and DismissImmediately. Once it is true, hover
    /// effects, the mouse-enter reveal, timer ticks and new results are all ignored.
    /// </summary>
    private bool _isDismissing;
    /// <summary>
    /// Guards Copy, Cut and Paste against a second click while the first is being handled. Only the
    /// Copy/Cut path that shows pending actions resets it.
    /// </summary>
    private bool _actionFired;
    /// <summary>
    /// Actions passed to ShowSelection. They are kept so they can be rebuilt after a Copy or Cut
    /// click, once the copied text is known.
    /// </summary>
    private IReadOnlyCollection<IAction>? _pendingActions;
    /// <summary>
    /// Actions passed to ShowCopied when no paste row is shown. They are held back until the mouse
    /// enters the strip; _actionsDeferred marks that they are waiting.
    /// </summary>
    private IReadOnlyCollection<IAction>? _deferredActions;
    private bool _actionsDeferred;
    /// <summary>
    /// True while the action flyout is open. It stops the strip's MouseLeave from starting the
    /// close timer, because moving into the flyout leaves the strip's border.
    /// </summary>
    private bool _flyoutOpen;
    /// <summary>
    /// Text used to filter contextual actions in PopulateActions. When it is null, every contextual
    /// action passes.
    /// </summary>
    private string? _selectedText;
    /// <summary>
    /// Holds the newest flyout's 2-second auto-close timer so DismissImmediately can stop it. The
    /// flyout's handlers use their own local copy instead.
    /// </summary>
    private DispatcherTimer? _flyoutDismissTimer;
    /// <summary>
    /// A 35-second timer started when a flyout action begins. It turns a result that never arrives
    /// into a timeout failure message.
    /// </summary>
    private DispatcherTimer? _processingWatchdog;
    /// <summary>
    /// True from the moment an action is requested until ShowActionResult or DismissImmediately.
    /// While it is set, closing the flyout does not restart the close timer, and the watchdog knows
    /// a result is still outstanding.
    /// </summary>
    private bool _actionProcessing;
    private PopupThemeKind _themeKind;
    private PopupThemeColors _colors = null!;

    /// <summary>
    /// Built once from the theme's colour strings in InitBrushes and shared by many controls. Hover
    /// animations therefore run on fresh or per-button brushes rather than on these.
    /// </summary>
    private SolidColorBrush _textBrush = null!;
    private SolidColorBrush _textHoverBrush = null!;
    private SolidColorBrush _sepBrush = null!;
    private SolidColorBrush _buttonBgBrush = null!;
    private SolidColorBrush _buttonHoverBrush = null!;
    private SolidColorBrush _accentBrush = null!;
    private SolidColorBrush _successBrush = null!;
    private SolidColorBrush _failureBrush = null!;
    private SolidColorBrush _iconBrush = null!;


    // ---- Constructor ----

    public PopupWindow() : this(PopupThemeKind.System) { }

    // Names of the pinned actions, shown as buttons in the popup strip.
    public IReadOnlyList<string> PinnedActionIds { get; set; } = Array.Empty<string>();

    // Invocation counts for popularity sorting in the flyout.
    public IReadOnlyDictionary<string, int> ActionInvocationCounts { get; set; } = new Dictionary<string, int>();

    /// <summary>
    /// Creates a popup for one theme kind; the theme is fixed for the popup's lifetime.
    /// </summary>
    public PopupWindow(PopupThemeKind themeKind)
    {
        // InitializeComponent must run first because ApplyTheme writes to named XAML elements.
        // _colors must be set before InitBrushes, and InitBrushes before ApplyTheme, which reads
        // the brushes.
        InitializeComponent();
        _themeKind = themeKind;
        _colors = PopupTheme.GetColors(_themeKind);
        InitBrushes();
        ApplyTheme();

        _dismissTimer = new DispatcherTimer();
        // Stops itself first so that each Start gives a single close. If the mouse is over the
        // strip, the close is skipped and left to the next MouseLeave.
        _dismissTimer.Tick += (_, _) =>
        {
            _dismissTimer.Stop();
            if (!_isMouseOver && !_isDismissing) FadeOutAndClose();
        };

        // Hovering cancels any pending close. When the popup is already dismissing, the handler
        // returns early so that an entering mouse cannot revive it.
        RootBorder.MouseEnter += (_, _) =>
        {
            if (_isDismissing) return;
            _isMouseOver = true;
            _dismissTimer.Stop();
            // Deferred actions from ShowCopied are revealed on the first hover only, because the
            // flag and the list are cleared after use. The separator is shown here because
            // ShowCopied collapsed it in the no-paste case.
            if (_actionsDeferred && _deferredActions != null)
            {
                _actionsDeferred = false;
                Separator.Visibility = Visibility.Visible;
                PopulateActions(_deferredActions);
                _deferredActions = null;
            }
        };

        // Uses the short 0.4-second interval, so the strip closes soon after the pointer leaves.
        // This is skipped while the flyout is open, and the flyout's Closed handler starts its own
        // 1-second close instead.
        RootBorder.MouseLeave += (_, _) =>
        {
            _isMouseOver = false;
            if (!_isDismissing && !_flyoutOpen)
            {
                _dismissTimer.Interval = DismissAfterMouseLeave;
                _dismissTimer.Start();
            }
        };

    }

    /// <summary>
    /// Converts each theme colour string once. An unparseable string throws here, during
    /// construction.
    /// </summary>
    private void InitBrushes()
    {
        _textBrush = Brush(_colors.Text);
        _textHoverBrush = Brush(_colors.TextHover);
        _sepBrush = Brush(_colors.Separator);
        _buttonBgBrush = Brush(_colors.ButtonBackground);
        _buttonHoverBrush = Brush(_colors.ButtonHover);
        _accentBrush = Brush(_colors.AccentColor);
        _successBrush = Brush(_colors.SuccessColor);
        _failureBrush = Brush(_colors.FailureColor);
        _iconBrush = Brush(_colors.IconColor);
    }

    /// <summary>
    /// ColorConverter accepts hex forms such as "#RRGGBB" or "#AARRGGBB" and named colours, and
    /// returns object, hence the cast to Color.
    /// </summary>
    private static SolidColorBrush Brush(string hex) =>
        new((Color)ColorConverter.ConvertFromString(hex));

    /// <summary>
    /// Pushes the theme into the XAML-defined gradient, border, separators, status text and the
    /// three fixed buttons. Buttons added later get their colours where they are built.
    /// </summary>
    private void ApplyTheme()
    {
        GradientStart.Color = (Color)ColorConverter.ConvertFromString(_colors.Background);
        GradientEnd.Color = (Color)ColorConverter.ConvertFromString(_colors.BackgroundGradientEnd);

        RootBorderBrush.Color = (Color)ColorConverter.ConvertFromString(_colors.Border);
        RootBorder.BorderThickness = new Thickness(1);
        RootBorder.CornerRadius = new CornerRadius(_colors.CornerRadius);

        StatusText.Foreground = _textBrush;
        StatusIcon.Foreground = _iconBrush;

        SeparatorBrush.Color = (Color)ColorConverter.ConvertFromString(_colors.Separator);
        Separator2Brush.Color = (Color)ColorConverter.ConvertFromString(_colors.Separator);

        ApplyButtonTheme(CopyButton);
        ApplyButtonTheme(CutButton);
        ApplyButtonTheme(PasteButton);
        ResultText.Foreground = _textBrush;
    }

    private void ApplyButtonTheme(Button btn)
    {
        btn.Background = _buttonBgBrush;
        btn.Foreground = _textBrush;
    }

    /// <summary>
    /// The window handle exists only from this point, so the extended style can't be changed
    /// earlier.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var hwnd = new WindowInteropHelper(this).Handle;
        int exStyle = NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE);
        // Read-modify-write keeps the existing extended style bits. WS_EX_NOACTIVATE keeps the
        // window from becoming the active window when it is clicked, so focus stays in the other
        // application. WS_EX_TOOLWINDOW keeps it off the taskbar and out of Alt+Tab.
        NativeMethods.SetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE,
            exStyle | NativeMethods.WS_EX_NOACTIVATE | NativeMethods.WS_EX_TOOLWINDOW);
    }

    /// <summary>
    /// Fills the strip for the "Copied" state, places it, and starts the close timer. showPaste
    /// adds Cut and Paste next to the status. Actions are either shown at once or held back for
    /// hover.
    /// </summary>
    public void ShowCopied(int screenX, int screenY, bool showPaste = true,
        IReadOnlyCollection<IAction>? actions = null, string? selectedText = null)
    {
        _dismissTimer.Stop();
        // This must be set before PopulateActions below, because the contextual filter reads it.
        _selectedText = selectedText;

        StatusIcon.Text = "✓";
        StatusIcon.Foreground = _iconBrush;
        StatusText.Text = "Copied";
        StatusText.Foreground = _textBrush;
        CopyButton.Visibility = Visibility.Collapsed;
        // The hover handlers are attached again on every call, so a reused window gains another
        // set of handlers each time.
        if (showPaste)
        {
            Separator.Visibility = Visibility.Visible;
            CutButton.Visibility = Visibility.Visible;
            CutButton.Background = _buttonBgBrush;
            SetupButtonHoverEffects(CutButton);
            Separator2.Visibility = Visibility.Visible;
            PasteButton.Visibility = Visibility.Visible;
            PasteButton.Background = _buttonBgBrush;
            SetupButtonHoverEffects(PasteButton);
        }
        else
        {
            CutButton.Visibility = Visibility.Collapsed;
            Separator2.Visibility = Visibility.Collapsed;
            Separator.Visibility = Visibility.Collapsed;
            PasteButton.Visibility = Visibility.Collapsed;
        }
        ResultText.Visibility = Visibility.Collapsed;
        ResultText.Opacity = 0;

        // Actions are deferred only when there is no paste row and there is at least one action.
        // With showPaste true, or with no actions, PopulateActions runs now; a null or empty list
        // just clears the panel.
        if (showPaste == false && actions != null && actions.Count > 0)
        {
            _deferredActions = actions;
            _actionsDeferred = true;
        }
        else
        {
            PopulateActions(actions);
        }
        ShowAtPosition(screenX, screenY);

        // Example: showPaste=false with three actions gives 1.5 seconds; showPaste=false with none
        // gives 0.8 seconds; showPaste=true gives 1.75 seconds whatever the actions are. The
        // deferred flag is read here, so the branch above must run first.
        _dismissTimer.Interval = showPaste ? DismissAfterCopiedWithPaste : _actionsDeferred ? DismissAfterCopiedDeferred : DismissAfterCopiedNoActions;
        _dismissTimer.Start();
    }

    /// <summary>
    /// Fills the strip for a live selection: Copy is always shown, Cut only when the target is
    /// editable, and Paste only when it is editable and the clipboard holds text. Example: a
    /// read-only page with text on the clipboard shows Copy alone.
    /// </summary>
    public void ShowSelection(int screenX, int screenY, bool clipboardHasText,
        IReadOnlyCollection<IAction>? actions = null, bool isEditable = true)
    {
        _dismissTimer.Stop();
        // The same list is shown now and kept for HandleCopyOrCut. There it is rebuilt once the
        // copied text can refine the contextual filter.
        _pendingActions = actions;


        StatusIcon.Visibility = Visibility.Collapsed;
        StatusText.Visibility = Visibility.Collapsed;
        Separator.Visibility = Visibility.Collapsed;

        CopyButton.Visibility = Visibility.Visible;
        CopyButton.Background = _buttonBgBrush;
        SetupButtonHoverEffects(CopyButton);

        if (isEditable)
        {
            CutButton.Visibility = Visibility.Visible;
            CutButton.Background = _buttonBgBrush;
            SetupButtonHoverEffects(CutButton);
        }
        else
        {
            CutButton.Visibility = Visibility.Collapsed;
        }

        // Paste needs both conditions: there must be something to paste and somewhere to paste it.
        if (clipboardHasText && isEditable)
        {
            Separator2.Visibility = Visibility.Visible;
            PasteButton.Visibility = Visibility.Visible;
            PasteButton.Background = _buttonBgBrush;
            SetupButtonHoverEffects(PasteButton);
        }
        else
        {
            Separator2.Visibility = Visibility.Collapsed;
            PasteButton.Visibility = Visibility.Collapsed;
        }

        ResultText.Visibility = Visibility.Collapsed;
        ResultText.Opacity = 0;

        // _selectedText is not assigned in this method, so the contextual filter uses whatever
        // value the field already holds.
        PopulateActions(actions);
        ShowAtPosition(screenX, screenY);

        _dismissTimer.Interval = DismissAfterSelection;
        _dismissTimer.Start();
    }

    /// <summary>
    /// Shows the "Pasted" state with no buttons and no actions, then closes after half a second.
    /// </summary>
    public void ShowPasted(int screenX, int screenY)
    {
        StatusIcon.Text = "↓";
        StatusIcon.Foreground = _iconBrush;
        StatusText.Text = "Pasted";
        StatusText.Foreground = _textBrush;

        Separator.Visibility = Visibility.Collapsed;
        CopyButton.Visibility = Visibility.Collapsed;
        CutButton.Visibility = Visibility.Collapsed;
        Separator2.Visibility = Visibility.Collapsed;
        PasteButton.Visibility = Visibility.Collapsed;
        ActionPanel.Children.Clear();
        ResultText.Visibility = Visibility.Collapsed;
        ResultText.Opacity = 0;

        ShowAtPosition(screenX, screenY);
        _dismissTimer.Interval = DismissAfterPasted;
        _dismissTimer.Start();
    }

    /// <summary>
    /// Each call replaces any earlier watchdog, so only the newest action's 35-second window
    /// counts.
    /// </summary>
    private void StartProcessingWatchdog()
    {
        _processingWatchdog?.Stop();
        _processingWatchdog = new DispatcherTimer { Interval = TimeSpan.FromSeconds(35) };
        _processingWatchdog.Tick += (_, _) =>
        {
            _processingWatchdog?.Stop();
            // Fires only if no result has arrived and the popup is still up. The timeout is
            // reported through the normal failure display.
            if (_actionProcessing && !_isDismissing)
                ShowActionResult(false, "Action timed out — try again");
        };
        _processingWatchdog.Start();
    }

    /// <summary>
    /// Called by the host with an action's outcome, by the watchdog on timeout and by the history
    /// list after copying. Over 80 ms it fades out the paste button and action panel, swaps in a
    /// coloured ✓ or ✗ status with the message, and closes 2 seconds later.
    /// </summary>
    public void ShowActionResult(bool success, string message)
    {
        _processingWatchdog?.Stop();
        // The processing flag is cleared before the dismissing check, so a late result still ends
        // the processing state of a popup that is already closing.
        _actionProcessing = false;
        if (_isDismissing) return;
        _dismissTimer.Stop();

        // One animation object is applied to both the paste button and the action panel below; the
        // layout is swapped in its Completed handler.
        var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(80)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };
        fadeOut.Completed += (_, _) =>
        {
            Separator.Visibility = Visibility.Collapsed;
            CopyButton.Visibility = Visibility.Collapsed;
            CutButton.Visibility = Visibility.Collapsed;
            Separator2.Visibility = Visibility.Collapsed;
            PasteButton.Visibility = Visibility.Collapsed;

            // All action buttons are removed, so the result state has nothing left to click.
            ActionPanel.Children.Clear();

            StatusIcon.Visibility = Visibility.Visible;
            StatusText.Visibility = Visibility.Visible;
            StatusIcon.Text = success ? "✓" : "✗";
            StatusIcon.Foreground = success ? _successBrush : _failureBrush;
            StatusText.Text = message;
            StatusText.Foreground = success ? _successBrush : _failureBrush;

            var resultFadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            StatusIcon.BeginAnimation(OpacityProperty, resultFadeIn);

            // The 2-second close starts only after the swap, so the message gets its full time on
            // screen.
            _dismissTimer.Interval = DismissAfterActionResult;
            _dismissTimer.Start();
        };

        PasteButton.BeginAnimation(OpacityProperty, fadeOut);
        ActionPanel.BeginAnimation(OpacityProperty, fadeOut);
    }

    /// <summary>
    /// Closes without animation, for example when a new popup must replace this one. Pending timers
    /// are stopped so that none of them fires against a closed window.
    /// </summary>
    public void DismissImmediately()
    {
        _dismissTimer.Stop();
        _flyoutDismissTimer?.Stop();
        _flyoutDismissTimer = null;
        _actionProcessing = false;
        _isDismissing = true;
        try
        {
            // Passing null to BeginAnimation removes the running animation, so entry or exit
            // animations stop driving the properties before Close.
            RootBorder.BeginAnimation(OpacityProperty, null);
            PopupScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            PopupScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            PopupTranslate.BeginAnimation(TranslateTransform.YProperty, null);
            Close();
        }
        catch { }
        // Raised even if Close threw, and before ClearEventHandlers; in the other order, the host
        // would never hear about the dismissal.
        Dismissed?.Invoke();
        ClearEventHandlers();
    }

    /// <summary>
    /// Detaches the host's handlers so that late timer ticks or clicks on this window reach no one.
    /// </summary>
    public void ClearEventHandlers()
    {
        PasteRequested = null;
        CopyRequested = null;
        CutRequested = null;
        ActionRequested = null;
        Dismissed = null;
    }

    /// <summary>
    /// Rebuilds the action area from scratch: a separator, then pinned buttons, then the "…"
    /// button. Example: five actions, one named "Copy" and one unavailable, leave three; those
    /// three go into both the pinned check and the flyout.
    /// </summary>
    private void PopulateActions(IReadOnlyCollection<IAction>? actions)
    {
        ActionPanel.Children.Clear();
        if (actions == null || actions.Count == 0) return;

        // "Copy" is dropped because the strip has its own Copy button. A contextual action is kept
        // when no text is known or when it says the text is relevant.
        var filteredActions = actions
            .Where(a => a.Name != "Copy")
            .Where(a => a.IsAvailable())
            .Where(a => a is not IContextualAction ca || _selectedText == null || ca.IsRelevantFor(_selectedText))
            .ToList();

        // If nothing survives the filter, no separator and no "…" button are added, so the panel
        // stays empty.
        if (filteredActions.Count == 0) return;

        AddActionSeparator();
        AddPinnedActionButtons(filteredActions);
        AddExpandArrowButton(filteredActions);
    }

    /// <summary>
    /// Adds one accent-coloured icon button for each pinned name, in PinnedActionIds order. Pinned
    /// names whose action was filtered out are skipped.
    /// </summary>
    private void AddPinnedActionButtons(List<IAction> filteredActions)
    {
        if (PinnedActionIds.Count == 0) return;
        // ToDictionary throws on duplicate keys, so action names must be unique among the filtered
        // actions.
        var lookup = filteredActions.ToDictionary(a => a.Name, a => a);
        foreach (var pinnedName in PinnedActionIds)
        {
            if (!lookup.TryGetValue(pinnedName, out var action)) continue;
            // Shows the icon only; the action name appears in the tooltip.
            var icon = ActionIcons.GetValueOrDefault(action.IconName, "•");
            var btn = new Button
            {
                Content = new TextBlock
                {
                    Text = icon,
                    FontSize = 14,
                    TextAlignment = TextAlignment.Center,
                    Foreground = _accentBrush,
                    VerticalAlignment = VerticalAlignment.Center
                },
                Style = (Style)FindResource("ActionBtn"),
                Foreground = _accentBrush,
                Background = Brushes.Transparent,
                ToolTip = action.Name + " (pinned — right-click to unpin)",
                Padding = new Thickness(8, 5, 8, 5),
                Tag = action
            };
            SetupButtonHoverEffects(btn);
            var captured = action;
            // A pinned click marks the action as processing and stops the close timer. Unlike a
            // flyout click, it shows no "Processing…" state and starts no watchdog, so the strip
            // stays as it is until ShowActionResult arrives.
            btn.Click += (_, _) =>
            {
                _actionProcessing = true;
                _dismissTimer.Stop();
                ActionRequested?.Invoke(captured);
            };
            // Marked handled so the right-click goes no further. The popup leaves the actual pin
            // change to the host.
            btn.MouseRightButtonUp += (_, e) =>
            {
                e.Handled = true;
                PinToggleRequested?.Invoke(captured.Name);
            };
            ActionPanel.Children.Add(btn);
        }
    }

    /// <summary>
    /// Its 0.4 opacity matches the value AnimateButtonsStaggered fades separators to, so the
    /// separator looks the same with or without the entry animation.
    /// </summary>
    private void AddActionSeparator()
    {
        var separator = new Border
        {
            Width = 1, Height = 16,
            Background = _sepBrush,
            Margin = new Thickness(6, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.4
        };
        ActionPanel.Children.Add(separator);
    }

    /// <summary>
    /// Adds an "…" expand button to the action panel that opens a flyout popup
    /// with all available actions, a search box and keyboard navigation.
    /// Actions are sorted by popularity (invocation count).
    /// </summary>
    private void AddExpandArrowButton(List<IAction> allActions)
    {
        // Sort by popularity (invocation count descending) if we have counts
        if (ActionInvocationCounts.Count > 0 && ActionInvocationCounts.Values.Any(c => c >= UserSettings.FlyoutUsageSortThreshold))
        {
            // Names with no recorded count sort as 0, and ties fall back to a case-insensitive
            // name order. Example: if Hash has 4 calls and that reaches the threshold, while Sort
            // has 1, Hash comes first, then Sort, then the rest A–Z. The order is fixed when the
            // button is built.
            allActions = allActions.OrderByDescending(a => ActionInvocationCounts.GetValueOrDefault(a.Name, 0))
                                  .ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
                                  .ToList();
        }

        // Ordinal comparison, so only an exact name match gets the pin marker in the flyout.
        var pinnedSet = new HashSet<string>(PinnedActionIds, StringComparer.Ordinal);
        var expandBtn = new Button
        {
            Content = "…",
            Style = (Style)FindResource("ActionBtn"),
            Foreground = _textBrush,
            Background = Brushes.Transparent,
            ToolTip = $"{allActions.Count} actions",
            Padding = new Thickness(10, 5, 10, 5),
            FontSize = 15
        };
        SetupButtonHoverEffects(expandBtn);

        // Every click builds a new Popup and new item buttons; nothing is reused from an earlier
        // flyout.
        expandBtn.Click += (_, _) =>
        {
            _dismissTimer.Stop();
            _flyoutOpen = true;

            // With StaysOpen=true, clicks outside do not close the flyout. It closes through its
            // own 2-second timer, Escape, choosing an item, or right-clicking to pin.
            var popup = new Popup
            {
                PlacementTarget = expandBtn,
                Placement = PlacementMode.Top,
                StaysOpen = true,
                AllowsTransparency = true,
            };

            var flyoutPanel = new StackPanel { Orientation = Orientation.Vertical };
            TextBox? searchBox = null;

            // The search row appears only for lists of six or more actions. Shorter lists rely on
            // arrow keys sent to the focused border.
            if (allActions.Count >= 6)
            {
                var searchRow = new Grid { Margin = new Thickness(10, 8, 10, 4) };
                searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var searchIcon = new TextBlock
                {
                    Text = "\uE721",
                    FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                    FontSize = 14,
                    Foreground = _textBrush,
                    Opacity = 0.6,
                    Margin = new Thickness(2, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(searchIcon, 0);
                searchRow.Children.Add(searchIcon);

                searchBox = new TextBox
                {
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Foreground = _textHoverBrush,
                    CaretBrush = _accentBrush,
                    FontSize = 14,
                    FontFamily = new System.Windows.Media.FontFamily("pack://application:,,,/Resources/Fonts/#General Sans, Segoe UI Variable Text, Segoe UI"),
                    Tag = "Find an action…",
                    Padding = new Thickness(0, 6, 0, 6)
                };
                Grid.SetColumn(searchBox, 1);
                searchRow.Children.Add(searchBox);
                flyoutPanel.Children.Add(searchRow);

                flyoutPanel.Children.Add(new Border
                {
                    Height = 1, Background = _sepBrush, Opacity = 0.5,
                    Margin = new Thickness(0, 4, 0, 4)
                });
            }

            // Rounded popup background
            var pBg = (Color)ColorConverter.ConvertFromString(_colors.Background);
            var pBorder = (Color)ColorConverter.ConvertFromString(_colors.Border);
            // Focusable so that the border itself can take keyboard focus and receive KeyDown when
            // there is no search box.
            var border = new Border
            {
                Background = new SolidColorBrush(pBg),
                BorderBrush = new SolidColorBrush(pBorder),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(0, 6, 0, 0),
                Child = flyoutPanel,
                Focusable = true,
                Width = 300,
                Effect = new DropShadowEffect
                {
                    ShadowDepth = 8, BlurRadius = 24,
                    Color = Color.FromRgb(0, 0, 0),
                    Opacity = 0.35, Direction = 270
                }
            };

            // Flyout dismiss timer — stopped while the mouse is inside the flyout
            _flyoutDismissTimer?.Stop();
            _flyoutDismissTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            // The closures capture this local copy rather than the field, so a later flyout that
            // replaces the field can't redirect this flyout's handlers.
            var flyoutDismissTimer = _flyoutDismissTimer;
            flyoutDismissTimer.Tick += (_, _) =>
            {
                flyoutDismissTimer.Stop();
                if (popup.IsOpen) popup.IsOpen = false;
            };

            // Keep popup alive while mouse is anywhere inside it
            border.MouseEnter += (_, _) => { flyoutDismissTimer.Stop(); };
            border.MouseLeave += (_, _) => { flyoutDismissTimer.Start(); };

            // Indexes into flyoutButtons, which holds every item, including ones hidden by the
            // filter. A value of -1 means nothing is selected.
            int flyoutSelectedIndex = -1;
            var flyoutButtons = new List<Button>();
            var accentColor = _accentBrush.Color;
            // An alpha of 28 out of 255 gives about an 11% accent tint behind each icon tile.
            var flyoutActiveBg = Color.FromArgb(28, accentColor.R, accentColor.G, accentColor.B);

            int flyoutIndex = 0;
            // Each item is a three-column grid: icon tile, name, and a pin marker that is added
            // only for pinned actions.
            foreach (var action in allActions)
            {
                var icon = ActionIcons.GetValueOrDefault(action.IconName, "•");

                var item = new Grid { VerticalAlignment = VerticalAlignment.Center };
                item.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                item.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                item.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var iconBorder = new Border
                {
                    Width = 26, Height = 26,
                    CornerRadius = new CornerRadius(6),
                    Background = new SolidColorBrush(flyoutActiveBg),
                    Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = icon,
                        FontSize = 14,
                        FontWeight = FontWeights.Medium,
                        Foreground = _accentBrush,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                Grid.SetColumn(iconBorder, 0);
                item.Children.Add(iconBorder);

                var nameText = new TextBlock
                {
                    Text = action.Name,
                    FontSize = 13,
                    FontWeight = FontWeights.Medium,
                    FontFamily = new System.Windows.Media.FontFamily("pack://application:,,,/Resources/Fonts/#General Sans, Segoe UI Variable Text, Segoe UI"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = _textHoverBrush
                };
                Grid.SetColumn(nameText, 1);
                item.Children.Add(nameText);

                // Items start invisible and are faded in below with a stagger. Tag holds the
                // IAction that filtering and Enter read back.
                var btn = new Button
                {
                    Content = item,
                    Style = (Style)FindResource("ActionBtn"),
                    Foreground = _textHoverBrush,
                    Background = Brushes.Transparent,
                    ToolTip = action.Description,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(8, 5, 10, 5),
                    Margin = new Thickness(5, 1, 5, 1),
                    Tag = action,
                    Opacity = 0
                };

                // The marker goes in the third column, which stays empty for actions that aren't
                // pinned.
                if (pinnedSet.Contains(action.Name))
                {
                    var pinIcon = new TextBlock
                    {
                        Text = "\uE840",
                        FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                        FontSize = 13,
                        Foreground = _accentBrush,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(8, 0, 4, 0)
                    };
                    Grid.SetColumn(pinIcon, 2);
                    item.Children.Add(pinIcon);
                }

                SetupFlyoutItemHover(btn);

                var capturedAction = action;
                // Right-click asks the host to toggle the pin and closes the flyout. Closed then
                // starts the 1-second close, since no action is processing.
                btn.MouseRightButtonUp += (_, e) =>
                {
                    e.Handled = true;
                    PinToggleRequested?.Invoke(capturedAction.Name);
                    flyoutDismissTimer?.Stop();
                    popup.IsOpen = false;
                };

                // A click either opens the clipboard-history list in place, keeping the flyout
                // open with its timer stopped, or runs the action with the full processing
                // display.
                btn.Click += (_, _) =>
                {
                    // The match is on the display name, so renaming that action removes the
                    // history list.
                    if (capturedAction.Name == "Clipboard History" && ClipboardHistorySource != null)
                    {
                        flyoutDismissTimer.Stop();
                        ShowClipboardHistoryDrilldown(popup, border, flyoutDismissTimer);
                    }
                    else
                    {
                        // Whether popup.Closed runs during the IsOpen change or later, the close
                        // timer ends up stopped: either the Stop a few lines down cancels it, or
                        // the processing flag keeps Closed from starting it.
                        flyoutDismissTimer.Stop();
                        popup.IsOpen = false;
                        _actionProcessing = true;
                        _dismissTimer.Stop();
                        StartProcessingWatchdog();
                        StatusIcon.Visibility = Visibility.Visible;
                        StatusIcon.Text = "⋯";
                        StatusIcon.Foreground = _accentBrush;
                        StatusText.Visibility = Visibility.Visible;
                        StatusText.Text = "Processing…";
                        StatusText.Foreground = _textBrush;
                        Separator.Visibility = Visibility.Collapsed;
                        CopyButton.Visibility = Visibility.Collapsed;
                        CutButton.Visibility = Visibility.Collapsed;
                        Separator2.Visibility = Visibility.Collapsed;
                        PasteButton.Visibility = Visibility.Collapsed;
                        ActionPanel.Children.Clear();
                        ActionRequested?.Invoke(capturedAction);
                    }
                };

                flyoutPanel.Children.Add(btn);
                flyoutButtons.Add(btn);

                // Example: at 30 ms per item, the sixth item (index 5) starts at 150 ms and is
                // fully shown at 300 ms.
                var staggerDelay = TimeSpan.FromMilliseconds(flyoutIndex * 30);
                var itemFade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150))
                {
                    BeginTime = staggerDelay,
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                btn.BeginAnimation(OpacityProperty, itemFade);
                flyoutIndex++;
            }

            flyoutPanel.Children.Add(new Border
            {
                Height = 1, Background = _sepBrush, Opacity = 0.5,
                Margin = new Thickness(0, 4, 0, 0)
            });
            var shortcutHint = new TextBlock
            {
                Text = "⏎  Run    →  Pin    Esc  Close",
                FontFamily = new System.Windows.Media.FontFamily("pack://application:,,,/Resources/Fonts/#General Sans, Segoe UI Variable Text, Segoe UI"),
                FontSize = 11,
                Foreground = _textBrush,
                Opacity = 0.7,
                Margin = new Thickness(14, 8, 14, 8)
            };
            flyoutPanel.Children.Add(shortcutHint);

            // Runs on every keystroke. It clears the keyboard selection and its highlight, then
            // shows each item whose name contains the filter, ignoring case. Example: "sh" keeps
            // "Hash" and hides "Sort"; blank text shows everything.
            void FilterButtons(string filter)
            {
                flyoutSelectedIndex = -1;
                foreach (var btn in flyoutButtons)
                {
                    if (btn.Tag is IAction action)
                    {
                        bool visible = string.IsNullOrWhiteSpace(filter) ||
                                     action.Name.Contains(filter, StringComparison.OrdinalIgnoreCase);
                        btn.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                        btn.Background = Brushes.Transparent;
                        btn.Foreground = _textBrush;
                    }
                }
            }

            if (searchBox != null)
            {
                searchBox.TextChanged += (_, _) => FilterButtons(searchBox.Text);
                // PreviewKeyDown sees the key before the TextBox handles it, so arrows and Enter
                // can drive the list while typing goes to the filter.
                searchBox.PreviewKeyDown += (_, keyArgs) =>
                {
                    // Escape is checked before counting visible items, so it closes the flyout
                    // even when the filter hides everything.
                    if (keyArgs.Key == Key.Escape)
                    {
                        popup.IsOpen = false;
                        keyArgs.Handled = true;
                        return;
                    }
                    // Navigation works over the visible items only. Positions are converted
                    // between the visible list and flyoutButtons on each key.
                    var visible = flyoutButtons.Where(b => b.Visibility == Visibility.Visible).ToList();
                    if (visible.Count == 0) return;
                    if (keyArgs.Key == Key.Down || keyArgs.Key == Key.Up)
                    {
                        if (flyoutSelectedIndex >= 0 && flyoutSelectedIndex < flyoutButtons.Count)
                        {
                            flyoutButtons[flyoutSelectedIndex].Background = Brushes.Transparent;
                            flyoutButtons[flyoutSelectedIndex].Foreground = _textBrush;
                        }
                        var curVisibleIndex = visible.FindIndex(b => b == (flyoutSelectedIndex >= 0 ? flyoutButtons[flyoutSelectedIndex] : null));
                        // Wraps both ways. Example: with four visible items and the third selected
                        // (index 2), Down goes to 3 and then to 0; Up from 0 goes to 3. With
                        // nothing selected, Down picks the first item and Up the last.
                        curVisibleIndex = keyArgs.Key == Key.Down
                            ? (curVisibleIndex < 0 ? 0 : (curVisibleIndex + 1) % visible.Count)
                            : (curVisibleIndex <= 0 ? visible.Count - 1 : curVisibleIndex - 1);
                        // The stored index is in terms of the full button list, so the next key
                        // can find and un-highlight this button even after the filter changes.
                        flyoutSelectedIndex = flyoutButtons.IndexOf(visible[curVisibleIndex]);
                        var selColor = _accentBrush.Color;
                        // An alpha of 72 makes keyboard selection stronger than the 48 hover tint,
                        // so the two can be told apart.
                        flyoutButtons[flyoutSelectedIndex].Background = new SolidColorBrush(Color.FromArgb(72, selColor.R, selColor.G, selColor.B));
                        flyoutButtons[flyoutSelectedIndex].Foreground = _textHoverBrush;
                        flyoutDismissTimer?.Stop();
                        keyArgs.Handled = true;
                        return;
                    }
                    if (keyArgs.Key == Key.Return)
                    {
                        // Enter with nothing selected runs the first visible match. This path
                        // raises the action directly, without the "Processing…" state or the
                        // watchdog; like a pinned action it is marked as processing before the
                        // flyout closes, so closing does not start the close timer.
                        if (flyoutSelectedIndex < 0 && visible.Count > 0) flyoutSelectedIndex = flyoutButtons.IndexOf(visible[0]);
                        if (flyoutSelectedIndex >= 0 && flyoutSelectedIndex < flyoutButtons.Count)
                        {
                            if (flyoutButtons[flyoutSelectedIndex].Tag is IAction action)
                            {
                                flyoutDismissTimer?.Stop();
                                _actionProcessing = true;
                                _dismissTimer.Stop();
                                popup.IsOpen = false;
                                ActionRequested?.Invoke(action);
                                keyArgs.Handled = true;
                                return;
                            }
                        }
                    }
                };
            }

            // Handles keys when the border has focus, and keys that bubble up unhandled from the
            // search box. Enter here needs an explicit arrow selection; it does not pick the first
            // match.
            border.KeyDown += (_, keyArgs) =>
            {
                // An empty list returns before any key is checked, Escape included.
                if (flyoutButtons.Count == 0) return;
                if (keyArgs.Key == Key.Escape)
                {
                    popup.IsOpen = false;
                    keyArgs.Handled = true;
                    return;
                }
                if (keyArgs.Key == Key.Down || keyArgs.Key == Key.Up)
                {
                    var visible = flyoutButtons.Where(b => b.Visibility == Visibility.Visible).ToList();
                    if (visible.Count == 0) return;
                    if (flyoutSelectedIndex >= 0 && flyoutSelectedIndex < flyoutButtons.Count)
                    {
                        flyoutButtons[flyoutSelectedIndex].Background = Brushes.Transparent;
                        flyoutButtons[flyoutSelectedIndex].Foreground = _textBrush;
                    }
                    var curVisibleIndex = visible.FindIndex(b => b == (flyoutSelectedIndex >= 0 ? flyoutButtons[flyoutSelectedIndex] : null));
                    curVisibleIndex = keyArgs.Key == Key.Down
                        ? (curVisibleIndex < 0 ? 0 : (curVisibleIndex + 1) % visible.Count)
                        : (curVisibleIndex <= 0 ? visible.Count - 1 : curVisibleIndex - 1);
                    flyoutSelectedIndex = flyoutButtons.IndexOf(visible[curVisibleIndex]);
                    var selColor = _accentBrush.Color;
                    flyoutButtons[flyoutSelectedIndex].Background = new SolidColorBrush(Color.FromArgb(72, selColor.R, selColor.G, selColor.B));
                    flyoutButtons[flyoutSelectedIndex].Foreground = _textHoverBrush;
                    flyoutDismissTimer?.Stop();
                    keyArgs.Handled = true;
                }
                else if (keyArgs.Key == Key.Return && flyoutSelectedIndex >= 0 && flyoutSelectedIndex < flyoutButtons.Count)
                {
                    // Same run path as Enter in the search box: processing is marked first, then
                    // the flyout closes, then the action is raised.
                    if (flyoutButtons[flyoutSelectedIndex].Tag is IAction action)
                    {
                        flyoutDismissTimer?.Stop();
                        _actionProcessing = true;
                        _dismissTimer.Stop();
                        popup.IsOpen = false;
                        ActionRequested?.Invoke(action);
                        keyArgs.Handled = true;
                    }
                }
            };

            popup.Child = border;
            // Every way of closing lands here. It ends the flyout state and, unless an action is
            // running, gives the strip 1 second before closing; the tick still waits if the mouse
            // is over the strip.
            popup.Closed += (_, _) =>
            {
                _flyoutOpen = false;
                flyoutDismissTimer?.Stop();
                if (!_actionProcessing)
                {
                    _dismissTimer.Interval = DismissAfterFlyoutClose;
                    _dismissTimer.Start();
                }
            };
            // The 2-second flyout timer starts right away, so a flyout the mouse never enters
            // closes by itself.
            popup.IsOpen = true;
            flyoutDismissTimer.Start();

            // Focus goes to the search box when there is one, so typing filters at once; otherwise
            // to the border, so arrow keys reach its KeyDown.
            if (searchBox != null)
            {
                searchBox.Focus();
                Keyboard.Focus(searchBox);
            }
            else
            {
                border.Focus();
                Keyboard.Focus(border);
            }
        };

        ActionPanel.Children.Add(expandBtn);
    }

    /// <summary>Sets up hover effects for flyout action items with animated color transitions.</summary>
    private void SetupFlyoutItemHover(Button btn)
    {
        // Each item gets its own brush, so animating one item's hover colour doesn't tint the
        // others.
        var bgBrush = new SolidColorBrush(Colors.Transparent);
        btn.Background = bgBrush;

        var accentColor = _accentBrush.Color;
        var hoverColor = Color.FromArgb(48, accentColor.R, accentColor.G, accentColor.B); // 19% accent tint

        btn.MouseEnter += (_, _) =>
        {
            // The search filter and keyboard selection replace the background, so the hover
            // brush is put back before it is animated.
            btn.Background = bgBrush;
            bgBrush.BeginAnimation(SolidColorBrush.ColorProperty,
                new ColorAnimation(hoverColor, FlyoutHoverDuration)
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });
            btn.Foreground = _textHoverBrush;
        };
        // Fades back to transparent and restores the normal text colour. A keyboard selection on
        // this item is not put back.
        btn.MouseLeave += (_, _) =>
        {
            bgBrush.BeginAnimation(SolidColorBrush.ColorProperty,
                new ColorAnimation(Colors.Transparent, FlyoutHoverDuration)
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
                });
            btn.Foreground = _textBrush;
        };
    }

    /// <summary>Replaces the flyout content with clipboard history entries, clickable to copy.</summary>
    private void ShowClipboardHistoryDrilldown(Popup parentPopup, Border parentBorder, DispatcherTimer? parentDismissTimer)
    {
        // With no history, or no source, the current flyout list is cleared and replaced by a
        // single message, and the method returns without building the list.
        var entries = ClipboardHistorySource?.GetAll();
        if (entries == null || entries.Count == 0)
        {
            var emptyText = new TextBlock
            {
                Text = "  No clipboard history yet",
                FontSize = 12,
                Foreground = _sepBrush,
                Margin = new Thickness(10, 6, 10, 6),
                FontFamily = new System.Windows.Media.FontFamily("pack://application:,,,/Resources/Fonts/#General Sans, Segoe UI Variable Text, Segoe UI")
            };
            if (parentBorder.Child is StackPanel sp)
            {
                sp.Children.Clear();
                sp.Children.Add(emptyText);
            }
            return;
        }

        var flyoutPanel = new StackPanel { Orientation = Orientation.Vertical, MinWidth = 220 };

        var headerRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(4, 2, 4, 6)
        };
        var backBtn = new Button
        {
            Content = "◀ Back",
            FontSize = 11,
            Foreground = _accentBrush,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            Padding = new Thickness(4, 2, 8, 2)
        };
        headerRow.Children.Add(backBtn);
        headerRow.Children.Add(new TextBlock
        {
            Text = "Clipboard History",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = _textBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        });
        flyoutPanel.Children.Add(headerRow);

        flyoutPanel.Children.Add(new Border
        {
            Height = 1, Background = _sepBrush, Opacity = 0.3,
            Margin = new Thickness(4, 0, 4, 4)
        });

        // The panel that was showing is kept so Back can put it back unchanged, with its handlers
        // still attached.
        var originalChild = parentBorder.Child;

        int idx = 0;
        // Shows at most the first ten entries, in the order GetAll returns them.
        foreach (var entry in entries.Take(10))
        {
            var preview = entry.Preview;
            // The tooltip shows at most 200 characters. Example: a 350-character entry shows its
            // first 200 followed by "...".
            var entryBtn = new Button
            {
                Content = preview,
                Style = (Style)FindResource("ActionBtn"),
                Foreground = _textBrush,
                Background = Brushes.Transparent,
                ToolTip = entry.Text.Length > 200 ? entry.Text[..200] + "..." : entry.Text,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(10, 6, 12, 6),
                FontSize = 12,
                Tag = entry.Text,
                Opacity = 0
            };
            SetupFlyoutItemHover(entryBtn);

            // Closes the flyout, writes the entry to the clipboard directly and reports through
            // ShowActionResult. That call stops the 1-second close started by popup.Closed, and
            // then restarts the timer with 2 seconds.
            entryBtn.Click += (_, _) =>
            {
                parentDismissTimer?.Stop();
                parentPopup.IsOpen = false;
                // Clipboard access can throw when another process holds it; that failure is
                // shown instead of the success message.
                bool copied = true;
                try { System.Windows.Clipboard.SetText(entry.Text); } catch { copied = false; }
                ShowActionResult(copied, copied ? "Copied from history" : "Clipboard is busy — try again");
            };

            flyoutPanel.Children.Add(entryBtn);

            var staggerDelay = TimeSpan.FromMilliseconds(idx * 25);
            var itemFade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120))
            {
                BeginTime = staggerDelay,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            entryBtn.BeginAnimation(OpacityProperty, itemFade);

            idx++;
        }

        // Puts the original action list back. The list's keyboard state and filter text are as
        // they were left.
        backBtn.Click += (_, _) =>
        {
            parentBorder.Child = originalChild;
        };

        // Swaps content inside the same border, so the popup, its placement and its mouse and key
        // handlers stay in place.
        parentBorder.Child = flyoutPanel;
    }

    /// <summary>
    /// Adds hover colour and press-scale feedback to a strip button. Every handler does nothing
    /// once the popup is dismissing.
    /// </summary>
    private void SetupButtonHoverEffects(Button btn)
    {
        btn.MouseEnter += (_, _) =>
        {
            if (_isDismissing) return;
            // A fresh brush is made on each enter, so the animation never changes _buttonBgBrush,
            // which other buttons share.
            var solidBrush = new SolidColorBrush(_buttonBgBrush.Color);
            btn.Background = solidBrush;
            solidBrush.BeginAnimation(SolidColorBrush.ColorProperty,
                new ColorAnimation(_buttonHoverBrush.Color, HoverTransitionDuration)
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });
            btn.Foreground = _textHoverBrush;
        };
        btn.MouseLeave += (_, _) =>
        {
            if (_isDismissing) return;
            // Leave animates whatever brush the button holds now. That is normally the one made on
            // enter.
            if (btn.Background is SolidColorBrush brush)
            {
                brush.BeginAnimation(SolidColorBrush.ColorProperty,
                    new ColorAnimation(_buttonBgBrush.Color, HoverTransitionDuration)
                    {
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
                    });
            }
            btn.Foreground = _textBrush;
        };
        // The press shrinks to 93% in 80 ms and the release grows back. Both go through
        // EnsureMutableScaleTransform because the button may hold a frozen transform.
        btn.PreviewMouseLeftButtonDown += (_, _) =>
        {
            if (_isDismissing) return;
            var scale = EnsureMutableScaleTransform(btn);
            var pressAnim = new DoubleAnimation(1, 0.93, PressScaleDuration)
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, pressAnim);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, pressAnim);
        };
        btn.PreviewMouseLeftButtonUp += (_, _) =>
        {
            if (_isDismissing) return;
            var scale = EnsureMutableScaleTransform(btn);
            var releaseAnim = new DoubleAnimation(0.93, 1, PressScaleDuration)
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, releaseAnim);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, releaseAnim);
        };
    }

    private static void AnimateButtonPress(Button btn, Action onComplete)
    {
        var scale = EnsureMutableScaleTransform(btn);
        var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
        var pressDown = new DoubleAnimation(1, 0.88, TimeSpan.FromMilliseconds(50))
            { EasingFunction = ease };
        pressDown.Completed += (_, _) =>
        {
            var bounceBack = new DoubleAnimation(0.88, 1, TimeSpan.FromMilliseconds(70))
                { EasingFunction = ease };
            bounceBack.Completed += (_, _) => onComplete();
            var s = EnsureMutableScaleTransform(btn);
            s.BeginAnimation(ScaleTransform.ScaleXProperty, bounceBack);
            s.BeginAnimation(ScaleTransform.ScaleYProperty, bounceBack);
        };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, pressDown);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, pressDown);
    }

    /// <summary>
    /// The window is shown off-screen and transparent first, so layout can measure it before the
    /// real position is worked out from its size.
    /// </summary>
    private void ShowAtPosition(int screenX, int screenY)
    {
        Left = -9999;
        Top = -9999;
        Opacity = 0;
        Show();

        double dpiScaleX = 1, dpiScaleY = 1;
        try
        {
            // The DPI is taken from the monitor under the target point, not the window's current
            // monitor, because the window is still parked off-screen.
            var hMonitor = NativeMethods.MonitorFromPoint(
                new NativeMethods.POINT { X = screenX, Y = screenY },
                NativeMethods.MONITOR_DEFAULTTONEAREST);
            if (hMonitor != nint.Zero &&
                NativeMethods.GetDpiForMonitor(hMonitor, 0, out uint dpiX, out uint dpiY) == 0)
            {
                // A result of 0 means success. Example: 144 DPI gives a scale of 96/144 ≈ 0.667,
                // and 96 DPI gives 1.
                dpiScaleX = 96.0 / dpiX;
                dpiScaleY = 96.0 / dpiY;
            }
            else
            {
                // When the monitor lookup fails, the window's own device-to-WPF transform is used;
                // its M11 and M22 are the horizontal and vertical scale factors.
                var source = PresentationSource.FromVisual(this);
                if (source?.CompositionTarget != null)
                {
                    dpiScaleX = source.CompositionTarget.TransformFromDevice.M11;
                    dpiScaleY = source.CompositionTarget.TransformFromDevice.M22;
                }
            }
        }
        catch
        {
            var source = PresentationSource.FromVisual(this);
            if (source?.CompositionTarget != null)
            {
                dpiScaleX = source.CompositionTarget.TransformFromDevice.M11;
                dpiScaleY = source.CompositionTarget.TransformFromDevice.M22;
            }
        }

        // Forces a measure and arrange, so ActualWidth and ActualHeight reflect the content just
        // set.
        UpdateLayout();

        // If layout still reports zero, a 200×40 size is assumed. SystemParameters.WorkArea is the
        // primary display's work area.
        var (x, y) = PopupPositioner.Calculate(
            screenX, screenY, dpiScaleX, dpiScaleY,
            ActualWidth > 0 ? ActualWidth : 200,
            ActualHeight > 0 ? ActualHeight : 40,
            SystemParameters.WorkArea);

        Left = x;
        Top = y;

        FadeIn();
    }

    // ---- Button Handlers ----

    private async void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        // The handler is async void, so the catch keeps exceptions from HandleCopyOrCut out of the
        // dispatcher.
        try
        {
            await HandleCopyOrCut("✓", "Copied", () => CopyRequested?.Invoke());
        }
        catch (Exception) { }
    }

    private async void CutButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await HandleCopyOrCut("✂", "Cut", () => CutRequested?.Invoke());
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Shared by Copy and Cut. It shows the done status, raises the request, then either reveals
    /// the selection's actions for 1.75 seconds or clears the action area and closes after 0.4
    /// seconds.
    /// </summary>
    private async Task HandleCopyOrCut(string icon, string label, Action requestAction)
    {
        // A second click before the first finishes is ignored.
        if (_actionFired) return;
        _actionFired = true;
        StatusIcon.Visibility = Visibility.Visible;
        StatusIcon.Text = icon;
        StatusIcon.Foreground = _iconBrush;
        StatusText.Visibility = Visibility.Visible;
        StatusText.Text = label;
        StatusText.Foreground = _textBrush;
        CopyButton.Visibility = Visibility.Collapsed;
        CutButton.Visibility = Visibility.Collapsed;
        Separator2.Visibility = Visibility.Collapsed;
        PasteButton.Visibility = Visibility.Collapsed;

        // Raised after the status is shown, so the user sees the change even if the host takes
        // time.
        requestAction();

        if (_pendingActions != null && _pendingActions.Count > 0)
        {
            // The 80 ms pause gives the copy raised just above time to reach the clipboard before
            // it is read.
            await Task.Delay(80);
            // If reading fails, _selectedText keeps its earlier value and the filter uses that
            // instead.
            try { _selectedText = System.Windows.Clipboard.GetText(); } catch { }
            Separator.Visibility = Visibility.Visible;
            PopulateActions(_pendingActions);
            _pendingActions = null;
            // Reset here so a later Copy or Cut click is handled again. The no-actions branch
            // leaves the flag set.
            _actionFired = false;
            _dismissTimer.Stop();
            _dismissTimer.Interval = DismissAfterCopyClickWithActions;
            _dismissTimer.Start();
        }
        else
        {
            // No actions are pending, so the separator and any action buttons shown earlier are
            // removed.
            Separator.Visibility = Visibility.Collapsed;
            ActionPanel.Children.Clear();
            _dismissTimer.Stop();
            _dismissTimer.Interval = DismissAfterCopyClick;
            _dismissTimer.Start();
        }
    }

    /// <summary>
    /// Starts the fade-out at once and raises PasteRequested 50 ms later. The paste therefore
    /// happens while the 160 ms fade is running, and Dismissed comes after it.
    /// </summary>
    private void PasteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_actionFired) return;
        _actionFired = true;
        _dismissTimer.Stop();

        // FadeOutAndClose sets the dismissing latch, which also stops the close timer from running
        // it a second time.
        FadeOutAndClose();

        // The paste timer is local and stops itself after one tick, so it raises PasteRequested
        // once.
        var pasteTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        pasteTimer.Tick += (_, _) =>
        {
            pasteTimer.Stop();
            PasteRequested?.Invoke();
        };
        pasteTimer.Start();
    }

    // ---- Animation ----

    private void FadeIn()
    {
        // The window becomes opaque now because ShowAtPosition had hidden it; RootBorder then
        // fades up from 0, so nothing appears before the animation.
        Opacity = 1;

        // BackEase with amplitude 0.3 slightly overshoots, so the strip grows a little past full
        // size and settles back.
        var backEase = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 };
        var cubicEase = new CubicEase { EasingMode = EasingMode.EaseOut };

        var fadeAnim = new DoubleAnimation(0, 1, FadeInDuration) { EasingFunction = cubicEase };
        RootBorder.BeginAnimation(OpacityProperty, fadeAnim);

        var scaleAnim = new DoubleAnimation(0.92, 1, FadeInDuration) { EasingFunction = backEase };
        PopupScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
        PopupScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnim);

        // The strip slides up 6 units into place at the same time as it fades and scales.
        var slideAnim = new DoubleAnimation(6, 0, FadeInDuration) { EasingFunction = backEase };
        PopupTranslate.BeginAnimation(TranslateTransform.YProperty, slideAnim);

        // The status icon starts 60 ms after the strip, so it appears once the frame is mostly
        // visible.
        var statusFadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180))
        {
            BeginTime = TimeSpan.FromMilliseconds(60),
            EasingFunction = cubicEase
        };
        StatusIcon.BeginAnimation(OpacityProperty, statusFadeIn);

        AnimateButtonsStaggered();
    }

    /// <summary>
    /// Gives each visible button a slot in order: Copy, Cut, Paste, then the action panel. Example:
    /// Copy and Cut visible and the panel holding a separator, a pinned button and "…" gives Copy
    /// at 60 ms, Cut at 100 ms, the separator at 130 ms, the pin at 140 ms and "…" at 180 ms.
    /// </summary>
    private void AnimateButtonsStaggered()
    {
        var entryEase = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.2 };
        int index = 0;

        if (CopyButton.Visibility == Visibility.Visible)
        {
            AnimateButtonEntry(CopyButton, index, entryEase);
            index++;
        }

        if (CutButton.Visibility == Visibility.Visible)
        {
            AnimateButtonEntry(CutButton, index, entryEase);
            index++;
        }

        if (PasteButton.Visibility == Visibility.Visible)
        {
            AnimateButtonEntry(PasteButton, index, entryEase);
            index++;
        }

        // Separators do not take a slot; they start 10 ms before the next button would.
        foreach (var child in ActionPanel.Children)
        {
            if (child is Button btn)
            {
                AnimateButtonEntry(btn, index, entryEase);
                index++;
            }
            else if (child is Border sep)
            {
                // The separator fades to 0.4, the same resting opacity AddActionSeparator gives
                // it.
                var sepDelay = TimeSpan.FromMilliseconds(50 + index * ButtonStaggerDelay.TotalMilliseconds);
                var sepFade = new DoubleAnimation(0, 0.4, TimeSpan.FromMilliseconds(140))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                    BeginTime = sepDelay
                };
                sep.Opacity = 0;
                sep.BeginAnimation(OpacityProperty, sepFade);
            }
        }
    }

    /// <summary>
    /// Animating a frozen transform throws, so a frozen or non-scale transform is swapped for a new
    /// mutable one, centred on the button.
    /// </summary>
    private static ScaleTransform EnsureMutableScaleTransform(Button btn)
    {
        if (btn.RenderTransform is ScaleTransform st && !st.IsFrozen) return st;
        var mutable = new ScaleTransform(1, 1);
        btn.RenderTransform = mutable;
        btn.RenderTransformOrigin = new Point(0.5, 0.5);
        return mutable;
    }

    /// <summary>
    /// Replaces the button's transform with a fresh 88% scale and fades and grows it to full over
    /// about 200 ms. Example: index 3 waits 60 + 3×40 = 180 ms.
    /// </summary>
    private static void AnimateButtonEntry(Button btn, int index, IEasingFunction ease)
    {
        // The 60 ms base matches the status icon's delay, so the buttons follow the strip's own
        // fade.
        var delay = TimeSpan.FromMilliseconds(60 + index * ButtonStaggerDelay.TotalMilliseconds);
        btn.Opacity = 0;
        var scale = new ScaleTransform(0.88, 0.88);
        btn.RenderTransform = scale;
        btn.RenderTransformOrigin = new Point(0.5, 0.5);

        var opacityAnim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = ease,
            BeginTime = delay
        };
        btn.BeginAnimation(OpacityProperty, opacityAnim);

        var scaleAnim = new DoubleAnimation(0.88, 1, TimeSpan.FromMilliseconds(200))
        {
            EasingFunction = ease,
            BeginTime = delay
        };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnim);
    }

    /// <summary>
    /// The animated close: it fades, shrinks to 96% and drops 3 units over 160 ms, then closes and
    /// raises Dismissed. It leaves the host's handlers attached.
    /// </summary>
    private void FadeOutAndClose()
    {
        // Calls after the first return here, so the timer, the mouse leaving and Paste can all
        // request a close without stacking animations.
        if (_isDismissing) return;
        _isDismissing = true;
        _dismissTimer.Stop();

        var ease = new CubicEase { EasingMode = EasingMode.EaseIn };

        var fadeAnim = new DoubleAnimation(1, 0, FadeOutDuration) { EasingFunction = ease };
        // Closing waits for the fade to finish. Dismissed is raised even if Close throws.
        fadeAnim.Completed += (_, _) =>
        {
            try { Close(); }
            catch { }
            Dismissed?.Invoke();
        };
        RootBorder.BeginAnimation(OpacityProperty, fadeAnim);

        // Shrinking and sliding use the same duration and easing as the fade, so all three end
        // together.
        var scaleAnim = new DoubleAnimation(1, 0.96, FadeOutDuration) { EasingFunction = ease };
        PopupScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
        PopupScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnim);

        var slideAnim = new DoubleAnimation(0, 3, FadeOutDuration) { EasingFunction = ease };
        PopupTranslate.BeginAnimation(TranslateTransform.YProperty, slideAnim);
    }
}
