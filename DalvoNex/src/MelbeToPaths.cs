/*
 * Computes the program's file and folder locations from two roots. The executable's directory
 * holds the shipped config, assets and rollback seed files, and a DalvoNex folder under the user's
 * roaming application data holds profiles, logs, state and the core's pid and profile files.
 * Create only builds path strings and does not create or check anything on disk. The private
 * setters keep each instance fixed once Create returns.
 */
using System.IO;

namespace DalvoNex
{
    internal sealed class MelbeToPaths
    {
        public string BaseDir { get; private set; }
        public string ConfigDir { get; private set; }
        public string DataDir { get; private set; }
        public string ProfilesDir { get; private set; }
        public string CoreDataDir { get; private set; }
        public string CoreLogDir { get; private set; }
        public string RollbackDir { get; private set; }
        public string StatePath { get; private set; }
        public string CorePidPath { get; private set; }
        public string ActivationDbPath { get; private set; }
        public string NodesPath { get; private set; }
        public string PrivateProfilePath { get; private set; }
        public string SettingsPath { get; private set; }
        public string CoreProfilePath { get; private set; }
        public string AssetsDir { get; private set; }
        public string IconPath { get; private set; }
        public string LogoPath { get; private set; }
        public string RollbackSeedPath { get; private set; }
        public string RollbackSeedMetadataPath { get; private set; }

        public static MelbeToPaths Create()
        {
            // BaseDirectory normally ends with a separator. Trimming it turns a base such as
            // X:\Tool\ into X:\Tool, the same trailing-separator-free form as every combined path
            // here.
            string baseDir = System.AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string dataDir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "DalvoNex");
            return new MelbeToPaths {
                BaseDir = baseDir,
                ConfigDir = Path.Combine(baseDir, "config"),
                AssetsDir = Path.Combine(baseDir, "assets"),
                DataDir = dataDir,
                ProfilesDir = Path.Combine(dataDir, "profiles"),
                CoreDataDir = Path.Combine(dataDir, "core-data"),
                CoreLogDir = Path.Combine(dataDir, "logs"),
                RollbackDir = Path.Combine(dataDir, "rollback"),
                StatePath = Path.Combine(dataDir, "state.json"),
                CorePidPath = Path.Combine(dataDir, "core.pid"),
                CoreProfilePath = Path.Combine(dataDir, "core.yaml"),
                ActivationDbPath = Path.Combine(baseDir, "config", "activation-codes.json"),
                NodesPath = Path.Combine(baseDir, "config", "nodes.public.json"),
                PrivateProfilePath = Path.Combine(baseDir, "config", "melbeto.private.yaml"),
                SettingsPath = Path.Combine(baseDir, "config", "settings.json"),
                IconPath = Path.Combine(baseDir, "assets", "melbeto.ico"),
                LogoPath = Path.Combine(baseDir, "assets", "melbeto.png"),
                RollbackSeedPath = Path.Combine(baseDir, "rollback-seed.zip"),
                RollbackSeedMetadataPath = Path.Combine(baseDir, "rollback-seed.json")
            };
        }
    }
}
