/*
 * Plugs gzip into a WCF binding as a message encoding element that wraps another one. The binding
 * element adds itself to the binding parameters, and the transport then builds its encoder through
 * CreateMessageEncoderFactory. The factory holds one GZipMessageEncoder around the inner encoder.
 * That encoder gzips every message it writes and inflates a body it reads only when the body
 * starts with the gzip magic bytes. The content type, media type and version are all the inner
 * encoder's, and this encoder never sets a Content-Encoding header itself.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.ServiceModel.Channels;
using System.Xml;

namespace PartsDBWebservice
{
    /// <summary>
    /// Wraps another message encoding so that every message written is gzipped and a message read
    /// is inflated only when its body starts with the gzip bytes 1F 8B; plain requests, such as a
    /// browser's form post, are read as they come.
    /// </summary>
    public sealed class GZipMessageEncodingBindingElement : MessageEncodingBindingElement
    {
        private MessageEncodingBindingElement innerBindingElement;

        /// <summary>
        /// Without an inner element, the plain text encoding is wrapped.
        /// </summary>
        public GZipMessageEncodingBindingElement()
            : this(new TextMessageEncodingBindingElement())
        {
        }

        public GZipMessageEncodingBindingElement(MessageEncodingBindingElement messageEncoderBindingElement)
        {
            this.innerBindingElement = messageEncoderBindingElement;
        }

        public override MessageEncoderFactory CreateMessageEncoderFactory()
        {
            return new GZipMessageEncoderFactory(innerBindingElement.CreateMessageEncoderFactory());
        }

        public override MessageVersion MessageVersion
        {
            get { return innerBindingElement.MessageVersion; }
            // The setter writes to the inner element, so the version always lives in one place.
            set { innerBindingElement.MessageVersion = value; }
        }

        public override BindingElement Clone()
        {
            // The clone wraps a clone of the inner element, so the clones never share an inner
            // element.
            return new GZipMessageEncodingBindingElement((MessageEncodingBindingElement)innerBindingElement.Clone());
        }

        public override T GetProperty<T>(BindingContext context)
        {
            // Reader quotas are the inner element's, so limits configured on the wrapped encoding
            // still apply; every other property comes from the base class.
            if (typeof(T) == typeof(XmlDictionaryReaderQuotas))
            {
                return innerBindingElement.GetProperty<T>(context);
            }
            return base.GetProperty<T>(context);
        }

        public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
        {
            // The transport looks for a message encoding element among the binding parameters;
            // without this it would fall back to its default encoder and nothing would be gzipped.
            context.BindingParameters.Add(this);
            return context.BuildInnerChannelFactory<TChannel>();
        }

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            context.BindingParameters.Add(this);
            return context.BuildInnerChannelListener<TChannel>();
        }

        public override bool CanBuildChannelListener<TChannel>(BindingContext context)
        {
            context.BindingParameters.Add(this);
            return context.CanBuildInnerChannelListener<TChannel>();
        }
    }

    internal class GZipMessageEncoderFactory : MessageEncoderFactory
    {
        private MessageEncoder encoder;

        public GZipMessageEncoderFactory(MessageEncoderFactory innerFactory)
        {
            // One encoder is made per factory and reused for every message.
            encoder = new GZipMessageEncoder(innerFactory.Encoder);
        }

        public override MessageEncoder Encoder
        {
            get { return encoder; }
        }

        public override MessageVersion MessageVersion
        {
            get { return encoder.MessageVersion; }
        }
    }

    internal class GZipMessageEncoder : MessageEncoder
    {
        private MessageEncoder innerEncoder;

        internal GZipMessageEncoder(MessageEncoder messageEncoder)
        {
            innerEncoder = messageEncoder;
        }

        public override string ContentType
        {
            get { return innerEncoder.ContentType; }
        }

        public override string MediaType
        {
            get { return innerEncoder.MediaType; }
        }

        public override MessageVersion MessageVersion
        {
            get { return innerEncoder.MessageVersion; }
        }

        public override bool IsContentTypeSupported(string contentType)
        {
            return innerEncoder.IsContentTypeSupported(contentType);
        }

        private static bool isGZipped(byte[] data, int offset, int count)
        {
            // Both magic bytes are needed, so a body shorter than two bytes is never taken as
            // gzip, and a plain JSON or form body passes through unchanged.
            return count >= 2 && data[offset] == 0x1F && data[offset + 1] == 0x8B;
        }

        private static byte[] decompress(byte[] data, int offset, int count)
        {
            using (GZipStream gzStream = new GZipStream(new MemoryStream(data, offset, count), CompressionMode.Decompress))
            using (MemoryStream plainStream = new MemoryStream())
            {
                gzStream.CopyTo(plainStream);
                return plainStream.ToArray();
            }
        }

        public override Message ReadMessage(ArraySegment<byte> buffer, BufferManager bufferManager, string contentType)
        {
            if (isGZipped(buffer.Array, buffer.Offset, buffer.Count))
            {
                byte[] plainData = decompress(buffer.Array, buffer.Offset, buffer.Count);
                // The pooled buffer that came in goes back to the pool before a new one is taken.
                // The inner encoder then owns the new buffer, as it would have owned the original.
                bufferManager.ReturnBuffer(buffer.Array);
                // TakeBuffer may return a larger array, so the segment's length is the inflated
                // length and not the array's length.
                byte[] plainBuffer = bufferManager.TakeBuffer(plainData.Length);
                Array.Copy(plainData, 0, plainBuffer, 0, plainData.Length);
                buffer = new ArraySegment<byte>(plainBuffer, 0, plainData.Length);
            }
            return innerEncoder.ReadMessage(buffer, bufferManager, contentType);
        }

        public override Message ReadMessage(Stream stream, int maxSizeOfHeaders, string contentType)
        {
            MemoryStream bodyStream = new MemoryStream();
            // The whole body is read into memory so that its first two bytes can be checked before
            // the inner encoder sees it.
            stream.CopyTo(bodyStream);
            byte[] data = bodyStream.ToArray();
            if (isGZipped(data, 0, data.Length))
            {
                data = decompress(data, 0, data.Length);
            }
            return innerEncoder.ReadMessage(new MemoryStream(data), maxSizeOfHeaders, contentType);
        }

        public override ArraySegment<byte> WriteMessage(Message message, int maxMessageSize, BufferManager bufferManager, int messageOffset)
        {
            // The inner encoder writes at offset 0; messageOffset is applied to the compressed
            // output instead.
            ArraySegment<byte> plainBuffer = innerEncoder.WriteMessage(message, maxMessageSize, bufferManager, 0);
            MemoryStream compressedStream = new MemoryStream();
            // leaveOpen keeps compressedStream usable, and closing the gzip stream writes its
            // trailer, so ToArray has to come after the using block.
            using (GZipStream gzStream = new GZipStream(compressedStream, CompressionMode.Compress, true))
            {
                gzStream.Write(plainBuffer.Array, plainBuffer.Offset, plainBuffer.Count);
            }
            bufferManager.ReturnBuffer(plainBuffer.Array);

            byte[] compressedData = compressedStream.ToArray();
            // The buffer is sized for the offset plus the data. With messageOffset 4 and 300
            // compressed bytes, a buffer of at least 304 is taken and the data sits at positions 4
            // to 303.
            byte[] compressedBuffer = bufferManager.TakeBuffer(compressedData.Length + messageOffset);
            Array.Copy(compressedData, 0, compressedBuffer, messageOffset, compressedData.Length);
            return new ArraySegment<byte>(compressedBuffer, messageOffset, compressedData.Length);
        }

        public override void WriteMessage(Message message, Stream stream)
        {
            // leaveOpen keeps the transport's stream open, and disposing the gzip stream writes
            // its trailer before the Flush.
            using (GZipStream gzStream = new GZipStream(stream, CompressionMode.Compress, true))
            {
                innerEncoder.WriteMessage(message, gzStream);
            }
            stream.Flush();
        }
    }
}
