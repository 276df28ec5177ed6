/*
 * Finds a Chrome executable, picks a Chrome profile from Chrome's Local State file, and starts
 * Chrome with a new tab on the customer URL built for an optional caller phone. The executable
 * search tries the App Paths registry key first, then three standard install folders. A failure
 * while choosing the profile is swallowed, so Chrome still starts without a profile argument. Any
 * other failure ends in one informational message box, including a missing executable or an
 * invalid phone number.
 */
namespace NorbeVik;

using System.Diagnostics;
using Microsoft.Win32;

internal static class ChromeBrowser
{
    internal static void Open(string? callerPhone = null)
    {
        try
        {
            string? fromRegistry = null;
            // The current-user hive is checked before local machine. A registry entry counts only
            // if the file it points to exists, and the first such entry wins.
            foreach (RegistryKey? root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                using RegistryKey? key = root.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe");
                if (key?.GetValue(null) is string path && File.Exists(path))
                {
                    fromRegistry = path;
                    break;
                }
            }
            // The fallback folders are tried in this order. If none holds chrome.exe, the
            // FileNotFoundException is caught below and turned into the message box.
            string chrome = fromRegistry ?? new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Google", "Chrome", "Application", "chrome.exe")
            }.FirstOrDefault(File.Exists) ?? throw new FileNotFoundException();

            string? profile = null;
            string localState = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Google", "Chrome", "User Data", "Local State");
            // An unreadable or malformed Local State file only leaves the profile null, so the
            // launch still goes ahead.
            try
            {
                if (File.Exists(localState))
                    profile = ChromeLinks.ChooseProfile(File.ReadAllText(localState));
            }
            catch { }

            // With shell execute off, each ArgumentList entry reaches Chrome as a single argument.
            // This keeps the URL's '#' and '?' intact.
            ProcessStartInfo start = new(chrome) { UseShellExecute = false };
            foreach (string argument in ChromeLinks.Arguments(ChromeLinks.CustomerUrl(callerPhone), profile))
                start.ArgumentList.Add(argument);
            Process.Start(start);
        }
        catch
        {
            // An InvalidDataException thrown by CustomerUrl for a bad caller number also ends up
            // here.
            MessageBox.Show(
                "Chrome açılamadı. Google Chrome’un kurulu olduğunu ve Elnovia hesabıyla açık olduğunu kontrol et.",
                "Elnovia", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
