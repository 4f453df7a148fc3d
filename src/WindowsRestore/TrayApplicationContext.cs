/*
 * Runs the app from a tray icon whose menu triggers restores, startup-layout setup, settings and
 * trial actions, while a timer records the window layout every few minutes. Recording is paused by
 * display changes, monitor power-off or a capture the layout service rejects. The pause is stored
 * in the settings file, so it survives a restart, and only a successful restore clears it.
 * Settings are loaded once into _settings, changed in place and saved back to the same file
 * whenever the pause state or the user's choices change. Exit unhooks the system event handlers
 * before ending the message loop.
 */
using Microsoft.Win32;

namespace WindowsRestore;

internal sealed class TrayApplicationContext : ApplicationContext
{
  private readonly AppSettings _settings;
  private readonly WindowLayoutService _layouts;
  private readonly NotifyIcon _tray;
  private readonly System.Windows.Forms.Timer _timer;
  private readonly JsonStorage _storage = new();
  private readonly MonitorPowerWatcher _monitorPower = new();
  /// <summary>
  /// Runtime copy of _settings.CaptureSuspendedUntilRestore; while true, Capture returns at once
  /// and ResetTimer leaves the timer stopped.
  /// </summary>
  private bool _capturePaused;

  public TrayApplicationContext()
  {
    _settings = _storage.Load<AppSettings>("settings.json");

    // Intervals below one minute, including zero or negative values, fall back to five minutes, so
    // the timer never gets a non-positive interval.
    if (_settings.CaptureIntervalMinutes < 1)
      _settings.CaptureIntervalMinutes = 5;

    // A pause saved by an earlier session carries over, so recording stays off after a restart
    // until a layout is restored.
    _capturePaused = _settings.CaptureSuspendedUntilRestore;

    _layouts = new WindowLayoutService(_storage);

    var menu = new ContextMenuStrip();
    menu.Items.Add(LocalizationService.Text("tray.restore"), null, (_, _) => Restore());
    menu.Items.Add(LocalizationService.Text("tray.load_startup"), null, async (_, _) => await RestoreStartupAsync());
    menu.Items.Add(LocalizationService.Text("tray.setup"), null, (_, _) => ConfigureStartupLayout());
    menu.Items.Add(new ToolStripSeparator());
    menu.Items.Add(LocalizationService.Text("tray.settings"), null, (_, _) => Configure());
    menu.Items.Add(LocalizationService.Text("tray.updates"), null, async (_, _) => await AutoUpdater.CheckAsync(true));
    menu.Items.Add(LocalizationService.Text("tray.buy"), null, (_, _) => TrialWarningForm.OpenPurchasePage());
    menu.Items.Add(LocalizationService.Text("tray.about"), null, (_, _) => About());
    menu.Items.Add(LocalizationService.Text("tray.exit"), null, (_, _) => Exit());

    _tray = new NotifyIcon
    {
      Text = "SELDAREN Windows Restore",
      Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application,
      ContextMenuStrip = menu,
      Visible = true
    };

    // Right-clicking the icon opens the menu at the pointer position.
    _tray.MouseClick += (_, eventArgs) =>
    {
      if (eventArgs.Button == MouseButtons.Right)
        menu.Show(Cursor.Position);
    };

    // The timer must exist before ResetTimer runs, because that method sets its interval and
    // starts it unless recording is paused.
    _timer = new System.Windows.Forms.Timer();
    _timer.Tick += (_, _) => Capture();
    ResetTimer();

    // SystemEvents are static, so these subscriptions are removed again in Exit.
    SystemEvents.DisplaySettingsChanging += OnDisplaySettingsChanging;
    SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
    _monitorPower.PowerStateChanged += OnMonitorPowerStateChanged;

    StartupService.SetEnabled(_settings.RunAtStartup);

    // Records the layout once at launch instead of waiting a full interval.
    if (!_capturePaused)
      Capture();

    // The update check is not awaited, so the constructor continues while it runs.
    _ = AutoUpdater.CheckAsync(false);

    if (FirstRunService.ShouldShowWelcome())
      MessageBox.Show(LocalizationService.Text("welcome.message"), LocalizationService.Text("welcome.title"), MessageBoxButtons.OK, MessageBoxIcon.Information);

    ShowTrialWarningIfNeeded();
  }

  /// <summary>
  /// Records the current layout. If the layout service reports a rejection reason after capturing,
  /// recording is paused and the reason is shown. Errors only produce a balloon and leave the pause
  /// state unchanged.
  /// </summary>
  private void Capture()
  {
    if (_capturePaused)
      return;

    try
    {
      _layouts.Capture();

      if (!string.IsNullOrWhiteSpace(_layouts.CaptureRejectionReason))
      {
        PauseCapture("Possible monitor power-off window collapse detected");
        ShowBalloon("Window recording paused", _layouts.CaptureRejectionReason, ToolTipIcon.Warning);
      }
    }
    catch (Exception ex)
    {
      ShowBalloon("Could not save window positions", ex.Message, ToolTipIcon.Warning);
    }
  }

  /// <summary>
  /// Only a result without a Message counts as success. For example, Restored=3 and Removed=2 gives
  /// "Restored 3 window(s). Removed 2 stale entry/entries." and resumes recording. Any Message is
  /// shown as a warning and keeps recording paused.
  /// </summary>
  private void Restore()
  {
    if (!EnsureTrialActive())
      return;

    try
    {
      var result = _layouts.Restore();

      ShowBalloon(
        "SELDAREN Windows Restore",
        result.Message ?? $"Restored {result.Restored} window(s).{(result.Removed > 0 ? $" Removed {result.Removed} stale entry/entries." : "")}",
        result.Message == null ? ToolTipIcon.Info : ToolTipIcon.Warning);

      if (result.Message == null)
        ResumeCaptureAfterRestore();
    }
    catch (Exception ex)
    {
      ShowBalloon("Could not restore windows", ex.Message, ToolTipIcon.Error);
    }
  }

  /// <summary>
  /// Follows the same flow as Restore but for the saved startup layout; here Removed counts windows
  /// that could not be opened.
  /// </summary>
  private async Task RestoreStartupAsync()
  {
    if (!EnsureTrialActive())
      return;

    try
    {
      var result = await _layouts.RestoreStartupLayoutAsync();

      ShowBalloon(
        "SELDAREN Windows Restore",
        result.Message ?? $"Loaded {result.Restored} startup window(s).{(result.Removed > 0 ? $" {result.Removed} could not be opened." : "")}",
        result.Message == null ? ToolTipIcon.Info : ToolTipIcon.Warning);

      if (result.Message == null)
        ResumeCaptureAfterRestore();
    }
    catch (Exception ex)
    {
      ShowBalloon("Could not load startup windows", ex.Message, ToolTipIcon.Error);
    }
  }

  private void ConfigureStartupLayout()
  {
    if (!EnsureTrialActive())
      return;

    using var form = new StartupLayoutForm(_layouts);
    // Once the dialog is accepted, a capture runs at once so the new arrangement is recorded,
    // unless recording is paused.
    if (form.ShowDialog() == DialogResult.OK)
    {
      if (!_capturePaused)
        Capture();

      ShowBalloon("Startup layout saved", "Use Load startup windows from the tray whenever you want to rebuild your desktop.", ToolTipIcon.Info);
    }
  }

  private void Configure()
  {
    using var form = new ConfigureForm(_settings);
    if (form.ShowDialog() != DialogResult.OK)
      return;

    _settings.CaptureIntervalMinutes = form.IntervalMinutes;
    _settings.RunAtStartup = form.RunAtStartup;
    var languageChanged = _settings.AppLanguage != form.AppLanguage;
    _settings.AppLanguage = form.AppLanguage;
    // Settings are saved before the language switch, so a failing language pack still leaves the
    // interval and startup choices stored.
    _storage.Save("settings.json", _settings);

    StartupService.SetEnabled(_settings.RunAtStartup);
    ResetTimer();

    if (languageChanged)
    {
      try
      {
        // Blocks the UI thread until the language change completes. On failure the error is shown,
        // and the restart notice still follows.
        LocalizationService.ChangeAsync(_settings.AppLanguage).GetAwaiter().GetResult();
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message, "Language pack", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }

      MessageBox.Show("The app language will be fully applied when SELDAREN Windows Restore restarts.", "Language changed", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    if (!_capturePaused)
      Capture();
  }

  private static void About()
  {
    var status = TrialService.IsActive ? $"Active — {TrialService.DaysRemaining} day(s) remaining\nExpires {TrialService.ExpiresUtc.ToLocalTime():d}" : "Expired";
    MessageBox.Show(
      "SELDAREN Windows Restore\n\nKeep window positions safe across monitor sleep, display changes and Windows restarts.\n\nTrial status: " + status + "\n\nVersion " + AppInfo.Version,
      "About SELDAREN Windows Restore",
      MessageBoxButtons.OK,
      MessageBoxIcon.Information);
  }

  /// <summary>
  /// A pending value of 1 selects the one-day message and any other value the five-day one.
  /// PendingWarningDays has already marked that warning as shown, so it is not offered again.
  /// </summary>
  private static void ShowTrialWarningIfNeeded()
  {
    var warning = TrialService.PendingWarningDays();
    if (!warning.HasValue)
      return;

    using var form = new TrialWarningForm(LocalizationService.Text(warning == 1 ? "trial.one_day" : "trial.five_days"));
    form.ShowDialog();
  }

  private void ResetTimer()
  {
    _timer.Stop();
    // checked turns an oversized interval into an OverflowException instead of a wrapped negative
    // value. For example, 5 minutes gives 300,000 ms, while anything above 35,791 minutes exceeds
    // int.MaxValue.
    _timer.Interval = checked(_settings.CaptureIntervalMinutes * 60 * 1000);

    if (!_capturePaused)
      _timer.Start();
  }

  /// <summary>
  /// Each call overwrites the single tray balloon, and the tip is requested for 3,500 ms.
  /// </summary>
  private void ShowBalloon(string title, string message, ToolTipIcon icon)
  {
    _tray.BalloonTipTitle = title;
    _tray.BalloonTipText = message;
    _tray.BalloonTipIcon = icon;
    _tray.ShowBalloonTip(3500);
  }

  private void OnDisplaySettingsChanging(object? sender, EventArgs eventArgs)
  {
    PauseCapture("Display configuration is changing");
  }

  private void OnDisplaySettingsChanged(object? sender, EventArgs eventArgs)
  {
    PauseCapture("Display configuration changed");
    ShowBalloon("Window recording paused", "Display configuration changed. Restore a layout to resume recording.", ToolTipIcon.Info);
  }

  /// <summary>
  /// Only power-off pauses; power-on does not resume, because resuming is left to a successful
  /// restore.
  /// </summary>
  private void OnMonitorPowerStateChanged(object? sender, bool monitorIsOn)
  {
    if (!monitorIsOn)
      PauseCapture("Monitor power turned off");
  }

  /// <summary>
  /// _capturePaused is cleared before ResetTimer and Capture; otherwise the timer would stay
  /// stopped and the capture would return immediately.
  /// </summary>
  private void ResumeCaptureAfterRestore()
  {
    _capturePaused = false;
    _settings.CaptureSuspendedUntilRestore = false;
    _settings.CaptureSuspendedUtc = "";
    _settings.CaptureSuspendedReason = "";
    _storage.Save("settings.json", _settings);
    ResetTimer();
    Capture();
  }

  /// <summary>
  /// The timer stops on every call, but the settings file is rewritten only when the pause is new
  /// or its reason differs. Repeated events with the same reason keep the first timestamp, while
  /// Changing followed by Changed saves twice.
  /// </summary>
  private void PauseCapture(string reason)
  {
    _capturePaused = true;
    _timer.Stop();

    if (_settings.CaptureSuspendedUntilRestore && _settings.CaptureSuspendedReason == reason)
      return;

    _settings.CaptureSuspendedUntilRestore = true;
    _settings.CaptureSuspendedUtc = DateTime.UtcNow.ToString("O");
    _settings.CaptureSuspendedReason = reason;
    _storage.Save("settings.json", _settings);
  }

  /// <summary>
  /// Returns whether the trial is active. If it is not, the expired-trial dialog is shown first,
  /// and callers abandon their action.
  /// </summary>
  private static bool EnsureTrialActive()
  {
    if (TrialService.IsActive)
      return true;

    using var form = new TrialWarningForm(LocalizationService.Text("trial.expired"));
    form.ShowDialog();
    return false;
  }

  /// <summary>
  /// Removes the static SystemEvents handlers, which would otherwise keep this context referenced.
  /// It then hides and disposes the icon so it leaves the tray, and ends the message loop.
  /// </summary>
  private void Exit()
  {
    SystemEvents.DisplaySettingsChanging -= OnDisplaySettingsChanging;
    SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
    _monitorPower.PowerStateChanged -= OnMonitorPowerStateChanged;
    _monitorPower.Dispose();
    _timer.Stop();
    _tray.Visible = false;
    _tray.Dispose();
    ExitThread();
  }
}
