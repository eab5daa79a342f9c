/*
 * Maps a security key device row linked to a credential by CredentialId. PIN token, retries,
 * maximum attempts and expiry are RSA-encrypted in storage and decrypted after loading. Besides
 * the base lookups, it can find and delete rows by DeviceId.
 */
using Encryption;
using SQLite;

namespace DB.Model
{
	[Table("SecurityKeyDevices")]
	public class SecurityKey : Model<SecurityKey>
	{
		[PrimaryKey, Column("id")]
		public string Id { get; set; }

		[Column("device-id"), NotNull]
		public string DeviceId { get; set; }

		[Column("pin")]
		public string Pin { get; set; }

		[Column("pin-token")]
		public string PinToken { get; set; }

		[Column("retries")]
		public string Retries { get; set; }

		[Column("max-attempts")]
		public string MaxAttempts { get; set; }

		[Column("expire-time")]
		public string ExpireTime { get; set; }

		[Column("credential-id"), NotNull]
		public string CredentialId { get; set; }

		[Column("sync-flag")]
		public bool SyncRequired { get; set; }

		[Column("pin-status")]
		public bool? PinStatus { get; set; }

		public Credential Credential { get { return Credential.FindById(CredentialId); } }

		/// <summary>
		/// Finds SecurityKey based on DeviceId
		/// </summary>
		public static SecurityKey FindByDeviceID(string deviceId)
		{
			// Find with a predicate returns the first matching row or null, so if several rows
			// share a DeviceId, only one is returned.
			SecurityKey result = Database.DB.Find<SecurityKey>(c => c.DeviceId == deviceId);
			if (result != null)
			{
				result.PostLoad();
			}

			return result;
		}

		/// <summary>
		/// Deletes SecurityKey based on DeviceId
		/// </summary>
		/// <param name="deviceId"></param>
		public static void DeleteByDeviceId(string deviceId)
		{
			SecurityKey result = SecurityKey.FindByDeviceID(deviceId);
			// Delete uses the loaded object's primary key, so decrypting its fields has no effect
			// on which row is removed.
			if (result != null)
				Database.DB.Delete(result);
		}

		protected override void PreSave()
		{
			if (Id == null)
				return;

			// Encrypt PINToken and Retries
			RSACrypto rsaCrypto = new RSACrypto();
			if (PinToken != null)
				PinToken = rsaCrypto.Encrypt(PinToken);

			if (Retries != null)
				Retries = rsaCrypto.Encrypt(Retries);

			if (MaxAttempts != null)
				MaxAttempts = rsaCrypto.Encrypt(MaxAttempts);

			if (ExpireTime != null)
				ExpireTime = rsaCrypto.Encrypt(ExpireTime);

			// A null PinStatus is stored as true. Because Save passes a clone, the caller's object
			// still holds null.
			if (!PinStatus.HasValue)
				PinStatus = true;
		}

		/// <summary>
		/// Reverses PreSave for the same four fields. Fields saved as null come back null and are
		/// not decrypted.
		/// </summary>
		protected override void PostLoad()
		{
			if (Id == null)
				return;

			// Decrypt PinTOken and Retries
			RSACrypto rsaCrypto = new RSACrypto();
			if (PinToken != null)
				PinToken = rsaCrypto.Decrypt(PinToken);

			if (Retries != null)
				Retries = rsaCrypto.Decrypt(Retries);

			if (MaxAttempts != null)
				MaxAttempts = rsaCrypto.Decrypt(MaxAttempts);

			if (ExpireTime != null)
				ExpireTime = rsaCrypto.Decrypt(ExpireTime);
		}
	}
}
