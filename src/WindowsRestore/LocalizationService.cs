/*
 * Looks up UI strings by key, either from the built-in English table or from a JSON pack named
 * after a culture in the Languages folder beside the executable. The active table is loaded lazily
 * on the first Text call, from the language saved in settings.json, and ChangeAsync replaces it.
 * Each lookup falls back to English and then to the key itself.
 */
using System.Text.Json;

namespace WindowsRestore;

internal static class LocalizationService
{
  private const string BuiltInLanguage = "en";

  private static readonly Dictionary<string, string> English = new()
  {
    ["tray.restore"] = "Restore windows",
    ["tray.load_startup"] = "Load startup windows",
    ["tray.setup"] = "Set up startup windows",
    ["tray.settings"] = "Settings",
    ["tray.updates"] = "Check for updates",
    ["tray.buy"] = "Buy",
    ["tray.about"] = "About",
    ["tray.exit"] = "Exit",
    ["welcome.title"] = "Welcome to SELDAREN Windows Restore",
    ["welcome.message"] = "SELDAREN Windows Restore runs in the notification area and records where your windows are.\n\nRight-click its tray icon to restore them after a monitor sleeps, the displays change or Windows restarts.",
    ["trial.title"] = "SELDAREN Windows Restore trial",
    ["trial.buy"] = "Buy now",
    ["trial.not_now"] = "Not now",
    ["trial.expired"] = "Your 30-day trial has ended. Buy SELDAREN Windows Restore to keep restoring your windows.",
    ["trial.five_days"] = "Your trial ends in 5 days. Buy SELDAREN Windows Restore to keep restoring your windows.",
    ["trial.one_day"] = "Your trial ends tomorrow. Buy SELDAREN Windows Restore to keep restoring your windows."
  };

  private static Dictionary<string, string>? _texts;

  private static string PackFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Languages");

  /// <summary>
  /// Always lists "en" first, then one name per *.json file in the pack folder, so ConfigureForm's
  /// first item is English.
  /// </summary>
  public static IEnumerable<string> Languages =>
    new[] { BuiltInLanguage }.Concat(Directory.Exists(PackFolder) ? Directory.GetFiles(PackFolder, "*.json").Select(Path.GetFileNameWithoutExtension) : []);

  public static string Text(string key)
  {
    // A saved language without a pack file falls back to English here instead of failing.
    _texts ??= LoadPack(new JsonStorage().Load<AppSettings>("settings.json").AppLanguage) ?? English;
    // Example: if the active pack lacks "tray.buy", Text("tray.buy") returns "Buy" from English,
    // and an unknown key such as "x.y" comes back as "x.y".
    return _texts.TryGetValue(key, out var text) || English.TryGetValue(key, out text) ? text : key;
  }

  /// <summary>
  /// The pack is read on a thread-pool thread. For a missing pack, the throw happens before
  /// assignment, so the previous table stays active; the test for "xx" checks this.
  /// </summary>
  public static Task ChangeAsync(string language) => Task.Run(() =>
  {
    _texts = LoadPack(language) ?? throw new InvalidOperationException($"No language pack is installed for \"{language}\".");
  });

  private static Dictionary<string, string>? LoadPack(string language)
  {
    // "en" never reads a file, so an en.json pack would be listed but not used.
    if (language == BuiltInLanguage)
      return English;

    var path = Path.Combine(PackFolder, language + ".json");
    return File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : null;
  }
}
