/*
 * Evaluates expressions of the JSON field language against one record and compares the string
 * result. evaluate passes the Territory model with record index 4, record set index 2 and page
 * number 3, which the index functions echo back. Expressions name the record's fields directly,
 * quote literals in single quotes, nest functions inside one another and take bare words such as
 * LEFT, LONG or XML as mode arguments. The ENCRYPT test builds a fresh RSA key pair and checks the
 * results with BouncyCastle itself.
 */
using System;
using System.IO;
using System.Text;

using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Xunit;

namespace PartsDBWebservice.Tests
{
    public class JSONExpressionTests
    {
        /// <summary>
        /// The second model of a vehicle's array, read as record 4 of record set 2 on page 3.
        /// </summary>
        private static readonly JToken RECORD = JObject.Parse(
            "{\"Vehicle\":{\"Make\":\"Ford\",\"Models\":[{\"Name\":\"Falcon\"},{\"Name\":\"Territory\",\"Code\":\"sz\",\"Qty\":\"12\",\"Tags\":[\"a\",\"b\",\"c\"]}]}}")
            .SelectToken("Vehicle.Models[1]");

        private static string evaluate(string expression)
        {
            // The last three arguments are the record index, the record set index and the page
            // number, which RECORD_INDEX, RECORD_SET_INDEX and PAGE_NUMBER return.
            return UtilsDataParserWebServiceJSON.getRecordFieldValueString(expression, RECORD, 4, 2, 3);
        }

        /// <summary>
        /// Positions count from zero. For "Territory", SUBSTRING(Name, 2, 3) takes "rri" from index
        /// 2, and INDEXOF finds "it" at 4. PAD fills on the left by default. CALC evaluates the
        /// built "12*2+1" to 25.
        /// </summary>
        [Theory]
        [InlineData("CONCAT(Name, '-', Code)", "Territory-sz")]
        [InlineData("REPLACE(Name, 'rr', 'R')", "TeRitory")]
        [InlineData("TRIM(' x ', LEFT)", "x ")]
        [InlineData("TRIM(' x ', RIGHT)", " x")]
        [InlineData("TRIM(' x ')", "x")]
        [InlineData("SUBSTRING(Name, 2, 3)", "rri")]
        [InlineData("SUBSTRING(Name, 5)", "tory")]
        [InlineData("INDEXOF(Name, 'it')", "4")]
        [InlineData("LENGTH(Name)", "9")]
        [InlineData("PAD(Qty, 5, '0')", "00012")]
        [InlineData("PAD(Qty, 4, '*', RIGHT)", "12**")]
        [InlineData("CALC(CONCAT(Qty, '*2+1'))", "25")]
        [InlineData("CONCAT('a', CONTROL_CHAR(TAB), 'b')", "a\tb")]
        public void TextFunctions(string expression, string expected)
        {
            Assert.Equal(expected, evaluate(expression));
        }

        [Fact]
        public void EvaluateJSONExpressionFillsAURLWithAFunction()
        {
            JObject requestParams = JObject.Parse("{\"BrandID\":\"7\"}");

            // Text before the ==JSON-FUNC-EVAL== marker is kept as it is, and the rest is
            // evaluated with BrandID read from the request parameters, giving "B-7".
            Assert.Equal("Vehicles?Key=B-7", UtilsDataParserWebServiceJSON.evaluateJSONExpression("Vehicles?Key===JSON-FUNC-EVAL==CONCAT('B-', BrandID)", requestParams, 0, 0, 1));
        }

        /// <summary>
        /// ==N and !=N compare as numbers, so "12" equals "12.0", while ==S and !=S compare the
        /// text. The cases fit .* as starts-with, *. as ends-with and *.* as contains, since
        /// "Territory" ends in "ory", not "rri".
        /// </summary>
        [Theory]
        [InlineData("IF(Qty, ==N, '12.0', 'yes', 'no')", "yes")]
        [InlineData("IF(Qty, ==S, '12.0', 'yes', 'no')", "no")]
        [InlineData("IF(Qty, !=N, '12.0', 'yes', 'no')", "no")]
        [InlineData("IF(Qty, !=S, '12.0', 'yes', 'no')", "yes")]
        [InlineData("IF(Qty, >, 9, 'yes', 'no')", "yes")]
        [InlineData("IF(Qty, >, 12, 'yes', 'no')", "no")]
        [InlineData("IF(Qty, >=, 12, 'yes', 'no')", "yes")]
        [InlineData("IF(Qty, <, 12, 'yes', 'no')", "no")]
        [InlineData("IF(Qty, <=, 12, 'yes', 'no')", "yes")]
        [InlineData("IF(Name, .*, 'Terr', 'yes', 'no')", "yes")]
        [InlineData("IF(Name, *., 'rri', 'yes', 'no')", "no")]
        [InlineData("IF(Name, *.*, 'rri', 'yes', 'no')", "yes")]
        [InlineData("IF(Code, REGEX, '^[a-z]+$', 'yes', 'no')", "yes")]
        public void IfWithEachOperator(string expression, string expected)
        {
            Assert.Equal(expected, evaluate(expression));
        }

        [Theory]
        [InlineData("RECORD_INDEX()", "4")]
        [InlineData("RECORD_SET_INDEX()", "2")]
        [InlineData("PAGE_NUMBER()", "3")]
        [InlineData("ARRAY_LENGTH(Tags[*])", "3")]
        [InlineData("ARRAY_VALUE_JOIN(Tags[*], '|')", "a|b|c")]
        [InlineData("PARENT_NODE(Make)", "Ford")]
        [InlineData("PARENT_NODE_NAME()", "Models")]
        [InlineData("PARENT_NODE_NAME(2)", "Vehicle")]
        [InlineData("PARENT_ARRAY_INDEX()", "1")]
        public void IndicesArraysAndParentsOfARecordInsideAnArray(string expression, string expected)
        {
            Assert.Equal(expected, evaluate(expression));
        }

        [Fact]
        public void DatesConvertBetweenFormatsAndLong()
        {
            // LONG means milliseconds since the Unix epoch, with the date read as UTC: 2020-01-01
            // is 1577836800 seconds, and adding 86400 + 10800 + 240 + 5 gives 1577934245, then
            // times 1000.
            Assert.Equal("1577934245000", evaluate("DATESTR_CONVERT('2020-01-02 03:04:05', 'yyyy-MM-dd HH:mm:ss', LONG)"));
            Assert.Equal("02/01/2020 03:04", evaluate("DATESTR_CONVERT('1577934245000', LONG, 'dd/MM/yyyy HH:mm')"));
            // The result has to fall within the five seconds before the check.
            Assert.InRange(long.Parse(evaluate("DATETIME_NOW(LONG)")), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 5000, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            Assert.Equal(DateTime.UtcNow.Year.ToString(), evaluate("DATETIME_NOW('yyyy')"));
        }

        /// <summary>
        /// URL encoding writes a space as "+" and uses lowercase hex by default, while
        /// URL_UPPERCASE gives "%2F". The SQL modes double the quote character. Hashes come back as
        /// lowercase hex, and HASH_MAC takes the message, the key and the algorithm, in that order.
        /// </summary>
        [Theory]
        [InlineData("ENCODE('<a&b>', XML)", "&lt;a&amp;b&gt;")]
        [InlineData("DECODE('&lt;a&amp;b&gt;', XML)", "<a&b>")]
        [InlineData("ENCODE(CONCAT('say', CONTROL_CHAR(LINE_FEED), '\"hi\"'), JSON)", "say\\n\\\"hi\\\"")]
        [InlineData("DECODE('say\\n', JSON)", "say\n")]
        [InlineData("ENCODE('abc', BASE64)", "YWJj")]
        [InlineData("DECODE('YWJj', BASE64)", "abc")]
        [InlineData("ENCODE('a b/c', URL)", "a+b%2fc")]
        [InlineData("ENCODE('a b/c', URL_UPPERCASE)", "a+b%2Fc")]
        [InlineData("DECODE('a+b%2Fc', URL)", "a b/c")]
        [InlineData("ENCODE(\"it's\", SQL_SINGLE_QUOTE)", "it''s")]
        [InlineData("ENCODE('say \"hi\"', SQL_DOUBLE_QUOTE)", "say \"\"hi\"\"")]
        [InlineData("ENCODE('abc', SHA1)", "a9993e364706816aba3e25717850c26c9cd0d89d")]
        [InlineData("ENCODE('abc', SHA256)", "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad")]
        [InlineData("HASH_MAC('The quick brown fox jumps over the lazy dog', 'key', MD5)", "80070713463e7749b90c2dc24911e275")]
        [InlineData("HASH_MAC('The quick brown fox jumps over the lazy dog', 'key', SHA1)", "de7c9b85b8b78aa6bc8a7a36f70a90701c9db4d9")]
        [InlineData("HASH_MAC('The quick brown fox jumps over the lazy dog', 'key', SHA256)", "f7bc83f430538424b13298e6aa6fb143ef4d59a14946175997479dbc2d1a3cd8")]
        [InlineData("HASH_MAC('The quick brown fox jumps over the lazy dog', 'key', SHA512)", "b42af09057bac1e2d41708e48a902e09b5ff7f12ab428a4fe86653c73dd248fb82f948a549f7b791a5b41915ee4d1ec3935357e4e2317250d0372afa2ebeeb3a")]
        public void EncodingsAndKeyedHashes(string expression, string expected)
        {
            Assert.Equal(expected, evaluate(expression));
        }

        [Fact]
        public void EncryptSignsWithThePrivateKeyAndEncryptsWithThePublicKey()
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair keyPair = generator.GenerateKeyPair();
            // Writes a key as PEM text; given the whole key pair, PemWriter writes the private
            // key.
            Func<object, string> pem = key =>
            {
                StringWriter writer = new StringWriter();
                new PemWriter(writer).WriteObject(key);
                return writer.ToString();
            };
            // The second argument of ENCRYPT names the record field that holds the PEM key.
            JObject keys = new JObject() { { "private", pem(keyPair) }, { "public", pem(keyPair.Public) } };
            byte[] message = Encoding.UTF8.GetBytes("order 42");

            // The result is Base64. RSA-SHA256-SIGN signs with the private key, and RSA-SHA256
            // encrypts with the public key.
            byte[] signature = Convert.FromBase64String(UtilsDataParserWebServiceJSON.getRecordFieldValueString("ENCRYPT('order 42', private, RSA-SHA256-SIGN)", keys, 0));
            byte[] encrypted = Convert.FromBase64String(UtilsDataParserWebServiceJSON.getRecordFieldValueString("ENCRYPT('order 42', public, RSA-SHA256)", keys, 0));

            ISigner verifier = SignerUtilities.GetSigner("SHA256withRSA");
            verifier.Init(false, keyPair.Public);
            verifier.BlockUpdate(message, 0, message.Length);
            Assert.True(verifier.VerifySignature(signature));
            // Decrypting with OAEP SHA-256 padding and the private key only recovers the text if
            // ENCRYPT used the same padding.
            IBufferedCipher cipher = CipherUtilities.GetCipher("RSA/NONE/OAEPWITHSHA256ANDMGF1PADDING");
            cipher.Init(false, keyPair.Private);
            Assert.Equal("order 42", Encoding.UTF8.GetString(cipher.DoFinal(encrypted)));
        }
    }
}
