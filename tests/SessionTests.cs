/*
 * Each test writes a fresh temporary XML data file, points ConfigurationViewClass.DataFile at it
 * and logs in a session as "editor"; Dispose points it back and deletes the file. The file holds a
 * writable root with a Site folder containing Pager, with two date properties and two text
 * properties, two read-only items, and four items whose ClassType lies just inside or just outside
 * 100 to 199. Tests address items by backslash path or by Id through SessionManager. Some then
 * read the file through a second manager to prove that the changes were saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CfgManagerLib;
using Helper;
using Xunit;

namespace ProviderDispatcher.Tests
{
    /// <summary>
    /// Configuration sessions (SessionManager) on a data file of their own. Not in the "service"
    /// collection: the runner's -parallel none keeps the service (whose ScriptProvider reads the
    /// default data file) stopped while these tests point the stand-in at another file.
    /// </summary>
    public class SessionTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the default file
        /// before it is replaced.
        /// </summary>
        private readonly string defaultFile = ConfigurationViewClass.DataFile;
        /// <summary>
        /// A new GUID per test instance means no two tests share or inherit a data file.
        /// </summary>
        private readonly string file = Path.Combine(Path.GetTempPath(), "SessionTests_" + Guid.NewGuid().ToString("N") + ".xml");
        private readonly SessionManager manager = new SessionManager("editor");
        private readonly Guid session = Guid.NewGuid();

        public SessionTests()
        {
            File.WriteAllText(file, @"<ConfigData>
  <Item Writable='1'>
    <Item Name='Site'>
      <Item Name='Pager' Id='P-1' ItemNumber='5' ClassType='2'>
        <Property Name='ActiveState' DataType='8'>Active</Property>
        <Property Name='Until' DataType='7' Default='2099-12-31'>2025-01-01</Property>
        <Property Name='Since' DataType='7'>2024-01-01</Property>
        <Property Name='Note' DataType='8'>first</Property>
      </Item>
      <Item Name='Locked' ItemNumber='5' Writable='0' />
      <Item Name='LockedFolder' ItemNumber='0' Writable='0' />
      <Item Name='Low' ClassType='99' /><Item Name='First' ClassType='100' />
      <Item Name='Last' ClassType='199' /><Item Name='High' ClassType='200' />
    </Item>
  </Item>
</ConfigData>");
            // Set after the file is written so that the login below already reads this file.
            ConfigurationViewClass.DataFile = file;
            // Add returns 1 for a successful login.
            Assert.Equal(1, manager.Add(session, "editor", "", true));
        }

        public void Dispose()
        {
            ConfigurationViewClass.DataFile = defaultFile;
            File.Delete(file);
        }

        [Fact]
        public void SessionEditsTogglesAndDeletes()
        {
            // EditItem without a path works on the selected item and returns that item's Id.
            Assert.True(manager.SetSelectedItem(session, "\\Site\\Pager"));
            Assert.Equal("P-1", manager.EditItem(session, new Dictionary<string, string> { { "Note", "second" } }));
            // Pager starts with ActiveState "Active", so one toggle leaves it inactive, as the
            // second manager checks.
            manager.ToggleItemActive(session, "\\Site\\Pager");
            Assert.True(manager.DelItem(session, "\\Site\\Low"));
            // Logging out before opening a second manager means the checks below see what was
            // written to the file, not this session's memory.
            Assert.True(manager.Logout(session));

            // Nothing is passed in to connect the two managers, so everything below comes from the
            // data file.
            SessionManager later = new SessionManager("reader");
            Guid next = Guid.NewGuid();
            later.Add(next, "reader", "", true);
            ConfigurationItem pager = later.GetItemByID(next, "P-1");
            Assert.Equal("second", pager.Properties["Note"].Value);
            Assert.False(later.IsItemActive(next, "\\Site\\Pager"));
            Assert.Null(later.GetItem(next, "\\Site\\Low"));
            string user, info;
            DateTime time;
            // The last change must name the editor and the deleted path and carry a time within
            // the last five minutes.
            Assert.True(later.GetLastChange(next, out user, out time, out info));
            Assert.Equal("editor", user);
            Assert.Contains("\\Site\\Low", info);
            Assert.InRange(time, DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(1));
            later.Logout(next);
        }

        [Fact]
        public void EachSessionKeepsItsOwnCheckedLoginAndUnknownSessionsGetNoView()
        {
            // A second Add for an existing session with an empty name and false returns 0 and
            // leaves the view's user as "editor".
            Assert.Equal(0, manager.Add(session, "", "", false));
            Assert.Equal(1, manager.Add(Guid.NewGuid(), "other", "", true));
            Assert.Equal("editor", manager.GetView(session).UserName);

            // Lookups for a session that never logged in give null instead of throwing.
            Assert.Null(manager.GetView(Guid.NewGuid()));
            Assert.Null(manager.GetItem(Guid.NewGuid(), "\\Site\\Pager"));
            Assert.Null(new SessionManager("nobody").GetItemByID(Guid.NewGuid(), "P-1"));
        }

        [Fact]
        public void SetItemValuesWorksWithoutSelectionAndRestoresTheSelectedItem()
        {
            // With nothing selected, SetItemValues works on the given path and returns that path's
            // full name.
            Assert.Equal("\\Site\\Pager\\Note", manager.SetItemValues(session, new Dictionary<string, string> { { "value", "third" } }, "\\Site\\Pager\\Note"));
            Assert.True(manager.SetSelectedItem(session, "\\Site\\Pager"));
            // Working on another path must leave the earlier selection in place.
            manager.SetItemValues(session, new Dictionary<string, string> { { "value", "Low" } }, "\\Site\\Low");
            Assert.Equal("\\Site\\Pager", manager.GetSelectedItemFullName(session));
        }

        [Fact]
        public void AddNewItemUnderAnItemThatIsNoGroupGivesTheErrorAndKeepsTheSelection()
        {
            Assert.True(manager.SetSelectedItem(session, "\\Site\\Pager"));
            // Pager has ClassType 2, outside the group range, so a request to add beneath it must
            // return the incomplete-argument text.
            var dict = new Dictionary<string, string> { { "cmcmd", "5\tNew" }, { "btyli", "" } };
            Assert.Equal(Strs.IncompleteArgumentExceptionText, manager.AddNewItem(session, dict, null));
            Assert.Equal("\\Site\\Pager", manager.GetSelectedItemFullName(session));
        }

        [Fact]
        public void IsGroupTakesClassTypes100To199()
        {
            // An unknown session gives -1, not 0.
            Assert.Equal(-1, manager.IsGroup(Guid.NewGuid()));
            // The bounds are inclusive: 99 and 200 give 0, while 100 and 199 give 1.
            var expected = new Dictionary<string, int> { { "Low", 0 }, { "First", 1 }, { "Last", 1 }, { "High", 0 } };
            foreach (var pair in expected)
            {
                manager.SetSelectedItem(session, "\\Site\\" + pair.Key);
                Assert.Equal(pair.Value, manager.IsGroup(session));
            }
        }

        [Fact]
        public void EditItemPutsTheDefaultOnlyForAnEmptiedDateWithDefault()
        {
            // Only Until has a Default, so only it is refilled; Since stays empty, and a single
            // space in Note is kept as a value rather than counted as empty.
            manager.EditItem(session, new Dictionary<string, string> { { "Until", "" }, { "Since", "" }, { "Note", " " } }, "\\Site\\Pager");
            ConfigurationItem pager = manager.GetItem(session, "\\Site\\Pager");
            Assert.Equal("2099-12-31", pager.Properties["Until"].Value);
            Assert.Equal("", pager.Properties["Since"].Value);
            Assert.Equal(" ", pager.Properties["Note"].Value);
        }

        [Fact]
        public void DelItemRefusesReadOnlyItemsAndTheRoot()
        {
            // Locked (Writable 0, ItemNumber 5) is refused and still exists afterwards, while
            // LockedFolder (Writable 0, ItemNumber 0) is deleted; the root and a missing path also
            // give false.
            Assert.False(manager.DelItem(session, "\\Site\\Locked"));
            Assert.NotNull(manager.GetItem(session, "\\Site\\Locked"));
            Assert.True(manager.DelItem(session, "\\Site\\LockedFolder"));
            Assert.False(manager.DelItem(session, "\\"));
            Assert.False(manager.DelItem(session, "\\Site\\Missing"));
        }
    }
}
