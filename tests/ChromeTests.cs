/*
 * Tests opening Chrome and the helpers that build the customer URL and choose a profile. The
 * launch test lays out a Chrome install and its Local State file under Stand.Home, copies in
 * chrome.exe from the stubs folder, and reads back the arguments that program writes to
 * chrome-args.txt. The theories fix how phone numbers are normalized or refused, and in what order
 * a profile is chosen.
 */
namespace NorbeVik.Tests;

/// <summary>
/// Sharing the Stand collection keeps xUnit from running these tests in parallel with the printing
/// and settings tests, which use the same Home folder.
/// </summary>
[Collection(nameof(Stand))]
public sealed class ChromeTests
{
    [Fact]
    public async Task OpenStartsChromeWithTheProfileAndTheCustomerUrl()
    {
        string chrome = Path.Combine(Stand.Home, "Google", "Chrome", "Application");
        Directory.CreateDirectory(Path.Combine(Stand.Home, "Google", "Chrome", "User Data"));
        Directory.CreateDirectory(chrome);
        // File.Copy without overwrite throws if chrome.exe is already there, so the test needs a
        // Home that does not yet hold it. The relative path climbs four folders from the build
        // output.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/chrome.exe"), Path.Combine(chrome, "chrome.exe"));
        File.WriteAllText(Path.Combine(Stand.Home, "Google", "Chrome", "User Data", "Local State"),
            """{"profile": {"info_cache": {"Profile 2": {"user_name": "profil@example.com"}}}}""");
        string arguments = Path.Combine(chrome, "chrome-args.txt");

        // A failure would bring the message box, so Open runs on a thread of its own.
        Task open = Task.Run(() => ChromeBrowser.Open("0212 555 00 00"));
        // WhenAny returns whichever task finishes first, so an Open that hangs fails here after
        // ten seconds instead of blocking the run.
        Assert.Same(open, await Task.WhenAny(open, Task.Delay(10000)));
        // The arguments file may appear after Open returns, so the test polls up to 100 times at
        // 100 ms each.
        for (int i = 0; i < 100 && !File.Exists(arguments); i++)
            await Task.Delay(100);
        // Profile 2 is chosen through its user_name. In the number 0212 555 00 00, the spaces and
        // the leading 0 are dropped and +90 is added, which is escaped as %2B.
        Assert.Equal(new[] { "--profile-directory=Profile 2", "--new-tab",
            "https://panel.example/yonetim/#telefon?telefon=%2B902125550000" }, File.ReadAllLines(arguments));
    }

    [Theory]
    [InlineData("0212 555 00 00", "#telefon?telefon=%2B902125550000")]
    [InlineData("(212) 555-0000", "#telefon?telefon=%2B902125550000")]
    [InlineData("+44 20 7946 0000", "#telefon?telefon=%2B442079460000")]
    [InlineData("  ", "#telefon")]
    public void CustomerUrlNormalizesTheNumber(string phone, string page) =>
        Assert.Equal(ChromeLinks.Panel + page, ChromeLinks.CustomerUrl(phone));

    [Theory]
    [InlineData("1234567")]
    [InlineData("0090 212 555 00 00")]
    public void CustomerUrlRefusesOtherNumbers(string phone) =>
        Assert.Throws<InvalidDataException>(() => ChromeLinks.CustomerUrl(phone));

    /// <summary>
    /// In the first row an account match beats last_used. The last two rows give null when Default
    /// is not the only profile, and when the only account match is System Profile.
    /// </summary>
    [Theory]
    [InlineData("""{"Profile 1": {"name": "Deniz"}, "Profile 2": {"user_name": "PROFIL@example.com"}}""", "Profile 1", "Profile 2")]
    [InlineData("""{"Profile 1": {"name": "Deniz"}, "Profile 3": {"name": "deniz"}, "Profile 4": {}}""", "Profile 4", "Profile 3")]
    [InlineData("""{"Profile 1": {}, "Default": {}}""", "Profile 1", "Profile 1")]
    [InlineData("""{"Default": {}}""", "Guest", "Default")]
    [InlineData("""{"Default": {}, "Profile 1": {}}""", "Guest", null)]
    [InlineData("""{"System Profile": {"user_name": "profil@example.com"}}""", null, null)]
    public void ChooseProfileTakesAccountThenNameThenLastUsedThenSoleDefault(string infoCache, string? lastUsed,
        string? chosen) =>
        Assert.Equal(chosen, ChromeLinks.ChooseProfile(new JsonObject
        {
            ["profile"] = new JsonObject { ["info_cache"] = JsonNode.Parse(infoCache), ["last_used"] = lastUsed }
        }.ToJsonString()));
}
