namespace PelsaLia {
  /// <summary>
  /// What wrote a Log entry; stored as its number in Log.Logger.
  /// </summary>
  public enum LoggerType {
    AutoAction
  }
}
