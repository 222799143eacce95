/*
 * Serves the connector's browser management console: a login page, a settings page, a settings
 * save handler, and static files from the ui-assets folder. The settings page and the save handler
 * both call checkUserSessionAuthentication, which takes the partsdba cookie from the request's
 * Cookie header and checks it through ESDWebServiceSettings.checkRequestCredentials as a Basic
 * credential. The settings page reads current values from ESDWebServiceSettings' static fields
 * into an HTML form. saveUISettings reads fields with the same names from a URL-encoded body,
 * checks the port, and passes everything to ESDWebServiceSettings.saveWebServiceSettings. Every
 * method uses WebOperationContext.Current, so each must run inside a WCF web operation.
 */
using EcommerceStandardsDocuments;
using System;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using System.Web;

namespace PartsDBWebservice
{

    public class ESDWebServiceUIController
    {
        /// <summary>
        /// Name of the session cookie. It is matched case-insensitively, as a prefix of each
        /// trimmed cookie in the Cookie header.
        /// </summary>
        private const String UI_SESSION_COOKIE = "partsdba";
        /// <summary>
        /// Result status codes written into the ESDocument that saveUISettings returns: 3 is the
        /// default failure, 9 means the session check failed, and 11 means the port field was not a
        /// number.
        /// </summary>
        private const int RESULT_STATUS_FAILED = 3;
        private const int RESULT_STATUS_AUTHENTICATION_ERROR = 9;
        private const int RESULT_STATUS_PARAMETER_ERROR = 11;

        /// <summary>
        /// Rebuilds a Basic credential from the session cookie, so the cookie carries the same
        /// token an Authorization header would carry after "Basic ". For example, the header
        /// "theme=dark; partsdba=abc123" splits into "theme=dark" and " partsdba=abc123". Only the
        /// second one matches after trimming, which yields "abc123", and "Basic abc123" is then
        /// checked.
        /// </summary>
        private static Boolean checkUserSessionAuthentication()
        {
            String partsdb_cookie = "";
            // A request with no Cookie header becomes an empty string and so an empty array. The
            // cookie value then stays "", and only "Basic " reaches the credentials check.
            String[] allUICookies = (WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Cookie] ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (String cookie in allUICookies)
            {
                // The length test keeps the Substring start index within the string. The loop has
                // no break, so when several cookies match, the last one wins.
                if (cookie.Trim().ToUpper().StartsWith(UI_SESSION_COOKIE.ToUpper()) && cookie.Trim().Length > UI_SESSION_COOKIE.Length)
                {
                    // Skips the name plus one more character, taken to be the "=", and trims what
                    // remains. For "partsdba=" the result is "".
                    partsdb_cookie = cookie.Trim().Substring(UI_SESSION_COOKIE.Length + 1).Trim();
                }
            }

            // This boolean is the only gate for the settings page and for saving settings.
            return ESDWebServiceSettings.checkRequestCredentials("Basic " + partsdb_cookie);
        }

        /// <summary>
        /// Needs no session; the page is the same for every caller. The method returns plain UTF-8
        /// bytes. The Content-Encoding header only declares gzip, and no compression happens in
        /// this method.
        /// </summary>
        public static Stream getUIWebPageLogin()
        {
            WebOperationContext.Current.OutgoingResponse.Headers[HttpResponseHeader.ContentEncoding] = "gzip";
            WebOperationContext.Current.OutgoingResponse.Headers[HttpResponseHeader.ContentType] = "text/html;charset=UTF-8";

            // The buttons call functions in script.js under LORLEZO.partsdb_addon_connector, so
            // renaming either side breaks the page. Every asset link carries the same ?v= value
            // that the settings page shows as its version, so keep them all in step.
            String responseText = @"
                <!DOCTYPE html>
                <html style=""height: 100%;"">
                    <head>
                        <link rel=""stylesheet"" type= ""text/css"" href=""assets/styling.css?v=1.0.0.5""/>
                        <script src=""assets/jquery-3.4.1.min.js?v=1.0.0.5""></script>
                        <script src=""assets/script.js?v=1.0.0.5""></script>
                        <link rel=""shortcut icon"" href=""assets/favicon.ico?v=1.0.0.5""/>
                    </head>
                    <body style=""height: 100%;"">
                        <div class=""container"">
                            <div class=""sub_container"">
                                <div><img src=""assets/lorlezo_icon_128.jpg?v=1.0.0.5""/></div>
                                <h1>LORLEZO.com<br/>PARtsDB Addon Connector</h1>
                                <h2>Management Console</h2>
                            </div>
                            <div class=""sub_container"">
                                <form id=""login_form"">
                                    <label for=""user_name"" class=""uesr_name"">User Name</label>
                                    <input name=""user_name"" type=""text"">
 
                                    <label for=""password"" class=""password"">Password</label>
                                    <input name=""password"" type=""password"">

                                    <button id=""login_btn"" onclick=""LORLEZO.partsdb_addon_connector.loginUser(event);"">Login</button>
                                </form>
                                <div id=""login_message""></div>
                            </div>
                        </div>
                    </body>
                </html>
            ";

            return new MemoryStream(Encoding.UTF8.GetBytes(responseText ?? ""));
        }

        /// <summary>
        /// Returns either the filled-in settings form or a session-expired page. The choice depends
        /// only on the session cookie check.
        /// </summary>
        public static Stream getUIWebPageSettings()
        {
            WebOperationContext.Current.OutgoingResponse.Headers[HttpResponseHeader.ContentEncoding] = "gzip";
            WebOperationContext.Current.OutgoingResponse.Headers[HttpResponseHeader.ContentType] = "text/html;charset=UTF-8";

            String responseText = "";

            if (checkUserSessionAuthentication()) {
                // Each input name here must match the key saveUISettings reads from formValues, so
                // a rename has to be made on both sides. Each value is HTML-encoded, so a quote or
                // angle bracket in a stored setting cannot end the value attribute early. Both
                // password inputs have no value attribute, so stored passwords are not written
                // into the page. The Yes option gets selected="true" only when authentication is
                // required. Otherwise the browser shows the first option, No. The API URL field
                // shows protocol and domain joined into one string, and it comes back as the
                // single WebServicePartsDBURL value.
                responseText = @"
                <html>
                    <head>
                        <link rel=""stylesheet"" type= ""text/css"" href=""assets/styling.css?v=1.0.0.5""/>
                        <script src=""assets/jquery-3.4.1.min.js?v=1.0.0.5""></script>
                        <script src=""assets/script.js?v=1.0.0.5""></script>
                        <link rel=""shortcut icon"" href=""assets/favicon.ico?v=1.0.0.5""/>
                    </head>
                    <body>
                        <div id=""settings_container"" class=""container"">
                            <div class=""sub_container settings_sub_container"">
                                <div><img src=""assets/lorlezo_icon_128.jpg?v=1.0.0.5""/></div>
                                <h1>LORLEZO.com<br/>PARtsDB Addon Connector</h1>
                                <h2>Settings</h2>
                                <div>Version: 1.0.0.5</div>
                                <br/>
                                <div><button id=""logout_btn"" onclick=""LORLEZO.partsdb_addon_connector.logoutUser();"">Logout</button></div>
                            </div>
                            <div class=""sub_container settings_sub_container"">
                                <form class=""settings_form"" id=""settings_form"">
                                    <h2>Connector Addon Web Service Settings</h2>
                                    <div class=""form_section_info_div"">Configure settings that control how the PARts DB Addon Connector's Windows service runs on the computer hosting it.</div>
                                    
                                    <label for=""host_url"">Host URL</label>
                                    <input name=""host_url"" id=""host_url"" type=""text"" value=""" + HttpUtility.HtmlEncode(ESDWebServiceSettings.WEBSERVICE_URL) + @"""/>

                                    <label for=""host_port"">Listen On Port Number</label>
                                    <input name=""host_port"" id=""host_port"" type=""text"" value=""" + HttpUtility.HtmlEncode(ESDWebServiceSettings.WEBSERVICE_PORT) + @"""/>

                                    <label for=""user_name"">User Name</label>
                                    <input name=""user_name"" id=""user_name"" type=""text"" value=""" + HttpUtility.HtmlEncode(ESDWebServiceSettings.WEBSERVICE_LOGIN_USER_NAME) + @"""/>

                                    <label for=""password"">Password</label>
                                    <input name=""password"" id=""password"" type=""password""/>

                                    <label for=""require_authentication"">Data Requests Require Authentication</label>
                                    <select name=""require_authentication"" id=""require_authentication"">
                                        <option value=""N"">No (Not Recommended)</option>
                                        <option value=""Y"" " + (ESDWebServiceSettings.WEBSERVICE_REQUIRES_AUTHENTICATION ? " selected=\"true\"" : "") + @">Yes (Recommended)</option>
                                    </select>

                                    <label for=""log_date_format"">Log Date Format</label>
                                    <input name=""log_date_format"" id=""log_date_format"" type=""text"" value=""" + HttpUtility.HtmlEncode(ESDWebServiceSettings.WEBSERVICE_DATE_LOG_FORMAT) + @"""/>

                                    <h2>PARts DB Settings</h2>
                                    <div class=""form_section_info_div"">Configure settings that control how this PARts DB Addon Connector talks to the PARts DB API to retrieve and store data from PARtsDB.</div>

                                    <label for=""WebServicePartsDBURL"">API URL</label>
                                    <input name=""WebServicePartsDBURL"" id=""WebServicePartsDBURL"" type=""text"" value=""" + HttpUtility.HtmlEncode(ESDWebServiceSettings.WEB_SERVICE_PARTSDB_URL_PROTOCOL + ESDWebServiceSettings.WEB_SERVICE_PARTSDB_URL_DOMAIN) + @"""/>

                                    <label for=""WebServicePartsDBBrandID"">BrandID</label>
                                    <input name=""WebServicePartsDBBrandID"" id=""WebServicePartsDBBrandID"" type=""text"" value=""" + HttpUtility.HtmlEncode(ESDWebServiceSettings.WEB_SERVICE_PARTSDB_BRAND_ID) + @"""/>

                                    <label for=""WebServicePartsDBUser"">Brand User</label>
                                    <input name=""WebServicePartsDBUser"" id=""WebServicePartsDBUser"" type=""text"" value=""" + HttpUtility.HtmlEncode(ESDWebServiceSettings.WEB_SERVICE_PARTSDB_USER) + @"""/>

                                    <label for=""WebServicePartsDBPW"">Brand Password</label>
                                    <input name=""WebServicePartsDBPW"" id=""WebServicePartsDBPW"" type=""password""/>

                                    <label for=""WebServicePartsDBURLGetMakers"">Get Makers URL</label>
                                    <input name=""WebServicePartsDBURLGetMakers"" id=""WebServicePartsDBURLGetMakers"" type=""text"" value=""" + HttpUtility.HtmlEncode(ESDWebServiceSettings.WEB_SERVICE_PARTSDB_URL_GET_MAKERS) + @"""/>

                                    <label for=""WebServicePartsDBURLGetMakerModels"">Get Maker Models Request URL</label>
                                    <input name=""WebServicePartsDBURLGetMakerModels"" id=""WebServicePartsDBURLGetMakerModels"" type=""text"" value=""" + HttpUtility.HtmlEncode(ESDWebServiceSettings.WEB_SERVICE_PARTSDB_URL_GET_MAKER_MODELS) + @"""/>

                                    <label for=""WebServicePartsDBModelNameJSONPath"">Get Maker Models Request - Model Name JSON Path</label>
                                    <input name=""WebServicePartsDBModelNameJSONPath"" id=""WebServicePartsDBModelNameJSONPath"" type=""text"" value=""" + HttpUtility.HtmlEncode(ESDWebServiceSettings.WEB_SERVICE_PARTSDB_MODEL_NAME_JSON_PATH) + @"""/>

                                    <label for=""WebServicePartsDBModelCodeJSONPath"">Get Maker Models Request - Model Code JSON Path</label>
                                    <input name=""WebServicePartsDBModelCodeJSONPath"" id=""WebServicePartsDBModelCodeJSONPath"" type=""text"" value=""" + HttpUtility.HtmlEncode(ESDWebServiceSettings.WEB_SERVICE_PARTSDB_MODEL_CODE_JSON_PATH) + @"""/>

                                    <label for=""WebServicePartsDBModelSearchCodeJSONPath"">Get Maker Models Request - Model Search Code JSON Path</label>
                                    <input name=""WebServicePartsDBModelSearchCodeJSONPath"" id=""WebServicePartsDBModelSearchCodeJSONPath"" type=""text"" value=""" + HttpUtility.HtmlEncode(ESDWebServiceSettings.WEB_SERVICE_PARTSDB_MODEL_SEARCH_CODE_JSON_PATH) + @"""/>

                                    <label for=""WebServicePartsDBModelGroupClassJSONPath"">Get Maker Models Request - Model Group Class JSON Path</label>
                                    <input name=""WebServicePartsDBModelGroupClassJSONPath"" id=""WebServicePartsDBModelGroupClassJSONPath"" type=""text"" value=""" + HttpUtility.HtmlEncode(ESDWebServiceSettings.WEB_SERVICE_PARTSDB_MODEL_GROUP_CLASS_JSON_PATH) + @"""/>

                                    <label for=""WebServicePartsDBURLGetMakerModelProducts"">Get Maker Model Products Request URL</label>
                                    <input name=""WebServicePartsDBURLGetMakerModelProducts"" id=""WebServicePartsDBURLGetMakerModelProducts"" type=""text"" value=""" + HttpUtility.HtmlEncode(ESDWebServiceSettings.WEB_SERVICE_PARTSDB_URL_GET_MAKER_MODEL_PRODUCTS) + @"""/>

                                    <label for=""WebServicePartsDBURLGetCategories"">Get Categories Request URL</label>
                                    <input name=""WebServicePartsDBURLGetCategories"" id=""WebServicePartsDBURLGetCategories"" type=""text"" value=""" + HttpUtility.HtmlEncode(ESDWebServiceSettings.WEB_SERVICE_PARTSDB_URL_GET_CATEGORIES) + @"""/>

                                    <label for=""WebServicePartsDBURLGetCategoryProducts"">Get Category Products Request URL</label>
                                    <input name=""WebServicePartsDBURLGetCategoryProducts"" id=""WebServicePartsDBURLGetCategoryProducts"" type=""text"" value=""" + HttpUtility.HtmlEncode(ESDWebServiceSettings.WEB_SERVICE_PARTSDB_URL_GET_CATEGORY_PRODUCTS) + @"""/>

                                    <button id=""save_settings_btn"" onclick=""LORLEZO.partsdb_addon_connector.saveSettings(event);"">Save</button><br/>
                                    <div id=""save_message""></div>
                                </form>
                            </div>
                        </div>
                    </body>
                </html>
            ";
            }
            else
            {
                // Shown when the cookie is missing or fails the check. It offers only a button
                // that sends the browser to /ui/login.
                responseText = @"
                <!DOCTYPE html>
                <html style=""height: 100%;"">
                    <head>
                        <link rel=""stylesheet"" type= ""text/css"" href=""assets/styling.css?v=1.0.0.5""/>
                        <script src=""assets/jquery-3.4.1.min.js?v=1.0.0.5""></script>
                        <script src=""assets/script.js?v=1.0.0.5""></script>
                    </head>
                    <body style=""height: 100%;"">
                        <div class=""container"">
                            <div class=""sub_container"">
                                <div id=""login_message"">Your session has expired or failed to be created, please login again.</div><br/>
                                <button onclick=""window.location='/ui/login';"">Go Back To Login</button>
                            </div>
                        </div>
                    </body>
                </html>
            ";
            }

            return new MemoryStream(Encoding.UTF8.GetBytes(responseText ?? ""));
        }

        /// <summary>
        /// The status starts as failed (3), so any path that does not reach saveWebServiceSettings
        /// reports an error. If the session check passes and the port parses, the result is
        /// whatever ESDocument saveWebServiceSettings returns.
        /// </summary>
        public static ESDocument saveUISettings(Stream requestBody)
        {
            ESDocument esDocument = new ESDocument(RESULT_STATUS_FAILED, ESDWebServiceConstants.getESDocumentMessage(ESDWebServiceConstants.ESD_ENDPOINT_ID_UI_AUTH, RESULT_STATUS_FAILED));

            if (checkUserSessionAuthentication())
            {
                // Reads the whole body as text and parses it as name=value pairs joined by &, with
                // URL decoding. A key missing from the body gives null for that variable, and null
                // is passed on as is.
                String formData = new StreamReader(requestBody).ReadToEnd();
                NameValueCollection formValues = HttpUtility.ParseQueryString(formData);

                String host_url = formValues["host_url"];
                String host_port = formValues["host_port"];
                String user_name = formValues["user_name"];
                String password = formValues["password"];
                String require_authentication = formValues["require_authentication"];
                String log_date_format = formValues["log_date_format"];

                String partsdb_api_url = formValues["WebServicePartsDBURL"];
                String partsdb_api_brand_id = formValues["WebServicePartsDBBrandID"];
                String partsdb_api_brand_user = formValues["WebServicePartsDBUser"];
                String partsdb_api_brand_pw = formValues["WebServicePartsDBPW"];
                String partsdb_api_request_get_makers = formValues["WebServicePartsDBURLGetMakers"];
                String partsdb_api_request_get_makers_models = formValues["WebServicePartsDBURLGetMakerModels"];
                String partsdb_api_request_get_makers_model_products = formValues["WebServicePartsDBURLGetMakerModelProducts"];
                String partsdb_api_request_get_categories = formValues["WebServicePartsDBURLGetCategories"];
                String partsdb_api_request_get_categories_products = formValues["WebServicePartsDBURLGetCategoryProducts"];
                String partsdb_api_make_models_model_name_json_path = formValues["WebServicePartsDBModelNameJSONPath"];
                String partsdb_api_make_models_model_code_json_path = formValues["WebServicePartsDBModelCodeJSONPath"];
                String partsdb_api_make_models_model_search_code_json_path = formValues["WebServicePartsDBModelSearchCodeJSONPath"];
                String partsdb_api_make_models_model_group_class_json_path = formValues["WebServicePartsDBModelGroupClassJSONPath"];

                try {
                    // Normalises the port through Int32 parsing. For example, " 08080" becomes
                    // "8080" and "abc" throws. A missing field (null) becomes "0", because
                    // Convert.ToInt32 maps a null string to 0. Any value that fits in Int32 passes
                    // here, including negative numbers.
                    host_port = Convert.ToInt32(host_port).ToString();
                }
                catch (Exception)
                {
                    // This catches format and overflow errors, such as "99999999999". Nothing is
                    // saved, and the parameter error status goes back with its message.
                    esDocument.resultStatus = RESULT_STATUS_PARAMETER_ERROR;
                    esDocument.message = "Unable to save settings becuase the listen On Port Number is not a valid number";

                    return esDocument;
                }

                // The result of the save replaces the default failure document completely,
                // including its status and message.
                esDocument = ESDWebServiceSettings.saveWebServiceSettings(host_url, host_port, user_name, password, require_authentication, log_date_format,
                    partsdb_api_url, partsdb_api_brand_id, partsdb_api_brand_user, partsdb_api_brand_pw, partsdb_api_request_get_makers,
                    partsdb_api_request_get_makers_models, partsdb_api_request_get_makers_model_products, partsdb_api_request_get_categories,
                    partsdb_api_request_get_categories_products,
                    partsdb_api_make_models_model_name_json_path, partsdb_api_make_models_model_code_json_path,
                    partsdb_api_make_models_model_search_code_json_path, partsdb_api_make_models_model_group_class_json_path);
            }
            else
            {
                // With no valid session, the form body is never read. Status 9 tells the caller to
                // log in again.
                esDocument.message = "Unable to save settings because your session has expired. Login again before trying to save settings again.";
                esDocument.resultStatus = RESULT_STATUS_AUTHENTICATION_ERROR;
            }

            return esDocument;
        }

        /// <summary>
        /// Sets the Content-Type from the file extension, compared in lowercase, with text/plain
        /// for any other extension. It then opens the file only if its resolved path lies inside
        /// ui-assets under the application's base directory. The caller receives an open
        /// FileStream.
        /// </summary>
        public static Stream getUIAssetFile(String fileName)
        {
            String lower_filename = fileName.Trim().ToLower();

            if (lower_filename.EndsWith(".css"))
            {
                WebOperationContext.Current.OutgoingResponse.ContentType = "text/css";
            }
            else if (lower_filename.EndsWith(".js"))
            {
                WebOperationContext.Current.OutgoingResponse.ContentType = "application/javascript";
            }
            else if (lower_filename.EndsWith(".jpeg") || lower_filename.EndsWith(".jpg"))
            {
                WebOperationContext.Current.OutgoingResponse.ContentType = "image/jpeg";
            }
            else if (lower_filename.EndsWith(".png"))
            {
                WebOperationContext.Current.OutgoingResponse.ContentType = "image/png";
            }
            else if (lower_filename.EndsWith(".ico"))
            {
                WebOperationContext.Current.OutgoingResponse.ContentType = "image/x-icon";
            }
            else
            {
                WebOperationContext.Current.OutgoingResponse.ContentType = "text/plain";
            }

            WebOperationContext.Current.OutgoingResponse.Headers[HttpResponseHeader.ContentEncoding] = "gzip";

            //Only open files within the ui-assets directory
            try
            {
                // Resolves the folder to an absolute path ending in exactly one separator. The
                // trailing separator means the prefix test below cannot match a sibling folder
                // whose name starts with "ui-assets".
                String assetsDirectory = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui-assets")).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // Leading slashes are stripped because Path.Combine returns the second argument
                // unchanged when it is rooted. GetFullPath then collapses ".." segments. For
                // example, "../app.config" resolves into the base directory itself.
                String filePath = Path.GetFullPath(Path.Combine(assetsDirectory, fileName.TrimStart('/', '\\')));

                // The comparison ignores case, matching Windows file system behaviour. A resolved
                // path outside the folder skips OpenRead and falls through to the throw below.
                if (filePath.StartsWith(assetsDirectory, StringComparison.OrdinalIgnoreCase))
                {
                    // Opens the file for reading. A missing file throws here and is caught below.
                    return File.OpenRead(filePath);
                }
            }
            catch (Exception)
            {
            }

            // A path outside the folder, a name that cannot be resolved, and a missing or
            // unreadable file all end here as EndpointNotFoundException.
            throw new EndpointNotFoundException();
        }
    }
}
