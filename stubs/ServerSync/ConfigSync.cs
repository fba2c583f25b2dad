// Stand-in for the ServerSync library (not ServerSync's code): keeps the config entries a mod
// registers for syncing. On one machine there is no peer to sync with, so this machine's config
// is the source of truth: a synced entry reads and writes its BepInEx entry directly, and the
// lock entry and each entry's SynchronizedConfig flag are kept as state.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public abstract class OwnConfigEntryBase
    {
        /// <summary>False keeps this machine's own value instead of the server's.</summary>
        public bool SynchronizedConfig = true;

        public abstract ConfigEntryBase BaseConfig { get; }
    }

    public class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public readonly ConfigEntry<T> SourceConfig;

        public SyncedConfigEntry(ConfigEntry<T> sourceConfig)
        {
            SourceConfig = sourceConfig;
        }

        public override ConfigEntryBase BaseConfig => SourceConfig;

        public T Value
        {
            get => SourceConfig.Value;
            set => SourceConfig.Value = value;
        }
    }

    public class ConfigSync
    {
        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;

        private readonly Dictionary<ConfigEntryBase, OwnConfigEntryBase> _configs = new Dictionary<ConfigEntryBase, OwnConfigEntryBase>();
        private OwnConfigEntryBase _lockedConfig;

        public ConfigSync(string name)
        {
            Name = name;
        }

        /// <summary>Registers the entry for syncing; registering it again returns the same wrapper.</summary>
        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            if (_configs.TryGetValue(configEntry, out OwnConfigEntryBase known))
                return (SyncedConfigEntry<T>)known;
            var synced = new SyncedConfigEntry<T>(configEntry);
            _configs[configEntry] = synced;
            return synced;
        }

        /// <summary>Makes the entry the lock: while it is true, only admins may change synced entries.</summary>
        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig)
        {
            var synced = AddConfigEntry(lockingConfig);
            _lockedConfig = synced;
            return synced;
        }
    }
}
