// Compat: stands in for .NET Core's MatchCollection as IEnumerable<Match>; net48's is only the
// non-generic IEnumerable, so LINQ's Select doesn't reach it. Only Select, the one the project calls.
namespace System.Text.RegularExpressions;

/// <summary>LINQ sobre <see cref="MatchCollection"/>, como en .NET Core.</summary>
public static class MatchCollectionCompat
{
    extension(MatchCollection matches)
    {
        public IEnumerable<TResult> Select<TResult>(Func<Match, TResult> selector) => matches.Cast<Match>().Select(selector);
    }
}
