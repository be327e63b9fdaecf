/*
 * Immutable description of one table column, filled once in the constructor, which also composes a
 * SQL-style type declaration from the raw type name plus either its length or its precision and
 * scale.
 */
using System;

namespace TELTATRO.Data.Core.DataSource
{
    public class ColumnInformation
    {
        public ColumnInformation(string name, string dataType, bool isNullable, int? charMaxLength, Byte? numericPrecision, Byte? numericScale, Type dotNetType)
        {
            Name = name;
            DataType = dataType;
            IsNullable = isNullable;
            CharMaxLength = charMaxLength;
            NumericPrecision = numericPrecision;
            NumericScale = numericScale;

            DataTypeDeclaration = dataType;
            if (charMaxLength.HasValue)
            {
                // A negative length gives "(max)", so nvarchar with -1 becomes "nvarchar(max)",
                // while 50 gives "nvarchar(50)".
                DataTypeDeclaration += charMaxLength < 0 ? "(max)" : $"({charMaxLength})";
            }
            else if (numericPrecision.HasValue && numericScale.HasValue && numericScale.Value > 0) {
                // Reached only when there is no length and the scale is above zero: decimal with
                // 18 and 2 gives "decimal(18,2)", but a scale of 0 leaves plain "decimal".
                DataTypeDeclaration += $"({numericPrecision.Value},{numericScale.Value})";
            }

            DotNetType = dotNetType;
        }

        public string Name { get; }
        public string DataType { get; }
        public bool IsNullable { get; }
        public int? CharMaxLength { get; }
        public Byte? NumericPrecision { get; }
        public Byte? NumericScale { get; }
        public string DataTypeDeclaration { get; }
        public Type DotNetType { get; }
    }


}
