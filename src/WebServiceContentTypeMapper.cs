/*
 * Tells the WCF web binding how to read request bodies: plain text, XML and form-encoded content
 * are passed through as raw streams, and any other content type is parsed as JSON.
 */
using System;

using System.ServiceModel.Channels;
using System.ServiceModel;

namespace PartsDBWebservice
{
    public class WebServiceContentTypeMapper : WebContentTypeMapper
    {

        public override WebContentFormat GetMessageFormatForContentType(string contentType)
        {
            // Only this branch needs an exact, case-sensitive match; the others trim, lowercase
            // and accept parameters such as "; charset=UTF-8".
            if (contentType == "text/plain")
            {
                return WebContentFormat.Raw;
            }
            else if (contentType.Trim().ToLower().StartsWith("text/xml"))
            {
                return WebContentFormat.Raw;
            }
            else if (contentType.Trim().ToLower().StartsWith("application/xml"))
            {
                return WebContentFormat.Raw;
            }
            else if (contentType.Trim().ToLower().StartsWith("application/x-www-form-urlencoded"))
            {
                return WebContentFormat.Raw;
            }
            else
            {
                // Unrecognised or empty content types are treated as JSON.
                return WebContentFormat.Json;
            }
        }

    }
}
