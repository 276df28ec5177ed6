/*
 * Checks that the machine's single Xprinter is taken as the current printer and saved as a JSON
 * string, and that saving another name throws.
 */
namespace NorbeVik.Tests;

[Collection(nameof(Stand))]
public sealed class SettingsTests
{
    [Fact]
    public void TheSingleXprinterIsTakenAndSavedAndNoOtherPrinterIsSaved()
    {
        Assert.Equal("Xprinter-XP-80", ReceiptPrinterSettings.Current());
        Assert.Equal("\"Xprinter-XP-80\"", File.ReadAllText(Path.Combine(ReceiptPrinterSettings.Folder, "printer.json")));
        Assert.Throws<InvalidOperationException>(() => ReceiptPrinterSettings.Save("Office"));
    }
}
