/*
 * Checks the store's field encryption by reading rows twice: through the model finders, which must
 * give back the written values, and through a raw query on the table, which must not. Encrypted
 * fields are the security key's PIN token, retries, max attempts and expiry, and the credential's
 * private key. A second save of the same object must still read back in plain form.
 */
using DB;
using DB.Model;
using System;
using System.Security.Cryptography;
using Xunit;

namespace Security.Tests
{
    public class StoreTests
    {
        [Fact]
        public void EncryptedFieldsReadBackAsWrittenAndAreNotStoredPlain()
        {
            SecurityKey key = OfflineStore.Seed(out ECDsa credentialKey, k => k.PinToken = "00ff10ab");
            // Hex of the private scalar, compared with what the store returns and searched for in
            // the raw row.
            string privateKey = Convert.ToHexString(credentialKey.ExportParameters(true).D);

            SecurityKey read = SecurityKey.FindById(key.Id);
            // A raw query skips the model's decryption, so these fields show what is stored.
            SecurityKey raw = Database.DB.Query<SecurityKey>("select * from SecurityKeyDevices where id = ?", key.Id)[0];
            foreach ((string plain, string loaded, string stored) in new[] { (key.PinToken, read.PinToken, raw.PinToken),
                (key.Retries, read.Retries, raw.Retries), (key.MaxAttempts, read.MaxAttempts, raw.MaxAttempts),
                (key.ExpireTime, read.ExpireTime, raw.ExpireTime) })
            {
                Assert.Equal(plain, loaded);
                Assert.NotEqual(plain, stored);
            }
            Assert.Equal(privateKey, Credential.FindById(key.CredentialId).PrivateKey);
            Assert.DoesNotContain(privateKey, Database.DB.Query<Credential>("select * from Credentials where id = ?", key.CredentialId)[0].PrivateKey);

            // Save encrypts a copy: the saved object keeps its plain values and a second Save does not encrypt twice.
            key.Retries = "5";
            key.Save();
            Assert.Equal("5", SecurityKey.FindById(key.Id).Retries);
            Assert.Equal("00ff10ab", SecurityKey.FindById(key.Id).PinToken);
        }
    }
}
