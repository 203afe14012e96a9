/*
 * Inspects each WCF request and reply at dispatch and logs them through the TracerX logger: the
 * HTTP method, the target address, the headers other than authorization ones, and the reply
 * status. AfterReceiveRequest returns the request's To address as correlation state, and WCF hands
 * it back to BeforeSendReply so the reply log can name the request. Body logging writes the
 * message into a buffer, decodes it as text, then rebuilds the message from that buffer, because a
 * WCF message body can be read only once. An optional callback receives every request.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Text;
using System.Xml;

using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Common.WCF
{
    public class IncomingMessageLogger : IDispatchMessageInspector
    {
        /// <summary>
        /// Set only in the constructor. While it is false, MessageToString is not called and
        /// messages pass through unchanged.
        /// </summary>
        private readonly bool logContentBody;
        private static Logger logger = Logger.GetLogger(typeof(IncomingMessageLogger));
        /// <summary>
        /// Optional callback. When it is null, requests are only logged.
        /// </summary>
        private Action<Message> processMessage;

        public IncomingMessageLogger(Action<Message> processMessage)
        {
            this.logContentBody = false;
            this.processMessage = processMessage;
        }

        /// <summary>
        /// The message is passed by ref so that body logging can swap in a rebuilt copy that later
        /// stages can still read.
        /// </summary>
        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            using (logger.InfoCall())
            {
                Uri toAddress = request.Headers.To;
                // When the property is not an HttpRequestMessageProperty, prop is null, and only
                // the body, callback and return steps run.
                HttpRequestMessageProperty prop = request.Properties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
                if (prop != null)
                {
                    logger.Info($"{prop.Method} {toAddress}");
                    foreach (var headerKey in prop.Headers.AllKeys)
                    {
                        // Headers whose name contains "Authorization" are left out of the log. The
                        // match ignores case.
                        if (headerKey.IndexOf("Authorization", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            logger.Info($"{headerKey}: {prop.Headers[headerKey]}");
                        }
                    }
                }

                if (!request.IsEmpty && logContentBody)
                {
                    logger.Debug(MessageToString(ref request));
                }

                if (processMessage != null)
                {
                    // Runs after any body rebuild, so the callback receives the readable copy.
                    processMessage(request);
                }

                // WCF passes this object to BeforeSendReply as correlationState for the matching
                // reply.
                return toAddress;
            }
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
            using (logger.InfoCall())
            {
                // The as-cast yields null when the correlation state is not a Uri, which skips the
                // heading line.
                Uri toAddress = correlationState as Uri;
                if (toAddress != null)
                {
                    logger.Info($"Response to request to {toAddress}:");
                }
                // The ContainsKey guard skips replies with no HTTP response property. The status
                // is logged as a number followed by a name, for example "200 OK".
                HttpResponseMessageProperty prop = reply.Properties.ContainsKey(HttpResponseMessageProperty.Name) ? reply.Properties[HttpResponseMessageProperty.Name] as HttpResponseMessageProperty : null;
                if (prop != null)
                {
                    logger.Info($"{(int)prop.StatusCode} {prop.StatusCode}");
                }

                if (!reply.IsEmpty && logContentBody)
                {
                    logger.Debug(MessageToString(ref reply));
                }
            }
        }

        /// <summary>
        /// With no body-format property the result is Default, which MessageToString handles like
        /// Xml.
        /// </summary>
        private WebContentFormat GetMessageContentFormat(Message message)
        {
            WebContentFormat format = WebContentFormat.Default;
            if (message.Properties.ContainsKey(WebBodyFormatMessageProperty.Name))
            {
                WebBodyFormatMessageProperty bodyFormatProperty = (WebBodyFormatMessageProperty)message.Properties[WebBodyFormatMessageProperty.Name];
                format = bodyFormatProperty.Format;
            }
            return format;
        }

        /// <summary>
        /// Serializes the message with a writer matching its format and decodes the bytes as UTF-8
        /// for the log. It then rewinds the same stream and rebuilds the message from it, because
        /// writing consumes the original body. Raw bodies go to ReadRawBody instead. Any other
        /// format leaves writer null and returns null without replacing the message.
        /// </summary>
        private string MessageToString(ref Message message)
        {
            WebContentFormat messageFormat = GetMessageContentFormat(message);
            MemoryStream ms = new MemoryStream();
            XmlDictionaryWriter writer = null;
            switch (messageFormat)
            {
                case WebContentFormat.Default:
                case WebContentFormat.Xml:
                    writer = XmlDictionaryWriter.CreateTextWriter(ms);
                    break;
                case WebContentFormat.Json:
                    writer = JsonReaderWriterFactory.CreateJsonWriter(ms);
                    break;
                case WebContentFormat.Raw:
                    return ReadRawBody(ref message);
            }
            if (writer == null)
            {
                return null;
            }
            message.WriteMessage(writer);
            writer.Flush();
            string messageBody = Encoding.UTF8.GetString(ms.ToArray());
            // Rewinds so that the reader starts at the first byte just written.
            ms.Position = 0;
            XmlDictionaryReader reader = GetReader(messageFormat, ms);
            message = RecreateMessage(message, reader);
            return messageBody;
        }

        /// <summary>
        /// Expects the body to be a Binary element holding base64 content. It decodes those bytes
        /// as UTF-8 for the log, then writes them back into an identical Binary element in a binary
        /// XML buffer, so the rebuilt message carries the same bytes.
        /// </summary>
        private string ReadRawBody(ref Message message)
        {
            XmlDictionaryReader reader = message.GetReaderAtBodyContents();
            reader.ReadStartElement("Binary");
            byte[] bodyBytes = reader.ReadContentAsBase64();
            string messageBody = Encoding.UTF8.GetString(bodyBytes);

            MemoryStream ms = new MemoryStream();
            XmlDictionaryWriter binaryWriter = XmlDictionaryWriter.CreateBinaryWriter(ms);
            binaryWriter.WriteStartElement("Binary");
            binaryWriter.WriteBase64(bodyBytes, 0, bodyBytes.Length);
            binaryWriter.WriteEndElement();
            binaryWriter.Flush();
            ms.Position = 0;
            // Maximum quotas keep large bodies from hitting the reader's size limits.
            XmlDictionaryReader binaryReader = XmlDictionaryReader.CreateBinaryReader(ms, XmlDictionaryReaderQuotas.Max);
            message = RecreateMessage(message, binaryReader);
            return messageBody;
        }

        /// <summary>
        /// Picks the reader that matches the writer MessageToString used: a JSON reader for Json,
        /// and a text XML reader for Default and Xml.
        /// </summary>
        private static XmlDictionaryReader GetReader(WebContentFormat messageFormat, MemoryStream ms)
        {
            XmlDictionaryReader reader;
            if (messageFormat == WebContentFormat.Json)
            {
                reader = JsonReaderWriterFactory.CreateJsonReader(ms, XmlDictionaryReaderQuotas.Max);
            }
            else
            {

                reader = XmlDictionaryReader.CreateTextReader(ms, XmlDictionaryReaderQuotas.Max);
            }
            return reader;
        }

        private Message RecreateMessage(Message original, XmlDictionaryReader reader)
        {
            // int.MaxValue lifts the limit on header size. The original envelope version is kept.
            Message newMessage = Message.CreateMessage(reader, int.MaxValue, original.Version);
            // Copies the properties across so that the HTTP and body-format properties survive for
            // later stages and for BeforeSendReply.
            newMessage.Properties.CopyProperties(original.Properties);
            return newMessage;
        }
    }
}
