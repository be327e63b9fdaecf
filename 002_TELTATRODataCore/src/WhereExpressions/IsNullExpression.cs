/*
 * Where condition requiring a column to be null; the operator text is fixed, and Validate only
 * requires a non-blank column name.
 */
using System;

namespace TELTATRO.Data.Core.WhereExpressions
{
    public class IsNullExpression : WhereExpression
    { 
        public string ColumnName { get; }
        public IsNullExpression(string columnName) : base("is null")
        {
            ColumnName = columnName;
        }

        public override void Validate()
        {
            if(string.IsNullOrWhiteSpace(ColumnName))
                throw new ArgumentException("Column name is empty");
        }
    }
}
