namespace NorbeVik;

using System.Drawing.Printing;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// A claimed job as the outbox keeps it. State is "claimed" until printing ends, then "printed"
/// or "failed" (Error holds why) until the panel takes the acknowledgement.
/// </summary>
internal sealed record PendingPrint(long JobId, string ClaimToken, string PrinterName, JsonObject Document,
    string State, string Error);

/// <summary>
/// Nothing reached the printer, so the job can be acknowledged as failed.
/// </summary>
internal sealed class PrintNotSubmittedException(string message) : Exception(message);

/// <summary>
/// One pending job in one file, passed through protect on writing and unprotect on reading.
/// </summary>
internal sealed class PrintOutbox(string path, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
{
    public PendingPrint? Read() =>
        File.Exists(path) ? JsonSerializer.Deserialize<PendingPrint>(unprotect(File.ReadAllBytes(path))) : null;

    public void Write(PendingPrint item)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, protect(JsonSerializer.SerializeToUtf8Bytes(item)));
    }

    public void Clear() => File.Delete(path);
}

internal sealed class PrintJobProcessor(PrintOutbox outbox)
{
    /// <summary>
    /// Takes the claimed job, or the stored one when claimed is null. A job is stored before it
    /// is printed and again with its outcome, so a job stored as printed or failed is only
    /// acknowledged again. The outbox is cleared once the acknowledgement succeeds; any other
    /// failure leaves the job stored for the next tick.
    /// </summary>
    public async Task Process(PendingPrint? claimed, Func<PendingPrint, Task> print,
        Func<PendingPrint, Task> acknowledge)
    {
        PendingPrint? item = claimed ?? outbox.Read();
        if (item == null)
            return;
        if (item.State == "claimed")
        {
            outbox.Write(item);
            try
            {
                await print(item);
                item = item with { State = "printed" };
            }
            catch (PrintNotSubmittedException ex)
            {
                item = item with { State = "failed", Error = ex.Message };
            }
            outbox.Write(item);
        }
        await acknowledge(item);
        outbox.Clear();
    }
}

internal static class ThermalReceiptPrinter
{
    /// <summary>
    /// Prints the document's lines top to bottom in a monospace font, with no print window.
    /// </summary>
    internal static void Print(PendingPrint item)
    {
        string[] lines = item.Document["lines"]!.AsArray().Select(line => line!.GetValue<string>()).ToArray();
        using Font font = new(FontFamily.GenericMonospace, 9);
        using PrintDocument document = new() { PrintController = new StandardPrintController() };
        document.PrinterSettings.PrinterName = item.PrinterName;
        int next = 0;
        document.PrintPage += (_, e) =>
        {
            float height = font.GetHeight(e.Graphics!), y = 0;
            for (; next < lines.Length && (y == 0 || y + height <= e.PageBounds.Height); next++, y += height)
                e.Graphics!.DrawString(lines[next], font, Brushes.Black, 0, y);
            e.HasMorePages = next < lines.Length;
        };
        document.Print();
    }
}
