
/*
 * Byte-backed sort direction; the default 0 matches neither member.
 */
namespace TELTATRO.Data.Core.OrderByClauses
{
    public enum OrderByDirection : byte
    {
        Asc = 1,
        Desc = 2
    }
}
