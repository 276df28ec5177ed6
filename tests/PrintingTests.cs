/*
 * Drives printing end to end against the Stand panel and a real CUPS queue named Xprinter-XP-80,
 * and also tests PrintJobProcessor, PrintOutbox and ApiClient on their own. The end-to-end test
 * runs a WinForms message loop so the worker can run, while a timer polls the panel's job list
 * every half second for up to a minute. The outbox tests check that a claimed job is acknowledged
 * once and printed once, even when an acknowledgement fails.
 */
namespace NorbeVik.Tests;

using System.Diagnostics;
using System.Net;
using System.Net.Http;

[Collection(nameof(Stand))]
public sealed class PrintingTests(Stand stand)
{
    [Fact]
    public void PostedJobIsPrintedOnTheXprinterAndAcknowledged()
    {
        // Counting the queue's jobs first means the later check only needs one more job, so it
        // does not depend on jobs left by earlier runs.
        int queued = XprinterJobs();
        // Posting to jobs plays the panel's print button. The returned id is used to find this job
        // in the job list.
        long id = stand.Call("jobs", """{"document": {"lines": ["ELNOVIA", "Toplam   42,00 TL"]}}""")["id"]!.GetValue<long>();
        using ReceiptPrintWorker worker = new(new ApiClient(stand.Url), () => Stand.Token);
        worker.Start();
        JsonNode job = null!;
        DateTime end = DateTime.UtcNow.AddSeconds(60);
        using System.Windows.Forms.Timer watch = new() { Interval = 500 };
        watch.Tick += (_, _) =>
        {
            job = stand.Call("jobs").AsArray().Single(each => each!["id"]!.GetValue<long>() == id)!;
            // Stops on either final status or at the deadline, so a stuck job still ends the loop
            // and the asserts report the status it had.
            if (job["status"]!.GetValue<string>() is "printed" or "failed" || DateTime.UtcNow > end)
                System.Windows.Forms.Application.ExitThread();
        };
        watch.Start();
        // Run with no form keeps a message loop on this thread until the tick calls ExitThread.
        // The WinForms timer ticks only while this loop runs.
        System.Windows.Forms.Application.Run();

        Assert.Equal("printed", job["status"]!.GetValue<string>());
        Assert.Equal(queued + 1, XprinterJobs());
        Assert.Equal("Fiş yazıcısı: Xprinter-XP-80", worker.Status);
    }

    private static int XprinterJobs()
    {
        using Process lpstat = Process.Start(new ProcessStartInfo("lpstat", "-W all -o Xprinter-XP-80")
        {
            RedirectStandardOutput = true, UseShellExecute = false
        })!;
        // The -W all option lists completed jobs as well as pending ones, and -o limits the list
        // to this queue, whose job lines start with its name and a dash.
        return lpstat.StandardOutput.ReadToEnd().Split('\n').Count(line => line.StartsWith("Xprinter-XP-80-"));
    }

    private static readonly PendingPrint Claimed = new(7, "claim", "Xprinter-XP-80",
        new JsonObject { ["lines"] = new JsonArray("fiş") }, "claimed", "");

    private static PrintOutbox Outbox() =>
        new(Path.Combine(Stand.Home, Guid.NewGuid() + ".dat"), data => data.Reverse().ToArray(), data => data.Reverse().ToArray());

    [Fact]
    public async Task NotSubmittedIsAcknowledgedAsFailedWithItsMessage()
    {
        PrintOutbox outbox = Outbox();
        List<PendingPrint> acknowledged = new();
        // A PrintNotSubmittedException from the print step must become a failed acknowledgement
        // that carries its message, and it must leave the outbox empty.
        await new PrintJobProcessor(outbox).Process(Claimed, _ => throw new PrintNotSubmittedException("süresi doldu"),
            item => { acknowledged.Add(item); return Task.CompletedTask; });

        Assert.Equal(("failed", "süresi doldu"), (Assert.Single(acknowledged).State, acknowledged[0].Error));
        Assert.Null(outbox.Read());
    }

    [Fact]
    public async Task FailedAcknowledgeKeepsTheJobAndTheNextProcessOnlyAcknowledges()
    {
        PrintOutbox outbox = Outbox();
        int printed = 0;
        Func<PendingPrint, Task> print = _ => { printed++; return Task.CompletedTask; };
        // When acknowledging throws, the exception reaches the caller and the job stays in the
        // outbox with state printed.
        await Assert.ThrowsAsync<HttpRequestException>(() => new PrintJobProcessor(outbox).Process(Claimed, print,
            _ => throw new HttpRequestException("panel yok")));
        Assert.Equal("printed", outbox.Read()!.State);

        PendingPrint? acknowledged = null;
        // A second processor on the same file, given no new job, sends the saved acknowledgement
        // without printing again, so printed stays at 1.
        await new PrintJobProcessor(outbox).Process(null, print, item => { acknowledged = item; return Task.CompletedTask; });
        Assert.Equal(1, printed);
        Assert.Equal((7L, "printed"), (acknowledged!.JobId, acknowledged.State));
        Assert.Null(outbox.Read());
    }

    [Fact]
    public async Task ApiClientRefusesAWrongTokenAndKeepsTheStatusOfAFailure()
    {
        ApiClient api = new(stand.Url);
        // A token other than Stand.Token makes the panel answer 401, which must surface as
        // UnauthorizedAccessException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => api.PrintRequest("claim", "other", new JsonObject()));
        HttpRequestException missing = await Assert.ThrowsAsync<HttpRequestException>(() => api.PrintRequest("ack",
            Stand.Token, new JsonObject { ["job_id"] = 999, ["claim_token"] = "yok", ["status"] = "printed", ["error"] = "" }));
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }
}
