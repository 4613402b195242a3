/*
 * Keeps an in-memory map from each user id to a set of roles and a set of privileges, and checks a
 * user against a required role and privilege. Every per-user method resolves the id through
 * GetUser, so a user must be added before roles or privileges can be given, and an unknown id
 * raises AuthorizationFailedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mimera.UNICORN.Security.Authorization
{
    public class DefaultAuthorization<TRole, TPrivilege>
    {
        readonly Dictionary<string, User> mUsers = new Dictionary<string, User>();



        public void AddUser(string userId)
        {
            // Dictionary.Add throws if the id already exists, so adding a user twice fails rather
            // than clearing their roles.
            mUsers.Add(userId, new User());
        }



        public void RemoveUser(string userId)
        {
            // Removing an unknown id does nothing, unlike the per-user methods, which throw.
            mUsers.Remove(userId);
        }



        public void AddRole(string userId, TRole role)
        {
            GetUser(userId).Roles.Add(role);
        }



        public void RemoveRole(string userId, TRole role)
        {
            GetUser(userId).Roles.Remove(role);
        }



        public void AddPrivilege(string userId, TPrivilege privilege)
        {
            GetUser(userId).Privileges.Add(privilege);
        }



        public void RemovePrivilege(string userId, TPrivilege privilege)
        {
            GetUser(userId);
            GetUser(userId).Privileges.Remove(privilege);
        }



        public void ValidateUser(string userId, TRole requiredRole, TPrivilege requiredPrivilege)
        {
            User user = GetUser(userId);
            if (!user.Roles.Contains(requiredRole))
            {
                throw new AuthorizationFailedException("Users role not authorized");
            }


            // A null privilege skips this check, so the user is validated on role alone; when
            // TPrivilege is a non-nullable value type, the comparison is always true.
            if (requiredPrivilege != null)
            {
                if (!user.Privileges.Contains(requiredPrivilege))
                {
                    throw new AuthorizationFailedException("Users privilege not authorized");
                }
            }
        }



        User GetUser(string userId)
        {
            if (!mUsers.TryGetValue(userId, out User user))
            {
                throw new AuthorizationFailedException("Invalid user");
            }

            return user;
        }



        class User
        {
            public User()
            {
                Roles = new HashSet<TRole>();
                Privileges = new HashSet<TPrivilege>();
            }

            public HashSet<TRole> Roles { get; }
            public HashSet<TPrivilege> Privileges { get; }
        }
    }
}
