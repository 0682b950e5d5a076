// Stand-in for CfgManagerLib (the configuration manager's COM library, not available here):
// an item of the tree and its properties. A property is an item too: its Value is its own text,
// while an item's Value is its name. Every change is applied under ConfigData.Sync and recorded
// as the last change; Update() on a view writes it to the data file.
using System;
using System.Collections.Generic;

namespace CfgManagerLib
{
    public interface IConfigurationItem
    {
        string GetFullPath();
    }

    /// <summary>A list of items; an item cast to it gives its children.</summary>
    public interface ConfigurationItems
    {
        int Count { get; }
        ConfigurationItem this[int index] { get; }
        ConfigurationItem this[string name] { get; }
    }

    internal class ItemList : ConfigurationItems
    {
        private readonly List<ConfigurationItem> items;

        public ItemList(List<ConfigurationItem> items)
        {
            this.items = items;
        }

        public int Count => items.Count;

        public ConfigurationItem this[int index] => items[index];

        public ConfigurationItem this[string name] =>
            ConfigurationItem.Find(items, name) ?? throw new KeyNotFoundException("No entry named '" + name + "'");
    }

    public class ConfigurationItem : IConfigurationItem, ConfigurationItems
    {
        private readonly bool isProperty;
        private string name;
        private string id;
        private string value;
        private int itemNumber;
        private int classType;
        private bool writable;
        private ConfigurationItem parent;
        internal readonly List<ConfigurationItem> ChildList = new List<ConfigurationItem>();
        internal readonly List<ConfigurationItem> PropertyList = new List<ConfigurationItem>();

        internal ConfigurationItem(ConfigurationItem parent, string name, string id, int itemNumber, int classType, bool writable)
        {
            this.parent = parent;
            this.name = name;
            this.itemNumber = itemNumber;
            this.classType = classType;
            this.writable = writable;
            this.id = string.IsNullOrEmpty(id) ? GetFullPath() : id;
        }

        internal ConfigurationItem(ConfigurationItem owner, string name, int dataType, string defaultValue, string value)
        {
            isProperty = true;
            parent = owner;
            this.name = name;
            DataType = dataType;
            DefaultValue = defaultValue;
            this.value = value;
        }

        /// <summary>Data type of a property (a number the data file gives).</summary>
        public int DataType { get; }

        /// <summary>Default value of a property (null if the data file gives none).</summary>
        public string DefaultValue { get; }

        public ConfigurationItems Properties => new ItemList(PropertyList);

        public ConfigurationItems Children => new ItemList(ChildList);

        /// <summary>A property's text, or an item's name (setting it renames the item).</summary>
        public string Value
        {
            get { return isProperty ? value : name; }
            set
            {
                lock (ConfigData.Sync)
                {
                    if (isProperty)
                        this.value = value;
                    else
                        name = value;
                    ConfigData.Changed("Value " + GetFullPath());
                }
            }
        }

        public string GetName() => name;

        /// <summary>The item's id; a property's id is its full path.</summary>
        public string GetID() => isProperty ? GetFullPath() : id;

        public string GetFullPath()
        {
            if (parent == null)
                return "\\";
            string parentPath = parent.GetFullPath();
            return (parentPath == "\\" ? "" : parentPath) + "\\" + name;
        }

        public string FullPath() => GetFullPath();

        public int GetItemNumber() => itemNumber;

        public int GetClassType() => classType;

        internal bool Writable => writable;

        /// <summary>1 if the item is writable, else 0 (wicpWritable is the only property asked for).</summary>
        public int GetItemProperty(EItemProperty property) => writable ? 1 : 0;

        public ConfigurationItem GetParent() => parent;

        /// <summary>
        /// Adds a child of the type the data file defines for itemNumber: its class type, and its
        /// properties set to their defaults. The new item is named by its id. Null, as documented,
        /// where this item is no group (class types 100 to 199, as SessionManager.IsGroup reads
        /// them) nor a folder (class type 0).
        /// </summary>
        public ConfigurationItem CreateItem(int itemNumber, string id)
        {
            lock (ConfigData.Sync)
            {
                if (classType != 0 && (classType < 100 || classType > 199))
                    return null;
                ConfigurationItem type = ConfigData.FindType(itemNumber)
                    ?? throw new ArgumentException("No type for item number " + itemNumber);
                ConfigurationItem item = new ConfigurationItem(this, id, id, itemNumber, type.classType, type.writable);
                foreach (ConfigurationItem p in type.PropertyList)
                    item.PropertyList.Add(new ConfigurationItem(item, p.name, p.DataType, p.DefaultValue, p.DefaultValue));
                ChildList.Add(item);
                ConfigData.Changed("Create " + item.GetFullPath());
                return item;
            }
        }

        public void DeleteItem(ConfigurationItem item)
        {
            lock (ConfigData.Sync)
            {
                string path = item.GetFullPath();
                if (!ChildList.Remove(item))
                    throw new ArgumentException(path + " is no child of " + GetFullPath());
                item.parent = null;
                ConfigData.Changed("Delete " + path);
            }
        }

        /// <summary>Adds a child folder (item number and class type 0) unless a child has that name.</summary>
        public void SetFolderName(string folderName)
        {
            lock (ConfigData.Sync)
            {
                if (Find(ChildList, folderName) != null)
                    return;
                ConfigurationItem folder = new ConfigurationItem(this, folderName, null, 0, 0, true);
                ChildList.Add(folder);
                ConfigData.Changed("Folder " + folder.GetFullPath());
            }
        }

        /// <summary>Changes the item's class type.</summary>
        public void Convert(int newClassType)
        {
            lock (ConfigData.Sync)
            {
                classType = newClassType;
                ConfigData.Changed("Convert " + GetFullPath() + " " + newClassType);
            }
        }

        int ConfigurationItems.Count => ChildList.Count;

        ConfigurationItem ConfigurationItems.this[int index] => ChildList[index];

        ConfigurationItem ConfigurationItems.this[string childName] => Children[childName];

        internal static ConfigurationItem Find(List<ConfigurationItem> list, string name)
        {
            return list.Find(i => string.Equals(i.name, name, StringComparison.OrdinalIgnoreCase));
        }

        internal ConfigurationItem FindID(string wanted)
        {
            if (id == wanted)
                return this;
            foreach (ConfigurationItem child in ChildList)
            {
                ConfigurationItem found = child.FindID(wanted);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
