/*
 * Builds one receipt print worker from an ApiClient whose base address comes from NORBEVIK_API
 * when that variable is set, and from a token function that returns null when the token file is
 * missing. It starts the worker before any window exists. The window never prints anything itself:
 * it re-reads worker.Status every second and asks the worker to refresh after a printer choice.
 */
namespace NorbeVik;

internal static class Program
{
    /// <summary>
    /// One small window: the print worker's status, a caller's number to open in Chrome, and the
    /// receipt printer choice. The device token is read from its file each time the worker asks.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        // The token file sits in the same folder as the printer settings.
        string tokenFile = Path.Combine(ReceiptPrinterSettings.Folder, "device-token");
        using ReceiptPrintWorker worker = new(
            new ApiClient(Environment.GetEnvironmentVariable("NORBEVIK_API") ?? "https://panel.example/api/"),
            () => File.Exists(tokenFile) ? File.ReadAllText(tokenFile).Trim() : null!);
        // Started before the form is built, so printing can already run. The using declarations
        // dispose the timer, then the form, then the worker, once Run returns after the window
        // closes.
        worker.Start();

        using Form form = new()
        {
            Text = "Elnovia", ClientSize = new Size(460, 190),
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false,
            Font = new Font("Segoe UI", 11)
        };
        Label status = new() { Text = worker.Status, Location = new Point(20, 20), Size = new Size(420, 30) };
        TextBox phone = new() { Location = new Point(20, 72), Width = 250 };
        Button open = new() { Text = "Chrome’da aç", Location = new Point(280, 65), Size = new Size(160, 40) };
        open.Click += (_, _) => ChromeBrowser.Open(phone.Text);
        Button choose = new() { Text = "Fiş yazıcısını seç", Location = new Point(20, 125), Size = new Size(420, 40) };
        choose.Click += (_, _) =>
        {
            ReceiptPrinterSettings.Choose();
            // Called only after Choose returns, so the refresh comes once the choice is finished.
            worker.Refresh();
        };
        using System.Windows.Forms.Timer refresh = new() { Interval = 1000 };
        // A WinForms timer ticks on the UI thread, so the label can be set directly. Because the
        // status is polled, it can lag by up to a second.
        refresh.Tick += (_, _) => status.Text = worker.Status;
        refresh.Start();
        form.Controls.AddRange(new Control[] { status, phone, open, choose });
        Application.Run(form);
    }
}
