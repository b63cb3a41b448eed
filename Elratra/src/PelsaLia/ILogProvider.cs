/*
 * Defines the console log store: paged and filtered reads of Log entries, plus one method that
 * writes an entry.
 */
using System;
using System.Collections.Generic;

namespace PelsaLia {
  /// <summary>
  /// Writes and reads the console's own log.
  /// </summary>
  public interface ILogProvider {
    IEnumerable<Log> GetEvents(int limit, int offset);
    IEnumerable<Log> GetEventsByLogLevel(Microsoft.Extensions.Logging.LogLevel logLevel);
    IEnumerable<Log> GetEventsByUser(string username);
    /// <summary>
    /// The username and exception arguments are optional and default to null.
    /// </summary>
    void Log(LoggerType logType, Microsoft.Extensions.Logging.LogLevel logLevel, string message, string username = null, Exception exception = null);
  }
}
