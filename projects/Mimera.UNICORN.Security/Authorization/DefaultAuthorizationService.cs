using Mimera.UNICORN.Security.AuditLogging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mimera.UNICORN.Security.Authorization
{
    /// <summary>
    /// Default Authorization service
    /// </summary>
    /// <typeparam name="TRole">Generic Role type</typeparam>
    /// <typeparam name="TPrivilege">Generic Privilege type</typeparam>
    public class DefaultAuthorizationService<TRole, TPrivilege>: IAuthorizationService<TRole, TPrivilege>
    {
        /// <summary>
        /// Every change and every failure is written through this logger under the "Authorization"
        /// category.
        /// </summary>
        IAuditLogger mLog;
        readonly Dictionary<string, User> mUsers = new Dictionary<string, User>();



        /// <summary>
        /// Default Authorization constructor
        /// </summary>
        /// <param name="auditLogger">Logger for the Authorization service</param>
        public DefaultAuthorizationService(IAuditLogger auditLogger)
        {
            mLog = auditLogger;
        }



        /// <summary>
        /// Add a user with the specified user Id.
        /// </summary>
        /// <param name="userId">User Identifier</param>
        public void AddUser(string userId)
        {
            mUsers.Add(userId, new User());
            // The entry is written only after the add succeeds, so a duplicate id throws
            // ArgumentException and is not logged.
            Log("User added: " + userId);
        }



        /// <summary>
        /// Remove a user with the specified user Id.
        /// </summary>
        /// <param name="userId">User Identifier</param>
        public void RemoveUser(string userId)
        {
            mUsers.Remove(userId);
            // This is logged even when the id was absent, because Remove does not throw for a
            // missing key.
            Log("User removed: " + userId);
        }



        /// <summary>
        /// Add a role to a user with the specified Id.
        /// </summary>
        /// <param name="userId">User Identifier</param>
        /// <param name="role">Role to be added</param>
        public void AddRole(string userId, TRole role)
        {
            GetUser(userId).Roles.Add(role);
            // HashSet ignores a role that is already present, but the entry is still written.
            Log("Added role for user: " + userId + " Role:" + role);
        }



        /// <summary>
        /// Remove a role from a user with the specified Id.
        /// </summary>
        /// <param name="userId">User Identifier</param>
        /// <param name="role">Role to be removed</param>
        public void RemoveRole(string userId, TRole role)
        {
            GetUser(userId).Roles.Remove(role);
            // This is logged even if the user never had the role.
            Log("Removed role for user: " + userId + " Role:" + role);
        }



        /// <summary>
        /// Add a privilege to a user with the specified Id.
        /// </summary>
        /// <param name="userId">User Identifier</param>
        /// <param name="privilege">Privilege to be added</param>
        public void AddPrivilege(string userId, TPrivilege privilege)
        {
            GetUser(userId).Privileges.Add(privilege);
            Log("Added privilege for user: " + userId + " Privilege:" + privilege);
        }



        /// <summary>
        /// Remove a privilege from a user with the specified Id.
        /// </summary>
        /// <param name="userId">User Identifier</param>
        /// <param name="privilege">Privilege to be removed</param>
        public void RemovePrivilege(string userId, TPrivilege privilege)
        {
            GetUser(userId);
            GetUser(userId).Privileges.Remove(privilege);
            Log("Removed privilege for user: " + userId + " Privilege:" + privilege);
        }



        /// <summary>
        /// Validate a user with the specified Id.
        /// </summary>
        /// <param name="userId">User Identifier</param>
        /// <param name="requiredRole">Role to be validated against</param>
        /// <param name="requiredPrivilege">Privilege to be validated against</param>
        public void ValidateUser(string userId, TRole requiredRole, TPrivilege requiredPrivilege)
        {
            User user = GetUser(userId);
            // The role is checked first. When both the role and the privilege are missing, only
            // the role failure is logged and thrown.
            if (!user.Roles.Contains(requiredRole))
            {
                // Each failure is logged before throwing, so the record exists even if the caller
                // catches the exception.
                Log("Failed to validate user: " + userId + " Requred role: " + requiredRole);
                throw new AuthorizationFailedException("Users role not authorized");
            }


            // Unlike DefaultAuthorization, null is not a shortcut here. A null privilege passes
            // only if null was added to the user's set.
            if (!user.Privileges.Contains(requiredPrivilege))
            {
                Log("Failed to validate user: " + userId + " Requred privilege: " + requiredPrivilege);
                throw new AuthorizationFailedException("Users privilege not authorized");
            }

            // Success is reported through Trace, while changes and failures go through Log.
            Trace("Validated user: " + userId + " Role: " + requiredRole + " Privilege: " + requiredPrivilege);
        }


        void Log(string message)
        {
            mLog.Log("Authorization", message);
        }


        void Trace(string message)
        {
            mLog.Trace("Authorization", message);
        }



        User GetUser(string userId)
        {
            // A null id throws ArgumentNullException here, before any entry is written.
            if (!mUsers.TryGetValue(userId, out User user))
            {
                Log("Invalid user: " + userId);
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
