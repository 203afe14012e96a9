using System.Diagnostics.CodeAnalysis;
using System.IdentityModel.Selectors;

namespace Melretro.SQLEnterpriseJobManager.Service.Security
{
    /// <summary>
    /// Validate returns without throwing for any input, so this validator accepts every user name
    /// and password.
    /// </summary>
    public class CustomUserValidator : UserNamePasswordValidator
    {
        /// <summary>
        /// Validates the username and password.
        /// </summary>
        /// <param name="userName">Name of the user.</param>
        /// <param name="password">The password.</param>
        public override void Validate(string userName, string password)
        {
        }
    }
}
