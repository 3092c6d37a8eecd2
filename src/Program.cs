/*
 * Parses a verb and its arguments from the command line and runs the matching account, registry or
 * setup job through WindowsAccountUtils and WindowsUtils. Main first checks that the verb exists
 * and that the argument count fits its line in s_verbs. If not, it prints usage and returns 1.
 * Each job reads its arguments from args by position. Any exception from a job is logged and gives
 * exit code 1, and success gives 0. ExcecuteCommand starts an external process, logs its exit code
 * and can turn an unexpected code into an exception.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Principal;

namespace LimitedUserSetup
{
    public class Program
    {
        /// <summary>
        /// The program that becomes the limited user's shell; setup sets it before anything else.
        /// </summary>
        public static string s_BvmsDesktopPath;

        // The words of each line are the verb and its arguments.
        private static readonly string[] s_verbs =
        {
            "setup <user> <password> <desktopPath>",
            "list",
            "rename <user> <newName>",
            "fullname <user> <fullName>",
            "activate <user>",
            "deactivate <user>",
            "password <user> <newPassword>",
            "passwordsettings <user> <expires> <required> <changeable>",
            "addgroup <user> <groupSid>",
            "removegroup <user> <groupSid>",
            "setvalue <subKey> <valueName> <data> <kind>",
            "deletevalue <subKey> <valueName>",
            "extract <path>"
        };

        public static int Main(string[] args)
        {
            string verb = args.Length > 0 ? args[0] : null;
            // A verb is accepted only when args holds exactly as many words as its s_verbs line,
            // so "rename a b" needs three entries. An empty args gives a null verb, which matches
            // no line and prints usage.
            if (!s_verbs.Any(line => line.Split(' ')[0] == verb && line.Split(' ').Length == args.Length))
            {
                Console.WriteLine("Usage: LimitedUserSetup.exe <verb> <arguments>, one of:");
                foreach (string line in s_verbs)
                {
                    Console.WriteLine("  " + line);
                }
                return 1;
            }
            try
            {
                // For the account verbs args[1] is the user name; setvalue, deletevalue and
                // extract read args directly instead.
                UserAccountInformation info = new UserAccountInformation { UserName = args.Length > 1 ? args[1] : null };
                switch (verb)
                {
                    case "setup":
                        s_BvmsDesktopPath = args[3];
                        WindowsUtils.ApplyGlobalRegistrySettings();
                        WindowsUtils.ChangePowerPlanSettings();
                        info.Password = args[2];
                        info.Active = true;
                        info.PasswordIsRequired = true;
                        // BuiltinUsersSid needs no domain SID, so null is passed; setup puts the
                        // account into the built-in Users group.
                        info.UserGroups.Add(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null));
                        WindowsAccountUtils.AddUserOrConfigUser(info);
                        WindowsUtils.AllowInteractiveLogon(info.UserName);
                        WindowsAccountUtils.InitUserAndCheckIt(info.UserName, info.Password);
                        // RestrictUser looks the account up by name, so it has to run after
                        // AddUserOrConfigUser has created the account.
                        WindowsAccountUtils.RestrictUser(UserPrincipal.FindByIdentity(new PrincipalContext(ContextType.Machine), IdentityType.Name, info.UserName));
                        WindowsUtils.UpdateRegistryKeysToInstalledVersion();
                        break;
                    case "list":
                        foreach (UserAccountInformation account in WindowsAccountUtils.CheckLocalWindowsAccounts())
                        {
                            // Prints one tab-separated line per account: name, full name, active
                            // or inactive, and group SIDs joined by commas. For example,
                            // "lister\t\tactive\tS-1-5-32-545" is printed when the full name is
                            // empty.
                            Console.WriteLine("{0}\t{1}\t{2}\t{3}", account.UserName, account.FullName, account.Active ? "active" : "inactive", string.Join(",", account.UserGroups));
                        }
                        break;
                    case "rename":
                        WindowsAccountUtils.RenameUser(info, args[2]);
                        break;
                    case "fullname":
                        WindowsAccountUtils.SetFullName(info, args[2]);
                        break;
                    case "activate":
                    case "deactivate":
                        // Both verbs share this call, and the flag is true only for activate.
                        WindowsAccountUtils.ActivateUser(info, verb == "activate");
                        break;
                    case "password":
                        WindowsAccountUtils.ChangePasswordOfUser(info, args[2]);
                        break;
                    case "passwordsettings":
                        // bool.Parse accepts only true or false, ignoring case. Any other word
                        // throws FormatException, which the catch turns into exit code 1.
                        info.PasswordExpires = bool.Parse(args[2]);
                        info.PasswordIsRequired = bool.Parse(args[3]);
                        info.PasswordIsChangeAble = bool.Parse(args[4]);
                        WindowsAccountUtils.SetPasswordSettings(info);
                        break;
                    case "addgroup":
                    case "removegroup":
                        // args[2] must be a SID string such as S-1-5-32-544. A group name throws
                        // when the SecurityIdentifier is built.
                        WindowsAccountUtils.ConfigureLocaleUserGroup(info, new SecurityIdentifier(args[2]), verb == "addgroup");
                        break;
                    case "setvalue":
                        // The arguments go in reverse of their command-line order: data, value
                        // name, then sub key. The kind is parsed ignoring case, so "dword" and
                        // "DWord" both give RegistryValueKind.DWord, and an unknown kind throws.
                        WindowsUtils.SetRegistryValue(args[3], args[2], args[1], (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), args[4], true));
                        break;
                    case "deletevalue":
                        // The value name comes first, then the sub key, again reversed from the
                        // command line.
                        WindowsUtils.DeleteRegistryValue(args[2], args[1]);
                        break;
                    case "extract":
                        WindowsUtils.ExtractContent(args[1]);
                        break;
                }
                return 0;
            }
            catch (Exception e)
            {
                // The exception is logged with its stack trace through Logger and is not rethrown,
                // so the caller sees only exit code 1.
                Logger.TheLogger.WriteLog(e);
                return 1;
            }
        }

        /// <summary>
        /// Runs a command and, when asked, waits for it. An exit code outside validExitCodes is
        /// logged, and throws when throwOnError is set.
        /// </summary>
        public static void ExcecuteCommand(ProcessStartInfo info, List<int> validExitCodes, bool waitForExit, bool throwOnError)
        {
            Logger.TheLogger.WriteLog("Execute: " + info.FileName + " " + info.Arguments);
            Process process = Process.Start(info);
            // Without waiting, the exit code is never read, so validExitCodes and throwOnError
            // have no effect.
            if (!waitForExit)
            {
                return;
            }
            process.WaitForExit();
            Logger.TheLogger.WriteLog(info.FileName + " exited with code " + process.ExitCode);
            // A code outside the list is logged a second time as a failure, and it throws only
            // when throwOnError is set.
            if (!validExitCodes.Contains(process.ExitCode))
            {
                string message = info.FileName + " failed with exit code " + process.ExitCode;
                Logger.TheLogger.WriteLog(message);
                if (throwOnError)
                {
                    throw new Exception(message);
                }
            }
        }
    }
}
