/*
 * Tracks a 30-day trial whose start time is kept in a JSON state file and written on first query
 * if the stored value does not parse. Every property and method reloads that file.
 * PendingWarningDays also records which expiry warnings it has returned, so each is offered only
 * once.
 */
namespace WindowsRestore;

internal sealed class TrialState
{
  public string StartedUtc { get; set; } = "";
  public bool FiveDayWarningShown { get; set; }
  public bool OneDayWarningShown { get; set; }
}

internal static class TrialService
{
  private const int TrialDays = 30;
  private const string StateFile = "licence.json";

  /// <summary>
  /// Counts whole elapsed days: a start 10.4 days ago floors to 10, leaving 20. After 30 or more
  /// days the result is clamped to 0.
  /// </summary>
  public static int DaysRemaining => Math.Max(0, TrialDays - (int)Math.Floor((DateTime.UtcNow - StartedUtc()).TotalDays));
  public static bool IsActive => DateTime.UtcNow < StartedUtc().AddDays(TrialDays);
  public static DateTime ExpiresUtc => StartedUtc().AddDays(TrialDays);

  public static int? PendingWarningDays()
  {
    if (!IsActive)
      return null;

    var state = LoadState();
    var remaining = ExpiresUtc - DateTime.UtcNow;

    // The one-day check comes first and also marks the five-day warning. A trial first checked
    // with 0.5 days left therefore returns 1 and never later returns 5.
    if (remaining <= TimeSpan.FromDays(1) && !state.OneDayWarningShown)
    {
      state.OneDayWarningShown = true;
      state.FiveDayWarningShown = true;
      SaveState(state);
      return 1;
    }

    if (remaining <= TimeSpan.FromDays(5) && !state.FiveDayWarningShown)
    {
      state.FiveDayWarningShown = true;
      SaveState(state);
      return 5;
    }

    return null;
  }

  /// <summary>
  /// An empty or unparseable start value starts the trial now and saves it. Parsed values keep
  /// their stored kind and are converted to UTC.
  /// </summary>
  private static DateTime StartedUtc()
  {
    var state = LoadState();
    if (DateTime.TryParse(state.StartedUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
      return parsed.ToUniversalTime();

    var now = DateTime.UtcNow;
    state.StartedUtc = now.ToString("O");
    SaveState(state);
    return now;
  }

  private static TrialState LoadState() => new JsonStorage().Load<TrialState>(StateFile);
  private static void SaveState(TrialState state) => new JsonStorage().Save(StateFile, state);
}
