/*
 * Where condition matching a column against a pattern, with an optional escape character that is
 * null when no escape clause was given. Validate requires a non-blank column and pattern and does
 * not check the escape character.
 */
using System;

namespace TELTATRO.Data.Core.WhereExpressions
{
    public class LikeExpression : WhereExpression
    {
        public string ColumnName { get; }
        public string Pattern { get; }
        public char? EscapeCharacter { get; }

        public LikeExpression(string columnName, string pattern, char? escapeCharacter = default) : base("like")
        {
            ColumnName = columnName;
            Pattern = pattern;
            EscapeCharacter = escapeCharacter;
        }

        public override void Validate()
        {
            if (string.IsNullOrWhiteSpace(ColumnName))
                throw new ArgumentException("Column name is empty");

            if (string.IsNullOrWhiteSpace(Pattern))
                throw new ArgumentException("Pattern is empty");
        }
    }
}
