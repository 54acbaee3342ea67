// Stand-in for the host fax program, which starts vfvoicerecognition: only the part that serves its
// named pipe. Usage: mono SpeechHost.exe PARAMETERS PCMFILE
// It prints each message the helper sends. After "Ready" it sends PARAMETERS; after "EngineReady"
// it streams PCMFILE (raw 16-bit mono PCM at the Rate given), then silence, until a "Responsed:"
// message arrives or the pipe closes.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace SpeechHost
{
    public static class Program
    {
        static void Main(string[] args)
        {
            Serve(args[0], File.ReadAllBytes(args[1]), Console.WriteLine);
        }

        public static void Serve(string parameters, byte[] pcm, Action<string> received)
        {
            using (var pipe = new NamedPipeServerStream("VFPipeForSpeechRecognition", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                pipe.WaitForConnection();
                var answered = new ManualResetEvent(false);
                Thread audio = null;
                string message;
                while ((message = ReadMessage(pipe)) != null)
                {
                    received(message);
                    if (message == "Ready")
                    {
                        byte[] text = Encoding.Unicode.GetBytes(parameters + "\0");
                        pipe.Write(text, 0, text.Length);
                    }
                    else if (message == "EngineReady")
                    {
                        audio = new Thread(() => Stream(pipe, pcm, answered));
                        audio.Start();
                    }
                    else if (message.StartsWith("Responsed:"))
                        answered.Set();
                }
                answered.Set();
                if (audio != null)
                    audio.Join();
            }
        }

        /// <summary>
        /// One zero-ended UTF-16 message; null when the pipe closes or breaks first.
        /// </summary>
        static string ReadMessage(Stream pipe)
        {
            var text = new StringBuilder();
            int low, high;
            try
            {
                while ((low = pipe.ReadByte()) >= 0 && (high = pipe.ReadByte()) >= 0)
                {
                    if (low == 0 && high == 0)
                        return text.ToString();
                    text.Append((char)(low | high << 8));
                }
            }
            catch (IOException)
            {
            }
            return null;
        }

        static void Stream(Stream pipe, byte[] pcm, WaitHandle answered)
        {
            try
            {
                pipe.Write(pcm, 0, pcm.Length);
                var silence = new byte[1600];
                while (!answered.WaitOne(0))
                    pipe.Write(silence, 0, silence.Length);
            }
            catch (IOException)
            {
                // The helper closed the pipe.
            }
        }
    }
}
