// Stand-in for the Windows speech recognisers, the Microsoft Speech Platform 11 (Microsoft.Speech)
// and SAPI 5 (System.Speech): one source compiled into both assemblies, the namespace chosen by the
// define MICROSOFT_SPEECH. Recognition is handed on to pocketsphinx_continuous, with the choices as
// a JSGF grammar and the model of the culture under /usr/share/pocketsphinx/model.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

#if MICROSOFT_SPEECH
namespace Microsoft.Speech.AudioFormat
#else
namespace System.Speech.AudioFormat
#endif
{
    public enum AudioBitsPerSample
    {
        Eight = 8,
        Sixteen = 16,
    }

    public enum AudioChannel
    {
        Mono = 1,
        Stereo = 2,
    }

    public class SpeechAudioFormatInfo
    {
        public SpeechAudioFormatInfo(int samplesPerSecond, AudioBitsPerSample bitsPerSample, AudioChannel channel)
        {
            SamplesPerSecond = samplesPerSecond;
            BitsPerSample = (int)bitsPerSample;
            ChannelCount = (int)channel;
        }

        public int SamplesPerSecond { get; private set; }
        public int BitsPerSample { get; private set; }
        public int ChannelCount { get; private set; }
    }
}

#if MICROSOFT_SPEECH
namespace Microsoft.Speech.Recognition
#else
namespace System.Speech.Recognition
#endif
{
    public class Choices
    {
        internal readonly string[] Phrases;

        public Choices(params string[] phrases)
        {
            Phrases = phrases;
        }
    }

    public class GrammarBuilder
    {
        internal readonly Choices Choices;

        public GrammarBuilder(Choices alternateChoices)
        {
            Choices = alternateChoices;
        }
    }

    public class Grammar
    {
        internal readonly Choices Choices;

        public Grammar(GrammarBuilder builder)
        {
            Choices = builder.Choices;
        }
    }

    public class RecognitionResult
    {
        internal RecognitionResult(string text, float confidence)
        {
            Text = text;
            Confidence = confidence;
        }

        public string Text { get; private set; }
        public float Confidence { get; private set; }
    }

    public class SpeechRecognitionEngine : IDisposable
    {
        /// <summary>
        /// Recognize reads at most this many seconds of audio.
        /// </summary>
        const int MaxSeconds = 5;
        readonly string model, dictionary;
        readonly List<string> phrases = new List<string>();
        Stream input;
        AudioFormat.SpeechAudioFormatInfo format;

        /// <summary>
        /// Throws ArgumentException when pocketsphinx has no model for the culture.
        /// </summary>
        public SpeechRecognitionEngine(CultureInfo culture)
        {
            string name = culture.Name.ToLowerInvariant(), folder = Path.Combine("/usr/share/pocketsphinx/model", name);
            if (!Directory.Exists(folder))
                throw new ArgumentException("No speech recogniser is installed for " + culture.Name, "culture");
            model = Path.Combine(folder, name);
            dictionary = Path.Combine(folder, "cmudict-" + name + ".dict");
        }

        public void LoadGrammar(Grammar grammar)
        {
            phrases.AddRange(grammar.Choices.Phrases);
        }

        public void SetInputToAudioStream(Stream audioSource, AudioFormat.SpeechAudioFormatInfo audioFormat)
        {
            input = audioSource;
            format = audioFormat;
        }

        /// <summary>
        /// Reads the input until it ends or for MaxSeconds, then recognises it against the loaded
        /// phrases. Null when nothing was recognised.
        /// </summary>
        public RecognitionResult Recognize()
        {
            int blockAlign = format.BitsPerSample / 8 * format.ChannelCount, limit = MaxSeconds * format.SamplesPerSecond * blockAlign, n;
            var audio = new MemoryStream();
            var buffer = new byte[4096];
            while (audio.Length < limit && (n = input.Read(buffer, 0, (int)Math.Min(buffer.Length, limit - audio.Length))) > 0)
                audio.Write(buffer, 0, n);
            string wav = Path.GetTempFileName(), jsgf = Path.GetTempFileName();
            try
            {
                using (var writer = new BinaryWriter(File.Create(wav)))
                {
                    writer.Write("RIFF".ToCharArray());
                    writer.Write((int)audio.Length + 36);
                    writer.Write("WAVEfmt ".ToCharArray());
                    writer.Write(16);
                    writer.Write((short)1);
                    writer.Write((short)format.ChannelCount);
                    writer.Write(format.SamplesPerSecond);
                    writer.Write(format.SamplesPerSecond * blockAlign);
                    writer.Write((short)blockAlign);
                    writer.Write((short)format.BitsPerSample);
                    writer.Write("data".ToCharArray());
                    writer.Write((int)audio.Length);
                    audio.WriteTo(writer.BaseStream);
                }
                File.WriteAllText(jsgf, "#JSGF V1.0;\ngrammar choices;\npublic <choice> = " + string.Join(" | ", phrases.Select(p => p.ToLowerInvariant())) + ";\n");
                var start = new ProcessStartInfo("pocketsphinx_continuous", string.Format("-hmm {0} -dict {1} -samprate {2} -infile {3} -jsgf {4} -time yes -logfn /dev/null",
                    model, dictionary, format.SamplesPerSecond, wav, jsgf))
                { UseShellExecute = false, RedirectStandardOutput = true };
                string output;
                using (var process = Process.Start(start))
                {
                    output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                }
                return Parse(output);
            }
            finally
            {
                File.Delete(wav);
                File.Delete(jsgf);
            }
        }

        /// <summary>
        /// The first hypothesis line, then one "word start end posterior" line per word; the
        /// confidence is the mean posterior of its words, fillers such as &lt;sil&gt; left out.
        /// </summary>
        static RecognitionResult Parse(string output)
        {
            string text = null;
            var posteriors = new List<double>();
            foreach (string line in output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] fields = line.Trim().Split(' ');
                double posterior;
                if (fields.Length == 4 && double.TryParse(fields[3], NumberStyles.Float, CultureInfo.InvariantCulture, out posterior))
                {
                    if (text != null && fields[0][0] != '<' && fields[0][0] != '[')
                        posteriors.Add(posterior);
                }
                else if (text == null)
                    text = line.Trim();
                else
                    break;
            }
            return text == null || posteriors.Count == 0 ? null : new RecognitionResult(text, (float)posteriors.Average());
        }

        public void Dispose()
        {
        }
    }
}
