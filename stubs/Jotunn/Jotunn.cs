// Stand-in for Jotunn (the modding library): its GUID, the network compatibility attribute, the
// settings window's admin flag, and the synchronization of the host's settings to every player.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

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

namespace Jotunn.Entities
{
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; }
        public HashSet<string> UpdatedPluginGUIDs { get; }

        public ConfigurationSynchronizationEventArgs(bool initial, HashSet<string> updated)
        {
            InitialSynchronization = initial;
            UpdatedPluginGUIDs = updated;
        }
    }
}

namespace Jotunn.Managers
{
    public static class SynchronizationManager
    {
        public static event EventHandler<Entities.ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        // The host's values arriving: each admin-only entry named takes the host's value, then every
        // listener hears that the settings were synchronized. Entries of a player's own are left alone.
        public static void Receive(ConfigFile config, string guid, IDictionary<ConfigDefinition, string> hostValues, bool initial = false)
        {
            foreach (KeyValuePair<ConfigDefinition, string> value in hostValues)
            {
                ConfigEntryBase entry = config[value.Key.Section, value.Key.Key];
                if (entry != null && Array.Exists(entry.Description.Tags, t => t is ConfigurationManagerAttributes a && a.IsAdminOnly == true))
                    entry.SetSerializedValue(value.Value);
            }
            OnConfigurationSynchronized?.Invoke(null, new Entities.ConfigurationSynchronizationEventArgs(initial, new HashSet<string> { guid }));
        }
    }
}

// The settings window's options for one entry; IsAdminOnly greys it out for all but the host.
public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
