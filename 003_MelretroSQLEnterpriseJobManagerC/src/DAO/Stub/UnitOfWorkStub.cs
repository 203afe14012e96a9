/*
 * Implements the unit-of-work contract without behaviour: Begin, Commit, Rollback and Dispose do
 * nothing, and Key is only stored.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Stub
{
    public class UnitOfWorkStub : IUnitOfWork
    {
        #region IUnitOfWork Members

        public string Key { get; set; }

        public void Begin() {}

        public void Commit() {}

        public void Rollback() {}

        #endregion

        #region IDisposable Members

        public void Dispose() {}

        #endregion
    }
}
