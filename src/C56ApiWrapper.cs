/*
 * Wraps a native printer SDK library, loaded at run time, behind a managed class with one method
 * per native export. The constructor loads the library through the kernel functions and resolves
 * each export into a StdCall delegate field, throwing C56ApiException if anything is missing. Each
 * public method calls the matching delegate, passing handles, buffers and timeouts straight
 * through. A printer handle from C56Api_PioPrinterOpen is what the read, write, print and close
 * methods take. An enumeration handle from C56Api_PmStartEnumPrinter feeds
 * C56Api_PmEnumPrinterName and C56Api_PmEndEnumPrinter, and the finalizer releases the library.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Security;

namespace C56ApiWrapperDotNet
{
    /// <summary>
    /// Exception class that is thrown when an error happens in the wrapper
    /// or the native functions
    /// </summary>
    public class C56ApiException : ApplicationException
    {
        /// <summary>
        /// The message becomes the exception's Message text, which for loading errors names the
        /// library or export that could not be found.
        /// </summary>
        public C56ApiException(string message): base(message)
        {
        }
    }

    /// <summary>
    /// Kernel functions exported from the native dll
    /// </summary>
    internal static class KernelMethods
    {
        /// <summary>
        /// Returns IntPtr.Zero when the module cannot be found or loaded. SetLastError lets the
        /// Win32 error code be read afterwards through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LoadLibrary(string dllToLoad);

        /// <summary>
        /// Returns IntPtr.Zero when the module has no export with that exact name, which
        /// loadTheLibrary checks after every lookup.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        /// <summary>
        /// Decrements the module's reference count, so the module is unloaded only when every load
        /// of it has been released.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool FreeLibrary(IntPtr hModule);
    }

    /// <summary>
    /// This is the actual wrapper class that wraps the native functions in c#.
    /// </summary>
    public class C56ApiWrapper
    {
        #region External Functions

        /// <summary>
        /// Base class for packet structures.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public abstract class TS_C56API_PCKT_STRUCTURE
        {
        }

        /// <summary>
        /// Reads the error code recorded by the last platform call made with SetLastError = true on
        /// this thread, which includes every delegate below. Call it right after the failing
        /// wrapper method, before any other such call overwrites it.
        /// </summary>
        public static int GetLastError(){ return Marshal.GetLastWin32Error(); }

        #region Delegates

        /// <summary>
        /// Each delegate's parameters and calling convention must match its native export exactly,
        /// or the stack and arguments are corrupted. String parameters are marshalled as ANSI, the
        /// default character set for these delegates.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, SetLastError = true)]
        delegate bool C56Api_PioPrintImageDel(IntPtr hPrinterIo, string strFileName,
            uint dwTimeOutMs);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, SetLastError = true)]
        delegate bool C56Api_PioPrinterCloseDel(IntPtr hPrinterIo);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, SetLastError = true)]
        delegate IntPtr C56Api_PioPrinterOpenDel(string strPrinterName,
            uint dwTimeOutMs);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, SetLastError = true)]
        delegate bool C56Api_PioPrinterReadClearDel(IntPtr hPrinterIo);

        /// <summary>
        /// The byte array is passed as a pointer to its data, so bytes the native side writes land
        /// in the caller's array. The return value is a byte count, not a success flag.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, SetLastError = true)]
        delegate uint C56Api_PioPrinterReadDel(IntPtr hPrinterIo, byte[] pubData,
            uint nData, uint dwTimeoutMs);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, SetLastError = true)]
        delegate uint C56Api_PioPrinterWriteDel(IntPtr hPrinterIo, byte[] pubData,
            uint nData, uint dwTimeOutMs);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, SetLastError = true)]
        delegate bool C56Api_PioSendFileDel(IntPtr hPrinterIo, string strFileName,
            uint dwTimeOutMs);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, SetLastError = true)]
        delegate void C56Api_PmEndEnumPrinterDel(IntPtr enumHandle);

        /// <summary>
        /// The bool parameter and return value are marshalled as 4-byte Win32 BOOL values.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, SetLastError = true)]
        delegate bool C56Api_PmEnumPrinterNameDel(IntPtr enumHandle, byte[] pubData,
            uint nData, bool fReset);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, SetLastError = true)]
        delegate bool C56Api_PmIsPrinterNameDel(string strPrinter);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, SetLastError = true)]
        delegate IntPtr C56Api_PmStartEnumPrinterDel();
        
        #endregion // Delegates
        #endregion // External Functions

        #region Attributes
        /// <summary>
        /// A bare file name, so Windows resolves it through its normal DLL search order, starting
        /// with the application directory.
        /// </summary>
        private string m_stPathToDll = "C56Sdk.dll";

        /// <summary>
        /// The delegate fields are set once by loadTheLibrary, and each is usable only while the
        /// module in m_pDll stays loaded.
        /// </summary>
        private C56Api_PioPrinterOpenDel printerOpen;
        private C56Api_PioPrinterCloseDel printerClose;
        private C56Api_PioPrinterReadDel printerRead;
        private C56Api_PioPrinterReadClearDel printerReadClear;
        private C56Api_PioPrinterWriteDel printerWrite;
        private C56Api_PioPrintImageDel printerPrintImage;
        private C56Api_PioSendFileDel printerSendFile;
        private C56Api_PmStartEnumPrinterDel printerEnumStart;
        private C56Api_PmEndEnumPrinterDel printerEnumEnd;
        private C56Api_PmEnumPrinterNameDel printerEnumName;
        private C56Api_PmIsPrinterNameDel printerValidateName;
        /// <summary>
        /// Module handle from LoadLibrary, used for every GetProcAddress lookup and released by the
        /// finalizer.
        /// </summary>
        private IntPtr m_pDll;    // Dll file pointer

        #endregion

        #region Constructor/Distructor
        /// <summary>
        /// Throws C56ApiException if the library or any export is missing, so a constructed wrapper
        /// has every delegate field set.
        /// </summary>
        public C56ApiWrapper()
        {
            loadTheLibrary();
        }

        /// <summary>
        /// Runs only when the garbage collector finalizes the wrapper, so the module stays loaded
        /// for as long as the object is reachable.
        /// </summary>
        ~C56ApiWrapper()
        {
            KernelMethods.FreeLibrary(m_pDll);
        }
        #endregion

        #region Implementation
        /// <summary>
        /// Loads the module, then resolves eleven exports in a fixed order. The first one that is
        /// missing stops the load with an exception naming it, so the method either returns true or
        /// throws.
        /// </summary>
        private bool loadTheLibrary()
        {
            m_pDll =
                KernelMethods.LoadLibrary(m_stPathToDll);
            // Without the module no export can be resolved, so loading stops here. The message
            // also names a second file, which the SDK library needs.
            if (m_pDll == IntPtr.Zero)
            {
                throw new C56ApiException("Error loading library \"C56Sdk.dll\". " +
                    "Make sure files \"C56Sdk.dll\" and \"C56Tb.dll\" are located " +
                    "on your system " +
                    "(Note: For x64 systems you have to copy them to the binary " +
                    "directory of your application)\n");
            }

            // Get printer open
            IntPtr pAddressOfFunctionToCall =
                KernelMethods.GetProcAddress(m_pDll, "C56Sdk_PioPrinterOpen");
            // The same check follows every lookup. Without it, a zero address would be turned into
            // a delegate and would fail only when first called.
            if (pAddressOfFunctionToCall == IntPtr.Zero)
            {
                throw new C56ApiException("Error linking function " +
                    "C56Sdk_PioPrinterOpen\n");
            }
            // Wraps the raw export address in the typed delegate, so calls through printerOpen use
            // that delegate's marshalling rules.
            printerOpen =
                (C56Api_PioPrinterOpenDel)
                Marshal.GetDelegateForFunctionPointer(pAddressOfFunctionToCall,
                                                      typeof(C56Api_PioPrinterOpenDel));

            // Get Printer close
            pAddressOfFunctionToCall =
                KernelMethods.GetProcAddress(m_pDll, "C56Sdk_PioPrinterClose");
            if (pAddressOfFunctionToCall == IntPtr.Zero)
            {
                throw new C56ApiException("Error linking function " +
                    "C56Sdk_PioPrinterClose\n");
            }
            printerClose =
                (C56Api_PioPrinterCloseDel)
                Marshal.GetDelegateForFunctionPointer(pAddressOfFunctionToCall,
                                                      typeof(C56Api_PioPrinterCloseDel));

            // Get Printer read
            pAddressOfFunctionToCall =
                KernelMethods.GetProcAddress(m_pDll, "C56Sdk_PioPrinterRead");
            if (pAddressOfFunctionToCall == IntPtr.Zero)
            {
                throw new C56ApiException("Error linking function " +
                    "C56Sdk_PioPrinterRead\n");
            }
            printerRead =
                (C56Api_PioPrinterReadDel)
                Marshal.GetDelegateForFunctionPointer(pAddressOfFunctionToCall,
                                                      typeof(C56Api_PioPrinterReadDel));

            // Get Printer read clear
            pAddressOfFunctionToCall =
                KernelMethods.GetProcAddress(m_pDll, "C56Sdk_PioPrinterReadClear");
            if (pAddressOfFunctionToCall == IntPtr.Zero)
            {
                throw new C56ApiException("Error linking function " +
                    "C56Sdk_PioPrinterReadClear\n");
            }
            printerReadClear =
                (C56Api_PioPrinterReadClearDel)
                Marshal.GetDelegateForFunctionPointer(pAddressOfFunctionToCall,
                                                      typeof(C56Api_PioPrinterReadClearDel));

            // Get Printer Write
            pAddressOfFunctionToCall =
                KernelMethods.GetProcAddress(m_pDll, "C56Sdk_PioPrinterWrite");
            if (pAddressOfFunctionToCall == IntPtr.Zero)
            {
                throw new C56ApiException("Error linking function " +
                    "C56Sdk_PioPrinterWrite\n");
            }
            printerWrite =
                (C56Api_PioPrinterWriteDel)
                Marshal.GetDelegateForFunctionPointer(pAddressOfFunctionToCall,
                                                      typeof(C56Api_PioPrinterWriteDel));

            // Get C56 print image
            pAddressOfFunctionToCall =
                KernelMethods.GetProcAddress(m_pDll, "C56Sdk_PioPrintImage");
            if (pAddressOfFunctionToCall == IntPtr.Zero)
            {
                throw new C56ApiException("Error linking function " +
                    "C56Sdk_PioPrintImage\n");
            }
            printerPrintImage =
                (C56Api_PioPrintImageDel)
                Marshal.GetDelegateForFunctionPointer(pAddressOfFunctionToCall,
                                                      typeof(C56Api_PioPrintImageDel));

            
            // Get C56 Send File
            pAddressOfFunctionToCall =
                KernelMethods.GetProcAddress(m_pDll, "C56Sdk_PioSendFile");
            if (pAddressOfFunctionToCall == IntPtr.Zero)
            {
                throw new C56ApiException("Error linking function " +
                    "C56Sdk_PioSendFile\n");
            }
            printerSendFile =
                (C56Api_PioSendFileDel)
                Marshal.GetDelegateForFunctionPointer(pAddressOfFunctionToCall,
                                                      typeof(C56Api_PioSendFileDel));

            // Get C56 Start enum
            pAddressOfFunctionToCall =
                KernelMethods.GetProcAddress(m_pDll, "C56Sdk_PmStartEnumPrinter");
            if (pAddressOfFunctionToCall == IntPtr.Zero)
            {
                throw new C56ApiException("Error linking function " +
                    "C56Sdk_PmStartEnumPrinter\n");
            }
            printerEnumStart =
                (C56Api_PmStartEnumPrinterDel)
                Marshal.GetDelegateForFunctionPointer(pAddressOfFunctionToCall,
                                                      typeof(C56Api_PmStartEnumPrinterDel));

            // Get C56 End enum
            pAddressOfFunctionToCall =
                KernelMethods.GetProcAddress(m_pDll, "C56Sdk_PmEndEnumPrinter");
            if (pAddressOfFunctionToCall == IntPtr.Zero)
            {
                throw new C56ApiException("Error linking function " +
                    "C56Sdk_PmEndEnumPrinter\n");
            }
            printerEnumEnd =
                (C56Api_PmEndEnumPrinterDel)
                Marshal.GetDelegateForFunctionPointer(pAddressOfFunctionToCall,
                                                      typeof(C56Api_PmEndEnumPrinterDel));

            // Get C56 Enum printer name
            pAddressOfFunctionToCall =
                KernelMethods.GetProcAddress(m_pDll, "C56Sdk_PmEnumPrinterName");
            if (pAddressOfFunctionToCall == IntPtr.Zero)
            {
                throw new C56ApiException("Error linking function " +
                    "C56Sdk_PmEnumPrinterName\n");
            }
            printerEnumName =
                (C56Api_PmEnumPrinterNameDel)
                Marshal.GetDelegateForFunctionPointer(pAddressOfFunctionToCall,
                                                      typeof(C56Api_PmEnumPrinterNameDel));

            // The last lookup binds the printer name check. Every delegate field is set before the
            // method returns.
            pAddressOfFunctionToCall =
                KernelMethods.GetProcAddress(m_pDll, "C56Sdk_PmIsPrinterName");
            if (pAddressOfFunctionToCall == IntPtr.Zero)
            {
                throw new C56ApiException("Error linking function " +
                    "C56Sdk_PmIsPrinterName\n");
            }
            printerValidateName =
                (C56Api_PmIsPrinterNameDel)
                Marshal.GetDelegateForFunctionPointer(pAddressOfFunctionToCall,
                                                      typeof(C56Api_PmIsPrinterNameDel));
            // Reached only after all eleven exports are bound, since every failure throws.
            return (true);
        }

        #region External Functions

        /// <summary>
        /// Opens the serial port to setup communication with the printer.
        /// </summary>
        /// <param name="strPrinterName">name of the printer you want to connect to</param>
        /// <param name="dwTimeOutMs">
        /// maximum time out with which the printer can talk back after you open connection
        /// </param>
        /// <returns></returns>
        public IntPtr C56Api_PioPrinterOpen(string strPrinterName, uint dwTimeOutMs)
        {
            // A zero handle comes back unchanged with no exception, so callers should check it and
            // may read GetLastError. A non-zero handle should be released with
            // C56Api_PioPrinterClose.
            return printerOpen(strPrinterName, dwTimeOutMs);
        }

        public bool C56Api_PioPrinterClose(IntPtr hPrinterIo)
        {
            return printerClose(hPrinterIo);
        }

        /// <summary>
        /// Read data from the printer, such as status, etc.
        /// </summary>
        /// <param name="hPrinterIo">handle of the printer port</param>
        /// <param name="pubData">Buffer to read data into</param>
        /// <param name="nData">Number of bytes to read</param>
        /// <param name="dwTimeoutMs">Time out for raeding data from printer</param>
        /// <returns>The number of bytes actually read</returns>
        public uint C56Api_PioPrinterRead(IntPtr hPrinterIo, byte[] pubData,
            uint nData, uint dwTimeoutMs)
        {
            // The caller's array receives the data in place. The array should hold at least nData
            // bytes, since the native side is told that size.
            return printerRead(hPrinterIo, pubData, nData, dwTimeoutMs);
        }

        /// <summary>
        /// Clear the printer port
        /// </summary>
        /// <param name="hPrinterIo">Printer port handle</param>
        /// <returns>Success or failure</returns>
        public bool C56Api_PioPrinterReadClear(IntPtr hPrinterIo)
        {
            return printerReadClear(hPrinterIo);
        }

        /// <summary>
        /// The nData value is passed through as given, so it should not exceed pubData.Length.
        /// </summary>
        public uint C56Api_PioPrinterWrite(IntPtr hPrinterIo, byte[] pubData,
            uint nData, uint dwTimeOutMs)
        {
            return printerWrite(hPrinterIo, pubData, nData, dwTimeOutMs);
        }

        /// <summary>
        /// Unlike the byte overload, clamps the count to the array length and converts each char to
        /// one byte before writing.
        /// </summary>
        public uint C56Api_PioPrinterWrite(IntPtr hPrinterIo, char[] pubData,
            uint nData, uint dwTimeOutMs)
        {
            uint iLength = nData;
            // Clamps the count to the array. For example, 10 chars with nData 20 sends 10 bytes,
            // and 20 chars with nData 10 sends the first 10. A null array throws here.
            if (pubData.Length < nData) iLength = (uint)pubData.Length;
            byte[] ubData = new byte[iLength];
            for (uint i = 0; i < iLength; ++i)
            {
                // The cast keeps only the low 8 bits of each UTF-16 char. 'A' (0x0041) gives 0x41
                // and U+00E9 gives 0xE9, but U+0141 also gives 0x41.
                ubData[i] = (byte)pubData[i];
            }
            // The clamped length is passed, so the native call never reads past the converted
            // array.
            return printerWrite(hPrinterIo, ubData, iLength, dwTimeOutMs);
        }

        public bool C56Api_PioPrintImage(IntPtr hPrinterIo,
            string strFile, uint dwTimeOutMs)
        {
            // The file path is passed as an ANSI string, and the result reports only success or
            // failure. Details come from GetLastError.
            return printerPrintImage(hPrinterIo, strFile, dwTimeOutMs);
        }

        public bool C56Api_PioSendFile(IntPtr hPrinterIo, string strFile,
            uint dwTimeOutMs)
        {
            // Passes the path to the native file send routine, with the same string marshalling
            // and result handling as C56Api_PioPrintImage.
            return printerSendFile(hPrinterIo, strFile, dwTimeOutMs);
        }

        /// <summary>
        /// Start enumeration of installed printers
        /// </summary>
        /// <returns>Handle to the enum session</returns>
        public IntPtr C56Api_PmStartEnumPrinter()
        {
            // The returned handle is the session that C56Api_PmEnumPrinterName reads from and that
            // C56Api_PmEndEnumPrinter closes.
            return printerEnumStart();
        }

        /// <summary>
        /// End enumeration session
        /// </summary>
        /// <param name="enumHandle">Handle of the enum session</param>
        public void C56Api_PmEndEnumPrinter(IntPtr enumHandle)
        {
            // Ends the session started by C56Api_PmStartEnumPrinter, and the handle should not be
            // used afterwards.
            printerEnumEnd(enumHandle);
        }

        /// <summary>
        /// Enumerate printers
        /// </summary>
        /// <param name="enumHandle">Enumeration session handle</param>
        /// <param name="fReset">If true will reset enumeration</param>
        /// <returns>printer name</returns>
        public string C56Api_PmEnumPrinterName(IntPtr enumHandle, bool fReset)
        {
            // The native call fills a fixed 512-byte buffer, and the name ends at the first zero
            // byte. For example, "P1" followed by a zero gives a length of 2. If no zero byte is
            // present, all 512 bytes are decoded, as ANSI like the names the other calls pass. A
            // false result from the native call is returned as null, with no exception.
            byte[] bytes = new byte[512];
            if (printerEnumName(enumHandle, bytes, (uint)bytes.Length, fReset))
            {
                int length = Array.IndexOf(bytes, (byte)0);
                if (length < 0) length = bytes.Length;
                // Pins the buffer so its address stays fixed while the string is copied out of it.
                GCHandle hBytes = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                // The explicit length stops decoding at the terminator found above, instead of
                // scanning memory for one.
                string strName = Marshal.PtrToStringAnsi(hBytes.AddrOfPinnedObject(), length);
                // Releases the pin right after the copy. The returned string no longer depends on
                // the buffer.
                hBytes.Free();
                return strName;
            }
            return null;
        }

        public bool C56Api_PmIsPrinterName(string strPrinter)
        {
            // The name is marshalled as ANSI, and the native result comes back as a managed bool.
            return printerValidateName(strPrinter);
        }
        #endregion



        #endregion // Implementation
    }
}
