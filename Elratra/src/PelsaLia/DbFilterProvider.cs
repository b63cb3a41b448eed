using System;
using System.Collections.Generic;
using System.Linq;

namespace PelsaLia {
  /// <summary>
  /// Represents your provider for filters.
  /// </summary>
  public class DbFilterProvider : IFilterProvider {

    private AppDbContext dbContext;

    /// <summary>
    /// Creates a new instance of DbFilterProvider.
    /// </summary>
    /// <param name="dbContext">Database Context</param>
    public DbFilterProvider(AppDbContext dbContext) {
      this.dbContext = dbContext;
    }

    /// <summary>
    /// Creates a new filter.
    /// </summary>
    /// <param name="filter">Filter object</param>
    public uint Create(Filter filter) {
      dbContext.Filters.Add(filter);
      dbContext.SaveChanges();

      // The id is assigned by the database during SaveChanges.
      return filter.Id;
    }

    /// <summary>
    /// Updates the specified filter.
    /// </summary>
    /// <param name="filter">Filter object</param>
    public void Update(Filter filter) {
      var oldItem = (from f in dbContext.Filters
                     where f.Id == filter.Id
                     select f).FirstOrDefault();

      if (oldItem != null) {
        oldItem.Timestamp = (ulong)DateTimeOffset.Now.ToUnixTimeSeconds();

        // Name, description, value and serialised object are copied onto the stored row, which
        // takes the time of the update as its Timestamp.
        oldItem.Name = filter.Name;
        oldItem.Description = filter.Description;
        oldItem.Value = filter.Value;
        oldItem.SerializedObject = filter.SerializedObject;

        dbContext.SaveChanges();
      } else {
        // An unknown id raises a plain Exception rather than returning a result.
        throw new Exception("No such filter (ID: " + filter.Id + ").");
      }
    }

    /// <summary>
    /// Deletes the specified filter.
    /// </summary>
    /// <param name="filter">Filter object</param>
    public void Delete(Filter filter) {
      dbContext.Filters.Remove(filter);
      dbContext.SaveChanges();
    }

    /// <summary>
    /// Returns all filters.
    /// </summary>
    public IEnumerable<Filter> GetAll() {
      // ToList runs the query here, sorted by name, rather than when the caller enumerates.
      return (from x in dbContext.Filters
              orderby x.Name
              select x).ToList();
    }

    /// <summary>
    /// Returns a filter with the specified id.
    /// </summary>
    /// <param name="filterId">Unique id of the filter.</param>
    public Filter GetById(int filterId) {
      // Returns null when no filter has this id.
      return (from f in dbContext.Filters
              where f.Id == filterId
              select f).FirstOrDefault();
    }

  }

}
