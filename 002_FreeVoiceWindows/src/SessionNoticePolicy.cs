namespace FreeVoice.Windows;

/// <summary>
/// Remembers the audio-failure notice the session last showed, so it can be taken out of the
/// status line and the toast once the next capture starts or a dictation completes.
/// </summary>
public sealed class SessionNoticePolicy
{
    string? previous;
    /// <summary>
    /// An error counts as an audio notice when it is the audio message for its failure code; model
    /// and cancel messages are not remembered, and a state without error keeps the last notice.
    /// </summary>
    public void Observe(string? failureCode, string? error, string audioMessage)
    {
        if (failureCode is not null && error is not null && error == audioMessage) previous = error;
    }
    public bool IsPreviousAudioMessage(string message) => previous is not null && message == previous;
    public void Clear() => previous = null;
}
