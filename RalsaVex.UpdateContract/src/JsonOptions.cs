/*
 * Shared System.Text.Json settings that reject unknown properties, comments and trailing commas,
 * and match property names case-sensitively.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalsaVex.UpdateContract;

internal static class JsonOptions
{
    internal static readonly JsonSerializerOptions Strict = new()
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        AllowTrailingCommas = false,
        ReadCommentHandling = JsonCommentHandling.Disallow,
    };
}
