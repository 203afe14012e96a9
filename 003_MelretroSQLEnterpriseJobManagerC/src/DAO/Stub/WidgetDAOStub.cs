using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Stub
{
  /// <summary>
  /// Declares no members of its own.
  /// </summary>
  internal class WidgetDAOStub : IWidgetDAO
  {
  }
}
