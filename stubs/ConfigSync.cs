// Stand-in for the ConditionalConfigSync library: it keeps what the plugin registers. Sending the
// server's values to clients needs the game's network, which is not rebuilt, so nothing is sent.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ConditionalConfigSync
{
    public enum ConfigSyncMode { ClientOnly, ServerOnly }

    public sealed class ConfigSync
    {
        public ConfigSync(string name)
        {
        }

        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }
        public bool ModRequired { get; set; }
        public bool AllowClientConfigUpdatesWhenUnlocked { get; set; }
        public ConfigEntry<bool> LockingEntry { get; private set; }
        public List<(object Entry, ConfigSyncMode Mode, bool RestartRequired)> Entries { get; } = new List<(object, ConfigSyncMode, bool)>();

        public void AddLockingConfigEntry(ConfigEntry<bool> lockingEntry) => LockingEntry = lockingEntry;

        public void AddConfigEntry<T>(ConfigEntry<T> entry, ConfigSyncMode mode, bool restartRequired = false)
        {
            Entries.Add((entry, mode, restartRequired));
        }
    }
}
