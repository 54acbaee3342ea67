using System;
using System.Runtime.InteropServices;
using Windows.Storage.Streams;

namespace LANSALIX
{
	partial class gettext
	{
		/// <summary>
		/// OCRs frame page and hands its words on as one record each: OCRPACKWORDW when pUNICODE,
		/// else OCRPACKWORD with the text in OCRLanguageAnsiCodePage. Each failing step has its own
		/// code: -1005 for the frame, -1006 for its bitmap and -1007 for the recognition.
		/// </summary>
		unsafe private int pageocrecognize(ref Windows.Graphics.Imaging.BitmapDecoder decoder, int page, ref IRandomAccessStream memStream, ref double[] Angles, bool pUNICODE)
		{
			int st = 0;
			var t1 = decoder.GetFrameAsync((uint)page);
			do { st = statustest(t1.Status); } while (st == 0);
			if (st < 0)
			{
				return (-1005);
			}
			var t2 = t1.GetResults().GetSoftwareBitmapAsync();
			do { st = statustest(t2.Status); } while (st == 0);
			if (st < 0)
			{
				return (-1006);
			}
			var bitmap = t2.GetResults();
			var t3 = ocrEngine.RecognizeAsync(bitmap);
			do { st = statustest(t3.Status); } while (st == 0);
			bitmap.Dispose();
			if (st < 0)
			{
				return (-1007);
			}
			ocrresult = t3.GetResults();
			Angles[page] = ocrresult.TextAngle ?? 0;

			int count = 0;
			foreach (var line in ocrresult.Lines)
				count += line.Words.Count;
			// A page with no words keeps a null array and a zero count.
			if (count == 0)
				return 0;
			int size = pUNICODE ? sizeof(OCRPACKWORDW) : sizeof(OCRPACKWORD);
			byte* records = (byte*)Marshal.AllocHGlobal(size * count).ToPointer();
			for (int i = 0; i < size * count; i++)
				records[i] = 0;
			var ansi = pUNICODE ? null : System.Text.Encoding.GetEncoding((int)OCRLanguageAnsiCodePage);
			int n = 0;
			for (int lineId = 0; lineId < ocrresult.Lines.Count; lineId++)
			{
				foreach (var word in ocrresult.Lines[lineId].Words)
				{
					var rect = word.BoundingRect;
					// Both records lay out their first nine fields alike, so the box and the angle
					// are written through the OCRPACKWORD view.
					var w = (OCRPACKWORD*)(records + n * size);
					w->Left = (Int16)rect.X;
					w->Top = (Int16)rect.Y;
					w->Right = (Int16)(rect.X + rect.Width);
					w->Bottom = (Int16)(rect.Y + rect.Height);
					w->Angle = (Int16)Angles[page];
					if (pUNICODE)
					{
						var ww = (OCRPACKWORDW*)w;
						ww->LineId = (Int16)lineId;
						// At most 255 chars, so the zeroed last char ends the text.
						for (int c = 0; c < word.Text.Length && c < 255; c++)
							ww->Text[c] = word.Text[c];
					}
					else
					{
						w->LineId = (Int16)lineId;
						byte[] text = ansi.GetBytes(word.Text);
						for (int c = 0; c < text.Length && c < 251; c++)
							w->Text[c] = text[c];
					}
					n++;
				}
			}
			if (pUNICODE)
			{
				unsocr.OCR_contents[page] = (OCRPACKWORDW*)records;
				unsocr.NumWords[page] = count;
			}
			else
			{
				unsocrA.OCR_contents[page] = (OCRPACKWORD*)records;
				unsocrA.NumWords[page] = count;
			}
			return 0;
		}
	}
}
