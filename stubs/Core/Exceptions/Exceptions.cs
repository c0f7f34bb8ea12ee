// Stand-in for the maker's shared library (Core): the exceptions the back end throws.
namespace Core.Exceptions;

public class NotFoundException : Exception
{
}

public record ValidationFailure(string Property, string Error);

public class NotValidException : Exception
{
    public NotValidException(params ValidationFailure[] failures)
        : base(string.Join("; ", failures.Select(x => $"{x.Property}: {x.Error}")))
    {
        Failures = failures;
    }

    public NotValidException(string error) : this(new ValidationFailure("@", error))
    {
    }

    public IReadOnlyList<ValidationFailure> Failures { get; }
}
