/*
 * Modal fixed-size dialog that edits the capture interval, run-at-startup and the UI language. It
 * only reads the AppSettings passed in and saves nothing itself. The caller reads the chosen
 * values back through the three properties after OK closes the dialog with DialogResult.OK.
 */
using System.Globalization;

namespace WindowsRestore;

internal sealed class ConfigureForm : Form
{
  private readonly NumericUpDown _interval;
  private readonly CheckBox _runAtStartup;
  private readonly ComboBox _language;

  public ConfigureForm(AppSettings settings)
  {
    Text = LocalizationService.Text("tray.settings");
    ClientSize = new Size(360, 175);
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = false;
    MinimizeBox = false;
    ShowInTaskbar = false;
    StartPosition = FormStartPosition.CenterScreen;
    Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

    var intervalLabel = new Label { Text = "Record windows every (minutes)", Location = new Point(20, 22), AutoSize = true };
    // The stored interval is clamped to 1..1440 before assignment because NumericUpDown throws
    // when Value falls outside Minimum..Maximum; a stored 0 shows as 1 and 5000 as 1440.
    _interval = new NumericUpDown { Minimum = 1, Maximum = 1440, Value = Math.Min(Math.Max(settings.CaptureIntervalMinutes, 1), 1440), Location = new Point(240, 20), Width = 100 };
    _runAtStartup = new CheckBox { Text = "Run at startup", Checked = settings.RunAtStartup, Location = new Point(20, 55), AutoSize = true };
    var languageLabel = new Label { Text = "Language", Location = new Point(20, 92), AutoSize = true };
    // Items are CultureInfo objects displayed by NativeName, and AppLanguage later returns their
    // Name.
    _language = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = nameof(CultureInfo.NativeName), Location = new Point(240, 89), Width = 100 };
    foreach (var language in LocalizationService.Languages)
      _language.Items.Add(CultureInfo.GetCultureInfo(language));
    // Selection works through CultureInfo equality with the list items. If the saved language is
    // not in Languages, nothing matches and index 0 is chosen, which is always the built-in "en".
    _language.SelectedItem = CultureInfo.GetCultureInfo(settings.AppLanguage);
    if (_language.SelectedIndex < 0)
      _language.SelectedIndex = 0;

    var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(172, 130), Size = new Size(82, 30) };
    var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(258, 130), Size = new Size(82, 30) };

    Controls.AddRange([intervalLabel, _interval, _runAtStartup, languageLabel, _language, ok, cancel]);
    AcceptButton = ok;
    CancelButton = cancel;
  }

  public int IntervalMinutes => (int)_interval.Value;
  public bool RunAtStartup => _runAtStartup.Checked;
  /// <summary>
  /// The cast sees a selected item because the constructor always selects one and DropDownList
  /// style allows no free text.
  /// </summary>
  public string AppLanguage => ((CultureInfo)_language.SelectedItem!).Name;
}
