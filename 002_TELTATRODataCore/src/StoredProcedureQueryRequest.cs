/*
 * Request to run a named stored procedure with input and output parameters; both values are stored
 * as given, and Parameters is null when none were passed.
 */
using System.Collections.Generic;

namespace TELTATRO.Data.Core
{
    public class StoredProcedureQueryRequest
    {
        public string StoredProcedureName { get; }
        public IEnumerable<StoredProcedureParameter> Parameters { get; }

        public StoredProcedureQueryRequest(string storedProcedureName, IEnumerable<StoredProcedureParameter> parameters = null)
        {
            StoredProcedureName  = storedProcedureName;
            Parameters = parameters;
        }
    }
}
