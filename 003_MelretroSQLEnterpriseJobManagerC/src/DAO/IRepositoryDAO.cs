/*
 * Declares a single read of the repository's creation DateTime.
 */
using System;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO
{
    public interface IRepositoryDAO
    {
        DateTime GetCreationDateTime();
    }
}
