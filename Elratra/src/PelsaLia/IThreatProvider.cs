namespace PelsaLia {
  /// <summary>
  /// Reads stored threats.
  /// </summary>
  public interface IThreatProvider {
    int Count(Filter filter, ulong sinceTimestamp);
  }
}
