/*
 * Loads users from a configuration file into an access-control store. CreateUsers opens the file
 * as an exe configuration and collects the key/value entries of its "users" section into a
 * dictionary. AddUsers then parses each value as five colon-separated fields and registers the
 * user, its roles and its privileges, in that order. A malformed entry throws WsException, and
 * entries processed before it stay registered.
 */
using Mimera.UNICORN.Security.AccessControl;
using Mimera.UNICORN.Security.WebSocket;
using System.Collections.Generic;
using System.Configuration;

namespace Mimera.UNICORN.Security.WebSocket
{
    public class UserConfiguration
    {
        private UserConfiguration()
        {
        }

        public static void CreateUsers(IAccessControl accessControl, string configFilename)
        {
            Dictionary<string, string> users = ReadUserConfiguration(configFilename);
            AddUsers(accessControl, users);
        }

        public static Dictionary<string, string> ExtractUserConfiguration(Configuration configuration)
        {
            Dictionary<string, string> users = new Dictionary<string, string>();

            // GetSection returns null when the file has no "users" section, which gives an empty
            // dictionary; a section of another type makes the cast throw.
            AppSettingsSection appSettingsSection = (AppSettingsSection) configuration.GetSection("users");
            if (appSettingsSection != null)
            {
                foreach (string key in appSettingsSection.Settings.AllKeys)
                {
                    // Note that if there are duplicated user entries then the last entry is used
                    users.Add(key, appSettingsSection.Settings[key].Value);
                }
            }

            return users;
        }

        public static Dictionary<string, string> ReadUserConfiguration(string configFilename)
        {
            ExeConfigurationFileMap configFile = new ExeConfigurationFileMap {ExeConfigFilename = configFilename};
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
            return ExtractUserConfiguration(config);
        }

        /// <summary>
        /// Entries are handled in dictionary order, and processing stops at the first bad one. The
        /// user is added before its roles and privileges are checked, so a bad role or privilege
        /// removes the user again before throwing.
        /// </summary>
        public static void AddUsers(IAccessControl accessControl, Dictionary<string, string> users)
        {
            foreach (KeyValuePair<string, string> user in users)
            {
                // expected value is userId:password:realm:roles:privileges,  e.g. key=val
                // operator1=operator1:<hashed password>:App:reader:readUserConfiguration
                string[] properties = user.Value.Split(':');
                // Exactly five fields are required, so a value in which the password or any other
                // field contains a colon splits into more than five and is rejected.
                if(properties.Length != 5)
                {
                    throw new WsException("Bad user configuration: expected 5 elements but was " + properties.Length + " content: " + user);
                }

                // The dictionary key is not used; the user id is the first field. After trimming,
                // a field holding only spaces counts as empty.
                string userId = properties[0].Trim();
                string password = properties[1].Trim();
                string realm = properties[2].Trim();
                if(string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(realm))
                {
                    throw new WsException("Bad user configuration: contains empty elements,  content: " + user);
                }
                // Realm is passed before password here, unlike their order in the value.
                accessControl.AddUser(userId, realm, password);

                // An empty roles field splits into one empty string, which the loop rejects;
                // "reader, ,writer" fails on its blank entry after reader has already been added.
                string[] roles = properties[3].Split(',');
                if(roles.Length < 1)
                {
                    accessControl.RemoveUser(userId);
                    throw new WsException("Bad user configuration: expected at least one role for user: " + userId + " content: " + user);
                }
                foreach(string role in roles)
                {
                    string theRole = role.Trim();
                    if(string.IsNullOrEmpty(theRole))
                    {
                        accessControl.RemoveUser(userId);
                        throw new WsException("Bad user configuration: empty role definition for user: " + userId + " content: " + user);
                    }
                    accessControl.AddRole(userId, theRole);
                }

                string[] privileges = properties[4].Split(',');
                if(privileges.Length < 1)
                {
                    accessControl.RemoveUser(userId);
                    throw new WsException("Bad user configuration: expected at least one privilege for user: " + userId + " content: " + user);
                }
                foreach(string privilege in privileges)
                {
                    string thePrivilege = privilege.Trim();
                    if(string.IsNullOrEmpty(thePrivilege))
                    {
                        accessControl.RemoveUser(userId);
                        throw new WsException("Bad user configuration: empty privilege definition for user: " + userId + " content: " + user);
                    }
                    accessControl.AddPrivilege(userId, thePrivilege);
                }
            }
        }
    }
}
