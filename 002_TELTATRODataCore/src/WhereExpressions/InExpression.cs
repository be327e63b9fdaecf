/*
 * Where condition matching a column against a list of choices, with the operator fixed to "in".
 * Validate rejects a blank column name and a null or empty array but does not inspect the
 * individual choices.
 */
using System;
using System.Linq;

namespace TELTATRO.Data.Core.WhereExpressions
{
    public class InExpression : WhereExpression
    {
        public string ColumnName { get; }
        public string[] Choices { get; }

        public InExpression(string columnName, string[] choices) : base("in")
        {
            ColumnName = columnName;
            Choices = choices;
        }

        public override void Validate()
        {
            if (string.IsNullOrWhiteSpace(ColumnName))
                throw new ArgumentException("Column name is empty");

            if (Choices == null || !Choices.Any())
                throw new ArgumentException("Array of choices is empty");
        }
    }
}
