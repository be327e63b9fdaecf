#region File Metadata

using TELTATRO.Data.Core;
using LiteDB;
using System.Linq.Expressions;

#endregion

namespace TELTATRO.Data.LiteDB
{
	/// <summary>
	/// Fuller database manager contract; collections are chosen by the entity type T unless a
	/// collection name is passed.
	/// </summary>
	public interface ILiteDBManager : IDisposable
	{
		/// <summary>
		/// Saves an entity. If _id is empty, an insert is performed. Otherwise, an update.
		/// </summary>
		void Save<T>(T entity) where T : IPersistableEntityMinimal;

		/// <summary>
		/// Gets an entity by id from the specified collection.
		/// </summary>
		T GetOne<T>(Guid id) where T : IPersistableEntityMinimal;

		/// <summary>
		/// Returns all entities of type T from the collection.
		/// </summary>
		IEnumerable<T> GetMany<T>() where T : IPersistableEntityMinimal;

		/// <summary>
		/// Returns the count of the entities of type T.
		/// </summary>
		int GetCount<T>() where T : IPersistableEntityMinimal;

		/// <summary>
		/// Returns the count of the entities of type T that match the provided predicate.
		/// </summary>
		int GetCount<T>(Expression<Func<T, bool>> predicate) where T : IPersistableEntityMinimal;

		/// <summary>
		/// Returns the count of the entities of in the given collection.
		/// </summary>
		int GetCount(string collectionName);


		/// <summary>
		/// Deletes an entity from the collection. Returns true if deleted.
		/// </summary>
		bool Delete<T>(T entity) where T : IPersistableEntityMinimal;

		/// <summary>
		/// Deletes an entity by id from the collection. Returns true if deleted.
		/// </summary>
		bool DeleteByID<T>(Guid id) where T : IPersistableEntityMinimal;

		/// <summary>
		/// Drops a collection. Returns true if the collection was dropped.
		/// </summary>
		bool DropCollection<T>() where T : IPersistableEntityMinimal;

		/// <summary>
		/// Drops all data from all collection present in the database
		/// </summary>
		void DropAllData();

		/// <summary>
		/// Queries the collection with a predicate and returns all matching entities.
		/// </summary>
		IEnumerable<T> Query<T>(Func<T, bool> predicate) where T : IPersistableEntityMinimal;

		/// <summary>
		/// Checks if the database file already exists.
		/// </summary>
		bool DatabaseExists();

		/// <summary>
		/// Gets the database file size in bytes.
		/// </summary>
		long GetDatabaseSize();

		/// <summary>
		/// Shrinks the database to reclaim space.
		/// Warning: This can be time-consuming on large databases.
		/// </summary>
		long Shrink();

		/// <summary>
		/// Creates (or updates) an index for a given field in a collection.
		/// </summary>
		bool CreateIndex<T>(string fieldName, bool unique = false) where T : IPersistableEntityMinimal;


		/// <summary>
		/// Returns the names of all existing collections
		/// </summary>
		/// <returns></returns>
		IEnumerable<string> GetCollectionNames();

		/// <summary>
		/// Checks if a collection already exists
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <returns></returns>
		bool CollectionExists<T>() where T : IPersistableEntityMinimal;

		/// <summary>
		/// Inserts many entities at once for better performance. Returns the number of rows inserted
		/// </summary>
		int BulkInsert<T>(IEnumerable<T> entities) where T : IPersistableEntityMinimal;

		/// <summary>
		/// keepMostRecent is how many of the newest alternative database files are left in place;
		/// it defaults to one.
		/// </summary>
		void CleanupOldAlternativeDatabases(int keepMostRecent = 1);

		/// <summary>
		/// DatabasePath and DatabaseFilePath are separate members, so implementations may return
		/// different values for them.
		/// </summary>
		string DatabasePath { get; }

		string DatabaseFilePath { get; }
	}
} 
