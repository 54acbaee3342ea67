using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using Xunit;

namespace vfvoicerecognition
{
    public class SpeechTests
    {
        static SpeechTests()
        {
            // The web service's stand-in, at the address that App.config names.
            string prefix = new Uri(ConfigurationManager.AppSettings["BingSpeechUri"]).GetLeftPart(UriPartial.Authority) + "/";
            // As a background thread, the service does not keep the process alive after the tests
            // end.
            new Thread(() => SpeechService.Program.Main(new[] { prefix, "yes,stop,operator" })) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The word as espeak-ng speaks it, as raw 16-bit mono PCM at 8000 Hz with silence around it.
        /// </summary>
        static byte[] Speech(string word)
        {
            string wav = Path.GetTempFileName() + ".wav", raw = Path.GetTempFileName();
            Tool.Run("espeak-ng", "-s 120 -w " + wav + " " + word);
            // The two 0.5-second pads add 8000 samples of 2 bytes each, which is 16000 bytes of
            // silence.
            Tool.Run("sox", wav + " -r 8000 -b 16 -c 1 -e signed -t raw " + raw + " pad 0.5 0.5");
            return File.ReadAllBytes(raw);
        }

        /// <summary>
        /// Runs RecognitionTemplate against the host's stand-in; gives what the host received.
        /// </summary>
        static List<string> Recognise(string parameters, byte[] pcm, bool expected)
        {
            var received = new List<string>();
            var host = new Thread(() => SpeechHost.Program.Serve(parameters, pcm, received.Add));
            host.Start();
            using (RecognitionScheme scheme = new RecognitionScheme())
                Assert.Equal(expected, scheme.RecognitionTemplate());
            // Joining after the scheme is disposed makes the host's additions to received visible
            // here.
            host.Join();
            return received;
        }

        [Theory]
        [InlineData(11, "operator")]
        [InlineData(5, "operator")]
        [InlineData(1000, "yes")]
        public void EngineRecognisesTheSpokenChoiceAt8000Hz(int version, string word)
        {
            var received = Recognise("EngineName=en-US;Version=" + version + ";Confidence=0.5;Rate=8000;Choices=yes,stop,operator", Speech(word), true);
            Assert.Equal(new[] { "Ready", "EngineReady", "Responsed:" + word + ";" }, received);
        }

        [Theory]
        [InlineData("EngineName=en-US;Version=11;Rate=8000", false)]
        [InlineData("EngineName=en-US;Version=7;Rate=8000;Choices=yes,stop,operator", true)]
        public void NoPhrasesOrUnknownVersionMakeNoEngine(string parameters, bool expected)
        {
            // Without Choices the template fails. With version 7 it still gives true, yet no
            // EngineReady follows Ready.
            Assert.Equal(new[] { "Ready" }, Recognise(parameters, new byte[0], expected));
        }

        [Fact]
        public void GetParametersDropsSpacesKeepsTheLastPairAndSkipsANamelessPair()
        {
            var host = new Thread(() => SpeechHost.Program.Serve("EngineName = en US;=skipped;Rate=8000", new byte[0], m => { }));
            host.Start();
            Dictionary<string, string> parameters;
            using (ServerInteraction si = new ServerInteraction())
                parameters = si.GetParameters('=', ';', '\0');
            host.Join();
            // Spaces are removed everywhere, values included, so "en US" becomes "enUS", and the
            // pair with an empty name is dropped.
            Assert.Equal(new Dictionary<string, string> { ["EngineName"] = "enUS", ["Rate"] = "8000" }, parameters);
        }

        [Fact]
        public void NoHostLeavesTheHelperNotReady()
        {
            // With no host serving, construction still succeeds, but Ready stays false.
            using (ServerInteraction si = new ServerInteraction())
                Assert.False(si.Ready);
        }

        class ParsedScheme : RecognitionScheme
        {
            /// <summary>
            /// A subclass reads ConfidenceMin so the test can check the parsed value.
            /// </summary>
            public double Confidence { get { return ConfidenceMin; } }
        }

        [Fact]
        public void ConfidenceIsReadWithADecimalPointUnderACommaCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // de-DE treats '.' as a group separator, so a culture-bound parse of "0.5" would read
            // it as 5.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            var host = new Thread(() => SpeechHost.Program.Serve("EngineName=en-US;Version=11;Confidence=0.5;Rate=8000", new byte[0], m => { }));
            host.Start();
            try
            {
                using (ParsedScheme scheme = new ParsedScheme())
                {
                    // The template fails for lack of Choices, but only after the confidence has
                    // been parsed.
                    Assert.False(scheme.RecognitionTemplate());
                    Assert.Equal(0.5, scheme.Confidence);
                }
            }
            finally
            {
                // The culture is restored even when an assertion fails, because the thread may go
                // on to run other tests.
                Thread.CurrentThread.CurrentCulture = culture;
                host.Join();
            }
        }

        [Theory]
        [InlineData(8000)]
        [InlineData(6)]
        public void ResamplerGivesTwiceTheSamplesFrom8000To16000Hz(int readSize)
        {
            using (var server = new NamedPipeServerStream("ResamplerTest"))
            using (var client = new NamedPipeClientStream(".", "ResamplerTest"))
            {
                client.Connect();
                server.WaitForConnection();
                // 2000 zero bytes are 1000 samples at 8000 Hz. At 16000 Hz that becomes 2000
                // samples, which is 4000 bytes.
                server.Write(new byte[2000], 0, 2000);
                // Closing the server end makes the client reach the end of the stream, so Read
                // returns 0 and the loop ends.
                server.Dispose();
                var stream = new StreamFromPipe(client);
                stream.SetRates(8000, 16000);
                // A read that ends between the two outputs of one input sample goes on with it.
                int total = 0, n;
                // A 6-byte buffer holds three samples, an odd count, so a read can end between the
                // two outputs of one input sample.
                while ((n = stream.Read(new byte[readSize], 0, readSize)) > 0)
                    total += n;
                Assert.Equal(4000, total);
            }
        }
    }
}
