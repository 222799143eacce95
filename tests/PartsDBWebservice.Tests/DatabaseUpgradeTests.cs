using System;
using System.IO;
using System.Linq;

using Xunit;

namespace PartsDBWebservice.Tests
{
    [Collection("service")]
    public class DatabaseUpgradeTests
    {
        [Fact]
        public void RunVersionUpgradeAppliesEveryPendingVersionInTurn()
        {
            string databaseFile = upgrade("CREATE TABLE upgrade_four (id INTEGER)", true);

            // Both upgrade_four and upgrade_five exist, so both pending versions ran.
            Assert.Equal(2, ServiceFixture.query("SELECT name FROM sqlite_master WHERE name LIKE 'upgrade_%'", databaseFile).Count);
            Assert.Equal("1.0.0.5", ServiceFixture.query("SELECT Version FROM settings", databaseFile).Single()[0]);
        }

        [Fact]
        public void RunVersionUpgradeReportsAVersionThatFailed()
        {
            string databaseFile = upgrade("CREATE TABLE upgrade_four (id INTEGER", false);

            // After the failure, the stored version stays at 1.0.0.3.
            Assert.Equal("1.0.0.3", ServiceFixture.query("SELECT Version FROM settings", databaseFile).Single()[0]);
        }

        private static string upgrade(string versionFourQuery, bool upgraded)
        {
            string appdbFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appdb.xml");
            // Kept so that the file shipped with the tests can be put back afterwards.
            string shippedAppdb = File.ReadAllText(appdbFile);
            string databaseFile = Path.Combine(Path.GetTempPath(), "partsdb-upgrade-test.db3");
            // Overwriting replaces the copy left by an earlier run.
            File.Copy(ESDWebServiceSettings.LOCALDBFILEPATH_TEMPLATE, databaseFile, true);
            ServiceFixture.query("UPDATE settings SET Version = '1.0.0.3'", databaseFile);

            try
            {
                File.WriteAllText(appdbFile, "<appdb>\n" +
                    "  <version number=\"1.0.0.3\" />\n" +
                    "  <version number=\"1.0.0.4\">\n    <dbchanges><query>" + versionFourQuery + "</query></dbchanges>\n  </version>\n" +
                    "  <version number=\"1.0.0.5\">\n    <dbchanges><query>CREATE TABLE upgrade_five (id INTEGER)</query></dbchanges>\n  </version>\n" +
                    "</appdb>\n");

                // runVersionUpgrade returns true only in the case where every version's queries
                // ran.
                Assert.Equal(upgraded, AppDatabaseUpgrader.runVersionUpgrade(databaseFile));
            }
            finally
            {
                File.WriteAllText(appdbFile, shippedAppdb);
            }
            return databaseFile;
        }
    }
}
