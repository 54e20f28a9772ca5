using System.IO.Pipes;
using System.Security.Principal;
using System.Text;

namespace SolvaRo.Core;

/// <summary>
/// One Hub per session. A second launch hands its arguments to the running instance and
/// exits -- so clicking the icon again brings the window up instead of stacking windows.
/// Per SESSION on purpose: one user in two RDP sessions gets two Hubs. module-start.md.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the session, which is what makes this one Hub per
    /// session.
    /// </summary>
    private const string HubMutex = @"Local\SolvaRo.App";
    private const string ModulesMutex = @"Local\SolvaRo.Modules";

    /// <summary>
    /// Pipe names are not session-scoped, so the session id and user name are built into the name
    /// to keep sessions and users apart.
    /// </summary>
    private static string HubPipe =>
        $"SolvaRo.{System.Diagnostics.Process.GetCurrentProcess().SessionId}.{Environment.UserName}";

    private static string ModulesPipe =>
        $"SolvaRo.Modules.{System.Diagnostics.Process.GetCurrentProcess().SessionId}.{Environment.UserName}";

    /// <summary>
    /// Edition.IsSingle picks a separate mutex and pipe pair, so each kind of instance is guarded
    /// on its own.
    /// </summary>
    private static string MutexName => Edition.IsSingle ? ModulesMutex : HubMutex;
    private static string PipeName => Edition.IsSingle ? ModulesPipe : HubPipe;

    private readonly Mutex _mutex;
    private readonly CancellationTokenSource _stop = new();

    public event Action<string[]>? ArgumentsReceived;

    private SingleInstance(Mutex mutex) => _mutex = mutex;

    /// <summary>
    /// Returns the held instance, or null after handing <paramref name="args"/> to the
    /// one that already runs (then the caller exits).
    /// </summary>
    public static SingleInstance? Acquire(string[] args)
    {
        var mutex = new Mutex(false, MutexName);
        bool owned;
        try
        {
            // A zero timeout tests the lock without blocking.
            owned = mutex.WaitOne(TimeSpan.Zero);
        }
        catch (AbandonedMutexException)
        {
            // A previous instance died without releasing; the lock is ours now.
            owned = true;
        }

        // The mutex stays held in a field for the life of the instance. Dispose is what releases
        // it.
        if (owned) return new SingleInstance(mutex);

        mutex.Dispose();
        Forward(args, PipeName);
        return null;
    }

    /// <summary>
    /// Asks a running module host to quit and waits for its lock to come free. identification.md.
    /// </summary>
    public static void CloseModuleHost(TimeSpan timeout) => Close(ModulesMutex, ModulesPipe, timeout);

    /// <summary>Whether a modules host currently holds its lock. Non-consuming: owning the
    /// mutex here (WaitOne(0)) would make every LATER probe read it as free. Reading
    /// OpenExisting and disposing leaves the real owner untouched. identification.md.</summary>
    public static bool ModuleHostRunning()
    {
        if (!Mutex.TryOpenExisting(ModulesMutex, out var m)) return false;
        m.Dispose();
        return true;
    }

    private static void Close(string mutexName, string pipeName, TimeSpan timeout)
    {
        using var mutex = new Mutex(false, mutexName);
        bool free;
        try
        {
            // Winning the lock here means nothing is running. It is released at once so a later
            // instance can take it.
            free = mutex.WaitOne(TimeSpan.Zero);
        }
        catch (AbandonedMutexException)
        {
            free = true;
        }
        if (free)
        {
            mutex.ReleaseMutex();
            return;
        }

        // After sending "--quit", the wait lasts up to the timeout for the owner to let go. An
        // abandoned mutex means the owner died, which also counts as gone.
        Forward(["--quit"], pipeName);
        try
        {
            free = mutex.WaitOne(timeout);
        }
        catch (AbandonedMutexException)
        {
            free = true;
        }
        if (free)
        {
            mutex.ReleaseMutex();
            return;
        }
        Log.Write("single instance: the running Hub did not quit in time");
    }

    private static void Forward(string[] args, string pipeName)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // Connect throws after 3000 ms if no server answers. The exception is caught and
            // logged, and the caller still returns null and exits.
            client.Connect(3000);
            // The instance receiving this pipe is the same user's (CurrentUserOnly, and the
            // pipe name carries the user) -- let it take the foreground.
            Native.AllowSetForegroundWindow(-1);
            // Arguments are joined with newlines. A launch with none sends "--show". An argument
            // that contains a newline arrives split, and empty ones are dropped.
            var payload = Encoding.UTF8.GetBytes(string.Join("\n", args.Length == 0 ? ["--show"] : args));
            client.Write(payload, 0, payload.Length);
            client.Flush();
        }
        catch (Exception ex)
        {
            Log.Write($"single instance: could not reach the running Hub: {ex.Message}");
        }
    }

    public void Listen()
    {
        new Thread(() =>
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    // Only one server instance is allowed, and it is recreated after each client.
                    // A client arriving in between waits inside its Connect timeout.
                    using var server = new NamedPipeServerStream(
                        PipeName, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                    server.WaitForConnectionAsync(_stop.Token).GetAwaiter().GetResult();

                    using var ms = new MemoryStream();
                    // The copy reads until the client closes its end, so the connection close
                    // marks the end of the message.
                    server.CopyTo(ms);
                    var args = Encoding.UTF8.GetString(ms.ToArray())
                        .Split('\n', StringSplitOptions.RemoveEmptyEntries);
                    // Handlers run on this pipe thread, not the UI thread.
                    ArgumentsReceived?.Invoke(args);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Log.Write($"single instance: {ex.Message}");
                    // The pause keeps a persistent failure, such as an unusable pipe name, from
                    // spinning the loop.
                    Thread.Sleep(500);
                }
            }
        })
        { IsBackground = true, Name = "SolvaRo pipe" }.Start();
    }

    public void Dispose()
    {
        // Cancelling ends the pending WaitForConnectionAsync with OperationCanceledException,
        // which exits the loop.
        _stop.Cancel();
        // A mutex can only be released by the thread that acquired it. Called from any other
        // thread, the release throws and is swallowed, and the next Acquire sees the mutex as
        // abandoned and takes it.
        try { _mutex.ReleaseMutex(); } catch { }
        _mutex.Dispose();
    }
}
