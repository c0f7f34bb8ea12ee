namespace PublisherBackend.Extensions;

public static class ObjectExtensions
{
    /// <summary>Casts, so that an explicitly implemented interface can be reached inline.</summary>
    public static T As<T>(this object value) => (T)value;
}
