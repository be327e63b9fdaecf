/*
 * Where condition requiring a column to have a value; the operator text is fixed, and Validate
 * only requires a non-blank column name.
 */
using System;

namespace TELTATRO.Data.Core.WhereExpressions
{
    public class IsNotNullExpression : WhereExpression
    {
        public string ColumnName { get; }
        public IsNotNullExpression(string columnName) : base("is not null")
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
