/*
 * Checks the password helpers and the credential key. QuickEncrypt output must round-trip through
 * QuickDecrypt without showing the plain text, and DecodePassword decrypts only values carrying
 * the enc: prefix. EmailSettings derives each password property from the other, and AuthToken
 * equality ignores case in the user name but not in the password.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.Security;
using Xunit;

namespace Melretro.SQLEnterpriseJobManager.Tests.Common
{
    /// <summary>
    /// Stored passwords must decrypt to what was stored; credentials key the identity cache.
    /// </summary>
    public class SecurityTests
    {
        [Fact]
        public void EncryptedPasswordsDecryptToThePlainText()
        {
            string plain = "P@ss w0rd 'ü'";
            string first = EncryptionHelper.QuickEncrypt(plain);
            // Both results only have to decrypt, so this test holds whether or not QuickEncrypt
            // gives the same output twice.
            string second = EncryptionHelper.QuickEncrypt(plain);

            Assert.NotEqual(plain, first);
            // The plain text must not appear anywhere inside the cipher text, which is stricter
            // than the inequality above.
            Assert.DoesNotContain(plain, first);
            Assert.Equal(plain, EncryptionHelper.QuickDecrypt(first));
            Assert.Equal(plain, EncryptionHelper.QuickDecrypt(second));
        }

        [Fact]
        public void DecodePasswordDecryptsOnlyMarkedValues()
        {
            Assert.Equal("secret", EncryptionHelper.DecodePassword("enc:" + EncryptionHelper.QuickEncrypt("secret")));
            // A value without the prefix comes back as is, so unmarked stored passwords keep
            // working.
            Assert.Equal("secret", EncryptionHelper.DecodePassword("secret"));
            Assert.Null(EncryptionHelper.DecodePassword(null));
        }

        [Fact]
        public void EmailSettingsKeepBothPasswordFormsInStep()
        {
            var settings = new EmailSettings { PlainTextPassword = "smtp-pass" };
            // This instance is built from the encrypted form alone and must still yield the plain
            // text.
            var stored = new EmailSettings { EncryptedPassword = settings.EncryptedPassword };

            Assert.NotEqual("smtp-pass", settings.EncryptedPassword);
            Assert.Equal("smtp-pass", stored.PlainTextPassword);
        }

        [Fact]
        public void AuthTokensWithTheSameCredentialsAreOneKey()
        {
            var tokens = new HashSet<AuthToken> { new AuthToken(@"DOMAIN\User", "pw") };

            // The HashSet finds this token only if GetHashCode, and not just Equals, ignores the
            // case of the user name.
            Assert.Contains(new AuthToken(@"domain\user", "pw"), tokens);
            Assert.DoesNotContain(new AuthToken(@"DOMAIN\User", "PW"), tokens);
            Assert.DoesNotContain(new AuthToken(@"DOMAIN\Other", "pw"), tokens);
            // Equals(null) returns false rather than throwing.
            Assert.False(new AuthToken("u", "p").Equals(null));
        }
    }
}
