/*
 * Subscription-related exception deriving from SjmException; constructors forward message and
 * inner exception unchanged to the base.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Exceptions
{
    using System;

    public class SubscriptionsException : SjmException
    {
        public SubscriptionsException() { }
        public SubscriptionsException(string message) : base(message) { }
        public SubscriptionsException(string message, Exception inner) : base(message, inner) { }
    }
}
