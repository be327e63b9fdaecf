/*
 * Marks a property with a column name, at most once per property, fixed at construction and
 * read-only afterwards.
 */
using System;

namespace TELTATRO.Data.Core.DapperContrib
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class ColumnMapAttribute: Attribute
    {
        public ColumnMapAttribute(string columnName) => ColumnName = columnName;
        public string ColumnName { get; }
    }
}
