// Stand-in for CfgManagerLib, the COM library of the configuration manager (a host program, not
// available here). The item tree lives in an XML data file (ConfigurationViewClass.DataFile,
// ConfigData.xml next to the program by default). All views of a process share one tree: changes
// to items apply at once and are written back to the file by Update(); the file is read again
// when its write time or length changes and no unsaved change is pending.
using System;
using System.IO;

namespace CfgManagerLib
{
    public enum EItemProperty
    {
        wicpWritable
    }

    public interface ConfigurationView
    {
        string UserName { get; }
        int ValidateUser(string name, string password);
        string GetMemberOf(string userName);
        void GetLastChange(ref string user, ref string time, ref string info);
        void Update();
        ConfigurationItem GetItemFromPath(string path);
        ConfigurationItem GetItem(string path);
        ConfigurationItem GetItemByID(string id);
    }

    public class ConfigurationViewClass : ConfigurationView
    {
        /// <summary>Path of the data file; tests may point it elsewhere.</summary>
        public static string DataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConfigData.xml");

        public string UserName { get; private set; } = "";

        /// <summary>Accepts any non-empty name (the password is not checked): 1, else 0.</summary>
        public int ValidateUser(string name, string password)
        {
            if (string.IsNullOrWhiteSpace(name))
                return 0;
            UserName = name;
            ConfigData.User = name;
            return 1;
        }

        /// <summary>The groups the data file lists for the user, as written there ("" if none).</summary>
        public string GetMemberOf(string userName)
        {
            return ConfigData.GetMemberOf(userName);
        }

        /// <summary>The last change: user, time as "yyyy-MM-dd HH:mm:ss" (local), and what changed.</summary>
        public void GetLastChange(ref string user, ref string time, ref string info)
        {
            ConfigData.GetLastChange(out user, out time, out info);
        }

        /// <summary>Saves pending changes to the data file, or reads it again if it changed on disk.</summary>
        public void Update()
        {
            ConfigData.Update();
        }

        /// <summary>
        /// Item at a backslash separated path ("\" is the root); a last part that names no child
        /// but a property of the item gives that property. Null if nothing is found.
        /// </summary>
        public ConfigurationItem GetItemFromPath(string path)
        {
            if (path == null)
                return null;
            ConfigurationItem item = ConfigData.Root;
            string[] parts = path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length && item != null; i++)
            {
                ConfigurationItem child = ConfigurationItem.Find(item.ChildList, parts[i]);
                if (child == null && i == parts.Length - 1)
                    child = ConfigurationItem.Find(item.PropertyList, parts[i]);
                item = child;
            }
            return item;
        }

        public ConfigurationItem GetItem(string path)
        {
            return GetItemFromPath(path);
        }

        public ConfigurationItem GetItemByID(string id)
        {
            return ConfigData.Root.FindID(id);
        }
    }
}
