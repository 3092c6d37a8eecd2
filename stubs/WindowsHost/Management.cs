// Stand-in for Windows' System.Management (WMI), for machines without Windows. It evaluates the
// WQL queries that LimitedUserSetup sends, SELECT <properties or *> FROM <class> [WHERE
// Property='value' AND ...], over Win32_UserAccount, Win32_Group and Win32_GroupUser, read from
// the account store of the System.DirectoryServices.AccountManagement stand-in.
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> m_properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!m_properties.TryGetValue(propertyName, out value))
                {
                    throw new ManagementException("Not found: " + propertyName);
                }
                return value;
            }
        }

        public void SetPropertyValue(string propertyName, object propertyValue)
        {
            m_properties[propertyName] = propertyValue;
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly string m_className;

        internal ManagementObject(string className, params object[] namesAndValues)
        {
            m_className = className;
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                SetPropertyValue((string)namesAndValues[i], namesAndValues[i + 1]);
            }
        }

        /// <summary>
        /// Returns an empty object that accepts any property name. The real method returns the
        /// method's declared in-parameters, and setting an undeclared one throws
        /// ManagementException.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        /// <summary>
        /// Win32_UserAccount.Rename: ReturnValue is 0, or 2224 when the new name is taken. The
        /// memberships stay, since they go by SID.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            // The options argument is ignored here, unlike in the real method.
            if (m_className != "Win32_UserAccount" || methodName != "Rename")
            {
                throw new ManagementException("Invalid method: " + methodName);
            }
            string newName = (string)inParameters["Name"];
            UserPrincipal user = UserPrincipal.FindByIdentity(null, IdentityType.Sid, (string)this["SID"]);
            UserPrincipal holder = UserPrincipal.FindByIdentity(null, IdentityType.Name, newName);
            bool taken = holder != null && holder.Sid != user.Sid;
            if (!taken)
            {
                user.Name = newName;
                user.Save();
            }
            ManagementBaseObject result = new ManagementBaseObject();
            result.SetPropertyValue("ReturnValue", taken ? 2224 : 0);
            return result;
        }
    }

    public class ManagementObjectSearcher
    {
        private const string Condition = @"(?<p>\w+)\s*=\s*(?:'(?<v>(?:[^'\\]|\\.)*)'|""(?<v>(?:[^""\\]|\\.)*)"")";

        private static readonly Regex s_query = new Regex(@"^\s*SELECT\s+(?<s>.+?)\s+FROM\s+(?<c>\w+)(?:\s+WHERE\s+" + Condition
            + @"(?:\s+AND\s+" + Condition + @")*)?\s*$", RegexOptions.IgnoreCase);

        private readonly string m_query;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            m_query = queryString;
        }

        /// <summary>
        /// Returns a List rather than a ManagementObjectCollection and evaluates the whole query
        /// anew on each call.
        /// </summary>
        public List<ManagementObject> Get()
        {
            Match query = s_query.Match(m_query);
            if (!query.Success)
            {
                throw new ManagementException("Invalid query: " + m_query);
            }
            List<ManagementObject> objects = Instances(query.Groups["c"].Value);
            for (int i = 0; i < query.Groups["p"].Captures.Count; i++)
            {
                string property = query.Groups["p"].Captures[i].Value;
                string value = Regex.Replace(query.Groups["v"].Captures[i].Value, @"\\(.)", "$1");
                objects = objects.FindAll(obj => string.Equals(Convert.ToString(obj[property]), value, StringComparison.OrdinalIgnoreCase));
            }
            string[] selected = query.Groups["s"].Value.Split(',').Select(name => name.Trim()).ToArray();
            if (selected[0] != "*")
            {
                foreach (ManagementObject obj in objects)
                {
                    foreach (string name in obj.m_properties.Keys.Where(name => !selected.Contains(name, StringComparer.OrdinalIgnoreCase)).ToList())
                    {
                        obj.m_properties.Remove(name);
                    }
                }
            }
            return objects;
        }

        private static List<ManagementObject> Instances(string className)
        {
            string domain = Environment.MachineName;
            switch (className.ToLowerInvariant())
            {
                case "win32_useraccount":
                    return UserPrincipal.All().Select(user => new ManagementObject("Win32_UserAccount",
                        "Name", user.Name, "Domain", domain, "Caption", domain + "\\" + user.Name, "LocalAccount", true,
                        "SID", user.Sid.Value, "FullName", user.DisplayName, "Description", user.Description,
                        "Disabled", user.Enabled != true, "PasswordExpires", !user.PasswordNeverExpires,
                        "PasswordChangeable", !user.UserCannotChangePassword, "PasswordRequired", !user.PasswordNotRequired)).ToList();
                case "win32_group":
                    return GroupPrincipal.s_builtInGroups.Select(group => new ManagementObject("Win32_Group",
                        "Name", group.Name, "Domain", domain, "SID", group.Sid.Value)).ToList();
                case "win32_groupuser":
                    return (from grp in GroupPrincipal.s_builtInGroups
                            let memberSids = grp.MemberSids()
                            from user in UserPrincipal.All()
                            where memberSids.Contains(user.Sid.Value)
                            select new ManagementObject("Win32_GroupUser",
                                "GroupComponent", string.Format("Win32_Group.Domain=\"{0}\",Name=\"{1}\"", domain, grp.Name),
                                "PartComponent", string.Format("Win32_UserAccount.Domain=\"{0}\",Name=\"{1}\"", domain, user.Name))).ToList();
                default:
                    throw new ManagementException("Invalid class: " + className);
            }
        }
    }
}
