using System;
using System.ComponentModel.DataAnnotations;

namespace TELTATRO.Data.Core
{
    public interface IPersistableEntity : IPersistableEntityMinimal
    {
        /// <summary>
        /// A human readable & friendly identifier for the entity. This value is compared with existing entities using StringComparison.OrdinalIgnoreCase
        /// </summary>
        string FriendlyID { get; }
    }

    /// <summary>
    /// The only constraint IEntityRepository and IEntityRepositoryCache place on entities; the _id
    /// name matches StandardColumns.IDColumnName.
    /// </summary>
    public interface IPersistableEntityMinimal
    {
        /// <summary>
        /// A system-level unique identifier for the entity...
        /// </summary>
        [Required]
        Guid _id { get; set; }
    }
}
