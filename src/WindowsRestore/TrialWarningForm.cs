/*
 * Shows a fixed-size modal message with a close button and a button that opens the purchase page
 * with the shell's default handler. The same page opener is also called from the tray menu.
 */
using System.Diagnostics;

namespace WindowsRestore;

internal sealed class TrialWarningForm : Form
{
  public TrialWarningForm(string message)
  {
    Text = LocalizationService.Text("trial.title");
    ClientSize = new Size(460, 165);
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = false;
    MinimizeBox = false;
    ShowInTaskbar = false;
    StartPosition = FormStartPosition.CenterScreen;
    Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

    var label = new Label { Text = message, Location = new Point(20, 20), Size = new Size(420, 65) };
    var buy = new Button { Text = LocalizationService.Text("trial.buy"), Location = new Point(245, 110), Size = new Size(105, 30) };
    // The close button returns Cancel, and as CancelButton it is also triggered by Escape; the buy
    // button leaves the dialog open.
    var close = new Button { Text = LocalizationService.Text("trial.not_now"), DialogResult = DialogResult.Cancel, Location = new Point(358, 110), Size = new Size(82, 30) };
    buy.Click += (_, _) => OpenPurchasePage();

    Controls.AddRange([label, buy, close]);
    CancelButton = close;
  }

  public static void OpenPurchasePage() => OpenPage("https://vendor.example/utilities/windows-restore");

  public static void OpenPage(string address)
  {
    // UseShellExecute lets the system open the address with its registered handler, and a failed
    // launch is reported in a message box rather than thrown.
    try { Process.Start(new ProcessStartInfo(address) { UseShellExecute = true }); }
    catch (Exception ex) { MessageBox.Show(ex.Message, "SELDAREN Windows Restore", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
  }
}
