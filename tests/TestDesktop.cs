/*
 * Points XDG_CONFIG_HOME at a fresh temp folder, starts programs with a requested geometry, waits
 * until the app's own window enumeration sees them, and kills them on Dispose. Until polls every
 * 100 ms and fails the test after 20 seconds. The assembly attribute runs tests one at a time
 * because they share that environment variable and the desktop.
 */
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WindowsRestore.Tests;

// A settings folder of the test's own and the X programs it opens, closed again at the end.
internal sealed class TestDesktop : IDisposable
{
    private readonly List<Process> _programs = [];

    public TestDesktop()
    {
        // Folder's initialiser has run before this body, so the fresh path is already set here.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
    }

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "windows-restore-tests", Guid.NewGuid().ToString("N"));

    public WindowCandidate Open(string program, int left, int top)
    {
        // -geometry 150x150+left+top asks for a 150 by 150 window at that corner, which is why the
        // layout tests expect 150-pixel rectangles.
        return Window(Process.Start(program, $"-geometry 150x150+{left}+{top}").Id);
    }

    public WindowCandidate Window(int processId)
    {
        WindowCandidate? window = null;
        // Polls until a listed window belongs to the started process, then keeps the process so
        // Dispose can kill it.
        Until(() => (window = new WindowLayoutService(new JsonStorage()).GetOpenWindows().FirstOrDefault(candidate => ProcessOf(candidate.Handle) == processId)) is not null);
        _programs.Add(Process.GetProcessById(processId));
        return window!;
    }

    public static void Close(WindowCandidate window)
    {
        // Kills the owning process and waits until the handle is no longer a window.
        Process.GetProcessById(ProcessOf(window.Handle)).Kill();
        Until(() => !NativeMethods.IsWindow(window.Handle));
    }

    public static Rectangle Bounds(WindowCandidate window)
    {
        // GetWindowPlacement needs Length set first; NormalPosition is the restored rectangle even
        // when the window is minimized or maximized.
        var placement = new NativeMethods.WINDOWPLACEMENT { Length = Marshal.SizeOf<NativeMethods.WINDOWPLACEMENT>() };
        Assert.True(NativeMethods.GetWindowPlacement(window.Handle, ref placement));
        var position = placement.NormalPosition;
        return Rectangle.FromLTRB(position.Left, position.Top, position.Right, position.Bottom);
    }

    public static void Until(Func<bool> condition)
    {
        var expires = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            // The deadline is checked only after a failed poll, so a condition that is already
            // true returns at once.
            Assert.True(DateTime.UtcNow < expires, "timed out");
            Thread.Sleep(100);
        }
    }

    public static int ProcessOf(IntPtr handle)
    {
        NativeMethods.GetWindowThreadProcessId(handle, out var processId);
        return (int)processId;
    }

    public void Dispose()
    {
        // Only running programs are killed, since ones passed to Close have already exited.
        foreach (var program in _programs.Where(program => !program.HasExited))
            program.Kill();
        if (Directory.Exists(Folder))
            Directory.Delete(Folder, true);
    }
}
