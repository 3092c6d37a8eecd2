/*
 * Manages local Windows accounts on this machine: creating or updating a user, renaming it,
 * changing single settings, moving it between local groups, and reading back every local account
 * with the groups it belongs to. Account properties go through
 * System.DirectoryServices.AccountManagement on the machine context. Renaming and enumeration use
 * WMI queries against root\CIMV2, and group membership changes run net.exe localgroup.
 * InitUserAndCheckIt forces a user's first login by starting cmd.exe under its credentials, then
 * expects the user's profile folder to exist. RestrictUser writes the fixed table of per-user
 * Explorer and policy registry values into that user's hive under HKEY_USERS. Most errors are
 * logged through Logger.TheLogger rather than thrown, but the single-setting methods and the login
 * path let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Management;
using System.Security.Principal;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.IO;
using Microsoft.Win32;
using System.Security;
using System.Runtime.InteropServices;

namespace LimitedUserSetup
{
    /// <summary>
    /// Static helpers with no per-call state; the only shared data is the restriction table, which
    /// is only read. Each method opens its own PrincipalContext, so no connection is kept between
    /// calls.
    /// </summary>
    class WindowsAccountUtils
    {
        /// <summary>
        /// Maps each registry subkey path, relative to a user's hive, to the values written there:
        /// Item1 is the value name, Item2 its kind and Item3 its data as text. For DWord entries
        /// RegistryKey.SetValue converts the text to a number, so "00000004" is stored as 4 and
        /// "255" as 255. The Shell entry is a String taken from Program.s_BvmsDesktopPath when the
        /// class is first used.
        /// </summary>
        static Dictionary<string, List<Tuple<string, RegistryValueKind, string>>> m_userRestrictionRegistrySettings = new Dictionary<string, List<Tuple<string, RegistryValueKind, string>>>
        {
            {
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
                new List<Tuple<string, RegistryValueKind, string>>(new []{
                    new Tuple<string, RegistryValueKind, string>(@"Start_SearchFiles", RegistryValueKind.DWord, "00000000"),
                    new Tuple<string, RegistryValueKind, string>(@"ServerAdminUI", RegistryValueKind.DWord, "00000000"),
                    new Tuple<string, RegistryValueKind, string>(@"Hidden", RegistryValueKind.DWord, "00000000"),
                    new Tuple<string, RegistryValueKind, string>(@"ShowCompColor", RegistryValueKind.DWord, "00000000"),
                    new Tuple<string, RegistryValueKind, string>(@"HideFileExt", RegistryValueKind.DWord, "00000000"),
                    new Tuple<string, RegistryValueKind, string>(@"DontPrettyPath", RegistryValueKind.DWord, "00000000"),
                    new Tuple<string, RegistryValueKind, string>(@"ShowInfoTip", RegistryValueKind.DWord, "00000000"),
                    new Tuple<string, RegistryValueKind, string>(@"HideIcons", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"MapNetDrvBtn", RegistryValueKind.DWord, "00000000"),
                    new Tuple<string, RegistryValueKind, string>(@"WebView", RegistryValueKind.DWord, "00000000"),
                    new Tuple<string, RegistryValueKind, string>(@"Filter", RegistryValueKind.DWord, "00000000"),
                    new Tuple<string, RegistryValueKind, string>(@"SuperHidden", RegistryValueKind.DWord, "00000000"),
                    new Tuple<string, RegistryValueKind, string>(@"SeparateProcess", RegistryValueKind.DWord, "00000000"),
                    new Tuple<string, RegistryValueKind, string>(@"AutoCheckSelect", RegistryValueKind.DWord, "00000000"),
                    new Tuple<string, RegistryValueKind, string>(@"IconsOnly", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"ShowTypeOverlay", RegistryValueKind.DWord, "00000000"),
                    new Tuple<string, RegistryValueKind, string>(@"ListviewAlphaSelect", RegistryValueKind.DWord, "00000000"),
                    new Tuple<string, RegistryValueKind, string>(@"ListviewShadow", RegistryValueKind.DWord, "00000000"),
                    new Tuple<string, RegistryValueKind, string>(@"TaskbarAnimations", RegistryValueKind.DWord, "00000000"),
                    new Tuple<string, RegistryValueKind, string>(@"StartMenuInit", RegistryValueKind.DWord, "00000004"),
                    new Tuple<string, RegistryValueKind, string>(@"Start_ShowMyPics", RegistryValueKind.DWord, "00000000"),
                    new Tuple<string, RegistryValueKind, string>(@"Start_ShowMyMusic", RegistryValueKind.DWord, "00000000"),
                    new Tuple<string, RegistryValueKind, string>(@"Start_ShowMyGames", RegistryValueKind.DWord, "00000000"),
                    new Tuple<string, RegistryValueKind, string>(@"Start_ShowRecentDocs", RegistryValueKind.DWord, "00000000"),
                    new Tuple<string, RegistryValueKind, string>(@"Start_ShowNetPlaces", RegistryValueKind.DWord, "00000000"),
                    new Tuple<string, RegistryValueKind, string>(@"Start_ShowNetConn", RegistryValueKind.DWord, "00000000"),
                    new Tuple<string, RegistryValueKind, string>(@"Start_ShowSetProgramAccessAndDefaults", RegistryValueKind.DWord, "00000000"),
                    new Tuple<string, RegistryValueKind, string>(@"Start_AdminToolsRoot", RegistryValueKind.DWord, "00000000"),
                    new Tuple<string, RegistryValueKind, string>(@"Start_ShowRun", RegistryValueKind.DWord, "00000000"),
                    new Tuple<string, RegistryValueKind, string>(@"Start_ShowSearch", RegistryValueKind.DWord, "00000000"),
                    new Tuple<string, RegistryValueKind, string>(@"StartMenuAdminTools", RegistryValueKind.DWord, "00000000"),
                })
            },
            {
                @"Software\Microsoft\Windows\CurrentVersion\Policies\ActiveDesktop",
                new List<Tuple<string, RegistryValueKind, string>>(new []{
                    new Tuple<string, RegistryValueKind, string>(@"Start_SearchFiles", RegistryValueKind.DWord, "00000000"),
                })
            },
            {
                @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer",
                new List<Tuple<string, RegistryValueKind, string>>(new []{
                    new Tuple<string, RegistryValueKind, string>(@"NoDriveTypeAutoRun", RegistryValueKind.DWord, "255"),
                    new Tuple<string, RegistryValueKind, string>(@"NoThemesTab", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"ForceStartMenuLogOff", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"Intellimenus", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoSMBalloonTip", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoChangeStartMenu", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoClose", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoCommonGroups", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoFavoritesMenu", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoFind", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoStartMenuMFUprogramsList", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoStartMenuMyGames", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoSMHelp", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoInstrumentation", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoStartMenuMorePrograms", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoNetworkConnections", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoStartMenuPinnedList", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoRecentDocsHistory", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoRecentDocsMenu", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoRun", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoSMConfigurePrograms", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoSMMyDocs", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoStartMenuMyMusic", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoStartMenuNetworkPlaces", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoSMMyPictures", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoSearchCommInStartMenu", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoSearchComputerLinkInStartMenu", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoSetFolders", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoStartMenuSubFolders", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoSimpleStartMenu", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoToolbarsOnTaskbar", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"TaskbarNoDragToolbar", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"TaskbarNoRedock", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"TaskbarNoThumbnail", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoControlPanel", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoDrives", RegistryValueKind.DWord, "00000007"),
                    new Tuple<string, RegistryValueKind, string>(@"NoInternetIcon", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoNetHood", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"DisablePersonalDirChange", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoPropertiesMyComputer", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoPropertiesRecycleBin", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoPropertiesMyDocuments", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoDesktopCleanupWizard", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoWindowsUpdate", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"StartMenuLogOff", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoUserFolderInStartMenu", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoUserNameInStartMenu", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"TaskbarLockAll", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"TaskbarNoResize", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"HideSCAHealth", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"RestrictWelcomeCenter", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoManageMyComputerVerb", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoViewContextMenu", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoWinKeys", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"ClassicShell", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoLowDiskSpaceChecks", RegistryValueKind.DWord, "00000001"),
                })
            },
            {
                @"Software\Microsoft\Windows\CurrentVersion\Policies\NonEnum",
                 new List<Tuple<string, RegistryValueKind, string>>(new []{
                    new Tuple<string, RegistryValueKind, string>(@"{20D04FE0-3AEA-1069-A2D8-08002B30309D}", RegistryValueKind.DWord, "00000000"),
                    new Tuple<string, RegistryValueKind, string>(@"{450D8FBA-AD25-11D0-98A8-0800361B1103}", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"{645FF040-5081-101B-9F08-00AA002F954E}", RegistryValueKind.DWord, "00000001"),
                 })
            },
            {
                @"Software\Microsoft\Windows\CurrentVersion\Policies\Programs",
                new List<Tuple<string, RegistryValueKind, string>>(new []{
                    new Tuple<string, RegistryValueKind, string>(@"NoProgramsAndFeatures", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"NoProgramsCPL", RegistryValueKind.DWord, "00000001"),
                })
            },
            {
                @"Software\Microsoft\Windows\CurrentVersion\Policies\System",
                new List<Tuple<string, RegistryValueKind, string>>(new []{
                    new Tuple<string, RegistryValueKind, string>(@"DisableTaskMgr", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"DisableChangePassword", RegistryValueKind.DWord, "00000001"),
                    new Tuple<string, RegistryValueKind, string>(@"Shell", RegistryValueKind.String, Program.s_BvmsDesktopPath),
                    new Tuple<string, RegistryValueKind, string>(@"DisableLockWorkstation", RegistryValueKind.DWord, "00000001"),
                })
            },
        };
        #region Public methods

        /// <summary>
        /// Creates the local user named info.UserName if no account has that SAM name, otherwise
        /// updates it, then sets its local groups to those in info.UserGroups. All account
        /// properties are written by one Save call. The group step first removes the user from
        /// every group it is in and then adds each listed SID, so a group in both lists is left and
        /// rejoined. Any exception at any step is logged and swallowed, so the caller is not told
        /// whether the account and its groups were fully changed.
        /// </summary>
        public static void AddUserOrConfigUser(UserAccountInformation info)
        {
            try
            {
                Logger.TheLogger.WriteLog("Start AddUserOrConfigUser for User " + info.UserName);
                PrincipalContext pc = new PrincipalContext(ContextType.Machine);

                // Looked up by SAM account name, while the other methods in this class look users
                // up by IdentityType.Name.
                UserPrincipal newUser = UserPrincipal.FindByIdentity(pc, IdentityType.SamAccountName, info.UserName);
                if (newUser == null)
                {
                    // A principal created here does not exist on the machine until Save; the
                    // password and properties set below are held on the object and written then.
                    newUser = new UserPrincipal(pc);
                }
                newUser.SetPassword(info.Password);
                newUser.Enabled = info.Active;
                newUser.Name = info.UserName;
                newUser.AccountExpirationDate = info.ExpireDate;
                newUser.DisplayName = info.FullName;
                // The info flags are stated positively and the principal's negatively, so each is
                // inverted: PasswordExpires true gives PasswordNeverExpires false.
                newUser.PasswordNeverExpires = !info.PasswordExpires;
                newUser.PasswordNotRequired = !info.PasswordIsRequired;
                newUser.UserCannotChangePassword = !info.PasswordIsChangeAble;
                newUser.Description = info.Comment;

                // Save creates the account or commits the changes. The group steps below need the
                // saved account, because ConfigureLocaleUserGroup looks the user up again by name.
                newUser.Save();
                if (newUser != null)
                {
                    // GetGroups is given its own machine context for the group search.
                    var pc2 = new PrincipalContext(ContextType.Machine);

                    //delete old group
                    foreach (var group in newUser.GetGroups(pc2))
                    {
                        // Each call resolves the group by SID and runs net localgroup ... /delete
                        // for it.
                        ConfigureLocaleUserGroup(info, group.Sid, false);
                    }

                    foreach (var group in info.UserGroups)
                    {
                        // info.UserGroups holds SecurityIdentifier values; each is resolved to
                        // this machine's group name before net.exe runs.
                        ConfigureLocaleUserGroup(info, group, true);
                    }
                }
            }
            catch (Exception e)
            {
                // Catches every exception type, so the caller cannot tell success from failure.
                Logger.TheLogger.WriteLog(e);
            }
        }

        /// <summary>
        /// Renames the local account info.UserName to newUserName through the WMI Rename method of
        /// Win32_UserAccount. The query matches Caption as MACHINE\name together with LocalAccount,
        /// so only an account of this machine is renamed. If nothing matches, the loop body never
        /// runs and only the first log line is written. Only ManagementException is caught; other
        /// exceptions reach the caller.
        /// </summary>
        public static void RenameUser(UserAccountInformation info, string newUserName)
        {
            Logger.TheLogger.WriteLog("Rename user from " + info.UserName + " to " + newUserName);
            // In C#, "\\\\" is two backslashes, so for machine PC and user bob the query text is
            // Caption='PC\\bob', which WQL reads as PC\bob.
            string selectCommand = string.Format("SELECT * FROM Win32_UserAccount WHERE Caption='{0}\\\\{1}' "
                + "AND LocalAccount='True'", Environment.MachineName, EscapeWqlValue(info.UserName));
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", selectCommand);

                // ReturnValue is logged and not checked, so a non-zero result still lets the
                // method return normally.
                foreach (ManagementObject obj in searcher.Get())
                {
                    ManagementBaseObject renameParams = obj.GetMethodParameters("Rename");

                    // newUserName is passed as a method parameter, not built into the query text,
                    // so it needs no WQL escaping.
                    renameParams.SetPropertyValue("Name", newUserName);

                    // Invoke the method on the ManagementObject and obtain the return value.
                    ManagementBaseObject outParams = obj.InvokeMethod("Rename", renameParams, null);

                    // List outParams
                    Logger.TheLogger.WriteLog("Return value: " + outParams["ReturnValue"]);
                }
            }
            catch (ManagementException e)
            {
                // If the query fails, write the query and the error to the log.
                Logger.TheLogger.WriteLog(selectCommand);
                Logger.TheLogger.WriteLog(e);

            }

        }

        /// <summary>
        /// Updates only the three password flags of an existing user, found by name in the machine
        /// context, with the same inversion as AddUserOrConfigUser. A missing user is only logged;
        /// exceptions from the lookup or Save reach the caller.
        /// </summary>
        public static void SetPasswordSettings(UserAccountInformation info)
        {
            UserPrincipal currentUser = UserPrincipal.FindByIdentity(new PrincipalContext(ContextType.Machine), IdentityType.Name, info.UserName);
            if (currentUser != null)
            {
                currentUser.PasswordNeverExpires = !info.PasswordExpires;
                currentUser.PasswordNotRequired = !info.PasswordIsRequired;
                currentUser.UserCannotChangePassword = !info.PasswordIsChangeAble;
                currentUser.Save();
            }
            else
            {
                Logger.TheLogger.WriteLog(info.UserName + " not found");
            }
        }
        /// <summary>
        /// Sets DisplayName from fullName, not from info.FullName, which this method leaves
        /// unchanged; a missing user is only logged.
        /// </summary>
        public static void SetFullName(UserAccountInformation info, string fullName)
        {
            UserPrincipal currentUser = UserPrincipal.FindByIdentity(new PrincipalContext(ContextType.Machine), IdentityType.Name, info.UserName);
            if (currentUser != null)
            {
                currentUser.DisplayName = fullName;
                currentUser.Save();
            }
            else
            {
                Logger.TheLogger.WriteLog(info.UserName + " not found");
            }
        }
        /// <summary>
        /// Enables the account by default; pass active as false to disable it. A missing user is
        /// only logged.
        /// </summary>
        public static void ActivateUser(UserAccountInformation info, bool active = true)
        {
            UserPrincipal currentUser = UserPrincipal.FindByIdentity(new PrincipalContext(ContextType.Machine), IdentityType.Name, info.UserName);
            if (currentUser != null)
            {
                currentUser.Enabled = active;
                currentUser.Save();
            }
            else
            {
                Logger.TheLogger.WriteLog(info.UserName + " not found");
            }
        }

        /// <summary>
        /// Sets the new password directly, without the old one. A password rejected by the
        /// machine's policy makes SetPassword throw, and the exception reaches the caller.
        /// </summary>
        public static void ChangePasswordOfUser(UserAccountInformation info, string newPassword)
        {
            UserPrincipal currentUser = UserPrincipal.FindByIdentity(new PrincipalContext(ContextType.Machine), IdentityType.Name, info.UserName);
            if (currentUser != null)
            {
                currentUser.SetPassword(newPassword);
                currentUser.Save();
            }
            else
            {
                Logger.TheLogger.WriteLog(info.UserName + " not found");
            }
        }

        /// <summary>
        /// Adds info.UserName to the local group whose SID is localeUserGroupSId, or removes it
        /// when add is false. The group is found by SID, so the call works whatever name this
        /// machine gives the group. That name is then handed to net.exe, e.g. net localgroup
        /// "Users" "bob" /add. If the user or the group is missing, nothing runs and a "not found"
        /// line naming the user is logged, even when the group is the one missing.
        /// </summary>
        public static void ConfigureLocaleUserGroup(UserAccountInformation info, SecurityIdentifier localeUserGroupSId, bool add)
        {

            Logger.TheLogger.WriteLog("Start Configure user group for " + info.UserName);

            PrincipalContext pc = new PrincipalContext(ContextType.Machine);
            UserPrincipal user = UserPrincipal.FindByIdentity(pc, IdentityType.Name, info.UserName);

            // SID.Value is the string form beginning "S-1-", which FindByIdentity accepts for
            // IdentityType.Sid.
            var group = GroupPrincipal.FindByIdentity(pc, IdentityType.Sid, localeUserGroupSId.Value);
            Logger.TheLogger.WriteLog("Found group: " + group?.Name);
            if (user != null && group != null)
            {
                // net.exe runs hidden from the system directory; CreateNoWindow only takes effect
                // because UseShellExecute is false.
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "net.exe",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    LoadUserProfile = true,
                    WorkingDirectory = Environment.SystemDirectory
                };
                if (add)
                {
                    // StripQuotes removes double quotes so neither name can end its quoted
                    // argument early.
                    psi.Arguments = string.Format("localgroup \"{0}\" \"{1}\" /add", StripQuotes(group.Name), StripQuotes(info.UserName));
                }
                else
                {
                    psi.Arguments = string.Format("localgroup \"{0}\" \"{1}\" /delete", StripQuotes(group.Name), StripQuotes(info.UserName));
                }
                // Runs the prepared net.exe command through Program.ExcecuteCommand, passing the
                // exit codes 0 and 2 as a list.
                Program.ExcecuteCommand(psi, new List<int> { 0, 2 }, true, true);
            }
            else
            {
                Logger.TheLogger.WriteLog(info.UserName + " not found");
            }

        }
        #endregion

        #region WindowsAccounts

        /// <summary>
        /// Builds the full local account list with group membership. Every local group SID is asked
        /// for its members, and the answers are turned into a map from member name to group SIDs,
        /// which is then attached to accounts by name. Example: group A with members bob and eve
        /// and group B with bob give bob → [A, B] and eve → [A]. An account in no group keeps
        /// whatever UserGroups it already had.
        /// </summary>
        public static List<UserAccountInformation> CheckLocalWindowsAccounts()
        {
            List<UserAccountInformation> accounts = GetLocalAccounts();
            List<SecurityIdentifier> lusIdList = GetLocalUserGroups();
            Dictionary<string, List<SecurityIdentifier>> userInGroups = new Dictionary<string, List<SecurityIdentifier>>();

            // One WMI query per group, so the time taken grows with the number of local groups.
            foreach (var lusId in lusIdList)
            {
                foreach (var userName in GetLocaleUserGroupMember(lusId))
                {
                    // Member names come without a domain, so members with the same name from
                    // different domains share one entry.
                    if (userInGroups.ContainsKey(userName))
                    {
                        userInGroups[userName].Add(lusId);
                    }
                    else
                    {
                        userInGroups[userName] = new List<SecurityIdentifier> { lusId };
                    }
                }

            }

            foreach (var account in accounts)
            {
                // Names are compared with the dictionary's default case-sensitive comparison, so
                // "Bob" and "bob" would not match.
                if (userInGroups.ContainsKey(account.UserName))
                {
                    account.UserGroups = userInGroups[account.UserName];
                }
            }
            return accounts;
        }


        /// <summary>
        /// Reads every Win32_UserAccount whose Domain equals this machine's name, which selects the
        /// local accounts, into UserAccountInformation objects. WMI's Disabled flag is inverted
        /// into Active, and the SID string becomes a SecurityIdentifier. UserGroups and Password
        /// are not filled in here. On a ManagementException the accounts read so far are returned,
        /// possibly none.
        /// </summary>
        public static List<UserAccountInformation> GetLocalAccounts()
        {
            List<UserAccountInformation> ret = new List<UserAccountInformation>();
            try
            {
                string selectCommand = string.Format("SELECT * FROM Win32_UserAccount WHERE Domain='{0}'", Environment.MachineName);
                var searcher = new ManagementObjectSearcher("root\\CIMV2", selectCommand);

                foreach (ManagementObject obj in searcher.Get())
                {
                    ret.Add(new UserAccountInformation
                    {
                        UserName = obj["Name"].ToString(),
                        Comment = obj["Description"].ToString(),
                        FullName = obj["FullName"].ToString(),
                        Active = !(bool)obj["Disabled"],
                        PasswordExpires = (bool)obj["PasswordExpires"],
                        PasswordIsChangeAble = (bool)obj["PasswordChangeable"],
                        PasswordIsRequired = (bool)obj["PasswordRequired"],
                        SId = new SecurityIdentifier(obj["SID"].ToString())
                    });
                }
            }
            catch (ManagementException e)
            {
                Logger.TheLogger.WriteLog(e);
            }
            return ret;
        }

        /// <summary>
        /// Returns the SID of every Win32_Group whose Domain is this machine's name. A
        /// ManagementException is logged, and whatever was collected before it is returned.
        /// </summary>
        public static List<SecurityIdentifier> GetLocalUserGroups()
        {


            List<SecurityIdentifier> ret = new List<SecurityIdentifier>();
            try
            {

                string selectCommand = string.Format("SELECT * FROM Win32_Group WHERE Domain='{0}'", Environment.MachineName);
                var searcher = new ManagementObjectSearcher("root\\CIMV2", selectCommand);

                foreach (ManagementObject obj in searcher.Get())
                {
                    ret.Add(new SecurityIdentifier(obj["SID"].ToString()));
                }
            }
            catch (ManagementException e)
            {
                Logger.TheLogger.WriteLog(e);
            }
            return ret;
        }

        /// <summary>
        /// Returns the plain names of the direct members of the local group with the given SID, by
        /// asking Win32_GroupUser for associations whose GroupComponent is that group. If no local
        /// group has the SID, FindByIdentity gives null and reading Name throws a
        /// NullReferenceException, which this catch does not handle.
        /// </summary>
        public static List<string> GetLocaleUserGroupMember(SecurityIdentifier SID)
        {
            List<string> ret = new List<string>();
            try
            {
                //Select * FROM Win32_GroupUser WHERE GroupComponent = 'Win32_Group.Domain="MACHINE",Name="Users"'
                // WMI keys Win32_Group by Domain and Name, not SID, so the group is named by the
                // name this machine gives the SID. EscapeWqlValue keeps a quote in it from closing
                // the WQL literal; a group name cannot hold a double quote.
                string groupName = GroupPrincipal.FindByIdentity(new PrincipalContext(ContextType.Machine), IdentityType.Sid, SID.Value).Name;
                string selectCommand = string.Format("SELECT PartComponent FROM Win32_GroupUser WHERE GroupComponent = 'Win32_Group.Domain=\"{0}\",Name=\"{1}\"'", Environment.MachineName, EscapeWqlValue(groupName));
                var searcher = new ManagementObjectSearcher("root\\CIMV2", selectCommand);

                // Each PartComponent is an object path ending in Name="..."; the greedy capture
                // takes everything from the first Name=" to the last quote. For example,
                // Win32_UserAccount.Domain="PC",Name="bob" gives bob. Members that are groups are
                // returned by name in the same way.
                foreach (ManagementObject obj in searcher.Get())
                {
                    //Win32_UserAccount.Domain="MACHINE",Name="USERNAME"
                    ret.Add(Regex.Match(obj["PartComponent"].ToString(), "Name=\"(.+)\"").Groups[1].Value);
                }
            }
            catch (ManagementException e)
            {
                Logger.TheLogger.WriteLog(e);
            }
            return ret;
        }
        #endregion         WindowsAccounts

        #region Private methods

        /// <summary>
        /// Writes every entry of the restriction table into the key
        /// HKEY_USERS\&lt;SID&gt;\&lt;subkey&gt; for the given user, creating subkeys as needed. A
        /// value that fails to write is logged as a warning and the rest are still written. A
        /// failure to create a subkey is not caught and ends the method. The values reach the
        /// user's own settings only if that user's hive is loaded under HKEY_USERS.
        /// </summary>
        public static void RestrictUser(UserPrincipal user)
        {
            foreach (var restriction in m_userRestrictionRegistrySettings)
            {
                using (RegistryKey userKey = Registry.Users.CreateSubKey(user.Sid.ToString() + "\\" + restriction.Key))
                {
                    foreach (var setting in restriction.Value)
                    {
                        try
                        {
                            // SetValue takes the data before the kind, so Item3 is passed before
                            // Item2.
                            userKey.SetValue(setting.Item1, setting.Item3, setting.Item2);
                        }
                        catch (Exception)
                        {
                            Logger.TheLogger.WriteLog("WARNING Set registry value failed: Key:" + setting.Item1.ToString() + " Value: " + setting.Item3.ToString());
                        }
                    }
                }
            }
            Logger.TheLogger.WriteLog("End of user restriction procedure.");
        }

        /// <summary>
        /// Ensures the user has a profile folder. If C:\Users\&lt;username&gt; already exists, it
        /// returns at once. Otherwise it logs the user in with LoginUser, gives the started shell
        /// up to five seconds, stops it, and throws if the folder still does not exist. The check
        /// uses the fixed C:\Users path, not the profile path Windows records.
        /// </summary>
        public static void InitUserAndCheckIt(string username, string password)
        {
            if (Directory.Exists("C:\\Users\\" + username))
            {
                Logger.TheLogger.WriteLog("User is already initialized!");
                return;
            }

            //login the user to initialize
            Process process = LoginUser(username, password);

            // Logs the account this program runs as, which stays the same after LoginUser.
            WindowsAccountUtils.WriteCurrentIdentityToLog();

            //wait for users right initialization
            Logger.TheLogger.WriteLog("Waiting for user login process to exit...");
            // WaitForExit returns true only if the shell ended within 5000 ms, and the break makes
            // the body run at most once. An early exit is logged as an error with the shell's
            // redirected standard error, which ReadToEnd reads until the stream closes. When the
            // shell is still running after five seconds, the body is skipped.
            while (process.WaitForExit(5000))
            {
                Logger.TheLogger.WriteLog(string.Format("Error: Cmd process with PID {0} has exited.", process.Id));
                Logger.TheLogger.WriteLog(string.Format("  StdError: " + process.StandardError.ReadToEnd()));
                break;
            }

            // The shell was needed only for the login, so it does not stay running under the
            // new account.
            if (!process.HasExited)
            {
                process.Kill();
            }
            // Dispose releases the process handle and its redirected error stream.
            process.Dispose();

            // The folder is the only check that the login worked; the exception is how the caller
            // learns it did not.
            if (!Directory.Exists("C:\\Users\\" + username))
            {
                throw new Exception("Initialization of " + username + " failed");
            }
            Logger.TheLogger.WriteLog(string.Format("Login data - username: {0}", username));
        }

        /// <summary>
        /// Starts cmd.exe as username with LoadUserProfile, so Windows logs the user on and loads
        /// its profile. It returns the running process, which the caller must wait for, stop and
        /// dispose. Only standard error is redirected, so InitUserAndCheckIt can read it. If the
        /// start fails, the message and the last Win32 error are logged and the exception is
        /// rethrown.
        /// </summary>
        public static Process LoginUser(string username, string password)
        {
            // ProcessStartInfo.Password takes a SecureString, so the plain password is copied into
            // one character by character.
            SecureString ss = new SecureString();
            foreach (char c in password)
            {
                ss.AppendChar(c);
            }

            Process process;

            // Starting a process under another account's credentials requires UseShellExecute to
            // be false.
            ProcessStartInfo psi = new ProcessStartInfo
            {
                UserName = username,
                Password = ss,
                FileName = "cmd.exe",
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                UseShellExecute = false,
                LoadUserProfile = true,
                RedirectStandardError = true,
                WorkingDirectory = Environment.SystemDirectory
            };
            Logger.TheLogger.WriteLog("Just before first limited user login.");
            try
            {

                process = Process.Start(psi);
            }
            catch (Exception e)
            {
                Logger.TheLogger.WriteLog(@"limited login error: " + e.Message);
                // {0:x8} prints the error as eight lowercase hex digits, e.g. 255 as 000000ff.
                Logger.TheLogger.WriteLog(string.Format("Error code from Win32 GetLastError(): {0:x8}", Marshal.GetLastWin32Error()));
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
            return process;
        }

        /// <summary>
        /// Writes the Windows identity of this process to the log, which helps tell apart actions
        /// done as the admin and as the started user.
        /// </summary>
        public static void WriteCurrentIdentityToLog()
        {
            Logger.TheLogger.WriteLog("Current identity: " + WindowsIdentity.GetCurrent().Name);
        }

        /// <summary>
        /// Escapes a value for a single-quoted WQL string literal. Each backslash is doubled first,
        /// then each single quote gets a backslash in front, so a'b becomes a\'b. Doubling first
        /// keeps the backslashes added for quotes from being doubled again. Null is returned as
        /// null, which string.Format writes as empty text.
        /// </summary>
        private static string EscapeWqlValue(string value)
        {
            if (value == null)
            {
                return null;
            }
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Removes every double quote, e.g. a"b becomes ab. Null passes through and formats as
        /// empty text.
        /// </summary>
        private static string StripQuotes(string value)
        {
            if (value == null)
            {
                return null;
            }
            return value.Replace("\"", string.Empty);
        }

        #endregion

    }
}
