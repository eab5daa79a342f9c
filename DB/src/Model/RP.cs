/*
 * Maps a relying party row. Credentials loads and decrypts every credential, then keeps those
 * whose RPId matches this Id.
 */
using SQLite;
using System.Collections.Generic;
using System.Linq;

namespace DB.Model
{
	[Table("RPs")]
	public class RP : Model<RP>
	{
		[PrimaryKey, Column("id")]
		public string Id { get; set; }

		[Column("name")]
		public string Name { get; set; }

		public List<Credential> Credentials
		{
			get
			{
				// Find all based on RP ID
				return Credential.FindAll().Where(c => c.RPId == this.Id).ToList();
			}
		}
	}
}
