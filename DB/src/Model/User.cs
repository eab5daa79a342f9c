/*
 * Maps a user row with its name and display name, unchanged on save and load.
 */
using SQLite;

namespace DB.Model
{
	[Table("Users")]
	public class User : Model<User>
	{
		[PrimaryKey, Column("id")]
		public string Id { get; set; }

		[Column("name")]
		public string Name { get; set; }

		[Column("display-name")]
		public string DisplayName { get; set; }
	}
}
