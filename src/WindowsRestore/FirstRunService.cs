/*
 * Reports the welcome as due once per settings folder: the first call saves WelcomeShown as true
 * to firstrun.json before returning true, and later calls return false.
 */
namespace WindowsRestore;

internal sealed class FirstRunState
{
  public bool WelcomeShown { get; set; }
}

internal static class FirstRunService
{
  private const string StateFile = "firstrun.json";

  public static bool ShouldShowWelcome()
  {
    var storage = new JsonStorage();
    var state = storage.Load<FirstRunState>(StateFile);
    if (state.WelcomeShown)
      return false;

    state.WelcomeShown = true;
    storage.Save(StateFile, state);
    return true;
  }
}
