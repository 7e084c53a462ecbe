/// <summary>
/// The texts of the window's recovery screen, in the order the window reads them.
/// </summary>
internal static class RecoveryText
{
  public static readonly string[] Labels =
  {
    // 0: the button that opens the offline catalogue.
    "Open offline catalogue",
    // 1: the button that tries again after a failure.
    "Try again",
    // 2: the first line of the startup error; the failed step and its code follow on the next line.
    "Daldetra Global could not start.",
    // 3: the message that the runtime is missing.
    "Microsoft WebView2 Runtime is needed to open Daldetra Global.",
    // 4: the button that installs the runtime.
    "Install WebView2 Runtime"
  };
}
