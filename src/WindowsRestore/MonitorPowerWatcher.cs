/*
 * Hidden window that registers for the console display power setting and turns each matching power
 * broadcast into PowerStateChanged, carrying true when the display is on. The registration is made
 * as soon as a window handle exists and is removed on Dispose.
 */
using System.Runtime.InteropServices;

namespace WindowsRestore;

internal sealed class MonitorPowerWatcher : Form
{
  private const int WmPowerBroadcast = 0x0218;
  private const int PbtPowerSettingChange = 0x8013;
  private const int DeviceNotifyWindowHandle = 0;
  private static Guid _consoleDisplayState = new("6FE69556-704A-47A0-8F24-C28D936FDA47");
  private readonly IntPtr _registration;

  public MonitorPowerWatcher()
  {
    // CreateHandle forces the native window to exist now, because the registration needs a real
    // handle to deliver WM_POWERBROADCAST to.
    CreateHandle();
    _registration = NativeMethods.RegisterPowerSettingNotification(Handle, ref _consoleDisplayState, DeviceNotifyWindowHandle);
  }

  public event EventHandler<bool>? PowerStateChanged;

  protected override void WndProc(ref Message m)
  {
    if (m.Msg == WmPowerBroadcast && m.WParam.ToInt32() == PbtPowerSettingChange)
    {
      var setting = Marshal.PtrToStructure<NativeMethods.POWERBROADCAST_SETTING>(m.LParam);
      // Any nonzero Data counts as on, so only 0 reports false.
      if (setting.PowerSetting == _consoleDisplayState)
        PowerStateChanged?.Invoke(this, setting.Data != 0);
    }

    // Every message, handled broadcasts included, still reaches the base handler.
    base.WndProc(ref m);
  }

  protected override void Dispose(bool disposing)
  {
    if (disposing)
      NativeMethods.UnregisterPowerSettingNotification(_registration);

    base.Dispose(disposing);
  }
}
