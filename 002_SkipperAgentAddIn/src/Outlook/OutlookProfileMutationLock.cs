/*
 * Runs operations one at a time per Outlook profile name. Each profile name, trimmed and compared
 * without regard to case, maps to one lock object created on first use and never removed.
 * ExecuteForCurrentProfile runs the delegate inside that lock and returns its result.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Outlook;

namespace Skipper.Agent.AddIn.Outlook
{
    internal static class OutlookProfileMutationLock
    {
        /// <summary>
        /// The shared key used when the profile name is blank or cannot be read.
        /// </summary>
        private const string DefaultProfileKey = "<default-profile>";
        private static readonly object SyncRoot = new object();
        private static readonly Dictionary<string, object> GatesByProfile = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public static T ExecuteForCurrentProfile<T>(Application application, Func<T> operation)
        {
            if (application == null)
            {
                throw new ArgumentNullException("application");
            }

            if (operation == null)
            {
                throw new ArgumentNullException("operation");
            }

            var gate = GetGate(GetProfileKey(application));
            // The lock is a C# lock (Monitor), which allows re-entry on the same thread. A nested
            // call for the same profile therefore does not deadlock.
            lock (gate)
            {
                return operation();
            }
        }

        private static object GetGate(string profileKey)
        {
            // A null profile name and a failed read in GetProfileKey both end up on
            // DefaultProfileKey, so they share one gate.
            var normalizedKey = string.IsNullOrWhiteSpace(profileKey) ? DefaultProfileKey : profileKey.Trim();
            // SyncRoot guards the dictionary, so two threads asking for the same new key receive
            // the same gate object.
            lock (SyncRoot)
            {
                object gate;
                if (!GatesByProfile.TryGetValue(normalizedKey, out gate))
                {
                    gate = new object();
                    GatesByProfile[normalizedKey] = gate;
                }

                return gate;
            }
        }

        private static string GetProfileKey(Application application)
        {
            try
            {
                return application?.Session?.CurrentProfileName;
            }
            catch
            {
                return DefaultProfileKey;
            }
        }
    }
}
