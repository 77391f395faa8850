/*
 * Runs GameDetectionService against real child processes. Each game is a renamed copy of
 * /bin/sleep started from a temporary folder, so only the test's own process carries the watched
 * name. Event handlers complete TaskCompletionSources, which the tests await with a 12-second
 * bound. Dispose kills any child still running, then deletes the folder. The tests rely on Unix
 * paths and file modes.
 */
using System.Diagnostics;
using PriveLix.Services;

namespace PriveLix.Tests;

/// <summary>Auto mode's watcher against real child processes; the service polls every 4 s.</summary>
public class GameDetectionServiceTests : IDisposable
{
    /// <summary>
    /// Allows three 4-second polling rounds.
    /// </summary>
    private static readonly TimeSpan Bound = TimeSpan.FromSeconds(12);
    private readonly string _dir = Directory.CreateTempSubdirectory("privelix-games").FullName;
    private readonly List<Process> _started = new();

    /// <summary>A copy of sleep under a name no other process has, so only the test's child matches.</summary>
    private static string UniqueName() => "plx" + Guid.NewGuid().ToString("N")[..8];

    private Process StartGame(string name)
    {
        var path = Path.Combine(_dir, name);
        File.Copy("/bin/sleep", path);
        // Sets owner read, write and execute so the copied binary can be started.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The argument keeps the child alive for 60 seconds, far longer than either test waits.
        var process = Process.Start(path, "60");
        _started.Add(process);
        return process;
    }

    private static void End(Process process)
    {
        process.Kill();
        // Waiting for exit makes sure the process is gone before the test goes on.
        process.WaitForExit();
    }

    public void Dispose()
    {
        foreach (var p in _started.Where(p => !p.HasExited)) End(p);
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task AWatchedGameIsDetectedWhenItRunsAndReportedWhenItExits()
    {
        var name = UniqueName();
        // Asynchronous continuations keep the awaiting test code off the thread that raises the
        // event.
        var detected = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var exited = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var service = new GameDetectionService();
        service.GameDetected += exe => detected.TrySetResult(exe);
        service.GameExited += exe => exited.TrySetResult(exe);
        // A typed list may hold names without ".exe" and blank entries.
        service.SetWatchList(new[] { name, "  ", "" });
        var game = StartGame(name);
        service.Start();

        // The event reports the watched name with .exe appended, even though the list entry lacked
        // it.
        Assert.Equal(name + ".exe", await detected.Task.WaitAsync(Bound));
        End(game);
        Assert.Equal(name + ".exe", await exited.Task.WaitAsync(Bound));
    }

    [Fact]
    public async Task NothingIsRaisedAfterStop()
    {
        string first = UniqueName(), second = UniqueName();
        var detected = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var events = 0;
        using var service = new GameDetectionService();
        service.GameDetected += exe => { Interlocked.Increment(ref events); detected.TrySetResult(exe); };
        service.GameExited += _ => Interlocked.Increment(ref events);
        service.SetWatchList(new[] { first, second });
        var game = StartGame(first);
        service.Start();
        await detected.Task.WaitAsync(Bound);

        // Stop must silence both events, because the first game's exit and the second game's start
        // both happen after it.
        service.Stop();
        End(game);
        StartGame(second);
        // Five seconds is longer than one 4-second polling interval.
        await Task.Delay(TimeSpan.FromSeconds(5));

        // Only the detection that happened before Stop is counted.
        Assert.Equal(1, events);
    }
}
