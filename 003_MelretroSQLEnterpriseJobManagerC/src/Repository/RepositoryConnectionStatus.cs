namespace Melretro.SQLEnterpriseJobManager.Core.Repository
{
	public enum RepositoryConnectionStatus
	{
		/// <summary>
		/// Pending is 0, so an unset status reads as still connecting; only Connected marks
		/// success.
		/// </summary>
		Pending,				// Trying to connect now
		IncorrectRepository,	// Wrong version
		Connected,				// Success
		IncompatibleVersion,	// Unsupported DB engine version
		ConnectionTimeout,		// Some kind of error
		NetworkUnreachable,		// Check the network settings
		HostUnreachable,		// Check the host address
		Unknown,				// Unknown error
		NotConfigured,			// Invalid configuration
		AuthFailure,
        MaintenanceRunning,
        IncompatibleBetaVersion,
	}
}
