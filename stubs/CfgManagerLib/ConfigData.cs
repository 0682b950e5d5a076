// Stand-in for CfgManagerLib (the configuration manager's COM library, not available here):
// the tree all views share, read from and written to the XML data file.
//
// Data file format:
// <ConfigData>
//   <User Name="..." MemberOf="..."/>                      groups of a user, as GetMemberOf returns them
//   <Type ItemNumber="1" ClassType="1" Writable="1">       what CreateItem makes for an item number
//     <Property Name="..." DataType="8" Default="..."/>
//   </Type>
//   <LastChange User="..." Time="yyyy-MM-dd HH:mm:ss" Info="..."/>
//   <Item Id="..." ItemNumber="0" ClassType="0" Writable="1">   the root, path "\"
//     <Property Name="..." DataType="8" Default="...">value text</Property>
//     <Item Name="..." ...> ... </Item>                        children, nested the same way
//   </Item>
// </ConfigData>
// Missing attributes read as "", 0 and writable; a missing Id becomes the item's full path.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace CfgManagerLib
{
    internal static class ConfigData
    {
        internal static readonly object Sync = new object();

        /// <summary>The user last validated; changes are recorded under this name.</summary>
        internal static string User = "";

        private static string loadedFile;
        private static string stamp;
        private static bool dirty;
        private static ConfigurationItem root;
        private static List<ConfigurationItem> types = new List<ConfigurationItem>();
        private static Dictionary<string, string> memberOf = new Dictionary<string, string>();
        private static string changeUser = "", changeTime = "", changeInfo = "";

        internal static ConfigurationItem Root
        {
            get
            {
                lock (Sync)
                {
                    Refresh();
                    return root;
                }
            }
        }

        internal static ConfigurationItem FindType(int itemNumber)
        {
            lock (Sync)
            {
                Refresh();
                return types.Find(t => t.GetItemNumber() == itemNumber);
            }
        }

        internal static string GetMemberOf(string userName)
        {
            lock (Sync)
            {
                Refresh();
                string groups;
                return userName != null && memberOf.TryGetValue(userName, out groups) ? groups : "";
            }
        }

        internal static void GetLastChange(out string user, out string time, out string info)
        {
            lock (Sync)
            {
                Refresh();
                user = changeUser;
                time = changeTime;
                info = changeInfo;
            }
        }

        /// <summary>Records a change (called under Sync); the next Update saves it.</summary>
        internal static void Changed(string info)
        {
            dirty = true;
            changeUser = User;
            changeTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            changeInfo = info;
        }

        internal static void Update()
        {
            lock (Sync)
            {
                if (dirty && loadedFile == ConfigurationViewClass.DataFile)
                    Save(loadedFile);
                else
                    Refresh();
            }
        }

        private static string Stamp(string file)
        {
            FileInfo info = new FileInfo(file);
            return info.Exists ? info.LastWriteTimeUtc.Ticks + "/" + info.Length : "";
        }

        /// <summary>Reads the file when it is another file or changed on disk, unless changes are pending.</summary>
        private static void Refresh()
        {
            string file = ConfigurationViewClass.DataFile;
            if (file == loadedFile && (dirty || Stamp(file) == stamp))
                return;
            try
            {
                Load(file);
            }
            catch (Exception) when (root != null && file == loadedFile)
            {
                // A file that can't be read now (e.g. half written) leaves the old tree; the next access retries.
            }
        }

        private static void Load(string file)
        {
            string newStamp = Stamp(file);
            XElement doc = XDocument.Load(file).Root;
            XElement rootElement = doc.Element("Item") ?? throw new InvalidDataException(file + " has no root Item");
            root = ReadItem(rootElement, null);
            types = doc.Elements("Type").Select(t => ReadItem(t, null)).ToList();
            memberOf = doc.Elements("User").ToDictionary(u => (string)u.Attribute("Name") ?? "",
                u => (string)u.Attribute("MemberOf") ?? "", StringComparer.OrdinalIgnoreCase);
            XElement last = doc.Element("LastChange");
            changeUser = (string)last?.Attribute("User") ?? "";
            changeTime = (string)last?.Attribute("Time") ?? "";
            changeInfo = (string)last?.Attribute("Info") ?? "";
            loadedFile = file;
            stamp = newStamp;
            dirty = false;
        }

        private static ConfigurationItem ReadItem(XElement e, ConfigurationItem parent)
        {
            ConfigurationItem item = new ConfigurationItem(parent, (string)e.Attribute("Name") ?? "", (string)e.Attribute("Id"),
                (int?)e.Attribute("ItemNumber") ?? 0, (int?)e.Attribute("ClassType") ?? 0, (string)e.Attribute("Writable") != "0");
            foreach (XElement p in e.Elements("Property"))
                item.PropertyList.Add(new ConfigurationItem(item, (string)p.Attribute("Name") ?? "",
                    (int?)p.Attribute("DataType") ?? 0, (string)p.Attribute("Default"), p.Value));
            foreach (XElement c in e.Elements("Item"))
                item.ChildList.Add(ReadItem(c, item));
            return item;
        }

        private static void Save(string file)
        {
            new XElement("ConfigData",
                memberOf.Select(u => new XElement("User", new XAttribute("Name", u.Key), new XAttribute("MemberOf", u.Value))),
                types.Select(t => WriteItem(t, "Type")),
                new XElement("LastChange", new XAttribute("User", changeUser), new XAttribute("Time", changeTime),
                    new XAttribute("Info", changeInfo)),
                WriteItem(root, "Item")).Save(file);
            stamp = Stamp(file);
            dirty = false;
        }

        private static XElement WriteItem(ConfigurationItem item, string elementName)
        {
            XElement e = new XElement(elementName);
            if (item.GetName() != "")
                e.Add(new XAttribute("Name", item.GetName()));
            if (elementName == "Item")
                e.Add(new XAttribute("Id", item.GetID()));
            e.Add(new XAttribute("ItemNumber", item.GetItemNumber()), new XAttribute("ClassType", item.GetClassType()),
                new XAttribute("Writable", item.Writable ? 1 : 0));
            foreach (ConfigurationItem p in item.PropertyList)
            {
                XElement pe = new XElement("Property", new XAttribute("Name", p.GetName()), new XAttribute("DataType", p.DataType));
                if (p.DefaultValue != null)
                    pe.Add(new XAttribute("Default", p.DefaultValue));
                if (!string.IsNullOrEmpty(p.Value))
                    pe.Add(p.Value);
                e.Add(pe);
            }
            foreach (ConfigurationItem child in item.ChildList)
                e.Add(WriteItem(child, "Item"));
            return e;
        }
    }
}
