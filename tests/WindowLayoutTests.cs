/*
 * Drives WindowLayoutService and StartupLayoutForm against real xclock windows. It covers capture
 * and restore, the refusal of a collapsed capture, startup layouts that relaunch a missing
 * program, and drag-and-drop in the setup form. Each test places windows, moves them with
 * PreviewSlot or the form, and checks their normal-position rectangles through TestDesktop.Bounds.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace WindowsRestore.Tests;

public sealed class WindowLayoutTests
{
    /// <summary>
    /// Distinct top-left corners, so a restored rectangle shows each window went back to its own
    /// recorded place.
    /// </summary>
    private static readonly Point[] Spread = [new(300, 100), new(900, 150), new(500, 500)];

    [Fact]
    public void RestorePutsRecordedWindowsBackAndDropsClosedOnes()
    {
        using var desktop = new TestDesktop();
        var clocks = Spread.Select(place => desktop.Open("xclock", place.X, place.Y)).ToList();
        var service = new WindowLayoutService(new JsonStorage());
        // Capture returns how many windows it recorded, here the three clocks.
        Assert.Equal(3, service.Capture());
        Assert.Contains("xclock", File.ReadAllText(Path.Combine(desktop.Folder, "WindowsRestore", "layouts.json")));

        // Every clock is moved to the same preview slot, away from its recorded place, and the
        // third is then closed so restore has one recorded window missing.
        foreach (var clock in clocks)
            service.PreviewSlot(clock, Screen.PrimaryScreen, 2, 2, 3);
        TestDesktop.Close(clocks[2]);
        // A new service instance must read the layout back from layouts.json rather than from
        // memory.
        var result = new WindowLayoutService(new JsonStorage()).Restore();

        Assert.Equal(new RestoreResult(2, 1, null), result);
        // Each surviving clock must be back at its Spread corner with its 150 by 150 size.
        Assert.Equal(new Rectangle(300, 100, 150, 150), TestDesktop.Bounds(clocks[0]));
        Assert.Equal(new Rectangle(900, 150, 150, 150), TestDesktop.Bounds(clocks[1]));
    }

    [Fact]
    public void RestoreWithoutRecordingWarns()
    {
        using var desktop = new TestDesktop();
        // The fresh folder has no layouts.json, so Restore must return a message.
        Assert.NotNull(new WindowLayoutService(new JsonStorage()).Restore().Message);
    }

    [Fact]
    public void CaptureKeepsTheOldLayoutWhenSpreadWindowsCollapseIntoTheCorner()
    {
        using var desktop = new TestDesktop();
        var clocks = Spread.Select(place => desktop.Open("xclock", place.X, place.Y)).ToList();
        var service = new WindowLayoutService(new JsonStorage());
        service.Capture();
        Assert.Null(service.CaptureRejectionReason);

        // All clocks are piled into one slot before the second capture, which the service must
        // refuse with a reason. The later restore still uses the first capture, so clock 1 returns
        // to (900, 150).
        foreach (var clock in clocks)
            service.PreviewSlot(clock, Screen.PrimaryScreen, 10, 10, 0);
        service.Capture();

        Assert.NotNull(service.CaptureRejectionReason);
        new WindowLayoutService(new JsonStorage()).Restore();
        Assert.Equal(new Rectangle(900, 150, 150, 150), TestDesktop.Bounds(clocks[1]));
    }

    [Fact]
    public async Task StartupLayoutStartsAMissingProgramIntoItsMergedBox()
    {
        using var desktop = new TestDesktop();
        var screen = Screen.PrimaryScreen;
        var area = screen.WorkingArea;
        var kept = desktop.Open("xclock", 400, 100);
        var clock = desktop.Open("xclock", 100, 100);
        var service = new WindowLayoutService(new JsonStorage());

        // A zero-handle candidate with a packaged-app path. The saved AppUserModelId must keep the
        // package folder's name and publisher parts, drop its version and architecture parts, and
        // append "!App".
        var store = new WindowCandidate(IntPtr.Zero, "CalculatorApp", @"C:\Program Files\WindowsApps\Microsoft.WindowsCalculator_11.2307.4.0_x64__8wekyb3d8bbwe\CalculatorApp.exe", "ApplicationFrameWindow", "Calculator");
        service.SaveStartupLayout(screen, 2, 2, new Dictionary<int, WindowCandidate> { [0] = store }, new Dictionary<int, Tuple<int, int>>());
        Assert.Equal("Microsoft.WindowsCalculator_8wekyb3d8bbwe!App", service.StartupLayout.Slots[0].AppUserModelId);

        // Slot 0 keeps the open clock, and slot 1 holds the clock closed before restoring. Going
        // by the final assertions, slot 0 is the top-left quarter and slot 1's merge entry widens
        // its box to the whole right half. For a 1920 by 1040 working area at 0,0, that gives
        // (0,0)-(960,520) and (960,0)-(1920,1040).
        service.SaveStartupLayout(screen, 2, 2,
            new Dictionary<int, WindowCandidate> { [0] = kept, [1] = clock },
            new Dictionary<int, Tuple<int, int>> { [1] = Tuple.Create(1, 2) });
        TestDesktop.Close(clock);
        // The restore must launch a new xclock for the closed slot and count both slots in its
        // result.
        var result = await new WindowLayoutService(new JsonStorage()).RestoreStartupLayoutAsync();

        Assert.Equal(new RestoreResult(2, 0, null), result);
        Assert.Equal(Rectangle.FromLTRB(area.Left, area.Top, area.Left + area.Width / 2, area.Top + area.Height / 2), TestDesktop.Bounds(kept));
        var started = new WindowLayoutService(new JsonStorage()).GetOpenWindows().Single(window => window.ProcessName == "xclock" && window.Handle != kept.Handle);
        // Waits for the launched window and registers its process so Dispose kills it.
        desktop.Window(TestDesktop.ProcessOf(started.Handle));
        Assert.Equal(Rectangle.FromLTRB(area.Left + area.Width / 2, area.Top, area.Right, area.Bottom), TestDesktop.Bounds(started));
    }

    [Fact]
    public void SetupFormMovesADroppedWindowIntoItsBoxAndSavesIt()
    {
        using var desktop = new TestDesktop();
        var clock = desktop.Open("xclock", 100, 100);
        var service = new WindowLayoutService(new JsonStorage());
        using var form = new StartupLayoutForm(service);
        form.Show();
        // _grid is private, so reflection reads it; GetControlFromPosition takes column then row,
        // so (1, 0) is the top-right box.
        var grid = (TableLayoutPanel)typeof(StartupLayoutForm).GetField("_grid", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);

        // The drag data wraps the WindowCandidate itself, and OnDragDrop is invoked directly
        // instead of simulating a mouse drag.
        var drop = new DragEventArgs(new DataObject(clock), 0, 0, 0, DragDropEffects.Move, DragDropEffects.Move);
        var box = grid.GetControlFromPosition(1, 0);
        typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(box, [drop]);
        // The box dropped on must be disposed by the drop.
        Assert.True(box.IsDisposed);
        // Clicking OK must move the clock into the top-right quarter and save a layout holding a
        // single slot with index 1.
        form.AcceptButton.PerformClick();

        var area = Screen.PrimaryScreen.WorkingArea;
        Assert.Equal(Rectangle.FromLTRB(area.Left + area.Width / 2, area.Top, area.Right, area.Top + area.Height / 2), TestDesktop.Bounds(clock));
        Assert.Equal(1, Assert.Single(service.StartupLayout.Slots).SlotIndex);
    }
}
