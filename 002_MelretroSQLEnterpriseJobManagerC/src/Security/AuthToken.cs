namespace Melretro.SQLEnterpriseJobManager.Common.Security
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// A Windows credential pair (user name as "domain\user", password). Two tokens are equal when
    /// both the user name (ignoring case) and the password (exactly) are equal, so a token can be
    /// part of a dictionary key.
    /// </summary>
    [DataContract]
    [Serializable]
    public sealed class AuthToken : IEquatable<AuthToken>
    {
        public AuthToken(string username, string password)
        {
            Username = username;
            Password = password;
        }

        [DataMember(Name = "username")]
        public string Username { get; private set; }

        [DataMember(Name = "password")]
        public string Password { get; private set; }

        public bool Equals(AuthToken other)
        {
            if (other == null)
                return false;
            return string.Equals(Username, other.Username, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(Password, other.Password, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as AuthToken);
        }

        public override int GetHashCode()
        {
            int hash = Username == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Username);
            return (hash * 397) ^ (Password == null ? 0 : Password.GetHashCode());
        }

        /// <summary>
        /// The password appears only as its hash code.
        /// </summary>
        public override string ToString()
        {
            return string.Format("AuthToken [Username={0}, Password Hashcode={1:x8}]", Username, Password != null ? Password.GetHashCode() : 0);
        }
    }
}
