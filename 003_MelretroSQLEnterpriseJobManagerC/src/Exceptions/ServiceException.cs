/*
 * Service-layer exception deriving from SjmException, so a catch for SjmException also catches it.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Exceptions
{
    using System;
    
    public class ServiceException : SjmException
    {
        public ServiceException() { }
        public ServiceException(string message) : base(message) { }
        public ServiceException(string message, Exception inner) : base(message, inner) { }
    }
}
