/*
 * Static helpers used by the import handlers: date-to-string formatting, string truncation,
 * doubling of single quotes for SQL literals, and three Windows access-control checks. The
 * handlers use RemoveSQLNotCompatibleSymbols when they build query filters, and
 * DownloadSCSchemaHandler uses HasWritePermission to check its temporary folder. The three
 * permission checks read the ACL in different ways and can give different answers for the same
 * folder.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Fennotor.Import.SpeedyCraft
{
    public static class HelpMethods
    {

        /// <summary>
        /// Replaces the month-day pattern with a full date, so the "m" format yields
        /// day.month.year, and a trailing space is added.
        /// </summary>
        public static string DateTime2StringDMY(DateTime dt)
        {
            var dftinfo = new System.Globalization.DateTimeFormatInfo();
            dftinfo.MonthDayPattern = "dd.MM.yyyy";
            return dt.ToString("m", dftinfo) + " ";
        }

        /// <summary>
        /// Same technique as above with a year-first pattern, also followed by a trailing space.
        /// </summary>
        public static string DateTime2StringYMD(DateTime dt)
        {
            var dftinfo = new System.Globalization.DateTimeFormatInfo();
            dftinfo.MonthDayPattern = "yyyy-MM-dd";
            return dt.ToString("m", dftinfo) + " ";
        }

        /// <summary>
        /// A value no longer than length is returned unchanged. "abcdef" with length 3 gives "abc";
        /// a null value throws, and a negative length makes Substring throw.
        /// </summary>
        public static string TruncateString(string value, int length)
        {
            if (value.Length > length)
            {
                return value.Substring(0, length);
            }

            return value;
        }
        /// <summary>
        /// Doubles every single quote, so O'Neil becomes O''Neil; a null value throws, which is why
        /// callers pass value ?? "".
        /// </summary>
        public static string RemoveSQLNotCompatibleSymbols(string value)
        {
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Looks only at Allow rules for the built-in Users group and returns true when one grants
        /// every Modify bit. Deny rules and other identities are ignored, and any exception gives
        /// false.
        /// </summary>
        public static bool HasFolderWritePermission(string destDir)
        {
            if (string.IsNullOrEmpty(destDir) || !Directory.Exists(destDir)) return false;
            try
            {
                var directorySecurity = Directory.GetAccessControl(destDir);
                var userGroup = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                var accessRules = directorySecurity.GetAccessRules(true, true, typeof(SecurityIdentifier));
                foreach (AuthorizationRule rule in accessRules)
                {
                    if (rule.IdentityReference != userGroup) continue;
                    var fsAccessRule = (FileSystemAccessRule)rule;
                    if (fsAccessRule.AccessControlType != AccessControlType.Allow) continue;
                    // OR-ing Modify into the rights changes nothing only when all Modify bits are
                    // already present.
                    if (fsAccessRule.FileSystemRights == (fsAccessRule.FileSystemRights | FileSystemRights.Modify))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }


        }

        //;for File
        public static bool HasWritePermission(string FilePath)
        {
            // Any exception, such as an unreadable ACL or a null path, makes the result false.
            try
            {
                FileSystemSecurity security;
                if (File.Exists(FilePath))
                {
                    // An existing file is checked on its own ACL; otherwise the ACL of
                    // Path.GetDirectoryName is read, which for a path ending in a backslash is the
                    // folder itself.
                    security = File.GetAccessControl(FilePath);
                }
                else
                {
                    security = Directory.GetAccessControl(Path.GetDirectoryName(FilePath));
                }
                var rules = security.GetAccessRules(true, true, typeof(NTAccount));

                var currentuser = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                bool result = false;
                foreach (FileSystemAccessRule rule in rules)
                {
                    // A rule counts when it holds any Write bit, not all of them.
                    if ((rule.FileSystemRights & FileSystemRights.Write) != 0)
                    {
                        // Accounts that cannot be resolved to names stay in SID form, "S-1-...",
                        // and are matched as SIDs; other rules are matched by account name.
                        if (rule.IdentityReference.Value.StartsWith("S-1-"))
                        {
                            var sid = new SecurityIdentifier(rule.IdentityReference.Value);
                            if (!currentuser.IsInRole(sid))
                            {
                                continue;
                            }
                        }
                        else
                        {
                            if (!currentuser.IsInRole(rule.IdentityReference.Value))
                            {
                                continue;
                            }
                        }

                        // A matching Deny returns false at once, even after an Allow has been
                        // seen; otherwise one matching Allow is enough.
                        if (rule.AccessControlType == AccessControlType.Deny)
                            return false;
                        if (rule.AccessControlType == AccessControlType.Allow)
                            result = true;
                    }
                }
                return result;
            }
            catch
            {
                return false;
            }
        }


        

        /// <summary>
        /// Needs every Write bit in a rule. Any such Deny rule, for any identity and not only the
        /// current user, makes the result false, and access-control exceptions are not caught here.
        /// </summary>
        public static bool HasWritePermissionOnDir(string path)
        {
            bool write = false;
            bool deny = false;
            var securityControl = Directory.GetAccessControl(path);
            if (securityControl == null)
                return false;
            var accessRules = securityControl.GetAccessRules(true, true, typeof(SecurityIdentifier));
            if (accessRules == null)
                return false;

            foreach (FileSystemAccessRule rule in accessRules)
            {
                if ((FileSystemRights.Write & rule.FileSystemRights) != FileSystemRights.Write) continue;

                if (rule.AccessControlType == AccessControlType.Allow)
                    write = true;
                else if (rule.AccessControlType == AccessControlType.Deny)
                    deny = true;
            }
            return write && !deny;
        }

    }
}
