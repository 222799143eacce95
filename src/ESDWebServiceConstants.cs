/*
 * Holds the fixed strings, numeric IDs and lookup tables the web service uses for endpoint names,
 * result messages and console logging, plus helpers that turn those IDs into text. Endpoint and
 * result messages use %1 and %2 placeholders filled with String.Replace, while database messages
 * use {0} to {3} placeholders filled with String.Format. Each helper looks an ID up in a
 * dictionary and falls back to a default entry when it is missing. Console output is prefixed with
 * the current time in the configured log format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EcommerceStandardsDocuments;

namespace PartsDBWebservice
{
    public class ESDWebServiceConstants
    {
        /// <summary>
        /// JSON failure body with resultStatus taken from ESDocument.DOCUMENT_RESULT_FAILED, built
        /// once when the class is first used.
        /// </summary>
        public static readonly string ESD_ENDPOINT_FAILURE_JSON = "{\"resultStatus\":\"" + ESDocument.DOCUMENT_RESULT_FAILED + "\", \"message\":\"Unable to obtain data due to a critical error.\"}";
        public static readonly string ESD_ENDPOINT_CONTENT_TYPE_JSON = "application/json";

        public static readonly string ESD_ENDPOINT_RESPONSE_COMPRESSION_GZIP = "gzip";

        /// <summary>
        /// Request-stage codes passed to outputConsoleMessage as requestMethod; they must stay
        /// const because they are switch case labels there.
        /// </summary>
        public const int ESD_ENDPOINT_METHOD_GET_START = 1;
        public const int ESD_ENDPOINT_METHOD_GET_END = 2;
        public const int ESD_ENDPOINT_METHOD_POST_START = 3;
        public const int ESD_ENDPOINT_METHOD_POST_END = 4;
        public const int ESD_ENDPOINT_METHOD_GET_DEBUG = 5;
        public const int ESD_ENDPOINT_METHOD_POST_DEBUG = 6;

        public const string ESD_CONFIG_DATA_FIELDS = "dataFields";

        public static readonly string ESD_VALUE_Y = "Y";
        public static readonly string ESD_VALUE_N = "N";

        public const string APP_VERSION = "1.0.0.5";

        public static readonly string ESD_DATA_TYPE_STRING = "STRING";
        public static readonly string ESD_DATA_TYPE_NUMBER = "NUMBER";

        /// <summary>
        /// Display names for endpoint IDs, substituted for %1. The table refers to ID constants
        /// declared further down; this works only because they are const. Static readonly fields
        /// declared later would still read 0 here, and the duplicate key would throw during type
        /// initialization.
        /// </summary>
        public static readonly Dictionary<int, String> LANG_ESD_ENDPOINTS = new Dictionary<int, string>
        {
                {ESD_ENDPOINT_ID_UNKNOWN, "Unknown"},

                {ESD_ENDPOINT_ID_DATA_WEB_SERVICE_STATUS, "Web Service Status"},
                {ESD_ENDPOINT_ID_CACHE_MAKERS, "Cache Makers"},
                {ESD_ENDPOINT_ID_CACHE_MAKER_MODELS, "Cache Maker Models"},
                {ESD_ENDPOINT_ID_CACHE_MAKER_MODEL_ATTRIBUTES, "Cache Maker Model Attributes"},
                {ESD_ENDPOINT_ID_CACHE_MAKER_MODEL_MAPPINGS, "Cache Maker Model Mappings"},
                {ESD_ENDPOINT_ID_CACHE_ATTRIBUTES, "Cache Attributes"},
                {ESD_ENDPOINT_ID_CACHE_CATEGORIES, "Cache Categories"},
                {ESD_ENDPOINT_ID_CACHE_CATEGORY_PRODUCTS, "Cache Category Products"},
                {ESD_ENDPOINT_ID_CACHE_PRODUCTS, "Cache Products"},

                {ESD_ENDPOINT_ID_UI_AUTH, "Authenticate User"}
        };

        /// <summary>
        /// Database log templates keyed by the DB_LOG_MESSAGE_ID constants, using String.Format
        /// placeholders. No template may go past {3}, because outputConsoleDatabaseMessage supplies
        /// only four arguments and Format throws on a missing one.
        /// </summary>
        public static readonly Dictionary<int, string> LANG_ESD_DATABASE_MESSAGES = new Dictionary<int, string>
        {
                {DB_LOG_MESSAGE_ID_ATTEMPT_IMPORT_DATA, "Attempting to import {0} data"},
                {DB_LOG_MESSAGE_ID_ATTEMPT_PROCESS_CONFIGS, "Attempting to process ESD config records."},
                {DB_LOG_MESSAGE_ID_ATTEMPT_PRE_PROCESS, "Attempting to pre process data set import."},
                {DB_LOG_MESSAGE_ID_ATTEMPT_PROCESS, "Attempting to process and import/update records to data set."},
                {DB_LOG_MESSAGE_ID_ATTEMPT_POST_PROCESS, "Attempting to post process data set import."},
                {DB_LOG_MESSAGE_ID_ATTEMPT_COMMIT_CHANGES, "Committing all changes to the data set database."},

                {DB_LOG_MESSAGE_ID_IMPORT_SUCCESS, "{0} data import successfully imported to data set."},
                {DB_LOG_MESSAGE_ID_DATA_PROCESSED, "Data successfully processed."},

                {DB_LOG_MESSAGE_ID_ERROR_PREPARE_IMPORT, "Unable to prepare {0} import into data set database."},
                {DB_LOG_MESSAGE_ID_ERROR_SAVE_DATA, "Unable to save the {0} data to the data set."},
                {DB_LOG_MESSAGE_ID_ERROR_IMPORT, "An error occurred when trying to import {0} into the data set."},
                {DB_LOG_MESSAGE_ID_ERROR_CONNECTION, "An error occurred when trying to import {0} data into the data set due to a connection issue to the data set's database"},
                {DB_LOG_MESSAGE_ID_ERROR_IMPORT_RECORD, "A {0} record failed to import into the data set. Check that the data set database exists and is in its correct location. Record number: {1}"},
                {DB_LOG_MESSAGE_ID_ERROR_UPDATE_RECORD, "Unable to update a {0} record in the data set.Record Number: {1} Internal ID: {2}"},
                {DB_LOG_MESSAGE_ID_ERROR_UPDATE_UNKNOWN_RECORD_FIELD, "Unable to update unknown {0} field in data set. Error: {1} Record Number: {2} Field name: {3}"},
                {DB_LOG_MESSAGE_ID_ERROR_DEACTIVATE_RECORDS, "Unable to deactivate {0} in data set, Error: {1}"},
                {DB_LOG_MESSAGE_ID_ERROR_ASSIGN_MAPPED_RECORD, "Unable to assign {0} to a {1} in the dataset database. Record Number: {2} Internal ID: {3}"},
                {DB_LOG_MESSAGE_ID_ERROR_DEACTIVATE_MAPPED_RECORDS, "Unable to deactivate one or more {0} records assigned to {1} records in data set, Error: {2}"},
        };

        /// <summary>
        /// Console templates for outputConsoleMessage: %1 takes the endpoint name and %2, where
        /// present, the caller's message.
        /// </summary>
        public static readonly string LANG_ESD_ENDPOINT_GET_LOG_START = "GET: Request for %1 data.";
        public static readonly string LANG_ESD_ENDPOINT_GET_LOG_END = "GET: Request for %1 data completed. \"%2\"";
        public static readonly string LANG_ESD_ENDPOINT_GET_LOG_DEBUG = "GET DEBUG: Request %1. \"%2\"";
        public static readonly string LANG_ESD_ENDPOINT_POST_LOG_START = "POST: Request pushing %1 data.";
        public static readonly string LANG_ESD_ENDPOINT_POST_LOG_END = "POST: Request pushing %1 data has completed. \"%2\".";
        public static readonly string LANG_ESD_ENDPOINT_POST_DEBUG = "POST DEBUG: Request %1. \"%2\".";

        /// <summary>
        /// 0 is also the fallback key for unknown endpoints, so it must stay in LANG_ESD_ENDPOINTS.
        /// </summary>
        public const int ESD_ENDPOINT_ID_UNKNOWN = 0;

        public const int ESD_ENDPOINT_ID_DATA_WEB_SERVICE_STATUS = 1;
        public const int ESD_ENDPOINT_ID_CACHE_MAKERS = 2;
        public const int ESD_ENDPOINT_ID_CACHE_MAKER_MODELS = 3;
        public const int ESD_ENDPOINT_ID_CACHE_MAKER_MODEL_ATTRIBUTES = 4;
        public const int ESD_ENDPOINT_ID_CACHE_MAKER_MODEL_MAPPINGS = 5;
        public const int ESD_ENDPOINT_ID_CACHE_ATTRIBUTES = 6;
        public const int ESD_ENDPOINT_ID_CACHE_CATEGORIES = 7;
        public const int ESD_ENDPOINT_ID_CACHE_CATEGORY_PRODUCTS = 8;
        public const int ESD_ENDPOINT_ID_CACHE_PRODUCTS = 9;

        public const int ESD_ENDPOINT_ID_UI_AUTH = 10;

        public static readonly string LANG_ESD_DB_LOG_DEBUG = "DB DEBUG: %1. \"%2\"";

        /// <summary>
        /// Each ID needs a matching entry in LANG_ESD_DATABASE_MESSAGES, or
        /// outputConsoleDatabaseMessage prints only the timestamp.
        /// </summary>
        public const int DB_LOG_MESSAGE_ID_ATTEMPT_IMPORT_DATA = 1;
        public const int DB_LOG_MESSAGE_ID_ATTEMPT_PROCESS_CONFIGS = 2;
        public const int DB_LOG_MESSAGE_ID_ATTEMPT_PRE_PROCESS = 3;
        public const int DB_LOG_MESSAGE_ID_ATTEMPT_PROCESS = 4;
        public const int DB_LOG_MESSAGE_ID_ATTEMPT_POST_PROCESS = 5;
        public const int DB_LOG_MESSAGE_ID_ATTEMPT_COMMIT_CHANGES = 6;
        public const int DB_LOG_MESSAGE_ID_IMPORT_SUCCESS = 7;
        public const int DB_LOG_MESSAGE_ID_DATA_PROCESSED = 8;
        public const int DB_LOG_MESSAGE_ID_ERROR_PREPARE_IMPORT = 9;
        public const int DB_LOG_MESSAGE_ID_ERROR_SAVE_DATA = 10;
        public const int DB_LOG_MESSAGE_ID_ERROR_IMPORT = 11;
        public const int DB_LOG_MESSAGE_ID_ERROR_CONNECTION = 12;
        public const int DB_LOG_MESSAGE_ID_ERROR_IMPORT_RECORD = 13;
        public const int DB_LOG_MESSAGE_ID_ERROR_UPDATE_RECORD = 14;
        public const int DB_LOG_MESSAGE_ID_ERROR_UPDATE_UNKNOWN_RECORD_FIELD = 15;
        public const int DB_LOG_MESSAGE_ID_ERROR_DEACTIVATE_RECORDS = 16;
        public const int DB_LOG_MESSAGE_ID_ERROR_ASSIGN_MAPPED_RECORD = 17;
        public const int DB_LOG_MESSAGE_ID_ERROR_DEACTIVATE_MAPPED_RECORDS = 18;

        /// <summary>
        /// Result templates keyed by ESD result code, each with %1 for the endpoint name.
        /// getESDocumentMessage falls back to the ESDocument.DOCUMENT_RESULT_ERROR entry, so that
        /// code must be one of these keys.
        /// </summary>
        public static readonly Dictionary<int, string> LANG_ESD_RESULT_MESSAGES = new Dictionary<int, string>
        {
                {2, "An unknown error occurred when trying to obtain %1 data." },
                {12, "An error occurred when trying to obtain %1 data due to a configuration issue." },
                {9, "An error occurred when trying to obtain %1 data due to invalid credientials being given." },
                {11, "An error occurred when trying to obtain %1 data due to invalid data being given." },
                {10, "An error occurred when trying to obtain %1 data due to a processing issue." },
                {5, "An error occurred when trying to obtain %1 data due to a connection to the data no longer existing." },
                {4, "An error occurred when trying to obtain %1 data due to a connection to the data not existing."},
                {6, "An error occurred when trying to obtain %1 data due to a connection to the data containing invalid credentials."},
                {8, "An error occurred when trying to obtain %1 data due to invalid data been given to the data source that stores the data."},
                {14, "An error occurred when trying to obtain %1 data due to maximum number of allowed requested being exceeded."},
                {13, "An error occurred when trying to obtain %1 data since permission to obtain the data from its data source has been denied."},
                {7, "An error occurred when trying to obtain %1 data due to a processing issue when trying to obtain it from its data source."},
                {3, "An unknown error occurred when trying to obtain %1 data."},
                {1, "%1 data has been successfully been obtained."},       
        };

        /// <summary>
        /// Picks the template for esdResult and substitutes the endpoint's display name. For
        /// example, endpoint 7 with result 12 gives: An error occurred when trying to obtain Cache
        /// Categories data due to a configuration issue.
        /// </summary>
        public static string getESDocumentMessage(int endpointID, int esdResult)
        {
            string messageTemplate = "";
            string endpnt = "";

            // An unlisted result code uses the error template instead of throwing.
            if (!LANG_ESD_RESULT_MESSAGES.TryGetValue(esdResult, out messageTemplate))
            {
                messageTemplate = LANG_ESD_RESULT_MESSAGES[ESDocument.DOCUMENT_RESULT_ERROR];
            }

            if (!LANG_ESD_ENDPOINTS.TryGetValue(endpointID, out endpnt))
            {
                endpnt = LANG_ESD_ENDPOINTS[ESD_ENDPOINT_ID_UNKNOWN];
            }

            return messageTemplate.Replace("%1", endpnt);
        }

        /// <summary>
        /// Writes a timestamped line for a request stage. The START templates use only the endpoint
        /// name, while END and DEBUG also put message in place of %2. A requestMethod outside the
        /// six stage constants matches no case and writes nothing.
        /// </summary>
        public static void outputConsoleMessage(int endpointID, int requestMethod, string message)
        {
            string endpnt = "";

            // Unknown endpoint IDs are logged as Unknown rather than throwing.
            if (!LANG_ESD_ENDPOINTS.TryGetValue(endpointID, out endpnt))
            {
                endpnt = LANG_ESD_ENDPOINTS[ESD_ENDPOINT_ID_UNKNOWN];
            }

            switch (requestMethod)
            {
                case ESDWebServiceConstants.ESD_ENDPOINT_METHOD_GET_START:
                    Console.WriteLine(DateTime.Now.ToString(ESDWebServiceSettings.WEBSERVICE_DATE_LOG_FORMAT) + " " + ESDWebServiceConstants.LANG_ESD_ENDPOINT_GET_LOG_START.Replace("%1", endpnt));
                    break;
                case ESDWebServiceConstants.ESD_ENDPOINT_METHOD_GET_END:
                    Console.WriteLine(DateTime.Now.ToString(ESDWebServiceSettings.WEBSERVICE_DATE_LOG_FORMAT) + " " + ESDWebServiceConstants.LANG_ESD_ENDPOINT_GET_LOG_END.Replace("%1", endpnt).Replace("%2", message));
                    break;
                case ESDWebServiceConstants.ESD_ENDPOINT_METHOD_POST_START:
                    Console.WriteLine(DateTime.Now.ToString(ESDWebServiceSettings.WEBSERVICE_DATE_LOG_FORMAT) + " " + ESDWebServiceConstants.LANG_ESD_ENDPOINT_POST_LOG_START.Replace("%1", endpnt));
                    break;
                case ESDWebServiceConstants.ESD_ENDPOINT_METHOD_POST_END:
                    Console.WriteLine(DateTime.Now.ToString(ESDWebServiceSettings.WEBSERVICE_DATE_LOG_FORMAT) + " " + ESDWebServiceConstants.LANG_ESD_ENDPOINT_POST_LOG_END.Replace("%1", endpnt).Replace("%2", message));
                    break;
                case ESDWebServiceConstants.ESD_ENDPOINT_METHOD_GET_DEBUG:
                    Console.WriteLine(DateTime.Now.ToString(ESDWebServiceSettings.WEBSERVICE_DATE_LOG_FORMAT) + " " + ESDWebServiceConstants.LANG_ESD_ENDPOINT_GET_LOG_DEBUG.Replace("%1", endpnt).Replace("%2", message));
                    break;
                case ESDWebServiceConstants.ESD_ENDPOINT_METHOD_POST_DEBUG:
                    Console.WriteLine(DateTime.Now.ToString(ESDWebServiceSettings.WEBSERVICE_DATE_LOG_FORMAT) + " " + ESDWebServiceConstants.LANG_ESD_ENDPOINT_POST_DEBUG.Replace("%1", endpnt).Replace("%2", message));
                    break;
            }
        }

        /// <summary>
        /// The shorter overloads pad the missing arguments with empty strings and forward to the
        /// full overload. For example, ERROR_IMPORT_RECORD given only product ends with Record
        /// number: and nothing after it.
        /// </summary>
        public static void outputConsoleDatabaseMessage(int dbLogMessageID)
        {
            outputConsoleDatabaseMessage(dbLogMessageID, "", "", "", "", "");
        }

        public static void outputConsoleDatabaseMessage(int dbLogMessageID, string arg0)
        {
            outputConsoleDatabaseMessage(dbLogMessageID, arg0, "", "", "", "");
        }

        public static void outputConsoleDatabaseMessage(int dbLogMessageID, string arg0, string arg1)
        {
            outputConsoleDatabaseMessage(dbLogMessageID, arg0, arg1, "", "", "");
        }

        public static void outputConsoleDatabaseMessage(int dbLogMessageID, string arg0, string arg1, string arg2)
        {
            outputConsoleDatabaseMessage(dbLogMessageID, arg0, arg1, arg2, "", "");
        }

        /// <summary>
        /// Formats the template for dbLogMessageID with arg0 to arg3 and writes it after a
        /// timestamp, e.g. ATTEMPT_IMPORT_DATA with arg0 products prints Attempting to import
        /// products data.
        /// </summary>
        public static void outputConsoleDatabaseMessage(int dbLogMessageID, string arg0, string arg1, string arg2, string arg3,  string message)
        {
            string template = "";

            if (!LANG_ESD_DATABASE_MESSAGES.TryGetValue(dbLogMessageID, out template))
            {
                // Reset to empty because TryGetValue leaves null on a miss and String.Format
                // throws on a null format; the line then holds only the timestamp and a space.
                template = "";
            }

            Console.WriteLine(DateTime.Now.ToString(ESDWebServiceSettings.WEBSERVICE_DATE_LOG_FORMAT) + " " + String.Format(template, arg0, arg1, arg2, arg3));
        }
    }
}
