using System.Collections.Generic;

namespace PelsaLia {
  /// <summary>
  /// Stores and reads threat filters.
  /// </summary>
  public interface IFilterProvider {
    uint Create(Filter filter);
    void Update(Filter filter);
    void Delete(Filter filter);
    IEnumerable<Filter> GetAll();
    Filter GetById(int filterId);
  }
}
