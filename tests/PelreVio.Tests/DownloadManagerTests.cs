/*
 * Drives DownloadManager against the fixture's server: one job runs while later ones wait in the
 * queue, pause and resume, cancelling queued and running jobs, and reporting a failure. Next turns
 * one raise of an event into an awaitable task, and every test subscribes before the call that
 * raises the event, so the event cannot slip past.
 */
using PelreVio;
using Xunit;

namespace PelreVio.Tests;

[Collection("telrano")]
public class DownloadManagerTests(TelranoFixture telrano)
{
    /// <summary>
    /// The caller passes the subscription, so any of the manager's events can be used. A null
    /// filter takes the first job raised, and TrySetResult ignores later raises. The 30-second
    /// WaitAsync turns a hang into a TimeoutException, and RunContinuationsAsynchronously keeps the
    /// awaiting test from running inside the manager's event raise.
    /// </summary>
    private static Task<DownloadJob> Next(Action<Action<DownloadJob>> subscribe, Func<DownloadJob, bool>? when = null)
    {
        var tcs = new TaskCompletionSource<DownloadJob>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(j => { if (when?.Invoke(j) ?? true) tcs.TrySetResult(j); });
        return tcs.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    [Fact]
    public async Task RunsOneJobAtATimeAndCompletesEach()
    {
        // Uninstalling first makes both games really download instead of being found already
        // installed by another test.
        Installer.Uninstall("vantablack");
        Installer.Uninstall("sessiz-koy");
        var vantablack = await telrano.Detail("vantablack");
        var sessizKoy = await telrano.Detail("sessiz-koy");
        var dm = new DownloadManager();
        var done = new List<string>();
        var both = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler may run off the test thread, so the list is locked; the second completion
        // releases the wait.
        dm.Completed += j => { lock (done) { done.Add(j.Game.Slug); if (done.Count == 2) both.TrySetResult(); } };

        var first = dm.Enqueue(vantablack);
        var second = dm.Enqueue(sessizKoy);
        // Right after Enqueue, the first job is expected to run and the second to wait.
        Assert.Equal(JobState.Running, first.State);
        Assert.Equal(JobState.Queued, second.State);
        Assert.Same(first, dm.Running);

        await both.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // Completion order is expected to follow enqueue order.
        Assert.Equal(["vantablack", "sessiz-koy"], done);
        Assert.All(new[] { first, second }, j => Assert.Equal(JobState.Done, j.State));
        Assert.True(Installer.IsInstalled("sessiz-koy"));
        Assert.Equal(0, dm.ActiveCount);
    }

    [Fact]
    public async Task PauseThenResumeFinishesTheJob()
    {
        Installer.Uninstall("demir-hat");
        var dm = new DownloadManager();
        var paused = Next(h => dm.Changed += h, j => j.State == JobState.Paused);
        var job = dm.Enqueue(await telrano.Detail("demir-hat"));

        // Pause comes right after Enqueue; the job is expected to report Paused through Changed
        // and to leave the running slot empty.
        dm.Pause(job);
        Assert.Same(job, await paused);
        Assert.Null(dm.Running);

        var completed = Next(h => dm.Completed += h);
        dm.Resume(job);
        Assert.Same(job, await completed);
        Assert.Equal(JobState.Done, job.State);
        Assert.True(Installer.IsInstalled("demir-hat"));
    }

    [Fact]
    public async Task CancelRemovesQueuedAndRunningJobs()
    {
        Installer.Uninstall("vantablack");
        Installer.Uninstall("demir-hat");
        var vantablack = await telrano.Detail("vantablack");
        var demirHat = await telrano.Detail("demir-hat");
        var dm = new DownloadManager();
        var running = dm.Enqueue(vantablack);
        var queued = dm.Enqueue(demirHat);
        // The filter waits for the running job's cancellation only, so the queued job's
        // cancellation cannot satisfy it.
        var gone = Next(h => dm.Changed += h, j => j == running && j.State == JobState.Canceled);

        dm.Cancel(queued);
        Assert.Equal(JobState.Canceled, queued.State);
        dm.Cancel(running);
        await gone;

        Assert.Empty(dm.Jobs);
        // demir-hat was only queued when it was cancelled, so nothing of it is expected to be
        // installed.
        Assert.False(Installer.IsInstalled("demir-hat"));
    }

    [Fact]
    public async Task AFailedJobCarriesItsErrorAndRaisesFailed()
    {
        var g = await telrano.Detail("vantablack");
        // The server has no files folder for "yok", so its manifest route answers 404, and that
        // code is expected to show up in the job's error text.
        g.Manifest = telrano.Url + "/files/yok/manifest.json";
        var dm = new DownloadManager();
        var failed = Next(h => dm.Failed += h);

        var job = dm.Enqueue(g);

        Assert.Same(job, await failed);
        Assert.Equal(JobState.Failed, job.State);
        Assert.Contains("404", job.Error);
        Assert.False(job.Active);
    }
}
