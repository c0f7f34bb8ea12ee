using Newtonsoft.Json;

namespace PublisherBackend.Extensions.JsonReader;

/// <summary>Reads JSON with the first letter of every property name lower-cased.</summary>
public class LowerCasePropertyNameJsonReader(TextReader reader) : JsonTextReader(reader)
{
    public override object Value =>
        TokenType == JsonToken.PropertyName && base.Value is string { Length: > 0 } name
            ? char.ToLowerInvariant(name[0]) + name[1..]
            : base.Value;
}
