/*
 * Runs one recognition session against a host over a named pipe. RecognitionTemplate opens a
 * ServerInteraction and reads its name=value settings: engine name, version, confidence, input
 * rate and a comma-separated choice list. It then asks EngineFactory for the matching engine,
 * configures it, and tells the pipe stream to convert from the input rate to the engine's rate. It
 * signals "EngineReady", runs recognition over the pipe audio and sends reported results back as
 * "Responsed:" messages. Engine is kept in a field so that Dispose can release it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Microsoft.Win32;
using Microsoft.Speech.AudioFormat;
using Microsoft.Speech.Recognition;
using System.Web;

namespace vfvoicerecognition
{
    /// <summary>
    /// Callback handed to the engine for delivering results; the handlers below send only the first
    /// entry's text to the host.
    /// </summary>
    delegate void SendResult(List<Recognition.RecognitionResult> sendresult);

    class RecognitionScheme : IDisposable
    {
        protected int Version;
        /// <summary>
        /// Lower confidence bound passed to the engine; a "Confidence" setting replaces it but is
        /// clamped to at most 0.95.
        /// </summary>
        protected double ConfidenceMin = 0.6;
        protected string EngineName;
  
        /// <summary>
        /// Input audio rate starts at 8000 samples per second until a "Rate" setting replaces it.
        /// </summary>
        protected Recognition.RecognInfo inputAudioInfo = new Recognition.RecognInfo(8000);

        private Recognition Engine = null;

        /// <summary>
        /// Stores the version and maps it to an engine: 11, 5 and 1000 select Recognition11,
        /// Recognition5 and RecognitionBing. Any other value gives null, which makes
        /// RecognitionTemplate skip recognition. EngineName must already be set, because it goes to
        /// the constructor.
        /// </summary>
        public Recognition EngineFactory(int SapiVersion)
        {
            Version = SapiVersion;
            switch (SapiVersion)
            {
                case 11:
                    return new Recognition11(EngineName);
                case 5:
                    return new Recognition5(EngineName);
                case 1000:
                    return new RecognitionBing(EngineName);
            };
            return null;
        }

    
        public void Dispose()
        {
            if (Engine != null) {
                Engine.Dispose();
            }
        }

        /// <summary>
        /// Returns false only when an engine name was given but no choices were parsed. A pipe that
        /// never connected, a missing EngineName or an unknown version still return true.
        /// </summary>
        public bool RecognitionTemplate()
        {
            using (ServerInteraction si = new ServerInteraction())
                {
                if (si.Ready)
                    {
                    Dictionary<string, string> dic = si.GetParameters('=', ';', '\0');
                    List<string> choices = new List<string>();
                    if(dic.TryGetValue("EngineName", out EngineName))
                    {
                        Console.WriteLine(EngineName);

                        string val;
                        if (dic.TryGetValue("Version", out val))
                        {
                            try
                            {
                                // A value that fails to parse is ignored, so the earlier setting
                                // stays; for Version that is 0 unless set before.
                                Version = Convert.ToInt32(val, 10);
                            }
                            catch { }
                        }

                        if (dic.TryGetValue("Confidence", out val))
                        {
                            try
                            {
                                ConfidenceMin = Convert.ToDouble(val, System.Globalization.CultureInfo.InvariantCulture);
                                if (ConfidenceMin > 0.95)
                                    ConfidenceMin = 0.95;
                            }
                            catch { }
                        }

                        if (dic.TryGetValue("Rate", out val))
                        {
                            try
                            {
                                inputAudioInfo.SamplesPerSecond = Convert.ToInt32(val, 10);
                            }
                            catch { }
                        }

                        // Splits on commas and drops empty pieces, e.g. "yes,,no," gives ["yes",
                        // "no"]; spaces were already removed by GetParameters.
                        if (dic.TryGetValue("Choices", out val))
                        {
                            string stemp = "";
                            for (int ni = 0; ni < val.Length; ni++)
                            {
                                if (val[ni] == ',')
                                {
                                    if (stemp.Length > 0)
                                    {
                                        choices.Add(stemp);
                                        stemp = "";
                                    }
                                }
                                else
                                {
                                    stemp += val[ni];
                                }
                            }
                            if (stemp.Length > 0)
                                choices.Add(stemp);
                        }
                        
                        // The list is never null here; an empty one means there is nothing to
                        // recognize, so no engine is created.
                        if (choices == null || choices.Count == 0)
                            return false;

                        if ((Engine = EngineFactory(Version)) != null)
                        {
                            Engine.SetRecognitionEngine(EngineName, inputAudioInfo.SamplesPerSecond, ConfidenceMin);
                            // From here the pipe stream resamples host audio from the requested
                            // rate to the rate the engine reports, e.g. 8000 in and 16000 out.
                            si.pipeStream.SetRates(inputAudioInfo.SamplesPerSecond, Engine.recognInfo.SamplesPerSecond);

                            si.SendDataFlush("EngineReady\0");
                            // The host is told the engine is ready and given 300 ms before
                            // recognition starts reading from the pipe.
                            System.Threading.Thread.Sleep(300);

                            SendResult tempSendResult = delegate (List<Recognition.RecognitionResult> words)
                            {
                                // Replies look like "Responsed:hello;\0", or "Responsed:;\0" for
                                // an empty list, and the call waits until the host has read them.
                                si.SendDataDrain("Responsed:" + (words.Count > 0 ? words[0].text + ";\0" : ";\0"));
                            };

                            List<Recognition.RecognitionResult> result = Engine.VoiceRecognition(si, choices, new SendResult((List<Recognition.RecognitionResult> words) =>
                            {
                                si.SendDataDrain("Responsed:" + (words.Count > 0 ? words[0].text + ";\0" : ";\0"));
                            }));
                            // A non-null final result is sent the same way after recognition
                            // returns, in addition to any sent through the callback.
                            if (result != null)
                                tempSendResult(result);
                        }
                    }
                }
                return true;
            }
        }
    }
}
