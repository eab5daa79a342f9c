/*
 * Keeps one SQLite connection for the whole process, opened on a Storage.db file beside the
 * running assembly. When the single instance is built, it creates the tables for the five model
 * types.
 */
using DB.Model;
using SQLite;
using System.IO;
using System.Reflection;

namespace DB
{
	public class Database
	{
		public static Database instance = new Database();

		private readonly SQLiteConnection _connection;
		public static SQLiteConnection DB { get { return instance._connection; } }
		public readonly string DatabasePath = Path.Combine(
			Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Storage.db");

		private Database()
		{
			_connection = new SQLiteConnection(DatabasePath, true);

			// This runs when Database is first used, so any model call makes sure these tables
			// exist before it queries them.
			_connection.CreateTable<User>();
			_connection.CreateTable<RP>();
			_connection.CreateTable<Credential>();
			_connection.CreateTable<SecurityKey>();
			_connection.CreateTable<OfflineLog>();
		}
	}
}
