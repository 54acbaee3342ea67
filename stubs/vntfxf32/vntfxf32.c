/*
 * Stand-in for VNTFXF32.DLL, the maker's native fax library, which can't be had here: a small
 * working replacement with only the five entry points LANSALIX calls. The image work is handed on
 * to ghostscript, tiffcp, tiffset and tiff2pdf, started with fork/exec and no shell.
 * Wide strings arrive as UTF-16, the others as 8-bit. NumWords[i] and OCR_contents[i] describe
 * page i; both tables hold MAX_TIF_PAGES + 1 entries.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/wait.h>
#include <unistd.h>

#define MAX_TIF_PAGES 1024
#define GLUE_FINE 0x0000001

#pragma pack(push, 1)
typedef struct /* OCRPACKWORD: 276 bytes, Text at 20, LineId at 272 */
{
	int16_t LengId, Confidence, Left, Top, Right, Bottom, Angle, FontSize, RegionId, reserv1;
	char Text[252];
	int16_t LineId, reserv2;
} OCRPACKWORD;

typedef struct /* OCRPACKWORDW: 536 bytes, LineId at 18, Text at 24 */
{
	int16_t LengId, Confidence, Left, Top, Right, Bottom, Angle, FontSize, RegionId, LineId, reserv1, reserv2;
	uint16_t Text[256];
} OCRPACKWORDW;
#pragma pack(pop)

/* Runs argv[0] from PATH; 0 when it exits with 0, else -1. */
static int run(char *const argv[])
{
	int status;
	pid_t pid = fork();
	if (pid < 0)
		return -1;
	if (pid == 0)
	{
		execvp(argv[0], argv);
		_exit(127);
	}
	if (waitpid(pid, &status, 0) < 0)
		return -1;
	return WIFEXITED(status) && WEXITSTATUS(status) == 0 ? 0 : -1;
}

/* Appends len bytes of s to the null-ended text *p of length *n. */
static void append(char **p, size_t *n, const char *s, size_t len)
{
	*p = realloc(*p, *n + len + 1);
	memcpy(*p + *n, s, len);
	*n += len;
	(*p)[*n] = 0;
}

/* A null-ended UTF-16 string, at most max units, as a new UTF-8 string. */
static char *utf8(const uint16_t *s, size_t max)
{
	char *out = calloc(1, 1), c[4];
	size_t n = 0, i;
	for (i = 0; i < max && s[i]; i++)
	{
		uint32_t u = s[i];
		if (u >= 0xD800 && u < 0xDC00 && i + 1 < max && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
			u = 0x10000 + ((u - 0xD800) << 10) + (s[++i] - 0xDC00);
		if (u < 0x80)
			c[0] = u, append(&out, &n, c, 1);
		else if (u < 0x800)
			c[0] = 0xC0 | u >> 6, c[1] = 0x80 | (u & 63), append(&out, &n, c, 2);
		else if (u < 0x10000)
			c[0] = 0xE0 | u >> 12, c[1] = 0x80 | (u >> 6 & 63), c[2] = 0x80 | (u & 63), append(&out, &n, c, 3);
		else
			c[0] = 0xF0 | u >> 18, c[1] = 0x80 | (u >> 12 & 63), c[2] = 0x80 | (u >> 6 & 63), c[3] = 0x80 | (u & 63), append(&out, &n, c, 4);
	}
	return out;
}

/* The words of one page joined by spaces, with line_sep where LineId changes. */
static char *page_text(const void *records, int count, int wide, const char *line_sep)
{
	char *text = calloc(1, 1), *word;
	size_t n = 0;
	int i, line = 0;
	for (i = 0; i < count; i++)
	{
		const OCRPACKWORD *a = (const OCRPACKWORD *)records + i;
		const OCRPACKWORDW *w = (const OCRPACKWORDW *)records + i;
		word = wide ? utf8(w->Text, 256) : strndup(a->Text, sizeof a->Text);
		if (i > 0)
			append(&text, &n, (wide ? w->LineId : a->LineId) != line ? line_sep : " ", 1);
		line = wide ? w->LineId : a->LineId;
		append(&text, &n, word, strlen(word));
		free(word);
	}
	return text;
}

/* Copies the TIFF, then writes each page's words into that page's ImageDescription tag. */
static int ocr_to_tif(const char *out, const char *in, const int *NumWords, void *const *OCR_contents, int wide)
{
	char dir[16], *text;
	int page, st;
	char *copy[] = { "tiffcp", (char *)in, (char *)out, NULL };
	if (run(copy) < 0)
		return -2;
	for (page = 0; page < MAX_TIF_PAGES; page++)
	{
		if (NumWords[page] <= 0)
			continue;
		snprintf(dir, sizeof dir, "%d", page);
		text = page_text(OCR_contents[page], NumWords[page], wide, "\n");
		char *set[] = { "tiffset", "-d", dir, "-s", "270", text, (char *)out, NULL };
		st = run(set);
		free(text);
		if (st < 0)
			return -3;
	}
	return 0;
}

/* Writes the PDF with the words of all pages as its keywords. */
static int ocr_to_pdf(const char *out, const char *in, const int *NumWords, void *const *OCR_contents, int wide)
{
	char *keywords = calloc(1, 1), *text;
	size_t n = 0;
	int page, st;
	for (page = 0; page < MAX_TIF_PAGES; page++)
	{
		if (NumWords[page] <= 0)
			continue;
		text = page_text(OCR_contents[page], NumWords[page], wide, " ");
		if (n > 0)
			append(&keywords, &n, " ", 1);
		append(&keywords, &n, text, strlen(text));
		free(text);
	}
	char *convert[] = { "tiff2pdf", "-o", (char *)out, "-k", keywords, (char *)in, NULL };
	st = run(convert);
	free(keywords);
	return st < 0 ? -2 : 0;
}

int AddOcrData2Tif(const char *sOutGraphFile, const char *sImgFilePath, const int *NumWords, void *const *OCR_contents, const char *Description, unsigned option)
{
	return ocr_to_tif(sOutGraphFile, sImgFilePath, NumWords, OCR_contents, 0);
}

int AddOcrData2Pdf(const char *sOutGraphFile, const char *sImgFilePath, const int *NumWords, void *const *OCR_contents, const char *Description, unsigned option)
{
	return ocr_to_pdf(sOutGraphFile, sImgFilePath, NumWords, OCR_contents, 0);
}

int AddOcrData2TifW(const uint16_t *sOutGraphFile, const uint16_t *sImgFilePath, const int *NumWords, void *const *OCR_contents, const uint16_t *Description, unsigned option)
{
	char *out = utf8(sOutGraphFile, SIZE_MAX), *in = utf8(sImgFilePath, SIZE_MAX);
	int st = ocr_to_tif(out, in, NumWords, OCR_contents, 1);
	free(out);
	free(in);
	return st;
}

int Tiff2PdfExW(const uint16_t *sOutGraphFile, const uint16_t *sImgFilePath, const uint16_t *Description, const int *NumWords, void *const *OCR_contents, unsigned option)
{
	char *out = utf8(sOutGraphFile, SIZE_MAX), *in = utf8(sImgFilePath, SIZE_MAX);
	int st = ocr_to_pdf(out, in, NumWords, OCR_contents, 1);
	free(out);
	free(in);
	return st;
}

/*
 * Glues the files of the null-ended name table into one fax TIFF. A PDF is first rendered by
 * ghostscript into a G4 TIFF beside OutFax, at fine resolution when GLUE_FINE is set.
 */
int GlueFaxsExExW(const uint16_t *OutFax, const uint16_t *const *NameFaxsIn, const uint16_t *pDocName, const uint16_t *pBlankName, const uint16_t *pLogoName, const uint16_t *pSignName, int iStartBlankIn, unsigned OptionIn, void *pCoverTagsIn)
{
	char *out = utf8(OutFax, SIZE_MAX), *names[MAX_TIF_PAGES + 3] = { "tiffcp" }, *rendered[MAX_TIF_PAGES] = { NULL };
	int i, st = 0;
	for (i = 0; i < MAX_TIF_PAGES && NameFaxsIn[i] != NULL && st == 0; i++)
	{
		char *name = utf8(NameFaxsIn[i], SIZE_MAX);
		size_t len = strlen(name);
		if (len > 4 && strcasecmp(name + len - 4, ".pdf") == 0)
		{
			char *file = malloc(strlen(out) + 32), *option = malloc(strlen(out) + 32);
			sprintf(file, "%s.%d.tif", out, i);
			sprintf(option, "-sOutputFile=%s", file);
			char *render[] = { "gs", "-q", "-dNOPAUSE", "-dBATCH", "-dSAFER", "-sDEVICE=tiffg4", OptionIn & GLUE_FINE ? "-r204x196" : "-r204x98", option, name, NULL };
			if (run(render) < 0)
				st = -2;
			free(option);
			free(name);
			name = rendered[i] = file;
		}
		names[i + 1] = name;
	}
	names[i + 1] = out;
	names[i + 2] = NULL;
	if (st == 0 && run(names) < 0)
		st = -3;
	while (i-- > 0)
	{
		if (rendered[i] != NULL)
			unlink(rendered[i]);
		free(names[i + 1]);
	}
	free(out);
	return st;
}
