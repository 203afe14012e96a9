/*
 * Represents a caller built from signed claims. The constructor reads identity claims from the
 * first application into a User. The claims are serialized to Base64 JSON, signed with
 * HMAC-SHA256, and compared with HeaderSignature. GetSerializedClaims caches its output, so every
 * signature check runs over the claims as they were when first serialized. One static JSON
 * serializer is created on first use and shared by the instance and static methods.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization;
using System.IdentityModel.Claims;
using System.IdentityModel.Tokens;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using Melretro.SQLEnterpriseJobManager.Core.Facade;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain.Security
{
	[DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
	public class AuthenticatedUser : IExtensibleDataObject
	{
		private static DataContractJsonSerializer UserApplicationsSerializer;
		public AuthenticatedUser()
		{
			ApplicationClaims = new UserApplications();
		}
		public AuthenticatedUser(UserApplications appclaims, string signature)
		{
			HeaderSignature = signature;
			ApplicationClaims = appclaims;
			// An empty claim set is rejected before the first element is indexed.
			if( appclaims.Count == 0)
			{
				throw new SecurityTokenValidationException("Authentication token is does not contain claims");
			}

			UserApplication application = appclaims[0];
			User user = new User();

			foreach(UserApplicationClaim claim in application.Claims)
			{
				// A claim must match on both type and right. A claim with the right type but
				// another right is ignored, and a later match overwrites an earlier one.
				if(claim.ClaimType.Equals( ClaimTypes.NameIdentifier) &&
					claim.Right.Equals(Rights.Identity))
				{
					user.Name = claim.Resource;
				}
				else if( claim.ClaimType.Equals(ClaimTypes.PPID) &&
					claim.Right.Equals( Rights.PossessProperty) )
				{
					// Int32.Parse throws FormatException if the resource is not a whole number,
					// and that aborts construction.
					user.Id = Int32.Parse(claim.Resource);
				}
				else if( claim.ClaimType.Equals( ClaimTypes.Email) &&
					claim.Right.Equals( Rights.PossessProperty))
				{
					user.EmailAddress = claim.Resource;
				}
			}

			// Without a name claim, User stays null even if an id or email was found.
			if( !String.IsNullOrEmpty( user.Name ) )
			{
				User = user;
			}

		}

		[DataMember(Order = 1)]
		public User User
		{ get; set; }

		[DataMember(Order = 2)]
		public UserApplications ApplicationClaims
		{ get; set; }

		[DataMember(Order = 3)]
		public string HeaderSignature
		{ get; set; }

		[DataMember(Order = 4, IsRequired = false, EmitDefaultValue = false)]
		public string AuthorizationHeader
		{ get; set; }

		private string _serializedClaims;
		public string GetSerializedClaims()
		{
			if( !String.IsNullOrEmpty( _serializedClaims))
			{
				return _serializedClaims;
			}

			if( UserApplicationsSerializer == null)
			{
				UserApplicationsSerializer = new DataContractJsonSerializer(typeof(UserApplications));
			}

			string claimString = null;
			using( MemoryStream stream = new MemoryStream())
			{
				UserApplicationsSerializer.WriteObject(stream, ApplicationClaims);
				// GetBuffer returns the whole internal array, so limiting the length keeps unused
				// trailing bytes out of the Base64 text.
				claimString = _serializedClaims = Convert.ToBase64String( stream.GetBuffer(),0, (int)stream.Length);
			}

			return claimString;
		}

		public static UserApplications GetDeserializedClaims(string claims)
		{
			if( UserApplicationsSerializer == null)
			{
				UserApplicationsSerializer = new DataContractJsonSerializer(typeof(UserApplications));
			}

            // Reverses GetSerializedClaims: the Base64 text becomes UTF-8 JSON text, which is then
            // re-encoded as UTF-16 bytes for the reader.
            claims = Encoding.UTF8.GetString(Convert.FromBase64String(claims));

			using (MemoryStream stream = new MemoryStream(Encoding.Unicode.GetBytes(claims)))
			{
				return UserApplicationsSerializer.ReadObject(stream) as UserApplications;
			}
		}

		public string GetAuthorizationHeader()
		{
			// The Basic scheme value is the Base64 of user:password, with both parts taken from
			// ConfigurationFacade.
			return "BASIC " + GetUserNamePassword();
		}
	
		private string GetExpiryTime()
		{
			DateTime utcDate = DateTime.UtcNow;
			DateTime epocStart = new DateTime(1970, 1, 1);
			TimeSpan timeSpanFromEpoch = utcDate.ToUniversalTime() - epocStart;
			string expirYtimeString = Math.Floor(timeSpanFromEpoch.TotalMilliseconds).ToString();
			byte[] bytes = new byte[expirYtimeString.Length * 2];
			Buffer.BlockCopy(expirYtimeString.ToCharArray(), 0, bytes, 0, bytes.Length);
			return Convert.ToBase64String(bytes);

		}

		private string GetUserNamePassword()
		{
			string userName = ConfigurationFacade.Instance.ServiceAdminUser;
			userName = userName + ":" + ConfigurationFacade.Instance.ServiceAdminPassword;
			byte[] usernamePassword = Encoding.ASCII.GetBytes(userName);

			return System.Convert.ToBase64String(usernamePassword);
		}

		public string GetSerializedClaimsSignature(byte[] signingKey)
		{
			HMACSHA256 mac = new HMACSHA256(signingKey);
			mac.Initialize();
			string serialzedClaim = GetSerializedClaims();
			// The Base64 claim text is pure ASCII, so encoding it as ASCII loses nothing.
			byte[] hashBytes = mac.ComputeHash( Encoding.ASCII.GetBytes( serialzedClaim));
			return Convert.ToBase64String(hashBytes);
		}

		public bool IsSignatureValid( byte[] signingKey)
		{
			string signature = GetSerializedClaimsSignature( signingKey);
			return FixedTimeEquals( signature, HeaderSignature);
		}

		private static bool FixedTimeEquals(string expected, string actual)
		{
			if (expected == null || actual == null)
			{
				return false;
			}

			// Folding the length difference into diff makes strings of unequal length fail. For
			// example, lengths 44 and 43 give 44 ^ 43 = 7, which is nonzero even if the shared
			// prefix matches. The loop also does not stop at the first differing character.
			int diff = expected.Length ^ actual.Length;
			for (int i = 0; i < expected.Length && i < actual.Length; i++)
			{
				diff |= expected[i] ^ actual[i];
			}
			return diff == 0;
		}
		#region IExtensibleDataObject Members

		public ExtensionDataObject ExtensionData
		{ get; set; }

		#endregion
	}
}
