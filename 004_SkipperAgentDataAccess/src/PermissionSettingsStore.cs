/*
 * Persists PermissionSettings as string and boolean properties in a SQLite database through
 * PropertyStore. The path-based Load and Save open a connection with DatabaseBootstrapper, hand it
 * to the connection-based overloads and dispose it afterwards. Values are written as lowercase
 * words and parsed back leniently: missing, blank or unknown text falls back to a per-setting
 * default instead of failing.
 */
using System;
using System.Data.SQLite;

namespace Skipper.Agent.DataAccess
{
    public static class PermissionSettingsStore
    {
        /// <summary>
        /// The per-action keys are written inline in Load and Save, and each key must match between
        /// the two methods.
        /// </summary>
        private const string DefaultModePropertyName = "permissions.mode";
        private const string AllowProviderWebSearchPropertyName = "permissions.provider_web_search";

        public static PermissionSettings Load(string databasePath)
        {
            using (SQLiteConnection connection = DatabaseBootstrapper.OpenConnection(databasePath))
            {
                return Load(connection);
            }
        }

        public static void Save(string databasePath, PermissionSettings settings)
        {
            using (SQLiteConnection connection = DatabaseBootstrapper.OpenConnection(databasePath))
            {
                Save(connection, settings);
            }
        }

        internal static PermissionSettings Load(SQLiteConnection connection)
        {
            PermissionSettings settings = new PermissionSettings();
            // An absent mode value, or any unrecognised text, becomes DefaultPermissions.
            settings.DefaultMode = ParseMode(PropertyStore.GetString(connection, DefaultModePropertyName));
            // A missing web search flag reads as true, which matches the PermissionSettings
            // initializer.
            settings.AllowProviderBuiltInWebSearch = PropertyStore.GetBoolean(connection, AllowProviderWebSearchPropertyName).GetValueOrDefault(true);
            // When the move key lookup returns null, the permissions.modify_outlook key is read
            // instead. Save writes only the move key.
            settings.MoveOutlookItems = ParseBehavior(
                PropertyStore.GetString(connection, "permissions.move_outlook")
                    ?? PropertyStore.GetString(connection, "permissions.modify_outlook"),
                PermissionBehavior.Prompt);
            settings.SendOutlookItems = ParseBehavior(PropertyStore.GetString(connection, "permissions.send_outlook"), PermissionBehavior.Prompt);
            settings.DeleteOutlookItemsOrFolders = ParseBehavior(PropertyStore.GetString(connection, "permissions.delete_outlook"), PermissionBehavior.Prompt);
            settings.RunPowerShell = ParseBehavior(PropertyStore.GetString(connection, "permissions.run_powershell"), PermissionBehavior.Prompt);
            // Unlike the other actions, a missing or unparsable script setting loads as Allow, not
            // Prompt.
            settings.RunGeneratedScripts = ParseBehavior(PropertyStore.GetString(connection, "permissions.run_scripts"), PermissionBehavior.Allow);
            return settings;
        }

        internal static void Save(SQLiteConnection connection, PermissionSettings settings)
        {
            // Null is rejected before the first write, so no partial set of properties is stored.
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            PropertyStore.SetString(connection, DefaultModePropertyName, ToStorageValue(settings.DefaultMode), false);
            PropertyStore.SetBoolean(connection, AllowProviderWebSearchPropertyName, settings.AllowProviderBuiltInWebSearch);
            PropertyStore.SetString(connection, "permissions.move_outlook", ToStorageValue(settings.MoveOutlookItems), false);
            PropertyStore.SetString(connection, "permissions.send_outlook", ToStorageValue(settings.SendOutlookItems), false);
            PropertyStore.SetString(connection, "permissions.delete_outlook", ToStorageValue(settings.DeleteOutlookItemsOrFolders), false);
            PropertyStore.SetString(connection, "permissions.run_powershell", ToStorageValue(settings.RunPowerShell), false);
            PropertyStore.SetString(connection, "permissions.run_scripts", ToStorageValue(settings.RunGeneratedScripts), false);
        }

        /// <summary>
        /// Input is trimmed and lowercased first, so " Full_Access " still yields FullAccess.
        /// Everything else, including null, gives DefaultPermissions.
        /// </summary>
        private static PermissionMode ParseMode(string value)
        {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "full_access":
                    return PermissionMode.FullAccess;
                case "default_permissions":
                case "":
                    return PermissionMode.DefaultPermissions;
                default:
                    return PermissionMode.DefaultPermissions;
            }
        }

        /// <summary>
        /// Any mode other than FullAccess is stored as default_permissions, so the round trip
        /// through ParseMode produces only those two modes.
        /// </summary>
        private static string ToStorageValue(PermissionMode value)
        {
            return value == PermissionMode.FullAccess
                ? "full_access"
                : "default_permissions";
        }

        /// <summary>
        /// Matches allow, deny or prompt after trimming and lowercasing. Null, blank or other text
        /// returns the caller's defaultValue, so "ALLOW" gives Allow while "yes" gives the default.
        /// </summary>
        private static PermissionBehavior ParseBehavior(string value, PermissionBehavior defaultValue)
        {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "allow":
                    return PermissionBehavior.Allow;
                case "deny":
                    return PermissionBehavior.Deny;
                case "prompt":
                    return PermissionBehavior.Prompt;
                case "":
                    return defaultValue;
                default:
                    return defaultValue;
            }
        }

        /// <summary>
        /// An unrecognised enum value is written as prompt, so it loads back as Prompt.
        /// </summary>
        private static string ToStorageValue(PermissionBehavior value)
        {
            switch (value)
            {
                case PermissionBehavior.Allow:
                    return "allow";
                case PermissionBehavior.Deny:
                    return "deny";
                case PermissionBehavior.Prompt:
                default:
                    return "prompt";
            }
        }
    }
}
