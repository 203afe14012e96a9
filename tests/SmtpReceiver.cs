/*
 * Acts as a one-shot SMTP peer: it accepts one connection, answers 250 to every command and 354 to
 * DATA, and returns the lines sent between DATA and the lone dot once the client quits or
 * disconnects.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Melretro.SQLEnterpriseJobManager.Tests
{
    /// <summary>
    /// A minimal SMTP server for the tests: answers one session on a listener bound to 127.0.0.1.
    /// </summary>
    internal static class SmtpReceiver
    {
        /// <summary>Answers one SMTP session and returns the message's text.</summary>
        public static string ReceiveOneMail(TcpListener listener)
        {
            // Blocks until a client connects; disposal closes the connection.
            using (TcpClient client = listener.AcceptTcpClient())
            using (NetworkStream stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                // AutoFlush sends each reply before the next blocking read, with CRLF line
                // endings.
                var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                var message = new StringBuilder();
                bool inData = false;
                writer.WriteLine("220 localhost");
                // A null line means the client closed the stream.
                for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                {
                    if (inData && line != ".")
                        message.AppendLine(line);
                    else if (line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase))
                        break;
                    else
                    {
                        // DATA sets inData and gets 354; a lone dot while in data clears it and
                        // gets 250.
                        inData = !inData && line.StartsWith("DATA", StringComparison.OrdinalIgnoreCase);
                        writer.WriteLine(inData ? "354 Send the message" : "250 OK");
                    }
                }
                writer.WriteLine("221 Bye");
                return message.ToString();
            }
        }
    }
}
