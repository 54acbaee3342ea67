// Stand-in for WinRT's Windows.Globalization and Windows.Media.Ocr, which Windows itself gives. The
// OCR is handed on to tesseract: a language is supported when `tesseract --list-langs` lists its
// three-letter ISO code.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Globalization
{
	public class Language
	{
		internal readonly CultureInfo Culture;

		/// <summary>
		/// A tag that names no known culture stands for the invariant one, which no OCR serves.
		/// </summary>
		public Language(string languageTag)
		{
			LanguageTag = languageTag;
			try
			{
				Culture = new CultureInfo(languageTag);
			}
			catch (CultureNotFoundException)
			{
				Culture = CultureInfo.InvariantCulture;
			}
		}

		public string LanguageTag { get; private set; }
		public string NativeName { get { return Culture.NativeName; } }
		public string DisplayName { get { return Culture.DisplayName; } }
	}
}

namespace Windows.Media.Ocr
{
	public class OcrEngine
	{
		static string[] installed;
		readonly string code;

		OcrEngine(string code)
		{
			this.code = code;
		}

		static string Tesseract(string arguments)
		{
			var start = new ProcessStartInfo("tesseract", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
			using (var process = Process.Start(start))
			{
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				if (process.ExitCode != 0)
					throw new InvalidOperationException("tesseract " + arguments + " exited with " + process.ExitCode);
				return output;
			}
		}

		public static bool IsLanguageSupported(Language language)
		{
			if (installed == null)
				installed = Tesseract("--list-langs").Split('\n').Skip(1).Select(l => l.Trim()).ToArray();
			return installed.Contains(language.Culture.ThreeLetterISOLanguageName);
		}

		/// <summary>
		/// Null when the language has no OCR data.
		/// </summary>
		public static OcrEngine TryCreateFromLanguage(Language language)
		{
			return IsLanguageSupported(language) ? new OcrEngine(language.Culture.ThreeLetterISOLanguageName) : null;
		}

		/// <summary>
		/// Runs tesseract's hOCR on the page: each line span is a line, each ocrx_word span a word.
		/// </summary>
		public AsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
		{
			return new AsyncOperation<OcrResult>(() =>
			{
				string png = Path.GetTempFileName();
				try
				{
					bitmap.Bitmap.Save(png, ImageFormat.Png);
					return new OcrResult(Tesseract("\"" + png + "\" stdout --dpi " + (int)bitmap.DpiY + " -l " + code + " hocr"));
				}
				finally
				{
					File.Delete(png);
				}
			});
		}
	}

	public class OcrResult
	{
		static readonly Regex Span = new Regex("class='(ocrx_word|ocr_line|ocr_header|ocr_caption|ocr_textfloat)'[^>]*title=[\"']bbox (\\d+) (\\d+) (\\d+) (\\d+)(?:; baseline (\\S+) )?[^>]*>([^<]*)");
		readonly List<OcrLine> lines = new List<OcrLine>();

		internal OcrResult(string hocr)
		{
			foreach (Match m in Span.Matches(hocr))
			{
				Func<int, double> number = i => double.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
				if (m.Groups[1].Value != "ocrx_word")
				{
					// The first line's baseline slope, y pointing down, gives the clockwise angle.
					if (lines.Count == 0)
						TextAngle = m.Groups[6].Success ? Math.Round(Math.Atan(number(6)) * 180 / Math.PI) : 0;
					lines.Add(new OcrLine());
				}
				else if (lines.Count > 0)
				{
					var rect = new Rect { X = number(2), Y = number(3), Width = number(4) - number(2), Height = number(5) - number(3) };
					lines[lines.Count - 1].words.Add(new OcrWord { Text = WebUtility.HtmlDecode(m.Groups[7].Value), BoundingRect = rect });
				}
			}
		}

		public IReadOnlyList<OcrLine> Lines { get { return lines; } }
		public double? TextAngle { get; private set; }
	}

	public class OcrLine
	{
		internal readonly List<OcrWord> words = new List<OcrWord>();
		public IReadOnlyList<OcrWord> Words { get { return words; } }
	}

	public class OcrWord
	{
		public string Text { get; internal set; }
		public Rect BoundingRect { get; internal set; }
	}
}
