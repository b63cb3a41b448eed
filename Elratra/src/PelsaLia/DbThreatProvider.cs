using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;

namespace PelsaLia {
  /// <summary>
  /// Represents a provider for threats (table Events0).
  /// </summary>
  public class DbThreatProvider : IThreatProvider {

    private AppDbContext dbContext;

    /// <summary>
    /// Creates a new instance of DbThreatProvider.
    /// </summary>
    /// <param name="dbContext">Database Context</param>
    public DbThreatProvider(AppDbContext dbContext) {
      this.dbContext = dbContext;
    }

    /// <summary>
    /// Counts the threats newer than sinceTimestamp (Unix time in microseconds) that match the
    /// filter.
    /// </summary>
    /// <param name="filter">Filter object</param>
    /// <param name="sinceTimestamp">Only threats after this time are counted</param>
    public int Count(Filter filter, ulong sinceTimestamp) {
      var items = JArray.Parse(filter.Value);
      // SQLite compares the stored timestamps itself; EF can't translate a ulong comparison.
      return dbContext.Threats.FromSql($"SELECT * FROM Events0 WHERE Timestamp > {(long)sinceTimestamp}")
        .AsEnumerable().Count(t => Matches(items, t));
    }

    /// <summary>
    /// Items of type 0 are conditions "key=value", items of type 1 are "and" or "or"; the
    /// conditions are joined from left to right, and no condition matches nothing.
    /// </summary>
    private static bool Matches(JArray items, Threat threat) {
      bool? result = null;
      string join = "or";
      foreach (var item in items) {
        string value = (string)item["value"];
        if ((int)item["type"] == 1) {
          join = value;
          continue;
        }
        bool holds = Holds(value, threat);
        result = result == null ? holds : (join == "and" ? result.Value && holds : result.Value || holds);
      }
      return result == true;
    }

    /// <summary>
    /// A condition holds when the field its key names contains its value, ignoring case; the value
    /// may be in double quotes. An unknown key holds for no threat.
    /// </summary>
    private static bool Holds(string condition, Threat threat) {
      int eq = condition.IndexOf('=');
      if (eq < 0) {
        return false;
      }
      string value = condition.Substring(eq + 1).Trim();
      if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"') {
        value = value.Substring(1, value.Length - 2);
      }
      string field;
      switch (condition.Substring(0, eq).Trim()) {
        case "group": field = threat.Class; break;
        case "name": field = threat.Message; break;
        case "geo.continent": field = threat.GeoContinent; break;
        default: return false;
      }
      return field != null && field.Contains(value, StringComparison.OrdinalIgnoreCase);
    }

  }

}
