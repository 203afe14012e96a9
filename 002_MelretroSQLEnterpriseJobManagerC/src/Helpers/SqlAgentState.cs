namespace Melretro.SQLEnterpriseJobManager.Common.Helpers
{
	/// <summary>
	/// This enumerator specifies the list of SQL agent status
	/// obtained from either cluster or stand alone instances.
	/// </summary>
	public enum SqlAgentState
	{
		/// <summary>
		/// SQL Agent Service is Running.
		/// </summary>
		Running = 0,

		/// <summary>
		/// SQL Agent Service is Stopped.
		/// </summary>
		Stopped = 1,

		/// <summary>
		/// SQL Agent Service is Stopping.
		/// </summary>
		Stopping = 2,

		/// <summary>
		/// SQL Agent Service is Starting.
		/// </summary>
		Starting = 3,

		/// <summary>
		/// SQL Agent Service is Unknown.
		/// </summary>
		Unknown = 4
	}
}
