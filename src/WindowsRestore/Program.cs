/*
 * Runs the WinForms message loop around a TrayApplicationContext until it exits; the attribute
 * opens internals to the tests.
 */
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("WindowsRestore.Tests")]

namespace WindowsRestore;

internal static class Program
{
  [STAThread]
  private static void Main()
  {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    Application.Run(new TrayApplicationContext());
  }
}
