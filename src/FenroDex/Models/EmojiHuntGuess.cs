/*
 * One user's guess text, stamped with local HH:mm:ss time at creation.
 */
using System;

namespace FenroDex.Models;

public sealed class EmojiHuntGuess
{
    public required string User { get; init; }
    public required string Text { get; init; }
    public string Time { get; init; } = DateTime.Now.ToString("HH:mm:ss");
}
