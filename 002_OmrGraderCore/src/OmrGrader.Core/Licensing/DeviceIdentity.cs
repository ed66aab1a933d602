/*
 * A device's name and last-seen time, bound to snake_case JSON fields.
 */
namespace OmrGrader.Core.Licensing;

using System.Text.Json.Serialization;

public sealed record DeviceInfo([property: JsonPropertyName("name")] string? Name,
                                [property: JsonPropertyName("last_seen")] long? LastSeen);
