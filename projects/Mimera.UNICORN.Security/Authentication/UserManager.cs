using System.Collections.Generic;

namespace Mimera.UNICORN.Security.Authentication
{
    /// <summary>
    /// Manages the user store
    /// </summary>
    public class UserManager
    {
        #region Fields

        /// <summary>
        /// Keys use the default comparer, so user ids are case-sensitive. There is no locking, so
        /// concurrent calls need outside synchronization.
        /// </summary>
        readonly Dictionary<string, User> mUsers = new Dictionary<string, User>();

        #endregion

        #region Public Methods

        /// <summary>
        /// Adds a user to the user store
        /// </summary>
        /// <param name="userId">The user id to add</param>
        /// <param name="realm">The realm of the user</param>
        /// <param name="hashedPassword">The hashed password of the user</param>
        public User AddUser(string userId, string realm, string hashedPassword)
        {
            var user = new User(userId, realm, hashedPassword);

            // This throws ArgumentException for an id already present and ArgumentNullException
            // for null. The store is unchanged in both cases.
            mUsers.Add(userId, user);

            return user;
        }

        /// <summary>
        /// Removes a user from the user store
        /// </summary>
        /// <param name="userId">The user id to remove</param>
        public void RemoveUser(string userId) => mUsers.Remove(userId);

        /// <summary>
        /// Returns the realm for a given user id from the user store
        /// </summary>
        /// <param name="userId">The user id</param>
        /// <returns>The realm related to the user id</returns>
        public string GetRealm(string userId) => ValidateUser(userId).Realm;

        /// <summary>
        /// Validates a user
        /// </summary>
        /// <param name="userId">The user id To validate</param>
        /// <exception cref="AuthenticationFailedException">Thrown if the user id is invalid</exception>
        public User ValidateUser(string userId)
        {
            // A null id throws ArgumentNullException here rather than
            // AuthenticationFailedException. An unknown id throws AuthenticationFailedException,
            // which GetRealm passes on.
            if (!mUsers.TryGetValue(userId, out User user))
            { 
                throw new AuthenticationFailedException("Invalid user");
            }

            return user;
        }

        #endregion
    }

    /// <summary>
    /// Represents a user
    /// </summary>
    public class User
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="User"/> class.
        /// </summary>
        /// <param name="userId">The user id.</param>
        /// <param name="realm">The realm.</param>
        /// <param name="hashedPassword">The hashed password.</param>
        public User(string userId, string realm, string hashedPassword)
        {
            // No argument is checked, and the values cannot change after construction.
            UserId = userId;
            Realm = realm;
            HashedPassword = hashedPassword;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the user id.
        /// </summary>
        /// <value>The user id.</value>
        public string UserId { get; }

        /// <summary>
        /// Gets the realm.
        /// </summary>
        /// <value>The realm.</value>
        public string Realm { get; }

        /// <summary>
        /// Gets the hashed password.
        /// </summary>
        /// <value>The hashed password.</value>
        public string HashedPassword { get;  }

        #endregion

    }
}
