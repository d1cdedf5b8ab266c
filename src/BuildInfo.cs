/// <summary>
/// Compile-time version constants and the update download location.
/// </summary>
static class BuildInfo {
    public const string Version = "1.0.42";
    public const string FileVersion = "1.0.42.0";
    public const string UpdateUrl = "https://downloads.example/client/";
}
