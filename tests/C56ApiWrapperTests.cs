/*
 * xUnit tests that drive each C56ApiWrapper call against printers that are folders under the
 * directory named by C56SDK_PRINTERS. Written or sent data lands in a file named received, printed
 * images land in printed, and text placed in reply is what reads return. Each test recreates its
 * own folder through MakePrinter, opens a handle with a 100 ms timeout through Open, and closes it
 * at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace C56ApiWrapperDotNet.Tests
{
    /// <summary>
    /// The library's jobs through C56ApiWrapper, against the native stand-ins. Each test makes its
    /// own printer folders under C56SDK_PRINTERS and reads the files the printer stand-in writes.
    /// </summary>
    public class C56ApiWrapperTests
    {
        /// <summary>
        /// Root folder whose subfolders are the printers; it is null when the variable is unset,
        /// and Path.Combine then throws.
        /// </summary>
        private readonly string m_stPrinters = Environment.GetEnvironmentVariable("C56SDK_PRINTERS");
        private readonly C56ApiWrapper m_wrapper = new C56ApiWrapper();

        /// <summary>
        /// Deletes any folder left from an earlier run together with its files, so received,
        /// printed and reply start absent, and returns the empty printer folder.
        /// </summary>
        private string MakePrinter(string name)
        {
            string dir = Path.Combine(m_stPrinters, name);
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Fails the test at once on a zero handle, so later calls never get an unopened printer.
        /// </summary>
        private IntPtr Open(string name)
        {
            IntPtr hPrinterIo = m_wrapper.C56Api_PioPrinterOpen(name, 100);
            Assert.NotEqual(IntPtr.Zero, hPrinterIo);
            return hPrinterIo;
        }

        [Fact]
        public void EnumeratesPrinterNamesInOrderAndStartsOverOnReset()
        {
            MakePrinter("EnumB");
            MakePrinter("EnumA");
            // Expected order is ordinal by folder name over every printer present, so EnumA comes
            // before EnumB although created later, and folders made by other tests are included.
            string[] expected = Directory.GetDirectories(m_stPrinters).Select(Path.GetFileName)
                .OrderBy(n => n, StringComparer.Ordinal).ToArray();

            IntPtr enumHandle = m_wrapper.C56Api_PmStartEnumPrinter();
            var names = new List<string>();
            string name;
            while ((name = m_wrapper.C56Api_PmEnumPrinterName(enumHandle, false)) != null)
            {
                names.Add(name);
            }
            Assert.Equal(expected, names);
            // After the loop has ended with null, passing true restarts the enumeration and yields
            // the first name again.
            Assert.Equal(expected[0], m_wrapper.C56Api_PmEnumPrinterName(enumHandle, true));
            m_wrapper.C56Api_PmEndEnumPrinter(enumHandle);
        }

        [Fact]
        public void ChecksPrinterNames()
        {
            MakePrinter("Checked");
            Assert.True(m_wrapper.C56Api_PmIsPrinterName("Checked"));
            Assert.False(m_wrapper.C56Api_PmIsPrinterName("NoSuchPrinter"));
        }

        [Fact]
        public void OpensAndClosesOnlyPrinters()
        {
            MakePrinter("Opened");
            Assert.True(m_wrapper.C56Api_PioPrinterClose(Open("Opened")));
            Assert.Equal(IntPtr.Zero, m_wrapper.C56Api_PioPrinterOpen("NoSuchPrinter", 100));
        }

        [Fact]
        public void WritesBytes()
        {
            string dir = MakePrinter("WriteBytes");
            IntPtr hPrinterIo = Open("WriteBytes");
            byte[] data = { 0x1B, 0x40, 0x00, 0xFF };
            Assert.Equal(4u, m_wrapper.C56Api_PioPrinterWrite(hPrinterIo, data, 4, 100));
            // Bytes reach the received file unchanged, including 0x00 and 0xFF.
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "received")));
            m_wrapper.C56Api_PioPrinterClose(hPrinterIo);
        }

        [Fact]
        public void WritesCharsClippedToArrayAsLowBytes()
        {
            string dir = MakePrinter("WriteChars");
            IntPtr hPrinterIo = Open("WriteChars");
            // The length of 20 exceeds the three-element array, yet only 3 are written; each char
            // keeps only its low byte, so U+00E9 gives 0xE9 and U+0141 gives 0x41.
            Assert.Equal(3u, m_wrapper.C56Api_PioPrinterWrite(hPrinterIo,
                new[] { 'a', '\u00E9', '\u0141' }, 20, 100));
            // A length of 1 sends only 'x', and this second write appends, giving 61 E9 41 78 in
            // all.
            Assert.Equal(1u, m_wrapper.C56Api_PioPrinterWrite(hPrinterIo, new[] { 'x', 'y' }, 1, 100));
            Assert.Equal(new byte[] { 0x61, 0xE9, 0x41, 0x78 },
                File.ReadAllBytes(Path.Combine(dir, "received")));
            m_wrapper.C56Api_PioPrinterClose(hPrinterIo);
        }

        [Fact]
        public void ReadsRepliesAndClearsWhatWasNotRead()
        {
            string reply = Path.Combine(MakePrinter("Reader"), "reply");
            File.WriteAllText(reply, "STATUS OK");
            IntPtr hPrinterIo = Open("Reader");
            byte[] buffer = new byte[16];
            // Reads consume the reply: 6 bytes give STATUS, then the next 2 continue at " O"
            // rather than starting over.
            Assert.Equal(6u, m_wrapper.C56Api_PioPrinterRead(hPrinterIo, buffer, 6, 100));
            Assert.Equal("STATUS", Encoding.ASCII.GetString(buffer, 0, 6));
            Assert.Equal(2u, m_wrapper.C56Api_PioPrinterRead(hPrinterIo, buffer, 2, 100));
            Assert.Equal(" O", Encoding.ASCII.GetString(buffer, 0, 2));
            // Clearing drops the unread "K", so the following 16-byte read returns 0.
            Assert.True(m_wrapper.C56Api_PioPrinterReadClear(hPrinterIo));
            Assert.Equal(0u, m_wrapper.C56Api_PioPrinterRead(hPrinterIo, buffer, 16, 100));
            // Text appended after the clear is still read, so clearing discards only what was
            // present at that moment.
            File.AppendAllText(reply, "BUSY");
            Assert.Equal(4u, m_wrapper.C56Api_PioPrinterRead(hPrinterIo, buffer, 16, 100));
            Assert.Equal("BUSY", Encoding.ASCII.GetString(buffer, 0, 4));
            m_wrapper.C56Api_PioPrinterClose(hPrinterIo);
        }

        [Fact]
        public void SendsFiles()
        {
            string dir = MakePrinter("Sender");
            string file = Path.Combine(dir, "job.txt");
            File.WriteAllText(file, "LABEL 1");
            IntPtr hPrinterIo = Open("Sender");
            Assert.True(m_wrapper.C56Api_PioSendFile(hPrinterIo, file, 100));
            // A missing file returns false and adds nothing to received.
            Assert.False(m_wrapper.C56Api_PioSendFile(hPrinterIo, Path.Combine(dir, "missing"), 100));
            Assert.Equal("LABEL 1", File.ReadAllText(Path.Combine(dir, "received")));
            m_wrapper.C56Api_PioPrinterClose(hPrinterIo);
        }

        [Fact]
        public void PrintsImages()
        {
            string dir = MakePrinter("Imager");
            string image = Path.Combine(dir, "logo.bmp");
            byte[] bytes = { 0x42, 0x4D, 0x00, 0x01 };
            File.WriteAllBytes(image, bytes);
            IntPtr hPrinterIo = Open("Imager");
            Assert.True(m_wrapper.C56Api_PioPrintImage(hPrinterIo, image, 100));
            // A missing image likewise returns false, and printed holds only the first image's
            // bytes.
            Assert.False(m_wrapper.C56Api_PioPrintImage(hPrinterIo, Path.Combine(dir, "missing"), 100));
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(dir, "printed")));
            m_wrapper.C56Api_PioPrinterClose(hPrinterIo);
        }
    }
}
