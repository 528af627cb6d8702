// Stand-in for the maker's LORROLIO.Libraries: settings read from <type name>.json beside the
// assembly that defines the type, and watched for changes.
using Newtonsoft.Json;
using System;
using System.IO;

namespace LORROLIO.Libraries
{
    public abstract class SettingsBase
    {
        private static FileSystemWatcher watcher;

        internal static string FileOf(Type type)
        {
            return Path.Combine(Path.GetDirectoryName(type.Assembly.Location), type.Name + ".json");
        }

        public void MonitorChanges(Action onChange)
        {
            string file = FileOf(GetType());
            watcher?.Dispose();
            watcher = new FileSystemWatcher(Path.GetDirectoryName(file), Path.GetFileName(file));
            watcher.Changed += (sender, e) => onChange();
            watcher.Renamed += (sender, e) => onChange();
            watcher.EnableRaisingEvents = true;
        }
    }

    public static class SettingsHelperFile<T>
    {
        public static T Load()
        {
            string file = SettingsBase.FileOf(typeof(T));
            return File.Exists(file) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(file)) : default(T);
        }
    }
}
