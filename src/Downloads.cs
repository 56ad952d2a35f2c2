/*
 * Keeps an ordered list of download jobs and runs at most one at a time through the installer.
 * Pump starts the first Queued job whenever none is Running, and Run calls Pump again when its job
 * ends, so the queue drains by itself. Pause and Cancel on a running job both cancel its token;
 * only Cancel sets CancelRequested, which decides whether Run records the stop as Canceled,
 * removing the job, or as Paused. Progress reports copy into the job and raise Changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace PelreVio;

public enum JobState { Queued, Running, Paused, Done, Failed, Canceled }

public sealed class DownloadJob
{
    /// <summary>
    /// Created by Run and disposed and cleared when it ends, so it is null for any job that is not
    /// running.
    /// </summary>
    internal CancellationTokenSource? Cts;
    /// <summary>
    /// Set only by Cancel, and read by Run to tell a cancel from a pause.
    /// </summary>
    internal bool CancelRequested;

    public DownloadJob(Game game, bool verify) { Game = game; Verify = verify; File = ""; }

    public Game Game { get; }
    /// <summary>Re-verify every file instead of taking the manifest's notion of what changed.</summary>
    public bool Verify { get; set; }
    public JobState State { get; set; }
    public long Done { get; set; }
    public long Total { get; set; }
    public double Speed { get; set; }            // bytes/sec
    public string File { get; set; }
    public bool Verifying { get; set; }
    public string? Error { get; set; }
    public DateTime Finished { get; set; }
    public string? LaunchJoin { get; set; }
    /// <summary>
    /// For example, Done 250 of Total 1000 gives 0.25; an unknown Total of 0 gives 0.
    /// </summary>
    public double Fraction => Total > 0 ? Math.Clamp((double)Done / Total, 0, 1) : 0;
    public bool Active => State is JobState.Queued or JobState.Running or JobState.Paused;
    /// <summary>
    /// For example, 600 bytes left at 200 bytes/sec gives 3 seconds; a speed of 1 or less gives
    /// zero.
    /// </summary>
    public TimeSpan Eta => Speed > 1 && Total > Done ? TimeSpan.FromSeconds((Total - Done) / Speed) : TimeSpan.Zero;
}

/// <summary>Downloads are queued and run one at a time; pausing frees the slot for the next.</summary>
public sealed class DownloadManager
{
    private readonly Installer installer = new();
    public List<DownloadJob> Jobs { get; } = new();
    public event Action<DownloadJob>? Changed;
    public event Action<DownloadJob>? Completed;
    public event Action<DownloadJob>? Failed;

    public DownloadJob? Running => Jobs.FirstOrDefault(j => j.State == JobState.Running);
    public DownloadJob? Find(string slug) => Jobs.LastOrDefault(j => j.Game.Slug == slug && j.Active);
    public int ActiveCount => Jobs.Count(j => j.Active);

    public DownloadJob Enqueue(Game g, bool verify = false, string? launchJoin = null)
    {
        // An active job for the same game is reused rather than duplicated; the new verify flag is
        // not applied to it.
        var existing = Find(g.Slug);
        if (existing is not null)
        {
            if (launchJoin is not null) existing.LaunchJoin = launchJoin;
            if (existing.State == JobState.Paused) Resume(existing);
            return existing;
        }
        // Drops the game's finished, failed or canceled entries so the list holds one entry per
        // slug.
        Jobs.RemoveAll(x => x.Game.Slug == g.Slug && !x.Active);
        var job = new DownloadJob(g, verify) { LaunchJoin = launchJoin };
        Jobs.Add(job);
        Changed?.Invoke(job);
        Pump();
        return job;
    }

    public void Pause(DownloadJob j)
    {
        // Run's catch then marks it Paused, because CancelRequested is false, and pumps the next
        // job.
        if (j.State == JobState.Running) j.Cts?.Cancel();
        else if (j.State == JobState.Queued) { j.State = JobState.Paused; Changed?.Invoke(j); }
    }

    public void Resume(DownloadJob j)
    {
        // Failed jobs can be resumed too, which acts as a retry.
        if (j.State is not (JobState.Paused or JobState.Failed)) return;
        j.State = JobState.Queued;
        j.Error = null;
        Changed?.Invoke(j);
        Pump();
    }

    public void Cancel(DownloadJob j)
    {
        if (j.State == JobState.Running)
        {
            // Run removes the job and raises Changed once the installer stops.
            j.CancelRequested = true;
            j.Cts?.Cancel();
            return;
        }
        j.State = JobState.Canceled;
        Jobs.Remove(j);
        Changed?.Invoke(j);
    }

    /// <summary>Start this download now, ahead of the queue, pausing whatever runs.</summary>
    public void StartNow(DownloadJob j)
    {
        // Moving it to the front makes Pump, which takes the first Queued job, pick it.
        Jobs.Remove(j);
        Jobs.Insert(0, j);
        if (j.State == JobState.Paused) j.State = JobState.Queued;
        var running = Running;
        // The Pump below returns while the old job is still Running; Run's later Pump starts this
        // job.
        if (running is not null && !ReferenceEquals(running, j)) Pause(running);
        Changed?.Invoke(j);
        Pump();
    }

    public void ClearFinished()
    {
        Jobs.RemoveAll(j => !j.Active);
        var first = Jobs.FirstOrDefault();
        if (first is not null) Changed?.Invoke(first);
    }

    private void Pump()
    {
        // Keeps the one-download-at-a-time rule.
        if (Running is not null) return;
        var next = Jobs.FirstOrDefault(j => j.State == JobState.Queued);
        if (next is not null) _ = Run(next);
    }

    private async Task Run(DownloadJob j)
    {
        var g = j.Game;
        j.State = JobState.Running;
        j.CancelRequested = false;
        j.Cts = new CancellationTokenSource();
        j.Speed = 0;
        Changed?.Invoke(j);
        var ct = j.Cts.Token;
        var prog = new Progress<Installer.Progress>(p =>
        {
            // Ignores late reports once the job is paused, canceled or finished.
            if (j.State != JobState.Running) return;
            j.Done = p.Done;
            j.Total = p.Total;
            j.Speed = p.BytesPerSec;
            j.File = p.File;
            j.Verifying = p.Verifying;
            Changed?.Invoke(j);
        });
        try
        {
            await Task.Run(() => installer.InstallOrUpdate(g.Slug, g.Manifest, g.FilesBase, prog, ct, j.Verify), ct);
            j.State = JobState.Done;
            // Shows full progress even if the last report fell short.
            j.Done = j.Total;
            j.Finished = DateTime.Now;
        }
        catch (OperationCanceledException)
        {
            j.State = j.CancelRequested ? JobState.Canceled : JobState.Paused;
            if (j.CancelRequested) Jobs.Remove(j);
        }
        catch (Exception ex)
        {
            j.State = JobState.Failed;
            j.Error = ex.Message;
            j.Finished = DateTime.Now;
        }
        finally { j.Cts?.Dispose(); j.Cts = null; }
        j.Speed = 0;
        Changed?.Invoke(j);
        if (j.State == JobState.Done) Completed?.Invoke(j);
        if (j.State == JobState.Failed) Failed?.Invoke(j);
        // Starts the next queued job, if any.
        Pump();
    }
}
