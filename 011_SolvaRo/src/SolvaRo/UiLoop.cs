using System.Collections.Concurrent;
using SolvaRo.Core;

namespace SolvaRo;

/// <summary>
/// The UI thread of a hub with no window: one thread runs every posted callback in order. A
/// callback that throws is logged and the loop goes on.
/// </summary>
public sealed class UiLoop : SynchronizationContext
{
    private readonly BlockingCollection<(SendOrPostCallback, object?)> _queue = new();

    public override void Post(SendOrPostCallback d, object? state)
    {
        try { _queue.Add((d, state)); } catch (InvalidOperationException) { /* the loop has ended */ }
    }

    public override void Send(SendOrPostCallback d, object? state)
    {
        using var done = new ManualResetEventSlim();
        Exception? error = null;
        Post(_ => { try { d(state); } catch (Exception ex) { error = ex; } finally { done.Set(); } }, null);
        done.Wait();
        if (error is not null) throw error;
    }

    public override SynchronizationContext CreateCopy() => this;

    /// <summary>Runs callbacks on the calling thread until <see cref="Complete"/>.</summary>
    public void Run()
    {
        var previous = Current;
        SetSynchronizationContext(this);
        try
        {
            foreach (var (d, state) in _queue.GetConsumingEnumerable())
            {
                try { d(state); }
                catch (Exception ex) { Log.Write($"ui: {ex}"); }
            }
        }
        finally { SetSynchronizationContext(previous); }
    }

    public void Complete() => _queue.CompleteAdding();
}
