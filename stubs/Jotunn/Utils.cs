// Stand-in for Jotunn's network compatibility tag and config sync event (Jotunn.Utils, SynchronizationManager).
using System;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Minor }

    // Declares which peers must run the mod and how close their versions must be.
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}

namespace Jotunn.Managers
{
    public class SynchronizationManager
    {
        // Raised when a client received the server's admin-only settings. The stand-in's world is
        // its own server, so no settings arrive from elsewhere.
        public static event EventHandler OnConfigurationSynchronized;
    }
}
