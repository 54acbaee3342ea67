// Stand-in for the web speech recognition service that RecognitionBing posts to.
// Usage: mono SpeechService.exe PREFIX PHRASES, e.g. http://localhost:8765/ yes,stop,operator
// Each posted WAV (16-bit mono PCM at 16000 Hz) is recognised through the Microsoft.Speech
// stand-in with a grammar of PHRASES, and answered as JSON: status "success" with one result, or
// status "error" with the NOSPEECH property when nothing was heard.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Speech.AudioFormat;
using Microsoft.Speech.Recognition;

namespace SpeechService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Listening on " + args[0]);
            while (true)
            {
                var context = listener.GetContext();
                string locale = context.Request.QueryString["locale"], json;
                using (var engine = new SpeechRecognitionEngine(new CultureInfo(locale)))
                {
                    var body = context.Request.InputStream;
                    new BinaryReader(body).ReadBytes(44);
                    engine.LoadGrammar(new Grammar(new GrammarBuilder(new Choices(args[1].Split(',')))));
                    engine.SetInputToAudioStream(body, new SpeechAudioFormatInfo(16000, AudioBitsPerSample.Sixteen, AudioChannel.Mono));
                    var result = engine.Recognize();
                    string requestid = context.Request.QueryString["requestid"];
                    json = result == null
                        ? string.Format("{{\"header\":{{\"status\":\"error\",\"properties\":{{\"requestid\":\"{0}\",\"NOSPEECH\":\"1\"}}}}}}", requestid)
                        : string.Format(CultureInfo.InvariantCulture, "{{\"header\":{{\"status\":\"success\",\"name\":\"{0}\",\"lexical\":\"{0}\",\"properties\":{{\"requestid\":\"{1}\"}}}},\"results\":[{{\"name\":\"{0}\",\"lexical\":\"{0}\",\"confidence\":{2}}}]}}", result.Text, requestid, result.Confidence);
                }
                Console.WriteLine(json);
                byte[] answer = Encoding.UTF8.GetBytes(json);
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }
    }
}
