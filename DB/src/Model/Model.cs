/*
 * Generic base for the table models. Its static finders and writers use the shared Database
 * connection, calling PostLoad after each read and PreSave before inserts and saves so subclasses
 * can change fields for storage.
 */
using System.Collections.Generic;

namespace DB.Model
{
	public class Model<T> where T : Model<T>, new()
	{
		public static T FindById(string id)
		{
			T result = Database.DB.Find<T>(id);
			if (result != null)
			{
				result.PostLoad();
			}

			return result;
		}

		public static List<T> FindAll()
		{
			List<T> result = Database.DB.Table<T>().ToList();

			foreach (T r in result)
			{
				r.PostLoad();
			}

			return result;
		}

		public static void Insert(T item)
		{
			item.PreSave();
			Database.DB.Insert(item);
		}

		public static void Delete(string id)
		{
			Database.DB.Delete<T>(id);
		}

		public void Save()
		{
			// PreSave changes the shallow copy, so the encrypted values reach the database while
			// this object keeps its readable ones. InsertOrReplace overwrites any row with the
			// same primary key.
			T clone = Clone();
			clone.PreSave();
			Database.DB.InsertOrReplace(clone);
		}

		public void Remove()
		{
			Database.DB.Delete(Clone());
		}

		public virtual T Clone()
		{
			return (T)this.MemberwiseClone();
		}

		/// <summary>
		/// Invoked by save
		/// </summary>
		protected virtual void PreSave()
		{ }

		/// <summary>
		/// Invoked by Find
		/// </summary>
		protected virtual void PostLoad()
		{ }
	}
}
