// Replacement for the string helpers of the maker's shared TELTATRO.Common library, which can't be
// had here.
namespace TELTATRO.Common.OtherExtensions
{
    public static class StringEnumerableExtensions
    {
        /// <summary>
        /// Joins the items with commas, e.g. ["a", "b"] gives "a,b".
        /// </summary>
        public static string ToCsv(this IEnumerable<string> items) => string.Join(",", items);
    }
}
