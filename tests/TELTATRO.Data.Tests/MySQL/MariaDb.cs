/*
 * Shared MariaDB setup for the MySQL tests: the connection string comes from an environment
 * variable, Run sends raw SQL through MySQLDataSource, the "MariaDB" collection keeps tests that
 * use the server from running in parallel, and Ticket and Contact declare entities with mapping
 * attributes.
 */
using TELTATRO.Data.Core;
using TELTATRO.Data.Core.DapperContrib;
using TELTATRO.Data.MySQL;
using Xunit;

namespace TELTATRO.Data.Tests.MySQL;

/// <summary>
/// The MariaDB server that tests/run.sh starts; tests fail, never skip, when it is not there.
/// </summary>
public static class MariaDb
{
    /// <summary>
    /// Read on every access; when the variable is unset it throws rather than returning null, so
    /// each test fails at its first use of the server.
    /// </summary>
    public static string ConnectionString =>
        Environment.GetEnvironmentVariable("TELTATRO_MYSQL_TEST_CONNECTION")
        ?? throw new InvalidOperationException("TELTATRO_MYSQL_TEST_CONNECTION is not set: run the tests with 'bash tests/run.sh', which starts MariaDB.");

    /// <summary>
    /// Passing false runs the statements without a wrapping transaction, so a failing statement
    /// does not undo the ones before it, as the rollback test shows.
    /// </summary>
    public static Task<int[]> Run(params string[] sqlStatements) =>
        new MySQLDataSource(ConnectionString).ExecuteRawSQLNonQuery(sqlStatements, false, CancellationToken.None);
}

/// <summary>
/// These tests drop and recreate the same tables in one database, so they must not run at the same
/// time.
/// </summary>
[CollectionDefinition("MariaDB", DisableParallelization = true)]
public class MariaDbCollection
{
}

public class Ticket : PersistableEntityWithAssignedFriendlyID
{
    public string Title { get; set; }
    public string Category { get; set; }
    public int Priority { get; set; }
    public DateTime CreatedUTC { get; set; }
    public List<string> Tags { get; set; }
    public string[] Labels { get; set; }

    [Write(false)]
    public string Transient { get; set; }

    [Computed]
    public string Summary => Title + "/" + Category;
}

[Table("legacy_contacts")]
public class Contact : PersistableEntityWithAssignedFriendlyID
{
    [ColumnMap("contact_name")]
    public string Name { get; set; }

    [ColumnMap("email_address")]
    public string Email { get; set; }
}
