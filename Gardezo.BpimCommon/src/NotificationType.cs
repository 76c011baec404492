using System.Text.Json.Serialization;

namespace Gardezo.BpimCommon;

/// <summary>
/// Defines the '<see cref="MessageEventArgs"/>' message type.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<NotificationType>))]
public enum NotificationType
{
    /// <summary>
    /// An error has occurred.
    /// </summary>
    Error,
    /// <summary>
    /// A limit alarm has occurred.
    /// </summary>
    Alarm,
    /// <summary>
    /// A message is to be delivered to the user.
    /// </summary>
    Message,
    /// <summary>
    /// A method is not supported.
    /// </summary>
    NotSupported,
    Warning,
    Advisory,
}
