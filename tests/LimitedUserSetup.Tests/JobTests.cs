using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// The tests change the working directory and the environment of the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LimitedUserSetup.Tests
{
    /// <summary>
    /// Each test runs in a working directory of its own with an account store of its own, on the
    /// stand-ins of stubs/ (the README's test command sources stubs/env.sh).
    /// </summary>
    public class JobTests
    {
        private readonly string m_store;

        public JobTests()
        {
            string folder = Path.Combine(Path.GetTempPath(), "LimitedUserSetup.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.CurrentDirectory = folder;
            m_store = Path.Combine(folder, "store");
            Environment.SetEnvironmentVariable("WINDOWS_STANDIN_DIR", m_store);
        }

        private static UserAccountInformation Account(string userName)
        {
            return WindowsAccountUtils.CheckLocalWindowsAccounts().Single(account => account.UserName == userName);
        }

        [Fact]
        public void SetupPreparesTheLimitedUser()
        {
            Directory.CreateDirectory(@"C:\Users\kiosk");
            // A process of its own, since WindowsAccountUtils reads the desktop path once.
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LimitedUserSetup.exe"), @"setup kiosk Secret1 'C:\Kiosk\desktop.exe'")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, output);
            }

            UserAccountInformation kiosk = Account("kiosk");
            Assert.True(kiosk.Active);
            Assert.Equal(new[] { "S-1-5-32-545" }, kiosk.UserGroups.Select(sid => sid.Value));
            Assert.Contains("SeInteractiveLogonRight = *S-1-5-32-544,*S-1-5-32-545,kiosk", File.ReadAllLines(Path.Combine(m_store, "secedit.inf")));
            Assert.Contains("monitor-timeout-ac=0", File.ReadAllLines(Path.Combine(m_store, "powercfg.txt")));
            Assert.Equal(@"C:\Kiosk\desktop.exe", Registry.Users.OpenSubKey(kiosk.SId + @"\Software\Microsoft\Windows\CurrentVersion\Policies\System").GetValue("Shell"));
            Assert.Equal(1, Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Services\LanManServer\Parameters").GetValue("RequireSecuritySignature"));
            Assert.Equal("Limited User Setup", Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Limited User Setup").GetValue("DisplayName"));
        }
    }
}
