/*
 * Stored procedure request limited to input parameters; ToStoredProcedureQueryRequest converts it
 * to the general request, passing the same name and parameter collection, so a null list stays
 * null.
 */
using System.Collections.Generic;

namespace TELTATRO.Data.Core
{
    public class SerializableStoredProcedureQueryRequest
    {
        public string StoredProcedureName { get; }
        public IEnumerable<StoredProcedureInputParameter> Parameters { get; }

        public SerializableStoredProcedureQueryRequest(string storedProcedureName, ICollection<StoredProcedureInputParameter> parameters = null)
        {
            StoredProcedureName = storedProcedureName;
            Parameters = parameters;
        }

        public StoredProcedureQueryRequest ToStoredProcedureQueryRequest() => new StoredProcedureQueryRequest(StoredProcedureName, Parameters);
    }
}
