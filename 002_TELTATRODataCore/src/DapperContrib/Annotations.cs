/*
 * Attributes that mark an entity class with its table name, and its properties as key, explicit
 * key or computed, or as writable or not.
 */
using System;

namespace TELTATRO.Data.Core.DapperContrib
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        public TableAttribute(string tableName)
        {
            // The name can still be changed later through the public setter.
            Name = tableName;
        }
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class KeyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ExplicitKeyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class WriteAttribute : Attribute
    {
        /// <summary>
        /// The flag is fixed at construction because the property has no setter.
        /// </summary>
        public WriteAttribute(bool write)
        {
            Write = write;
        }

        public bool Write { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ComputedAttribute : Attribute
    {
    }
}
