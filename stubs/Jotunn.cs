// Stand-in for Jotunn, the modding library the plugin depends on: the members the plugin names, and
// the attribute BepInEx's configuration manager reads. Jotunn's network check and admin-only sync run
// only in the game; here they are plain data.
namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Minor }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : System.Attribute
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

/// <summary>Tags a config entry for the configuration manager; IsAdminOnly marks a server-controlled one.</summary>
public sealed class ConfigurationManagerAttributes
{
    public bool IsAdminOnly;
}
