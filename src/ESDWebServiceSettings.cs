/*
 * Loads, saves and creates the service's local SQLite settings database, and holds the loaded
 * values in static fields that the rest of the service reads. loadWebServiceSettings reads the
 * first settings row into those fields, splits the remote API URL into protocol and domain, then
 * fills the shared modelAttributeProfile with active attributes. saveWebServiceSettings updates
 * the stored row and then calls loadWebServiceSettings, so a successful save takes effect in
 * memory straight away. createWebServiceDatabase copies a template file into place when no
 * database exists, and checkRequestCredentials compares a request's Basic header against the
 * loaded login.
 */
using System;
using System.IO;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Text;

using System.ServiceModel;
using System.ServiceModel.Web;

using System.Data;
using System.Data.SQLite;

using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.ServiceModel.Channels;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


using EcommerceStandardsDocuments;


namespace PartsDBWebservice
{
    public class ESDWebServiceSettings
    {
        /// <summary>
        /// Name of the cookie the web service issues.
        /// </summary>
        public const string WEB_SERVICE_COOKIE_NAME = "partsdba";

        public static readonly string WEBSERVICE_URL_DIRECTORY = "esd";
        public static readonly string WEBSERVICE_UI_URL_DIRECTORY = "ui";
        public static string WEBSERVICE_DATE_LOG_FORMAT = "dd/MM/yyyy hh:mm:ss";


        /// <summary>
        /// Defaults used only until loadWebServiceSettings overwrites them from the settings row.
        /// </summary>
        public static string WEBSERVICE_PORT = "8081";
        public static string WEBSERVICE_URL = "http://localhost";


        /// <summary>
        /// Empty until a settings row has been read.
        /// </summary>
        public static string APPDB_VERSION = "";

        /// <summary>
        /// Holds the remote API host and path without its scheme; WEB_SERVICE_PARTSDB_URL_PROTOCOL
        /// supplies the scheme.
        /// </summary>
        public static string WEB_SERVICE_PARTSDB_URL_DOMAIN = "api.partsdb.com.au/v1.1/";
        public static string WEB_SERVICE_PARTSDB_URL_PROTOCOL = "https://";
        /// <summary>
        /// 1800 seconds is 30 minutes.
        /// </summary>
        public static long WEB_SERVICE_PARTSDB_SESSION_TIMEOUT_SECONDS = 1800;
        /// <summary>
        /// Both paths sit under the machine-wide common application data folder, so every user
        /// account of the machine shares one database.
        /// </summary>
        public static readonly string LOCALDBFILEPATH = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/SyviRa/PartsDBWebservice/app.db3";
        public static readonly string LOCALDBFILEPATH_TEMPLATE = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/SyviRa/PartsDBWebservice/app-partsdb_template.db3";
        
        /// <summary>
        /// The web service's own login; checkRequestCredentials is the only shown reader of the
        /// password, which stays private.
        /// </summary>
        public static string WEBSERVICE_LOGIN_USER_NAME = "";
        static private string WEBSERVICE_LOGIN_PASSWORD = "";
        /// <summary>
        /// Set from the settings column RequireAuthentication, which is true only for the exact
        /// value "Y".
        /// </summary>
        public static bool WEBSERVICE_REQUIRES_AUTHENTICATION = false;

        public static string WEB_SERVICE_PARTSDB_BRAND_ID = "";
        public static string WEB_SERVICE_PARTSDB_USER = "";
        public static string WEB_SERVICE_PARTSDB_PW = "";

        /// <summary>
        /// Endpoint paths and JSON paths for the remote API, all empty until settings are loaded.
        /// </summary>
        public static string WEB_SERVICE_PARTSDB_URL_GET_MAKERS = "";
        public static string WEB_SERVICE_PARTSDB_URL_GET_MAKER_MODELS = "";
        public static string WEB_SERVICE_PARTSDB_URL_GET_MAKER_MODEL_PRODUCTS = "";
        public static string WEB_SERVICE_PARTSDB_URL_GET_CATEGORIES = "";
        public static string WEB_SERVICE_PARTSDB_URL_GET_CATEGORY_PRODUCTS = "";

        public static string WEB_SERVICE_PARTSDB_MODEL_NAME_JSON_PATH = "";
        public static string WEB_SERVICE_PARTSDB_MODEL_CODE_JSON_PATH = "";
        public static string WEB_SERVICE_PARTSDB_MODEL_SEARCH_CODE_JSON_PATH = "";
        public static string WEB_SERVICE_PARTSDB_MODEL_GROUP_CLASS_JSON_PATH = "";


        public static string MODEL_KEY_ATTRIBUTE_PROFILE_ID = "MakeModel";
        public static string MODEL_KEY_ATTRIBUTE_ID_COUNTRY = "Country";

        /// <summary>
        /// Shared profile whose attributes array loadWebServiceSettings replaces on every
        /// successful load.
        /// </summary>
        public static ESDRecordAttributeProfile modelAttributeProfile = new ESDRecordAttributeProfile()
        {
            keyAttributeProfileID = MODEL_KEY_ATTRIBUTE_PROFILE_ID
        };

        //CORE WEBSERVICE FUNCTION--------------------------------------------------
        //Checks the request for credentials
        public static bool checkRequestCredentials(string encodedHTTPRequestCredentials)
        {
            // Builds the expected header "Basic " + Base64("user:password") and needs an exact,
            // case-sensitive match; for user "a" and password "b" only "Basic YTpi" passes, so a
            // lowercase "basic" prefix or extra spaces fail.
            return ("Basic " + Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(WEBSERVICE_LOGIN_USER_NAME + ":" + WEBSERVICE_LOGIN_PASSWORD))) == encodedHTTPRequestCredentials;
        }

        public static string getWebServicePartsDBHeaders(string soapAction)
        {
            // Header lines are separated by a bare "\n" and the SOAP action is wrapped in double
            // quotes.
            return "Accept-Encoding: gzip,deflate\n" +
                "Content-Type: text/xml;charset=UTF-8\n" +
                 "SOAPAction: \"" + soapAction+"\"";
        }

        //CORE ESD APP SETTINGS--------------------------------------------------
        public static bool loadWebServiceSettings()
        {
            // result becomes true only when a settings row was found and the attribute query also
            // finished without an exception.
            bool result = false;
            bool settingLoaded = false;

            Console.WriteLine("Loading application settings from its database at: " + LOCALDBFILEPATH);
            try
            {
                // Connection failures fall through to the outer catch; query failures are caught
                // by the inner catch so the finally block still closes the connection.
                SQLiteConnection dbConnection = new SQLiteConnection("Data Source=" + LOCALDBFILEPATH);
                dbConnection.Open();
                try
                {
                    

                    SQLiteCommand cmd = new SQLiteCommand(dbConnection);
                    // LIMIT 1 means only the first settings row is ever read.
                    cmd.CommandText = "SELECT\r\n" +
                        "                            Version,\r\n" +
                        "                            WebServicePort,\r\n" +
                        "                            WebServiceURL,\r\n" +
                        "                            WebServiceUser,\r\n" +
                        "                            WebServicePass,\r\n" +
                        "                            RequireAuthentication,\r\n" +
                        "                            WebServiceLogDateFormat,\r\n" +
                        "                            WebServicePartsDBURL,\r\n" +
                        "                            WebServicePartsDBBrandID,\r\n" +
                        "                            WebServicePartsDBUser,\r\n" +
                        "                            WebServicePartsDBPW,\r\n" +
                        "                            WebServicePartsDBURLGetMakers,\r\n" +
                        "                            WebServicePartsDBURLGetMakerModels,\r\n" +
                        "                            WebServicePartsDBURLGetMakerModelProducts,\r\n" +
                        "                            WebServicePartsDBURLGetCategories,\r\n" +
                        "                            WebServicePartsDBURLGetCategoryProducts,\r\n" +
                        "                            WebServicePartsDBModelNameJSONPath,\r\n" +
                        "                            WebServicePartsDBModelCodeJSONPath,\r\n" +
                        "                            WebServicePartsDBModelSearchCodeJSONPath,\r\n" +
                        "                            WebServicePartsDBModelGroupClassJSONPath\r\n" +
                        "                        FROM settings \r\n" +
                        "                        LIMIT 1";
                    SQLiteDataReader rdr = cmd.ExecuteReader();
                    if (rdr.Read())
                    {
                        // The string casts below throw on a NULL column, which the inner catch
                        // turns into a false result; fields assigned before the failing column
                        // keep their new values.
                        APPDB_VERSION = rdr["Version"].ToString();

                        // Converting through Int32 rejects a non-numeric port with an exception
                        // and stores a value such as 8081 as the string "8081".
                        WEBSERVICE_PORT = Convert.ToInt32(rdr["WebServicePort"]).ToString();
                        WEBSERVICE_URL = (string)rdr["WebServiceURL"];
                        WEBSERVICE_LOGIN_USER_NAME = (string)rdr["WebServiceUser"];
                        WEBSERVICE_LOGIN_PASSWORD = (string)rdr["WebServicePass"];
                        WEBSERVICE_REQUIRES_AUTHENTICATION = (string)rdr["RequireAuthentication"] == "Y";
                        WEBSERVICE_DATE_LOG_FORMAT = (string)rdr["WebServiceLogDateFormat"];

                        WEB_SERVICE_PARTSDB_URL_DOMAIN = (string)rdr["WebServicePartsDBURL"];
                        WEB_SERVICE_PARTSDB_BRAND_ID = (string)rdr["WebServicePartsDBBrandID"];
                        WEB_SERVICE_PARTSDB_USER = (string)rdr["WebServicePartsDBUser"];
                        WEB_SERVICE_PARTSDB_PW = (string)rdr["WebServicePartsDBPW"];

                        WEB_SERVICE_PARTSDB_URL_GET_MAKERS = (string)rdr["WebServicePartsDBURLGetMakers"];
                        WEB_SERVICE_PARTSDB_URL_GET_MAKER_MODELS = (string)rdr["WebServicePartsDBURLGetMakerModels"];
                        WEB_SERVICE_PARTSDB_URL_GET_MAKER_MODEL_PRODUCTS = (string)rdr["WebServicePartsDBURLGetMakerModelProducts"];
                        WEB_SERVICE_PARTSDB_URL_GET_CATEGORIES = (string)rdr["WebServicePartsDBURLGetCategories"];
                        WEB_SERVICE_PARTSDB_URL_GET_CATEGORY_PRODUCTS = (string)rdr["WebServicePartsDBURLGetCategoryProducts"];

                        WEB_SERVICE_PARTSDB_MODEL_NAME_JSON_PATH = (string)rdr["WebServicePartsDBModelNameJSONPath"];
                        WEB_SERVICE_PARTSDB_MODEL_CODE_JSON_PATH = (string)rdr["WebServicePartsDBModelCodeJSONPath"];
                        WEB_SERVICE_PARTSDB_MODEL_SEARCH_CODE_JSON_PATH = (string)rdr["WebServicePartsDBModelSearchCodeJSONPath"];
                        WEB_SERVICE_PARTSDB_MODEL_GROUP_CLASS_JSON_PATH = (string)rdr["WebServicePartsDBModelGroupClassJSONPath"];
                        
                        if (rdr["WebServicePartsDBURL"].ToString().ToLower().StartsWith("http://"))
                        {
                            WEB_SERVICE_PARTSDB_URL_PROTOCOL = "http://";
                            WEB_SERVICE_PARTSDB_URL_DOMAIN = Regex.Replace(rdr["WebServicePartsDBURL"].ToString(), "http://", "", RegexOptions.IgnoreCase);
                        }
                        else
                        {
                            WEB_SERVICE_PARTSDB_URL_PROTOCOL = "https://";
                            WEB_SERVICE_PARTSDB_URL_DOMAIN = Regex.Replace(rdr["WebServicePartsDBURL"].ToString(), "https://", "", RegexOptions.IgnoreCase);
                        }

                        settingLoaded = true;
                    }
                    else
                    {
                        Console.WriteLine("Unable to find app settings data in database.");
                    }
                    // The reader must be closed before the same connection runs the attribute
                    // query.
                    rdr.Close();

                    if (settingLoaded)
                    {
                        Console.WriteLine("Loading model attributes");
                        List<ESDRecordAttribute> modelAttributeList = new List<ESDRecordAttribute>();
                        cmd = new SQLiteCommand(dbConnection);
                        // Only active attributes of the model profile are read; the single
                        // positional parameter binds MODEL_KEY_ATTRIBUTE_PROFILE_ID.
                        cmd.CommandText = "SELECT\r\n" +
                        "                            AttributeID,\r\n" +
                        "                            KeyAttributeID,\r\n" +
                        "                            KeyAttributeProfileID,\r\n" +
                        "                            Name,\r\n" +
                        "                            DataType\r\n" +
                        "                        FROM attribute \r\n" +
                        "                        WHERE IsActive='Y'" +
                        " AND KeyAttributeProfileID = ?";
                        cmd.Parameters.AddWithValue("@param1", MODEL_KEY_ATTRIBUTE_PROFILE_ID);
                        rdr = cmd.ExecuteReader();
                        while (rdr.Read())
                        {
                            ESDRecordAttribute modelAttribute = new ESDRecordAttribute();
                            // AttributeID is read through ToString so a numeric column value is
                            // accepted, whereas the other columns must hold text.
                            modelAttribute.internalID = rdr["AttributeID"].ToString();
                            modelAttribute.keyAttributeID = (string)rdr["KeyAttributeID"];                            
                            modelAttribute.name = (string)rdr["Name"];
                            modelAttribute.dataType = (string)rdr["DataType"];
                            modelAttributeList.Add(modelAttribute);
                        }
                        rdr.Close();

                        // Replaces the array wholesale; when no attributes match, the profile gets
                        // an empty array.
                        modelAttributeProfile.attributes = modelAttributeList.ToArray();

                        result = true;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Unable to load app settings from database. Error: " + ex.Message);
                }
                finally
                {
                    dbConnection.Close();
                }
                // Reached after the inner try/finally; the later return runs only when opening the
                // connection failed.
                return result;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to connect to and load app settings from database. Error: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Empty or whitespace values of webServicePartsDBPW or password leave the stored passwords
        /// unchanged; every other argument is written as given.
        /// </summary>
        public static ESDocument saveWebServiceSettings(string hostURL, string hostPort,
            string userName, string password, string requireAuthentication, string logDateFormat,
            string webServicePartsDBURL, string webServicePartsDBBrandID, string webServicePartsDBUser, string webServicePartsDBPW,
            string webServicePartsDBURLGetMakers, string webServicePartsDBURLGetMakerModels, string webServicePartsDBURLGetMakerModelProducts,
            string webServicePartsDBURLGetCategories, string webServicePartsDBURLGetCategoryProducts,
            string webServicePartsDBModelNameJSONPath, string webServicePartsDBModelCodeJSONPath, string webServicePartsDBModelSearchCodeJSONPath, string webServicePartsDBModelGroupClassJSONPath
            )
        {
            // The document starts out failed and is switched to success only when the update and
            // the reload both succeed.
            ESDocument document = new ESDocument(ESDocument.DOCUMENT_RESULT_FAILED, ESDWebServiceConstants.getESDocumentMessage(ESDWebServiceConstants.ESD_ENDPOINT_ID_CACHE_MAKERS, ESDocument.DOCUMENT_RESULT_FAILED));
            int result = 0;
            Console.WriteLine("Saving application settings from its database at: " + LOCALDBFILEPATH);

            try
            {
                SQLiteConnection dbConnection = new SQLiteConnection("Data Source=" + LOCALDBFILEPATH);
                dbConnection.Open();
                try
                {

                    SQLiteCommand cmd = new SQLiteCommand(dbConnection);
                    // The two password columns are appended only when a new value is supplied, so
                    // the number of placeholders varies between 17 and 19.
                    cmd.CommandText = "UPDATE settings\r\n" +
                        "                         SET WebServicePort = ?,\r\n" +
                        "                            WebServiceURL = ?,\r\n" +
                        "                            WebServiceUser = ?,\r\n" +
                        "                            RequireAuthentication = ?,\r\n" +
                        "                            WebServiceLogDateFormat = ?,\r\n" +
                        "                            WebServicePartsDBURL = ?,\r\n" +
                        "                            WebServicePartsDBBrandID = ?,\r\n" +
                        "                            WebServicePartsDBUser = ?,\r\n" +
                        "                            WebServicePartsDBURLGetMakers = ?,\r\n" +
                        "                            WebServicePartsDBURLGetMakerModels = ?,\r\n" +
                        "                            WebServicePartsDBURLGetMakerModelProducts = ?,\r\n" +
                        "                            WebServicePartsDBURLGetCategories = ?,\r\n" +
                        "                            WebServicePartsDBURLGetCategoryProducts = ?,\r\n" +
                        "                            WebServicePartsDBModelNameJSONPath = ?, \r\n" +
                        "                            WebServicePartsDBModelCodeJSONPath = ?, \r\n" +
                        "                            WebServicePartsDBModelSearchCodeJSONPath = ?, \r\n" +
                        "                            WebServicePartsDBModelGroupClassJSONPath = ?" +
                        (!string.IsNullOrWhiteSpace(webServicePartsDBPW) ? ",WebServicePartsDBPW =? " : "") +
                        (!string.IsNullOrWhiteSpace(password) ? ",WebServicePass =? " : "");
                    // Placeholders are "?" and are bound in the order parameters are added, so
                    // this order must match the SET list column for column.
                    cmd.Parameters.AddWithValue("@param1", hostPort);
                    cmd.Parameters.AddWithValue("@param2", hostURL);
                    cmd.Parameters.AddWithValue("@param3", userName);
                    cmd.Parameters.AddWithValue("@param4", requireAuthentication);
                    cmd.Parameters.AddWithValue("@param5", logDateFormat);
                    cmd.Parameters.AddWithValue("@param6", webServicePartsDBURL);
                    cmd.Parameters.AddWithValue("@param7", webServicePartsDBBrandID);
                    cmd.Parameters.AddWithValue("@param8", webServicePartsDBUser);
                    cmd.Parameters.AddWithValue("@param9", webServicePartsDBURLGetMakers);
                    cmd.Parameters.AddWithValue("@param10", webServicePartsDBURLGetMakerModels);
                    cmd.Parameters.AddWithValue("@param11", webServicePartsDBURLGetMakerModelProducts);
                    cmd.Parameters.AddWithValue("@param12", webServicePartsDBURLGetCategories);
                    cmd.Parameters.AddWithValue("@param13", webServicePartsDBURLGetCategoryProducts);
                    cmd.Parameters.AddWithValue("@param14", webServicePartsDBModelNameJSONPath);
                    cmd.Parameters.AddWithValue("@param15", webServicePartsDBModelCodeJSONPath);
                    cmd.Parameters.AddWithValue("@param16", webServicePartsDBModelSearchCodeJSONPath);
                    cmd.Parameters.AddWithValue("@param17", webServicePartsDBModelGroupClassJSONPath);
                    // Continues numbering after the 17 fixed parameters; when both passwords are
                    // supplied the remote API password is parameter 18 and the login password 19,
                    // matching their order in the SQL.
                    int paramIndex = 18;
                    if (!string.IsNullOrWhiteSpace(webServicePartsDBPW))
                    {
                        cmd.Parameters.AddWithValue("@param" + paramIndex, webServicePartsDBPW);
                        paramIndex++;
                    }
                    if (!string.IsNullOrWhiteSpace(password))
                    {
                        cmd.Parameters.AddWithValue("@param" + paramIndex, password);
                    }
                    // The update has no WHERE clause, so it touches every settings row, and only a
                    // count of exactly 1 is treated as success.
                    result = cmd.ExecuteNonQuery();

                    if (result == 1)
                    {
                        // Closed before reloading because loadWebServiceSettings opens its own
                        // connection to the same file; the later Close in the finally block runs
                        // on an already closed connection.
                        dbConnection.Close();
                        // Reloading applies the saved values to the static fields at once,
                        // including re-splitting the remote URL and rebuilding the model
                        // attributes.
                        if (loadWebServiceSettings())
                        {
                            document.message = "Settings successfully updated.";
                            document.resultStatus = ESDocument.DOCUMENT_RESULT_SUCCESSFULL;
                        }
                        else
                        {
                            document.message = "Settings have been updated, however unable to reload settings within the windows service. Restart service to have changes loaded.";
                            document.resultStatus = 7;
                        }
                    }
                    else
                    {
                        // A count of 0 means the settings table had no row to update.
                        document.message = "Unable to save app settings in database. Unable to find settings to save.";
                        document.resultStatus = 7;
                    }
                }
                catch (Exception ex)
                {
                    document.message = "Unable to save app settings in database. Error: " + ex.Message;
                    document.resultStatus = 7;
                    Console.WriteLine(document.message);
                }
                finally
                {
                    dbConnection.Close();
                }
            }
            catch (Exception ex)
            {
                document.message = "Unable to connect to and save app settings in database. Error: " + ex.Message;
                document.resultStatus = 4;
                Console.WriteLine(document.message);
            }
            return document;
        }


        public static bool createWebServiceDatabase()
        {
            bool result = false;
            try
            {
                // Without the overwrite flag File.Copy throws when app.db3 already exists, so an
                // existing database is never replaced and the method returns false.
                File.Copy(LOCALDBFILEPATH_TEMPLATE, LOCALDBFILEPATH);
                result = true;
            }
            catch { }
            return result;
        }

    }
}
