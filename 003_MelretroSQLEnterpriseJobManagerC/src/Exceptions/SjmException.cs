/*
 * Common base for DAOException, ServiceException and SubscriptionsException; catching it catches
 * all three.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Exceptions
{
    using System;

    public class SjmException : Exception
    {
        public SjmException() { }
        public SjmException(string message) : base(message) { }
        public SjmException(string message, Exception inner) : base(message, inner) { }
    }    
}
