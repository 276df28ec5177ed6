/*
 * Builds the panel URL for a caller, chooses which Chrome profile directory to use, and assembles
 * the command-line arguments that ChromeBrowser.Open passes to Chrome.
 */
namespace NorbeVik;

using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

internal static class ChromeLinks
{
    internal const string Account = "profil@example.com";
    internal const string Panel = "https://panel.example/yonetim/";

    internal static string CustomerUrl(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone))
            return Panel + "#telefon";

        // All non-digits are removed, and two local forms then get a 90 prefix. For example, "0532
        // 123 45 67" becomes "05321234567" (11 digits with a leading 0), then "905321234567", and
        // is returned as "%2B905321234567".
        var normalized = Regex.Replace(phone, @"\D", "");
        if (normalized.Length == 11 && normalized[0] == '0')
            normalized = "90" + normalized[1..];
        else if (normalized.Length == 10)
            normalized = "90" + normalized;
        // After normalizing, the number must have 8 to 15 digits and must not start with 0,
        // otherwise it throws.
        if (!Regex.IsMatch(normalized, "^[1-9][0-9]{7,14}$"))
            throw new InvalidDataException("Arayan numara geçersiz.");
        return Panel + "#telefon?telefon=" + Uri.EscapeDataString("+" + normalized);
    }

    /// <summary>
    /// A profile whose user_name equals Account is returned at once. Failing that, the last profile
    /// with the fixed display name is used, then last_used, then "Default" only if it is the sole
    /// cache entry. Invalid JSON throws to the caller.
    /// </summary>
    internal static string? ChooseProfile(string localState)
    {
        var root = JsonNode.Parse(localState)?.AsObject();
        var infoCache = root?["profile"]?["info_cache"] as JsonObject;
        if (infoCache == null)
            return null;

        string? named = null;
        foreach (var profile in infoCache)
        {
            // Only keys shaped like "Default" or "Profile N" are considered, so other info_cache
            // entries are skipped.
            if (!Regex.IsMatch(profile.Key, "^(Default|Profile [0-9]+)$"))
                continue;

            // GetValue<string> throws if either field is present but is not a JSON string.
            var userName = profile.Value?["user_name"]?.GetValue<string>() ?? "";
            var name = profile.Value?["name"]?.GetValue<string>() ?? "";
            if (userName.Equals(Account, StringComparison.OrdinalIgnoreCase))
                return profile.Key;
            if (name.Equals("Deniz", StringComparison.OrdinalIgnoreCase))
                named = profile.Key;
        }

        if (named != null)
            return named;

        var lastUsed = root?["profile"]?["last_used"]?.GetValue<string>();
        if (lastUsed == null || !Regex.IsMatch(lastUsed, "^(Default|Profile [0-9]+)$"))
            return infoCache.Count == 1 && infoCache.ContainsKey("Default") ? "Default" : null;
        return lastUsed;
    }

    /// <summary>
    /// When a profile is known, the profile flag comes before "--new-tab".
    /// </summary>
    internal static string[] Arguments(string url, string? profile) =>
        profile == null ? new[] { "--new-tab", url } :
        new[] { "--profile-directory=" + profile, "--new-tab", url };
}
