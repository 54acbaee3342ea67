using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Web;

namespace vfvoicerecognition
{
    /// <summary>
    /// The web recognition service at the appSettings key BingSpeechUri, at 16000 Hz. The audio is
    /// posted as a WAV and the JSON answer read as an OxfordResponse.
    /// </summary>
    class RecognitionBing : Recognition
    {
        /// <summary>
        /// At most this many seconds of audio are posted.
        /// </summary>
        const int MaxSeconds = 5;
        readonly string EngineName;
        double ConfidenceMin;

        public RecognitionBing(string engineName)
        {
            EngineName = engineName;
        }

        public override void SetRecognitionEngine(string engineName, int samplesPerSecond, double confidenceMin)
        {
            ConfidenceMin = confidenceMin;
            recognInfo = new RecognInfo(16000);
        }

        /// <summary>
        /// Each result whose lexical form is a choice, ignoring case, at or above the confidence
        /// gives that choice; an answer whose status isn't "success" gives none.
        /// </summary>
        public override List<RecognitionResult> VoiceRecognition(ServerInteraction si, List<string> choices, SendResult sendResult)
        {
            int limit = MaxSeconds * recognInfo.SamplesPerSecond * 2, n;
            MemoryStream audio = new MemoryStream();
            byte[] buffer = new byte[4096];
            while (audio.Length < limit && (n = si.pipeStream.Read(buffer, 0, (int)Math.Min(buffer.Length, limit - audio.Length))) > 0)
                audio.Write(buffer, 0, n);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ConfigurationManager.AppSettings["BingSpeechUri"]
                + "?locale=" + HttpUtility.UrlEncode(EngineName) + "&format=json&requestid=" + Guid.NewGuid());
            request.Method = "POST";
            request.ContentType = "audio/wav; codec=\"audio/pcm\"; samplerate=" + recognInfo.SamplesPerSecond;
            using (BinaryWriter writer = new BinaryWriter(request.GetRequestStream()))
            {
                // A RIFF header for 16-bit mono PCM, then the samples.
                writer.Write("RIFF".ToCharArray());
                writer.Write((int)audio.Length + 36);
                writer.Write("WAVEfmt ".ToCharArray());
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(recognInfo.SamplesPerSecond);
                writer.Write(recognInfo.SamplesPerSecond * 2);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write("data".ToCharArray());
                writer.Write((int)audio.Length);
                audio.WriteTo(writer.BaseStream);
            }
            OxfordResponse response;
            using (WebResponse answer = request.GetResponse())
                response = (OxfordResponse)new DataContractJsonSerializer(typeof(OxfordResponse)).ReadObject(answer.GetResponseStream());

            List<RecognitionResult> results = new List<RecognitionResult>();
            if (response.header.status == "success")
            {
                foreach (OxfordResponseResult result in response.results)
                {
                    foreach (string choice in choices)
                    {
                        if (string.Equals(result.lexical, choice, StringComparison.OrdinalIgnoreCase) && result.confidence >= ConfidenceMin)
                            results.Add(new RecognitionResult { text = choice });
                    }
                }
            }
            return results;
        }
    }
}
