/*
 * Writes a prepared byte buffer straight to a named Windows printer through the spooler's ANSI
 * functions, with no driver rendering. It opens the printer, starts a RAW document and page, and
 * writes the buffer. It then ends the page and the document and closes the handle, in reverse
 * order.
 */
using System;
using System.Runtime.InteropServices;

namespace order_hub_ionic_windows_app
{
    public static class RawPrinterHelper
    {
        /// <summary>
        /// The sequential ANSI layout mirrors the spooler's DOC_INFO_1 structure. Leaving
        /// pOutputFile null sends the job to the printer rather than to a file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class DocInfo1
        {
            public string pDocName;
            public string pOutputFile;
            public string pDatatype;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", CharSet = CharSet.Ansi)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv")]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterA", CharSet = CharSet.Ansi)]
        private static extern int StartDocPrinter(IntPtr hPrinter, int level, [In] DocInfo1 pDocInfo);

        [DllImport("winspool.drv")]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv")]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv")]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv")]
        private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBuf, int cbBuf, out int pcWritten);

        // Sends the bytes, as they are, to the printer in one RAW document of one page.
        public static bool SendBytesToPrinter(string printerName, IntPtr bytes, int count)
        {
            if (!OpenPrinter(printerName, out var printer, IntPtr.Zero))
            {
                return false;
            }

            // This starts at -1, so if any step before WritePrinter fails the result differs from
            // count and the method answers false.
            var written = -1;
            // StartDocPrinter gives a job id, or zero on failure.
            if (StartDocPrinter(printer, 1, new DocInfo1 { pDocName = "Receipt", pDatatype = "RAW" }) != 0)
            {
                if (StartPagePrinter(printer))
                {
                    WritePrinter(printer, bytes, count, out written);
                    EndPagePrinter(printer);
                }
                EndDocPrinter(printer);
            }
            ClosePrinter(printer);
            // Success means every byte was written; for a count of 0, a successful write gives 0
            // == 0 and so true. The results of the end and close calls are not checked.
            return written == count;
        }
    }
}
