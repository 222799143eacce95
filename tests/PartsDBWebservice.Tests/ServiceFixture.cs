/*
 * Sets up the state shared by the "service" collection. The API server runs on a background thread
 * over a temp JSON data file, the Windows service runs in-process through TestService, and the
 * console settings are saved through its settings page. Tests reach everything through send, which
 * sends HTTP requests and decodes replies, and query, which reads the SQLite database.
 * Parallelization is off for the whole assembly, so tests that share the ports, files and static
 * settings run one at a time. Dispose only stops the service; the API thread is a background
 * thread and ends with the process.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

using Newtonsoft.Json.Linq;
using PartsDBApi;
using PartsDBWebservice;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PartsDBWebservice.Tests
{
    public class TestService : ESDWebService
    {
        /// <summary>
        /// OnStart and OnStop are protected on ServiceBase, so this subclass exposes them to the
        /// fixture.
        /// </summary>
        public void Start() { OnStart(null); }
        public void Stop() { OnStop(); }
    }

    public class HttpReply
    {
        public int status;
        public string contentType;
        public string contentEncoding;
        public string body;
        /// <summary>
        /// The body is parsed again on each access, and parsing throws if it is not JSON.
        /// </summary>
        public JObject json { get { return JObject.Parse(body); } }
    }

    /// <summary>
    /// Starts the PARts DB API stand-in on its sample data and the service on a machine without
    /// app.db3, then sets the console's user and the API settings through the console.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public const string UI_URL = "http://localhost:8081/ui/";
        public const string ESD_URL = "http://localhost:8081/esd/";
        public const string API_PORT = "8090";
        /// <summary>
        /// The console's session cookie holds Base64 of the admin:secret credentials that
        /// settingsForm saves.
        /// </summary>
        public static readonly string SESSION_COOKIE = "partsdba=" + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:secret"));

        public readonly string apiDataFile = Path.Combine(Path.GetTempPath(), "partsdb-api-test-data.json");
        /// <summary>
        /// True when starting the service created the database file that the constructor had just
        /// deleted.
        /// </summary>
        public readonly bool databaseCreated;
        public JObject apiData;
        private TestService service = new TestService();

        public ServiceFixture()
        {
            File.Delete(ESDWebServiceSettings.LOCALDBFILEPATH);
            resetApiData();
            // The API server takes its port and data file as arguments; as a background thread it
            // does not keep the test process alive.
            new Thread(() => PartsDBApiServer.Main(new[] { API_PORT, apiDataFile })) { IsBackground = true }.Start();
            service.Start();
            // Read right after start, before any request has been made.
            databaseCreated = File.Exists(ESDWebServiceSettings.LOCALDBFILEPATH);
            // A new database has an empty user and password.
            send("POST", UI_URL + "settings", settingsForm(), null, "partsdba=Og==");
        }

        public void resetApiData()
        {
            // The sample file is read from the test output directory, and the data file is written
            // again so both copies agree.
            apiData = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-data.json")));
            writeApiData();
        }

        public void writeApiData()
        {
            File.WriteAllText(apiDataFile, apiData.ToString());
        }

        public void Dispose()
        {
            service.Stop();
        }

        /// <summary>
        /// Each optional parameter overrides one form field, and all others keep the values the
        /// tests expect. The URL templates carry a ==JSON-FUNC-EVAL== expression for the brand ID.
        /// </summary>
        public static string settingsForm(string requireAuthentication = "N", string partsDBPassword = "brand.pass", string hostPort = "8081", string logDateFormat = "dd/MM/yyyy HH:mm:ss", string modelNamePath = "Model")
        {
            string brandExpression = "==JSON-FUNC-EVAL==BrandID";
            Dictionary<string, string> form = new Dictionary<string, string>()
            {
                { "host_url", "http://localhost" }, { "host_port", hostPort }, { "user_name", "admin" }, { "password", "secret" },
                { "require_authentication", requireAuthentication }, { "log_date_format", logDateFormat },
                { "WebServicePartsDBURL", "http://localhost:" + API_PORT + "/" }, { "WebServicePartsDBBrandID", "7" },
                { "WebServicePartsDBUser", "brand.user" }, { "WebServicePartsDBPW", partsDBPassword },
                { "WebServicePartsDBURLGetMakers", "Makes" },
                { "WebServicePartsDBURLGetMakerModels", "Vehicles?BrandID=" + brandExpression },
                { "WebServicePartsDBURLGetMakerModelProducts", "VehicleProducts?BrandID=" + brandExpression },
                { "WebServicePartsDBURLGetCategories", "Categories?BrandID=" + brandExpression },
                { "WebServicePartsDBURLGetCategoryProducts", "CategoryProducts?BrandID=" + brandExpression },
                { "WebServicePartsDBModelNameJSONPath", modelNamePath }, { "WebServicePartsDBModelCodeJSONPath", "Series" },
                { "WebServicePartsDBModelSearchCodeJSONPath", "VehicleID" }, { "WebServicePartsDBModelGroupClassJSONPath", "BodyType" }
            };
            // Only the values are URL-encoded, since the keys contain no special characters; the
            // pairs are joined with "&".
            return string.Join("&", form.Select(field => field.Key + "=" + HttpUtility.UrlEncode(field.Value)));
        }

        public static HttpReply saveSettings(string form)
        {
            // Posts with the admin:secret session cookie, which only works once the constructor's
            // first save has set those credentials.
            return send("POST", UI_URL + "settings", form, null, SESSION_COOKIE);
        }

        public static string basicAuthorization(string userName, string password)
        {
            return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));
        }

        public static byte[] gzip(byte[] data)
        {
            MemoryStream compressed = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable; disposing the GZipStream first writes the
            // gzip footer, so ToArray returns complete data.
            using (GZipStream gzStream = new GZipStream(compressed, CompressionMode.Compress, true))
            {
                gzStream.Write(data, 0, data.Length);
            }
            return compressed.ToArray();
        }

        public static HttpReply send(string method, string url, string body = null, string authorization = null, string cookie = null, bool gzipBody = false)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            if (authorization != null) request.Headers[HttpRequestHeader.Authorization] = authorization;
            if (cookie != null) request.Headers[HttpRequestHeader.Cookie] = cookie;
            // A body is always sent as form data, compressed first when gzipBody is set.
            if (body != null)
            {
                request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
                byte[] data = Encoding.UTF8.GetBytes(body);
                data = gzipBody ? gzip(data) : data;
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(data, 0, data.Length);
                }
            }

            HttpWebResponse response;
            try
            {
                // GetResponse throws on error status codes. The filter takes the error response,
                // so its status and body still come back, while failures with no response, such as
                // a refused connection, propagate.
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            {
                MemoryStream raw = new MemoryStream();
                // The whole body is buffered before decoding, so the response can be disposed once
                // the reply is built.
                response.GetResponseStream().CopyTo(raw);
                string encoding = response.Headers[HttpResponseHeader.ContentEncoding];
                Stream bodyStream = new MemoryStream(raw.ToArray());
                // Only an exact "gzip" Content-Encoding is decompressed; any other body is read as
                // it is.
                if (encoding == "gzip")
                {
                    bodyStream = new GZipStream(bodyStream, CompressionMode.Decompress);
                }
                return new HttpReply() { status = (int)response.StatusCode, contentType = response.ContentType, contentEncoding = encoding, body = new StreamReader(bodyStream).ReadToEnd() };
            }
        }

        public static List<object[]> query(string sql, string databaseFile = null)
        {
            List<object[]> rows = new List<object[]>();
            // Reads the service's own database unless a file path is given.
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + (databaseFile ?? ESDWebServiceSettings.LOCALDBFILEPATH)))
            {
                connection.Open();
                SQLiteDataReader reader = new SQLiteCommand(sql, connection).ExecuteReader();
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    // GetValues fills the row with the raw column values, so tests compare them as
                    // objects such as "Y" strings.
                    reader.GetValues(row);
                    rows.Add(row);
                }
                reader.Close();
            }
            return rows;
        }
    }

    /// <summary>
    /// Ties the "service" collection name used by the test classes to one shared ServiceFixture
    /// instance.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
