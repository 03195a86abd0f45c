/*
 * Keeps the linked-user rows and two flags that should each have a single holder: active and
 * service contact. Methods that set a flag first clear it on the other rows inside one
 * transaction. Reads go through one Select that maps every row the same way and orders the result
 * by user name. User names match regardless of letter case through the column's NOCASE collation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.SqliteModel;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite
{
    /// <summary>Cloud users linked to the instrument; at most one is active and at most one is the service contact.</summary>
    public class LocalLinkedUserDal : LocalDalBase, ILocalLinkedUserDal
    {
        public LocalLinkedUserDal(SQLiteConnection connection) : base(connection)
        {
        }

        private static LocalLinkedUser Map(IDataRecord r)
        {
            LocalInstUserRole role;
            // An unknown, empty or NULL role text falls back to User instead of throwing, and
            // parsing ignores case.
            return new LocalLinkedUser
            {
                UserName = Str(r, "UserName"),
                PrincipalId = Str(r, "PrincipalId"),
                ContactNumber = Str(r, "ContactNumber"),
                Role = Enum.TryParse(Str(r, "Role"), true, out role) ? role : LocalInstUserRole.User,
                IsServiceContactNumber = Bool(r, "IsServiceContactNumber"),
                IsActive = Bool(r, "IsActive")
            };
        }

        private List<LocalLinkedUser> Select(string where, params (string Name, object Value)[] args)
        {
            // where is joined into the SQL text. The callers pass fixed clauses and bind their
            // values as parameters.
            return Query("SELECT * FROM LinkedUser " + where + " ORDER BY UserName", Map, args);
        }

        public LocalLinkedUser GetLinkedUserByUserName(string userName)
        {
            return Select("WHERE UserName = @u", ("@u", userName)).FirstOrDefault();
        }

        public List<LocalLinkedUser> ListLinkedUsers()
        {
            return Select(string.Empty);
        }

        public LocalLinkedUser GetActiveUser()
        {
            return Select("WHERE IsActive = 1").FirstOrDefault();
        }

        public List<LocalLinkedUser> GetUsersWithContactNumber()
        {
            // TRIM with IFNULL treats NULL, empty and blank numbers alike, so a number made only
            // of spaces does not count.
            return Select("WHERE IFNULL(TRIM(ContactNumber), '') <> ''");
        }

        public LocalLinkedUser GetUserServiceContactNumber(string userName)
        {
            // Returns the whole row from GetLinkedUserByUserName, which carries both the number
            // and the service-contact flag.
            return GetLinkedUserByUserName(userName);
        }

        public int UpdateServiceContactProvider(string userName)
        {
            var changed = 0;
            InTransaction(() =>
            {
                // The named user is set first, so an unknown name changes nothing: changed stays 0
                // and the current holder keeps the flag.
                changed = Execute("UPDATE LinkedUser SET IsServiceContactNumber = 1 WHERE UserName = @u", ("@u", userName));
                if (changed > 0)
                {
                    // <> uses the column's NOCASE collation, so the named user's row is left set
                    // even if the name is given in different case.
                    Execute("UPDATE LinkedUser SET IsServiceContactNumber = 0 WHERE UserName <> @u", ("@u", userName));
                }
            });
            return changed;
        }

        public int UpdateServiceContactNumber(UpdateLocalUserContactNumber details)
        {
            if (details == null)
            {
                return 0;
            }

            // Blank numbers are stored as NULL and other numbers are trimmed. Returns 0 for null
            // details or an unknown user.
            return Execute("UPDATE LinkedUser SET ContactNumber = @c WHERE UserName = @u",
                ("@c", string.IsNullOrWhiteSpace(details.ContactNumber) ? null : details.ContactNumber.Trim()), ("@u", details.UserName));
        }

        public void RemoveServiceContactProvider(string userName)
        {
            Execute("UPDATE LinkedUser SET IsServiceContactNumber = 0 WHERE UserName = @u", ("@u", userName));
        }

        public LocalLinkedUser GetServiceContactUser()
        {
            return Select("WHERE IsServiceContactNumber = 1").FirstOrDefault();
        }

        public void DeleteAll()
        {
            Execute("DELETE FROM LinkedUser");
        }

        public void Delete(string userName)
        {
            Execute("DELETE FROM LinkedUser WHERE UserName = @u", ("@u", userName));
        }

        public void Insert(LocalLinkedUser user)
        {
            // A null user also throws, because user?.UserName is then null.
            if (string.IsNullOrWhiteSpace(user?.UserName))
            {
                throw new ArgumentException("A linked user needs a user name", nameof(user));
            }

            InTransaction(() =>
            {
                // Clearing the flags before the insert leaves the new row as the only holder.
                if (user.IsServiceContactNumber)
                {
                    Execute("UPDATE LinkedUser SET IsServiceContactNumber = 0");
                }

                if (user.IsActive)
                {
                    Execute("UPDATE LinkedUser SET IsActive = 0");
                }

                // INSERT OR REPLACE deletes any row with the same name, in any case, and inserts a
                // fresh one, so every column takes the values given here. Role is stored as its
                // enum name, which Map parses back.
                Execute("INSERT OR REPLACE INTO LinkedUser (UserName, PrincipalId, ContactNumber, Role, IsServiceContactNumber, IsActive) " +
                        "VALUES (@u, @p, @c, @r, @s, @a)",
                    ("@u", user.UserName), ("@p", user.PrincipalId), ("@c", user.ContactNumber), ("@r", user.Role.ToString()),
                    ("@s", user.IsServiceContactNumber), ("@a", user.IsActive));
            });
        }

        public string UpdateActiveUser(string userName)
        {
            string principalId = null;
            InTransaction(() =>
            {
                // One statement sets the named user and clears every other row. An unknown name
                // leaves no active user.
                Execute("UPDATE LinkedUser SET IsActive = CASE WHEN UserName = @u THEN 1 ELSE 0 END", ("@u", userName));
                // Read inside the transaction, so it sees the update. Returns null for an unknown
                // name or a NULL PrincipalId.
                principalId = Scalar("SELECT PrincipalId FROM LinkedUser WHERE UserName = @u", ("@u", userName)) as string;
            });
            return principalId;
        }
    }
}
