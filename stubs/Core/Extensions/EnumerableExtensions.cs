// Stand-in for the maker's shared library (Core): only the members the back end calls.
using System.Collections;
using System.Linq.Expressions;

namespace Core.Extensions;

public static class EnumerableExtensions
{
    /// <summary>True for null or a sequence with no element.</summary>
    public static bool Empty(this IEnumerable? source)
    {
        if (source is null) return true;
        var enumerator = source.GetEnumerator();
        try { return !enumerator.MoveNext(); }
        finally { (enumerator as IDisposable)?.Dispose(); }
    }

    public static bool NotEmpty(this IEnumerable? source) => !source.Empty();

    /// <summary>Keeps the rows the predicate rejects; the negation stays an expression, so EF translates it.</summary>
    public static IQueryable<T> WhereNot<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate) =>
        source.Where(Expression.Lambda<Func<T, bool>>(Expression.Not(predicate.Body), predicate.Parameters));
}
