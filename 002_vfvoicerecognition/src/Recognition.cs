using System;
using System.Collections.Generic;

namespace vfvoicerecognition
{
    /// <summary>
    /// A speech engine as RecognitionScheme drives it: SetRecognitionEngine sets the engine's own
    /// rate in recognInfo, then VoiceRecognition recognises one of the choices in the pipe's audio.
    /// </summary>
    abstract class Recognition : IDisposable
    {
        public class RecognInfo
        {
            public int SamplesPerSecond;

            public RecognInfo(int samplesPerSecond)
            {
                SamplesPerSecond = samplesPerSecond;
            }
        }

        public class RecognitionResult
        {
            public string text;
        }

        public RecognInfo recognInfo;

        public abstract void SetRecognitionEngine(string engineName, int samplesPerSecond, double confidenceMin);

        public abstract List<RecognitionResult> VoiceRecognition(ServerInteraction si, List<string> choices, SendResult sendResult);

        public virtual void Dispose()
        {
        }
    }
}
