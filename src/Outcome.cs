/// <summary>
/// Updater result: continue in this process, or restart the launcher.
/// </summary>
enum Outcome {
    Ready = 0,
    Restart = 1,
}
