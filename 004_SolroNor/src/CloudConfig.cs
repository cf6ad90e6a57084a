using DALRITRO.Helpers.Google;

namespace SolroNor
{
  /// <summary>
  /// cloudSettings.json beside the exe: the settings of each cloud provider.
  /// </summary>
  public class CloudConfig
  {
    public GoogleConfig Google { get; set; }
  }
}
