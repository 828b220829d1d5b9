/*
 * Maps a JSON object whose "unread" key holds an integer count.
 */
using System.Text.Json.Serialization;

namespace Pelretia.Telemetry.Models;

public sealed record NotificationUnreadCount(
    [property: JsonPropertyName("unread")] int Unread);
