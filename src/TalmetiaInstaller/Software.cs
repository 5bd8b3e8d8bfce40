/*
 * Checks whether prerequisite programs are installed by scanning Windows' uninstall registry. Each
 * concrete class supplies only the name it reports and, where it differs, the shorter prefix
 * matched against DisplayName.
 */
using Microsoft.Win32;
using TalmetiaInstaller.Interfaces;

namespace TalmetiaInstaller.Interfaces
{
    public interface ISoftware
    {
        string Name { get; }

        bool IsInstalled();
    }
}

namespace TalmetiaInstaller
{
    /// <summary>
    /// Software that counts as installed when Windows' uninstall registry lists a program whose display
    /// name starts with the given one.
    /// </summary>
    public abstract class RegisteredSoftware(string name, string displayName = null) : ISoftware
    {
        /// <summary>
        /// These are the native uninstall key and its WOW6432Node mirror, where 32-bit programs
        /// register on 64-bit Windows.
        /// </summary>
        private static readonly string[] UninstallKeys =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        public string Name => name;

        /// <summary>
        /// The match is a case-insensitive prefix, so "Microsoft Visual C++ 2015" matches any
        /// DisplayName beginning with it, whatever follows. Any stops the lazy scan at the first
        /// hit.
        /// </summary>
        public bool IsInstalled() => InstalledNames().Any(n => n.StartsWith(displayName ?? name, StringComparison.OrdinalIgnoreCase));

        private static IEnumerable<string> InstalledNames()
        {
            // Both hives are read through the 64-bit view, with both keys in each, so four places
            // in all. A program listed twice is yielded twice.
            foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (string keyName in UninstallKeys)
            {
                using RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                using RegistryKey uninstall = root.OpenSubKey(keyName);
                // When a key is missing from a hive, OpenSubKey gives null and the empty array
                // skips that key.
                foreach (string subKey in uninstall?.GetSubKeyNames() ?? [])
                {
                    using RegistryKey program = uninstall.OpenSubKey(subKey);
                    // Subkeys with no DisplayName, or a non-string one, are skipped.
                    if (program?.GetValue("DisplayName") is string programName)
                        yield return programName;
                }
            }
        }
    }

    public class Chrome() : RegisteredSoftware("Google Chrome");
    public class Directx() : RegisteredSoftware("DirectX");
    public class Discord() : RegisteredSoftware("Discord");
    public class MVC() : RegisteredSoftware("Microsoft Visual C++ 2015-2022 Redistributable", "Microsoft Visual C++ 2015");
    public class MVC13() : RegisteredSoftware("Microsoft Visual C++ 2013 Redistributable", "Microsoft Visual C++ 2013");
    public class OBS() : RegisteredSoftware("OBS Studio");
    public class Sevenzip() : RegisteredSoftware("7-Zip");
    public class SublimeText() : RegisteredSoftware("Sublime Text");
    public class TightVnc() : RegisteredSoftware("TightVNC");
    public class VncViewer() : RegisteredSoftware("VNC Viewer");
    public class Sidequest() : RegisteredSoftware("SideQuest");
    public class Steam() : RegisteredSoftware("Steam");
    public class SteamVR() : RegisteredSoftware("SteamVR");
}

namespace TalmetiaInstaller.Software
{
    public class GameReadyDriver() : RegisteredSoftware("NVIDIA Graphics Driver");
    public class Rust() : RegisteredSoftware("Rust");
}
