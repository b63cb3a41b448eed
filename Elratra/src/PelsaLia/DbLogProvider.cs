using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace PelsaLia {
  /// <summary>
  /// Represents a provider for logs and events.
  /// </summary>
  public class DbLogProvider : ILogProvider {

    private AppDbContext dbContext;

    /// <summary>
    /// Creates a new instance of DbLogProvider.
    /// </summary>
    /// <param name="dbContext">Database Context</param>
    public DbLogProvider(AppDbContext dbContext) {
      this.dbContext = dbContext;
    }

    /// <summary>
    /// Returns the latest events.
    /// </summary>
    /// <param name="limit">Limit to be used for paging</param>
    /// <param name="offset">Offset to be used for paging</param>
    public IEnumerable<Log> GetEvents(int limit, int offset) {
      // Newest first, then paged: limit 20 with offset 40 returns the 41st to 60th most recent
      // events.
      return (from e in dbContext.Log
              orderby e.Time descending
              select e).Skip(offset).Take(limit).ToList();
    }

    /// <summary>
    /// Returns all the events by specified log level.
    /// </summary>
    /// <param name="logLevel">Log level to use for filtering</param>
    public IEnumerable<Log> GetEventsByLogLevel(Microsoft.Extensions.Logging.LogLevel logLevel) {
      // Levels are stored as the numeric LogLevel value, so the match is on that number.
      return (from e in dbContext.Log
              where e.Level == (uint)logLevel
              orderby e.Time descending
              select e).ToList();
    }

    /// <summary>
    /// Returns all the events by specified username.
    /// </summary>
    /// <param name="username">Username to use for filtering</param>
    public IEnumerable<Log> GetEventsByUser(string username) {
      return (from e in dbContext.Log
              where e.Username == username
              orderby e.Time descending
              select e).ToList();
    }

    /// <summary>
    /// Logs an event within database.
    /// </summary>
    /// <param name="logType">Type of log</param>
    /// <param name="logLevel">Level of logging</param>
    /// <param name="message">Log or event message</param>
    public void Log(LoggerType logType, Microsoft.Extensions.Logging.LogLevel logLevel, string message, string username = null, Exception exception = null) {
      // Each call saves at once. Time is local server time. Only the exception message is kept, an
      // empty string when there is none, and username may be null.
      var log = new Log();
      log.Time = DateTime.Now;
      log.Level = (uint)logLevel;
      log.Logger = (uint)logType;
      log.Message = message;
      log.Exception = (exception == null) ? string.Empty : exception.Message;
      log.Username = username;

      dbContext.Log.Add(log);
      dbContext.SaveChanges();
    }

  }

}
