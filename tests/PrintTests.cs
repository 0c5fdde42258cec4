/*
 * Prints a test receipt with Class_Print, then polls the default printer's PDF output folder and
 * converts each new PDF to text until the receipt heading appears.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using POS_Tester;
using Xunit;

namespace POS_Tester.Tests
{
    public class PrintTests
    {
        // run.sh makes a cups-pdf printer the default one: it writes each job as a PDF into $HOME/PDF
        [Fact]
        public void PrintSendsTheTestReceiptToTheDefaultPrinter()
        {
            string folder = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");
            Directory.CreateDirectory(folder);
            // PDFs already in the folder are left out, so only a file written by this job is read.
            string[] before = Directory.GetFiles(folder, "*.pdf");

            new Class_Print("hello POS").print();

            string text = "";
            // The loop polls at most 60 times at 500 ms, about 30 seconds in all, and stops early
            // once the heading appears.
            for (int i = 0; i < 60 && !text.Contains("TEST PRINT"); i++)
            {
                Thread.Sleep(500);
                foreach (string pdf in Directory.GetFiles(folder, "*.pdf").Except(before))
                {
                    var pdftotext = Process.Start(new ProcessStartInfo("pdftotext", "\"" + pdf + "\" -")
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true
                    });
                    text = pdftotext.StandardOutput.ReadToEnd();
                    pdftotext.WaitForExit();
                }
            }
            Assert.Contains("TEST PRINT", text);
            // The message given to the constructor must show up after a colon in the printed text.
            Assert.Contains(": hello POS", text);
        }
    }
}
