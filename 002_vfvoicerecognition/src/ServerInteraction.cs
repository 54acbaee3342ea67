/*
 * Client end of a named pipe to a host on the same machine. The constructor connects, wraps the
 * pipe in a StreamFromPipe and announces "Ready"; Ready becomes true only if all three steps
 * succeed. Callers then read settings with GetParameters, read audio through pipeStream and send
 * replies as UTF-16 strings. A reply is either only flushed or also waited on until the host
 * drains it. Dispose closes the pipe that pipeStream also reads from.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.IO.Pipes;


namespace vfvoicerecognition
{
    class ServerInteraction : IDisposable
    {
        /// <summary>
        /// The host must create its server pipe under this same name.
        /// </summary>
        static string PipeForVoiceRecognitionName = "VFPipeForSpeechRecognition";

        NamedPipeClientStream pipeClient = null;

        public StreamFromPipe pipeStream { get; private set; }

        public bool Ready { get; set; }

        byte [] ByteBuffer = new byte[512];

       public ServerInteraction()
        {
            Ready = false;
            if ((pipeClient = new NamedPipeClientStream(".", PipeForVoiceRecognitionName,
                                                     PipeDirection.InOut, PipeOptions.Asynchronous)) != null)
            {
                try
                {
                    // Waits at most 5000 ms for the host; a timeout raises an IOException or
                    // TimeoutException, and both leave Ready false.
                    pipeClient.Connect(5000);
                    pipeStream = new StreamFromPipe(pipeClient);
                    // A write failure here is caught below and leaves Ready false.
                    SendDataFlush("Ready\0");
                    Ready = true;
                }
                catch (IOException)
                {
                    pipeClient.Close();
                }
                catch (TimeoutException)
                {
                    pipeClient.Close();
                }
            }
        }
   
        /// <summary>
        /// Sends the text as UTF-16 little-endian, the encoding ReadChar expects on input; returns
        /// false without sending when the pipe is absent or disconnected.
        /// </summary>
        public bool SendDataFlush(string str)
        {
            if (pipeClient != null && pipeClient.IsConnected)
                {
                byte[] buffer = Encoding.Unicode.GetBytes(str);
                pipeClient.Write(buffer, 0, buffer.Length);
                pipeClient.Flush();
                return true;
            }
            return false;
        }

        public bool SendDataDrain(string str)
        {
            if (pipeClient != null && pipeClient.IsConnected)
            {
                byte[] buffer = Encoding.Unicode.GetBytes(str);
                pipeClient.Write(buffer, 0, buffer.Length);
                pipeClient.Flush();
                // Blocks until the host has read the bytes, so a reply is not lost when the pipe
                // closes. Where pipes are Unix sockets there is no drain to wait for: the socket
                // still delivers what was written before it closes.
                try { pipeClient.WaitForPipeDrain(); } catch (PlatformNotSupportedException) { }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Repeated calls do nothing, as the field is set to null after the first.
        /// </summary>
        public void Dispose()
        {
            if (pipeClient != null)
            {
                pipeClient.Close();
                pipeClient.Dispose();
                pipeClient = null;
            }
        }

        //
        // GetParameters(char SubSeparator, char Separator, char EndSymbol)
        // Returns Dictionary<name, value> of qualifiers.
        //
        public Dictionary<string, string> GetParameters(char SubSeparator, char Separator, char EndSymbol)
        {
            // Parses text such as "EngineName=X; Rate=16000;Choices=a,b\0". Characters before the
            // SubSeparator build the name, those after it build the value, and a Separator stores
            // the pair. Every space is dropped, even inside values, so "a b" becomes "ab".
            Dictionary<string, string> dic = new Dictionary<string, string>();
            char chtmp = '\0';
            bool fSubSep = false;
            string name = "", val = "";

            while (pipeStream.ReadChar(ref chtmp)
                    && chtmp != EndSymbol)
            {
                if (chtmp == Separator)
                {
                    // A pair without a SubSeparator is stored with an empty value, an empty name
                    // is skipped, and a repeated name makes Dictionary.Add throw.
                    if (name.Length > 0)
                        dic.Add(name, val);
                    name = val = "";
                    fSubSep = false;
                }
                else if (chtmp == SubSeparator)
                {
                    fSubSep = true;
                }
                else if (chtmp != ' ')
                {
                    if (fSubSep)
                        val += chtmp;
                    else
                        name += chtmp;
                }
            }
            // A last pair ended by EndSymbol or a closed pipe, rather than by a Separator, is kept
            // only if it reached its SubSeparator.
            if (fSubSep)
                dic.Add(name, val);

            return dic;
        }
    }
}
