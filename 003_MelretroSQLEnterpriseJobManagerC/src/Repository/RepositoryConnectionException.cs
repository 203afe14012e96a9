/*
 * Carries the repository connection status behind a failure. The constructor turns that status
 * into a CoreErrorCode for the base CoreException, and ErrorStatus keeps the original status so
 * RepositoryManager can record it as its connection state.
 */
using System;
using Melretro.SQLEnterpriseJobManager.Common.Exceptions;

namespace Melretro.SQLEnterpriseJobManager.Core.Repository
{
	[Serializable]
	sealed class RepositoryConnectionException : CoreException
	{
		/// <summary>
		/// Kept alongside the error code because statuses not named in the switch, such as
		/// IncompatibleBetaVersion, all share the fallback code.
		/// </summary>
		readonly RepositoryConnectionStatus errorStatus;

		public RepositoryConnectionException(RepositoryConnectionStatus errorStatus, string message)
			: base(GetCoreErrorCode(errorStatus), message)
		{
			this.errorStatus = errorStatus;
		}

		/// <summary>
		/// Maps each listed status to its own code, and every other value to
		/// RepositoryConnectionFailure. It is static so it can run inside the base constructor
		/// call.
		/// </summary>
		static CoreErrorCode GetCoreErrorCode(RepositoryConnectionStatus errorStatus)
		{
			switch (errorStatus)
			{
				case RepositoryConnectionStatus.AuthFailure:
					return CoreErrorCode.RepositoryAuthFailure;

				case RepositoryConnectionStatus.ConnectionTimeout:
					return CoreErrorCode.RepositoryConnectionTimeout;

				case RepositoryConnectionStatus.Pending:
					return CoreErrorCode.RepositoryConnectionPending;

				case RepositoryConnectionStatus.IncorrectRepository:
					return CoreErrorCode.RepositoryIncorrect;

				case RepositoryConnectionStatus.IncompatibleVersion:
					return CoreErrorCode.RepositoryIncompatibleVersion;

				case RepositoryConnectionStatus.NetworkUnreachable:
					return CoreErrorCode.RepositoryNetworkUnreachable;

				case RepositoryConnectionStatus.HostUnreachable:
					return CoreErrorCode.RepositoryHostUnreachable;

				case RepositoryConnectionStatus.Unknown:
					return CoreErrorCode.RepositoryUnknown;

				case RepositoryConnectionStatus.NotConfigured:
					return CoreErrorCode.RepositoryNotConfigured;

				case RepositoryConnectionStatus.MaintenanceRunning:
					return CoreErrorCode.RepositoryMaintenanceRunning;

				default:
					return CoreErrorCode.RepositoryConnectionFailure;
			}
		}

		public RepositoryConnectionStatus ErrorStatus
		{
			get { return errorStatus; }
		}
	}
}
