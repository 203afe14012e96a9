/*
 * License check result; OK is zero, the other values name the failure.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Services.Licensing
{
	public enum LicenseStatus
	{
		OK,
		Expired,
		CountExceeded,
		KeyNotValid
	}
}
