/*
 * Sends HTTP requests to web services and turns their replies into result objects: one static
 * method uploads a payload, one fetches a single page of JSON or XML data, and one logs in and
 * reads session and authentication cookie values from the reply. The two requestRecordData
 * overloads drive paging. On each pass they refresh or reuse the login session, fill page
 * placeholders into the URL, body and headers, and fetch the page through
 * getExportDataFromWebService. They then walk the records with JSON paths and hand each one to a
 * caller callback. The last key IDs, the page identifier, the unique ID set and requestParams
 * carry over from one page to the next, and hasMorePagesOfRecords decides whether another pass
 * runs. In the three request methods, headers are newline-separated 'Name: value' text, and a few
 * names are mapped to request properties.
 */
using EcommerceStandardsDocuments;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;

namespace PartsDBWebservice
{
   

    /// <summary>
    /// Has only static members and constants, so it keeps no state between calls; all per-run state
    /// lives in locals and in the ref or out parameters of the paging methods.
    /// </summary>
    public class WebRequestHTTP
    {
        /// <summary>
        /// Header-name prefixes end with a colon. They are matched case-insensitively against the
        /// start of each trimmed header line, and their length is used to cut the name off, leaving
        /// the value to be trimmed.
        /// </summary>
        public const string HTTP_HEADER_CONTENT_TYPE_NAME = "Content-Type:";

        /// <summary>
        /// Used as the Content-Type of an upload when the header text supplies none.
        /// </summary>
        public const string HTTP_HEADER_CONTENT_TYPE_JSON = "application/json; charset=utf-8";

        public const string HTTP_HEADER_CONTENT_TYPE_XML = "application/xml; charset=utf-8";

        public const string HTTP_HEADER_CONTENT_TYPE_CSV = "text/csv; charset=utf-8";

        /// <summary>
        /// Matched against a whole trimmed header line, ignoring case. A match switches the request
        /// body to gzip compression.
        /// </summary>
        public const string HTTP_HEADER_CONTENT_ENCODING_GZIP = "Content-Encoding: Gzip";

        public const string HTTP_HEADER_ACCEPT = "Accept:";

        public const string HTTP_HEADER_USER_AGENT_NAME = "User-Agent:";

        public const string HTTP_HEADER_COOKIE = "Cookie:";

        /// <summary>
        /// Has no colon because it is passed as a header name to WebHeaderCollection.GetValues when
        /// the login response is read.
        /// </summary>
        public const string HTTP_HEADER_SET_COOKIE = "Set-Cookie";

        /// <summary>
        /// This and the auth-key constant include the '=' so that the StartsWith test and the
        /// Replace in createSessionFromWebService remove the cookie name and the equals sign
        /// together, leaving the value and any attributes.
        /// </summary>
        public const string HTTP_HEADER_COOKIE_SESSION_ID = "ASP.NET_SessionId=";

        public const string HTTP_HEADER_COOKIE_AUTH_KEY = ".ASPXAUTH=";


        /// <summary>
        /// Method names are compared against trimmed, upper-cased input, so ' put ' selects PUT.
        /// </summary>
        public const string HTTP_METHOD_GET = "GET";

        public const string HTTP_METHOD_POST = "POST";

        public const string HTTP_METHOD_PUT = "PUT";

        public const string HTTP_METHOD_DELETE = "DELETE";


        /// <summary>
        /// Compared exactly against the response data type in getExportDataFromWebService. Only an
        /// exact XML match takes the XML branch; any other value is parsed as JSON.
        /// </summary>
        public const string DATA_SOURCE_DATA_TYPE_XML = "XML";

        public const string DATA_SOURCE_DATA_TYPE_JSON = "JSON";


        /// <summary>
        /// Any page size of zero or below, this one included, makes hasMorePagesOfRecords report no
        /// further pages, so only one page is fetched.
        /// </summary>
        public const int RECORDS_PER_PAGE_NOT_REQUIRED = -1;

        /// <summary>
        /// Makes an HTTP request in order to upload ESD data to a web service.
        /// </summary>
        /// <param name="endpointID">The ID of the endpoint that is making the request.</param>
        /// <param name="httpRequestMethod">The HTTP request method POST, PUT, DELETE or GET.</param>
        /// <param name="requestURL">The URL to upload the data.</param>
        /// <param name="requestContent">The payload data to upload.</param>
        /// <param name="connectionTimeoutSeconds">The HTTP connection timeout.</param>
        /// <param name="httpRequestHeaders">The HTTP headers to send.</param>
        /// <param name="expectedResponseRegex">The text that is expected to be returned from the web service.</param>
        /// <returns></returns>
        public static WebResultHTTPResponse importDataIntoWebService(int endpointID, string httpRequestMethod, string requestURL, int connectionTimeoutSeconds, string requestContent, string httpRequestHeaders, string expectedResponseRegex)
        {

            // The result starts as an error with a generic message. It becomes success only on an
            // accepted status code, plus a matching pattern when one is given. It stays in this
            // error state when a status outside the accepted set arrives without an exception.
            WebResultHTTPResponse result = new WebResultHTTPResponse(ESDocument.DOCUMENT_RESULT_ERROR, "Unable to upload the ESD data to the data source.");

            // Declared outside the try so that the finally block can abort and close whatever was
            // created before a failure.
            HttpWebRequest httpRequest = null;
            HttpWebResponse httpResponse = null;
            StreamReader streamReader = null;
            // Set when a header line equals the gzip Content-Encoding header; it decides whether
            // the body is compressed.
            bool requestContentEncodingIsZip = false;

            HttpStatusCode httpResponseCode = 0;

            try
            {

                ESDWebServiceConstants.outputConsoleMessage(endpointID, WebServiceDataSourceThread.ENDPOINT_CONSOLE_MESSAGE_LEVEL_VERBOSE, "Attempting to upload data to the web service: " + requestURL);

                httpRequest = System.Net.HttpWebRequest.Create(requestURL) as HttpWebRequest;
                // The timeout is in milliseconds, so 30 seconds becomes 30000.
                httpRequest.Timeout = connectionTimeoutSeconds * 1000;
                // Lets the response stream be read as plain text even when the server compresses
                // its reply.
                httpRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;


                WebHeaderCollection requestHeaders = httpRequest.Headers;

                //Adds headers to the HTTP request.
                bool foundContentType = false;
                // Header text is split on newlines only and empty lines are dropped. The Trim
                // calls in the name checks cope with spaces or a carriage return around each line.
                string[] headerKeyValues = httpRequestHeaders.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (headerKeyValues.Length > 0)
                {

                    for (int i = 0; i < headerKeyValues.Length; i++)
                    {
                        // This test is a separate if, not part of the chain below. The gzip line
                        // therefore still falls through to the final else and is also sent as an
                        // ordinary Content-Encoding header.
                        if (headerKeyValues[i].Trim().ToUpper() == HTTP_HEADER_CONTENT_ENCODING_GZIP.ToUpper())
                        {
                            requestContentEncodingIsZip = true;
                        }
                        // Content-Type, User-Agent and Accept are set through HttpWebRequest
                        // properties because WebHeaderCollection rejects them as restricted
                        // headers. The value is the trimmed text after the name prefix:
                        // 'content-type: text/xml' gives 'text/xml'.
                        if (headerKeyValues[i].Trim().ToUpper().StartsWith(HTTP_HEADER_CONTENT_TYPE_NAME.ToUpper()))
                        {
                            httpRequest.ContentType = headerKeyValues[i].Trim().Substring(HTTP_HEADER_CONTENT_TYPE_NAME.Length).Trim();
                            foundContentType = true;
                        }
                        else if (headerKeyValues[i].Trim().ToUpper().StartsWith(HTTP_HEADER_USER_AGENT_NAME.ToUpper()))
                        {
                            httpRequest.UserAgent = headerKeyValues[i].Trim().Substring(HTTP_HEADER_USER_AGENT_NAME.Length).Trim();
                        }
                        else if (headerKeyValues[i].Trim().ToUpper().StartsWith(HTTP_HEADER_ACCEPT.ToUpper()))
                        {
                            httpRequest.Accept = headerKeyValues[i].Trim().Substring(HTTP_HEADER_ACCEPT.Length).Trim();
                        }
                        else
                        {
                            // Any other line goes to WebHeaderCollection.Add in 'Name: value'
                            // form. Add throws on a line without a colon or with a restricted
                            // name, and the general catch reports that as a failure.
                            requestHeaders.Add(headerKeyValues[i]);
                        }
                    }//End of for each loop.
                }//End of if statement to check if there are valid HTTP headers to send.

                // Without a Content-Type line, the upload is labelled as UTF-8 JSON.
                if (!foundContentType)
                {
                    httpRequest.ContentType = HTTP_HEADER_CONTENT_TYPE_JSON;
                }


                // POST is the default, and the switch overrides it only for PUT, DELETE or GET, so
                // an unknown or empty method name still posts. A null method name throws and is
                // reported by the general catch.
                httpRequest.Method = HTTP_METHOD_POST;

                switch (httpRequestMethod.Trim().ToUpper())
                {
                    case HTTP_METHOD_PUT:
                        httpRequest.Method = HTTP_METHOD_PUT;
                        break;
                    case HTTP_METHOD_DELETE:
                        httpRequest.Method = HTTP_METHOD_DELETE;
                        break;
                    case HTTP_METHOD_GET:
                        httpRequest.Method = HTTP_METHOD_GET;
                        break;
                }



                // The method and content type must already be set here, because HttpWebRequest
                // does not allow changing them once the request stream is opened. A GET request
                // sends no body.
                if (httpRequest.Method != HTTP_METHOD_GET)
                {
                    using (var postRequestWriter = new StreamWriter(httpRequest.GetRequestStream()))
                    {

                        // The content is first written into a memory buffer through a
                        // StreamWriter, which encodes it as UTF-8. The buffered bytes are used
                        // only on the gzip path.
                        using (MemoryStream memoryRequestContentStream = new MemoryStream())
                        {
                            using (StreamWriter memoryRequestContentStreamWriter = new StreamWriter(memoryRequestContentStream))
                            {
                                memoryRequestContentStreamWriter.Write(requestContent);
                                memoryRequestContentStreamWriter.Flush();


                                // With gzip, the buffered bytes are compressed straight into the
                                // request stream, and disposing the GZipStream completes the
                                // compressed data. Otherwise the plain text goes through the outer
                                // writer.
                                if (requestContentEncodingIsZip)
                                {
                                    using (GZipStream gzStream = new GZipStream(httpRequest.GetRequestStream(),
                                             CompressionMode.Compress))
                                    {
                                        byte[] requestContentData = memoryRequestContentStream.ToArray();
                                        gzStream.Write(requestContentData, 0, requestContentData.Length);
                                    }
                                }
                                else
                                {
                                    postRequestWriter.Write(requestContent);
                                }

                            }
                        }



                        // Flushing and closing the writer completes the request body before
                        // GetResponse is called.
                        postRequestWriter.Flush();
                        postRequestWriter.Close();
                    }
                }



                // GetResponse throws a WebException for error status codes and timeouts, which
                // sends control to the WebException catch instead of the status check below.
                httpResponse = (System.Net.HttpWebResponse)httpRequest.GetResponse();
                httpResponseCode = httpResponse.StatusCode;

                ESDWebServiceConstants.outputConsoleMessage(endpointID, WebServiceDataSourceThread.ENDPOINT_CONSOLE_MESSAGE_LEVEL_VERBOSE, "Data attempted to be sent via HTTP to data source. Response Code: " + httpResponseCode);


                // Only 200, 201, 202 and 302 count as success here.
                if (httpResponseCode == HttpStatusCode.OK || httpResponseCode == HttpStatusCode.Accepted || httpResponseCode == HttpStatusCode.Created || httpResponseCode == HttpStatusCode.Found)
                {

                    // The response body is read only when a pattern is given; without one,
                    // responseBodyRaw keeps the result's initial value.
                    if (!string.IsNullOrWhiteSpace(expectedResponseRegex))
                    {
                        ESDWebServiceConstants.outputConsoleMessage(endpointID, WebServiceDataSourceThread.ENDPOINT_CONSOLE_MESSAGE_LEVEL_VERBOSE, "Attempting to check if the response from the data source contains successful response body data. Regular Expression: " + expectedResponseRegex);
                        streamReader = new StreamReader(httpResponse.GetResponseStream(), Encoding.UTF8);
                        result.responseBodyRaw = streamReader.ReadToEnd();

                        // The pattern may match anywhere in the body, not only the whole text: the
                        // pattern 'success' matches the body '{"status":"success"}'. An invalid
                        // pattern throws and is reported through the general catch.
                        Regex regexToTestForValidResponse = new Regex(expectedResponseRegex);
                        Match matchToResult = regexToTestForValidResponse.Match(result.responseBodyRaw);

                        if (matchToResult.Success)
                        {
                            result.resultStatus = ESDocument.DOCUMENT_RESULT_SUCCESSFULL;
                        }
                        else
                        {
                            result.resultStatus = ESDocument.DOCUMENT_RESULT_FAILED;
                            // The failure message carries the whole response body and the pattern,
                            // so a large response makes a long message.
                            result.message = "The response returned from the data source does not match the expected response. Response data: " + result.responseBodyRaw + " Matching Regular Expression: " + expectedResponseRegex;
                        }
                    }
                    else
                    {
                        result.resultStatus = ESDocument.DOCUMENT_RESULT_SUCCESSFULL;
                    }//End of if statement to check if a regular expression needs to be checked against the response body.
                }//End of if statement to check if the response code returned a successful response.

            }
            catch (WebException webExp)
            {
                // Any WebException, including an HTTP error status, marks the upload as failed.
                // Only a timeout gets its own message, which states the configured number of
                // seconds.
                result.resultStatus = ESDocument.DOCUMENT_RESULT_FAILED;

                if (webExp.Status == WebExceptionStatus.Timeout)
                {
                    result.message = "The data import was aborted since it was taking too long for the data source to return a success response. Timed out after: " + connectionTimeoutSeconds + " seconds";
                }
                else
                {
                    result.message = webExp.Message;
                }
            }
            catch (Exception exp)
            {
                // Other exceptions, such as a bad URL, a malformed header line, an invalid pattern
                // or a null header text, are also reported as failures carrying the exception
                // text.
                result.resultStatus = ESDocument.DOCUMENT_RESULT_FAILED;
                result.message = "An error occurred while trying to import data to the data source web service. Error: " + exp.Message;
            }
            finally
            {
                // Cleanup runs on every path. Abort releases the connection whether or not a
                // response was read, and the response and the reader are closed after it.
                if (httpRequest != null)
                {
                    httpRequest.Abort();
                    httpRequest = null;
                }

                if (httpResponse != null)
                {
                    httpResponse.Close();
                    httpResponse = null;
                }

                if (streamReader != null)
                {
                    streamReader.Close();
                    streamReader = null;
                }
            }//End of try, catch, and finally statement.

            return result;
        }



        /// <summary>
        /// Makes an HTTP request in order to fetch data from a web service.
        /// </summary>
        /// <param name="endpointID">The ID of the data source endpoint that is requesting the data.</param>
        /// <param name="requestURL">The URL of the web service.</param>
        /// <param name="connectionTimeoutSeconds">The HTTP connection timeout.</param>
        /// <param name="requestContent">The content of the HTTP request.</param>
        /// <param name="expectedResponseRegex">The text that is expected to be returned from the web service.</param>
        /// <param name="requestMethod">The HTTP request method.</param>
        /// <param name="dataSourceDataType">The data format returned, either XML or JSON.</param>
        /// <param name="jsonDataDocuments">The JSON data returned form the web service.</param>
        /// <param name="pageNumber">The current page number to request.</param>
        /// <returns></returns>
        public static WebResultHTTPResponse getExportDataFromWebService(int endpointID, string requestURL, int connectionTimeoutSeconds, string requestContent, string dataRequestHeaders, string expectedResponseRegex, string requestMethod, string dataSourceDataType, int pageNumber, JObject initialRequestParams, out List<JToken> jsonDataDocuments, out JObject requestParams)
        {
            // The out parameters are assigned before any work, so the caller gets an empty list
            // even when the request fails. On success exactly one document is added.
            jsonDataDocuments = new List<JToken>();
            // Starts as an error with an empty message, which later branches overwrite on success,
            // on a pattern mismatch, on a parse failure or on an exception. A status outside the
            // accepted set that arrives without an exception leaves it as an error with no
            // message.
            WebResultHTTPResponse result = new WebResultHTTPResponse(ESDocument.DOCUMENT_RESULT_ERROR, "");
            // requestParams begins as the base object from getRequestParams, and the caller's
            // params are copied over it with the indexer, so a name present in both takes the
            // caller's value. In requestRecordData the same variable is passed in and then
            // receives this new object.
            requestParams = UtilsDataParserWebServiceJSON.getRequestParams();

            if (initialRequestParams != null)
            {
                foreach (string requestParamName in initialRequestParams.Properties().Select(p => p.Name).ToList())
                {
                    requestParams[requestParamName] = initialRequestParams[requestParamName];
                }
            }

            try
            {
                HttpWebRequest httpRequest = null;
                HttpWebResponse httpResponse = null;

                HttpStatusCode httpResponseCode = 0;

                StreamReader streamReader = null;
                bool requestContentEncodingIsZip = false;


                string requestURLEvaluated = "";
                string dataRequestHeaderEvaluated = "";
                string requestContentEvaluated = "";



                // The inner try handles request failures and always runs the cleanup in its
                // finally. The outer catch reports anything that escapes it with status 12.
                try
                {


                    // The URL is run through evaluateJSONExpression with the merged params and the
                    // page number before it is parsed. A result that is not an absolute URI makes
                    // the Uri constructor throw, which is reported as a processing error.
                    requestURLEvaluated = UtilsDataParserWebServiceJSON.evaluateJSONExpression(requestURL, requestParams, 0, 0, pageNumber);
                    Uri requestURI = new Uri(requestURLEvaluated);

                    httpRequest = HttpWebRequest.Create(requestURI) as HttpWebRequest;
                    httpRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                    httpRequest.Timeout = connectionTimeoutSeconds * 1000;
                    // A fresh cookie container is needed so that 'Cookie:' header lines can be
                    // turned into cookies below; CookieContainer.Add would fail on a null
                    // container.
                    httpRequest.CookieContainer = new CookieContainer();


                    // Headers are evaluated the same way as the URL, so expressions inside header
                    // values resolve against the same params.
                    dataRequestHeaderEvaluated = UtilsDataParserWebServiceJSON.evaluateJSONExpression(dataRequestHeaders, requestParams, 0, 0, pageNumber);
                    //Adds headers to the HTTP request.
                    WebHeaderCollection requestHeaders = httpRequest.Headers;
                    string[] headerKeyValues = dataRequestHeaderEvaluated.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    if (headerKeyValues.Length > 0)
                    {

                        for (int i = 0; i < headerKeyValues.Length; i++)
                        {
                            // As in the upload method, the gzip line is tested on its own and also
                            // falls through to the plain-header branch. Unlike the upload method,
                            // no default Content-Type is applied here when the header text has
                            // none.
                            if (headerKeyValues[i].Trim().ToUpper() == HTTP_HEADER_CONTENT_ENCODING_GZIP.ToUpper())
                            {
                                requestContentEncodingIsZip = true;
                            }
                            if (headerKeyValues[i].Trim().ToUpper().StartsWith(HTTP_HEADER_CONTENT_TYPE_NAME.ToUpper()))
                            {
                                httpRequest.ContentType = headerKeyValues[i].Trim().Substring(HTTP_HEADER_CONTENT_TYPE_NAME.Length).Trim();
                            }
                            else if (headerKeyValues[i].Trim().ToUpper().StartsWith(HTTP_HEADER_USER_AGENT_NAME.ToUpper()))
                            {
                                httpRequest.UserAgent = headerKeyValues[i].Trim().Substring(HTTP_HEADER_USER_AGENT_NAME.Length).Trim();
                            }
                            else if (headerKeyValues[i].Trim().ToUpper().StartsWith(HTTP_HEADER_ACCEPT.ToUpper()))
                            {
                                httpRequest.Accept = headerKeyValues[i].Trim().Substring(HTTP_HEADER_ACCEPT.Length).Trim();
                            }
                            else if (headerKeyValues[i].Trim().ToUpper().StartsWith(HTTP_HEADER_COOKIE.ToUpper()))
                            {
                                // A 'Cookie: name=value' line is split on '=' and only the first
                                // two parts are used: the name is the text before the first '=',
                                // and the value runs up to the next '='. 'Cookie:
                                // ASP.NET_SessionId=abc' adds the cookie ASP.NET_SessionId with
                                // the value abc. A line without '=' is skipped.
                                string[] cookieNameValuePair = headerKeyValues[i].Trim().Substring(HTTP_HEADER_COOKIE.Length).Trim().Split('=');

                                if (cookieNameValuePair.Length > 1)
                                {
                                    // The cookie is scoped to the request's scheme and host with
                                    // the path '/', so the container sends it with this request
                                    // whatever the URL path is.
                                    httpRequest.CookieContainer.Add(new Uri(requestURI.Scheme + "://" + requestURI.Host), new Cookie(cookieNameValuePair[0], cookieNameValuePair[1], "/"));
                                }
                            }
                            else
                            {
                                requestHeaders.Add(headerKeyValues[i]);
                            }
                        }//End of for each loop.
                    }//End of if statement to check if there are valid HTTP headers to send.

                    //Set the HTTP request method
                    httpRequest.Method = HTTP_METHOD_GET;

                    // GET is the default here, unlike in the upload method; only PUT, DELETE or
                    // POST override it.
                    switch (requestMethod.Trim().ToUpper())
                    {
                        case HTTP_METHOD_PUT:
                            httpRequest.Method = HTTP_METHOD_PUT;
                            break;
                        case HTTP_METHOD_DELETE:
                            httpRequest.Method = HTTP_METHOD_DELETE;
                            break;
                        case HTTP_METHOD_POST:
                            httpRequest.Method = HTTP_METHOD_POST;
                            break;
                    }

                    if (httpRequest.Method != HTTP_METHOD_GET)
                    {
                        // The logged body is the text before expression evaluation. The text
                        // actually sent is the evaluated requestContentEvaluated.
                        ESDWebServiceConstants.outputConsoleMessage(endpointID, WebServiceDataSourceThread.ENDPOINT_CONSOLE_MESSAGE_LEVEL_VERBOSE, "HTTP Request Body: \n\n" + requestContent);

                        // Opening the request stream fixes the method and headers, so all header
                        // processing has to come before this point.
                        using (var postRequestWriter = new StreamWriter(httpRequest.GetRequestStream()))
                        {

                            using (MemoryStream memoryRequestContentStream = new MemoryStream())
                            {
                                using (StreamWriter memoryRequestContentStreamWriter = new StreamWriter(memoryRequestContentStream))
                                {
                                    // The body is evaluated with the same params and page number
                                    // as the URL and headers, and only for methods other than GET;
                                    // a GET request sends no body.
                                    requestContentEvaluated = UtilsDataParserWebServiceJSON.evaluateJSONExpression(requestContent, requestParams, 0, 0, pageNumber);
                                    memoryRequestContentStreamWriter.Write(requestContentEvaluated);
                                    memoryRequestContentStreamWriter.Flush();


                                    // The gzip path compresses the buffered UTF-8 bytes of the
                                    // evaluated body; the plain path writes the evaluated text
                                    // through the outer writer.
                                    if (requestContentEncodingIsZip)
                                    {
                                        using (GZipStream gzStream = new GZipStream(httpRequest.GetRequestStream(),
                                                 CompressionMode.Compress))
                                        {
                                            byte[] requestContentData = memoryRequestContentStream.ToArray();
                                            gzStream.Write(requestContentData, 0, requestContentData.Length);
                                        }
                                    }
                                    else
                                    {
                                        postRequestWriter.Write(requestContentEvaluated);
                                    }

                                }
                            }



                            postRequestWriter.Flush();
                            postRequestWriter.Close();
                        }
                    }



                    // Error statuses and timeouts surface as a WebException and land in the catch
                    // below as processing errors, not as FAILED as in the upload method.
                    httpResponse = (System.Net.HttpWebResponse)httpRequest.GetResponse();
                    httpResponseCode = httpResponse.StatusCode;


                    // The body is always read here, because it is needed both for the optional
                    // pattern check and for parsing.
                    if (httpResponseCode == HttpStatusCode.OK || httpResponseCode == HttpStatusCode.Accepted || httpResponseCode == HttpStatusCode.Created || httpResponseCode == HttpStatusCode.Found)
                    {
                        streamReader = new StreamReader(httpResponse.GetResponseStream(), Encoding.UTF8);
                        result.responseBodyRaw = streamReader.ReadToEnd();

                        // validResponse stays true when no pattern is given, so in that case the
                        // body is parsed without any check.
                        bool validResponse = true;
                        //Check to see if validation regular expression needs to be performed against the response body.
                        if (!string.IsNullOrWhiteSpace(expectedResponseRegex))
                        {
                            ESDWebServiceConstants.outputConsoleMessage(endpointID, WebServiceDataSourceThread.ENDPOINT_CONSOLE_MESSAGE_LEVEL_VERBOSE, "Attempting to check if the response from the data source contains successful response body data. Regular Expression: " + expectedResponseRegex);

                            Regex regexToTestForValidResponse = new Regex(expectedResponseRegex);
                            Match matchToResult = regexToTestForValidResponse.Match(result.responseBodyRaw);

                            if (matchToResult.Success)
                            {
                                result.resultStatus = ESDocument.DOCUMENT_RESULT_SUCCESSFULL;
                            }
                            else
                            {
                                result.resultStatus = ESDocument.DOCUMENT_RESULT_FAILED;
                                result.message = "The response returned from the data source does not match the expected response. Response data: " + result.responseBodyRaw + " Matching Regular Expression: " + expectedResponseRegex;
                                validResponse = false;
                            }
                        }//End of if statement to check if a string responsed validation should be performed.

                        if (validResponse)
                        {
                            // The type check is exact and case-sensitive: 'XML' is converted,
                            // while 'xml' or any other value goes to the JSON branch.
                            if (dataSourceDataType == DATA_SOURCE_DATA_TYPE_XML)
                            {
                                // XML is converted to JSON text with JsonConvert.SerializeXmlNode
                                // so that both data types reach callers as JSON, and
                                // responseBodyRaw is overwritten with that JSON. For example,
                                // '<a><b>1</b></a>' becomes '{"a":{"b":"1"}}'.
                                XmlDocument xmlDoc = new XmlDocument();

                                try
                                {
                                    //Convert the XML response XML document.
                                    xmlDoc.LoadXml(result.responseBodyRaw);

                                    //Convert the XML document into a JSON docuemnt.
                                    result.responseBodyRaw = JsonConvert.SerializeXmlNode(xmlDoc);


                                    //Convert the JSON raw text to a JSON object.
                                    if (result.parseResponse(DATA_SOURCE_DATA_TYPE_JSON))
                                    {
                                        // The parsed response is the only document added for this
                                        // page; the paging loop later applies the record-set paths
                                        // to it.
                                        jsonDataDocuments.Add(result.getJSONresponse());
                                        result.resultStatus = ESDocument.DOCUMENT_RESULT_SUCCESSFULL;
                                        result.message = "";
                                    }
                                    else
                                    {
                                        result.resultStatus = ESDocument.DOCUMENT_RESULT_PROCESSING_ERROR;
                                        result.message = "Invalid data returned from API that was not it the JSON format.";
                                    }

                                }
                                catch (Exception xmlExp)
                                {
                                    // Malformed XML or a failed conversion becomes a processing
                                    // error, and jsonDataDocuments stays empty.
                                    result.resultStatus = ESDocument.DOCUMENT_RESULT_PROCESSING_ERROR;
                                    result.message = "Unable to convert XML data into JSON. Error: " + xmlExp.Message;
                                }


                            }
                            else
                            {//Data returned is JSON data type.

                                //Convert the JSON raw text to a JSON object.
                                if (result.parseResponse(DATA_SOURCE_DATA_TYPE_JSON))
                                {
                                    jsonDataDocuments.Add(result.getJSONresponse());
                                    result.resultStatus = ESDocument.DOCUMENT_RESULT_SUCCESSFULL;
                                    result.message = "";
                                }
                                else
                                {
                                    result.resultStatus = ESDocument.DOCUMENT_RESULT_PROCESSING_ERROR;
                                    result.message = "Invalid data returned from API that was not it the JSON format.";
                                }

                            }//End of if else statement to check the type of data that was returned.

                        }//End of if statement to check if the reponse should be parsed.
                    }

                }
                catch (Exception exp)
                {
                    // Every failure in the inner block, including an HTTP error status, is
                    // reported as a processing error carrying the exception text.
                    result.resultStatus = ESDocument.DOCUMENT_RESULT_PROCESSING_ERROR;
                    result.message = "Error occurred when trying to make HTTP request. Error: " + exp.Message;
                }
                finally
                {
                    // Cleanup order matches the upload method: abort the request first, then close
                    // the response and the reader.
                    if (httpRequest != null)
                    {
                        httpRequest.Abort();
                        httpRequest = null;
                    }

                    if (httpResponse != null)
                    {
                        httpResponse.Close();
                        httpResponse = null;
                    }

                    if (streamReader != null)
                    {
                        streamReader.Close();
                        streamReader = null;
                    }
                }
            }
            catch (Exception exp)
            {
                result.message = "An error occurred while trying to generate HTTP request. Error: " + exp.Message;
                result.resultStatus = 12;
            }

            return result;
        }



        /// <summary>
        /// Logs in with a GET request and reads the session and authentication cookie values from
        /// the response's Set-Cookie headers. Success needs both values to be non-blank. The out
        /// values start as empty strings, so a failed login hands back empty strings.
        /// </summary>
        public static WebResultHTTPResponse createSessionFromWebService(int endpointID, string requestURL, int connectionTimeoutSeconds,
            string dataRequestHeaders, JObject initialRequestParams, out string sessionID, out string authenticationKey)
        {
            // The page number is fixed at 1 because expression evaluation needs one, even though
            // no paging happens here.
            int pageNumber = 1;
            sessionID = "";
            authenticationKey = "";
            WebResultHTTPResponse result = new WebResultHTTPResponse(ESDocument.DOCUMENT_RESULT_ERROR, "");
            // Unlike getExportDataFromWebService, this copies the caller's params with
            // JObject.Add, which throws if a name already exists in the base params. That loop
            // sits outside the try, so such an exception reaches the caller.
            JObject requestParams = UtilsDataParserWebServiceJSON.getRequestParams();

            if (initialRequestParams != null)
            {
                foreach (string requestParamName in initialRequestParams.Properties().Select(p => p.Name).ToList())
                {
                    requestParams.Add(requestParamName, initialRequestParams[requestParamName]);
                }
            }

            try
            {
                HttpWebRequest httpRequest = null;
                HttpWebResponse httpResponse = null;

                HttpStatusCode httpResponseCode = 0;


                string requestURLEvaluated = "";
                string dataRequestHeaderEvaluated = "";


                try
                {


                    requestURLEvaluated = UtilsDataParserWebServiceJSON.evaluateJSONExpression(requestURL, requestParams, 0, 0, pageNumber);
                    httpRequest = HttpWebRequest.Create(requestURLEvaluated) as HttpWebRequest;
                    httpRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                    httpRequest.Timeout = connectionTimeoutSeconds * 1000;


                    dataRequestHeaderEvaluated = UtilsDataParserWebServiceJSON.evaluateJSONExpression(dataRequestHeaders, requestParams, 0, 0, pageNumber);
                    //Adds headers to the HTTP request.
                    WebHeaderCollection requestHeaders = httpRequest.Headers;
                    // Header lines are handled as in the other methods, except that no gzip or
                    // Cookie handling is done; a 'Cookie:' line goes to the plain-header branch.
                    string[] headerKeyValues = dataRequestHeaderEvaluated.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    if (headerKeyValues.Length > 0)
                    {

                        for (int i = 0; i < headerKeyValues.Length; i++)
                        {
                            if (headerKeyValues[i].Trim().ToUpper().StartsWith(HTTP_HEADER_CONTENT_TYPE_NAME.ToUpper()))
                            {
                                httpRequest.ContentType = headerKeyValues[i].Trim().Substring(HTTP_HEADER_CONTENT_TYPE_NAME.Length).Trim();
                            }
                            else if (headerKeyValues[i].Trim().ToUpper().StartsWith(HTTP_HEADER_USER_AGENT_NAME.ToUpper()))
                            {
                                httpRequest.UserAgent = headerKeyValues[i].Trim().Substring(HTTP_HEADER_USER_AGENT_NAME.Length).Trim();
                            }
                            else if (headerKeyValues[i].Trim().ToUpper().StartsWith(HTTP_HEADER_ACCEPT.ToUpper()))
                            {
                                httpRequest.Accept = headerKeyValues[i].Trim().Substring(HTTP_HEADER_ACCEPT.Length).Trim();
                            }
                            else
                            {
                                requestHeaders.Add(headerKeyValues[i]);
                            }
                        }//End of for each loop.
                    }//End of if statement to check if there are valid HTTP headers to send.



                    //Set the HTTP request method
                    httpRequest.Method = HTTP_METHOD_GET;



                    // The login request is always a GET without a body.
                    httpResponse = httpRequest.GetResponse() as HttpWebResponse;
                    httpResponseCode = httpResponse.StatusCode;


                    // Only status 200 is checked here. Any other status that does not throw leaves
                    // the result as an error with an empty message.
                    if (httpResponseCode == HttpStatusCode.OK)
                    {

                        // GetValues returns null when the response has no Set-Cookie header. The
                        // foreach then throws, and the catch reports that as a processing error.
                        foreach (string cookieString in httpResponse.Headers.GetValues(HTTP_HEADER_SET_COOKIE))
                        {

                            // Each Set-Cookie value is matched by its prefix; removing the prefix
                            // and taking the text before the first ';' gives the value.
                            // 'ASP.NET_SessionId=abc123; path=/; HttpOnly' gives the sessionID
                            // 'abc123'. If the same cookie appears twice, the later value wins.
                            if (cookieString.StartsWith(HTTP_HEADER_COOKIE_SESSION_ID) && cookieString.Split(new char[] { ';' }).Length > 0)
                            {
                                sessionID = cookieString.Replace(HTTP_HEADER_COOKIE_SESSION_ID, "").Split(new char[] { ';' })[0];
                            }
                            else if (cookieString.StartsWith(HTTP_HEADER_COOKIE_AUTH_KEY) && cookieString.Split(new char[] { ';' }).Length > 0)
                            {
                                authenticationKey = cookieString.Replace(HTTP_HEADER_COOKIE_AUTH_KEY, "").Split(new char[] { ';' })[0];
                            }
                        }


                        // A missing cookie is turned into an exception so that the catch below
                        // produces the processing-error status and message.
                        if (!string.IsNullOrWhiteSpace(sessionID) && !string.IsNullOrWhiteSpace(authenticationKey))
                        {
                            result.resultStatus = ESDocument.DOCUMENT_RESULT_SUCCESSFULL;
                            result.message = "";
                        }
                        else
                        {
                            throw new Exception("Unable to find session ID and authentication key cookies. Authentication has failed.");
                        }

                    }//End of if statement to check if the response code returned a successful response.

                }
                catch (Exception exp)
                {
                    result.resultStatus = ESDocument.DOCUMENT_RESULT_PROCESSING_ERROR;
                    result.message = "Error occurred when trying to make HTTP request. Error: " + exp.Message;
                }
                finally
                {
                    if (httpRequest != null)
                    {
                        httpRequest.Abort();
                        httpRequest = null;
                    }

                    if (httpResponse != null)
                    {
                        httpResponse.Close();
                        httpResponse = null;
                    }
                }
            }
            catch (Exception exp)
            {
                result.message = "An error occurred while trying to generate HTTP request. Error: " + exp.Message;
                result.resultStatus = 12;
            }

            return result;
        }



        /// <summary>
        /// Callback called once per extracted record by the dictionary overload of
        /// requestRecordData. recordNumber is 1-based, recordIndex is 0-based within the page, and
        /// recordSetIndex is the position of the record-set path. Through the three ref strings the
        /// callback stores key values that the next page's URL, body and headers receive via the
        /// {lastKeyRecordID...} placeholders. The HashSet and the dictionary are the same instances
        /// on every page of one run, and requestRecordData does not use the returned value.
        /// </summary>
        public delegate T AddRecordToDataExportDictionary<T>(JToken dataRecord, int recordNumber, int recordSetIndex, int recordIndex, int pageNumber,
            ref string lastKeyRecordID, ref string lastKeyRecordID2, ref string lastKeyRecordID3, Dictionary<string, T> recordList,
            HashSet<string> uniqueKeyRecordIDList, JObject requestParams);


        /// <summary>
        /// Same contract as the dictionary callback, except that records go into a list, for the
        /// list overload of requestRecordData.
        /// </summary>
        public delegate T AddRecordToDataExportList<T>(JToken dataRecord, int recordNumber, int recordSetIndex, int recordIndex, int pageNumber,
            ref string lastKeyRecordID, ref string lastKeyRecordID2, ref string lastKeyRecordID3, List<T> recordList,
            HashSet<string> uniqueKeyRecordIDList, JObject requestParams);

        /// <summary>
        /// The path text is evaluated with the current params and page number before splitting, and
        /// the delimiter constant is used as a regular-expression pattern. The paths come back
        /// untrimmed; callers trim each one.
        /// </summary>
        public static string[] getRecordSetPaths(string recordSetPath, JObject requestParams, int pageNumber)
        {
            return Regex.Split(UtilsDataParserWebServiceJSON.evaluateJSONExpression(recordSetPath, requestParams, 0, 0, pageNumber), UtilsDataParserWebServiceJSON.JSON_RECORD_SET_PATH_DELIMITER);
        }

        /// <summary>
        /// Fetches pages until hasMorePagesOfRecords reports no more, passing each record to the
        /// callback. dataSourceSessionID holds the session and authentication values joined by a
        /// newline. dataSourceSessionStartDateMilliseconds holds the Unix time in milliseconds when
        /// they were obtained. Both are read and written, so a caller that keeps them can reuse a
        /// session across runs. The local requestParams is replaced by the object returned from
        /// each fetch.
        /// </summary>
        public static ESDocument requestRecordData<T>(AddRecordToDataExportDictionary<T> addRecordToDictionaryMethod, Dictionary<string, T> recordDictionary,
            int endpointID, JObject requestParams, ref string dataSourceSessionID, ref long dataSourceSessionStartDateMilliseconds, string dataSourceHTTPProtocol,
            string dataSourceAddress, int recordsPerPageCount, string requestBodyContent, string sourceHeaders,
            string responseRecordJSONPath, string sourceURILocation,
            string expectedResponseRegex, string requestMethod,
            string responseDataType, int connectionTimeoutSeconds, string pageCountJSONPath, string pageIdentifierJSONPath)
        {

            // Stays an error until the loop ends without a break.
            ESDocument result = new ESDocument(ESDocument.DOCUMENT_RESULT_ERROR, "");

            // These values live across all pages. The unique-ID set and the last key IDs are
            // shared with the callback, and lastPageIdentifier carries a value read from one page
            // into the next page's placeholders.
            HashSet<string> uniqueRecordIDList = new HashSet<string>();
            string lastKeyRecordID = "";
            string lastKeyRecordID2 = "";
            string lastKeyRecordID3 = "";
            string lastPageIdentifier = "";

            // iterateThroughPages turns false only when a break leaves the loop on a failure, so
            // success is set after the loop only if every pass succeeded.
            bool iterateThroughPages = true;
            bool isNextPageAvailable = true;
            int pageNumber = 1;

            // The login request uses no params, no extra headers and a 30-second timeout.
            JObject requestSessionParams = new JObject();
            int createSessionTimeout = 30;
            string createSessionHeaders = "";
            string temp_dataSourceSessionID = "";
            string temp_dataSourceAuthenticationKey = "";

            try
            {

                //While loop to iterate over the data source pages until the last.
                while (isNextPageAvailable)
                {
                    // Cleared at the start of each pass, so the loop ends unless the paging check
                    // below sets it again.
                    isNextPageAvailable = false;
                    List<JToken> jsonDataDocuments = new List<JToken>();


                    // Session cookie lines are added to a copy of the configured headers on each
                    // pass, so they never pile up in sourceHeaders.
                    string updatedSourceHeaders = sourceHeaders;


                    /*
                     * Handle session generation for specific data sources
                     */
                    //Partsdb web service session authentication.
                    if (string.IsNullOrWhiteSpace(dataSourceSessionID) || dataSourceSessionStartDateMilliseconds == 0 || DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() > (dataSourceSessionStartDateMilliseconds + (ESDWebServiceSettings.WEB_SERVICE_PARTSDB_SESSION_TIMEOUT_SECONDS * 1000L)))
                    {

                        // A new login happens when there is no stored session, no start time, or
                        // when the start time plus the configured timeout in seconds has passed.
                        // With a timeout of 1200 seconds and a start of 1,000,000 ms, a new login
                        // happens once the clock passes 2,200,000 ms. The login URL is built from
                        // the settings, with the user name and password URL-encoded as query
                        // values.
                        ESDocument sessionCreationResult = WebRequestHTTP.createSessionFromWebService(endpointID,
                            ESDWebServiceSettings.WEB_SERVICE_PARTSDB_URL_PROTOCOL + ESDWebServiceSettings.WEB_SERVICE_PARTSDB_URL_DOMAIN + "Authentication/Login?UserName=" + HttpUtility.UrlEncode(ESDWebServiceSettings.WEB_SERVICE_PARTSDB_USER) + "&Password=" + HttpUtility.UrlEncode(ESDWebServiceSettings.WEB_SERVICE_PARTSDB_PW),
                            createSessionTimeout, createSessionHeaders, requestSessionParams, out temp_dataSourceSessionID, out temp_dataSourceAuthenticationKey);

                        if (sessionCreationResult.resultStatus == ESDocument.DOCUMENT_RESULT_SUCCESSFULL)
                        {
                            // The two values are added as 'Cookie:' lines, which
                            // getExportDataFromWebService turns into cookies for the host. A
                            // newline goes before the first line only when headers already exist.
                            updatedSourceHeaders += ((updatedSourceHeaders.Length > 0) ? "\n" : "") + "Cookie: ASP.NET_SessionId=" + temp_dataSourceSessionID;
                            updatedSourceHeaders += "\nCookie: .ASPXAUTH=" + temp_dataSourceAuthenticationKey;
                            // Storing both values joined by a newline lets later passes and later
                            // calls rebuild the same two cookie lines without logging in again.
                            dataSourceSessionID = temp_dataSourceSessionID + "\n" + temp_dataSourceAuthenticationKey;
                            dataSourceSessionStartDateMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        }
                        else
                        {
                            // A failed login ends the run with the login's status and message, and
                            // no data request is made.
                            result.resultStatus = sessionCreationResult.resultStatus;
                            result.message = sessionCreationResult.message;
                            iterateThroughPages = false;
                            break;
                        }

                    }
                    else
                    {
                        // A stored session is used only when it splits into exactly two parts;
                        // otherwise no cookie lines are added and the request goes out without
                        // them.
                        string[] dataSourceSessionIDs = dataSourceSessionID.Split('\n');
                        if (dataSourceSessionIDs.Length == 2)
                        {
                            updatedSourceHeaders += ((updatedSourceHeaders.Length > 0) ? "\n" : "") + "Cookie: ASP.NET_SessionId=" + dataSourceSessionIDs[0];
                            updatedSourceHeaders += "\nCookie: .ASPXAUTH=" + dataSourceSessionIDs[1];
                        }
                    }





                    // Placeholders such as {pageNumber} or {lastKeyRecordID} are filled in before
                    // getExportDataFromWebService evaluates JSON expressions, so those expressions
                    // see the substituted values. The protocol and address are put in front as
                    // given, with no separator added.
                    string uriEvaluated = dataSourceHTTPProtocol + dataSourceAddress + WebRequestHTTP.replaceDataExportMappingHooks(sourceURILocation, recordsPerPageCount, pageNumber,
                                lastKeyRecordID, lastKeyRecordID2, lastKeyRecordID3, lastPageIdentifier);

                    string requestBodyContentEvaluated = WebRequestHTTP.replaceDataExportMappingHooks(requestBodyContent, recordsPerPageCount, pageNumber,
                                lastKeyRecordID, lastKeyRecordID2, lastKeyRecordID3, lastPageIdentifier);

                    string updatedSourceHeadersEvaluated = WebRequestHTTP.replaceDataExportMappingHooks(updatedSourceHeaders, recordsPerPageCount, pageNumber, lastKeyRecordID, lastKeyRecordID2, lastKeyRecordID3, lastPageIdentifier);

                    // pageNumber and pageIdentifier are written into the params so that
                    // expressions evaluated during the fetch, and in the paths used afterwards,
                    // can read them.
                    requestParams["pageNumber"] = pageNumber;
                    requestParams["pageIdentifier"] = lastPageIdentifier;

                    ESDWebServiceConstants.outputConsoleMessage(endpointID, WebServiceDataSourceThread.ENDPOINT_CONSOLE_MESSAGE_LEVEL_DEBUG, "API URI: " + uriEvaluated + " Page Number: " + pageNumber);


                    // requestParams is passed both as the initial params and as the out target.
                    // After the call it refers to the merged object built for this page, which the
                    // record-set and page-identifier paths then use.
                    WebResultHTTPResponse response = WebRequestHTTP.getExportDataFromWebService(endpointID,
                        uriEvaluated, connectionTimeoutSeconds, requestBodyContentEvaluated,
                         updatedSourceHeadersEvaluated, expectedResponseRegex, requestMethod, responseDataType, pageNumber, requestParams, out jsonDataDocuments, out requestParams);

                    // A null document list is treated as a failure too, and the response's status
                    // and message are copied into the result.
                    if (response.resultStatus == ESDocument.DOCUMENT_RESULT_SUCCESSFULL && jsonDataDocuments != null)
                    {
                        //For each loop to read all the records from the web service response and add them to an export record list.
                        int recordCount = 0;


                        // recordCount runs across every document and record-set path of this page
                        // and starts again at zero on the next page. It feeds both the callback's
                        // numbering and the paging check.
                        foreach (JToken jsonDataDoc in jsonDataDocuments)
                        {


                            //For each loop to iterate over all the JSON record sets, paths are seperated by --UNION--, sets are unioned together to form a complete data set.
                            int recordSetIndex = -1;
                            // recordSetIndex starts at -1 and is incremented before use, so the
                            // first path gets index 0.
                            foreach (string recordSetPath in WebRequestHTTP.getRecordSetPaths(responseRecordJSONPath, requestParams, pageNumber))
                            {
                                recordSetIndex++;

                                ESDWebServiceConstants.outputConsoleMessage(endpointID, WebServiceDataSourceThread.ENDPOINT_CONSOLE_MESSAGE_LEVEL_DEBUG, "Record Set Path: " + recordSetPath);

                                //Fetch all records with the response using a JSON path.
                                IEnumerable<JToken> records = jsonDataDoc.SelectTokens(recordSetPath.Trim());

                                foreach (JToken record in records)
                                {
                                    // The callback gets recordCount + 1 as the record number and
                                    // recordCount as the index. If the first path yields 30
                                    // records and the second 20, the numbers run from 1 to 50 and
                                    // the set indexes are 0 and 1.
                                    addRecordToDictionaryMethod(record, recordCount + 1, recordSetIndex, recordCount, pageNumber, ref lastKeyRecordID, ref lastKeyRecordID2, ref lastKeyRecordID3, recordDictionary,
                                        uniqueRecordIDList, requestParams);

                                    recordCount++;
                                }
                            }//End of record set path for each loop.


                            // When a page-identifier path is set, placeholders are filled into it
                            // (with the last key IDs left empty), and the result is evaluated and
                            // read from the document. That value replaces lastPageIdentifier and
                            // becomes {pageIdentifier} on the next page. With several documents,
                            // the last one read wins.
                            if (!string.IsNullOrWhiteSpace(pageIdentifierJSONPath))
                            {
                                lastPageIdentifier = UtilsDataParserWebServiceJSON.getRecordFieldValueString(UtilsDataParserWebServiceJSON.evaluateJSONExpression(replaceDataExportMappingHooks(pageIdentifierJSONPath, recordsPerPageCount, pageNumber, null, null, null, lastPageIdentifier), requestParams, 0, 0, pageNumber), jsonDataDoc, 0, 0, pageNumber);
                            }


                        }//End of for each loop to iterate over all the responses that were returned.

                        if (!isNextPageAvailable)
                        {
                            // The page number is incremented after each successful pass, and the
                            // loop runs again only when the helper reports a full page.
                            isNextPageAvailable = hasMorePagesOfRecords(recordCount, recordsPerPageCount, pageNumber, lastPageIdentifier, requestParams, pageCountJSONPath, jsonDataDocuments);

                        }//End of if statement to check if there are more pages of records that need to be retrieved.
                    }
                    else
                    {
                        // A failed fetch stops paging. Records already handed to the callback from
                        // earlier pages stay in the collection.
                        result.resultStatus = response.resultStatus;
                        result.message = response.message;
                        iterateThroughPages = false;
                        break;
                    }//End of if else statement to check if the response data was retrieved.

                    pageNumber++;
                }//End of while loop.



                // Still true here only when the loop ended because no further page was reported.
                if (iterateThroughPages)
                {
                    result.resultStatus = ESDocument.DOCUMENT_RESULT_SUCCESSFULL;
                    result.message = "";
                }

            }
            catch (Exception e)
            {
                // Exceptions thrown during paging, including those from the callback, are reported
                // as processing errors.
                result.message = e.Message;
                result.resultStatus = ESDocument.DOCUMENT_RESULT_PROCESSING_ERROR;
            }
            return result;
        }



        /// <summary>
        /// Same paging, session and placeholder handling as the dictionary overload; the only
        /// difference is that records are handed to a list callback and collected in recordList.
        /// </summary>
        public static ESDocument requestRecordData<T>(AddRecordToDataExportList<T> addRecordToListMethod, List<T> recordList,
            int endpointID, JObject requestParams, ref string dataSourceSessionID, ref long dataSourceSessionStartDateMilliseconds, string dataSourceHTTPProtocol,
            string dataSourceAddress, int recordsPerPageCount, string requestBodyContent, string sourceHeaders,
            string responseRecordJSONPath, string sourceURILocation,
            string expectedResponseRegex, string requestMethod,
            string responseDataType, int connectionTimeoutSeconds, string pageCountJSONPath, string pageIdentifierJSONPath)
        {

            ESDocument result = new ESDocument(ESDocument.DOCUMENT_RESULT_ERROR, "");

            HashSet<string> uniqueRecordIDList = new HashSet<string>();
            string lastKeyRecordID = "";
            string lastKeyRecordID2 = "";
            string lastKeyRecordID3 = "";
            string lastPageIdentifier = "";

            bool iterateThroughPages = true;
            bool isNextPageAvailable = true;
            int pageNumber = 1;

            JObject requestSessionParams = new JObject();
            int createSessionTimeout = 30;
            string createSessionHeaders = "";
            string temp_dataSourceSessionID = "";
            string temp_dataSourceAuthenticationKey = "";

            try
            {

                //While loop to iterate over the data source pages until the last.
                while (isNextPageAvailable)
                {
                    // Cleared on each pass; only the paging check below can keep the loop going.
                    isNextPageAvailable = false;
                    List<JToken> jsonDataDocuments = new List<JToken>();


                    string updatedSourceHeaders = sourceHeaders;


                    /*
                     * Handle session generation for specific data sources
                     */
                    //Partsdb web service session authentication.
                    if (string.IsNullOrWhiteSpace(dataSourceSessionID) || dataSourceSessionStartDateMilliseconds == 0 || DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() > (dataSourceSessionStartDateMilliseconds + (ESDWebServiceSettings.WEB_SERVICE_PARTSDB_SESSION_TIMEOUT_SECONDS * 1000L)))
                    {

                        ESDocument sessionCreationResult = WebRequestHTTP.createSessionFromWebService(endpointID,
                            ESDWebServiceSettings.WEB_SERVICE_PARTSDB_URL_PROTOCOL + ESDWebServiceSettings.WEB_SERVICE_PARTSDB_URL_DOMAIN + "Authentication/Login?UserName=" + HttpUtility.UrlEncode(ESDWebServiceSettings.WEB_SERVICE_PARTSDB_USER) + "&Password=" + HttpUtility.UrlEncode(ESDWebServiceSettings.WEB_SERVICE_PARTSDB_PW),
                            createSessionTimeout, createSessionHeaders, requestSessionParams, out temp_dataSourceSessionID, out temp_dataSourceAuthenticationKey);

                        if (sessionCreationResult.resultStatus == ESDocument.DOCUMENT_RESULT_SUCCESSFULL)
                        {
                            updatedSourceHeaders += ((updatedSourceHeaders.Length > 0) ? "\n" : "")  + "Cookie: ASP.NET_SessionId=" + temp_dataSourceSessionID;
                            updatedSourceHeaders += "\nCookie: .ASPXAUTH=" + temp_dataSourceAuthenticationKey;
                            dataSourceSessionID = temp_dataSourceSessionID + "\n" + temp_dataSourceAuthenticationKey;
                            dataSourceSessionStartDateMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        }
                        else
                        {
                            result.resultStatus = sessionCreationResult.resultStatus;
                            result.message = sessionCreationResult.message;
                            iterateThroughPages = false;
                            break;
                        }

                    }
                    else
                    {
                        // A stored value must split into exactly two parts, session first and
                        // authentication key second, before the cookie lines are added.
                        string[] dataSourceSessionIDs = dataSourceSessionID.Split('\n');
                        if (dataSourceSessionIDs.Length == 2)
                        {
                            updatedSourceHeaders += ((updatedSourceHeaders.Length > 0) ? "\n" : "") + "Cookie: ASP.NET_SessionId=" + dataSourceSessionIDs[0];
                            updatedSourceHeaders += "\nCookie: .ASPXAUTH=" + dataSourceSessionIDs[1];
                        }
                    }






                    string uriEvaluated = dataSourceHTTPProtocol + dataSourceAddress + WebRequestHTTP.replaceDataExportMappingHooks(sourceURILocation, recordsPerPageCount, pageNumber,
                                lastKeyRecordID, lastKeyRecordID2, lastKeyRecordID3, lastPageIdentifier);

                    string requestBodyContentEvaluated = WebRequestHTTP.replaceDataExportMappingHooks(requestBodyContent, recordsPerPageCount, pageNumber,
                                lastKeyRecordID, lastKeyRecordID2, lastKeyRecordID3, lastPageIdentifier);

                    string updatedSourceHeadersEvaluated = WebRequestHTTP.replaceDataExportMappingHooks(updatedSourceHeaders, recordsPerPageCount, pageNumber, lastKeyRecordID, lastKeyRecordID2, lastKeyRecordID3, lastPageIdentifier);

                    requestParams["pageNumber"] = pageNumber;
                    requestParams["pageIdentifier"] = lastPageIdentifier;

                    ESDWebServiceConstants.outputConsoleMessage(endpointID, WebServiceDataSourceThread.ENDPOINT_CONSOLE_MESSAGE_LEVEL_DEBUG, "API URI: " + uriEvaluated + " Page Number: " + pageNumber);


                    WebResultHTTPResponse response = WebRequestHTTP.getExportDataFromWebService(endpointID,
                        uriEvaluated, connectionTimeoutSeconds, requestBodyContentEvaluated,
                         updatedSourceHeadersEvaluated, expectedResponseRegex, requestMethod, responseDataType, pageNumber, requestParams, out jsonDataDocuments, out requestParams);

                    
                    if (response.resultStatus == ESDocument.DOCUMENT_RESULT_SUCCESSFULL && jsonDataDocuments != null)
                    {
                        //For each loop to read all the records from the web service response and add them to an export record list.
                        int recordCount = 0;


                        foreach (JToken jsonDataDoc in jsonDataDocuments)
                        {


                            //For each loop to iterate over all the JSON record sets, paths are seperated by --UNION--, sets are unioned together to form a complete data set.
                            int recordSetIndex = -1;
                            foreach (string recordSetPath in WebRequestHTTP.getRecordSetPaths(responseRecordJSONPath, requestParams, pageNumber))
                            {
                                recordSetIndex++;

                                ESDWebServiceConstants.outputConsoleMessage(endpointID, WebServiceDataSourceThread.ENDPOINT_CONSOLE_MESSAGE_LEVEL_DEBUG, "Record Set Path: " + recordSetPath);

                                //Fetch all records with the response using a JSON path.
                                IEnumerable<JToken> records = jsonDataDoc.SelectTokens(recordSetPath.Trim());

                                foreach (JToken record in records)
                                {
                                    // Numbering matches the dictionary overload: on every page,
                                    // numbers start at 1 and indexes at 0.
                                    addRecordToListMethod(record, recordCount + 1, recordSetIndex, recordCount, pageNumber, ref lastKeyRecordID, ref lastKeyRecordID2, ref lastKeyRecordID3, recordList,
                                        uniqueRecordIDList, requestParams);

                                    recordCount++;
                                }
                            }//End of record set path for each loop.


                            if (!string.IsNullOrWhiteSpace(pageIdentifierJSONPath))
                            {
                                // Read from each document after its records, so the value used for
                                // the next page comes from the last document of this page.
                                lastPageIdentifier = UtilsDataParserWebServiceJSON.getRecordFieldValueString(UtilsDataParserWebServiceJSON.evaluateJSONExpression(replaceDataExportMappingHooks(pageIdentifierJSONPath, recordsPerPageCount, pageNumber, null, null, null, lastPageIdentifier), requestParams, 0, 0, pageNumber), jsonDataDoc, 0, 0, pageNumber);
                            }


                        }//End of for each loop to iterate over all the responses that were returned.

                        if (!isNextPageAvailable)
                        {
                            // With a page size of zero or less, this returns false and paging
                            // stops after the first page.
                            isNextPageAvailable = hasMorePagesOfRecords(recordCount, recordsPerPageCount, pageNumber, lastPageIdentifier, requestParams, pageCountJSONPath, jsonDataDocuments);

                        }//End of if statement to check if there are more pages of records that need to be retrieved.
                    }
                    else
                    {
                        // The failure is reported with the fetch's own status and message, and the
                        // loop exits without incrementing the page number.
                        result.resultStatus = response.resultStatus;
                        result.message = response.message;
                        iterateThroughPages = false;
                        break;
                    }//End of if else statement to check if the response data was retrieved.

                    pageNumber++;
                }//End of while loop.



                if (iterateThroughPages)
                {
                    result.resultStatus = ESDocument.DOCUMENT_RESULT_SUCCESSFULL;
                    result.message = "";
                }

            }
            catch (Exception e)
            {
                // Any exception, including one from the callback or from a null argument, becomes
                // a processing error.
                result.message = e.Message;
                result.resultStatus = ESDocument.DOCUMENT_RESULT_PROCESSING_ERROR;
            }
            return result;
        }



        /// <summary>
        /// Determines if there are more pages needing to be retrieved.
        /// </summary>
        /// <param name="recordCount"></param>
        /// <param name="recordsPerPageCount"></param>
        /// <param name="pageNumber"></param>
        /// <param name="jsonDataDocuments"></param>
        private static bool hasMorePagesOfRecords(int recordCount, int recordsPerPageCount, int pageNumber, string pageIdentifier, JToken requestParams, string pageRecordCountJsonPath, List<JToken> jsonDataDocuments)
        {
            bool hasMorePages = false;
            // A page size of zero or less means paging is off, so false is returned at once.
            if (recordsPerPageCount > 0)
            {
                // With a count path, the page counts as full when any document has an array at
                // that path with at least recordsPerPageCount children. Placeholders are filled
                // into the path (with the last key IDs empty) before it is evaluated as an
                // expression. Without a count path, the number of records handed to the callback
                // on this page is compared instead.
                if (!string.IsNullOrWhiteSpace(pageRecordCountJsonPath))
                {
                    foreach (JToken jsonDataDoc in jsonDataDocuments)
                    {
                        JToken pageNodes = jsonDataDoc.SelectToken(UtilsDataParserWebServiceJSON.evaluateJSONExpression(replaceDataExportMappingHooks(pageRecordCountJsonPath.Trim(), recordsPerPageCount, pageNumber, "", "", "", pageIdentifier), requestParams, 0, 0, pageNumber));
                        
                        // A path that finds nothing, or finds a token that is not an array, does
                        // not mark the page as full. With a page size of 50, an array of 50 items
                        // gives true and an array of 49 gives false.
                        if (pageNodes != null && pageNodes is JArray && pageNodes.Children().Count() >= recordsPerPageCount )
                        {
                            
                            hasMorePages = true;
                            break;
                        }
                    }
                }
                else
                {
                    
                    // With a page size of 100, reading 100 records gives true and the next page is
                    // requested, while 99 ends paging. A last page holding exactly the page size
                    // leads to one more request, which finds zero records and stops.
                    if (recordCount >= recordsPerPageCount)
                    {
                        
                        hasMorePages = true;
                    }
                }
            }

            return hasMorePages;
        }



        /// <summary>
        /// Replaces export mapping hooks with values from the data export operation.
        /// </summary>
        /// <param name="textValue">The text value containing any data export hooks.</param>
        /// <param name="recordsPerPage">The offset from the first record.</param>
        /// <param name="pageNumber">The current page number.</param>
        /// <returns></returns>
        private static string replaceDataExportMappingHooks(string textValue, int recordsPerPage, int pageNumber, string lastKeyRecordID, string lastKeyRecordID2, string lastKeyRecordID3, string pageIdentifier)
        {
            // Each placeholder is replaced by a plain, case-sensitive string replacement, in
            // order. With recordsPerPage 50 and pageNumber 3, {pageOffset} becomes 100 and
            // {pageIndex} becomes 2. The URL and XML variants of each key ID are URL-encoded or
            // HTML-encoded, and null key IDs become empty. Every placeholder ends with '}', so
            // {lastKeyRecordID} does not match inside {lastKeyRecordIDURL}. A null textValue
            // throws.
            return textValue.Replace("{recordsPerPage}", "" + recordsPerPage)
                .Replace("{pageOffset}", "" + ((pageNumber - 1) * recordsPerPage))
                .Replace("{pageNumber}", "" + pageNumber)
                .Replace("{pageIndex}", "" + (pageNumber - 1))
                .Replace("{lastKeyRecordID}", "" + ((lastKeyRecordID != null) ? lastKeyRecordID : ""))
                .Replace("{pageIdentifier}", "" + ((pageIdentifier != null) ? pageIdentifier : ""))
                .Replace("{lastKeyRecordIDURL}", "" + ((lastKeyRecordID != null) ? (HttpUtility.UrlEncode(lastKeyRecordID)) : ""))
                .Replace("{lastKeyRecordIDXML}", "" + ((lastKeyRecordID != null) ? (HttpUtility.HtmlEncode(lastKeyRecordID)) : ""))
                .Replace("{lastKeyRecordID2}", "" + ((lastKeyRecordID2 != null) ? lastKeyRecordID2 : ""))
                .Replace("{lastKeyRecordID2URL}", "" + ((lastKeyRecordID2 != null) ? (HttpUtility.UrlEncode(lastKeyRecordID2)) : ""))
                .Replace("{lastKeyRecordID2XML}", "" + ((lastKeyRecordID2 != null) ? (HttpUtility.HtmlEncode(lastKeyRecordID2)) : ""))
                .Replace("{lastKeyRecordID3}", "" + ((lastKeyRecordID3 != null) ? lastKeyRecordID3 : ""))
                .Replace("{lastKeyRecordID3URL}", "" + ((lastKeyRecordID3 != null) ? (HttpUtility.UrlEncode(lastKeyRecordID3)) : ""))
                .Replace("{lastKeyRecordID3XML}", "" + ((lastKeyRecordID3 != null) ? (HttpUtility.HtmlEncode(lastKeyRecordID3)) : ""));
        }
    }/*End of WebRequestHTTP class.*/
}
