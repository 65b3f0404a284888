using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace FreeVoice.Windows;

/// <summary>
/// One normal instance per user session. A second start asks the first, over a named pipe, to
/// restore its window and then exits.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    [DllImport("user32.dll")] static extern bool AllowSetForegroundWindow(int processId);
    static readonly string Name = $"FreeVoice.Windows.{Environment.UserName}.{System.Diagnostics.Process.GetCurrentProcess().SessionId}";
    readonly Mutex mutex;
    readonly CancellationTokenSource stop = new();

    public SingleInstance()
    {
        mutex = new Mutex(true, @"Local\" + Name, out var created);
        IsPrimary = created;
    }
    public bool IsPrimary { get; }

    /// <summary>
    /// The process the user just started may hand the foreground on (ASFW_ANY), so the first
    /// instance's window can come to the front. A first instance still starting up is waited for
    /// briefly; if it never listens, nothing more is done.
    /// </summary>
    public void RestoreExisting()
    {
        AllowSetForegroundWindow(-1);
        using var client = new NamedPipeClientStream(".", Name, PipeDirection.Out, PipeOptions.CurrentUserOnly);
        try { client.Connect(3000); client.WriteByte(1); }
        catch (Exception e) when (e is TimeoutException or IOException) { }
    }

    /// <summary>
    /// Each connection is one restore request; restore is called on a pool thread.
    /// </summary>
    public async Task ListenAsync(Action restore)
    {
        while (!stop.IsCancellationRequested)
        {
            await using var server = new NamedPipeServerStream(Name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            try { await server.WaitForConnectionAsync(stop.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            restore();
        }
    }

    public void Dispose()
    {
        stop.Cancel();
        if (IsPrimary) mutex.ReleaseMutex();
        mutex.Dispose();
    }
}
