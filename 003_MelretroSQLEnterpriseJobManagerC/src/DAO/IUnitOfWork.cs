/*
 * Declares a disposable unit of work with a string Key and Begin, Commit and Rollback steps.
 */
using System;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO
{
    public interface IUnitOfWork : IDisposable
    {
        String Key { get; set; }

        void Begin();

        void Commit();

        void Rollback();
    }
}
