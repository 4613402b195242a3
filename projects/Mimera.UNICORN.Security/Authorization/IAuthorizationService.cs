using System.Linq;

namespace Mimera.UNICORN.Security.Authorization
{
    /// <summary>
    /// Authorization service interface.
    /// </summary>
    /// <typeparam name="TRole">Generic Role type</typeparam>
    /// <typeparam name="TPrivilege">Generic Privilege type</typeparam>
    public interface IAuthorizationService<TRole, TPrivilege>
    {
        /// <summary>
        /// Add a user with the specified user Id.
        /// </summary>
        /// <param name="userId">User Identifier</param>
        void AddUser(string userId);

        /// <summary>
        /// Remove a user with the specified user Id.
        /// </summary>
        /// <param name="userId">User Identifier</param>
        void RemoveUser(string userId);

        /// <summary>
        /// Add a role to a user with the specified Id.
        /// </summary>
        /// <param name="userId">User Identifier</param>
        /// <param name="role">Role to be added</param>
        void AddRole(string userId, TRole role);

        /// <summary>
        /// Remove a role from a user with the specified Id.
        /// </summary>
        /// <param name="userId">User Identifier</param>
        /// <param name="role">Role to be removed</param>
        void RemoveRole(string userId, TRole role);

        /// <summary>
        /// Add a privilege to a user with the specified Id.
        /// </summary>
        /// <param name="userId">User Identifier</param>
        /// <param name="privilege">Privilege to be added</param>
        void AddPrivilege(string userId, TPrivilege privilege);

        /// <summary>
        /// Remove a privilege from a user with the specified Id.
        /// </summary>
        /// <param name="userId">User Identifier</param>
        /// <param name="privilege">Privilege to be removed</param>
        void RemovePrivilege(string userId, TPrivilege privilege);

        /// <summary>
        /// Validate a user with the specified Id.
        /// </summary>
        /// <param name="userId">User Identifier</param>
        /// <param name="requiredRole">Role to be validated against</param>
        /// <param name="requiredPrivilege">Privilege to be validated against</param>
        void ValidateUser(string userId, TRole requiredRole, TPrivilege requiredPrivilege);
    }
}
