/*
 * Declares the WCF REST contract for the settings web UI. The login, settings and asset pages come
 * back as raw Streams. Saving settings and the auth check return Messages with JSON responses.
 */
using System.IO;

using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;

namespace PartsDBWebservice
{
    [ServiceContract]
    public interface IESDWebServiceUIEndPoints 
    {
        [OperationContract]
        [WebGet(UriTemplate = "login",
            BodyStyle = WebMessageBodyStyle.Bare)]
        Stream getUIWebPageLogin();

        [OperationContract]
        [WebGet(UriTemplate = "settings",
            BodyStyle = WebMessageBodyStyle.Bare)]
        Stream getUIWebPageSettings();

        /// <summary>
        /// Shares the "settings" template with the GET above, and the HTTP method picks which
        /// operation runs. A bare body style hands the unparsed POST body to the method as a
        /// Stream.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "settings",
            Method = "POST",
            BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        Message saveUISettings(Stream requestBody);

        /// <summary>
        /// The {fileName} segment of the path is bound by name to the fileName parameter.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "assets/{fileName}",
            BodyStyle = WebMessageBodyStyle.Bare)]
        Stream getUIAssetFile(string fileName);

        [OperationContract]
        [WebGet(UriTemplate = "auth",
            ResponseFormat=WebMessageFormat.Json)]
        Message authenticateUILogin();
    }
}
