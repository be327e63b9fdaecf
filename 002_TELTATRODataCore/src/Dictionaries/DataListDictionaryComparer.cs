namespace TELTATRO.Data.Core.Dictionaries;

/// <summary>
/// Treats two rows as equal when the chosen column has the same string value.
/// </summary>
public class DataListDictionaryComparer : IEqualityComparer<IDictionary<string, object?>>
{
    private readonly string _columnNameToMatchOn;

    public DataListDictionaryComparer(string columnNameToMatchOn)
    {
        _columnNameToMatchOn = columnNameToMatchOn;
    }

    public bool Equals(IDictionary<string, object?>? x, IDictionary<string, object?>? y)
    {
        return x.GetSafeStringValue(_columnNameToMatchOn) == y.GetSafeStringValue(_columnNameToMatchOn);
    }

    /// <summary>
    /// A row that lacks the column, or holds null in it, hashes as 0.
    /// </summary>
    public int GetHashCode(IDictionary<string, object?> obj)
    {
        return obj.GetSafeStringValue(_columnNameToMatchOn)?.GetHashCode() ?? 0;
    }
}
