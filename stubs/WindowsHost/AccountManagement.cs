// Stand-in for Windows' System.DirectoryServices.AccountManagement, for machines without Windows.
// The local accounts live in a folder, $WINDOWS_STANDIN_DIR or windows-standin in the temp
// folder: users/<name> holds one Key=Value line a property, groups/<group name> the members'
// SIDs, one a line. Only the built-in local groups exist.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine
    }

    public enum IdentityType
    {
        Name,
        SamAccountName,
        Sid
    }

    public class PrincipalContext
    {
        /// <summary>
        /// The context type is ignored and every context reads the same folder store, whereas the
        /// real PrincipalContext binds to the machine's accounts.
        /// </summary>
        public PrincipalContext(ContextType contextType)
        {
        }

        internal static string Folder(string name)
        {
            string root = Environment.GetEnvironmentVariable("WINDOWS_STANDIN_DIR");
            if (string.IsNullOrEmpty(root))
            {
                root = Path.Combine(Path.GetTempPath(), "windows-standin");
            }
            return Directory.CreateDirectory(Path.Combine(root, name)).FullName;
        }
    }

    public abstract class Principal
    {
        public string Name { get; set; }

        public SecurityIdentifier Sid { get; protected set; }

        // Account names compare case-insensitively, as on Windows.
        internal bool Matches(IdentityType identityType, string identityValue)
        {
            string own = identityType == IdentityType.Sid ? Sid.Value : Name;
            return string.Equals(own, identityValue, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class GroupPrincipal : Principal
    {
        internal static readonly GroupPrincipal[] s_builtInGroups =
        {
            new GroupPrincipal("Administrators", "S-1-5-32-544"),
            new GroupPrincipal("Users", "S-1-5-32-545"),
            new GroupPrincipal("Guests", "S-1-5-32-546")
        };

        private GroupPrincipal(string name, string sid)
        {
            Name = name;
            Sid = new SecurityIdentifier(sid);
        }

        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return s_builtInGroups.FirstOrDefault(group => group.Matches(identityType, identityValue));
        }

        internal string[] MemberSids()
        {
            string file = Path.Combine(PrincipalContext.Folder("groups"), Name);
            return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
        }
    }

    public class UserPrincipal : Principal
    {
        // A new account's SID is this machine part followed by its RID, from 1001 up.
        private const string MachineSidPrefix = "S-1-5-21-1085031214-1563985344-725345543-";

        private string m_file;
        private string m_password;

        public UserPrincipal(PrincipalContext context)
        {
        }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public bool? Enabled { get; set; }

        public DateTime? AccountExpirationDate { get; set; }

        public bool PasswordNeverExpires { get; set; }

        public bool PasswordNotRequired { get; set; }

        public bool UserCannotChangePassword { get; set; }

        /// <summary>
        /// Returns the first match and accepts a null context. The real method throws
        /// ArgumentNullException for a null context and MultipleMatchesException for several
        /// matches.
        /// </summary>
        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return All().FirstOrDefault(user => user.Matches(identityType, identityValue));
        }

        internal static IEnumerable<UserPrincipal> All()
        {
            foreach (string file in Directory.GetFiles(PrincipalContext.Folder("users")))
            {
                Dictionary<string, string> values = File.ReadAllLines(file).Select(line => line.Split(new[] { '=' }, 2)).ToDictionary(pair => pair[0], pair => pair[1]);
                yield return new UserPrincipal(null)
                {
                    m_file = file,
                    m_password = values["Password"],
                    Name = Path.GetFileName(file),
                    Sid = new SecurityIdentifier(values["Sid"]),
                    DisplayName = values["DisplayName"],
                    Description = values["Description"],
                    Enabled = values["Enabled"] == "" ? (bool?)null : bool.Parse(values["Enabled"]),
                    AccountExpirationDate = values["AccountExpirationDate"] == "" ? (DateTime?)null : DateTime.Parse(values["AccountExpirationDate"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                    PasswordNeverExpires = bool.Parse(values["PasswordNeverExpires"]),
                    PasswordNotRequired = bool.Parse(values["PasswordNotRequired"]),
                    UserCannotChangePassword = bool.Parse(values["UserCannotChangePassword"])
                };
            }
        }

        /// <summary>
        /// Only remembers the password until Save writes it, with no policy check. The real
        /// SetPassword on a saved account applies at once and can throw PasswordException.
        /// </summary>
        public void SetPassword(string newPassword)
        {
            m_password = newPassword;
        }

        /// <summary>
        /// Creates the account with a new SID, or rewrites it, under its current name.
        /// </summary>
        public void Save()
        {
            if (Sid == null)
            {
                int rid = All().Select(user => int.Parse(user.Sid.Value.Substring(user.Sid.Value.LastIndexOf('-') + 1))).DefaultIfEmpty(1000).Max() + 1;
                Sid = new SecurityIdentifier(MachineSidPrefix + rid);
            }
            string file = Path.Combine(PrincipalContext.Folder("users"), Name);
            if (m_file != null && m_file != file)
            {
                File.Delete(m_file);
            }
            File.WriteAllLines(file, new[]
            {
                "Sid=" + Sid,
                "DisplayName=" + DisplayName,
                "Description=" + Description,
                "Password=" + m_password,
                "Enabled=" + Enabled,
                "PasswordNeverExpires=" + PasswordNeverExpires,
                "PasswordNotRequired=" + PasswordNotRequired,
                "UserCannotChangePassword=" + UserCannotChangePassword,
                "AccountExpirationDate=" + (AccountExpirationDate.HasValue ? AccountExpirationDate.Value.ToString("o", CultureInfo.InvariantCulture) : "")
            });
            m_file = file;
        }

        /// <summary>
        /// Returns a list drawn only from the built-in groups. The real GetGroups returns a
        /// PrincipalSearchResult over all of the account's groups.
        /// </summary>
        public List<GroupPrincipal> GetGroups(PrincipalContext context)
        {
            return GroupPrincipal.s_builtInGroups.Where(group => group.MemberSids().Contains(Sid.Value)).ToList();
        }
    }
}
