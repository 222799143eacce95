/*
 * Wraps an HTTP call's status, message and raw body text as an ESDocument, and can turn the body
 * into a JSON token on request. Both constructors leave the raw body in place and start in "RAW"
 * mode. parseResponse("JSON") parses the body. Only after a successful parse does getJSONresponse
 * return a token.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel.Web;
using System.ServiceModel;
using EcommerceStandardsDocuments;
using Newtonsoft.Json.Linq;


namespace PartsDBWebservice
{
    [DataContract]
    public class WebResultHTTPResponse : ESDocument
    {
        [DataMember]
        public string responseBodyRaw;

        /// <summary>
        /// Is "RAW" until a JSON parse succeeds, then becomes "JSON".
        /// </summary>
        private string responseType;
        private JToken token;

        public WebResultHTTPResponse(int resultStatus, string message)
        {
            // The resultStatus and message fields are inherited from ESDocument.
            this.resultStatus = resultStatus;
            this.message = message;
            this.responseBodyRaw = "";
            this.responseType = "RAW";
        }

        public WebResultHTTPResponse(int resultStatus, string message, string responseBodyRaw)
        {
            this.resultStatus = resultStatus;
            this.message = message;
            this.responseBodyRaw = responseBodyRaw;
            this.responseType = "RAW";
        }

        /// <summary>
        /// Returns true only when "JSON" is requested, the body is non-null and parsing succeeds.
        /// Any other requested type returns false and changes nothing.
        /// </summary>
        public bool parseResponse(string responseType) {
            bool ret = false;

            if (responseBodyRaw != null)
            {
                try
                {
                    if (responseType == "JSON")
                    {
                        this.token = JToken.Parse(this.responseBodyRaw); 
                        this.responseType = "JSON";
                        ret = true;
                    }
                }
                catch (Exception e)
                {
                    // On a parse failure the original message is overwritten with the error text,
                    // and the token and type stay as they were.
                    this.message = "Parsing JSON Data Failed: " + e.Message;
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns null unless an earlier parseResponse("JSON") call succeeded.
        /// </summary>
        public JToken getJSONresponse() {
            return this.token;
        }
    }
}
