/*
 * Checks that the GZip policy importer, handed an endpoint's binding assertions, adds a GZip
 * message encoding binding element and takes out only the GZip assertion.
 * TestPolicyConversionContext keeps one binding assertion collection and one binding element
 * collection, so the test can fill the assertions before the import and read both collections
 * afterwards. Its fault, message and operation getters return fresh empty collections. The GZip
 * assertion sits between two other assertions to show that these are kept in their order.
 */
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Xml;

using Xunit;

namespace PartsDBWebservice.Tests
{
    public class GZipEncodingTests
    {
        /// <summary>
        /// Plays WCF's metadata import, which hands the importer the endpoint's assertions.
        /// </summary>
        private class TestPolicyConversionContext : PolicyConversionContext
        {
            /// <summary>
            /// Held in a field so that every GetBindingAssertions call returns the same collection
            /// the test filled.
            /// </summary>
            private PolicyAssertionCollection assertions = new PolicyAssertionCollection();
            private BindingElementCollection bindingElements = new BindingElementCollection();

            /// <summary>
            /// The base class needs an endpoint; a bare contract named "Contract" is enough for the
            /// importer.
            /// </summary>
            public TestPolicyConversionContext() : base(new ServiceEndpoint(new ContractDescription("Contract")))
            {
            }

            public override BindingElementCollection BindingElements { get { return bindingElements; } }
            public override PolicyAssertionCollection GetBindingAssertions() { return assertions; }
            public override PolicyAssertionCollection GetFaultBindingAssertions(FaultDescription fault) { return new PolicyAssertionCollection(); }
            public override PolicyAssertionCollection GetMessageBindingAssertions(MessageDescription message) { return new PolicyAssertionCollection(); }
            public override PolicyAssertionCollection GetOperationBindingAssertions(OperationDescription operation) { return new PolicyAssertionCollection(); }
        }

        [Fact]
        public void ImporterTurnsTheGZipAssertionIntoTheBindingElement()
        {
            XmlDocument xml = new XmlDocument();
            XmlElement before = xml.CreateElement("other", "Before", "urn:other");
            // The importer recognizes the assertion by this local name and namespace.
            XmlElement gzip = xml.CreateElement("gzip", "GZipEncoding", "http://schemas.microsoft.com/ws/06/2004/mspolicy/netgzip1");
            XmlElement after = xml.CreateElement("other", "After", "urn:other");
            TestPolicyConversionContext context = new TestPolicyConversionContext();
            context.GetBindingAssertions().Add(before);
            context.GetBindingAssertions().Add(gzip);
            context.GetBindingAssertions().Add(after);

            ((IPolicyImportExtension)new GZipMessageEncodingBindingElementImporter()).ImportPolicy(new WsdlImporter(new MetadataSet()), context);

            // Assert.Single also fails if the importer added more than one element.
            Assert.IsType<GZipMessageEncodingBindingElement>(Assert.Single(context.BindingElements));
            // The assertions on either side of the GZip one remain, in their original order.
            Assert.Equal(new[] { before, after }, context.GetBindingAssertions());
        }
    }
}
