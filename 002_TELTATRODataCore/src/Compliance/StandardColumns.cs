/*
 * Constant names for the identity, friendly-name, audit, row-number and archive columns. Because
 * they are const, their values are compiled into every caller.
 */
namespace TELTATRO.Data.Core.Compliance
{
    public static class StandardColumns
    {
        public const string IDColumnName = "_id";
        public const string FriendlyIDColumnName = "FriendlyID";
        public const string FriendlyNameColumnName = "FriendlyName";

        public const string DateCreatedColumnName = "DateCreated";
        public const string CreatedByColumnName = "CreatedBy";
        public const string DateUpdatedColumnName = "DateUpdated";
        public const string UpdatedByColumnName = "UpdatedBy";

        public const string RowNumberColumnName = "__rowNumber";
        
        public const string IsArchivedColumnName = "IsArchived";
    }
}
