/*
 * Holds the fixed name, namespace URI and prefix strings that identify the GZip message encoding
 * policy.
 */
namespace PartsDBWebservice
{
    internal static class GZipMessageEncodingPolicyConstants
    {
        // Fields
        public const string GZipEncodingName = "GZipEncoding";
        public const string GZipEncodingNamespace = "http://schemas.microsoft.com/ws/06/2004/mspolicy/netgzip1";
        public const string GZipEncodingPrefix = "gzip";
    }
}
