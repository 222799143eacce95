/*
 * Serves the /esd endpoints, each of which goes through respond. respond logs the start and the
 * end of the call, checks the Authorization header when the settings require it, and turns any
 * exception into a fixed failure JSON. The cache calls fetch JSON from the PARts DB API through
 * WebRequestHTTP.requestRecordData, sending the brand ID as the one request parameter. A session
 * ID and its start time live in static fields that every call shares. An ESDRecordParser callback
 * parses each record into a list or a dictionary. Maker models and categories are also imported
 * into the local database before they are returned. Maker model mappings are spread over the maker
 * model keys that that import stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;

using EcommerceStandardsDocuments;
using Newtonsoft.Json.Linq;

namespace PartsDBWebservice
{
    /// <summary>
    /// The data endpoints at /esd: the web service status and the cache calls, which fetch from
    /// the PARts DB API, store maker models and categories in SQLite and return ESD documents.
    /// </summary>
    public class ESDWebServiceEndPoints : IESDWebServiceEndPoints
    {
        /// <summary>
        /// The timeout, in seconds, passed to every PARts DB request.
        /// </summary>
        private const int CONNECTION_TIMEOUT_SECONDS = 120;
        /// <summary>
        /// Selects each element of the top-level JSON array as one record.
        /// </summary>
        private const string RESPONSE_RECORDS_JSON_PATH = "$[*]";
        private const string DATA_TRANSFER_MODE_COMPLETE = "COMPLETE";
        /// <summary>
        /// Comma-separated record field names, set as the document's data fields config; the same
        /// document goes to the importer and back to the client.
        /// </summary>
        private const string MAKER_MODEL_DATA_FIELDS = "keyMakerID,keyMakerModelID,modelCode,name,modelSearchCode,groupClass,releasedDate,createdDate";
        private const string CATEGORY_DATA_FIELDS = "keyCategoryID,categoryCode,keyCategoryParentID,name,description1";

        /// <summary>
        /// One PARts DB session serves later calls until WEB_SERVICE_PARTSDB_SESSION_TIMEOUT_SECONDS.
        /// </summary>
        private static string dataSourceSessionID = "";
        /// <summary>
        /// Both fields are passed by ref to requestRecordData, so a session it opens or renews is
        /// stored here and reused by the next call to any cache endpoint.
        /// </summary>
        private static long dataSourceSessionStartDateMilliseconds = 0;

        private static Message respond(int endpointID, Func<ESDocument> request)
        {
            ESDWebServiceConstants.outputConsoleMessage(endpointID, ESDWebServiceConstants.ESD_ENDPOINT_METHOD_GET_START, "");
            ESDocument document;
            try
            {
                // The Authorization header is read only when authentication is required; otherwise
                // the request runs straight away.
                if (!ESDWebServiceSettings.WEBSERVICE_REQUIRES_AUTHENTICATION ||
                    ESDWebServiceSettings.checkRequestCredentials(WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization]))
                {
                    document = request();
                }
                else
                {
                    // A request that fails the credential check never runs; it gets status 9 with
                    // the endpoint's message for that status.
                    document = new ESDocument(9, ESDWebServiceConstants.getESDocumentMessage(endpointID, 9));
                }
            }
            catch (Exception e)
            {
                // The exception text goes only to the console. The client gets the fixed failure
                // JSON instead of a document, so it sees no status or message from the exception.
                ESDWebServiceConstants.outputConsoleMessage(endpointID, ESDWebServiceConstants.ESD_ENDPOINT_METHOD_GET_END, e.Message);
                return ESDWebService.createJSONMessage(ESDWebServiceConstants.ESD_ENDPOINT_FAILURE_JSON);
            }
            // The end of the call is logged with the document's own message, for a success and for
            // a returned failure alike.
            ESDWebServiceConstants.outputConsoleMessage(endpointID, ESDWebServiceConstants.ESD_ENDPOINT_METHOD_GET_END, document.message);
            return ESDWebService.createJSONMessage(document);
        }

        private static JObject getRequestParams()
        {
            // A new object is built on each call, so a request cannot change the parameters that
            // another request sends.
            JObject requestParams = new JObject();
            requestParams["BrandID"] = ESDWebServiceSettings.WEB_SERVICE_PARTSDB_BRAND_ID;
            return requestParams;
        }

        /// <summary>
        /// Both overloads pass identical options, with no paging, GET and JSON; they differ only in
        /// whether the parser callback fills a list or a dictionary.
        /// </summary>
        private static ESDocument requestRecords<T>(int endpointID, WebRequestHTTP.AddRecordToDataExportList<T> addRecord, List<T> records, string sourceURILocation)
        {
            return WebRequestHTTP.requestRecordData(addRecord, records, endpointID, getRequestParams(), ref dataSourceSessionID, ref dataSourceSessionStartDateMilliseconds,
                ESDWebServiceSettings.WEB_SERVICE_PARTSDB_URL_PROTOCOL, ESDWebServiceSettings.WEB_SERVICE_PARTSDB_URL_DOMAIN, WebRequestHTTP.RECORDS_PER_PAGE_NOT_REQUIRED,
                "", "", RESPONSE_RECORDS_JSON_PATH, sourceURILocation, "", WebRequestHTTP.HTTP_METHOD_GET, WebRequestHTTP.DATA_SOURCE_DATA_TYPE_JSON, CONNECTION_TIMEOUT_SECONDS, "", "");
        }

        private static ESDocument requestRecords<T>(int endpointID, WebRequestHTTP.AddRecordToDataExportDictionary<T> addRecord, Dictionary<string, T> records, string sourceURILocation)
        {
            return WebRequestHTTP.requestRecordData(addRecord, records, endpointID, getRequestParams(), ref dataSourceSessionID, ref dataSourceSessionStartDateMilliseconds,
                ESDWebServiceSettings.WEB_SERVICE_PARTSDB_URL_PROTOCOL, ESDWebServiceSettings.WEB_SERVICE_PARTSDB_URL_DOMAIN, WebRequestHTTP.RECORDS_PER_PAGE_NOT_REQUIRED,
                "", "", RESPONSE_RECORDS_JSON_PATH, sourceURILocation, "", WebRequestHTTP.HTTP_METHOD_GET, WebRequestHTTP.DATA_SOURCE_DATA_TYPE_JSON, CONNECTION_TIMEOUT_SECONDS, "", "");
        }

        public Message getWebserviceStatus()
        {
            return respond(ESDWebServiceConstants.ESD_ENDPOINT_ID_DATA_WEB_SERVICE_STATUS, () =>
                new ESDocument(ESDocument.DOCUMENT_RESULT_SUCCESSFULL, ESDWebServiceConstants.getESDocumentMessage(ESDWebServiceConstants.ESD_ENDPOINT_ID_DATA_WEB_SERVICE_STATUS, ESDocument.DOCUMENT_RESULT_SUCCESSFULL)));
        }

        public Message cacheMakers()
        {
            int endpointID = ESDWebServiceConstants.ESD_ENDPOINT_ID_CACHE_MAKERS;
            return respond(endpointID, () =>
            {
                List<ESDRecordMaker> makers = new List<ESDRecordMaker>();
                // The parser callback appends each maker it reads to makers. Makers are only
                // returned, never imported.
                ESDocument result = requestRecords<ESDRecordMaker>(endpointID, ESDRecordParser.addMakerRecordToList, makers, ESDWebServiceSettings.WEB_SERVICE_PARTSDB_URL_GET_MAKERS);
                if (result.resultStatus != ESDocument.DOCUMENT_RESULT_SUCCESSFULL)
                {
                    // A failed request's document is returned as it is, so the client sees the
                    // request's own status and message.
                    return result;
                }
                return new ESDocumentMaker() { resultStatus = ESDocument.DOCUMENT_RESULT_SUCCESSFULL, message = ESDWebServiceConstants.getESDocumentMessage(endpointID, ESDocument.DOCUMENT_RESULT_SUCCESSFULL), dataRecords = makers.ToArray() };
            });
        }

        public Message cacheMakerModels()
        {
            int endpointID = ESDWebServiceConstants.ESD_ENDPOINT_ID_CACHE_MAKER_MODELS;
            return respond(endpointID, () =>
            {
                Dictionary<string, ESDRecordMakerModel> makerModels = new Dictionary<string, ESDRecordMakerModel>();
                // Only the dictionary's values become records, taken in the dictionary's
                // enumeration order.
                ESDocument result = requestRecords<ESDRecordMakerModel>(endpointID, ESDRecordParser.addMakerModelYearRecordToDictionary, makerModels, ESDWebServiceSettings.WEB_SERVICE_PARTSDB_URL_GET_MAKER_MODELS);
                if (result.resultStatus != ESDocument.DOCUMENT_RESULT_SUCCESSFULL)
                {
                    return result;
                }

                ESDocumentMakerModel document = new ESDocumentMakerModel()
                {
                    resultStatus = ESDocument.DOCUMENT_RESULT_SUCCESSFULL,
                    message = ESDWebServiceConstants.getESDocumentMessage(endpointID, ESDocument.DOCUMENT_RESULT_SUCCESSFULL),
                    configs = new Dictionary<string, string>() { { ESDocumentConstants.CONFIG_DATA_FIELDS, MAKER_MODEL_DATA_FIELDS } },
                    dataRecords = makerModels.Values.ToArray()
                };
                // The import runs inside respond, so an exception it throws becomes the fixed
                // failure JSON.
                ESDocument importResult = new ESDDataImportMakerModel(document, DATA_TRANSFER_MODE_COMPLETE).runImport();
                if (importResult.resultStatus != ESDocument.DOCUMENT_RESULT_SUCCESSFULL)
                {
                    // A failed import returns a bare document with only its status and message;
                    // the fetched records are dropped.
                    return new ESDocument(importResult.resultStatus, importResult.message);
                }
                return document;
            });
        }

        /// <summary>
        /// The mappings of each vehicle are returned under every cached maker model of that
        /// vehicle, whose key is the VehicleID, '-' and the model year.
        /// </summary>
        public Message cacheMakerModelMappings()
        {
            int endpointID = ESDWebServiceConstants.ESD_ENDPOINT_ID_CACHE_MAKER_MODEL_MAPPINGS;
            return respond(endpointID, () =>
            {
                // Keys are compared ignoring case, so a vehicle ID matches the start of a stored
                // maker model key however either is cased.
                Dictionary<string, List<ESDRecordMakerModelMapping>> vehicleMappings = new Dictionary<string, List<ESDRecordMakerModelMapping>>(StringComparer.OrdinalIgnoreCase);
                ESDocument result = requestRecords<List<ESDRecordMakerModelMapping>>(endpointID, ESDRecordParser.addMakerModelMappingRecordToDictionary, vehicleMappings, ESDWebServiceSettings.WEB_SERVICE_PARTSDB_URL_GET_MAKER_MODEL_PRODUCTS);
                if (result.resultStatus != ESDocument.DOCUMENT_RESULT_SUCCESSFULL)
                {
                    return result;
                }

                Dictionary<string, int> keyMakerModelIDs;
                // The keys come from the database, so maker models have to be cached first; with
                // no stored keys the reply has no mappings.
                ESDocument keyResult = ESDDataImportMakerModel.getMakerModelKeyIDs(out keyMakerModelIDs);
                if (keyResult.resultStatus != ESDocument.DOCUMENT_RESULT_SUCCESSFULL)
                {
                    return keyResult;
                }

                List<ESDRecordMakerModelMapping> mappings = new List<ESDRecordMakerModelMapping>();
                foreach (string keyMakerModelID in keyMakerModelIDs.Keys)
                {
                    List<ESDRecordMakerModelMapping> modelMappings;
                    // The last '-' splits the key, so a vehicle ID that contains '-' stays whole:
                    // "AB-12-2019" looks up "AB-12". Keys with no '-', or with '-' as their first
                    // character, are skipped.
                    int yearIndex = keyMakerModelID.LastIndexOf('-');
                    if (yearIndex > 0 && vehicleMappings.TryGetValue(keyMakerModelID.Substring(0, yearIndex), out modelMappings))
                    {
                        foreach (ESDRecordMakerModelMapping mapping in modelMappings)
                        {
                            // Each maker model gets its own copy of every mapping of its vehicle,
                            // keyed by that maker model with the product ID and quantity copied.
                            // Three model years of one vehicle therefore give three mappings per
                            // product.
                            mappings.Add(new ESDRecordMakerModelMapping() { keyMakerModelID = keyMakerModelID, keyProductID = mapping.keyProductID, quantity = mapping.quantity });
                        }
                    }
                }
                return new ESDocumentMakerModelMapping() { resultStatus = ESDocument.DOCUMENT_RESULT_SUCCESSFULL, message = ESDWebServiceConstants.getESDocumentMessage(endpointID, ESDocument.DOCUMENT_RESULT_SUCCESSFULL), dataRecords = mappings.ToArray() };
            });
        }

        public Message cacheCategories()
        {
            int endpointID = ESDWebServiceConstants.ESD_ENDPOINT_ID_CACHE_CATEGORIES;
            return respond(endpointID, () =>
            {
                List<ESDRecordCategory> categories = new List<ESDRecordCategory>();
                ESDocument result = requestRecords<ESDRecordCategory>(endpointID, ESDRecordParser.addCategoryRecordToList, categories, ESDWebServiceSettings.WEB_SERVICE_PARTSDB_URL_GET_CATEGORIES);
                if (result.resultStatus != ESDocument.DOCUMENT_RESULT_SUCCESSFULL)
                {
                    return result;
                }

                Dictionary<string, List<string>> categoryProducts = new Dictionary<string, List<string>>();
                // This second request reuses the session of the first. Its dictionary holds
                // product ID lists keyed by category ID.
                result = requestRecords<List<string>>(endpointID, ESDRecordParser.addCategoryProductRecordToDictionary, categoryProducts, ESDWebServiceSettings.WEB_SERVICE_PARTSDB_URL_GET_CATEGORY_PRODUCTS);
                if (result.resultStatus != ESDocument.DOCUMENT_RESULT_SUCCESSFULL)
                {
                    return result;
                }

                foreach (ESDRecordCategory category in categories)
                {
                    List<string> keyProductIDs;
                    // A category with no entry in categoryProducts keeps whatever keyProductIDs
                    // the parser gave it.
                    if (categoryProducts.TryGetValue(category.keyCategoryID, out keyProductIDs))
                    {
                        category.keyProductIDs = keyProductIDs.ToArray();
                    }
                }

                ESDocumentCategory document = new ESDocumentCategory()
                {
                    resultStatus = ESDocument.DOCUMENT_RESULT_SUCCESSFULL,
                    message = ESDWebServiceConstants.getESDocumentMessage(endpointID, ESDocument.DOCUMENT_RESULT_SUCCESSFULL),
                    configs = new Dictionary<string, string>() { { ESDocumentConstants.CONFIG_DATA_FIELDS, CATEGORY_DATA_FIELDS } },
                    dataRecords = categories.ToArray()
                };
                ESDocument importResult = new ESDDataImportCategory(document, DATA_TRANSFER_MODE_COMPLETE).runImport();
                if (importResult.resultStatus != ESDocument.DOCUMENT_RESULT_SUCCESSFULL)
                {
                    return new ESDocument(importResult.resultStatus, importResult.message);
                }
                return document;
            });
        }
    }
}
