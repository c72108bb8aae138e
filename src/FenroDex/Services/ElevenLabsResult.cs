namespace FenroDex.Services;

/// <summary>
/// The outcome of one ElevenLabs call: whether it worked, and a line the streamer can read.
/// </summary>
public sealed record ElevenLabsResult(bool Ok, string Message)
{
    public static ElevenLabsResult Success(string message) => new(true, message);
    public static ElevenLabsResult Fail(string message) => new(false, message);
}
