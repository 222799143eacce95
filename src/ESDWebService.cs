/*
 * Runs as a Windows service. On start it creates and upgrades the local database, loads the
 * settings, and then opens two WCF web hosts under one base URL: one for the data endpoints and
 * one for the UI endpoints. Each host uses a web message encoding wrapped in gzip over plain HTTP.
 * OnStop closes both hosts. createJSONMessage turns an object or JSON text into a raw JSON reply
 * that carries the content type and gzip headers, and the endpoint classes build their replies
 * with it.
 */
using System;
using System.Net;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.ServiceProcess;
using System.Text;
using System.Xml;

using Newtonsoft.Json;

namespace PartsDBWebservice
{
    /// <summary>
    /// The Windows service that ProjectInstaller registers: on start it prepares the database and
    /// settings, then opens the /esd data endpoints and the /ui management console.
    /// </summary>
    public class ESDWebService : ServiceBase
    {
        private WebServiceHost esdServiceHost;
        private WebServiceHost uiServiceHost;

        public ESDWebService()
        {
            // ServiceBase reports this name to the service control manager, so it has to match the
            // name that the installer registers.
            ServiceName = "LorlezoPartsDBAddonConnector";
        }

        public static void Main()
        {
            // Run hands control to the service control manager and returns only when the service
            // ends; OnStart and OnStop are called from there.
            ServiceBase.Run(new ESDWebService());
        }

        protected override void OnStart(string[] args)
        {
            // The order matters: the database file is created first so that the upgrade can run on
            // LOCALDBFILEPATH, and the settings are loaded before baseURL reads them.
            ESDWebServiceSettings.createWebServiceDatabase();
            AppDatabaseUpgrader.runVersionUpgrade(ESDWebServiceSettings.LOCALDBFILEPATH);
            ESDWebServiceSettings.loadWebServiceSettings();

            // The URL, a colon, the port and a slash: a URL U with port 8080 gives "U:8080/", and
            // each host then appends its own directory.
            string baseURL = ESDWebServiceSettings.WEBSERVICE_URL + ":" + ESDWebServiceSettings.WEBSERVICE_PORT + "/";
            esdServiceHost = openWebServiceHost(typeof(ESDWebServiceEndPoints), typeof(IESDWebServiceEndPoints), baseURL + ESDWebServiceSettings.WEBSERVICE_URL_DIRECTORY);
            uiServiceHost = openWebServiceHost(typeof(ESDWebServiceUIEndPoints), typeof(IESDWebServiceUIEndPoints), baseURL + ESDWebServiceSettings.WEBSERVICE_UI_URL_DIRECTORY);
        }

        protected override void OnStop()
        {
            // This expects OnStart to have opened both hosts; if a host was never opened, its
            // field is still null.
            esdServiceHost.Close();
            uiServiceHost.Close();
        }

        /// <summary>
        /// Every reply is gzipped around the web encoding; form posts and plain text reach the
        /// operations as raw streams (WebServiceContentTypeMapper).
        /// </summary>
        private static WebServiceHost openWebServiceHost(Type serviceType, Type contractType, string address)
        {
            WebServiceHost serviceHost = new WebServiceHost(serviceType, new Uri(address));
            CustomBinding binding = new CustomBinding(
                new GZipMessageEncodingBindingElement(new WebMessageEncodingBindingElement() { ContentTypeMapper = new WebServiceContentTypeMapper() }),
                new HttpTransportBindingElement() { ManualAddressing = true });
            // The empty relative address makes the endpoint listen at the host's base address
            // itself.
            ServiceEndpoint endpoint = serviceHost.AddServiceEndpoint(contractType, binding, "");
            endpoint.Behaviors.Add(new WebHttpBehavior());
            serviceHost.Open();
            Console.WriteLine("Listening at: " + address);
            return serviceHost;
        }

        /// <summary>
        /// Returns the document as a JSON reply; the encoder gzips it, so the reply says so.
        /// </summary>
        public static Message createJSONMessage(object document)
        {
            // The object is serialised with Json.NET and then read back through the text overload,
            // so both overloads build the same kind of message.
            return createJSONMessage(JsonConvert.SerializeObject(document));
        }

        public static Message createJSONMessage(string jsonText)
        {
            // The reader exposes the JSON as the XML infoset that a WCF message carries, and the
            // Max quotas lift the reader's default size limits so large record lists can be read.
            XmlDictionaryReader jsonReader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(jsonText), XmlDictionaryReaderQuotas.Max);
            Message message = Message.CreateMessage(MessageVersion.None, "", jsonReader);
            // The Json body format tells the web message encoder to write the body out as JSON,
            // not as XML.
            message.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Json));
            HttpResponseMessageProperty responseProperty = new HttpResponseMessageProperty();
            responseProperty.Headers[HttpResponseHeader.ContentType] = ESDWebServiceConstants.ESD_ENDPOINT_CONTENT_TYPE_JSON;
            // GZipMessageEncoder compresses every message it writes, so the reply has to say so
            // for clients to inflate it.
            responseProperty.Headers[HttpResponseHeader.ContentEncoding] = ESDWebServiceConstants.ESD_ENDPOINT_RESPONSE_COMPRESSION_GZIP;
            message.Properties.Add(HttpResponseMessageProperty.Name, responseProperty);
            return message;
        }
    }
}
