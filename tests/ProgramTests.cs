/*
 * Tests the app's startup wiring, language switching, first-run and trial bookkeeping, and the
 * display power watcher. Tests that touch stored state open a TestDesktop so their JSON files land
 * in a fresh folder. The language test uses none and leaves English active.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace WindowsRestore.Tests;

public sealed class ProgramTests
{
    [Fact]
    public void StartRecordsWindowsAndShowsTheTrayMenuUntilExit()
    {
        using var desktop = new TestDesktop();
        desktop.Open("xclock", 200, 200);
        // Marks the welcome as already shown in this folder before the tray context starts.
        FirstRunService.ShouldShowWelcome();
        // Startup is off and the manifest URL points at localhost, so any update check made by the
        // context stays on this machine.
        new JsonStorage().Save("settings.json", new AppSettings { RunAtStartup = false, UpdateManifestUrl = "http://localhost:9/update.json" });

        var context = new TrayApplicationContext();
        // _tray is private, so reflection reads it.
        var tray = (NotifyIcon)typeof(TrayApplicationContext).GetField("_tray", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(context);

        // Merely building the context must have captured the open windows, since xclock is already
        // in layouts.json.
        Assert.Contains("xclock", File.ReadAllText(Path.Combine(desktop.Folder, "WindowsRestore", "layouts.json")));
        var items = tray.ContextMenuStrip.Items.Cast<ToolStripItem>().ToList();
        // The menu must hold 9 items with restore first, and clicking the last item must hide the
        // tray icon.
        Assert.Equal(9, items.Count);
        Assert.Equal("Restore windows", items[0].Text);
        items.Last().PerformClick();
        Assert.False(tray.Visible);
    }

    [Fact]
    public async Task TextsComeFromTheChosenLanguagePack()
    {
        // This needs a de.json pack in the output Languages folder that maps "tray.exit" to
        // "Beenden".
        await LocalizationService.ChangeAsync("de");
        Assert.Equal("Beenden", LocalizationService.Text("tray.exit"));
        await LocalizationService.ChangeAsync("en");
        Assert.Equal("Exit", LocalizationService.Text("tray.exit"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => LocalizationService.ChangeAsync("xx"));
        Assert.Equal("Exit", LocalizationService.Text("tray.exit"));
    }

    [Fact]
    public void WelcomeShowsOnTheFirstStartOnly()
    {
        using var desktop = new TestDesktop();
        Assert.True(FirstRunService.ShouldShowWelcome());
        Assert.False(FirstRunService.ShouldShowWelcome());
    }

    [Fact]
    public void TrialWarnsOnceAtFiveDaysAndAtOneDayThenExpires()
    {
        using var desktop = new TestDesktop();
        // With no licence.json yet, the trial is active and no warning is due.
        Assert.True(TrialService.IsActive);
        Assert.Null(TrialService.PendingWarningDays());

        // Start dates are written straight to licence.json. Starting 26 days ago leaves about 4
        // days, which must give the five-day warning once; the repeat call returns null.
        StartTrial(DateTime.UtcNow.AddDays(-26));
        Assert.Equal(5, TrialService.PendingWarningDays());
        Assert.Null(TrialService.PendingWarningDays());

        // 29.5 days ago leaves half a day and must give the one-day warning; 30.1 days ago is past
        // the 30 days, so the trial ends with nothing pending.
        StartTrial(DateTime.UtcNow.AddDays(-29.5));
        Assert.Equal(1, TrialService.PendingWarningDays());
        Assert.Null(TrialService.PendingWarningDays());

        StartTrial(DateTime.UtcNow.AddDays(-30.1));
        Assert.False(TrialService.IsActive);
        Assert.Null(TrialService.PendingWarningDays());
    }

    [Fact]
    public void WatcherReportsTheDisplayTurningOffAndOn()
    {
        using var watcher = new MonitorPowerWatcher();
        var states = new List<bool>();
        watcher.PowerStateChanged += (_, monitorIsOn) => states.Add(monitorIsOn);
        // WndProc is protected, so it is invoked by reflection with hand-built messages.
        var wndProc = typeof(MonitorPowerWatcher).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)!;

        foreach (var displayState in new[] { 0, 1 })
        {
            // Each pass writes a POWERBROADCAST_SETTING into unmanaged memory, sends it as lParam
            // with the broadcast and setting-change codes, then frees it; Data 0 then 1 must
            // report off then on.
            var setting = Marshal.AllocHGlobal(Marshal.SizeOf<NativeMethods.POWERBROADCAST_SETTING>());
            Marshal.StructureToPtr(new NativeMethods.POWERBROADCAST_SETTING { PowerSetting = new Guid("6FE69556-704A-47A0-8F24-C28D936FDA47"), DataLength = 4, Data = displayState }, setting, false);
            wndProc.Invoke(watcher, [Message.Create(watcher.Handle, 0x0218, new IntPtr(0x8013), setting)]);
            Marshal.FreeHGlobal(setting);
        }

        Assert.Equal([false, true], states);
    }

    private static void StartTrial(DateTime startedUtc)
    {
        // The round-trip "O" format keeps the full timestamp and its UTC kind in the stored
        // string.
        new JsonStorage().Save("licence.json", new TrialState { StartedUtc = startedUtc.ToString("O") });
    }
}
