/*
 * Stores and queries entities of one type in a LiteDB file, with one collection per entity type,
 * behind async-shaped methods that do all their work synchronously and return already-completed
 * tasks. Each constructor resolves a file path and takes a lazily opened database from a static
 * cache keyed by that path, so repositories for the same entity type and file share one database
 * object. Writes require a non-empty _id, except the FriendlyID upsert, which matches on
 * FriendlyID and can assign a new Guid. Reads build LiteDB equality or range expressions and
 * mostly materialize results into lists. The shared databases stay open until
 * DisposeAllSharedDatabases is called.
 */
#region File Metadata

using TELTATRO.Data.Core;
using TELTATRO.Data.Core.Dictionaries;
using TELTATRO.Data.Core.Repositories;
using LiteDB;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

#endregion




namespace TELTATRO.Data.LiteDB.Repositories
{
	public class LiteDBRepository<TEntity> : IEntityRepository<TEntity, Guid>, IEntityRepositoryLite<TEntity, Guid>, IDisposable
	where TEntity: class, IPersistableEntityMinimal
	{
		/// <summary>
		/// Only takes effect for the repository whose Lazy ends up cached for a path; later
		/// repositories on the same file reuse that database with its original collation.
		/// </summary>
		private readonly string _collationName;
		private readonly string _databaseFilePath;
		private readonly string _collectionName;
		/// <summary>
		/// Points at the cached Lazy for this file, captured at construction time, so clearing the
		/// cache later does not change what this instance uses.
		/// </summary>
		private readonly Lazy<ILiteDatabase> _lazyDatabase;

		// Static store for shared databases
		private static readonly ConcurrentDictionary<string, Lazy<ILiteDatabase>> _sharedDatabases = new();

		// Static locks for thread safety
		private static readonly object _lock = new();

		public LiteDBRepository(string databaseName = null, string collationName = "en-US/None")
		{
			_collationName = collationName;

			// Determine the full database file path
			string dataDirectory = DefaultConfiguration.GetDefaultDatabasePath();
			if (!Directory.Exists(dataDirectory))
			{
				Directory.CreateDirectory(dataDirectory);
			}
			// A null name falls back to the default file name in the configured data directory.
			_databaseFilePath = Path.Combine(dataDirectory, databaseName ?? "b3_offline.db");

			// Determine the collection name from the entity type
			string entityTypeName = typeof(TEntity).Name;
			// Names longer than the configured maximum are cut to that length, so two types whose
			// names share the same leading characters up to the limit land in the same collection.
			_collectionName = entityTypeName.Length > DefaultConfiguration.COLLECTION_NAME_MAX_LENGTH ? entityTypeName.Substring(0, DefaultConfiguration.COLLECTION_NAME_MAX_LENGTH) : entityTypeName;

			// Ensure the same instance of ILiteDatabase is returned for a specific database
			_lazyDatabase = _sharedDatabases.GetOrAdd(_databaseFilePath, key => new Lazy<ILiteDatabase>(() =>
			{
				lock (_lock)
				{
					return new LiteDatabase(new ConnectionString
					{
						Filename = key,
						Collation = new Collation(_collationName)
					});
				}
			}, LazyThreadSafetyMode.ExecutionAndPublication));
		}

		// Get a LiteDB database instance based on the configuration
		private ILiteDatabase GetDatabase()
		{

			return _lazyDatabase.Value;
		}

		public virtual Task Create(TEntity entity)
		{
			// Guid.Empty counts as default and is rejected, so callers must assign the id before
			// inserting.
			if (entity._id == default) { throw new Exception("_id must be a valid GUID"); }

			var db = GetDatabase();
			var collection = db.GetCollection<TEntity>(_collectionName);

			collection.Insert(entity);

			return Task.CompletedTask;
		}


		public virtual Task Update(TEntity entity)
		{
			if (entity._id == default) { throw new Exception("_id must be a valid GUID"); }

			var db = GetDatabase();
			var collection = db.GetCollection<TEntity>(_collectionName);
			// The bool that LiteDB returns is discarded, so updating an id that is not stored
			// changes nothing and raises no error.
			collection.Update(entity);
			return Task.CompletedTask;
		}

		public Task Save(TEntity entity, bool isDebugMode = false)
		{
			return Upsert(entity, isDebugMode);
		}

		public virtual Task Upsert(TEntity entity, bool isDebugMode = false)
		{
			if (entity._id == default) { throw new Exception("_id must be a valid GUID"); }


			var db = GetDatabase();
			var collection = db.GetCollection<TEntity>(_collectionName);
			// Inserts when no document has this _id, otherwise replaces it entirely.
			collection.Upsert(entity);

			return Task.CompletedTask;
		}

		public Task UpsertMatchedOnFriendlyID(TEntity entity)
		{
			// Looked up by reflection, so any entity type with a public FriendlyID property can
			// use this method, and other types fail here before the database is touched.
			var property = typeof(TEntity).GetProperty("FriendlyID");
			if (property == null)
				throw new InvalidOperationException($"Type '{typeof(TEntity).Name}' does not define a FriendlyID property.");

			var friendlyIDValue = property.GetValue(entity) as string;
			if (string.IsNullOrWhiteSpace(friendlyIDValue))
				throw new ArgumentException("Entity FriendlyID must be a non-empty string.", nameof(entity));

			var db = GetDatabase();
			var collection = db.GetCollection<TEntity>(_collectionName);
			// Indexing the field keeps the FindOne lookup below from scanning the whole
			// collection; calling it again for an existing index is harmless.
			collection.EnsureIndex("FriendlyID", false);

			var existingEntity = collection.FindOne(Query.EQ("FriendlyID", friendlyIDValue));
			if (existingEntity != null)
			{
				// The passed entity is changed in place: its own _id is overwritten so the update
				// replaces the matched document rather than creating a second one with the same
				// FriendlyID.
				entity._id = existingEntity._id; // Preserve existing ID
				collection.Update(entity);
			}
			else
			{
				// A new document keeps a caller-supplied id and gets a fresh Guid only when none
				// was set.
				if (entity._id == default) { entity._id = Guid.NewGuid(); }
				collection.Insert(entity);
			}
			return Task.CompletedTask;
		}

		public virtual Task Delete(Guid id)
		{
			var db = GetDatabase();
			var collection = db.GetCollection<TEntity>(_collectionName);
			// Deleting an id that is not stored is silent, because the returned bool is ignored.
			collection.Delete(id);
			return Task.CompletedTask;
		}

		public virtual Task DeleteBy(string fieldName, object fieldValue)
		{
			var db = GetDatabase();
			var collection = db.GetCollection<TEntity>(_collectionName);
			collection.DeleteMany(BsonValueConverter.CreateEqualityQuery(fieldName, fieldValue));
			return Task.CompletedTask;
		}

		public Task DeleteBy(string fieldName1, object fieldValue1, string fieldName2, object fieldValue2)
		{
			var db = GetDatabase();
			var collection = db.GetCollection<TEntity>(_collectionName);
			var query = Query.And(
				BsonValueConverter.CreateEqualityQuery(fieldName1, fieldValue1),
				BsonValueConverter.CreateEqualityQuery(fieldName2, fieldValue2)
			);
			collection.DeleteMany(query);
			return Task.CompletedTask;
		}

		public virtual Task<IEnumerable<TEntity>> GetAll()
		{
			var db = GetDatabase();
			var collection = db.GetCollection<TEntity>(_collectionName);
			var results = collection.FindAll().ToList();
			return Task.FromResult<IEnumerable<TEntity>>(results);
		}

		public virtual Task<TEntity> GetByID(Guid id)
		{
			var db = GetDatabase();
			var collection = db.GetCollection<TEntity>(_collectionName);
			var result = collection.FindById(id);
			return Task.FromResult(result);
		}



		public virtual Task<IEnumerable<TEntity>> GetBy(string fieldName, object fieldValue, bool shouldTrimBeforeComparing = false)
		{
			var db = GetDatabase();
			var collection = db.GetCollection<TEntity>(_collectionName);
			// The index is created even on the trim path, which then ignores it.
			collection.EnsureIndex(fieldName, false);
			if (shouldTrimBeforeComparing && fieldValue is string stringValue)
			{
				// Perform in-memory filtering for Trim operation
				var allEntities = collection.FindAll();
				var filteredEntities = allEntities
					.Where(e =>
					{
						// Looks up the CLR property by the same name as the document field; a
						// missing or non-string property yields null, which never equals a
						// non-null argument.
						var property = typeof(TEntity).GetProperty(fieldName);
						var propertyValue = property?.GetValue(e) as string;
						return propertyValue?.Trim() == stringValue?.Trim();
					})
					.ToList();
				return Task.FromResult<IEnumerable<TEntity>>(filteredEntities);
			}

			// Use the BsonExpression for regular filtering
			var results = collection.Find(BsonValueConverter.CreateEqualityQuery(fieldName, fieldValue));
			return Task.FromResult(results);
		}



		public virtual Task<IEnumerable<TEntity>> GetBy(Tuple<string, object>[] fieldNamesAndValues, string comparisonOperator = "AND")
		{
			var db = GetDatabase();
			var collection = db.GetCollection<TEntity>(_collectionName);
			if (fieldNamesAndValues == null || fieldNamesAndValues.Length == 0)
			{
				// No conditions means no filter, so the whole collection is returned.
				return Task.FromResult<IEnumerable<TEntity>>(collection.FindAll().ToList());
			}

			var queries = fieldNamesAndValues
				 .Select(f => BsonValueConverter.CreateEqualityQuery(f.Item1, f.Item2))
				 .ToArray();

			// Any operator other than "AND" in any letter case is treated as OR. A single
			// condition is used as it is, since And and Or need at least two.
			var combinedQuery = queries.Length == 1 ? queries[0] : comparisonOperator.ToUpper() == "AND"
				? Query.And(queries)
				: Query.Or(queries);

			var results = collection.Find(combinedQuery).ToList();
			return Task.FromResult<IEnumerable<TEntity>>(results);
		}

		public Task<IEnumerable<TEntity>> GetBy(Tuple<string, object>[] fieldNamesAndValues,
																						DateTime filterFromDateUTC,
																						DateTime filterToDateUTC,
																						string dateFilterFieldName,
																						string comparisonOperator = "AND")
		{
			var db = GetDatabase();
			var collection = db.GetCollection<TEntity>(_collectionName);

			var queries = new List<BsonExpression>();
			if (fieldNamesAndValues != null)
			{
				queries.AddRange(fieldNamesAndValues
					.Select(f => BsonValueConverter.CreateEqualityQuery(f.Item1, f.Item2)));
			}

			// Without a field name the two dates are ignored and only the field conditions apply.
			if (!string.IsNullOrEmpty(dateFilterFieldName))
			{
				// Ensure both bounds are in UTC
				var filterFromUTC = filterFromDateUTC.Kind == DateTimeKind.Unspecified
						? DateTime.SpecifyKind(filterFromDateUTC, DateTimeKind.Utc)
						: filterFromDateUTC.ToUniversalTime();

				var filterToUTC = filterToDateUTC.Kind == DateTimeKind.Unspecified
						? DateTime.SpecifyKind(filterToDateUTC, DateTimeKind.Utc)
						: filterToDateUTC.ToUniversalTime();

				queries.Add(Query.Between(dateFilterFieldName, filterFromUTC, filterToUTC));
			}

			// With no conditions, return every document
			if (queries.Count == 0)
			{
				return Task.FromResult<IEnumerable<TEntity>>(collection.FindAll().ToList());
			}

			// Combine the conditions
			var combinedQuery = queries.Count == 1 ? queries[0] : comparisonOperator.ToUpper() == "AND"
					? Query.And(queries.ToArray())
					: Query.Or(queries.ToArray());

			var results = collection.Find(combinedQuery).ToList();
			return Task.FromResult<IEnumerable<TEntity>>(results);
		}

		public Task<IEnumerable<TEntity>> GetBy(DateTime filterFromDateUTC, DateTime filterToDateUTC, string dateFilterFieldName)
		{
			if (string.IsNullOrEmpty(dateFilterFieldName))
				throw new ArgumentNullException(nameof(dateFilterFieldName));

			// Only the case where both bounds are default is refused; a default From becomes
			// DateTime.MinValue in UTC and so sets no lower bound.
			if (filterFromDateUTC == default && filterToDateUTC == default)
				throw new ArgumentException("Date values should have non-default values");

			var db = GetDatabase();
			var collection = db.GetCollection<TEntity>(_collectionName);

			// Ensure both dates are in UTC
			var filterFromUTC = filterFromDateUTC.Kind == DateTimeKind.Unspecified
					? DateTime.SpecifyKind(filterFromDateUTC, DateTimeKind.Utc)
					: filterFromDateUTC.ToUniversalTime();

			var filterToUTC = filterToDateUTC.Kind == DateTimeKind.Unspecified
					? DateTime.SpecifyKind(filterToDateUTC, DateTimeKind.Utc)
					: filterToDateUTC.ToUniversalTime();

			// Filter the dates with Between
			var query = Query.Between(dateFilterFieldName, filterFromUTC, filterToUTC);
			var results = collection.Find(query).ToList();

			return Task.FromResult<IEnumerable<TEntity>>(results);
		}



		public Task<TEntity> GetByFriendlyID(string friendlyID, bool shouldTrimBeforeComparing = true)
		{
			var results = GetBy("FriendlyID", friendlyID, shouldTrimBeforeComparing);
			// Reading Result does not block, because GetBy has already finished synchronously;
			// when several documents match, the first one returned is used.
			return Task.FromResult(results.Result.FirstOrDefault());
		}



		public async Task<IEnumerable<IDictionary<string, object>>> GetAllAsDictionary()
		{
			var results = await GetAll();
			// ToList runs the conversion now, so the returned sequence does not depend on later
			// database state.
			return results.Select(e => e.ToDictionary()).ToList();
		}

		public async Task<IEnumerable<IDictionary<string, object>>> GetByAsDictionary(string fieldName, object fieldValue, bool shouldTrimBeforeComparing = false)
		{
			var results = await GetBy(fieldName, fieldValue, shouldTrimBeforeComparing);
			return results.Select(e => e.ToDictionary()).ToList();
		}

		public async Task<Dictionary<string, object>> GetByFriendlyIDAsDictionary(string friendlyID, bool shouldTrimBeforeComparing = true)
		{
			var results = await GetByAsDictionary("FriendlyID", friendlyID, shouldTrimBeforeComparing);
			// The as cast yields null both when nothing matches and when the converted item is not
			// a Dictionary.
			return results.FirstOrDefault() as Dictionary<string, object>;
		}



		/// <summary>
		/// Shared databases outlive each repository; they are closed only by
		/// DisposeAllSharedDatabases.
		/// </summary>
		public void Dispose()
		{
			// No resources to dispose
		}

		public static void DisposeAllSharedDatabases()
		{
			// The same lock guards database creation, so a database cannot be disposed while
			// another thread is opening it.
			lock (_lock)
			{
				foreach (var db in _sharedDatabases.Values)
				{
					// Lazies never accessed have no open file, and reading Value here would open
					// one only to close it.
					if (db.IsValueCreated)
					{
						db.Value.Dispose(); // Ensure database connection is properly closed
					}
				}
				// Only repositories built after this point get a fresh database; existing
				// instances still hold the Lazy of the disposed one.
				_sharedDatabases.Clear(); // Clear the global cache
			}
		}
	}
}
