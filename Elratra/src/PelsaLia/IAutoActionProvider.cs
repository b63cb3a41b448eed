using System.Collections.Generic;

namespace PelsaLia {
  /// <summary>
  /// Stores and reads automated actions.
  /// </summary>
  public interface IAutoActionProvider {
    uint Create(AutoAction autoAction);
    void Delete(AutoAction autoAction);
    IEnumerable<AutoAction> GetAll();
    AutoAction GetById(int actionId);
    void Update(AutoAction autoAction);
  }
}
