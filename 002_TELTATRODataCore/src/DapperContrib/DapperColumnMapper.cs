using System.Reflection;
using Dapper;

namespace TELTATRO.Data.Core.DapperContrib;

/// <summary>
/// Provides functionality to dynamically configure Dapper's CustomPropertyTypeMap 
/// based on the ColumnMapAttribute, falling back to the property name.
/// </summary>
public static class DapperColumnMapper
{
    private static readonly object _lock = new();
    private static bool _initialized = false;

    /// <summary>
    /// Initializes the mapping for all types in the specified assemblies that contain 
    /// at least one property decorated with the ColumnMapAttribute.
    /// </summary>
    /// <param name="assemblies">The assemblies to scan for mapped types.</param>
    public static void EnsureTypeMapsRegistered(params Assembly[] assemblies)
    {
        // Only the first call does any work: assemblies passed to later calls are never scanned,
        // so every mapped assembly must be in that first call.
        if (_initialized) return;

        lock (_lock)
        {
            // Checked again under the lock because another thread may have finished registration
            // after the unlocked check.
            if (_initialized) return;

            RegisterTypeMapsForAssemblies(assemblies);
            // Set only after registration returns, so if scanning throws, a later call retries the
            // whole scan.
            _initialized = true;
        }
    }

    private static void RegisterTypeMapsForAssemblies(Assembly[] assemblies)
    {
        foreach (var assembly in assemblies)
        {
            var types = GetTypesWithColumnMapAttributes(assembly);
            foreach (var type in types)
            {
                RegisterTypeMap(type);
            }
        }
    }

    private static Type[] GetTypesWithColumnMapAttributes(Assembly assembly)
    {
        // GetTypes throws ReflectionTypeLoadException if any type in the assembly cannot be
        // loaded, which aborts the scan.
        return assembly.GetTypes()
            .Where(IsClassWithColumnMapAttribute)
            .ToArray();
    }

    private static bool IsClassWithColumnMapAttribute(Type type)
    {
        return type.IsClass && type.GetProperties().Any(HasColumnMapAttribute);
    }

    private static bool HasColumnMapAttribute(PropertyInfo property)
    {
        return property.GetCustomAttribute<ColumnMapAttribute>() != null;
    }

    private static void RegisterTypeMap(Type type)
    {
        var typeMap = new CustomPropertyTypeMap(type, FindPropertyByColumnName);
        SqlMapper.SetTypeMap(type, typeMap);
    }

    /// <summary>
    /// Runs for each result column. The first matching property wins, so two properties resolving
    /// to the same name leave the later one unmapped.
    /// </summary>
    private static PropertyInfo? FindPropertyByColumnName(Type type, string columnName)
    {
        return type.GetProperties()
            .FirstOrDefault(property => IsColumnNameMatch(property, columnName));
    }

    private static bool IsColumnNameMatch(PropertyInfo property, string columnName)
    {
        var propertyColumnName = GetMappedColumnName(property);
        return string.Equals(propertyColumnName, columnName, StringComparison.OrdinalIgnoreCase);
    }

    private static string GetMappedColumnName(PropertyInfo property)
    {
        var columnMapAttribute = property.GetCustomAttribute<ColumnMapAttribute>();
        // A property without the attribute still matches by its own name, e.g. "FirstName" matches
        // a column "firstname".
        return columnMapAttribute?.ColumnName ?? property.Name;
    }
}
