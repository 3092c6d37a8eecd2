/*
 * Configures a Windows machine for the setup tool by calling system tools (powercfg and secedit),
 * writing and deleting registry values, and copying embedded resources to disk. Each step is a
 * separate static method, and the caller decides which steps run and in what order.
 * AllowInteractiveLogon is the most involved: it round-trips the machine's security policy through
 * two temporary files. ApplyGlobalRegistrySettings writes out every entry of a fixed table of
 * local-machine values.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace LimitedUserSetup
{
    class WindowsUtils
    {
        /// <summary>
        /// Sets the active power plan's display timeout on AC power to 0, which powercfg treats as
        /// never turning the monitor off.
        /// </summary>
        public static void ChangePowerPlanSettings()
        {
            Logger.TheLogger.WriteLog("Start ChangePowerPlanSettings");
            // Process.Start returns null when no new process was started, so the else branch logs
            // the failure instead of throwing.
            Process proc = Process.Start("powercfg", "-CHANGE -monitor-timeout-ac 0");
            if (proc != null)
            {
                // Waiting means the next setup step runs only after powercfg has finished; its
                // exit code is not checked.
                proc.WaitForExit();
                Logger.TheLogger.WriteLog("Display sleep mode disabled.");
            }
            else
            {
                Logger.TheLogger.WriteLog("Failed to disable display sleep mode.");
            }
        }

        /// <summary>
        /// Opens the hive in the requested view (64-bit by default) and creates the subkey if it is
        /// missing, so the value can be written to a key that does not exist yet. The value name
        /// and data are also written to the log.
        /// </summary>
        public static void SetRegistryValue(object data, string value, string subKeyString, RegistryValueKind valueKind = RegistryValueKind.String, RegistryHive hive = RegistryHive.LocalMachine, RegistryView view = RegistryView.Registry64)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
            using (RegistryKey subKey = baseKey.CreateSubKey(subKeyString))
            {
                if (baseKey != null)
                {
                    subKey.SetValue(value, data, valueKind);

                    Logger.TheLogger.WriteLog(string.Format("Set data {0} to value {1} in {2}", data, value, subKeyString));
                }
                else
                {
                    throw new Exception("Failed " + string.Format("Set data {0} to value {1} in {2}", data, value, subKeyString));
                }
            }
        }

        /// <summary>
        /// Opens the subkey writable and removes one named value; an absent key yields null from
        /// OpenSubKey.
        /// </summary>
        public static void DeleteRegistryValue(string value, string subKeyString, RegistryHive hive = RegistryHive.LocalMachine, RegistryView view = RegistryView.Registry64)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
            using (RegistryKey subKey = baseKey.OpenSubKey(subKeyString, true))
            {
                if (baseKey != null)
                {
                    // A missing value or key is ignored, so running the setup again does not throw.
                    subKey?.DeleteValue(value, throwOnMissingValue: false);
                    // This is logged whether or not the value existed.
                    Logger.TheLogger.WriteLog(string.Format("Delete value {0} in {1}", value, subKeyString));
                }
                else
                {
                    throw new Exception("Failed " + string.Format("Delete value {0} in {1}", value, subKeyString));
                }
            }
        }

        /// <summary>
        /// Copies the embedded resource named "content." plus the file name to the given path,
        /// creating the target directory first. For example, C:\App\tool.exe is split into C:\App
        /// and tool.exe, and resource content.tool.exe is read. A path with no backslash makes
        /// LastIndexOf return -1, and Substring then throws.
        /// </summary>
        public static void ExtractContent(string appPath)
        {
            int pos = appPath.LastIndexOf('\\');
            string fileDir = appPath.Substring(0, pos);
            string fileName = appPath.Substring(pos + 1);

            // Copy the embedded resource to the target file.
            Assembly this_assembly = Assembly.GetExecutingAssembly();
            Directory.CreateDirectory(fileDir);
            using (FileStream fs = File.Create(fileDir + "\\" + fileName))
            {
                // File.Create overwrites any existing file at the target path.
                this_assembly.GetManifestResourceStream("content." + fileName).CopyTo(fs);
                Logger.TheLogger.WriteLog("Write of " + fileName + " successful");
            }
        }

        /// <summary>
        /// Adds the given account to the SeInteractiveLogonRight privilege. It exports the current
        /// policy, reads the accounts that already hold the right, appends the new one, and imports
        /// a minimal template that sets only that privilege.
        /// </summary>
        public static void AllowInteractiveLogon(string userId)
        {
            // GetTempFileName creates an empty file and returns its path, which secedit then fills
            // with the exported policy.
            string temp = Path.GetTempFileName();
            Program.ExcecuteCommand(new ProcessStartInfo
            {
                FileName = "secedit.exe",
                Arguments = string.Format("/export /cfg \"{0}\"", temp),
            }, new List<int> { 0 }, true, true);

            // Read the machine's security policy.
            StringBuilder sb = new StringBuilder();
            using (StreamReader reader = new StreamReader(temp))
            {
                string line = null;
                while (reader.Peek() >= 0)
                {
                    line = reader.ReadLine();
                    // Only the first matching line is used, and the loop stops there.
                    if (line.StartsWith(@"SeInteractiveLogonRight"))
                    {
                        // Keeps only the text after '=', trimmed. For example,
                        // "SeInteractiveLogonRight = *S-1-5-32-544,*S-1-5-32-545" gives
                        // "*S-1-5-32-544,*S-1-5-32-545".
                        sb.Append(line.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries)[1].Trim());
                        break;
                    }
                }
            }

            // secedit lists the accounts holding a privilege as a comma-separated list, so the new
            // account is added with a comma separator.
            sb.Append("," + userId);

            // Write the security policy to the seceditcfg file.
            string configFile = Path.GetTempFileName();
            // This template has only the Unicode, Version and Privilege Rights sections, so the
            // import changes only the one privilege written below.
            using (var writer = new StreamWriter(configFile))
            {
                writer.WriteLine("[Unicode]");
                writer.WriteLine("Unicode=yes");
                writer.WriteLine("[Version]");
                writer.WriteLine("signature=\"$CHICAGO$\"");
                writer.WriteLine("Revision=1");
                writer.WriteLine("[Privilege Rights]");
                writer.WriteLine("SeInteractiveLogonRight={0}", sb.ToString());
            }

            // Import the security policy from the configuration file.
            Program.ExcecuteCommand(new ProcessStartInfo
            {
                FileName = "secedit.exe",
                Arguments = string.Format("/configure /db \"secedit.sdb\" /cfg \"{0}\"", configFile),
            }, new List<int> { 0 }, true, true);
        }

        /// <summary>
        /// Registers an entry named "Limited User Setup" under the 64-bit Uninstall key, where
        /// Windows lists installed programs, and creates the entry if it is missing.
        /// </summary>
        public static void UpdateRegistryKeysToInstalledVersion()
        {
            // Open the current key
            using (RegistryKey localMachineView =
                        RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey uninstallKey = localMachineView.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", true))
            using (RegistryKey insertKey = uninstallKey.CreateSubKey("Limited User Setup"))
            {
                insertKey.SetValue("DisplayName", "Limited User Setup");
                insertKey.SetValue("DisplayVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString(3));
            }
        }

        /// <summary>
        /// Maps a local-machine subkey path to the values written under it, each given as a (name,
        /// kind, data) tuple. The data is held as a string, and SetValue converts it when the kind
        /// is DWord.
        /// </summary>
        private static Dictionary<string, List<Tuple<string, RegistryValueKind, string>>> m_localMachineRegistrySettings = new Dictionary<string, List<Tuple<string, RegistryValueKind, string>>>()
        {
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer",
                new List<Tuple<string, RegistryValueKind, string>>()
                {
                    // Disable AutoRun on all drive types.
                    new Tuple<string, RegistryValueKind, string>("NoDriveTypeAutoRun", RegistryValueKind.DWord, "255"),
                    // Disable low disk space checks.
                    new Tuple<string, RegistryValueKind, string>("NoLowDiskSpaceChecks", RegistryValueKind.DWord, "00000001")
                }
            },
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System",
                new List<Tuple<string, RegistryValueKind, string>>()
                {
                    // Allow remote administration of the system.
                    new Tuple<string, RegistryValueKind, string>("LocalAccountTokenFilterPolicy", RegistryValueKind.DWord, "00000001"),
                    // Lock screen – display the user's display name only.
                    new Tuple<string, RegistryValueKind, string>("DontDisplayLockedUserId", RegistryValueKind.DWord, "00000002")
                }
            },
            {
                @"SYSTEM\CurrentControlSet\services\W32Time\TimeProviders\NtpServer",
                new List<Tuple<string, RegistryValueKind, string>>()
                {
                    // Enable the NTP server time provider.
                    new Tuple<string, RegistryValueKind, string>("Enabled", RegistryValueKind.DWord, "00000001")
                }
            },
            {
                @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters",
                new List<Tuple<string, RegistryValueKind, string>>()
                {
                    // Disable automatic private IP addressing.
                    new Tuple<string, RegistryValueKind, string>("IPAutoconfigurationEnabled", RegistryValueKind.DWord, "00000000")
                }
            },
            {
                @"System\CurrentControlSet\Services\LanManServer\Parameters",
                new List<Tuple<string, RegistryValueKind, string>>()
                {
                    // SMB – Require security signature
                    new Tuple<string, RegistryValueKind, string>("RequireSecuritySignature", RegistryValueKind.DWord, "00000001")
                }
            }
        };

        /// <summary>
        /// Walks the table in dictionary order. For each subkey path it opens the key, or creates
        /// it if missing, and writes that key's values.
        /// </summary>
        public static void ApplyGlobalRegistrySettings()
        {
            Logger.TheLogger.WriteLog("Start ApplyGlobalRegistrySettings");
            RegistryKey localMachine = Registry.LocalMachine;
            foreach (var pair in m_localMachineRegistrySettings)
            {
                using (RegistryKey key = localMachine.CreateSubKey(pair.Key))
                {
                    foreach (var setting in pair.Value)
                    {
                        // Because the kind is DWord, the string data is converted to an integer:
                        // "255" is stored as 255, and "00000002" as 2.
                        key.SetValue(setting.Item1, setting.Item3, setting.Item2);
                    }
                }
            }
        }
    }
}
