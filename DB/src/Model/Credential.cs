/*
 * Maps a credential row and resolves its user, relying party and security keys from the stored
 * IDs. The private key is RSA-encrypted in the table and decrypted after each load.
 */
using Encryption;
using SQLite;
using System.Collections.Generic;
using System.Linq;

namespace DB.Model
{
	[Table("Credentials")]
	public class Credential : Model<Credential>
	{
		[PrimaryKey, Column("id")]
		public string Id { get; set; }

		[Column("sign-count")]
		public string SignCount { get; set; }

		[Column("cred-random")]
		public string CredRandom { get; set; }

		[Column("public-key")]
		public string PublicKey { get; set; }

		[Column("private-key")]
		public string PrivateKey { get; set; }

		[Column("rp-id")]
		public string RPId { get; set; }

		[Column("user-id")]
		public string UserId { get; set; }

		[Column("token")]
		public string Token { get; set; }

		/// <summary>
		/// Loads and decrypts every SecurityKey row, then filters them in memory by CredentialId,
		/// so each read repeats a full table scan.
		/// </summary>
		public List<SecurityKey> SecurityKeys
		{
			get
			{
				// Find all based on credential ID
				return SecurityKey.FindAll().Where(sk => sk.CredentialId == this.Id).ToList();
			}
		}

		public User User { get { return User.FindById(UserId); } }
		public RP RP { get { return RP.FindById(RPId); } }

		/// <summary>
		/// Through Save this runs on a clone, so only the stored copy is encrypted. Through Insert
		/// it encrypts the caller's own object.
		/// </summary>
		protected override void PreSave()
		{
			// Rows with no ID or no key are stored and loaded without change.
			if (Id == null || PrivateKey == null)
				return;

			using RSACrypto rsaCrypto = new RSACrypto();
			PrivateKey = rsaCrypto.Encrypt(PrivateKey);
		}

		protected override void PostLoad()
		{
			if (Id == null || PrivateKey == null)
				return;

			using RSACrypto rsaCrypto = new RSACrypto();
			PrivateKey = rsaCrypto.Decrypt(PrivateKey);
		}
	}
}
