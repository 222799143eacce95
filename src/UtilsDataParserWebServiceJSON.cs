/*
 * Reads single field values out of JSON records for a web-service data parser and defines the
 * keyword, operator and option strings that its expression functions are named by. The string,
 * decimal, int and long getters share one path: they strip an optional leading quote with
 * getStartingLiteralChar, then pass the remaining name, the quote, the record index, result-set
 * index and page number to getJSONValue, and throw away the record count it reports. The number
 * getters turn blank or unconvertible text into a fallback value. evaluateJSONExpression sends
 * only the text after a marker through that same path, and getRequestParams builds a fresh nonce
 * with the current time.
 */
using System;

using System.Web;
using System.Security.Cryptography;

using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PartsDBWebservice{
    public partial class UtilsDataParserWebServiceJSON
    {
        #region "public static constants"

        /// <summary>
        /// Each function keyword carries its opening parenthesis, so one matched string covers both
        /// the function name and the start of its argument list.
        /// </summary>
        public const string JSON_FUNCTION_CONCAT = "CONCAT(";
        public const string JSON_FUNCTION_IF = "IF(";
        public const string JSON_FUNCTION_CALC = "CALC(";
        public const string JSON_FUNCTION_REPLACE = "REPLACE(";
        public const string JSON_FUNCTION_DATESTR_CONVERT = "DATESTR_CONVERT(";
        public const string JSON_FUNCTION_DATETIME_NOW = "DATETIME_NOW(";
        public const string JSON_FUNCTION_PARENT_NODE = "PARENT_NODE(";
        public const string JSON_FUNCTION_PARENT_NODE_NAME = "PARENT_NODE_NAME(";
        public const string JSON_FUNCTION_RECORD_INDEX = "RECORD_INDEX(";
        public const string JSON_FUNCTION_PARENT_ARRAY_INDEX = "PARENT_ARRAY_INDEX(";
        public const string JSON_FUNCTION_ARRAY_VALUE_JOIN = "ARRAY_VALUE_JOIN(";
        public const string JSON_FUNCTION_ARRAY_LENGTH = "ARRAY_LENGTH(";
        public const string JSON_FUNCTION_PAGE_NUMBER = "PAGE_NUMBER(";
        public const string JSON_FUNCTION_RECORD_SET_INDEX = "RECORD_SET_INDEX(";
        public const string JSON_FUNCTION_ENCODE = "ENCODE(";
        public const string JSON_FUNCTION_DECODE = "DECODE(";
        public const string JSON_FUNCTION_TRIM = "TRIM(";
        public const string JSON_FUNCTION_SUBSTRING = "SUBSTRING(";
        public const string JSON_FUNCTION_INDEXOF = "INDEXOF(";
        public const string JSON_FUNCTION_RAND = "RAND(";
        public const string JSON_FUNCTION_LENGTH = "LENGTH(";
        public const string JSON_FUNCTION_CONTROL_CHAR = "CONTROL_CHAR(";
        public const string JSON_FUNCTION_PAD = "PAD(";
        public const string JSON_FUNCTION_HASHMAC = "HASH_MAC(";
        public const string JSON_FUNCTION_ENCRYPT = "ENCRYPT(";

        public const string JSON_FUNCTION_OPENING_CHAR = "(";
        public const string JSON_FUNCTION_CLOSING_CHAR = ")";

        public const string JSON_FUNCTION_ARG_SEPARATOR = ",";
        /// <summary>
        /// The two quote characters let getStartingLiteralChar tell a quoted argument from a plain
        /// field name.
        /// </summary>
        public const string JSON_FUNCTION_ARG_LITERAL_SINGLE_QUOTE = "'";
        public const string JSON_FUNCTION_ARG_LITERAL_DOUBLE_QUOTE = "\"";

        /// <summary>
        /// The array holds the same twelve operator strings as the constants below; the S and N
        /// suffixes split string comparison from numeric comparison for equality and inequality.
        /// </summary>
        public static readonly string[] JSON_FUNCTION_IF_OPERATORS = { "==S", "==N", "!=S", "!=N", ">", ">=", "<", "<=", ".*", "*.", "*.*", "REGEX" };
        public const string JSON_FUNCTION_IF_OPERATOR_EQUALSSTRING = "==S";
        public const string JSON_FUNCTION_IF_OPERATOR_EQUALSNUMBER = "==N";
        public const string JSON_FUNCTION_IF_OPERATOR_NOTEQUALSSTRING = "!=S";
        public const string JSON_FUNCTION_IF_OPERATOR_NOTEQUALSNUMBER = "!=N";
        public const string JSON_FUNCTION_IF_OPERATOR_GREATERTHAN = ">";
        public const string JSON_FUNCTION_IF_OPERATOR_GREATERTHANEQUALS = ">=";
        public const string JSON_FUNCTION_IF_OPERATOR_LESSTHAN = "<";
        public const string JSON_FUNCTION_IF_OPERATOR_LESSTHANEQUALS = "<=";
        public const string JSON_FUNCTION_IF_OPERATOR_STARTSWITH = ".*";
        public const string JSON_FUNCTION_IF_OPERATOR_ENDSWITH = "*.";
        public const string JSON_FUNCTION_IF_OPERATOR_CONTAINS = "*.*";
        public const string JSON_FUNCTION_IF_OPERATOR_REGEX = "REGEX";

        public const string JSON_FUNCTION_DATESTR_OUTPUT_LONG = "LONG";
        /// <summary>
        /// Unix epoch at midnight UTC; it is static but not readonly, so it can be reassigned at
        /// run time.
        /// </summary>
        public static DateTime EPOCH_DATE_TIME = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public const string JSON_FUNCTION_DATESTR_FORMAT_LONG = "LONG";

        public const string JSON_FUNCTION_ENCODE_TYPE_XML = "XML";
        public const string JSON_FUNCTION_ENCODE_TYPE_JSON = "JSON";
        public const string JSON_FUNCTION_ENCODE_TYPE_BASE64 = "BASE64";
        public const string JSON_FUNCTION_ENCODE_TYPE_URL = "URL";
        public const string JSON_FUNCTION_ENCODE_TYPE_SQL_SINGLE_QUOTE = "SQL_SINGLE_QUOTE";
        public const string JSON_FUNCTION_ENCODE_TYPE_SQL_DOUBLE_QUOTE = "SQL_DOUBLE_QUOTE";
        public const string JSON_FUNCTION_ENCODE_TYPE_URL_UPPERCASE = "URL_UPPERCASE";

        public const string JSON_FUNCTION_ENCODE_TYPE_SHA1 = "SHA1";
        public const string JSON_FUNCTION_ENCODE_TYPE_SHA256 = "SHA256";

        public const string JSON_FUNCTION_TRIM_LEFT = "LEFT";
        public const string JSON_FUNCTION_TRIM_RIGHT = "RIGHT";
        public const string JSON_FUNCTION_TRIM_BOTH = "BOTH";

        public const string JSON_FUNCTION_PAD_LEFT = "LEFT";
        public const string JSON_FUNCTION_PAD_RIGHT = "RIGHT";

        public const string JSON_FUNCTION_CONTROL_CHAR_LINE_FEED = "\n";
        public const string JSON_FUNCTION_CONTROL_CHAR_CARRIAGE_RETURN = "\r";
        public const string JSON_FUNCTION_CONTROL_CHAR_TAB = "\t";

        public const string JSON_FUNCTION_HASHMAC_TYPE_SHA1 = "SHA1";
        public const string JSON_FUNCTION_HASHMAC_TYPE_SHA256 = "SHA256";
        public const string JSON_FUNCTION_HASHMAC_TYPE_SHA512 = "SHA512";
        public const string JSON_FUNCTION_HASHMAC_TYPE_MD5 = "MD5";

        public const string JSON_FUNCTION_ENCRYPT_TYPE_RSA_SHA256 = "RSA-SHA256";
        public const string JSON_FUNCTION_ENCRYPT_TYPE_RSA_SHA1_SIGN = "RSA-SHA1-SIGN";
        public const string JSON_FUNCTION_ENCRYPT_TYPE_RSA_SHA256_SIGN = "RSA-SHA256-SIGN";
        public const string JSON_FUNCTION_ENCRYPT_TYPE_RSA_SHA384_SIGN = "RSA-SHA384-SIGN";
        public const string JSON_FUNCTION_ENCRYPT_TYPE_RSA_SHA512_SIGN = "RSA-SHA512-SIGN";
        public const string JSON_FUNCTION_ENCRYPT_TYPE_RSA_MD5_SIGN = "RSA-MD5-SIGN";

        public const string REQUEST_PARAMETER_NAME_NONCE = "nonce";
        public const string REQUEST_PARAMETER_NAME_DATETIMENOW_UTC_UNIX = "datetimenow_utc_unix";
        public const string REQUEST_PARAMETER_NAME_REQUEST_URL = "request_url";
        public const string JSON_RECORD_SET_PATH_DELIMITER = "--UNION--";

        /// <summary>
        /// evaluateJSONExpression upper-cases the text before it searches, and this marker has no
        /// lowercase letters, so the marker is found in any letter case.
        /// </summary>
        public const string JSON_STRING_EXPRESSION_IDENTIFIER = "==JSON-FUNC-EVAL==";

        #endregion

        #region "public methods"

        /// <summary>
        /// A null, empty or whitespace name returns "" without reading jsonObject. Any other name
        /// is passed on with its leading quote split off, and the method returns whatever string
        /// getJSONValue gives back.
        /// </summary>
        public static string getRecordFieldValueString(string fieldName, JToken jsonObject, int recordIndex, int resultSetIndex, int pageNumber)
        {
            if (!String.IsNullOrWhiteSpace(fieldName))
            {
                // The -1 is only a starting value for the out argument; the record count
                // getJSONValue reports is not used.
                int numberOfRecords = -1;
                string fieldName_exclude_starting_char;
                // For example, "'abc" gives the quote "'" and the name "abc", while "abc" gives
                // null and leaves the name unchanged.
                string fieldName_starting_char = getStartingLiteralChar(fieldName, out fieldName_exclude_starting_char);
                return getJSONValue(fieldName_exclude_starting_char, jsonObject, false, fieldName_starting_char, true, recordIndex, resultSetIndex, pageNumber, out numberOfRecords);
            }
            return "";
        }

        /// <summary>
        /// Convenience overload that uses result set 0 and page 1.
        /// </summary>
        public static string getRecordFieldValueString(string fieldName, JToken jsonObject, int recordIndex)
        {
            return getRecordFieldValueString(fieldName, jsonObject, recordIndex, 0, 1);
        }

        /// <summary>
        /// Returns defaultValue in three cases: the name is blank, the looked-up text is blank, or
        /// the text does not convert. For example, "12.5" gives 12.5m, and "abc" gives
        /// defaultValue.
        /// </summary>
        public static decimal getRecordFieldValueDecimal(string fieldName, JToken jsonObject, int recordIndex, decimal defaultValue, int resultSetIndex, int pageNumber)
        {
            int numberOfRecords = -1;
            decimal fieldValue = defaultValue;

            if (!String.IsNullOrWhiteSpace(fieldName))
            {
                string fieldName_exclude_starting_char;
                string fieldName_starting_char = getStartingLiteralChar(fieldName, out fieldName_exclude_starting_char);
                string fieldValue_str = getJSONValue(fieldName_exclude_starting_char, jsonObject, false, fieldName_starting_char, true, recordIndex, resultSetIndex, pageNumber, out numberOfRecords);

                if (!String.IsNullOrWhiteSpace(fieldValue_str))
                {
                    try
                    {
                        // Convert.ToDecimal(string) parses with the current thread culture, so the
                        // decimal separator it accepts depends on that culture. The empty catch
                        // absorbs format and overflow errors, so fieldValue keeps the default.
                        fieldValue = Convert.ToDecimal(fieldValue_str);
                    }
                    catch
                    {
                    }
                }
            }
            return fieldValue;
        }

        /// <summary>
        /// Convenience overload that uses result set 0 and page 1 and keeps the caller's default.
        /// </summary>
        public static decimal getRecordFieldValueDecimal(string fieldName, JToken jsonObject, int recordIndex, decimal defaultValue)
        {
            return getRecordFieldValueDecimal(fieldName, jsonObject, recordIndex, defaultValue, 0, 1);
        }

        /// <summary>
        /// There is no caller-supplied default here, so a blank name, blank text or failed
        /// conversion all give 0, which cannot be told apart from a real zero.
        /// </summary>
        public static int getRecordFieldValueInt(string fieldName, JToken jsonObject, int recordIndex, int resultSetIndex, int pageNumber)
        {
            int numberOfRecords = -1;
            int fieldValue = 0;

            if (!String.IsNullOrWhiteSpace(fieldName))
            {
                string fieldName_exclude_starting_char;
                string fieldName_starting_char = getStartingLiteralChar(fieldName, out fieldName_exclude_starting_char);
                string fieldValue_str = getJSONValue(fieldName_exclude_starting_char, jsonObject, false, fieldName_starting_char, true, recordIndex, resultSetIndex, pageNumber, out numberOfRecords);

                if (!String.IsNullOrWhiteSpace(fieldValue_str))
                {
                    try
                    {
                        // Convert.ToInt32(string) accepts only integer text, so "3.7" throws and
                        // yields 0. "3000000000" overflows Int32 and also yields 0.
                        fieldValue = Convert.ToInt32(fieldValue_str);
                    }
                    catch
                    {
                    }
                }
            }

            return fieldValue;
        }

        /// <summary>
        /// Convenience overload that uses result set 0 and page 1.
        /// </summary>
        public static int getRecordFieldValueInt(string fieldName, JToken jsonObject, int recordIndex)
        {
            return getRecordFieldValueInt(fieldName, jsonObject, recordIndex, 0, 1);
        }

        /// <summary>
        /// Works like the int getter but converts to 64 bits, so "3000000000" succeeds here.
        /// Failures still fall back to 0.
        /// </summary>
        public static long getRecordFieldValueLong(string fieldName, JToken jsonObject, int recordIndex, int resultSetIndex, int pageNumber)
        {
            int numberOfRecords = -1;
            long fieldValue = 0;

            if (!String.IsNullOrWhiteSpace(fieldName))
            {
                string fieldName_exclude_starting_char;
                string fieldName_starting_char = getStartingLiteralChar(fieldName, out fieldName_exclude_starting_char);
                string fieldValue_str = getJSONValue(fieldName_exclude_starting_char, jsonObject, false, fieldName_starting_char, true, recordIndex, resultSetIndex, pageNumber, out numberOfRecords);

                if (!String.IsNullOrWhiteSpace(fieldValue_str))
                {
                    try
                    {
                        // Decimal text such as "3.7" is still rejected by Convert.ToInt64 and
                        // leaves 0.
                        fieldValue = Convert.ToInt64(fieldValue_str);
                    }
                    catch
                    {
                    }
                }
            }

            return fieldValue;
        }

        /// <summary>
        /// Convenience overload that uses result set 0 and page 1.
        /// </summary>
        public static long getRecordFieldValueLong(string fieldName, JToken jsonObject, int recordIndex)
        {
            return getRecordFieldValueLong(fieldName, jsonObject, recordIndex, 0, 1);
        }

        /// <summary>
        /// Returns the leading quote character, or null when there is none, and gives back the name
        /// without that one character. fieldName must be non-null and at least one character long,
        /// because Substring(0, 1) throws otherwise; the callers in this class make sure of that by
        /// checking for whitespace first.
        /// </summary>
        public static string getStartingLiteralChar(string fieldName, out string fieldNameExcludingStartingChar)
        {
            string starting_char = null;
            fieldNameExcludingStartingChar = fieldName;

            // The single quote is checked before the double quote. Only the first character is
            // removed, so a closing quote stays: "'abc'" gives "abc'".
            if (fieldName.Substring(0, JSON_FUNCTION_ARG_LITERAL_SINGLE_QUOTE.Length) == JSON_FUNCTION_ARG_LITERAL_SINGLE_QUOTE)
            {
                starting_char = JSON_FUNCTION_ARG_LITERAL_SINGLE_QUOTE;
                fieldNameExcludingStartingChar = fieldNameExcludingStartingChar.Substring(JSON_FUNCTION_ARG_LITERAL_SINGLE_QUOTE.Length);
            }
            else if (fieldName.Substring(0, JSON_FUNCTION_ARG_LITERAL_DOUBLE_QUOTE.Length) == JSON_FUNCTION_ARG_LITERAL_DOUBLE_QUOTE)
            {
                starting_char = JSON_FUNCTION_ARG_LITERAL_DOUBLE_QUOTE;
                fieldNameExcludingStartingChar = fieldNameExcludingStartingChar.Substring(JSON_FUNCTION_ARG_LITERAL_DOUBLE_QUOTE.Length);
            }
            return starting_char;
        }
        
        /// <summary>
        /// Splits text at the first occurrence of the marker. Everything before the marker is kept
        /// exactly as written; everything after it is trimmed and evaluated as a field name. Text
        /// without the marker comes back unchanged, and a null text throws.
        /// </summary>
        public static string evaluateJSONExpression(string text, JToken jsonObject, int recordIndex, int resultSetIndex, int pageNumber)
        {
            int index = text.ToUpper().IndexOf(JSON_STRING_EXPRESSION_IDENTIFIER);
            
            if (index >= 0)
            {
                // For example, "Total: ==json-func-eval== 'x" becomes "Total: " followed by the
                // looked-up value of "'x". If nothing follows the marker, the trimmed name is
                // blank, so only the prefix is returned.
                return text.Substring(0, index) + getRecordFieldValueString(text.Substring(index + JSON_STRING_EXPRESSION_IDENTIFIER.Length).Trim(), jsonObject, recordIndex, resultSetIndex, pageNumber);
            }
            return text;
        }

        /// <summary>
        /// Builds a new object on every call, so each request gets its own nonce: a GUID written as
        /// 32 hex digits with no hyphens, using the "N" format. The timestamp is the number of
        /// milliseconds since the Unix epoch in UTC, stored as a string.
        /// </summary>
        public static JObject getRequestParams()
        {
            JObject request_params = new JObject();
            request_params.Add(REQUEST_PARAMETER_NAME_NONCE, Guid.NewGuid().ToString("N"));
            request_params.Add(REQUEST_PARAMETER_NAME_DATETIMENOW_UTC_UNIX, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString());
            return request_params;
        }

        #endregion
    }
}
