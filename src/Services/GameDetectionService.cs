using System.Diagnostics;

namespace PriveLix.Services;

/// <summary>
/// Watches for known game executables to launch. When one appears, the app can
/// auto-switch to that game's preset resolution; when it exits, it restores.
/// </summary>
public sealed class GameDetectionService : IDisposable
{
    private readonly System.Threading.Timer _timer;
    private const int PollMs = 4000;
    private readonly object _gate = new();
    private HashSet<string> _watch = new(StringComparer.OrdinalIgnoreCase);
    private string? _activeExe;            // game we switched for, if any
    /// <summary>
    /// 1 while a poll runs; a timer tick that arrives during a slow poll is dropped, not queued.
    /// </summary>
    private int _polling;                  // latch against overlapping polls
    private volatile bool _running;

    /// <summary>Raised when a watched game process is first seen.</summary>
    public event Action<string /*exe*/>? GameDetected;
    /// <summary>Raised when the active game process exits (and we should restore).</summary>
    public event Action<string /*exe*/>? GameExited;

    public GameDetectionService()
    {
        // Created stopped; polling begins only in Start.
        _timer = new(_ => Poll(), null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>Replaces the watched set with the given executable names.</summary>
    public void SetWatchList(IEnumerable<string> exeNames)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in exeNames)
        {
            var t = e.Trim();
            if (t.Length == 0) continue;
            // Names are normalised to end in ".exe" to match ProcessName + ".exe" in Poll.
            if (!t.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) t += ".exe";
            set.Add(t);
        }
        lock (_gate) _watch = set;
        // re-evaluate next poll; don't fire events synchronously here.
    }

    public void Start()
    {
        _running = true;
        _timer.Change(0, PollMs);
    }

    public void Stop()
    {
        _running = false;
        _timer.Change(Timeout.Infinite, Timeout.Infinite);
        // Forgetting the active game means no GameExited fires after Stop, so restoring is left to
        // the caller.
        lock (_gate) _activeExe = null;
    }

    private void Poll()
    {
        if (Interlocked.Exchange(ref _polling, 1) == 1) return;
        try
        {
            if (!_running) return;
            HashSet<string> watch;
            string? active;
            lock (_gate) { watch = _watch; active = _activeExe; }
            // Nothing to watch and nothing to restore, so the process scan is skipped.
            if (watch.Count == 0 && active == null) return;

            var running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var processes = Process.GetProcesses();
            try
            {
                foreach (var p in processes)
                {
                    // ProcessName can throw for processes that have exited; those are skipped.
                    try { running.Add(p.ProcessName + ".exe"); } catch { }
                }
            }
            finally
            {
                foreach (var p in processes)
                {
                    try { p.Dispose(); } catch { }
                }
            }

            if (active == null)
            {
                // Only one game is tracked at a time; with several running, set order picks one.
                string? hit = watch.FirstOrDefault(running.Contains);
                if (hit != null)
                {
                    // A Stop that came during the scan wins: the game is neither taken nor reported.
                    lock (_gate) { if (!_running) return; _activeExe = hit; }
                    Log.Line($"AutoMode: detected {hit}");
                    GameDetected?.Invoke(hit);
                }
            }
            else if (!running.Contains(active))
            {
                lock (_gate) { if (!_running) return; _activeExe = null; }
                Log.Line($"AutoMode: {active} exited");
                GameExited?.Invoke(active);
            }
        }
        catch { /* never let the poll crash the app */ }
        finally { Interlocked.Exchange(ref _polling, 0); }
    }

    public void Dispose() { _running = false; _timer.Dispose(); }
}
