/*
 * CoreException subtype carrying a CoreErrorCode; with no access modifier the class is internal,
 * visible only inside its own assembly.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Exceptions
{
	using System;
    using Melretro.SQLEnterpriseJobManager.Common.Exceptions;
    using Enums;

	class NoSysAdminRoleException : CoreException
	{
		public NoSysAdminRoleException(CoreErrorCode errorcode, string message)
				: base(errorcode, message) { }

		public NoSysAdminRoleException(CoreErrorCode errorcode, string message, Exception innerException)
				: base(errorcode, message, innerException) { }

	}
}
