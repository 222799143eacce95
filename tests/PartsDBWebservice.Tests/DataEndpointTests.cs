/*
 * Drives the running service over HTTP GETs on the ESD URL, then checks each JSON reply and, for
 * cache calls, the rows written to the local SQLite database. xUnit builds a new instance of this
 * class for every test, so the constructor runs before each one. It restores the API's sample data
 * and saves the default settings, because the fixture, and the service state behind it, are shared
 * by the whole "service" collection. removeApiRecord drops a record from the API data so a later
 * cache call can show rows being inactivated. Tests that change settings or static values restore
 * them in finally.
 */
using System.Collections.Generic;
using System.Linq;

using EcommerceStandardsDocuments;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PartsDBWebservice.Tests
{
    [Collection("service")]
    public class DataEndpointTests
    {
        /// <summary>
        /// Shared across the collection; it holds the API data that removeApiRecord edits.
        /// </summary>
        private ServiceFixture fixture;

        public DataEndpointTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
            // Earlier tests may have removed records from the API data, so every test starts from
            // the full sample file again.
            fixture.resetApiData();
            // Puts back the default console settings in case an earlier test left a changed one
            // saved.
            ServiceFixture.saveSettings(ServiceFixture.settingsForm());
        }

        /// <summary>
        /// Sends a GET with no body to ESD_URL plus the call path, adding an Authorization header
        /// only when one is given, and parses the body as JSON. JObject.Parse throws if the reply
        /// is not JSON.
        /// </summary>
        private static JObject get(string call, string authorization = null)
        {
            return ServiceFixture.send("GET", ServiceFixture.ESD_URL + call, null, authorization).json;
        }

        private void removeApiRecord(string arrayName, string field, string value)
        {
            // First throws if no record in the array has that value, and only the first match is
            // removed. The whole in-memory document is then rewritten to the data file that the
            // API server was given at startup.
            fixture.apiData[arrayName].First(record => (string)record[field] == value).Remove();
            fixture.writeApiData();
        }

        [Fact]
        public void WebServiceStatus()
        {
            JObject reply = get("data/webservice_status");

            // These tests take 1 as the status of a call that succeeded.
            Assert.Equal(1, (int)reply["resultStatus"]);
            Assert.Equal("Web Service Status data has been successfully been obtained.", (string)reply["message"]);
        }

        [Fact]
        public void CacheMakersReturnsTheMakers()
        {
            JObject reply = get("cache/makers");

            Assert.Equal(1, (int)reply["resultStatus"]);
            // makerSearchCode joins the make name and its ID, for example Ford with ID 1 gives
            // "Ford-1".
            Assert.Equal(new[] { "Ford-1", "Holden-2", "Toyota-3" }, reply["dataRecords"].Select(maker => (string)maker["makerSearchCode"]));
        }

        [Fact]
        public void CacheMakerModelsStoresAModelPerYearAndInactivatesOnesThatLeft()
        {
            JObject reply = get("cache/maker_models");

            Assert.Equal(1, (int)reply["resultStatus"]);
            // Keys are VehicleID-year, one for each year of a vehicle's range. For example, V100
            // gives three keys, 2014 to 2016, and V200 gives two, 2018 and 2019.
            Assert.Equal(new[] { "V100-2014", "V100-2015", "V100-2016", "V200-2018", "V200-2019" }, reply["dataRecords"].Select(model => (string)model["keyMakerModelID"]));
            // The name comes from the default "Model" path and the code from the "Series" path in
            // settingsForm.
            Assert.Contains(new object[] { "V200-2019", "Commodore", "ZB", "Y" }, ServiceFixture.query("SELECT KeyMakerModelID, name, modelCode, IsActive FROM maker_model"));
            // Each model year also gets its Country attribute row.
            Assert.Contains(new object[] { "V100-2014", "Country", "AU", "Y" }, ServiceFixture.query("SELECT KeyMakerModelID, KeyAttributeID, StringValue, IsActive FROM model_attribute_value"));

            // After V200 leaves the API data, a second cache call must still succeed.
            removeApiRecord("Vehicles", "VehicleID", "V200");
            Assert.Equal(1, (int)get("cache/maker_models")["resultStatus"]);

            // Single shows that the row is kept and marked "N", not deleted; its attribute row is
            // marked the same way.
            Assert.Equal("N", ServiceFixture.query("SELECT IsActive FROM maker_model WHERE KeyMakerModelID = 'V200-2019'").Single()[0]);
            Assert.Equal("N", ServiceFixture.query("SELECT IsActive FROM model_attribute_value WHERE KeyMakerModelID = 'V200-2019'").Single()[0]);
            // Models still returned by the API stay active.
            Assert.Equal("Y", ServiceFixture.query("SELECT IsActive FROM maker_model WHERE KeyMakerModelID = 'V100-2014'").Single()[0]);
        }

        [Fact]
        public void CacheMakerModelsReadsAPathSettingWrittenAsAnExpression()
        {
            try
            {
                // The name path is evaluated as an expression. For V100-2015, Model "Falcon" is
                // joined with the year put in for '{modelYear}' and with the IF result: Country
                // equals 'AU' as a string, so 'AUS' is used instead of 'Import', giving "Falcon
                // 2015 AUS".
                ServiceFixture.saveSettings(ServiceFixture.settingsForm(modelNamePath: "CONCAT(Model, ' ', '{modelYear}', ' ', IF(Country, ==S, 'AU', 'AUS', 'Import'))"));

                JObject reply = get("cache/maker_models");

                // The expression's result is both returned in the reply and stored in maker_model.
                Assert.Equal("Falcon 2015 AUS", (string)reply["dataRecords"].Single(model => (string)model["keyMakerModelID"] == "V100-2015")["name"]);
                Assert.Equal("Falcon 2015 AUS", ServiceFixture.query("SELECT name FROM maker_model WHERE KeyMakerModelID = 'V100-2015'").Single()[0]);
            }
            finally
            {
                // Later tests in the collection expect the plain "Model" name path.
                ServiceFixture.saveSettings(ServiceFixture.settingsForm());
            }
        }

        [Fact]
        public void CacheMakerModelMappingsReturnsTheMappingsUnderEachCachedModel()
        {
            get("cache/maker_models");

            // Relies on the maker_models call just before it, so the mappings have stored models
            // to sit under.
            JObject reply = get("cache/maker_model_mappings");

            Assert.Equal(1, (int)reply["resultStatus"]);
            // Flattens each mapping to "model product quantity" so that whole rows can be matched
            // as strings.
            List<string> mappings = reply["dataRecords"].Select(mapping => mapping["keyMakerModelID"] + " " + mapping["keyProductID"] + " " + (decimal)mapping["quantity"]).ToList();
            // The sample data yields eight vehicle-product mappings across the cached model years.
            Assert.Equal(8, mappings.Count);
            Assert.Contains("V100-2015 P-1001 2", mappings);
            Assert.Contains("V200-2019 P-2001 4", mappings);
        }

        [Fact]
        public void CacheCategoriesStoresCategoriesAndProductsAndInactivatesOnesThatLeft()
        {
            JObject reply = get("cache/categories");

            Assert.Equal(1, (int)reply["resultStatus"]);
            // Each category in the reply lists the product IDs linked to it, in this order for C2.
            Assert.Equal(new[] { "P-1001", "P-2001" }, reply["dataRecords"].Single(category => (string)category["keyCategoryID"] == "C2")["keyProductIDs"].Select(id => (string)id));
            // C2 is stored as a child of C1 and is active.
            Assert.Contains(new object[] { "C2", "Brake Pads", "C1", "Y" }, ServiceFixture.query("SELECT keyCategoryID, name, keyCategoryParentID, isActive FROM category"));
            Assert.Contains(new object[] { "C3", "P-1002", "Y" }, ServiceFixture.query("SELECT keyCategoryID, keyProductID, isActive FROM category_product"));

            // Both the category and its product links are removed, so the second cache call finds
            // neither.
            removeApiRecord("Categories", "CategoryID", "C3");
            removeApiRecord("CategoryProducts", "CategoryID", "C3");
            Assert.Equal(1, (int)get("cache/categories")["resultStatus"]);

            // As with models, the rows stay in place and are only marked "N".
            Assert.Equal("N", ServiceFixture.query("SELECT isActive FROM category WHERE keyCategoryID = 'C3'").Single()[0]);
            Assert.Equal("N", ServiceFixture.query("SELECT isActive FROM category_product WHERE keyCategoryID = 'C3'").Single()[0]);
        }

        [Fact]
        public void CategoryImportSavesWithoutDataFieldsAndWithAFieldThatTheStatementsSet()
        {
            // The record sets only the key and the name.
            ESDRecordCategory[] records = { new ESDRecordCategory() { keyCategoryID = "C9", name = "Filters" } };
            // The data fields list names isActive and createdDateTime, although the record gives
            // neither a value.
            Dictionary<string, string> configs = new Dictionary<string, string>() { { ESDocumentConstants.CONFIG_DATA_FIELDS, "name,isActive,createdDateTime" } };

            // The first import runs without configs. The second runs over the row it stored and
            // adds the data fields list.
            Assert.Equal(1, new ESDDataImportCategory(new ESDocumentCategory() { dataRecords = records }, "PARTIAL").runImport().resultStatus);
            Assert.Equal(1, new ESDDataImportCategory(new ESDocumentCategory() { dataRecords = records, configs = configs }, "PARTIAL").runImport().resultStatus);

            // isActive reads "Y" even though the record never set it.
            Assert.Equal(new object[] { "Filters", "Y" }, ServiceFixture.query("SELECT name, isActive FROM category WHERE keyCategoryID = 'C9'").Single());
        }

        [Fact]
        public void MakerModelImportRunsAgainOverAStoredAttributeWithoutAString()
        {
            // The attribute carries only a number, so its StringValue is stored as NULL.
            ESDRecordAttributeValue doors = new ESDRecordAttributeValue() { keyAttributeID = "Doors", numberValue = 4 };
            ESDRecordMakerModel model = new ESDRecordMakerModel() { keyMakerModelID = "V900-2020", name = "Ute", attributes = new List<ESDRecordAttributeValue>() { doors } };
            ESDocumentMakerModel document = new ESDocumentMakerModel() { dataRecords = new[] { model }, configs = new Dictionary<string, string>() { { ESDocumentConstants.CONFIG_DATA_FIELDS, "name" } } };

            Assert.Equal(1, new ESDDataImportMakerModel(document, "PARTIAL").runImport().resultStatus);
            // The same document is imported a second time, over the attribute row that the first
            // run stored.
            Assert.Equal(1, new ESDDataImportMakerModel(document, "PARTIAL").runImport().resultStatus);

            // Single shows that exactly one NULL-string row for the model exists after both runs,
            // and that it is active.
            Assert.Equal("Y", ServiceFixture.query("SELECT IsActive FROM model_attribute_value WHERE KeyMakerModelID = 'V900-2020' AND StringValue IS NULL").Single()[0]);
        }

        [Fact]
        public void CacheKeyLookUpsReadWhatTheImportsWrote()
        {
            get("cache/maker_models");
            get("cache/categories");
            // P-1002's only category link is removed, so after the next cache call its link is
            // inactive rather than gone.
            removeApiRecord("CategoryProducts", "ProductNr", "P-1002");
            get("cache/categories");

            Dictionary<string, int> keyCategoryIDs;
            Dictionary<string, List<string>> activeProductCategories, allProductCategories;
            Dictionary<string, int> keyMakerModelIDs;
            // Each lookup returns a status document and fills its out dictionary from the stored
            // rows.
            Assert.Equal(1, ESDDataImportCategory.getCategoryKeyIDs(out keyCategoryIDs).resultStatus);
            // With true, only active links are read; with false, inactive ones are included as
            // well.
            Assert.Equal(1, ESDDataImportCategory.getProductCategoriesKeyIDs(out activeProductCategories, true).resultStatus);
            Assert.Equal(1, ESDDataImportCategory.getProductCategoriesKeyIDs(out allProductCategories, false).resultStatus);
            Assert.Equal(1, ESDDataImportMakerModel.getMakerModelKeyIDs(out keyMakerModelIDs).resultStatus);

            Assert.Contains("C2", keyCategoryIDs.Keys);
            Assert.Equal(new[] { "C2" }, activeProductCategories["P-2001"]);
            // The inactive link hides P-1002 from the active lookup, while the full lookup below
            // still maps it to C3.
            Assert.DoesNotContain("P-1002", activeProductCategories.Keys);
            Assert.Equal(new[] { "C3" }, allProductCategories["P-1002"]);
            Assert.Contains("V100-2014", keyMakerModelIDs.Keys);
        }

        [Fact]
        public void DataRequestsNeedTheConsoleCredentialsWhenSettingsRequireThem()
        {
            try
            {
                ServiceFixture.saveSettings(ServiceFixture.settingsForm(requireAuthentication: "Y"));

                JObject without = get("data/webservice_status");
                // The same user and password that settingsForm saves for the console.
                JObject with = get("data/webservice_status", ServiceFixture.basicAuthorization("admin", "secret"));

                // A request without credentials gets status 9 and the invalid-credentials message,
                // while the authorized one succeeds.
                Assert.Equal(9, (int)without["resultStatus"]);
                Assert.Equal("An error occurred when trying to obtain Web Service Status data due to invalid credientials being given.", (string)without["message"]);
                Assert.Equal(1, (int)with["resultStatus"]);
            }
            finally
            {
                ServiceFixture.saveSettings(ServiceFixture.settingsForm());
            }
        }

        [Fact]
        public void AWrongPartsDBPasswordGivesTheLoginFailure()
        {
            // The timeout is a static setting shared by the whole process, so it is saved here and
            // restored in finally.
            long sessionTimeout = ESDWebServiceSettings.WEB_SERVICE_PARTSDB_SESSION_TIMEOUT_SECONDS;
            try
            {
                // A session already open would be reused; without a timeout every call logs in.
                ESDWebServiceSettings.WEB_SERVICE_PARTSDB_SESSION_TIMEOUT_SECONDS = -1;
                // Only the PartsDB password differs from the defaults.
                ServiceFixture.saveSettings(ServiceFixture.settingsForm(partsDBPassword: "wrong"));

                JObject reply = get("cache/makers");

                Assert.Equal(ESDocument.DOCUMENT_RESULT_PROCESSING_ERROR, (int)reply["resultStatus"]);
                // The API's HTTP 401 error text is passed through into the reply message.
                Assert.Contains("(401) Unauthorized", (string)reply["message"]);
            }
            finally
            {
                ServiceFixture.saveSettings(ServiceFixture.settingsForm());
                ESDWebServiceSettings.WEB_SERVICE_PARTSDB_SESSION_TIMEOUT_SECONDS = sessionTimeout;
            }
        }
    }
}
