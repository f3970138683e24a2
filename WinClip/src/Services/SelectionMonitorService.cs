using System;
using System.Threading;
using Microsoft.Extensions.Logging;
using WinClip.Models;
using WinClip.Native;

namespace WinClip.Services;

/// <summary>
/// Core service that monitors text selection gestures via Windows Low-Level Mouse Hook.
/// </summary>
public sealed class SelectionMonitorService : ISelectionMonitorService, IDisposable
{
    private readonly ILogger<SelectionMonitorService> _logger;
    private readonly HookManager _hookManager;
    /// <summary>
    /// The detector treats two presses within 500 ms as a double-click and a press-to-release move
    /// beyond 10 pixels as a drag; a drag held longer than 15 seconds is not taken as a selection.
    /// </summary>
    private readonly SelectionDetector _selectionDetector = new(
        doubleClickMs: 500,
        dragDistanceThreshold: 10,
        maxSelectionDurationMs: 15_000);
    private readonly object _lockObject = new();
    private Timer? _watchdogTimer;
    private bool _isRunning;
    private bool _disposed;

    /// <summary>
    /// With a 10 s tick and a 30 s timeout, a silent hook is noticed between 30 and 40 seconds
    /// after its last callback.
    /// </summary>
    private static readonly TimeSpan WatchdogTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan WatchdogInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Event raised when a valid text selection gesture is detected.
    /// </summary>
    public event EventHandler<SelectionEvent>? SelectionDetected;

    /// <summary>
    /// Gets whether the monitoring service is currently running.
    /// </summary>
    public bool IsRunning
    {
        get
        {
            lock (_lockObject)
            {
                return _isRunning;
            }
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SelectionMonitorService"/>.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    public SelectionMonitorService(ILogger<SelectionMonitorService> logger, ILoggerFactory? loggerFactory = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        _hookManager = new HookManager(loggerFactory?.CreateLogger<HookManager>());
        _hookManager.MouseEvent += OnMouseEvent;
    }

    /// <summary>
    /// Starts the selection monitoring service.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown if already running.</exception>
    public void Start()
    {
        lock (_lockObject)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(SelectionMonitorService));
            }

            if (_isRunning)
            {
                throw new InvalidOperationException("Already running.");
            }

            _logger.LogInformation("Starting selection monitor service...");

            _hookManager.Install();
            _isRunning = true;

            // Watchdog: periodically check if the hook is still alive.
            // The OS removes hooks whose callback thread doesn't respond in time.
            StartWatchdog();

            _logger.LogInformation("Selection monitor started — listening for double-click and drag-select.");
        }
    }

    /// <summary>
    /// Stops the selection monitoring service.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown if not running.</exception>
    public void Stop()
    {
        lock (_lockObject)
        {
            if (_disposed)
            {
                return;
            }

            if (!_isRunning)
            {
                throw new InvalidOperationException("Not running.");
            }

            _logger.LogInformation("Stopping selection monitor service...");

            StopWatchdog();
            _hookManager.Uninstall();
            _isRunning = false;

            _logger.LogInformation("Selection monitor service stopped.");
        }
    }

    private void StartWatchdog()
    {
        _watchdogTimer?.Dispose();
        _watchdogTimer = new Timer(WatchdogTick, null, WatchdogInterval, WatchdogInterval);
    }

    private void StopWatchdog()
    {
        _watchdogTimer?.Dispose();
        _watchdogTimer = null;
    }

    /// <summary>
    /// Called every <see cref="WatchdogInterval"/>. If no mouse callback has fired
    /// for longer than <see cref="WatchdogTimeout"/>, reinstalls the hook on the
    /// WPF dispatcher thread since the OS likely removed it (timeout or thread death).
    /// </summary>
    private void WatchdogTick(object? state)
    {
        try
        {
            lock (_lockObject)
            {
                // The queued reinstall below checks the state again under the lock, so a Stop or
                // Dispose that lands in between leaves the hook uninstalled.
                if (!_isRunning || _disposed) return;
            }

            // A null time means no callback has ever arrived, so there is no baseline to measure
            // silence against and the hook is left alone.
            var lastCallback = _hookManager.LastCallbackTime;

            // Only reinstall if we've received at least one callback before
            if (lastCallback == null)
            {
                return;
            }

            var sinceLastCallback = DateTime.UtcNow - lastCallback.Value;
            // Mouse inactivity alone also exceeds this timeout, so an idle user triggers a
            // reinstall every tick until the mouse moves again.
            if (sinceLastCallback > WatchdogTimeout)
            {
                _logger.LogWarning("Hook watchdog: no callback for {Seconds:F0}s — reinstalling hook on UI thread.",
                    sinceLastCallback.TotalSeconds);

                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher != null)
                {
                    // The reinstall is queued to the dispatcher thread rather than run on the
                    // timer thread, and any failure is logged there because nothing awaits the
                    // queued call.
                    dispatcher.BeginInvoke(() =>
                    {
                        try
                        {
                            lock (_lockObject)
                            {
                                if (_isRunning && !_disposed) _hookManager.Reinstall();
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Hook reinstall failed.");
                        }
                    });
                }
                else
                {
                    _logger.LogError("No WPF Dispatcher available for hook reinstall.");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Hook watchdog error.");
        }
    }

    /// <summary>
    /// Handles mouse events from the Low-Level Mouse Hook.
    /// Delegates gesture recognition to <see cref="SelectionDetector"/>.
    /// </summary>
    private void OnMouseEvent(object? sender, MouseHookEventArgs e)
    {
        try
        {
            // Only left-button down and up matter; moves and other buttons are ignored, and a down
            // just records the press with a UTC time for the detector.
            if (e.IsLeftButtonDown)
            {
                _selectionDetector.OnMouseDown(
                    e.HookStruct.pt.x,
                    e.HookStruct.pt.y,
                    DateTime.UtcNow);
                return;
            }

            if (!e.IsLeftButtonUp)
            {
                return;
            }

            // The release point is paired with the last recorded press; the detector decides
            // whether the pair forms a gesture.
            SelectionGesture gesture = _selectionDetector.OnMouseUp(
                e.HookStruct.pt.x,
                e.HookStruct.pt.y,
                DateTime.UtcNow);

            if (gesture == SelectionGesture.None)
            {
                return;
            }

            _logger.LogDebug(
                "{Gesture} detected at ({X},{Y})",
                gesture, e.HookStruct.pt.x, e.HookStruct.pt.y);

            // Subscribers run synchronously on the hook callback thread, so slow handlers delay
            // mouse input; their exceptions are caught and logged below.
            SelectionDetected?.Invoke(
                this,
                new SelectionEvent(e.HookStruct.pt.x, e.HookStruct.pt.y, gesture));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing mouse event.");
        }
    }

    /// <summary>
    /// Disposes the service and releases all resources.
    /// </summary>
    public void Dispose()
    {
        lock (_lockObject)
        {
            if (_disposed)
            {
                return;
            }

            StopWatchdog();

            // Uninstall failure is logged but still lets the manager be unhooked and disposed, so
            // disposal always completes.
            if (_isRunning && _hookManager != null)
            {
                try
                {
                    _hookManager.Uninstall();
                    _isRunning = false;
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error during disposal.");
                }
            }

            if (_hookManager != null)
            {
                _hookManager.MouseEvent -= OnMouseEvent;
                _hookManager.Dispose();
            }

            _disposed = true;
        }

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Finalizer to ensure resource cleanup.
    /// </summary>
    ~SelectionMonitorService()
    {
        Dispose();
    }
}
