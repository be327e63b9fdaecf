/*
 * Shared test helpers for the data tests: a logger that keeps each log call as a prefixed string,
 * a tenant catalog that answers from a dictionary and counts its lookups, the Note entity used by
 * the LiteDB repository and manager tests, and a source of unique temporary file paths.
 */
using TELTATRO.Common.Logging;
using TELTATRO.Common.Tenancy;
using TELTATRO.Data.Core;

namespace TELTATRO.Data.Tests;

/// <summary>
/// The IErrorLogger a caller hands in: keeps every message so tests can read them.
/// </summary>
public class RecordingErrorLogger : IErrorLogger
{
    public List<string> Messages { get; } = new();

    /// <summary>
    /// Each entry starts with "error: " or "system: "; the LogMetaData overloads drop the metadata,
    /// and this overload keeps only exception.Message.
    /// </summary>
    public void AddToErrorLog(Exception exception, LogMetaData logMetaData) => Messages.Add("error: " + exception.Message);
    public void AddToErrorLog(Exception exception, string message) => Messages.Add("error: " + message);
    public void AddToErrorLog(string message) => Messages.Add("error: " + message);
    public void AddToSystemLog(string message) => Messages.Add("system: " + message);
    public void AddToSystemLog(string message, LogMetaData logMetaData) => Messages.Add("system: " + message);
}

/// <summary>
/// The ITenantCatalog a caller hands in: one connection string per tenant code, null for others.
/// </summary>
public class DictionaryTenantCatalog(Dictionary<string, string> connectionStrings) : ITenantCatalog
{
    /// <summary>
    /// Counts every lookup, whether the tenant code is found or not.
    /// </summary>
    public int Calls { get; private set; }

    public Task<DataStoreConfiguration> GetDataStoreConfiguration(string tenantCode, string tag)
    {
        Calls++;
        // An unknown tenant code gives a completed task whose result is null rather than an
        // exception; for code "acme" and tag "v2" the result has Name "acme-store", Tags "v2" and
        // Type "test".
        return Task.FromResult(connectionStrings.TryGetValue(tenantCode, out var connectionString)
            ? new DataStoreConfiguration { ConnectionString = connectionString, Name = tenantCode + "-store", Tags = tag, Type = "test" }
            : null);
    }
}

public class Note : PersistableEntityWithAssignedFriendlyID
{
    public string Title { get; set; }
    public string Category { get; set; }
    public int Priority { get; set; }
    public DateTime CreatedUTC { get; set; }
    public List<string> Tags { get; set; } = new();
}

public static class TempPaths
{
    public static string NewFile(string extension = ".db")
    {
        // CreateDirectory returns the existing folder when it is already there, so all calls share
        // one "teltatro-tests" folder, and the "N" GUID format (32 hex digits, no dashes) keeps
        // each file name unique; the file itself is not created here.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "teltatro-tests")).FullName;
        return Path.Combine(folder, Guid.NewGuid().ToString("N") + extension);
    }
}
