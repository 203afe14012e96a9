using System;
using Melretro.SQLEnterpriseJobManager.Common.Exceptions;

namespace Melretro.SQLEnterpriseJobManager.Core.Repository
{
	[Serializable]
	sealed class RepositoryConnectionException : CoreException
	{
		readonly RepositoryConnectionStatus errorStatus;

		public RepositoryConnectionException(RepositoryConnectionStatus errorStatus, string message)
			: base(GetCoreErrorCode(errorStatus), message)
		{
			this.errorStatus = errorStatus;
		}

		/// <summary>
		/// Maps each connection status to its error code; any status not listed here, such as
		/// IncompatibleBetaVersion or Connected, falls back to the generic
		/// RepositoryConnectionFailure code.
		/// </summary>
		static CoreErrorCode GetCoreErrorCode(RepositoryConnectionStatus errorStatus)
		{
			switch (errorStatus)
			{
				case RepositoryConnectionStatus.AuthFailure:
					return CoreErrorCode.RepositoryConnectionAuthFailure;

				case RepositoryConnectionStatus.ConnectionTimeout:
					return CoreErrorCode.RepositoryConnectionTimeout;

				case RepositoryConnectionStatus.Pending:
					return CoreErrorCode.RepositoryConnectionPending;

				case RepositoryConnectionStatus.IncorrectRepository:
					return CoreErrorCode.RepositoryConnectionIncorrect;

				case RepositoryConnectionStatus.IncompatibleVersion:
					return CoreErrorCode.RepositoryConnectionIncompatibleVersion;

				case RepositoryConnectionStatus.NetworkUnreachable:
					return CoreErrorCode.RepositoryConnectionNetworkUnreachable;

				case RepositoryConnectionStatus.HostUnreachable:
					return CoreErrorCode.RepositoryConnectionHostUnreachable;

				case RepositoryConnectionStatus.Unknown:
					return CoreErrorCode.RepositoryConnectionUnknown;

				case RepositoryConnectionStatus.NotConfigured:
					return CoreErrorCode.RepositoryConnectionNotConfigured;

				case RepositoryConnectionStatus.MaintenanceRunning:
					return CoreErrorCode.RepositoryConnectionMaintenanceRunning;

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
