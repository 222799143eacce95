/*
 * Evaluates one field expression against a JSON record. getJSONValue returns a literal, the first
 * match of a JSON path, or the result of a function. A function's text is split by
 * splitFunctionArguments, and each argument is read again through getJSONValue, so functions can
 * nest to any depth. evaluateFunction dispatches on the function token to string, date, encoding,
 * hashing, signing and tree-walking helpers, each of which returns text. The record index, record
 * set index and page number are passed down every call so that the index functions can report
 * them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PartsDBWebservice
{
    public partial class UtilsDataParserWebServiceJSON
    {
        /// <summary>
        /// Tokens are tried in this order, and the first token that the upper-cased name starts
        /// with wins. Of two tokens where one begins the other, whichever is listed first is taken.
        /// </summary>
        private static readonly string[] JSON_FUNCTIONS = {
            JSON_FUNCTION_CONCAT, JSON_FUNCTION_IF, JSON_FUNCTION_CALC, JSON_FUNCTION_REPLACE, JSON_FUNCTION_DATESTR_CONVERT,
            JSON_FUNCTION_DATETIME_NOW, JSON_FUNCTION_PARENT_NODE, JSON_FUNCTION_PARENT_NODE_NAME, JSON_FUNCTION_RECORD_INDEX,
            JSON_FUNCTION_PARENT_ARRAY_INDEX, JSON_FUNCTION_ARRAY_VALUE_JOIN, JSON_FUNCTION_ARRAY_LENGTH, JSON_FUNCTION_PAGE_NUMBER,
            JSON_FUNCTION_RECORD_SET_INDEX, JSON_FUNCTION_ENCODE, JSON_FUNCTION_DECODE, JSON_FUNCTION_TRIM, JSON_FUNCTION_SUBSTRING,
            JSON_FUNCTION_INDEXOF, JSON_FUNCTION_RAND, JSON_FUNCTION_LENGTH, JSON_FUNCTION_CONTROL_CHAR, JSON_FUNCTION_PAD,
            JSON_FUNCTION_HASHMAC, JSON_FUNCTION_ENCRYPT };

        /// <summary>
        /// One shared instance, used under a lock in RAND, because Random is not thread-safe.
        /// </summary>
        private static readonly Random RANDOM = new Random();

        /// <summary>
        /// Reads one value from jsonObject. With a startingLiteralChar the name is a literal, up
        /// to its closing quote where there is one. When evaluateFunctions is set, a name that
        /// starts with a function token is that function, its arguments read the same way. As a
        /// function argument (isFunctionArgument) a plain number is that number. Any other name is
        /// a JSON path giving its first match's text, "" where nothing matches. numberOfRecords is
        /// the count of matches (1 for a literal or a function); the indices are those that
        /// RECORD_INDEX, RECORD_SET_INDEX and PAGE_NUMBER give.
        /// </summary>
        public static string getJSONValue(string fieldName, JToken jsonObject, bool isFunctionArgument, string startingLiteralChar, bool evaluateFunctions,
            int recordIndex, int recordSetIndex, int pageNumber, out int numberOfRecords)
        {
            // A literal or a function counts as one record; only a path lookup changes this count.
            numberOfRecords = 1;
            if (startingLiteralChar != null)
            {
                // The literal runs up to the next quote: with "'" as the quote, "abc' rest" gives
                // "abc". With no closing quote, all of fieldName is returned.
                int closingIndex = fieldName.IndexOf(startingLiteralChar);
                return closingIndex >= 0 ? fieldName.Substring(0, closingIndex) : fieldName;
            }

            string name = fieldName.Trim();
            decimal number;
            // Only as an argument is a bare number taken as a number, so SUBSTRING's "10" means
            // ten and not a path named 10. Parsing uses the invariant culture, so "1.5" is a
            // number in any locale.
            if (isFunctionArgument && decimal.TryParse(name, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return name;
            }

            if (evaluateFunctions)
            {
                foreach (string function in JSON_FUNCTIONS)
                {
                    // Compared upper-cased, as evaluateJSONExpression finds its marker.
                    if (name.ToUpper().StartsWith(function))
                    {
                        // splitFunctionArguments treats its text as starting inside the brackets,
                        // so the token has to cover the opening character; an opening bracket left
                        // in the text would be counted as nesting.
                        List<string> arguments = splitFunctionArguments(name.Substring(function.Length));
                        return evaluateFunction(function, arguments, jsonObject, recordIndex, recordSetIndex, pageNumber);
                    }
                }
            }

            // A null record gives no matches, which means "" and a count of 0. ToString gives a
            // string value's bare text, and an object's or array's indented JSON.
            List<JToken> matches = jsonObject == null ? new List<JToken>() : jsonObject.SelectTokens(name).ToList();
            numberOfRecords = matches.Count;
            return matches.Count > 0 ? matches[0].ToString() : "";
        }

        /// <summary>
        /// Splits the text after a function token on the argument separator, outside quotes and
        /// nested brackets, up to the matching closing character.
        /// </summary>
        private static List<string> splitFunctionArguments(string text)
        {
            List<string> arguments = new List<string>();
            int depth = 0;
            int start = 0;
            // '\0' means the scan is outside any quote.
            char quote = '\0';

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quote != '\0')
                {
                    // Inside a quote, only the same quote character ends it; separators and
                    // brackets are ignored, and there is no escape.
                    quote = (c == quote) ? '\0' : quote;
                }
                else if (c == JSON_FUNCTION_ARG_LITERAL_SINGLE_QUOTE[0] || c == JSON_FUNCTION_ARG_LITERAL_DOUBLE_QUOTE[0])
                {
                    quote = c;
                }
                else if (c == JSON_FUNCTION_OPENING_CHAR[0] || c == '[')
                {
                    // Opening brackets of nested functions and '[' both deepen the nesting. ']'
                    // closes only square brackets, and a nested function's closing character is
                    // handled in the branch below.
                    depth++;
                }
                else if (c == ']')
                {
                    depth--;
                }
                else if (c == JSON_FUNCTION_CLOSING_CHAR[0] && depth-- == 0)
                {
                    arguments.Add(text.Substring(start, i - start));
                    return arguments;
                }
                else if (c == JSON_FUNCTION_ARG_SEPARATOR[0] && depth == 0)
                {
                    arguments.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }
            // Without a closing character, the rest of the text becomes the last argument. Empty
            // text, or a closing character right away, gives one empty argument.
            arguments.Add(text.Substring(start));
            return arguments;
        }

        /// <summary>
        /// An argument's value: a literal, a path or a function, read as getJSONValue reads them.
        /// </summary>
        private static string getArgumentValue(List<string> arguments, int index, JToken jsonObject, int recordIndex, int recordSetIndex, int pageNumber)
        {
            // A missing or blank argument is "", which is what lets a function give a default.
            if (index >= arguments.Count || String.IsNullOrWhiteSpace(arguments[index]))
            {
                return "";
            }
            int numberOfRecords;
            string argument;
            string startingChar = getStartingLiteralChar(arguments[index].Trim(), out argument);
            // evaluateFunctions is set here, so an argument can itself be a function, and
            // isFunctionArgument makes a bare number stand for itself.
            return getJSONValue(argument, jsonObject, true, startingChar, true, recordIndex, recordSetIndex, pageNumber, out numberOfRecords);
        }

        /// <summary>
        /// An argument word, such as an IF operator or an ENCODE type, as written without quotes.
        /// </summary>
        private static string getArgumentWord(List<string> arguments, int index, string defaultWord)
        {
            // Quotes and spaces are stripped and the word is upper-cased, so 'left' and LEFT read
            // the same. A missing or empty word gives the default.
            string word = index < arguments.Count ? arguments[index].Trim().Trim('\'', '"').Trim().ToUpper() : "";
            return word.Length > 0 ? word : defaultWord;
        }

        private static int getArgumentInt(List<string> arguments, int index, int defaultValue, JToken jsonObject, int recordIndex, int recordSetIndex, int pageNumber)
        {
            int value;
            // A value that is not a whole number, such as "2.5" or "", gives the default.
            return int.TryParse(getArgumentValue(arguments, index, jsonObject, recordIndex, recordSetIndex, pageNumber), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        private static string evaluateFunction(string function, List<string> arguments, JToken jsonObject, int recordIndex, int recordSetIndex, int pageNumber)
        {
            // Arguments are read lazily by index, so a function evaluates only the arguments it
            // uses.
            Func<int, string> argument = index => getArgumentValue(arguments, index, jsonObject, recordIndex, recordSetIndex, pageNumber);
            // The first argument is always evaluated, even for functions that ignore it. For
            // DATETIME_NOW it is the format.
            string text = argument(0);

            switch (function)
            {
                // CONCAT(value, value, ...)
                case JSON_FUNCTION_CONCAT:
                    // Every argument's value is joined in order, with empty values contributing
                    // nothing.
                    return String.Concat(Enumerable.Range(0, arguments.Count).Select(argument));

                // IF(value, operator, compared value, then, else)
                case JSON_FUNCTION_IF:
                    // Only the chosen branch is evaluated, because argument reads lazily.
                    return compareIF(text, getArgumentWord(arguments, 1, ""), argument(2)) ? argument(3) : argument(4);

                // CALC(arithmetic expression)
                case JSON_FUNCTION_CALC:
                    // The evaluated text goes to DataTable.Compute, so "2*3+1" gives "7". An
                    // expression it cannot parse throws, and the exception reaches the caller.
                    return Convert.ToString(new DataTable().Compute(text, null), CultureInfo.InvariantCulture);

                // REPLACE(text, search, replacement)
                case JSON_FUNCTION_REPLACE:
                    string search = argument(1);
                    // An empty search returns the text unchanged, because String.Replace throws on
                    // an empty old value.
                    return search.Length > 0 ? text.Replace(search, argument(2)) : text;

                // TRIM(text, LEFT | RIGHT | BOTH), BOTH by default
                case JSON_FUNCTION_TRIM:
                    string trimSide = getArgumentWord(arguments, 1, JSON_FUNCTION_TRIM_BOTH);
                    // Any word other than the left or right word trims both ends.
                    return trimSide == JSON_FUNCTION_TRIM_LEFT ? text.TrimStart() : (trimSide == JSON_FUNCTION_TRIM_RIGHT ? text.TrimEnd() : text.Trim());

                // SUBSTRING(text, start index, length), to the end without a length
                case JSON_FUNCTION_SUBSTRING:
                    int start = Math.Min(Math.Max(getArgumentInt(arguments, 1, 0, jsonObject, recordIndex, recordSetIndex, pageNumber), 0), text.Length);
                    int length = getArgumentInt(arguments, 2, text.Length - start, jsonObject, recordIndex, recordSetIndex, pageNumber);
                    // Both values are clamped to the text. With "abcdef", start 2 and length 10,
                    // the result is "cdef". Start -1 becomes 0, and start 9 becomes 6, which gives
                    // "".
                    return text.Substring(start, Math.Min(Math.Max(length, 0), text.Length - start));

                // INDEXOF(text, search), -1 where it is not found
                case JSON_FUNCTION_INDEXOF:
                    // An ordinal search; an empty search string gives "0".
                    return text.IndexOf(argument(1), StringComparison.Ordinal).ToString(CultureInfo.InvariantCulture);

                // LENGTH(text)
                case JSON_FUNCTION_LENGTH:
                    return text.Length.ToString(CultureInfo.InvariantCulture);

                // PAD(text, length, pad character, LEFT | RIGHT), LEFT by default
                case JSON_FUNCTION_PAD:
                    int padLength = getArgumentInt(arguments, 1, 0, jsonObject, recordIndex, recordSetIndex, pageNumber);
                    string padChar = argument(2);
                    // Only the first character of the pad argument is used, and an empty one pads
                    // with spaces. A length no greater than the text's leaves it unchanged.
                    char padCharacter = padChar.Length > 0 ? padChar[0] : ' ';
                    return getArgumentWord(arguments, 3, JSON_FUNCTION_PAD_LEFT) == JSON_FUNCTION_PAD_RIGHT ? text.PadRight(padLength, padCharacter) : text.PadLeft(padLength, padCharacter);

                // RECORD_INDEX(), RECORD_SET_INDEX(), PAGE_NUMBER()
                case JSON_FUNCTION_RECORD_INDEX:
                    return recordIndex.ToString(CultureInfo.InvariantCulture);
                case JSON_FUNCTION_RECORD_SET_INDEX:
                    return recordSetIndex.ToString(CultureInfo.InvariantCulture);
                case JSON_FUNCTION_PAGE_NUMBER:
                    return pageNumber.ToString(CultureInfo.InvariantCulture);

                // ARRAY_LENGTH(path): the number of tokens that the path matches
                case JSON_FUNCTION_ARRAY_LENGTH:
                    int numberOfRecords;
                    // The raw first argument is read as a path with functions turned off, so it
                    // cannot run as a function. A path with three matches gives "3", and no match
                    // gives "0".
                    getJSONValue(arguments[0], jsonObject, true, null, false, recordIndex, recordSetIndex, pageNumber, out numberOfRecords);
                    return numberOfRecords.ToString(CultureInfo.InvariantCulture);

                // ARRAY_VALUE_JOIN(path, separator): the text of every token that the path matches
                case JSON_FUNCTION_ARRAY_VALUE_JOIN:
                    // The path is the raw first argument, not evaluated; only the separator is
                    // evaluated.
                    return jsonObject == null ? "" : String.Join(argument(1), jsonObject.SelectTokens(arguments[0].Trim()).Select(token => token.ToString()));

                // PARENT_NODE(path, levels): the path read on the object that many objects up, 1 by default
                case JSON_FUNCTION_PARENT_NODE:
                    // With levels 1 this is the nearest enclosing object. The first argument is
                    // then read against that ancestor, so a path or function there sees the
                    // ancestor as its record.
                    JToken parentNode = getParent<JObject>(jsonObject, getArgumentInt(arguments, 1, 1, jsonObject, recordIndex, recordSetIndex, pageNumber));
                    return parentNode == null ? "" : getArgumentValue(arguments, 0, parentNode, recordIndex, recordSetIndex, pageNumber);

                // PARENT_NODE_NAME(levels): the name of the property that many properties up, 1 by default
                case JSON_FUNCTION_PARENT_NODE_NAME:
                    // For a record two properties deep, as in {"a":{"b":{...}}}, levels 1 gives
                    // "b" and levels 2 gives "a".
                    JProperty parentProperty = getParent<JProperty>(jsonObject, getArgumentInt(arguments, 0, 1, jsonObject, recordIndex, recordSetIndex, pageNumber)) as JProperty;
                    return parentProperty == null ? "" : parentProperty.Name;

                // PARENT_ARRAY_INDEX(levels): the index within the array that many arrays up, 1 by default
                case JSON_FUNCTION_PARENT_ARRAY_INDEX:
                    int levels = getArgumentInt(arguments, 0, 1, jsonObject, recordIndex, recordSetIndex, pageNumber);
                    JToken child = jsonObject;
                    for (JToken parent = jsonObject == null ? null : jsonObject.Parent; parent != null; child = parent, parent = parent.Parent)
                    {
                        // Only array ancestors are counted, and child tracks the branch just below
                        // the current parent. The result is the position of that branch in the
                        // array, such as "2" for an array's third element. Levels of 0 or less
                        // never reach zero, so they give "".
                        if (parent is JArray && --levels == 0)
                        {
                            return ((JArray)parent).IndexOf(child).ToString(CultureInfo.InvariantCulture);
                        }
                    }
                    return "";

                // DATESTR_CONVERT(date, from format, to format), LONG being milliseconds since EPOCH_DATE_TIME
                case JSON_FUNCTION_DATESTR_CONVERT:
                    if (String.IsNullOrWhiteSpace(text))
                    {
                        return "";
                    }
                    // With the LONG word the text is milliseconds since EPOCH_DATE_TIME. Otherwise
                    // the second argument is a .NET exact format, such as "yyyyMMdd", read as UTC.
                    // Text that does not fit throws, and the exception reaches the caller.
                    DateTime date = getArgumentWord(arguments, 1, "") == JSON_FUNCTION_DATESTR_FORMAT_LONG ?
                        EPOCH_DATE_TIME.AddMilliseconds(long.Parse(text, CultureInfo.InvariantCulture)) :
                        DateTime.ParseExact(text, argument(1), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                    // The third argument is either the LONG output word or a .NET format for the
                    // result.
                    return formatDate(date, getArgumentWord(arguments, 2, ""), argument(2));

                // DATETIME_NOW(format), in UTC
                case JSON_FUNCTION_DATETIME_NOW:
                    return formatDate(DateTime.UtcNow, getArgumentWord(arguments, 0, ""), text);

                // ENCODE(text, type) and DECODE(text, type)
                case JSON_FUNCTION_ENCODE:
                    return encode(text, getArgumentWord(arguments, 1, ""));
                case JSON_FUNCTION_DECODE:
                    return decode(text, getArgumentWord(arguments, 1, ""));

                // CONTROL_CHAR(LINE_FEED | CARRIAGE_RETURN | TAB)
                case JSON_FUNCTION_CONTROL_CHAR:
                    string kind = getArgumentWord(arguments, 0, "");
                    return kind == "LINE_FEED" ? JSON_FUNCTION_CONTROL_CHAR_LINE_FEED :
                        (kind == "CARRIAGE_RETURN" ? JSON_FUNCTION_CONTROL_CHAR_CARRIAGE_RETURN : (kind == "TAB" ? JSON_FUNCTION_CONTROL_CHAR_TAB : ""));

                // RAND(minimum, maximum): a whole number in that range, both ends included
                case JSON_FUNCTION_RAND:
                    int minimum = getArgumentInt(arguments, 0, 0, jsonObject, recordIndex, recordSetIndex, pageNumber);
                    // Without a maximum the upper bound is int.MaxValue - 1, so that maximum + 1
                    // stays in range.
                    int maximum = getArgumentInt(arguments, 1, int.MaxValue - 1, jsonObject, recordIndex, recordSetIndex, pageNumber);
                    lock (RANDOM)
                    {
                        return RANDOM.Next(minimum, maximum + 1).ToString(CultureInfo.InvariantCulture);
                    }

                // HASH_MAC(text, key, SHA1 | SHA256 | SHA512 | MD5): the keyed hash in lowercase hex
                case JSON_FUNCTION_HASHMAC:
                    return hashMAC(text, argument(1), getArgumentWord(arguments, 2, ""));

                // ENCRYPT(text, PEM key, type): base64 of the RSA encryption (RSA-SHA256, public
                // key) or of the signature (the -SIGN types, private key)
                case JSON_FUNCTION_ENCRYPT:
                    return encrypt(text, argument(1), getArgumentWord(arguments, 2, ""));
            }
            return "";
        }

        /// <summary>
        /// The operator is matched whole, so "&gt;=" is never taken for "&gt;" nor "*.*" for "*.".
        /// The number operators compare only values that are both numbers.
        /// </summary>
        private static bool compareIF(string value, string ifOperator, string comparedValue)
        {
            decimal number, comparedNumber;
            bool valueIsNumber = decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
            // The number operators compare only when both values parse. With GREATERTHAN, "10"
            // against "9.5" is true, while "abc" against "1" is false, as is any other comparison
            // involving a non-number.
            bool numbers = decimal.TryParse(comparedValue, NumberStyles.Float, CultureInfo.InvariantCulture, out comparedNumber) && valueIsNumber;

            switch (ifOperator)
            {
                case JSON_FUNCTION_IF_OPERATOR_EQUALSSTRING: return value == comparedValue;
                case JSON_FUNCTION_IF_OPERATOR_NOTEQUALSSTRING: return value != comparedValue;
                case JSON_FUNCTION_IF_OPERATOR_EQUALSNUMBER: return numbers && number == comparedNumber;
                case JSON_FUNCTION_IF_OPERATOR_NOTEQUALSNUMBER: return numbers && number != comparedNumber;
                case JSON_FUNCTION_IF_OPERATOR_GREATERTHAN: return numbers && number > comparedNumber;
                case JSON_FUNCTION_IF_OPERATOR_GREATERTHANEQUALS: return numbers && number >= comparedNumber;
                case JSON_FUNCTION_IF_OPERATOR_LESSTHAN: return numbers && number < comparedNumber;
                case JSON_FUNCTION_IF_OPERATOR_LESSTHANEQUALS: return numbers && number <= comparedNumber;
                // The string operators compare ordinally and are case-sensitive. The compared
                // value is a regular expression for REGEX, and an invalid pattern throws.
                case JSON_FUNCTION_IF_OPERATOR_STARTSWITH: return value.StartsWith(comparedValue, StringComparison.Ordinal);
                case JSON_FUNCTION_IF_OPERATOR_ENDSWITH: return value.EndsWith(comparedValue, StringComparison.Ordinal);
                case JSON_FUNCTION_IF_OPERATOR_CONTAINS: return value.Contains(comparedValue);
                case JSON_FUNCTION_IF_OPERATOR_REGEX: return Regex.IsMatch(value, comparedValue);
            }
            // An unknown or empty operator is false, which selects the else branch.
            return false;
        }

        /// <summary>
        /// The ancestor of the given type that many of them up, or null.
        /// </summary>
        private static JToken getParent<T>(JToken token, int levels) where T : JToken
        {
            // Only ancestors are counted, never the token itself. Levels of 0 or less never reach
            // zero, so they give null.
            for (JToken parent = token == null ? null : token.Parent; parent != null; parent = parent.Parent)
            {
                if (parent is T && --levels == 0)
                {
                    return parent;
                }
            }
            return null;
        }

        private static string formatDate(DateTime date, string formatWord, string format)
        {
            // The LONG output is whole milliseconds since EPOCH_DATE_TIME, truncated; anything
            // else is formatted with the given .NET format.
            return formatWord == JSON_FUNCTION_DATESTR_OUTPUT_LONG ?
                ((long)(date - EPOCH_DATE_TIME).TotalMilliseconds).ToString(CultureInfo.InvariantCulture) :
                date.ToString(format, CultureInfo.InvariantCulture);
        }

        private static string toHex(byte[] data)
        {
            // BitConverter gives "AB-CD"; the dashes are removed and the text lower-cased to give
            // "abcd".
            return BitConverter.ToString(data).Replace("-", "").ToLower();
        }

        private static string encode(string text, string type)
        {
            switch (type)
            {
                case JSON_FUNCTION_ENCODE_TYPE_XML: return System.Security.SecurityElement.Escape(text);
                // JsonConvert.ToString returns a quoted JSON string; the surrounding quotes are
                // cut off, leaving only the escaped content.
                case JSON_FUNCTION_ENCODE_TYPE_JSON: string json = JsonConvert.ToString(text); return json.Substring(1, json.Length - 2);
                case JSON_FUNCTION_ENCODE_TYPE_BASE64: return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
                case JSON_FUNCTION_ENCODE_TYPE_URL: return HttpUtility.UrlEncode(text);
                // UrlEncode writes its escapes in lower-case hex; only the escapes are
                // upper-cased, so "%2f" becomes "%2F" and all other text is left as it is.
                case JSON_FUNCTION_ENCODE_TYPE_URL_UPPERCASE: return Regex.Replace(HttpUtility.UrlEncode(text), "%[0-9a-f]{2}", escape => escape.Value.ToUpper());
                case JSON_FUNCTION_ENCODE_TYPE_SQL_SINGLE_QUOTE: return text.Replace("'", "''");
                case JSON_FUNCTION_ENCODE_TYPE_SQL_DOUBLE_QUOTE: return text.Replace("\"", "\"\"");
                // The SHA hashes are taken over the UTF-8 bytes and returned as lower-case hex.
                case JSON_FUNCTION_ENCODE_TYPE_SHA1: using (SHA1 sha1 = SHA1.Create()) return toHex(sha1.ComputeHash(Encoding.UTF8.GetBytes(text)));
                case JSON_FUNCTION_ENCODE_TYPE_SHA256: using (SHA256 sha256 = SHA256.Create()) return toHex(sha256.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
            // An unknown or empty type returns the text unchanged.
            return text;
        }

        /// <summary>
        /// The reverse of encode; a hash can't be reversed and gives "".
        /// </summary>
        private static string decode(string text, string type)
        {
            switch (type)
            {
                case JSON_FUNCTION_ENCODE_TYPE_XML: return HttpUtility.HtmlDecode(text);
                // Wrapping the text in quotes lets Json.NET parse it as a string literal, undoing
                // the JSON escaping.
                case JSON_FUNCTION_ENCODE_TYPE_JSON: return JsonConvert.DeserializeObject<string>("\"" + text + "\"");
                case JSON_FUNCTION_ENCODE_TYPE_BASE64: return Encoding.UTF8.GetString(Convert.FromBase64String(text));
                case JSON_FUNCTION_ENCODE_TYPE_URL:
                case JSON_FUNCTION_ENCODE_TYPE_URL_UPPERCASE: return HttpUtility.UrlDecode(text);
                case JSON_FUNCTION_ENCODE_TYPE_SQL_SINGLE_QUOTE: return text.Replace("''", "'");
                case JSON_FUNCTION_ENCODE_TYPE_SQL_DOUBLE_QUOTE: return text.Replace("\"\"", "\"");
                case JSON_FUNCTION_ENCODE_TYPE_SHA1:
                case JSON_FUNCTION_ENCODE_TYPE_SHA256: return "";
            }
            return text;
        }

        private static string hashMAC(string text, string key, string type)
        {
            // The key is taken as its UTF-8 bytes.
            byte[] keyData = Encoding.UTF8.GetBytes(key);
            HMAC hmac = type == JSON_FUNCTION_HASHMAC_TYPE_SHA1 ? new HMACSHA1(keyData) :
                type == JSON_FUNCTION_HASHMAC_TYPE_SHA256 ? new HMACSHA256(keyData) :
                type == JSON_FUNCTION_HASHMAC_TYPE_SHA512 ? new HMACSHA512(keyData) :
                type == JSON_FUNCTION_HASHMAC_TYPE_MD5 ? (HMAC)new HMACMD5(keyData) : null;
            // An unknown or empty type gives "".
            if (hmac == null)
            {
                return "";
            }
            using (hmac)
            {
                return toHex(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }

        private static string encrypt(string text, string pemKey, string type)
        {
            object pemObject = new PemReader(new StringReader(pemKey)).ReadObject();
            // A PEM may hold a key pair or a single key. For a pair, the half each type needs is
            // picked below; otherwise the read object is used as the key itself.
            AsymmetricCipherKeyPair keyPair = pemObject as AsymmetricCipherKeyPair;
            byte[] data = Encoding.UTF8.GetBytes(text);

            if (type == JSON_FUNCTION_ENCRYPT_TYPE_RSA_SHA256)
            {
                // RSA with OAEP padding, using SHA-256 and MGF1, encrypting with the public key.
                IBufferedCipher cipher = CipherUtilities.GetCipher("RSA/NONE/OAEPWITHSHA256ANDMGF1PADDING");
                cipher.Init(true, keyPair != null ? keyPair.Public : (AsymmetricKeyParameter)pemObject);
                return Convert.ToBase64String(cipher.DoFinal(data));
            }

            string[] signTypes = { JSON_FUNCTION_ENCRYPT_TYPE_RSA_SHA1_SIGN, JSON_FUNCTION_ENCRYPT_TYPE_RSA_SHA256_SIGN, JSON_FUNCTION_ENCRYPT_TYPE_RSA_SHA384_SIGN,
                JSON_FUNCTION_ENCRYPT_TYPE_RSA_SHA512_SIGN, JSON_FUNCTION_ENCRYPT_TYPE_RSA_MD5_SIGN };
            if (signTypes.Contains(type))
            {
                // "RSA-SHA256-SIGN" signs with "SHA256withRSA".
                ISigner signer = SignerUtilities.GetSigner(type.Split('-')[1] + "withRSA");
                signer.Init(true, keyPair != null ? keyPair.Private : (AsymmetricKeyParameter)pemObject);
                signer.BlockUpdate(data, 0, data.Length);
                return Convert.ToBase64String(signer.GenerateSignature());
            }
            // Any other type gives "".
            return "";
        }
    }
}
