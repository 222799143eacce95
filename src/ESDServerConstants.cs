/*
 * Defines the status codes that the imports and key look-ups return, the message keys for the
 * import steps, and the kinds of endpoint console messages. Each step key and message kind is a
 * const alias of an ESDWebServiceConstants ID, so the importers, the logger and the message table
 * share one set of numbers.
 */
namespace PartsDBWebservice
{
    /// <summary>
    /// Result statuses of the imports and key look-ups.
    /// </summary>
    public class ESDServerConstantsStatusCodes
    {
        /// <summary>
        /// Callers compare a result against these two values for equality; any other value matches
        /// neither.
        /// </summary>
        public const int STATUS_SUCCESS = 1;
        public const int STATUS_ERROR = 10;
    }

    /// <summary>
    /// The import steps, each a key of ESDWebServiceConstants.LANG_ESD_DATABASE_MESSAGES.
    /// </summary>
    public class ESDServerConstantsDatabaseMessages
    {
        /// <summary>
        /// This key and the six after it alias the attempt and success message IDs; the keys from
        /// DATABASE_PREPARE_STATEMENTS down alias error message IDs.
        /// </summary>
        public const int LOADING_IMPORT = ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ATTEMPT_IMPORT_DATA;
        public const int BEGIN_TRANSACTION = ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ATTEMPT_PROCESS_CONFIGS;
        public const int DATABASE_PREPARE_STATEMENTS_COMPLETE = ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ATTEMPT_PRE_PROCESS;
        public const int PROCESSING_RECORDS = ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ATTEMPT_PROCESS;
        public const int PROCESS_RECORDS_COMPLETE = ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ATTEMPT_POST_PROCESS;
        public const int END_TRANSACTION = ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ATTEMPT_COMMIT_CHANGES;
        public const int DATABASE_LOAD_COMPLETE = ESDWebServiceConstants.DB_LOG_MESSAGE_ID_IMPORT_SUCCESS;
        /// <summary>
        /// Although its name reads like a step, this key aliases the prepare-import error message
        /// ID.
        /// </summary>
        public const int DATABASE_PREPARE_STATEMENTS = ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ERROR_PREPARE_IMPORT;
        public const int LOADING_DOCUMENT_ERROR = ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ERROR_IMPORT;
        public const int DATABASE_OPEN_ERROR = ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ERROR_CONNECTION;
        /// <summary>
        /// A failure while loading one record is reported with the unknown-record-field update
        /// error message.
        /// </summary>
        public const int LOADING_RECORD_ERROR = ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ERROR_UPDATE_UNKNOWN_RECORD_FIELD;
        public const int LOADING_INACTIVATE_EXCEPTION = ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ERROR_DEACTIVATE_RECORDS;
        public const int PRODUCT_LINK_INSERT_RECORD_ERROR = ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ERROR_ASSIGN_MAPPED_RECORD;
        public const int PRODUCT_LINK_INACTIVATE_EXCEPTION = ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ERROR_DEACTIVATE_MAPPED_RECORDS;
    }

    /// <summary>
    /// The message kinds that WebRequestHTTP logs with outputConsoleMessage.
    /// </summary>
    public class WebServiceDataSourceThread
    {
        /// <summary>
        /// Both levels alias the same endpoint debug method ID, so code that receives either value
        /// cannot tell which level was meant.
        /// </summary>
        public const int ENDPOINT_CONSOLE_MESSAGE_LEVEL_VERBOSE = ESDWebServiceConstants.ESD_ENDPOINT_METHOD_GET_DEBUG;
        public const int ENDPOINT_CONSOLE_MESSAGE_LEVEL_DEBUG = ESDWebServiceConstants.ESD_ENDPOINT_METHOD_GET_DEBUG;
    }
}
