/*
 * Adds a FriendlyID string, required by data-annotation validation, to the minimal persistable
 * entity.
 */
using System.ComponentModel.DataAnnotations;

namespace TELTATRO.Data.Core
{
    public class PersistableEntityWithAssignedFriendlyID : PersistableEntityMinimal, IPersistableEntity
    {
        /// <summary>
        /// By default this rejects a null, empty or whitespace-only FriendlyID.
        /// </summary>
        [Required]
        public string FriendlyID { get; set; }

        /// <summary>
        /// FriendlyID stays null here, so it must be set before validation passes.
        /// </summary>
        public PersistableEntityWithAssignedFriendlyID() 
        {
        }
    }
}
