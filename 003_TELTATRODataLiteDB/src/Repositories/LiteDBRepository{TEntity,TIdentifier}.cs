using TELTATRO.Data.Core.Repositories;
using TELTATRO.Data.Core;
using TELTATRO.Data.Core.Dictionaries;
using LiteDB;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;

namespace TELTATRO.Data.LiteDB.Repositories
{
    /// <summary>
    /// LiteDB implementation of the entity repository
    /// </summary>
    public class LiteDBRepository<TEntity, TIdentifier>
        : IEntityRepository<TEntity, TIdentifier>,
        IEntityRepositoryLite<TEntity, TIdentifier>
            where TEntity : PersistableEntityMinimal
    {

        private readonly string _databasePath;
        private readonly string _collectionName;

        /// <summary>
        /// LiteDB collection names are kept short, so the entity type name is cut to this many
        /// characters.
        /// </summary>
        private const int COLLECTION_NAME_MAX_LENGTH = 30;

        public LiteDBRepository(string databasePath)
        {
            _databasePath = databasePath;

            //NOTE using the full type-name including namespace and assembly may grow the collection name too much for LiteDB to handle
            var typeName = typeof(TEntity).Name;
            if (typeName.Length > COLLECTION_NAME_MAX_LENGTH)
            {
                // Two entity types whose names share the first 30 characters map to the same
                // collection when they share a database file.
                typeName = typeName.Substring(0, COLLECTION_NAME_MAX_LENGTH);
            }

            _collectionName = typeName;
        }

        /// <summary>
        /// Gets the LiteDatabase for this repository's database file
        /// </summary>
        private ILiteDatabase GetDatabase()
        {
            // Every operation opens and disposes its own database, so no file handle stays open
            // between calls; journal=false turns off LiteDB's write-ahead journal for this file.
            return new LiteDatabase($"filename=\"{_databasePath}\";journal=false;");
        }

        /// <summary>
        /// Creates a new entity in the database
        /// </summary>
        public virtual async Task Create(TEntity entity)
        {
            // Ensure _id is set
            if (entity._id == default(Guid))
                throw new Exception("_id must be a valid GUID");

            // Perform database operations on a background thread
            await Task.Run(() =>
            {
                // Creation rejects an empty Guid, so _id is always supplied by the caller and
                // BsonAutoId.ObjectId is never used to generate it here.
                using (var db = GetDatabase())
                {
                    var collection = db.GetCollection<TEntity>(_collectionName, BsonAutoId.ObjectId);
                    // Insert throws if a document with the same _id already exists in the
                    // collection.
                    collection.Insert(entity);
                }
            });
        }

        /// <summary>
        /// Updates an existing entity in the database
        /// </summary>
        public virtual async Task Update(TEntity entity)
        {
            // Ensure _id is set
            if (entity._id == default(Guid))
                throw new Exception("_id must be a valid GUID");

            // Perform database operations on a background thread
            await Task.Run(() =>
            {
                using (var db = GetDatabase())
                {
                    var collection = db.GetCollection<TEntity>(_collectionName, BsonAutoId.ObjectId);
                    // Update returns false and changes nothing when no document has this _id; that
                    // result is discarded here.
                    collection.Update(entity);
                }
            });
        }

        public Task Save(TEntity entity, bool isDebugMode = false) => Upsert(entity, isDebugMode);

        /// <summary>
        /// Inserts or updates an entity in the database
        /// </summary>
        public virtual async Task Upsert(TEntity entity, bool isDebugMode = false)
        {
            // Ensure _id is set
            if (entity._id == default(Guid))
                throw new Exception("_id must be a valid GUID");

            // Perform database operations on a background thread
            await Task.Run(() =>
            {
                using (var db = GetDatabase())
                {
                    var collection = db.GetCollection<TEntity>(_collectionName, BsonAutoId.ObjectId);
                    // Upsert inserts when no document with this _id exists and replaces it
                    // otherwise; isDebugMode has no effect in this method.
                    collection.Upsert(entity);
                }
            });
        }

        /// <summary>
        /// Inserts or updates an entity in the database, matching on the FriendlyID property.
        /// </summary>
        /// <param name="entity">The entity to upsert.</param>
        /// <exception cref="InvalidOperationException">Thrown when entity does not define a FriendlyID property.</exception>
        /// <exception cref="ArgumentException">Thrown when the entity's FriendlyID is empty.</exception>
        public async Task UpsertMatchedOnFriendlyID(TEntity entity)
        {
            // FriendlyID is looked up by reflection, so any entity type with a public property of
            // that name can use this method.
            var friendlyIDProperty = typeof(TEntity).GetProperty("FriendlyID");
            if (friendlyIDProperty == null)
                throw new InvalidOperationException($"Type '{typeof(TEntity).Name}' does not define a FriendlyID property.");

            // A FriendlyID property that is not a string reads as null here and is rejected as
            // empty.
            var friendlyID = friendlyIDProperty.GetValue(entity) as string;
            if (string.IsNullOrWhiteSpace(friendlyID))
                throw new ArgumentException("Entity FriendlyID must be a non-empty string.", nameof(entity));

            await Task.Run(() =>
            {
                using (var db = GetDatabase())
                {
                    var collection = db.GetCollection<TEntity>(_collectionName, BsonAutoId.ObjectId);

                    // Ensure index for efficient lookup
                    collection.EnsureIndex("FriendlyID");

                    // Matching is exact; GetByFriendlyID trims by default, so a stored value with
                    // spaces around it can be found there but not matched here.
                    var existingEntity = collection.FindOne(Query.EQ("FriendlyID", friendlyID));
                    if (existingEntity != null)
                    {
                        // The stored _id replaces the caller's, so the document keeps its identity
                        // and a different _id from the caller is overwritten on the entity passed
                        // in.
                        entity._id = existingEntity._id;
                        collection.Update(entity);
                    }
                    else
                    {
                        // Unlike Create, an empty _id is allowed here and a new Guid is assigned
                        // before insert.
                        if (entity._id == default(Guid)) entity._id = Guid.NewGuid();
                        collection.Insert(entity);
                    }
                }
            });
        }

        /// <summary>
        /// Deletes an entity with the specified ID
        /// </summary>
        public virtual async Task Delete(TIdentifier id)
        {
            await Task.Run(() =>
            {
                using (var db = GetDatabase())
                {
                    var collection = db.GetCollection<TEntity>(_collectionName, BsonAutoId.ObjectId);
                    // The id is wrapped as a BsonValue, so TIdentifier must be a type BsonValue
                    // accepts, such as Guid to match _id.
                    collection.Delete(new BsonValue(id));
                }
            });
        }

        /// <summary>
        /// Deletes entities matching the specified field and value
        /// </summary>
        public virtual async Task DeleteBy(string fieldName, object fieldValue)
        {
            await Task.Run(() =>
            {
                using (var db = GetDatabase())
                {
                    var collection = db.GetCollection<TEntity>(_collectionName, BsonAutoId.ObjectId);
                    // Removes every matching document, not just the first; a null fieldValue
                    // becomes a BSON null and matches documents where the field is null.
                    collection.DeleteMany(Query.EQ(fieldName, new BsonValue(fieldValue)));
                }
            });
        }

        /// <summary>
        /// Deletes entities matching the two specified field and values
        /// </summary>
        public async Task DeleteBy(string fieldName1, object fieldValue1, string fieldName2, object fieldValue2)
        {
            await Task.Run(() =>
            {
                using (var db = GetDatabase())
                {
                    var collection = db.GetCollection<TEntity>(_collectionName, BsonAutoId.ObjectId);
                    collection.DeleteMany(
                        Query.And(
                            Query.EQ(fieldName1, new BsonValue(fieldValue1)), 
                            Query.EQ(fieldName2, new BsonValue(fieldValue2))));
                }
            });
        }

        /// <summary>
        /// Gets all entities from the database
        /// </summary>
        public virtual async Task<IEnumerable<TEntity>> GetAll()
        {
            return await Task.Run(() =>
            {
                using (var db = GetDatabase())
                {
                    var collection = db.GetCollection<TEntity>(_collectionName, BsonAutoId.ObjectId);
                    return collection.FindAll().ToList();
                }
            });
        }

        /// <summary>
        /// Gets an entity by its ID
        /// </summary>
        public virtual async Task<TEntity> GetByID(TIdentifier id)
        {
            return await Task.Run(() =>
            {
                using (var db = GetDatabase())
                {
                    var collection = db.GetCollection<TEntity>(_collectionName, BsonAutoId.ObjectId);
                    // Returns null when no document has this id.
                    return collection.FindById(new BsonValue(id));
                }
            });
        }

        /// <summary>
        /// Gets entities matching the specified field and value
        /// </summary>
        public virtual async Task<IEnumerable<TEntity>> GetBy(string fieldName, object fieldValue, bool shouldTrimBeforeComparing = false)
        {
            // EnsureIndex runs on every call; it creates the index once and costs only a check
            // after that.
            return await Task.Run(() =>
            {
                using (var db = GetDatabase())
                {
                    var collection = db.GetCollection<TEntity>(_collectionName, BsonAutoId.ObjectId);

                    // Create index for the field if it doesn't exist
                    collection.EnsureIndex(fieldName);

                    // Trimmed comparison loads the whole collection and filters in memory, so it
                    // does not use the index and costs time in proportion to collection size.
                    if (shouldTrimBeforeComparing && fieldValue is string stringValue)
                    {
                        // For string fields where we want to trim before comparing,
                        // we need to use a different approach
                        var allDocs = collection.FindAll();
                        return allDocs.Where(e =>
                        {
                            // Get the property value
                            var property = typeof(TEntity).GetProperty(fieldName);
                            // A fieldName that is not a property of TEntity gives null for every
                            // document, so only a null or blank search value could match.
                            var value = property?.GetValue(e) as string;

                            // Compare after trimming
                            return value?.Trim() == stringValue?.Trim();
                        }).ToList();
                    }

                    // Handle null values specifically for LiteDB, which has issues with null in BsonValue
                    if (fieldValue == null)
                    {
                        // Use a special query for null values
                        return collection.Find(Query.EQ(fieldName, BsonValue.Null), 0, int.MaxValue).ToList();
                    }

                    // Normal query for non-null values
                    return collection.Find(Query.EQ(fieldName, new BsonValue(fieldValue)), 0, int.MaxValue).ToList();
                }
            });
        }

        /// <summary>
        /// Gets entities matching multiple field criteria
        /// </summary>
        public virtual async Task<IEnumerable<TEntity>> GetBy(Tuple<string, object>[] fieldNamesAndValues, string comparisonOperator = "AND")
        {
            return await Task.Run(() =>
            {
                using (var db = GetDatabase())
                {
                    var collection = db.GetCollection<TEntity>(_collectionName, BsonAutoId.ObjectId);

                    // If no fields are specified, return all records
                    if (fieldNamesAndValues == null || fieldNamesAndValues.Length == 0)
                        return collection.FindAll().ToList();

                    // Build query expressions for each field
                    var expressions = fieldNamesAndValues.Select(f =>
                        f.Item2 == null
                            ? Query.EQ(f.Item1, BsonValue.Null)
                            : Query.EQ(f.Item1, new BsonValue(f.Item2))
                    ).ToArray();

                    // Combine with AND or OR
                    BsonExpression combinedQuery;
                    // Any operator other than "AND", compared without regard to case, is treated
                    // as OR. A single condition is used as it is, since And and Or need at least two.
                    if (expressions.Length == 1)
                        combinedQuery = expressions[0];
                    else if (comparisonOperator.ToUpper() == "AND")
                        combinedQuery = Query.And(expressions);
                    else
                        combinedQuery = Query.Or(expressions);

                    // Execute the query
                    return collection.Find(combinedQuery, 0, int.MaxValue).ToList();
                }
            });
        }

        /// <summary>
        /// Gets entities matching multiple field criteria and date filter
        /// </summary>
        public async Task<IEnumerable<TEntity>> GetBy(
            Tuple<string, object>[] fieldNamesAndValues,
            DateTime filterFromDateUTC,
            DateTime filterToDateUTC,
            string dateFilterFieldName,
            string comparisonOperator = "AND")
        {
            return await Task.Run(() =>
            {
                using (var db = GetDatabase())
                {
                    var collection = db.GetCollection<TEntity>(_collectionName, BsonAutoId.ObjectId);

                    // Build query expressions list
                    var expressions = new List<BsonExpression>();

                    // Add field conditions if specified
                    if (fieldNamesAndValues != null)
                    {
                        // Null values become BSON null queries so they match documents where the
                        // field is null.
                        expressions.AddRange(fieldNamesAndValues.Select(f =>
                            f.Item2 == null
                                ? Query.EQ(f.Item1, BsonValue.Null)
                                : Query.EQ(f.Item1, new BsonValue(f.Item2))
                        ));
                    }

                    // Add date range condition
                    if (!string.IsNullOrEmpty(dateFilterFieldName))
                    {
                        // Ensure DateTime values are in UTC
                        var fromUTC = filterFromDateUTC.Kind == DateTimeKind.Unspecified
                            ? DateTime.SpecifyKind(filterFromDateUTC, DateTimeKind.Utc)
                            : filterFromDateUTC.ToUniversalTime();

                        // An Unspecified kind is taken as already being UTC; Local is converted.
                        // Example: 10:00 Unspecified stays 10:00 UTC.
                        var toUTC = filterToDateUTC.Kind == DateTimeKind.Unspecified
                            ? DateTime.SpecifyKind(filterToDateUTC, DateTimeKind.Utc)
                            : filterToDateUTC.ToUniversalTime();

                        // Between is inclusive at both ends; a from date later than the to date
                        // matches nothing.
                        expressions.Add(Query.Between(dateFilterFieldName, fromUTC, toUTC));
                    }

                    // If no conditions at all, return all records
                    if (expressions.Count == 0)
                        return collection.FindAll().ToList();

                    // Combine with AND or OR
                    BsonExpression combinedQuery = 
                        expressions.Count == 1 ? expressions[0] : comparisonOperator.ToUpper() == "AND"
                        ? Query.And(expressions.ToArray())
                        : Query.Or(expressions.ToArray());

                    // Execute the query
                    return collection.Find(combinedQuery, 0, int.MaxValue).ToList();
                }
            });
        }

        /// <summary>
        /// Gets entities where the specified date field is between the specified UTC dates (inclusive)
        /// </summary>
        /// <param name="filterFromDateUTC">The start date (UTC) for the filter</param>
        /// <param name="filterToDateUTC">The end date (UTC) for the filter</param>
        /// <param name="dateFilterFieldName">The name of the field containing the date to filter on</param>
        /// <returns>Entities where the specified date field is between the given dates (inclusive)</returns>
        public async Task<IEnumerable<TEntity>> GetBy(DateTime filterFromDateUTC, DateTime filterToDateUTC, string dateFilterFieldName)
        {
            // Validate input
            if (string.IsNullOrEmpty(dateFilterFieldName))
                throw new ArgumentNullException(nameof(dateFilterFieldName));

            // Only rejected when both dates are default; one default date gives an open lower or
            // upper bound at DateTime.MinValue.
            if (filterFromDateUTC == default && filterToDateUTC == default)
                throw new ArgumentException("Date values should have non-default values");

            return await Task.Run(() =>
            {
                using (var db = GetDatabase())
                {
                    var collection = db.GetCollection<TEntity>(_collectionName, BsonAutoId.ObjectId);

                    // Ensure DateTime values are in UTC
                    var fromUTC = filterFromDateUTC.Kind == DateTimeKind.Unspecified
                        ? DateTime.SpecifyKind(filterFromDateUTC, DateTimeKind.Utc)
                        : filterFromDateUTC.ToUniversalTime();

                    var toUTC = filterToDateUTC.Kind == DateTimeKind.Unspecified
                        ? DateTime.SpecifyKind(filterToDateUTC, DateTimeKind.Utc)
                        : filterToDateUTC.ToUniversalTime();

                    // Create query for the date range
                    var query = Query.Between(dateFilterFieldName, fromUTC, toUTC);

                    // Execute the query and return all matching entities
                    return collection.Find(query, 0, int.MaxValue).ToList();
                }
            });
        }

        /// <summary>
        /// Gets an entity by its FriendlyID property
        /// </summary>
        /// <param name="friendlyID">The FriendlyID value to search for</param>
        /// <param name="shouldTrimBeforeComparing">Whether to trim string values before comparing</param>
        /// <returns>The entity with the matching FriendlyID or null if not found</returns>
        public async Task<TEntity> GetByFriendlyID(string friendlyID, bool shouldTrimBeforeComparing = true)
        {
            // Use the generic GetBy method to find entities with matching FriendlyID
            var results = await GetBy("FriendlyID", friendlyID, shouldTrimBeforeComparing);
            // Returns null when nothing matches; if several documents share the FriendlyID, the
            // first one found is returned.
            return results.FirstOrDefault();
        }

        public async Task<IEnumerable<IDictionary<string, object>>> GetAllAsDictionary()
        {
            var results = await GetAll();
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
            return results.FirstOrDefault() as Dictionary<string, object>;
        }
    }
}
