// Replacement for the tenancy part of the maker's shared TELTATRO.Common library, which can't be
// had here. ITenantCatalog is handed in by the library's caller.
namespace TELTATRO.Common.Tenancy
{
    public interface ITenantCatalog
    {
        Task<DataStoreConfiguration> GetDataStoreConfiguration(string tenantCode, string tag);
    }

    /// <summary>
    /// Where one tenant's data store lives.
    /// </summary>
    public class DataStoreConfiguration
    {
        public string ConnectionString { get; set; }
        public string Name { get; set; }
        public string Tags { get; set; }
        public string Type { get; set; }
    }

    public class MalformedTenantConfigurationException : Exception
    {
        public MalformedTenantConfigurationException(string message) : base(message)
        {
        }
    }
}
