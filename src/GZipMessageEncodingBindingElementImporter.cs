/*
 * Lets WCF metadata import recognise the gzip encoding. When a binding's policy holds an assertion
 * whose namespace and local name match GZipMessageEncodingPolicyConstants, the importer removes
 * that assertion and adds a GZipMessageEncodingBindingElement to the binding being built.
 */
using System;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;

namespace PartsDBWebservice
{
    public class GZipMessageEncodingBindingElementImporter : IPolicyImportExtension
    {
        public GZipMessageEncodingBindingElementImporter()
        {
        }

        void IPolicyImportExtension.ImportPolicy(MetadataImporter importer, PolicyConversionContext context)
        {
            if (importer == null)
            {
                throw new ArgumentNullException("importer");
            }
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            System.Collections.Generic.ICollection<System.Xml.XmlElement> assertions = context.GetBindingAssertions();
            foreach (System.Xml.XmlElement assertion in assertions)
            {
                if (assertion.NamespaceURI == GZipMessageEncodingPolicyConstants.GZipEncodingNamespace && assertion.LocalName == GZipMessageEncodingPolicyConstants.GZipEncodingName)
                {
                    // Removing the assertion marks it as handled, so WCF does not report it as an
                    // unrecognised policy assertion.
                    assertions.Remove(assertion);
                    context.BindingElements.Add(new GZipMessageEncodingBindingElement());
                    // The break is needed: the foreach must stop here because the collection was
                    // just changed, and continuing the loop would throw.
                    break;
                }
            }
        }
    }
}
