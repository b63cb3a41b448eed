using System;
using System.Collections.Generic;
using System.Linq;

namespace PelsaLia {
  /// <summary>
  /// Represents your provider for automated actions.
  /// </summary>
  internal class DbAutoActionProvider : IAutoActionProvider {

    private AppDbContext dbContext;
    private IThreatProvider threatProvider;

    /// <summary>
    /// Creates a new instance of DbAutoActionProvider.
    /// </summary>
    /// <param name="dbContext">Database Context</param>
    public DbAutoActionProvider(AppDbContext dbContext, IThreatProvider threatProvider) {
      this.dbContext = dbContext;
      this.threatProvider = threatProvider;
    }

    /// <summary>
    /// Creates a new automated action.
    /// </summary>
    /// <param name="autoAction">Automated action object</param>
    public uint Create(AutoAction autoAction) {
      // Creation time is local server time, not UTC.
      autoAction.TimeCreated = DateTime.Now;

      dbContext.AutoActions.Add(autoAction);
      dbContext.SaveChanges();

      // The id is filled in by the database during SaveChanges, so it is read only after the save.
      return autoAction.Id;
    }

    /// <summary>
    /// Deletes the specified automated action.
    /// </summary>
    /// <param name="autoAction">Automated action object</param>
    public void Delete(AutoAction autoAction) {
      dbContext.AutoActions.Remove(autoAction);
      dbContext.SaveChanges();
    }

    /// <summary>
    /// Returns all automated actions.
    /// </summary>
    public IEnumerable<AutoAction> GetAll() {
      // ToList runs the query here, sorted by name, rather than when the caller enumerates.
      return (from x in dbContext.AutoActions
              orderby x.Name
              select x).ToList();
    }

    /// <summary>
    /// Returns an automated action with the specifed id.
    /// </summary>
    /// <param name="actionId">Unique id of the automated action</param>
    public AutoAction GetById(int actionId) {
      // Returns null when no action has this id.
      return (from x in dbContext.AutoActions
              where x.Id == actionId
              select x).FirstOrDefault();
    }

    /// <summary>
    /// Updates the specified automated action.
    /// </summary>
    /// <param name="autoAction">Automated action object</param>
    public void Update(AutoAction autoAction) {
      // The stored row is loaded and tracked, so SaveChanges writes back only the fields copied
      // below.
      var oldItem = (from x in dbContext.AutoActions
                     where x.Id == autoAction.Id
                     select x).FirstOrDefault();

      if (oldItem != null) {
        autoAction.TimeCreated = DateTime.Now;

        // Only these seven fields are copied; the stored id and creation time of the row stay
        // unchanged.
        oldItem.Name = autoAction.Name;
        oldItem.Description = autoAction.Description;
        oldItem.FilterId = autoAction.FilterId;
        oldItem.MinEventsCount = autoAction.MinEventsCount;
        oldItem.DuringMinutes = autoAction.DuringMinutes;
        oldItem.Emails = autoAction.Emails;
        oldItem.Command = autoAction.Command;

        dbContext.SaveChanges();
      } else {
        // An unknown id raises a plain Exception rather than returning a result.
        throw new Exception("No such Auto Action (ID: " + autoAction.Id + ").");
      }
    }

  }

}
