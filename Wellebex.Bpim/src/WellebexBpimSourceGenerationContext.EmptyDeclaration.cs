#nullable disable annotations
#nullable enable warnings

namespace Wellebex.Bpim;

using System.Text.Json.Serialization;

internal partial class WellebexBpimSourceGenerationContext : JsonSerializerContext
{
}
