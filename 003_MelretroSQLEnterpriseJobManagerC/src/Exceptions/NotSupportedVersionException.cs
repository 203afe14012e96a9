namespace Melretro.SQLEnterpriseJobManager.Core.Exceptions
{
	using System;
	using Melretro.SQLEnterpriseJobManager.Common.Exceptions;
    using Enums;

	/// <summary>
	/// Not Supported Version Exception
	/// </summary>
	public class NotSupportedVersionException : CoreException
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="NotSupportedVersionException"/> class.
		/// </summary>
		/// <param name="errorcode">The errorcode.</param>
		/// <param name="message">The message.</param>
		public NotSupportedVersionException(CoreErrorCode errorcode, string message)
				: base(errorcode, message) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="NotSupportedVersionException"/> class.
		/// </summary>
		/// <param name="errorcode">The errorcode.</param>
		/// <param name="message">The message.</param>
		/// <param name="innerException">The inner exception.</param>
		public NotSupportedVersionException(CoreErrorCode errorcode, string message, Exception innerException)
				: base(errorcode, message, innerException) { }
	}
}
