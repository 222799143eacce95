/*
 * Forwards the /ui console's calls for pages, assets and settings to ESDWebServiceUIController.
 * Streams come back unchanged, and the result of saving settings is wrapped as a JSON reply.
 * authenticateUILogin answers the login check itself: it logs the start and the end and replies
 * with success when the request's Authorization header passes checkRequestCredentials, and status
 * 9 otherwise.
 */
using System.IO;
using System.Net;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;

using EcommerceStandardsDocuments;

namespace PartsDBWebservice
{
    /// <summary>
    /// The management console at /ui: pages, assets and settings come from ESDWebServiceUIController.
    /// </summary>
    public class ESDWebServiceUIEndPoints : IESDWebServiceUIEndPoints
    {
        public Stream getUIWebPageLogin()
        {
            return ESDWebServiceUIController.getUIWebPageLogin();
        }

        public Stream getUIWebPageSettings()
        {
            return ESDWebServiceUIController.getUIWebPageSettings();
        }

        public Message saveUISettings(Stream requestBody)
        {
            // The controller's result goes through createJSONMessage, so it is serialised with
            // Json.NET and carries the JSON and gzip headers.
            return ESDWebService.createJSONMessage(ESDWebServiceUIController.saveUISettings(requestBody));
        }

        public Stream getUIAssetFile(string fileName)
        {
            // fileName is taken from the request and passed to the controller as it is.
            return ESDWebServiceUIController.getUIAssetFile(fileName);
        }

        /// <summary>
        /// Checks the Basic Authorization header against the console's user and password.
        /// </summary>
        public Message authenticateUILogin()
        {
            ESDWebServiceConstants.outputConsoleMessage(ESDWebServiceConstants.ESD_ENDPOINT_ID_UI_AUTH, ESDWebServiceConstants.ESD_ENDPOINT_METHOD_GET_START, "");

            // Unlike the /esd endpoints, this check runs whatever
            // WEBSERVICE_REQUIRES_AUTHENTICATION says, so a console login is always checked.
            int resultStatus = ESDWebServiceSettings.checkRequestCredentials(WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization]) ? ESDocument.DOCUMENT_RESULT_SUCCESSFULL : 9;
            ESDocument document = new ESDocument(resultStatus, ESDWebServiceConstants.getESDocumentMessage(ESDWebServiceConstants.ESD_ENDPOINT_ID_UI_AUTH, resultStatus));

            ESDWebServiceConstants.outputConsoleMessage(ESDWebServiceConstants.ESD_ENDPOINT_ID_UI_AUTH, ESDWebServiceConstants.ESD_ENDPOINT_METHOD_GET_END, document.message);
            return ESDWebService.createJSONMessage(document);
        }
    }
}
