// Stand-in for the EcommerceStandardsDocuments library (no registry serves it): only the members
// that the connector uses.
using System.Collections.Generic;

namespace EcommerceStandardsDocuments
{
    /// <summary>
    /// Base of every ESD document: a result status and its message. The status codes are those of
    /// ESDWebServiceConstants.LANG_ESD_RESULT_MESSAGES.
    /// </summary>
    public class ESDocument
    {
        public const int DOCUMENT_RESULT_SUCCESSFULL = 1;
        public const int DOCUMENT_RESULT_ERROR = 2;
        public const int DOCUMENT_RESULT_FAILED = 3;
        public const int DOCUMENT_RESULT_PROCESSING_ERROR = 10;

        public int resultStatus;
        public string message;

        public ESDocument()
        {
        }

        public ESDocument(int resultStatus, string message)
        {
            this.resultStatus = resultStatus;
            this.message = message;
        }
    }

    public class ESDocumentConstants
    {
        public const string CONFIG_DATA_FIELDS = "dataFields";
    }

    public class ESDocumentCategory : ESDocument
    {
        public Dictionary<string, string> configs;
        public ESDRecordCategory[] dataRecords;
    }

    public class ESDocumentMakerModel : ESDocument
    {
        public Dictionary<string, string> configs;
        public ESDRecordMakerModel[] dataRecords;
    }

    public class ESDocumentMaker : ESDocument
    {
        public ESDRecordMaker[] dataRecords;
    }

    public class ESDocumentMakerModelMapping : ESDocument
    {
        public ESDRecordMakerModelMapping[] dataRecords;
    }
}
