using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;

namespace PartsDBWebservice
{
    public partial class UtilsDataParserWebServiceJSON
    {
        /// <summary>
        /// Reads one value: a literal when startingLiteralChar is given (up to its closing quote
        /// where there is one), else a JSON path on jsonObject giving its first match's text, ""
        /// where nothing matches. numberOfRecords is the count of matches.
        /// </summary>
        public static string getJSONValue(string fieldName, JToken jsonObject, bool isFunctionArgument, string startingLiteralChar, bool evaluateFunctions,
            int recordIndex, int recordSetIndex, int pageNumber, out int numberOfRecords)
        {
            if (startingLiteralChar != null)
            {
                numberOfRecords = 1;
                int closingIndex = fieldName.IndexOf(startingLiteralChar);
                return closingIndex >= 0 ? fieldName.Substring(0, closingIndex) : fieldName;
            }

            List<JToken> matches = jsonObject == null ? new List<JToken>() : jsonObject.SelectTokens(fieldName.Trim()).ToList();
            numberOfRecords = matches.Count;
            return matches.Count > 0 ? matches[0].ToString() : "";
        }
    }
}
