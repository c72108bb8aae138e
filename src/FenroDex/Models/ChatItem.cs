/*
 * One chat line for display, fixed after construction; timestamp, username and message must be
 * given in the initializer.
 */
namespace FenroDex.Models;

public sealed class ChatItem
{
    public required string Timestamp { get; init; }
    public required string Username { get; init; }
    public required string Message { get; init; }
    public bool IsMod { get; init; }
    public bool IsSubscriber { get; init; }
    public bool IsGifter { get; init; }
}
