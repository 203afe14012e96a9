/*
 * Data-access exception in the SjmException family; its three constructors pass straight through
 * to the base.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Exceptions
{
    using System;

    public class DAOException : SjmException
    {
        public DAOException() { }
        public DAOException(string message) : base(message) { }
        public DAOException(string message, Exception inner) : base(message, inner) { }
    }
}
