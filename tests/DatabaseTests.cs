/*
 * Exercises DBManager's table helpers against a live MariaDB database. Each test writes rows
 * through the update methods, reads them back with the list, value and JSON readers, and removes
 * them again. Dispose deletes leftovers by key or name prefix, so a failed assertion leaves
 * nothing behind for the next test. xUnit builds a new instance for every test, so each test gets
 * its own DBManager from the constructor, and Dispose closes it. Being in the "service"
 * collection, these tests run one at a time with the service fixture's configuration already
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Alarm;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ProviderDispatcher.Tests
{
    /// <summary>
    /// DBManager (Evrito form) against the MariaDB named in the settings, which the service
    /// fixture has loaded (Global.InitCfg). Every row a test writes has a key starting with "T-94"
    /// or a name starting with "T-Room" and is deleted again in Dispose.
    /// </summary>
    [Collection("service")]
    public class DatabaseTests : IDisposable
    {
        /// <summary>
        /// The shared manager, built with its second argument true; the test without Evrito also
        /// uses it to read back what the other manager wrote.
        /// </summary>
        private DBManager db;

        /// <summary>
        /// The fixture argument is not used in the body; requesting it makes xUnit set up the
        /// service first, so Global.Cfg is loaded before DBName is read.
        /// </summary>
        public DatabaseTests(ServiceFixture service)
        {
            db = new DBManager(Global.Cfg.DBName, true);
        }

        public void Dispose()
        {
            // The LIKE prefixes cover every key the tests use, from T-9401 to T-9432, whether or
            // not the test got as far as removing its rows.
            db.ExecuteScalar("DELETE FROM sonderziele WHERE Telefon LIKE 'T-94%'");
            db.ExecuteScalar("DELETE FROM `X_Nurse` WHERE `telefon` LIKE 'T-94%'");
            db.ExecuteScalar("DELETE FROM do_room WHERE name LIKE 'T-Room%'");
            // With the test rooms gone, MySQL and MariaDB raise this to one past the highest
            // remaining id, so repeated runs don't keep pushing do_room ids upward.
            db.ExecuteScalar("ALTER TABLE do_room AUTO_INCREMENT = 1");
            db.ExecuteScalar("DELETE FROM paragraph WHERE name LIKE 'T-Para%'");
            // Closed only after the cleanup statements, which run through this same connection.
            db.Close();
        }

        [Fact]
        public void RowsAreInsertedUpdatedListedSetAndRemoved()
        {
            // A null index means insert; the array fills Telefon, RufZiel, Codewort and Deaktiv in
            // that order, as the read-back below confirms.
            Assert.True(db.UpdateSonderzielTable(null, new[] { "T-9401", "Station 1", "Code", "0" }, false));
            // The old key as index updates that row, including the key itself, from T-9401 to
            // T-9402; the double quotes in the name test escaping on the way in.
            Assert.True(db.UpdateSonderzielTable("T-9401", new[] { "T-9402", "Station \"2\"", "Code2", "1" }, false));
            // The list is flat: the named columns of each matching row, one value after another.
            Assert.Equal(new List<string> { "T-9402", "Station \"2\"", "Code2", "1" },
                db.GetODBCTableAsList("Telefon LIKE 'T-94%'", "Telefon,RufZiel,Codewort,Deaktiv", "sonderziele"));
            // Each JSON row holds the two columns, then the first function name wrapped around the
            // key, the key twice, then the second function name; embedded quotes come back
            // JSON-escaped.
            Assert.Contains("[\"T-9402\",\"Station \\\"2\\\"\",\"getRow(T-9402)\",\"T-9402\",\"T-9402\",\"removeRow\"]",
                db.GetTableAsJSON("Telefon,RufZiel", "sonderziele", "getRow", "removeRow", true, ref db));
            // Even an int column is returned as its text, here "1".
            Assert.Equal("1", db.GetODBCValue("Deaktiv", "sonderziele", "int", "Telefon='T-9402'"));

            // SetODBCValue writes the value as an escaped SQL literal: it must come back unchanged.
            string odd = "It's \"new\" \\ \r\n\t\b";
            // The value mixes a single quote, double quotes, a backslash, CR, LF, tab and
            // backspace, which are the characters EscapeMySQL rewrites.
            db.SetODBCValue("RufZiel", "sonderziele", "string", "Telefon='T-9402'", odd);
            Assert.Equal(odd, db.GetODBCValue("RufZiel", "sonderziele", "string", "Telefon='T-9402'"));

            // A date is written in the form MySQL reads, whatever the culture; NULL reads as the default.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE formats dates day-first with dots, so the later assertion fails if the write
            // used the current culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                db.SetODBCValue("RufZiel", "sonderziele", "datetime", "Telefon='T-9402'", new DateTime(2026, 12, 14, 15, 30, 0));
            }
            finally
            {
                // Restored in finally so that a throwing write doesn't leave the thread in de-DE
                // for later code.
                Thread.CurrentThread.CurrentCulture = culture;
            }
            Assert.Equal("2026-12-14 15:30:00", db.GetODBCValue("RufZiel", "sonderziele", "string", "Telefon='T-9402'"));
            // The generic overload runs a whole query; SELECT NULL yields no value, which reads as
            // default(int), 0.
            Assert.Equal(0, db.GetODBCValue<int>("SELECT NULL"));

            // The first removal deletes the row and returns true; the second finds nothing and
            // returns false.
            Assert.True(db.RemoveFromSonderzieleTable("T-9402"));
            Assert.False(db.RemoveFromSonderzieleTable("T-9402"));

            // do_room: the key comes from the table (auto increment), not from the caller.
            Assert.True(db.Updatedo_roomTable(null, new[] { "1", "T-Room", "0", "EG" }, false));
            // ExecuteScalar returns an object; the id is turned into text for the WHERE clauses
            // and the expected list below.
            string id = Convert.ToString(db.ExecuteScalar("SELECT id FROM do_room WHERE name='T-Room'"));
            // Here the array fills zone_id, name, one_way_audio and description, while the index
            // names the auto-increment id.
            Assert.True(db.Updatedo_roomTable(id, new[] { "2", "T-Room a", "1", "OG" }, false));
            Assert.Equal(new List<string> { id, "2", "T-Room a", "1", "OG" },
                db.GetODBCTableAsList("id=" + id, "id,zone_id,name,one_way_audio,description", "do_room"));
            Assert.True(db.RemoveFromdo_roomTable(id));
            Assert.Equal("0", db.ExecuteScalar("SELECT COUNT(*) FROM do_room WHERE id=" + id));
        }

        [Fact]
        public void ManagerWithoutEvritoWritesAndListsThroughItsOwnConnection()
        {
            // A second manager built with false; it is closed in finally, because Dispose only
            // closes db.
            DBManager plain = new DBManager(Global.Cfg.DBName, false);
            try
            {
                Assert.True(plain.UpdateSonderzielTable(null, new[] { "T-9431", "Station 1", "Code", "0" }, false));
                Assert.True(plain.UpdateSonderzielTable("T-9431", new[] { "T-9432", "Station 2", "Code", "1" }, false));
                // isNew with the key of an existing row is refused: it returns false, and the row
                // keeps "Station 2".
                Assert.False(plain.UpdateSonderzielTable("T-9432", new[] { "T-9432", "Other", "Other", "0" }, true));
                Assert.Equal("Station 2", db.GetODBCValue("RufZiel", "sonderziele", "string", "Telefon='T-9432'"));

                // Inserted directly in SQL: the literal's doubled backslash is stored as one,
                // giving say "hi" \ there.
                db.ExecuteScalar("INSERT INTO paragraph (name, value) VALUES ('T-Para', 'say \"hi\" \\\\ there')");
                // With empty arguments, the JSON's data array lists paragraph rows with the name
                // at index 1 and the value at index 2; the stored double quotes come back as
                // single quotes.
                JObject json = JObject.Parse(plain.GetTableAsJSON("", "", "", "", false, ref plain));
                Assert.Contains(json["data"], row => (string)row[1] == "T-Para" && (string)row[2] == "say 'hi' \\ there");
            }
            finally
            {
                plain.Close();
            }
        }

        [Fact]
        public void NurseRowsAreWrittenWithAndWithoutKontakte()
        {
            // The same sequence runs twice: with three columns and kontakte false, then with four
            // columns and kontakte true.
            foreach (bool kontakte in new[] { false, true })
            {
                string[] row = kontakte ? new[] { "T-9411", "Berta", "0", "300;301" } : new[] { "T-9411", "Anna", "0" };
                string[] changed = kontakte ? new[] { "T-9412", "Berta C", "1", "302" } : new[] { "T-9412", "Anna B", "1" };

                Assert.True(db.UpdateX_Nurse(null, row, false, kontakte));
                Assert.True(db.UpdateX_Nurse("T-9411", changed, false, kontakte));
                // isNew with the now-existing key T-9412 is refused, as it is for sonderziele.
                Assert.False(db.UpdateX_Nurse("T-9412", row, true, kontakte));
                // The first pass never writes kontakte, so the column reads as an empty string
                // there.
                Assert.Equal(new List<string> { "T-9412", changed[1], "1", kontakte ? "302" : "" },
                    db.GetODBCTableAsList("`telefon` LIKE 'T-94%'", "`telefon`,`name`,`sammelfax`,`kontakte`", "`X_Nurse`"));
                // Removing the row at the end of each pass lets the second pass insert T-9411
                // again.
                Assert.True(db.RemoveFromX_Nurse("T-9412"));
            }
        }

        [Fact]
        public void IsNewRefusesAnExistingKeyAndLeavesTheRow()
        {
            Assert.True(db.UpdateSonderzielTable(null, new[] { "T-9421", "Station 1", "Code", "0" }, false));

            // With the index of an existing row, isNew refuses; without an index the duplicate key fails.
            Assert.False(db.UpdateSonderzielTable("T-9421", new[] { "T-9421", "Other", "Other", "1" }, true));
            Assert.False(db.UpdateSonderzielTable(null, new[] { "T-9421", "Other", "Other", "1" }, true));
            // An index that is not there is a new row, isNew or not.
            Assert.True(db.UpdateSonderzielTable("T-9429", new[] { "T-9422", "Station 2", "Code", "0" }, true));

            // Only the two accepted rows exist, and T-9421 keeps its first values; the ORDER BY
            // travels in the condition text so the keys come back sorted.
            Assert.Equal(new List<string> { "T-9421", "Station 1", "T-9422", "Station 2" },
                db.GetODBCTableAsList("Telefon LIKE 'T-94%' ORDER BY Telefon", "Telefon,RufZiel", "sonderziele"));
        }

        [Fact]
        public void EscapesRewriteTheirSpecialCharacters()
        {
            // Backspace, tab, LF, CR, double quote, single quote and backslash each become a
            // backslash plus a letter or the character itself, while the form feed passes through
            // unchanged.
            Assert.Equal("a\\b\\t\\n\\r\\\"\\'\\\\z\f", DBManager.EscapeMySQL("a\b\t\n\r\"'\\z\f"));
            Assert.Equal("\\\\\\\"\\b\\t\\n\\f\\r\\u0001\\u00e9\\u007f~'", DBManager.EncodeJsString("\\\"\b\t\n\f\r\u0001\u00e9\u007f~'"));
        }
    }
}
