/*
 * Command-line example that lists every printer name, checks that the first argument names a
 * printer, and opens it. It then writes the second argument as characters, optionally sends a file
 * and prints an image, and reads up to 512 reply bytes before clearing the rest and closing. The
 * enumeration handle is ended once its loop finishes, and the IO handle from open is passed to
 * every later call until close. Any C56ApiException is printed and becomes exit code 1.
 */
using System;
using System.Text;
using C56ApiWrapperDotNet;

namespace C56ApiWrapperExample
{
    /// <summary>
    /// Shows how a caller uses C56ApiWrapper: lists the printers, writes text to one of them,
    /// optionally sends a file and prints an image, and reads what the printer sent back.
    /// Usage: example &lt;printer&gt; &lt;text&gt; [file] [image]
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Timeout in milliseconds shared by the open, write, send, print and read calls.
        /// </summary>
        private const uint m_dwTimeOutMs = 1000;

        /// <summary>
        /// Runs the example; returns 0 on success and non-zero on any failure.
        /// </summary>
        public static int Main(string[] args)
        {
            // Both printer and text are required; if either is missing the exit code is 2, which
            // keeps it apart from the 1 used for printer failures.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: example <printer> <text> [file] [image]");
                return 2;
            }
            try
            {
                C56ApiWrapper printer = new C56ApiWrapper();

                IntPtr enumHandle = printer.C56Api_PmStartEnumPrinter();
                string name;
                // Passing false continues the enumeration, and a null name marks its end.
                while ((name = printer.C56Api_PmEnumPrinterName(enumHandle, false)) != null)
                {
                    Console.WriteLine("printer: " + name);
                }
                printer.C56Api_PmEndEnumPrinter(enumHandle);

                if (!printer.C56Api_PmIsPrinterName(args[0]))
                {
                    Console.Error.WriteLine("\"" + args[0] + "\" is not a printer");
                    return 1;
                }
                // A zero handle means the open failed, so the handle must not reach any later
                // call.
                IntPtr hPrinterIo = printer.C56Api_PioPrinterOpen(args[0], m_dwTimeOutMs);
                if (hPrinterIo == IntPtr.Zero)
                {
                    Console.Error.WriteLine("could not open printer \"" + args[0] + "\"");
                    return 1;
                }

                // The character count, not a byte count, is passed as the length.
                char[] text = args[1].ToCharArray();
                Console.WriteLine("sent: " + printer.C56Api_PioPrinterWrite(hPrinterIo, text,
                    (uint)text.Length, m_dwTimeOutMs) + " bytes");
                if (args.Length > 2)
                {
                    Console.WriteLine("file sent: " + printer.C56Api_PioSendFile(hPrinterIo,
                        args[2], m_dwTimeOutMs));
                }
                if (args.Length > 3)
                {
                    Console.WriteLine("image printed: " + printer.C56Api_PioPrintImage(hPrinterIo,
                        args[3], m_dwTimeOutMs));
                }

                byte[] reply = new byte[512];
                // count is how many bytes arrived, so only that prefix is decoded; with no reply
                // it is 0 and an empty string is printed.
                uint count = printer.C56Api_PioPrinterRead(hPrinterIo, reply, (uint)reply.Length,
                    m_dwTimeOutMs);
                Console.WriteLine("reply: " + Encoding.UTF8.GetString(reply, 0, (int)count));
                // Discards any reply beyond the 512 bytes already read, before the handle is
                // closed.
                printer.C56Api_PioPrinterReadClear(hPrinterIo);
                printer.C56Api_PioPrinterClose(hPrinterIo);
                return 0;
            }
            catch (C56ApiException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
