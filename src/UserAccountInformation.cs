/*
 * Holds one local account's settings, filled from the command line before an account call or
 * returned by CheckLocalWindowsAccounts for listing. UserGroups starts as an empty list, so
 * callers can add group SIDs straight away.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace LimitedUserSetup
{
    /// <summary>
    /// A local account as the account methods of WindowsAccountUtils take and list it.
    /// </summary>
    public class UserAccountInformation
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string FullName { get; set; }
        public string Comment { get; set; }
        public bool Active { get; set; }
        public bool PasswordExpires { get; set; }
        public bool PasswordIsRequired { get; set; }
        public bool PasswordIsChangeAble { get; set; }
        public DateTime? ExpireDate { get; set; }
        public SecurityIdentifier SId { get; set; }
        public List<SecurityIdentifier> UserGroups { get; set; } = new List<SecurityIdentifier>();
    }
}
