/*
 * Tests the web-service import call against a local HttpListener that plays the remote side. A
 * background task takes one request, keeps its body and replies with the chosen status and body,
 * while the test thread makes the import call. Each case checks that the posted JSON arrived
 * unchanged and that the result status fits the reply.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

using EcommerceStandardsDocuments;
using Xunit;

namespace PartsDBWebservice.Tests
{
    public class WebRequestHTTPTests
    {
        /// <summary>
        /// Sends data to a listener that stands in for a remote web service and answers once with
        /// the given status and body; returns the result and the body that the listener received.
        /// </summary>
        private static WebResultHTTPResponse importInto(int status, string replyBody, string expectedResponseRegex, out string receivedBody)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:8095/");
            listener.Start();
            try
            {
                // The listener runs on its own task because GetContext blocks until a request
                // arrives, and the import call below is what sends that request.
                Task<string> answer = Task.Run(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    context.Response.StatusCode = status;
                    byte[] data = Encoding.UTF8.GetBytes(replyBody);
                    context.Response.OutputStream.Write(data, 0, data.Length);
                    context.Response.Close();
                    return body;
                });
                WebResultHTTPResponse result = WebRequestHTTP.importDataIntoWebService(ESDWebServiceConstants.ESD_ENDPOINT_ID_UNKNOWN, "POST", "http://localhost:8095/import", 10,
                    "{\"records\":[1,2]}", "Accept: application/json\nX-Source: connector", expectedResponseRegex);
                // Waiting here also surfaces any listener failure, wrapped in an
                // AggregateException.
                receivedBody = answer.Result;
                return result;
            }
            finally
            {
                // Closing in finally frees port 8095 for the next case even when the import call
                // throws.
                listener.Close();
            }
        }

        /// <summary>
        /// The cases expect 201 with no pattern to succeed and 204 with an empty body to give an
        /// error. A 200 reply succeeds or fails on whether its body matches the pattern.
        /// </summary>
        [Theory]
        [InlineData(201, "{\"saved\":true}", "", ESDocument.DOCUMENT_RESULT_SUCCESSFULL)]
        [InlineData(204, "", "", ESDocument.DOCUMENT_RESULT_ERROR)]
        [InlineData(200, "{\"saved\":true}", "\"saved\":\\s*true", ESDocument.DOCUMENT_RESULT_SUCCESSFULL)]
        [InlineData(200, "{\"saved\":false}", "\"saved\":\\s*true", ESDocument.DOCUMENT_RESULT_FAILED)]
        public void ImportDataIntoWebServiceJudgesTheReplyByStatusAndPattern(int status, string replyBody, string expectedResponseRegex, int expectedResult)
        {
            string receivedBody;

            WebResultHTTPResponse result = importInto(status, replyBody, expectedResponseRegex, out receivedBody);

            Assert.Equal("{\"records\":[1,2]}", receivedBody);
            Assert.Equal(expectedResult, result.resultStatus);
        }
    }
}
