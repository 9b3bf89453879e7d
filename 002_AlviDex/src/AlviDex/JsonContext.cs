using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlviDex;

[JsonSerializable( typeof( AuthState ) )]
[JsonSerializable( typeof( License ) )]
[JsonSerializable( typeof( List<LocalThread> ),
    TypeInfoPropertyName = "ListLocalThread" )]
public sealed partial class JsonContext : JsonSerializerContext;
