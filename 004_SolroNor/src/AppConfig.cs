namespace SolroNor
{
  /// <summary>
  /// The Settings section of appSettings.json; an environment variable such as
  /// Settings__NotificationServiceUrl overrides a value.
  /// </summary>
  public class AppConfig
  {
    public bool UseDebugValues { get; set; }
    public string NotificationServiceUrl { get; set; }
  }
}
