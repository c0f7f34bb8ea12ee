// Stand-in for the maker's shared library (Core): paging and sorting contracts.
namespace Core.Contracts;

public enum SortDirectionType
{
    Asc,
    Desc,
}

public interface IPageableRequest
{
    uint Page { get; }
    uint PageCount { get; }
    uint MinPageCount { get; }
    uint MaxPageCount { get; }
    uint DefaultPageCount { get; }
}

public static class PageableRequestExtensions
{
    /// <summary>The zero-based page index and the page size kept within the request's bounds (0 takes the default).</summary>
    public static (uint pageIndex, uint pageSize) GetNormalizedValues(this IPageableRequest request) =>
        (request.Page, request.PageCount == 0
            ? request.DefaultPageCount
            : Math.Clamp(request.PageCount, request.MinPageCount, request.MaxPageCount));
}

public interface IPageableReadOnlyCollection<out T>
{
    IReadOnlyCollection<T> Items { get; }
    long TotalCount { get; }
}

public class PageableReadOnlyCollection<T> : IPageableReadOnlyCollection<T>
{
    public IReadOnlyCollection<T> Items { get; init; } = Array.Empty<T>();
    public long TotalCount { get; init; }
}
