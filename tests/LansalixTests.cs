/*
 * Drives the gettext OCR class end to end, either directly through FileOcr or by running the built
 * LANSALIX.exe under Mono, on sample files in the data folder beside the test binaries. The
 * written TIFF or PDF is then checked with the tiffinfo and pdfinfo command-line tools through
 * Tool.Run. A return value of 0 from FileOcr is treated as success.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace LANSALIX
{
	public class LansalixTests
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so every test writes into its own new folder
		/// under the temp path.
		/// </summary>
		readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

		static string Data(string name)
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
		}

		/// <summary>
		/// The words of each page of a TIFF, from its ImageDescription tags.
		/// </summary>
		static string[] Pages(string tiff, Encoding encoding = null)
		{
			// tiffinfo prints a "TIFF Directory" header before each page, so page n is element n
			// and a two-page file gives three elements. A null encoding leaves the process default
			// in place.
			return Tool.Run("tiffinfo", tiff, s => s.StandardOutputEncoding = encoding).output.Split(new[] { "TIFF Directory" }, StringSplitOptions.None);
		}

		[Fact]
		public void ListsInstalledOcrLanguages()
		{
			string list = Path.Combine(dir, "langs.txt");
			new gettext().write_laguage_list(list);
			// The list is read as UTF-16: a header line, then one line for each OCR language
			// available here.
			Assert.Equal(new[] { "[Windows.Media.Ocr Lanuages]", "NativeName=English, DisplayName=English, LanguageTag=en", "NativeName=русский, DisplayName=Russian, LanguageTag=ru" }, File.ReadAllLines(list, Encoding.Unicode));
		}

		[Theory]
		[InlineData("out.tif", false)]
		[InlineData("out.tif", true)]
		[InlineData("out.pdf", false)]
		[InlineData("out.pdf", true)]
		public void WritesEveryPageWithItsWords(string name, bool unicode)
		{
			string output = Path.Combine(dir, name);
			Assert.Equal(0, new gettext().FileOcr(output, Data("fax.tif"), "en", unicode));
			if (name.EndsWith(".pdf"))
			{
				// The PDF's Keywords field joins the words of both pages with single spaces, while
				// the TIFF below keeps each page's lines apart with newlines.
				string info = Tool.Run("pdfinfo", output).output;
				Assert.Contains("Pages:           2", info);
				Assert.Contains("Keywords:        INVOICE NUMBER 4711 Please pay within thirty days SECOND PAGE Thank you for your order", info);
			}
			else
			{
				string[] pages = Pages(output);
				Assert.Equal(3, pages.Length);
				Assert.Contains("ImageDescription: INVOICE NUMBER 4711\nPlease pay within thirty days", pages[1]);
				Assert.Contains("ImageDescription: SECOND PAGE\nThank you for your order", pages[2]);
			}
		}

		[Fact]
		public void AnsiRecordsCarryTheLanguageCodePage()
		{
			string output = Path.Combine(dir, "out.tif");
			Assert.Equal(0, new gettext().FileOcr(output, Data("ru.tif"), "ru", false));
			// With unicode false, the Russian words are stored in the ANSI code page 1251, so
			// tiffinfo's output is decoded with that code page.
			Assert.Contains("ImageDescription: ПРИВЕТ МИР\nОплатите заказ", Pages(output, Encoding.GetEncoding(1251))[1]);
		}

		[Fact]
		public void GluesPdfInputAndDeletesTheTemporaryTiff()
		{
			string output = Path.Combine(dir, "out.tif");
			Assert.Equal(0, new gettext().FileOcr(output, Data("fax.pdf"), "en", false));
			string[] pages = Pages(output);
			// The pages keep the 204 by 196 resolution of the PDF input.
			Assert.Contains("Resolution: 204, 196", pages[1]);
			Assert.Contains("INVOICE NUMBER 4711", pages[1]);
			Assert.Contains("SECOND PAGE", pages[2]);
			Assert.False(File.Exists(Path.Combine(dir, "fax.pdf.tmp.in.tif")));
		}

		[Fact]
		public void SkewedPageGetsARotatedCopy()
		{
			string output = Path.Combine(dir, "out.tif");
			// Mono's GDI+ has no Image.SaveAdd, so RotateFile2 stops after the first frame.
			Assert.Throws<NotImplementedException>(() => new gettext().FileOcr(output, Data("skew.tif"), "en", false));
			Assert.True(File.Exists(Path.Combine(dir, ".tmp.rotated.skew.tif")));
		}

		[Fact]
		public void LanguageWithoutOcrDataWritesNothing()
		{
			string output = Path.Combine(dir, "out.tif");
			// A language with no OCR data still gives 0, but no output file is written.
			Assert.Equal(0, new gettext().FileOcr(output, Data("fax.tif"), "de", false));
			Assert.False(File.Exists(output));
		}

		[Fact]
		public void FailureIsLoggedUnderTheRegistryDataPath()
		{
			string key = Directory.CreateDirectory(Path.Combine(dir, "registry/LocalMachine/software/talnera/talnerafax")).FullName;
			Directory.CreateDirectory(Path.Combine(dir, "Logs"));
			// Mono emulates the registry as folders of values.xml files below MONO_REGISTRY_PATH.
			// This key points DataPath at the test folder, so the log lands in its Logs folder.
			File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"DataPath\" type=\"string\">" + dir + "</value><value name=\"Path\" type=\"string\">" + dir + "</value></values>");
			string log = Path.Combine(dir, "Logs/LOG_OCR10.TXT");
			Action runLogged = () =>
			{
				var run = Tool.Run("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LANSALIX.exe") + "\" fax.pdf", s =>
				{
					s.WorkingDirectory = Path.GetDirectoryName(Data("fax.pdf"));
					s.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");
					s.EnvironmentVariables["MONO_IOMAP"] = "all";
				});
				// Run with fax.pdf alone, the program exits with -1111, which the OS cuts to its
				// low byte, 169.
				Assert.Equal(-1111 & 0xFF, run.code);
				Assert.Contains("System.ArgumentException", File.ReadAllText(log));
			};
			runLogged();
			// A log over 256 KiB replaces the .old file left by an earlier move.
			File.WriteAllText(log, new string('x', 300000));
			File.WriteAllText(log + ".old", "");
			runLogged();
			Assert.Equal(300000, new FileInfo(log + ".old").Length);
		}
	}
}
