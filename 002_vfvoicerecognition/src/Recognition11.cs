/*
 * Each call runs one Microsoft.Speech recognition over audio read from the pipe.
 * SetRecognitionEngine must come first, since it creates the engine and recognInfo that
 * VoiceRecognition reads. The engine's culture comes from the name given to the constructor, and
 * the rate it sets is 16000 Hz whatever rate is passed.
 */
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Speech.AudioFormat;
using Microsoft.Speech.Recognition;

namespace vfvoicerecognition
{
    /// <summary>
    /// The Microsoft Speech Platform 11 engine, at 16000 Hz.
    /// </summary>
    class Recognition11 : Recognition
    {
        readonly string EngineName;
        double ConfidenceMin;
        SpeechRecognitionEngine engine;

        public Recognition11(string engineName)
        {
            EngineName = engineName;
        }

        public override void SetRecognitionEngine(string engineName, int samplesPerSecond, double confidenceMin)
        {
            engine = new SpeechRecognitionEngine(new CultureInfo(EngineName));
            ConfidenceMin = confidenceMin;
            recognInfo = new RecognInfo(16000);
        }

        /// <summary>
        /// One result when a choice is recognised at or above the confidence, else none.
        /// </summary>
        public override List<RecognitionResult> VoiceRecognition(ServerInteraction si, List<string> choices, SendResult sendResult)
        {
            engine.LoadGrammar(new Grammar(new GrammarBuilder(new Choices(choices.ToArray()))));
            engine.SetInputToAudioStream(si.pipeStream, new SpeechAudioFormatInfo(recognInfo.SamplesPerSecond, AudioBitsPerSample.Sixteen, AudioChannel.Mono));
            List<RecognitionResult> results = new List<RecognitionResult>();
            var result = engine.Recognize();
            // Recognize gives null when no choice matched. With ConfidenceMin 0.6, a match at 0.55
            // also leaves the list empty.
            if (result != null && result.Confidence >= ConfidenceMin)
                results.Add(new RecognitionResult { text = result.Text });
            return results;
        }

        public override void Dispose()
        {
            // The engine stays null until SetRecognitionEngine runs, so disposing before that
            // releases nothing.
            if (engine != null)
                engine.Dispose();
        }
    }
}
