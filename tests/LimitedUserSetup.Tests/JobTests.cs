using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Security.Principal;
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
        private static readonly SecurityIdentifier s_users = new SecurityIdentifier("S-1-5-32-545");
        private static readonly SecurityIdentifier s_administrators = new SecurityIdentifier("S-1-5-32-544");

        private readonly string m_store;

        public JobTests()
        {
            // xUnit creates a new instance for every test, so the Guid gives each test its own
            // folder.
            string folder = Path.Combine(Path.GetTempPath(), "LimitedUserSetup.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.CurrentDirectory = folder;
            m_store = Path.Combine(folder, "store");
            // PrincipalContext.Folder reads this variable each time it resolves the store, so
            // setting it here redirects every later account call.
            Environment.SetEnvironmentVariable("WINDOWS_STANDIN_DIR", m_store);
        }

        private static UserAccountInformation Account(string userName)
        {
            // Single throws unless exactly one account has this name, so a missing or duplicated
            // account fails the test.
            return WindowsAccountUtils.CheckLocalWindowsAccounts().Single(account => account.UserName == userName);
        }

        private static void AddUser(string userName, bool active, params SecurityIdentifier[] groups)
        {
            // Goes through the same create-or-configure call that setup uses, with no password and
            // exactly the given groups.
            WindowsAccountUtils.AddUserOrConfigUser(new UserAccountInformation { UserName = userName, Active = active, UserGroups = groups.ToList() });
        }

        private static string Printed(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                // Console.Out is restored even when the action throws, so later tests do not keep
                // writing into this StringWriter.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private static string Run(int expectedExitCode, params string[] args)
        {
            // The exit code is asserted inside the capture, before the printed text is returned.
            return Printed(() => Assert.Equal(expectedExitCode, Program.Main(args)));
        }

        [Fact]
        public void SetupPreparesTheLimitedUser()
        {
            // With a profile folder present, the first login in setup passes;
            // FirstLoginFailsWithoutAProfileAndIsSkippedWithOne shows a missing folder makes it
            // throw.
            Directory.CreateDirectory(@"C:\Users\kiosk");
            // What an earlier run left in the registry must not count.
            Registry.LocalMachine.DeleteSubKeyTree(@"System\CurrentControlSet\Services\LanManServer", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Limited User Setup", false);
            // A process of its own, since WindowsAccountUtils reads the desktop path once.
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LimitedUserSetup.exe"), @"setup kiosk Secret1 'C:\Kiosk\desktop.exe'")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(start))
            {
                // The output is read to the end before WaitForExit so a full redirected pipe
                // cannot stall the child process.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // The captured output becomes the failure message, so a failed setup shows its own
                // log.
                Assert.True(process.ExitCode == 0, output);
            }

            UserAccountInformation kiosk = Account("kiosk");
            Assert.True(kiosk.Active);
            Assert.Equal(new[] { "S-1-5-32-545" }, kiosk.UserGroups.Select(sid => sid.Value));
            // The earlier holders of the right must stay in front, with the new account added at
            // the end.
            Assert.Contains("SeInteractiveLogonRight = *S-1-5-32-544,*S-1-5-32-545,kiosk", File.ReadAllLines(Path.Combine(m_store, "secedit.inf")));
            Assert.Contains("monitor-timeout-ac=0", File.ReadAllLines(Path.Combine(m_store, "powercfg.txt")));
            // The shell value sits in the user's own hive under its SID and must equal the desktop
            // path given to setup.
            Assert.Equal(@"C:\Kiosk\desktop.exe", Registry.Users.OpenSubKey(kiosk.SId + @"\Software\Microsoft\Windows\CurrentVersion\Policies\System").GetValue("Shell"));
            Assert.Equal(1, Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Services\LanManServer\Parameters").GetValue("RequireSecuritySignature"));
            Assert.Equal("Limited User Setup", Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Limited User Setup").GetValue("DisplayName"));
        }

        [Fact]
        public void ListPrintsEachAccountWithItsGroupsAndState()
        {
            AddUser("lister", true, s_users);
            AddUser("sleeper", false, s_administrators);
            string output = Run(0, "list");
            // There are two tabs because the full name column is empty for accounts added without
            // one.
            Assert.Contains("lister\t\tactive\tS-1-5-32-545", output);
            Assert.Contains("sleeper\t\tinactive\tS-1-5-32-544", output);
        }

        [Fact]
        public void RenameKeepsTheGroups()
        {
            AddUser("before", true, s_users);
            Run(0, "rename", "before", "after");
            // The old name must be gone, not only the new one present.
            Assert.Null(UserPrincipal.FindByIdentity(new PrincipalContext(ContextType.Machine), IdentityType.Name, "before"));
            Assert.Equal(new[] { s_users }, Account("after").UserGroups);
        }

        [Fact]
        public void FullNameIsListed()
        {
            AddUser("named", true);
            Run(0, "fullname", "named", "Kiosk Screen");
            // The trailing tab checks that the full name fills exactly the second column.
            Assert.Contains("named\tKiosk Screen\t", Run(0, "list"));
        }

        [Fact]
        public void DeactivateAndActivate()
        {
            AddUser("toggled", true);
            Run(0, "deactivate", "toggled");
            Assert.False(Account("toggled").Active);
            Run(0, "activate", "toggled");
            Assert.True(Account("toggled").Active);
        }

        [Fact]
        public void PasswordIsStored()
        {
            AddUser("secret", true);
            Run(0, "password", "secret", "N3wPassword");
            // Reads the store file directly, since listing never shows passwords.
            Assert.Contains("Password=N3wPassword", File.ReadAllLines(Path.Combine(m_store, "users", "secret")));
        }

        [Fact]
        public void PasswordSettingsReadBackAsGiven()
        {
            AddUser("flags", true);
            // Each flag gets a different value from its neighbour (true, false, true for expires,
            // required and changeable), so a mix-up between them shows.
            Run(0, "passwordsettings", "flags", "true", "false", "true");
            UserAccountInformation flags = Account("flags");
            Assert.True(flags.PasswordExpires);
            Assert.False(flags.PasswordIsRequired);
            Assert.True(flags.PasswordIsChangeAble);
        }

        [Fact]
        public void AddGroupAndRemoveGroup()
        {
            AddUser("member", true, s_users);
            Run(0, "addgroup", "member", "S-1-5-32-544");
            Assert.Contains(s_administrators, Account("member").UserGroups);
            Run(0, "removegroup", "member", "S-1-5-32-544");
            Assert.DoesNotContain(s_administrators, Account("member").UserGroups);
        }

        [Fact]
        public void SetValueAndDeleteValue()
        {
            // Arguments are given in command-line order, and Program reorders them for
            // SetRegistryValue.
            Run(0, "setvalue", @"SOFTWARE\LimitedUserSetup.Tests", "Level", "42", "DWord");
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\LimitedUserSetup.Tests");
            Assert.Equal(42, key.GetValue("Level"));
            Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("Level"));
            Run(0, "deletevalue", @"SOFTWARE\LimitedUserSetup.Tests", "Level");
            Assert.Null(key.GetValue("Level"));
        }

        [Fact]
        public void ExtractWritesTheEmbeddedFile()
        {
            Run(0, "extract", @"C:\Setup\placeholder.txt");
            // The extracted file must match placeholder.txt next to the test binaries byte for
            // byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "placeholder.txt")), File.ReadAllBytes(@"C:\Setup\placeholder.txt"));
        }

        [Fact]
        public void FirstLoginFailsWithoutAProfileAndIsSkippedWithOne()
        {
            AddUser("newcomer", true);
            // Without a profile folder the first login counts as failed and throws with exactly
            // this message.
            Exception e = Assert.Throws<Exception>(() => WindowsAccountUtils.InitUserAndCheckIt("newcomer", "pw"));
            Assert.Equal("Initialization of newcomer failed", e.Message);

            Directory.CreateDirectory(@"C:\Users\newcomer");
            // Once the folder exists the first-login step is skipped, so its message does not
            // appear in the output.
            Assert.DoesNotContain("first limited user login", Printed(() => WindowsAccountUtils.InitUserAndCheckIt("newcomer", "pw")));
        }

        [Fact]
        public void ExitCodesOutsideTheListThrowAndAnExistingMembershipDoesNot()
        {
            // The command is expected to exit with a code other than 0, and with waiting and
            // throwOnError set that must throw.
            Assert.Throws<Exception>(() => Program.ExcecuteCommand(new ProcessStartInfo("net.exe", "localgroup Nobody nobody /add") { UseShellExecute = false }, new List<int> { 0 }, true, true));

            AddUser("already", true, s_users);
            // Adding a group the account already has must still succeed and must not duplicate the
            // membership.
            Run(0, "addgroup", "already", "S-1-5-32-545");
            Assert.Equal(new[] { s_users }, Account("already").UserGroups);
        }

        [Fact]
        public void InteractiveLogonKeepsTheEarlierHolders()
        {
            // Two grants in a row must append, so the second keeps what the first wrote.
            WindowsUtils.AllowInteractiveLogon("first");
            WindowsUtils.AllowInteractiveLogon("second");
            Assert.Contains("SeInteractiveLogonRight = *S-1-5-32-544,*S-1-5-32-545,first,second", File.ReadAllLines(Path.Combine(m_store, "secedit.inf")));
        }

        [Fact]
        public void ConfiguringAnExistingAccountReplacesItsGroups()
        {
            // Configuring the same name a second time updates the account, and its groups are
            // replaced rather than merged.
            AddUser("regrouped", true, s_administrators);
            AddUser("regrouped", true, s_users);
            Assert.Equal(new[] { s_users }, Account("regrouped").UserGroups);
        }

        [Fact]
        public void WrongCallsChangeNothing()
        {
            // An unknown verb and a wrong argument count both print usage and give 1. A
            // well-formed call for a missing user gives 0 with a not-found message, and none of
            // these calls creates an account.
            Assert.Contains("Usage", Run(1, "bogus"));
            Assert.Contains("Usage", Run(1, "fullname", "ghost"));
            Assert.Contains("ghost not found", Run(0, "fullname", "ghost", "Ghost"));
            Assert.Empty(WindowsAccountUtils.CheckLocalWindowsAccounts());
        }
    }
}
