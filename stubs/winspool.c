/* Stand-in for the Windows print spooler (winspool.drv), built into libwinspool.drv.so.
   The printer name is a file path and each document's bytes are appended to it;
   opening fails, as for an unknown printer, when the file can't be opened. */
#include <stdio.h>
#include <string.h>

typedef struct { const char *pDocName, *pOutputFile, *pDatatype; } DOC_INFO_1;

int OpenPrinterA(const char *printerName, FILE **printer, void *defaults)
{
    *printer = fopen(printerName, "ab");
    return *printer != NULL;
}

int ClosePrinter(FILE *printer) { return fclose(printer) == 0; }

unsigned StartDocPrinterA(FILE *printer, unsigned level, const DOC_INFO_1 *docInfo)
{
    return level == 1 && docInfo->pDatatype && strcmp(docInfo->pDatatype, "RAW") == 0;
}

int EndDocPrinter(FILE *printer) { return fflush(printer) == 0; }

int StartPagePrinter(FILE *printer) { return 1; }

int EndPagePrinter(FILE *printer) { return 1; }

int WritePrinter(FILE *printer, const void *bytes, unsigned count, unsigned *written)
{
    *written = fwrite(bytes, 1, count, printer);
    return *written == count;
}
