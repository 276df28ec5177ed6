/*
 * Stores the chosen Xprinter-like receipt printer in a per-user JSON file and offers a dialog for
 * picking it. A one-second timer drives the worker while a device token is available. On each run
 * it sends a heartbeat at most every six seconds, then either hands whatever the per-token outbox
 * file holds to the job processor, or claims a new job when a printer is known. The processor
 * receives two callbacks: one validates the job with the server before printing it, the other
 * acknowledges it. Status records the outcome of the latest run for display.
 */
namespace NorbeVik;

using System.Drawing.Printing;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

internal static class ReceiptPrinterSettings
{
    internal static readonly string Folder = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "NorbeVik");
    private static readonly string FilePath = Path.Combine(Folder, "printer.json");
    /// <summary>
    /// The saved name is read from disk once per process; loaded records that this read has already
    /// happened.
    /// </summary>
    private static string? selected;
    private static bool loaded;

    /// <summary>
    /// This is a case-insensitive substring match, so any installed printer whose name contains one
    /// of these markers counts.
    /// </summary>
    internal static bool IsXprinter(string name) =>
        name.Contains("Xprinter", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("XP-80", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("XP-Q807", StringComparison.OrdinalIgnoreCase);

    internal static string[] Installed() =>
        PrinterSettings.InstalledPrinters.Cast<string>().Where(IsXprinter).ToArray();

    /// <summary>
    /// A saved name that is no longer installed is ignored but not deleted. With no valid saved
    /// name, a single installed match is saved and returned. Zero or several matches yield null.
    /// </summary>
    internal static string? Current()
    {
        string[] installed = Installed();
        if (!loaded)
        {
            loaded = true;
            // Read or JSON errors are swallowed, which leaves no saved selection.
            try { if (File.Exists(FilePath)) selected = JsonSerializer.Deserialize<string>(File.ReadAllText(FilePath)); }
            catch { }
        }
        if (selected != null && installed.Contains(selected, StringComparer.OrdinalIgnoreCase))
            return selected;
        if (installed.Length == 1)
        {
            Save(installed[0]);
            return installed[0];
        }
        return null;
    }

    internal static void Save(string name)
    {
        // Only currently installed matches can be saved. The cache is updated after the write, so
        // a failed write keeps the old selection.
        if (!Installed().Contains(name, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException("Kurulu bir Xprinter seç.");
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(name));
        selected = name;
        loaded = true;
    }

    internal static void Choose()
    {
        using Form form = new()
        {
            Text = "Elnovia · Fiş yazıcısı", ClientSize = new Size(460, 210),
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false,
            Font = new Font("Segoe UI", 11)
        };
        string[] printers = Installed();
        Label notice = new()
        {
            Text = "Fişler bu yazıcıya pencere açılmadan gönderilir.\n" +
                   "Xprinter USB sürücüsü Windows’ta kurulu olmalı.",
            Location = new Point(20, 20), Size = new Size(420, 55)
        };
        ComboBox choices = new()
        {
            Location = new Point(20, 85), Width = 420,
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        choices.Items.AddRange(printers);
        // Current() here may persist the printer when it is the only one. With no printers the
        // list stays empty and the save button is disabled, so the click cast never sees a null
        // item.
        if (printers.Length != 0)
            choices.SelectedItem = Current() ?? printers[0];
        Button save = new()
        {
            Text = "Yazıcıyı kaydet", Location = new Point(20, 140), Size = new Size(420, 40),
            Enabled = printers.Length != 0
        };
        save.Click += (_, _) => { Save((string)choices.SelectedItem!); form.Close(); };
        form.Controls.AddRange(new Control[] { notice, choices, save });
        form.ShowDialog();
    }
}

internal sealed class ReceiptPrintWorker : IDisposable
{
    private ApiClient api;
    private Func<string> deviceToken;
    /// <summary>
    /// The busy flag stops a tick from starting a second Poll while an awaited request from the
    /// previous run is still pending.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 1000 };
    private bool busy;
    /// <summary>
    /// MinValue makes the first run send a heartbeat immediately; Refresh resets it to this value.
    /// </summary>
    private DateTime nextHeartbeat = DateTime.MinValue;
    private string? printer;

    public ReceiptPrintWorker(ApiClient api, Func<string> deviceToken)
    {
        this.api = api;
        this.deviceToken = deviceToken;
        Status = "Yazıcı bağlantısı bekleniyor";
    }
    /// <summary>
    /// The file name uses the first 16 hex characters of the SHA-256 of the token, giving each
    /// token its own file without putting the token in the path. The contents are protected with
    /// DPAPI in current-user scope, using fixed entropy.
    /// </summary>
    private static PrintOutbox Outbox(string token) => new(Path.Combine(ReceiptPrinterSettings.Folder,
        "print-pending-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)))[..16] + ".dat"),
        data => ProtectedData.Protect(data, "ElnoviaPrint-v1"u8.ToArray(), DataProtectionScope.CurrentUser),
        data => ProtectedData.Unprotect(data, "ElnoviaPrint-v1"u8.ToArray(), DataProtectionScope.CurrentUser));

    public string Status { get; private set; }

    public void Start()
    {
        timer.Tick += async (_, _) => await Poll();
        timer.Start();
    }

    private async Task Poll()
    {
        if (busy)
            return;
        // A null token skips the run entirely, with no heartbeat and no Status change.
        string? token = deviceToken();
        if (token == null)
            return;

        busy = true;
        try
        {
            if (DateTime.UtcNow >= nextHeartbeat)
            {
                // The printer is re-read only at heartbeat time, so claims in between use this
                // cached value.
                printer = ReceiptPrinterSettings.Current();
                await api.PrintRequest("heartbeat", token, new JsonObject
                {
                    ["printer_name"] = printer ?? "", ["ready"] = printer != null, ["version"] = "0.3.0"
                });
                nextHeartbeat = DateTime.UtcNow.AddSeconds(6);
            }

            PrintOutbox outbox = Outbox(token);
            PrintJobProcessor processor = new(outbox);
            // Any outbox content takes priority and is processed with a null item. A new job is
            // claimed only when the outbox is empty and a printer is known.
            if (outbox.Read() != null)
                await processor.Process(null, PrintJob, Acknowledge);
            else if (printer != null)
            {
                // A response without a job object does nothing. A job missing any required field
                // throws, and the catch below sets the retry status.
                var job = (await api.PrintRequest("claim", token, new JsonObject()))["job"] as JsonObject;
                if (job != null)
                    await processor.Process(new PendingPrint(job["id"]!.GetValue<long>(),
                        job["claim_token"]!.GetValue<string>(), job["printer_name"]!.GetValue<string>(),
                        job["document"]!.AsObject(), "claimed", ""), PrintJob, Acknowledge);
            }
            Status = printer == null ? "Xprinter bulunamadı · Fiş yazıcısını seç"
                                     : "Fiş yazıcısı: " + printer;
        }
        catch (UnauthorizedAccessException)
        {
            Status = "Yazıcı için Windows eşleştirmesi gerekli";
        }
        catch
        {
            Status = "Yazıcı bağlantısı bekleniyor · tekrar denenecek";
        }
        finally
        {
            busy = false;
        }

        // PrintJob and Acknowledge capture this run's token. Any validation failure is rethrown as
        // PrintNotSubmittedException. Printing then runs on the thread pool so it stays off the
        // timer's thread.
        async Task PrintJob(PendingPrint item)
        {
            try
            {
                await api.PrintRequest("validate", token, new JsonObject
                {
                    ["job_id"] = item.JobId, ["claim_token"] = item.ClaimToken
                });
            }
            catch
            {
                throw new PrintNotSubmittedException(
                    "Baskı komutu doğrulanamadı veya süresi doldu. Panelden yeniden yazdırın.");
            }
            await Task.Run(() => ThermalReceiptPrinter.Print(item));
        }

        // A 404 on ack is treated as done. Any other failure propagates to the processor.
        async Task Acknowledge(PendingPrint item)
        {
            try
            {
                await api.PrintRequest("ack", token, new JsonObject
                {
                    ["job_id"] = item.JobId, ["claim_token"] = item.ClaimToken,
                    ["status"] = item.State, ["error"] = item.Error
                });
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
            }
        }
    }

    /// <summary>
    /// This forces a heartbeat and a printer re-read on the next tick.
    /// </summary>
    public void Refresh() => nextHeartbeat = DateTime.MinValue;
    public void Dispose()
    {
        timer.Stop();
        timer.Dispose();
    }
}
