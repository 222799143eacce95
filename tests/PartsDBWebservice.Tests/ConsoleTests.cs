using System.IO;
using System.Linq;

using Xunit;

namespace PartsDBWebservice.Tests
{
    [Collection("service")]
    public class ConsoleTests
    {
        private ServiceFixture fixture;

        public ConsoleTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void StartCreatesTheDatabaseFromTheTemplateAndServesTheLoginPageGzipped()
        {
            Assert.True(fixture.databaseCreated);

            HttpReply reply = ServiceFixture.send("GET", ServiceFixture.UI_URL + "login");

            Assert.Equal(200, reply.status);
            Assert.Equal("gzip", reply.contentEncoding);
            Assert.Contains("LORLEZO.partsdb_addon_connector.loginUser(event)", reply.body);
        }

        [Fact]
        public void AuthAcceptsOnlyTheConsoleUserAndPassword()
        {
            HttpReply right = ServiceFixture.send("GET", ServiceFixture.UI_URL + "auth", null, ServiceFixture.basicAuthorization("admin", "secret"));
            HttpReply wrong = ServiceFixture.send("GET", ServiceFixture.UI_URL + "auth", null, ServiceFixture.basicAuthorization("admin", "guess"));

            Assert.Equal(1, (int)right.json["resultStatus"]);
            Assert.Equal(9, (int)wrong.json["resultStatus"]);
            Assert.Equal("An error occurred when trying to obtain Authenticate User data due to invalid credientials being given.", (string)wrong.json["message"]);
        }

        [Fact]
        public void SettingsPageNeedsTheSessionCookie()
        {
            HttpReply withCookie = ServiceFixture.send("GET", ServiceFixture.UI_URL + "settings", null, null, ServiceFixture.SESSION_COOKIE);
            HttpReply withoutCookie = ServiceFixture.send("GET", ServiceFixture.UI_URL + "settings");

            Assert.Contains("value=\"brand.user\"", withCookie.body);
            // The API URL is shown as it was saved, so saving the page again keeps its protocol.
            Assert.Contains("value=\"http://localhost:8090/\"", withCookie.body);
            Assert.Contains("Your session has expired", withoutCookie.body);
            Assert.DoesNotContain("brand.user", withoutCookie.body);
        }

        [Fact]
        public void SaveWritesTheSettingsTableAndReloadsThem()
        {
            try
            {
                HttpReply reply = ServiceFixture.saveSettings(ServiceFixture.settingsForm(logDateFormat: "yyyy-MM-dd HH:mm:ss"));

                Assert.Equal(1, (int)reply.json["resultStatus"]);
                Assert.Equal("yyyy-MM-dd HH:mm:ss", ServiceFixture.query("SELECT WebServiceLogDateFormat FROM settings").Single()[0]);
                Assert.Equal("yyyy-MM-dd HH:mm:ss", ESDWebServiceSettings.WEBSERVICE_DATE_LOG_FORMAT);
                Assert.Equal("localhost:8090/", ESDWebServiceSettings.WEB_SERVICE_PARTSDB_URL_DOMAIN);
                Assert.Equal("http://", ESDWebServiceSettings.WEB_SERVICE_PARTSDB_URL_PROTOCOL);
            }
            finally
            {
                ServiceFixture.saveSettings(ServiceFixture.settingsForm());
            }
        }

        [Fact]
        public void SaveRefusesAPortThatIsNotANumberAndWritesNothing()
        {
            object[] before = ServiceFixture.query("SELECT * FROM settings").Single();

            HttpReply reply = ServiceFixture.saveSettings(ServiceFixture.settingsForm(hostPort: "80a1", logDateFormat: "HH:mm"));

            Assert.Equal(11, (int)reply.json["resultStatus"]);
            Assert.Equal(before, ServiceFixture.query("SELECT * FROM settings").Single());
        }

        [Fact]
        public void SaveReadsAGzippedRequestBody()
        {
            HttpReply reply = ServiceFixture.send("POST", ServiceFixture.UI_URL + "settings", ServiceFixture.settingsForm(), null, ServiceFixture.SESSION_COOKIE, true);

            Assert.Equal(1, (int)reply.json["resultStatus"]);
        }

        [Fact]
        public void AssetsComeOnlyFromTheUIAssetsFolder()
        {
            HttpReply script = ServiceFixture.send("GET", ServiceFixture.UI_URL + "assets/script.js");

            Assert.Equal(200, script.status);
            Assert.Equal("application/javascript", script.contentType);
            Assert.Contains("saveSettings", script.body);
            Assert.True(File.Exists(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "appdb.xml")));
            Assert.Equal(404, ServiceFixture.send("GET", ServiceFixture.UI_URL + "assets/..%2Fappdb.xml").status);
        }
    }
}
