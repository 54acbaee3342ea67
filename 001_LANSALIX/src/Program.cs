/*
 * Converts a TIFF or PDF image into a searchable PDF or TIFF. It reads the text of every page with
 * Windows.Media.Ocr and hands the per-page word tables to the native VNTFXF32 library. Main parses
 * the switches and builds a gettext, which keeps the listed languages the OCR engine supports. It
 * then either writes that language list or runs FileOcr, whose status becomes the process exit
 * code. FileOcr glues a PDF input into a temporary TIFF, allocates the word tables held in unsocr
 * or unsocrA, and calls ocr. ocr decodes the pages, may write a rotated copy and calls the PDF or
 * TIFF writer. An exception is logged under the registry data path, and the process then exits
 * with -1111.
 */
using System;
using System.IO;
using Windows.Storage.Streams;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Drawing;

namespace LANSALIX
{
	/// <summary>
	/// Field order and types follow the GDI BITMAP structure, so GetObject can fill it: four 32-bit
	/// ints, two 16-bit words, then the pointer to the pixel bits.
	/// </summary>
	public struct BITMAP
    {
        public int bmType;
        public int bmWidth;
        public int bmHeight;
        public int bmWidthBytes;
        public ushort bmPlanes;
        public ushort bmBitsPixel;
        public IntPtr bmBits;
    }
	/// <summary>
	/// A description block whose five strings are marshaled as pointers to null-terminated UTF-16
	/// strings.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	struct FAXDESCRW
	{
		public UInt32 cod;
		[MarshalAs(UnmanagedType.LPWStr)]
		public String pDescription;
		[MarshalAs(UnmanagedType.LPWStr)]
		public String pCreator;
		[MarshalAs(UnmanagedType.LPWStr)]
		public String pProducer;
		[MarshalAs(UnmanagedType.LPWStr)]
		public String pAuthor;
		[MarshalAs(UnmanagedType.LPWStr)]
		public String pTitle;
		/// <summary>
		/// Sets cod to 1 and stores the five strings as given; pCreator has its own default and the
		/// others default to empty.
		/// </summary>
		public FAXDESCRW(String pDescription = "", String pCreator = "TalneraFax OCR", String pProducer = "", String pAuthor = "", String pTitle = "")
		{
			this.cod = 1;
			this.pDescription = pDescription;
			this.pCreator = pCreator;
			this.pProducer = pProducer;
			this.pAuthor = pAuthor;
			this.pTitle = pTitle;
		}
	}

	/// <summary>
	/// The same fields as FAXDESCRW, but with no marshaling attributes on the strings.
	/// </summary>
	struct FAXDESCR
	{
		public UInt32 cod;
		public String pDescription;
		public String pCreator;
		public String pProducer;
		public String pAuthor;
		public String pTitle;
	}

	/// <summary>
	/// The pair of native tables handed to the Unicode writers. NumWords points at one word count
	/// per page and OCR_contents at one pointer per page to that page's OCRPACKWORDW array.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	unsafe struct unsafe_ocr_data
	{
		public int* NumWords;
		public OCRPACKWORDW** OCR_contents;
	}
	/// <summary>
	/// The ANSI counterpart of unsafe_ocr_data, whose page arrays hold OCRPACKWORD records.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	unsafe struct unsafe_ocr_dataA
	{
		public int* NumWords;
		public OCRPACKWORD** OCR_contents;
	}
	/// <summary>
	/// A packed 276-byte record per recognized word: ten 16-bit fields fill bytes 0-19, the
	/// 252-byte ANSI text runs from byte 20 to 271, then LineId and reserv2.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Pack = 1)]
	unsafe struct OCRPACKWORD
	{
		[FieldOffset(0)]
		public Int16 LengId;
		[FieldOffset(2)]
		public Int16 Confidence;
		[FieldOffset(4)]
		public Int16 Left;
		[FieldOffset(6)]
		public Int16 Top;
		[FieldOffset(8)]
		public Int16 Right;
		[FieldOffset(10)]
		public Int16 Bottom;
		[FieldOffset(12)]
		public Int16 Angle;
		[FieldOffset(14)]
		public Int16 FontSize;
		[FieldOffset(16)]
		public Int16 RegionId;
		[FieldOffset(18)]
		public Int16 reserv1;
		[FieldOffset(20)]
		public fixed Byte Text[252];
		[FieldOffset(272)]
		public Int16 LineId;
		[FieldOffset(274)]
		public Int16 reserv2;
	}

	/// <summary>
	/// The Unicode word record is 24 + 256 * 2 = 536 bytes. Here LineId sits right after RegionId
	/// at byte 18, ahead of the text, unlike in OCRPACKWORD.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Pack = 1, CharSet = CharSet.Unicode)]
	unsafe struct OCRPACKWORDW
	{
		[FieldOffset(0)]
		public Int16 LengId;
		[FieldOffset(2)]
		public Int16 Confidence;
		[FieldOffset(4)]
		public Int16 Left;
		[FieldOffset(6)]
		public Int16 Top;
		[FieldOffset(8)]
		public Int16 Right;
		[FieldOffset(10)]
		public Int16 Bottom;
		[FieldOffset(12)]
		public Int16 Angle;
		[FieldOffset(14)]
		public Int16 FontSize;
		[FieldOffset(16)]
		public Int16 RegionId;
		[FieldOffset(18)]
		public Int16 LineId;
		[FieldOffset(20)]
		public Int16 reserv1;
		[FieldOffset(22)]
		public Int16 reserv2;
		[FieldOffset(24)]
		public fixed char Text[256];
	}
	/// <summary>
	/// Two unsigned 32-bit extents, laid out like the SIZE structure that GetBitmapDimensionEx
	/// fills.
	/// </summary>
	struct BSIZE
    {
        public uint cx;
        public uint cy;
        public BSIZE(uint cx, uint cy)
        {
            this.cx = cx;
            this.cy = cy;
        }
    };
	/// <summary>
	/// Pairs a Language accepted by the OCR engine with the ANSI code page that FileOcr copies into
	/// OCRLanguageAnsiCodePage.
	/// </summary>
	class LanguageEx
	{
		
		public Windows.Globalization.Language lang;
		public uint AnsiCodePage;
		public LanguageEx(ref Windows.Globalization.Language rlang, uint CodePage)
		{

			lang = rlang;
			AnsiCodePage = CodePage;

		}
	}

	/// <summary>
	/// One candidate language as a BCP-47 tag plus its Windows ANSI code page, used to seed the
	/// constructor's support check.
	/// </summary>
	class LangE
	{
		public string Lang_tag = "";
		public uint AnsiCodePage;
		public LangE(string lang, uint CodePage)
		{
			Lang_tag = lang;
			AnsiCodePage = CodePage;
		}
	}

	partial class gettext
	{

		/// <summary>
		/// Option bits for the native glue call; the compression groups below are 4-bit fields
		/// selected by their masks.
		/// </summary>
		const uint GLUE_FINE = 0x0000001;
		const uint GLUE_4to1 = 0x0000002;
		const uint GLUE_DIB = 0x0000004;
		const uint GLUE_RECOMPRESSION = 0x0000400;
		const uint GLUE_OCR = 0x0000800;
		///////// BW  modes
		const uint GLUE_BW_COMPRESSION_MASK = 0x0000F000;
		const uint GLUE_BW_COMPRESSION_PACKBITS = 0x00001000;/* PackBits compression. */
		const uint GLUE_BW_COMPRESSION_LZW = 0x00002000;/* LempelZiv  & Welch compression. */
		const uint GLUE_BW_COMPRESSION_CCITTFAX3 = 0x00003000;/* CCITT modified Huffman RLE compression. */
		const uint GLUE_BW_COMPRESSION_CCITTFAX3_2D = 0x00004000;/* CCITT modified Huffman 2D RLE compression. */
		const uint GLUE_BW_COMPRESSION_ZIP = 0x00007000;/* ZIP compression  */
		const uint GLUE_BW_COMPRESSION_CCITTFAX4 = 0x00008000;/* CCITT modified Huffman 2D RLE compression. */
		//////RGB modes
		const uint GLUE_RGB_COMPRESSION_MASK = 0x000F0000;
		const uint GLUE_RGB_COMPRESSION_PACKBITS = 0x00010000;/* PackBits compression. */
		const uint GLUE_RGB_COMPRESSION_LZW = 0x00020000;/* LempelZiv  & Welch compression. */
		const uint GLUE_RGB_COMPRESSION_JPEG_FAX = 0x00050000;/* JPEG Fax compression. */
		const uint GLUE_RGB_COMPRESSION_JPEG_YCbCr = 0x00060000;/* JPEG YCbCr compression. */
		const uint GLUE_RGB_COMPRESSION_ZIP = 0x00070000;/* ZIP compression  */
		/// <summary>
		/// Five bits, 20 to 24, so the field holds a JPEG quality from 0 to 31.
		/// </summary>
		const uint GLUE_JPEG_QUALITY_MASK = 0x01F00000;
		//
		const int MAX_TIF_PAGES = 1024;

		/// <summary>
		/// The W entry points take UTF-16 paths and OCRPACKWORDW tables, and the ANSI ones take
		/// OCRPACKWORD tables. pUNICODE in FileOcr decides which family is used.
		/// </summary>
		[DllImport("VNTFXF32.DLL", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
		private extern static int AddOcrData2TifW(string sOutGraphFile, string sImgFilePath, IntPtr NumWords, IntPtr OCR_contents, string Description, uint option);
		[DllImport("VNTFXF32.DLL", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
		private extern static int AddOcrData2Tif(string sOutGraphFile, string sImgFilePath, IntPtr NumWords, IntPtr OCR_contents, string Description, uint option);
		[DllImport("VNTFXF32.DLL", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
		private extern static int Tiff2PdfExW(string sOutGraphFile, string sImgFilePath, string Description, IntPtr NumWords, IntPtr OCR_contents, uint option);
		[DllImport("VNTFXF32.DLL", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
		private extern static int AddOcrData2Pdf(string sOutGraphFile, string sImgFilePath, IntPtr NumWords, IntPtr OCR_contents, string Description, uint option);



		/// <summary>
		/// Filled once by the constructor, in langlist order, with only the tags the OCR engine
		/// supports.
		/// </summary>
		private List<LanguageEx> EnabledLanguages = new List<LanguageEx>();
		List<LangE> langlist = new List<LangE>()
		{
            /* Subtags for negotiated languages, as defined by http://msdn.microsoft.com/en-us/library/dd318693(SQL.80).aspx */
            new LangE("en", 1252),
			new LangE("ru", 1251),
            new LangE("de", 1252), /*German */
            new LangE("fr", 1252),/* French */
            new LangE("es", 1252),/* Spanish */
            new LangE("pt", 1252),/* Portuguese - BR*/
            new LangE("it", 1252),/* Italian */
            new LangE("cs", 1250),/* Czech */
            new LangE("el", 1253),/* Greek */
            new LangE("tr", 1254),/* Turkish */
            new LangE("hu", 1250),/* Magyar(Hungarian) */
            new LangE("pl", 1250),/* Polish */
            new LangE("sv", 1252), /* Swedish */
            new LangE("fi", 1252),/* Finnish */
            new LangE("da", 1252),
			new LangE("nl", 1252),
			new LangE("zh-cn", 936),
			new LangE("zh-tw", 950),
			new LangE("ja", 932),
			new LangE("ko", 949)
		};

		uint[] CodePages = new uint[0];
		/// <summary>
		/// Code page of the OCR language, set by FileOcr; it keeps its earlier value when no
		/// enabled tag matches.
		/// </summary>
		uint OCRLanguageAnsiCodePage;
		/// <summary>
		/// Frame count of the decoded image. It bounds both the recognition loop in ocr and the
		/// freeing of page arrays in FileOcr.
		/// </summary>
		int PageCount;
		/// <summary>
		/// Set when filenameIn names a temporary file made here, so ocr removes it after the output
		/// is written.
		/// </summary>
		bool DeleteInput = false;
		bool TryRotate = false;
		Windows.Media.Ocr.OcrEngine ocrEngine = null;
		Windows.Media.Ocr.OcrResult ocrresult = null;

		/// <summary>
		/// Asks the OCR engine about each candidate tag in turn and keeps only the supported ones.
		/// </summary>
		public gettext()
        {
		
			foreach (var l in langlist)
			{
				var lang = new Windows.Globalization.Language(l.Lang_tag);
				if (Windows.Media.Ocr.OcrEngine.IsLanguageSupported(lang) == true)
				{
					EnabledLanguages.Add(new LanguageEx(ref lang, l.AnsiCodePage));
				}

			}
		}
		/// <summary>
		/// Overwrites filenameOut with a UTF-16 text file: a header line, then one line per enabled
		/// language with its native name, display name and tag.
		/// </summary>
		public void write_laguage_list(string filenameOut)
		{
			using (StreamWriter sw = new StreamWriter(filenameOut, false, System.Text.Encoding.Unicode))
			{
				sw.WriteLine("[Windows.Media.Ocr Lanuages]");
				foreach (var l in EnabledLanguages)
				{
					sw.WriteLine("NativeName=" + l.lang.NativeName + ", DisplayName=" + l.lang.DisplayName + ", LanguageTag=" + l.lang.LanguageTag);
				}
			}
		}
		[DllImport("gdi32.dll")]
		public static extern bool DeleteObject(UInt32 hObject);
		[DllImport("gdi32.dll", CharSet = CharSet.Auto)]
		public static extern int GetObject(UInt32 hObject, int nCount, ref BITMAP lpObject);
		[DllImport("Gdi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
		static extern bool GetBitmapDimensionEx(uint hBitmap, ref BSIZE lpSize);
		[DllImport("VNTFXF32.DLL", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
		static extern int GlueFaxsExExW(string OutFax, IntPtr NameFaxsIn, string pDocName, string pBlankName, string pLogoName, string pSignName, int iStartBlankIn, uint OptionIn, IntPtr pCoverTagsIn);
		[DllImport("VNTFXF32.DLL", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
		private extern static Int64 HBitmapFaxPageLoadW(string pathinp, IntPtr phBinmap, int Npage, int PRIZIn);
		[DllImport("Gdi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
		static extern int SetBitmapDimensionEx(uint hBitmap, uint nWidth, uint nHeight, IntPtr lpSize);
		/// <summary>
		/// Only one of these is allocated per run, chosen by pUNICODE. They carry the word tables
		/// from FileOcr through ocr to the native writers.
		/// </summary>
		unsafe_ocr_data unsocr;
		unsafe_ocr_dataA unsocrA;
		/// <summary>
		/// Returns the status of ocr, or a negative status from the PDF glue step. If no OCR engine
		/// can be created for lang_tag it returns 0, or the glue status.
		/// </summary>
		public unsafe int FileOcr(string filenameOut, string filenameIn, string lang_tag, bool pUNICODE)
		{
			int retst = 0;
			// The extension check ignores case, so ".PDF" inputs are converted too.
			if (Path.GetExtension(filenameIn).ToLower().CompareTo(".pdf") == 0)
			{
				// The name table is written as pointer-size slots: slot 0 holds the pointer to the
				// input name and slot 1 holds a zero that ends the list, so exactly one file is glued.
				var pIn = (char**)Marshal.AllocHGlobal(MAX_TIF_PAGES).ToPointer();
				pIn[0] = (char*)Marshal.AllocHGlobal((filenameIn.Length + 1) * sizeof(char)).ToPointer();
				pIn[1] = null;
				string title = "";
				// The temporary TIFF goes next to the output, e.g. output "C:\o\x.pdf" and input
				// "C:\i\a.pdf" give "C:\o\a.pdf.tmp.in.tif". Any old copy is deleted first.
				string tmptiffile=Path.Combine(Path.GetDirectoryName(filenameOut), Path.GetFileName(filenameIn) + ".tmp.in.tif");
				Marshal.Copy(filenameIn.ToCharArray(), 0, (IntPtr)pIn[0], filenameIn.Length);
				pIn[0][filenameIn.Length] = '\0';
				File.Delete(tmptiffile);
				// A negative status is returned to the caller as is, and OCR never starts.
				retst = GlueFaxsExExW(tmptiffile, (IntPtr)pIn, title, null, null, null, 0, GLUE_FINE, (IntPtr)0);
				if (retst < 0)
					return (retst);
				filenameIn = tmptiffile;
				DeleteInput = true;
			}
			// Returns null for an unsupported tag, and then no tables are allocated and no OCR
			// runs.
			ocrEngine = Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language(lang_tag));
			if (ocrEngine != null)
			{
				// An exact string comparison with the tag the Language object reports. If several
				// entries match, the last one wins.
				foreach (LanguageEx l in EnabledLanguages)
				{
					if (l.lang.LanguageTag == lang_tag)
					{
						OCRLanguageAnsiCodePage = l.AnsiCodePage;

					}
				}
				if (pUNICODE)
				{
					// Both tables get MAX_TIF_PAGES + 1 slots and are zeroed, so a page that gets
					// no words reads as count 0 and a null array.
					unsocr.NumWords = (int*)Marshal.AllocHGlobal((MAX_TIF_PAGES + 1) * sizeof(IntPtr)).ToPointer();
					unsocr.OCR_contents = (OCRPACKWORDW**)Marshal.AllocHGlobal((MAX_TIF_PAGES + 1) * sizeof(IntPtr));
					for (int i = 0; i < MAX_TIF_PAGES + 1; i++)
					{
						(*(unsocr.NumWords + i)) = 0;
						*(unsocr.OCR_contents + i) = (OCRPACKWORDW*)(0);
					}
				}
				else
				{
					unsocrA.NumWords = (int*)Marshal.AllocHGlobal((MAX_TIF_PAGES + 1) * sizeof(IntPtr)).ToPointer();
					unsocrA.OCR_contents = (OCRPACKWORD**)Marshal.AllocHGlobal((MAX_TIF_PAGES + 1) * sizeof(IntPtr));
					for (int i = 0; i < MAX_TIF_PAGES + 1; i++)
					{
						(*(unsocrA.NumWords + i)) = 0;
						*(unsocrA.OCR_contents + i) = (OCRPACKWORD*)(0);
					}
				}
				// Any page array left non-null is freed afterwards, along with both tables; only
				// slots below PageCount are checked.
				retst = ocr(filenameOut, filenameIn,pUNICODE);
				if (pUNICODE)
				{
					for (int i = 0; i < PageCount; i++)
					{
						if (*(unsocr.OCR_contents + i) != (OCRPACKWORDW*)0)
							Marshal.FreeHGlobal((IntPtr)(*(unsocr.OCR_contents + i)));
					}
					Marshal.FreeHGlobal((IntPtr)unsocr.OCR_contents);
					Marshal.FreeHGlobal((IntPtr)unsocr.NumWords);
				}
				else
				{
					for (int i = 0; i < PageCount; i++)
					{
						if (*(unsocrA.OCR_contents + i) != (OCRPACKWORD*)0)
							Marshal.FreeHGlobal((IntPtr)(*(unsocrA.OCR_contents + i)));
					}
					Marshal.FreeHGlobal((IntPtr)unsocrA.OCR_contents);
					Marshal.FreeHGlobal((IntPtr)unsocrA.NumWords);
				}
			}
			return retst;

		}
		/// <summary>
		/// Maps an async status to 1 for Completed and -1 for Error. Any other status sleeps 25 ms
		/// and returns 0, so the do-while loops below poll until one of the first two.
		/// </summary>
		private int statustest(Windows.Foundation.AsyncStatus st)
		{
			if (st == Windows.Foundation.AsyncStatus.Completed)
				return (1);
			if (st == Windows.Foundation.AsyncStatus.Error)
			{
				return (-1);
			}
			System.Threading.Thread.Sleep(25);
			return (0);
		}
		/// <summary>
		/// Returns -1001 or -1002 when the file cannot be found or opened, -10003 when it cannot be
		/// decoded and -10004 above MAX_TIF_PAGES frames. Otherwise it returns a negative writer
		/// status or the last page status.
		/// </summary>
		unsafe private int ocr(string filenameOut, string filenameIn, bool pUNICODE)
		{
			int st = 0;
			int stret = 0;
			var t1 = Windows.Storage.StorageFile.GetFileFromPathAsync(filenameIn);
			
			// Each WinRT operation is waited on by polling its Status instead of awaiting it.
			do { st= statustest(t1.Status); } while (st == 0);
			if(st<0)
			{
				return (-1001);
			}
			var t2 = t1.GetResults().OpenAsync(Windows.Storage.FileAccessMode.Read);
			do { st = statustest(t2.Status);  } while (st == 0);
			if (st < 0)
			{
				return (-1002);
			}

			var memStream = t2.GetResults();
			var t3 = Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(memStream);
			do { st= statustest(t3.Status);  } while (st == 0);
			if (st < 0)
			{
				memStream.Dispose();
				return (-10003);
			}
			var decoder = t3.GetResults();

			if (decoder.FrameCount > MAX_TIF_PAGES)
			{
				memStream.Dispose();
				return (-10004);
			}
			PageCount = (int)decoder.FrameCount;
			// One slot per page plus a spare. Each slot is passed by ref to pageocrecognize with
			// its page index and read back after the call.
			double[] Angles = new double[PageCount + 1];
			bool anySkewed = false;
			for (int i = 0; i < PageCount; i++)
			{
				// A negative page status stops the loop, skips the rotation and output steps, and
				// becomes the return value.
				st = pageocrecognize(ref decoder, i, ref memStream, ref Angles, pUNICODE);
				if (st < 0)
					break;
				// Any nonzero angle marks the document as needing the rotated copy.
				if (Angles[i] != 0.0)
					anySkewed = true;
			}
			memStream.Dispose();
			decoder = null;
			memStream = null;
			// The stream is disposed before this point, so the input file is no longer held open
			// by the decoder when it is rewritten or deleted.
			if (st >= 0)
			{
				if (anySkewed)
				{
					var fname = Path.GetFileName(filenameIn);
					// The rotated copy is placed beside the output with a ".tmp.rotated." prefix,
					// e.g. ".tmp.rotated.a.tif".
					var filenameINOUT = Path.Combine(Path.GetDirectoryName(filenameOut), ".tmp.rotated." + fname);
					// On success the previous temporary input is deleted and the rotated file
					// takes its place. DeleteInput is set so that file is removed after writing
					// too.
					if (RotateFile2(ref filenameINOUT, ref filenameIn, ref Angles,pUNICODE) > 0)
					{
						if (DeleteInput)
						{
							File.Delete(filenameIn);
						}
						filenameIn = filenameINOUT;
						DeleteInput = true;
					}
				}
				// The output extension decides between PDF and TIFF, and pUNICODE decides which
				// table layout and entry point are used.
				if (Path.GetExtension(filenameOut).ToLower().CompareTo(".pdf") == 0)
				{

					if (pUNICODE)
						stret = Tiff2PdfExW(filenameOut, filenameIn, "", (IntPtr)(unsocr.NumWords), (IntPtr)(unsocr.OCR_contents), 0);
					else
						stret = AddOcrData2Pdf(filenameOut, filenameIn, (IntPtr)(unsocrA.NumWords), (IntPtr)(unsocrA.OCR_contents), "", 0);

				}
				else
				{
					if (pUNICODE)
						stret = AddOcrData2TifW(filenameOut, filenameIn, (IntPtr)(unsocr.NumWords), (IntPtr)(unsocr.OCR_contents), "", 0);
					else
						stret = AddOcrData2Tif(filenameOut, filenameIn, (IntPtr)(unsocrA.NumWords), (IntPtr)(unsocrA.OCR_contents), "", 0);
				}
				// Deletion errors are swallowed so they cannot replace the writer status.
				try
				{
					if (DeleteInput)
					{
						File.Delete(filenameIn);
					}
				}
				catch { }

			}
			// A negative writer status takes precedence over the recognition status.
			if (stret < 0)
				return stret;
			return st;
		}
		/// <summary>
		/// Encodes a copy of bitmap into memStream as TIFF, rotated 270 degrees clockwise, and
		/// rewinds the stream to 0. It returns 1 on success, or -1010, -1011 or -1012 for a failure
		/// creating or flushing the encoder.
		/// </summary>
		private int filetransform(ref Windows.Storage.Streams.InMemoryRandomAccessStream memStream, ref Windows.Graphics.Imaging.BitmapDecoder decoder, ref Windows.Graphics.Imaging.SoftwareBitmap bitmap)
		{
			int st = 0;
			var t5 = Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.TiffEncoderId, memStream);
			do { st = statustest(t5.Status); } while (st == 0);
			if (st < 0)
			{
				return (-1010);
			}
			var encoder = t5.GetResults();

			// A fresh SoftwareBitmap with the same format, size and DPI receives the pixels, and
			// the encoder is given that copy.
			Windows.Graphics.Imaging.SoftwareBitmap softwareBitmap = new Windows.Graphics.Imaging.SoftwareBitmap(bitmap.BitmapPixelFormat, (int)bitmap.PixelWidth, (int)bitmap.PixelHeight);
			softwareBitmap.DpiX = bitmap.DpiX;
			softwareBitmap.DpiY = bitmap.DpiY;
			bitmap.CopyTo(softwareBitmap);

			encoder.SetSoftwareBitmap(softwareBitmap);
			encoder.BitmapTransform.Rotation = Windows.Graphics.Imaging.BitmapRotation.Clockwise270Degrees;

			encoder.IsThumbnailGenerated = true;
			var t5_ = encoder.FlushAsync();
			do { st = statustest(t5_.Status); } while (st == 0);

			if (st < 0)
			{
				return (-1011);
			}
			// A second flush runs only when the encoder reports that no thumbnail was generated.
			if (encoder.IsThumbnailGenerated == false)
			{
				var t5__ = encoder.FlushAsync();
				do { st = statustest(t5__.Status); } while (st == 0);
				if (st < 0)
				{
					return (-1012);
				}
			}
			memStream.Seek(0);


			softwareBitmap.Dispose();

			return st;

		}
		/// <summary>
		/// Returns a bitmap of the same size with the image turned by angle degrees around its
		/// centre. Corners that turn outside are cut off, and uncovered areas stay white.
		/// </summary>
		private Bitmap RotateBitmap(Bitmap bmp, double angle)
		{
			Bitmap rotatedImage = new Bitmap(bmp.Width, bmp.Height);
			rotatedImage.SetResolution(bmp.HorizontalResolution, bmp.VerticalResolution);
			using (Graphics gfxd = Graphics.FromImage(rotatedImage))
			{
				gfxd.FillRectangle(new SolidBrush(System.Drawing.Color.White), 0, 0, bmp.Width, bmp.Height);

			        // The centre uses integer halves, e.g. a width of 1729 pivots at x = 864.
			        gfxd.TranslateTransform(bmp.Width/2, bmp.Height/2);
				gfxd.RotateTransform((float) angle);
			        gfxd.TranslateTransform(-bmp.Width/2, -bmp.Height/2);

				gfxd.DrawImage(bmp, new Point(0, 0));
				// The white canvas is cloned into the source's pixel format and then disposed; the
				// caller owns the clone.
				var nbmp = rotatedImage.Clone(new Rectangle(0, 0, bmp.Width, bmp.Height), bmp.PixelFormat);
				rotatedImage.Dispose();
				return (nbmp);
			}
								      
		}

		/// <summary>
		/// For quarter turns the canvas swaps width and height, and DPI, e.g. 1728x2200 becomes
		/// 2200x1728. The source centre is moved onto the canvas centre before drawing.
		/// </summary>
		private Bitmap RotateBitmap90or270(Bitmap bmp, double angle)
		{
			Bitmap rotatedImage = new Bitmap(bmp.Height,bmp.Width);
			rotatedImage.SetResolution(bmp.VerticalResolution, bmp.HorizontalResolution);
			using (Graphics gfxd = Graphics.FromImage(rotatedImage))
			{
				gfxd.FillRectangle(new SolidBrush(System.Drawing.Color.White), 0, 0, rotatedImage.Width, rotatedImage.Height);
				     gfxd.TranslateTransform(rotatedImage.Width/2, rotatedImage.Height/2);
				gfxd.RotateTransform((float)angle);
				     // The shift back uses the source's half sizes, not the canvas's, so the
				     // rotated source lands centred on the swapped canvas.
				     gfxd.TranslateTransform(-bmp.Width/2, -bmp.Height/2);
				gfxd.DrawImage(bmp, new Point(0, 0));
				var nbmp = rotatedImage.Clone(new Rectangle(0, 0, rotatedImage.Width, rotatedImage.Height), bmp.PixelFormat);
				rotatedImage.Dispose();
				return (nbmp);
			}

		}

		/// <summary>
		/// A linear search of the installed GDI+ encoders by MIME type, returning null when none
		/// matches.
		/// </summary>
		private System.Drawing.Imaging.ImageCodecInfo GetEncoderInfo(String mimeType)
		{
			int j;
			System.Drawing.Imaging.ImageCodecInfo[] encoders;
			encoders = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders();
			for (j = 0; j < encoders.Length; ++j)
			{
				if (encoders[j].MimeType == mimeType)
					return encoders[j];
			}
			return null;
		}

		/// <summary>
		/// Writes every frame of filenameIn into filenameOut as one LZW-compressed multi-page TIFF,
		/// each frame turned by its own Angles entry. It returns the number of frames written,
		/// which is at least 1.
		/// </summary>
		private int RotateFile2(ref string filenameOut, ref string filenameIn, ref double[] Angles, bool pUNICODE)
		{
			// Image.FromFile keeps the file locked until img1 is disposed at the end, which lets
			// ocr delete it afterwards.
			System.Drawing.Image img1 = System.Drawing.Image.FromFile(filenameIn);
			// Get the encoder. 
			System.Drawing.Imaging.ImageCodecInfo info = GetEncoderInfo("image/tiff");
			// The first Save uses LZW plus MultiFrame and opens the multi-page file. Later frames
			// are appended with FrameDimensionPage, and a final Flush closes it.
			System.Drawing.Imaging.EncoderParameters encds = new System.Drawing.Imaging.EncoderParameters(2);
			System.Drawing.Imaging.EncoderParameter encd = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Compression, (long)System.Drawing.Imaging.EncoderValue.CompressionLZW);
			encds.Param[0] = encd;
			encd= new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag, (long)System.Drawing.Imaging.EncoderValue.MultiFrame);
			encds.Param[1] = encd; 
			
			System.Drawing.Imaging.EncoderParameters encds2 = new System.Drawing.Imaging.EncoderParameters(1);
			encds2.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag, (long)System.Drawing.Imaging.EncoderValue.FrameDimensionPage);

			int i=0;

			int RotCnt = 0;
			// Frame 0 is active right after loading, so it is rotated by Angles[0] before any
			// SelectActiveFrame call.
			Bitmap bmp = RotateBitmap((Bitmap)img1, Angles[RotCnt]);
			bmp.SetResolution(img1.HorizontalResolution, img1.VerticalResolution);
			bmp.Save(filenameOut, info, encds);
			RotCnt++;
			// Angles is read by frame index, so its length must be at least the frame count GDI+
			// reports.
			for (i = 1; i < img1.GetFrameCount(System.Drawing.Imaging.FrameDimension.Page); i++)
			{
				img1.SelectActiveFrame(System.Drawing.Imaging.FrameDimension.Page, i);
				Bitmap bmpp = RotateBitmap((Bitmap)img1, Angles[RotCnt]);
				bmpp.SetResolution(img1.HorizontalResolution, img1.VerticalResolution);
				bmp.SaveAdd(bmpp, encds2);
				bmpp.Dispose();
				RotCnt++;
			}
			System.Drawing.Imaging.EncoderParameters encds3 = new System.Drawing.Imaging.EncoderParameters(1);
			encd = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag, (long)System.Drawing.Imaging.EncoderValue.Flush);
			encds3.Param[0] = encd;
			bmp.SaveAdd(encds3);
		bmp.Dispose();
			img1.Dispose();
			// i ends equal to the frame count, and ocr treats a value above 0 as success.
			return (i);
		}

	}
	class Program
	{
		/// <summary>
		/// Exits with the status from FileOcr. An exception from it is logged and ends with exit
		/// code -1111.
		/// </summary>
		static void Main(string[] args)
		{

			string FileInputPath = "";
			string FileOutputPath = "";
			string OutListFile = "";
			string langstr = "en";
			bool pUNICODE = false;
			bool pLISTLANGUAGES = false;
			gettext exx = null;
			for (int i = 0; i < args.Length; i++)
			{
				try
				{
					// Each argument is trimmed of spaces, tabs and line breaks. A token without a
					// leading slash is the input path, and a later one replaces an earlier one.
					args[i] = args[i].TrimEnd(" \t\r\n".ToCharArray()).TrimStart(" \t\r\n".ToCharArray());
					if (args[i].Length > 0)
					{
						if (args[i][0] != '/')
						{
							FileInputPath = args[i];
							continue;
						}
						// Switch letters other than U also match in lower case. A short switch
						// such as "/" or "/O" throws an index error that the empty catch swallows,
						// so that argument is ignored.
						switch (args[i][1])
						{
							case 'U':
								pUNICODE = true;
								break;
							case 'O':
							case 'o':
								if (args[i][2] == ':')
									FileOutputPath = args[i].Substring(3);
								break;
							case 'L':
							case 'l':
								if (args[i][2] == ':')
									langstr = args[i].Substring(3);
								break;
							// /I turns on list mode even without ":", and OutListFile is then left
							// empty.
							case 'I':
							case 'i':
								if (args[i][2] == ':')
									OutListFile = args[i].Substring(3);
								pLISTLANGUAGES = true;
								break;
								

								
						}
					}
				}
				catch { };
			}
			// The constructor runs the language support check before either mode starts.
			exx = new gettext();
			if (pLISTLANGUAGES)
			{
				exx.write_laguage_list(OutListFile);
				return;
			}
			try
			{
				Environment.Exit(exx.FileOcr(FileOutputPath, FileInputPath, langstr,pUNICODE));
			}
			catch (Exception ex)
			{
				// The log is "Logs\LOG_OCR10.TXT" under the registry DataPath, which
				// GetTalneraPaths ends with a backslash.
				string pTalneraBinPath = "";
				string pTalneraDataPath = "";
				GetTalneraPaths(ref pTalneraBinPath, ref pTalneraDataPath);
				// Each entry adds the time, the command line and the full exception text in UTF-8.
				var LogFilePath = pTalneraDataPath + "Logs\\" + "LOG_OCR10.TXT";
				var fLI = new System.IO.FileInfo(LogFilePath);
				// A log larger than 256 KiB (262144 bytes) is moved to ".old", replacing an earlier
				// one, before new lines are appended.
				if (fLI.Exists && fLI.Length > (1024 * 256))
				{
					File.Delete(LogFilePath + ".old");
					fLI.MoveTo(LogFilePath + ".old");
				}
				using (System.IO.StreamWriter sW = new System.IO.StreamWriter(LogFilePath, true, System.Text.Encoding.UTF8))
				{
					sW.WriteLine(System.DateTime.Now.ToString());
					sW.WriteLine("CmdLine: " + Environment.CommandLine);
					sW.WriteLine(ex.ToString());
				}
				Environment.Exit(-1111);
			}
		}

		/// <summary>
		/// Reads DataPath and Path from the TalneraFax key, trying the Wow6432Node view first and
		/// then the native one. It adds a trailing backslash to each and always returns 0.
		/// </summary>
		static int GetTalneraPaths(ref string pTalneraBinPath, ref string pTalneraDataPath)
		{
			pTalneraDataPath = "";
			pTalneraBinPath = "";
			Microsoft.Win32.RegistryKey ventakey = 
			    Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\Talnera\\TalneraFax");
	        	if (ventakey==null)
               		{
	                  ventakey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Talnera\\TalneraFax");
               		}
			if (ventakey != null)
			{
				pTalneraDataPath = (string)ventakey.GetValue("DataPath");
				pTalneraBinPath = (string)ventakey.GetValue("Path");
			}
			var strl = pTalneraDataPath.Length;
			if (pTalneraDataPath[strl - 1] != '\\')
			{
				pTalneraDataPath += "\\";
			}
			strl = pTalneraBinPath.Length;
			if (pTalneraBinPath[strl - 1] != '\\')
			{
				pTalneraBinPath += "\\";
			}

			return 0;
		}


	}

}
