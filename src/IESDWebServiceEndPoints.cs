/*
 * Declares the WCF REST contract for the JSON data endpoints. Each operation maps a GET path under
 * cache/ or data/ to a method that returns a raw Message, so the implementing service builds the
 * response body itself. The four cache operations set a bare body style explicitly.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;

namespace PartsDBWebservice
{
    [ServiceContract]
    public interface IESDWebServiceEndPoints
    {
        [OperationContract]
        [WebGet(UriTemplate = "cache/makers",
            BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        Message cacheMakers();

        [OperationContract]
        [WebGet(UriTemplate = "cache/maker_models",
            BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        Message cacheMakerModels();

        [OperationContract]
        [WebGet(UriTemplate = "cache/maker_model_mappings",
            BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        Message cacheMakerModelMappings();

        [OperationContract]
        [WebGet(UriTemplate = "cache/categories",
            BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        Message cacheCategories();

        /// <summary>
        /// Omits BodyStyle, so the WebGet default applies, unlike the cache operations above.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "data/webservice_status",
            ResponseFormat = WebMessageFormat.Json)]
        Message getWebserviceStatus();
    }
}
