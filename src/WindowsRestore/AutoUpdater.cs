/*
 * Fetches a JSON update manifest from the URL stored in settings.json and compares its version
 * with the running one. When the manifest is newer, it offers to open the download page. A silent
 * check (userAsked false) stays quiet unless an update exists. A check the user asked for also
 * reports failures and the up-to-date case.
 */
using System.Net.Http;
using System.Text.Json;

namespace WindowsRestore;

internal sealed class UpdateManifest
{
  public string Version { get; set; } = "";
  public string DownloadUrl { get; set; } = "";
}

internal static class AutoUpdater
{
  private const string Caption = "Check for updates";

  public static async Task CheckAsync(bool userAsked)
  {
    UpdateManifest manifest;
    Version latest;
    // Any failure in this block ends the check in the catch below: a timeout after 20 seconds,
    // unreadable JSON, or a version string that Version.Parse rejects.
    try
    {
      using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
      var address = new JsonStorage().Load<AppSettings>("settings.json").UpdateManifestUrl;
      manifest = JsonSerializer.Deserialize<UpdateManifest>(await client.GetStringAsync(address)) ?? new UpdateManifest();
      latest = Version.Parse(manifest.Version);
    }
    catch (Exception ex)
    {
      if (userAsked)
        MessageBox.Show("The update check failed: " + ex.Message, Caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
      return;
    }

    // Version compares component by component, so 1.10 is newer than 1.9; an equal or older
    // manifest version counts as up to date.
    if (latest > AppInfo.Version)
    {
      if (MessageBox.Show($"SELDAREN Windows Restore {latest} is available (you have {AppInfo.Version}). Download it now?", Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
        TrialWarningForm.OpenPage(manifest.DownloadUrl);
    }
    else if (userAsked)
    {
      MessageBox.Show($"SELDAREN Windows Restore {AppInfo.Version} is up to date.", Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
  }
}
