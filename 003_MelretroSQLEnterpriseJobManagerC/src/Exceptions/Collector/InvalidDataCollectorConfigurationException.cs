/*
 * Exception for an invalid data collector configuration; it derives from Exception directly, so
 * catch blocks for SjmException do not catch it.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Exceptions.Collector
{
	using System;
	

	public class InvalidDataCollectorConfigurationException : Exception
	{
        public InvalidDataCollectorConfigurationException() { }
        public InvalidDataCollectorConfigurationException(string message) : base(message) { }
        public InvalidDataCollectorConfigurationException(string message, Exception inner) : base(message, inner) { }
	
    }
}
