/*
 * A generic repository that stores and reads entities in SQL Server through Dapper and the
 * extension methods it imports. Every operation opens its own connection from the stored
 * connection string and disposes it when the method ends, so no connection state is shared between
 * calls. Save delegates to Upsert, and the read methods map rows straight onto TEntity.
 */
using TELTATRO.Data.Core;
using TELTATRO.Data.Core.Repositories;
using Microsoft.Data.SqlClient;
using System.Collections.Immutable;
using System.Data.Common;
using Dapper;
using static Dapper.SqlMapper;
using TELTATRO.Data.Core.DapperContrib;

namespace TELTATRO.Data.SQLServer.Repositories;

public class SQLRepositoryLite<TEntity, TIdentifier> : IEntityRepositoryLite<TEntity, TIdentifier> 
    where TEntity : PersistableEntityMinimal
{
    private readonly string _connectionString;

    public SQLRepositoryLite(string connectionString)
    {
        _connectionString = connectionString;    
    }

    public async Task Save(TEntity entity, bool isDebugMode = false)
    {
        await Upsert(entity, isDebugMode);
    }

    public async Task Upsert(TEntity entity, bool isDebugMode = false)
    {
        // An unset _id is rejected before any connection is opened.
        if (entity._id == default(Guid))
        {
            throw new Exception("_id must be a valid GUID");
        }

        await using var connection = new SqlConnection(_connectionString);

        // Update is tried first; only when it reports false is the entity inserted as a new row.
        bool updated = await connection.UpdateAsync(entity);
        if (!updated)
        {
            await connection.InsertAsync(entity); 
        } 
    }

    public virtual async Task Delete(TIdentifier id)
    {
        string tableName = SqlMapperExtensions.GetTableName(typeof(TEntity));

        await using var connection = new SqlConnection(_connectionString);

        string hardDeleteQuery = $"DELETE FROM {tableName} where _id=@id";

        // The query's results are discarded, and the command may run for up to 180 seconds.
        await connection.QueryAsync<TEntity>(hardDeleteQuery, new { id }, commandTimeout: 180);
    }

    public virtual async Task<IEnumerable<TEntity>?> GetAll()
    {
        await using var connection = new SqlConnection(_connectionString);

        return await connection.GetAllAsync<TEntity>(); 
    }

    public virtual async Task<TEntity> GetByID(TIdentifier id)
    {
        await using var connection = new SqlConnection(_connectionString);

        return await connection.GetAsync<TEntity>(id); 
    }
    
    public virtual async Task<IEnumerable<TEntity>> GetBy(string fieldName, object fieldValue, bool shouldTrimBeforeComparing = false)
    {
        await using var connection = new SqlConnection(_connectionString);

        string tableName = SqlMapperExtensions.GetTableName(typeof(TEntity));

        // Doubling a closing bracket escapes it inside a bracketed identifier, so a field "a]b"
        // becomes "[a]]b]".
        string? quotedFieldName = fieldName?.Replace("]", "]]");

        string? fieldValueString;
        // Trimming applies only to string values; for example " abc " matches a stored "abc  "
        // because both sides are trimmed. Any other value type takes the exact-comparison branch.
        if (shouldTrimBeforeComparing && (fieldValueString = fieldValue as string) != null)
        {
            return await connection.QueryAsync<TEntity>($"select * from [{tableName}] where TRIM([{quotedFieldName}]) = @fieldValue", new { fieldValue = fieldValueString.Trim() });
        }
        else
        {
            return await connection.QueryAsync<TEntity>($"select * from [{tableName}] where [{quotedFieldName}] = @fieldValue", new { fieldValue = fieldValue });
        }
    }
}
