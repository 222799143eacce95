/*
 * Calls the parser's record-adding methods directly on hand-built JSON. The three lastKey
 * references carry the previous record's keys from one call to the next, and the maker test relies
 * on them to spot a repeated ID. The model test sets static settings, namely the code and name
 * paths and the attribute profile, and the parser reads these while building one model per year.
 * Those settings stay set for the rest of the process.
 */
using System.Collections.Generic;

using EcommerceStandardsDocuments;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PartsDBWebservice.Tests
{
    [Collection("service")]
    public class RecordParserTests
    {
        [Fact]
        public void AddMakerRecordToListSkipsARepeatedID()
        {
            List<ESDRecordMaker> makers = new List<ESDRecordMaker>();
            // Shared across the loop, so each call sees the keys left by the call before it.
            string lastKey = "", lastKey2 = "", lastKey3 = "";
            JArray records = JArray.Parse("[{\"ID\":\"1\",\"Make\":\"Ford\"},{\"ID\":\"1\",\"Make\":\"Ford\"},{\"ID\":\"2\",\"Make\":\"Holden\"}]");

            for (int i = 0; i < records.Count; i++)
            {
                ESDRecordParser.addMakerRecordToList(records[i], i + 1, 0, i, 1, ref lastKey, ref lastKey2, ref lastKey3, makers, new HashSet<string>(), new JObject());
            }

            // The second record repeats ID 1 right after the first, so it is skipped and only two
            // makers are added.
            Assert.Equal(new[] { "Ford-1", "Holden-2" }, makers.ConvertAll(maker => maker.makerSearchCode));
        }

        [Fact]
        public void AddMakerModelYearRecordToDictionaryMakesOneModelPerYearWithTheConfiguredPaths()
        {
            Dictionary<string, ESDRecordMakerModel> models = new Dictionary<string, ESDRecordMakerModel>();
            string lastKey = "", lastKey2 = "", lastKey3 = "";
            JToken vehicle = JToken.Parse("{\"VehicleID\":\"V1\",\"MakeID\":\"1\",\"Model\":\"Falcon\",\"YearFrom\":2014,\"YearTo\":2016,\"Detail\":{\"Series\":\"FG X\"},\"Country\":\"AU\"}");
            // A dotted path reaches into the nested Detail object.
            ESDWebServiceSettings.WEB_SERVICE_PARTSDB_MODEL_CODE_JSON_PATH = "Detail.Series";
            // The leading single quote makes the name literal text; {modelYear} is then filled
            // with each year, giving "Falcon 2015" for 2015.
            ESDWebServiceSettings.WEB_SERVICE_PARTSDB_MODEL_NAME_JSON_PATH = "'Falcon {modelYear}";
            // The profile lists the attributes to read; here Country is read as a string.
            ESDWebServiceSettings.modelAttributeProfile.attributes = new[] { new ESDRecordAttribute() { keyAttributeID = "Country", dataType = "STRING" } };

            ESDRecordParser.addMakerModelYearRecordToDictionary(vehicle, 1, 0, 0, 1, ref lastKey, ref lastKey2, ref lastKey3, models, new HashSet<string>(), new JObject());

            // YearFrom 2014 to YearTo 2016 gives one model for each year, keyed VehicleID-year.
            Assert.Equal(new[] { "V1-2014", "V1-2015", "V1-2016" }, models.Keys);
            Assert.Equal("FG X", models["V1-2015"].modelCode);
            Assert.Equal("Falcon 2015", models["V1-2015"].name);
            // The release date is noon UTC on 1 January of the model year, in milliseconds:
            // 1420070400 seconds plus 43200, times 1000.
            Assert.Equal(1420113600000, models["V1-2015"].releasedDate);
            // Each year's model gets its own attribute list, filled from the record's Country
            // field.
            Assert.Equal("AU", models["V1-2016"].attributes[0].stringValue);
        }
    }
}
