/*
 * Maps OfflineLog rows holding a time, a credential ID, relying party and user IDs with their
 * names, a device ID and a token. It overrides neither PreSave nor PostLoad, so every value is
 * stored as given.
 */
using SQLite;

namespace DB.Model
{
	[Table("OfflineLog")]
	public class OfflineLog : Model<OfflineLog>
	{
		[PrimaryKey, Column("id")]
		public long ID { get; set; }
		[Column("time")]
		public string Time { get; set; }
		[Column("cred-id")]
		public string CredID { get; set; }
		[Column("rp-id")]
		public string RPId { get; set; }
		[Column("rp-name")]
		public string RPName { get; set; }
		[Column("user-id")]
		public string UserId { get; set; }
		[Column("user-name")]
		public string UserName { get; set; }
		[Column("user-display_name")]
		public string UserDisplayName { get; set; }
		[Column("device-id")]
		public string DeviceID { get; set; }
		[Column("token")]
		public string Token { get; set; }
	}
}
