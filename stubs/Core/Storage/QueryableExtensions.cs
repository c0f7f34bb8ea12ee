// Stand-in for the maker's shared library (Core): soft-delete filtering.
namespace Core.Storage.EntityFrameworkCore;

public interface ISoftDeletable
{
    DateTime? DeletedAt { get; }
}

public static class QueryableExtensions
{
    public static IQueryable<T> NotDeleted<T>(this IQueryable<T> source) where T : ISoftDeletable =>
        source.Where(x => x.DeletedAt == null);
}
