/*
 * Declares the kernel32 serial-port and file functions used for direct COM port I/O, with
 * structures laid out to match their native counterparts. Every import sets SetLastError, so right
 * after a failing call InternalResources.WinIOError can read Marshal.GetLastWin32Error, look up
 * the system text with FormatMessage and throw an IOException whose HResult carries the code. The
 * pointer-based ReadFile, WriteFile, WaitCommEvent and GetOverlappedResult overloads serve handles
 * opened for overlapped I/O; the out-parameter overloads serve synchronous calls.
 */
using System;
using System.Text;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;

namespace TView
{
    class UnsafeNativeMethods
    {
        /// <summary>
        /// Field order and widths mirror the native COMMPROP, so GetCommProperties can fill it by
        /// reference; wcProvChar is marshaled as an inline one-character string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] 
        public struct COMMPROP 
        { 
            public short     wPacketLength; 
            public short     wPacketVersion; 
            public int       dwServiceMask; 
            public int      dwReserved1; 
            public int       dwMaxTxQueue; 
            public int       dwMaxRxQueue; 
            public int       dwMaxBaud; 
            public int       dwProvSubType; 
            public int       dwProvCapabilities; 
            public int       dwSettableParams; 
            public int       dwSettableBaud; 
            public short     wSettableData; 
            public short     wSettableStopParity; 
            public int       dwCurrentTxQueue; 
            public int       dwCurrentRxQueue; 
            public int       dwProvSpec1; 
            public int       dwProvSpec2; 
            [MarshalAs(UnmanagedType.ByValTStr,SizeConst=1)]
            public string    wcProvChar; 
        } 
  
        /// <summary>
        /// Values are in milliseconds. A read's total timeout is the multiplier times the bytes
        /// requested plus the constant, so multiplier 10 and constant 100 give 600 ms for a 50-byte
        /// read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct COMMTIMEOUTS
        {
            public int ReadIntervalTimeout;
            public int ReadTotalTimeoutMultiplier;
            public int ReadTotalTimeoutConstant;
            public int WriteTotalTimeoutMultiplier;
            public int WriteTotalTimeoutConstant;
        } 
  
        /// <summary>
        /// The native status bits are packed into one DWORD, so they land in Flags, and the
        /// constants are masks to test it, as in (Flags &amp; fCtsHold) != 0. cbInQue and cbOutQue
        /// are byte counts waiting in the driver queues; ClearCommError fills this.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct COMSTAT
        {
            public const uint fCtsHold = 0x1;
            public const uint fDsrHold = 0x2;
            public const uint fRlsdHold = 0x4;
            public const uint fXoffHold = 0x8;
            public const uint fXoffSent = 0x10; 
            public const uint fEof = 0x20; 
            public const uint fTxim = 0x40; 
      
            public uint Flags;
            public uint cbInQue;
            public uint cbOutQue; 
        } 
  
        /// <summary>
        /// Return values of GetFileType; a serial port handle reports FILE_TYPE_CHAR.
        /// </summary>
        internal const int FILE_TYPE_CHAR = 0x0002;
        internal const int FILE_TYPE_DISK = 0x0001;
        internal const int FILE_TYPE_PIPE = 0x0003;
        internal const int FILE_TYPE_UNKNOWN = 0x0000;

        internal const int OPEN_EXISTING = 3;
        internal const int OPEN_ALWAYS = 4;
        internal const int FILE_FLAG_NOBUFFERING = 0x500000;
        internal const int FILE_FLAG_OVERLAPPED = 0x40000000;
        internal const int FILE_ATTRIBUTE_NORMAL = 0x00000080;

        /// <summary>
        /// The native bitfields for binary mode, parity checking and flow control are packed into
        /// the single Flags word. DCBlength must hold the marshaled size; the usual order is
        /// GetCommState, change fields, then SetCommState.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct DCB
        { 
            public uint   DCBlength;      // sizeof(DCB) 
            public uint   BaudRate;       // current baud rate 
            public uint   Flags; 
            public ushort wReserved;      // not currently used 
            public ushort XonLim;         // transmit XON threshold 
            public ushort XoffLim;        // transmit XOFF threshold 
            public byte   ByteSize;       // number of bits/byte, 4-8 
            public byte   Parity;         // 0-4=no,odd,even,mark,space 
            public byte   StopBits;       // 0,1,2 = 1, 1.5, 2 
            public byte   XonChar;        // Tx and Rx XON character 
            public byte   XoffChar;       // Tx and Rx XOFF character 
            public byte   ErrorChar;      // error replacement character 
            public byte   EofChar;        // end of input character 
            public byte   EvtChar;        // received event character 
            public ushort wReserved1;     // reserved; do not use 
        }

      /// <summary>
      /// Returns an invalid SafeFileHandle on failure rather than throwing, so callers check
      /// IsInvalid and call WinIOError before another Win32 call can overwrite the last error.
      /// </summary>
      [DllImportAttribute("kernel32.dll",
        EntryPoint="CreateFile",
        CharSet=CharSet.Auto,
        SetLastError=true,
        BestFitMapping=false)] 
      public static extern SafeFileHandle CreateFile (
          String lpFileName, 
          int dwDesiredAccess,
          int dwShareMode,
          IntPtr securityAttrs,
          int dwCreationDisposition,
          int dwFlagsAndAttributes,
          IntPtr hTemplateFile);
      
      [DllImport("kernel32.dll", EntryPoint="GetCommState", CharSet=CharSet.Auto,
        SetLastError = true)]
      public static extern bool GetCommState(SafeFileHandle hFile, ref UnsafeNativeMethods.DCB lpDCB);
      
      [DllImport("kernel32.dll", EntryPoint="SetCommState", CharSet=CharSet.Auto,
       SetLastError = true)]
      public static extern bool SetCommState(SafeFileHandle hFile, ref UnsafeNativeMethods.DCB lpDCB);
      
      [DllImport("kernel32.dll", EntryPoint="GetCommModemStatus", CharSet=CharSet.Auto,
       SetLastError = true)]
      public static extern bool GetCommModemStatus(SafeFileHandle hFile, ref int lpModemStat);
      
      [DllImport("kernel32.dll", EntryPoint="SetupComm", CharSet=CharSet.Auto,
       SetLastError = true)]
      public static extern bool SetupComm(SafeFileHandle hFile, int dwInQueue, int dwOutQueue);
        
      [DllImport("kernel32.dll", EntryPoint="SetCommTimeouts", CharSet=CharSet.Auto,
       SetLastError = true)]
      public static extern bool SetCommTimeouts(SafeFileHandle hFile, ref COMMTIMEOUTS lpCommTimeouts);
        
      [DllImport("kernel32.dll", EntryPoint="SetCommBreak", CharSet=CharSet.Auto,
       SetLastError = true)]
      public static extern bool SetCommBreak(SafeFileHandle hFile);
        
      [DllImport("kernel32.dll", EntryPoint="ClearCommBreak", CharSet=CharSet.Auto,
       SetLastError = true)]
      public static extern bool ClearCommBreak(SafeFileHandle hFile);
        
      [DllImport("kernel32.dll", EntryPoint="ClearCommError", CharSet=CharSet.Auto,
       SetLastError = true)]
      public static extern bool ClearCommError(SafeFileHandle hFile, ref int lpErrors, ref COMSTAT lpStat);
   
      /// <summary>
      /// Same entry point as the COMSTAT form; taking IntPtr lets callers pass IntPtr.Zero when
      /// only the error bits are needed.
      /// </summary>
      [DllImport("kernel32.dll", EntryPoint="ClearCommError", CharSet=CharSet.Auto,
       SetLastError = true)]
      public static extern bool ClearCommError(SafeFileHandle hFile, ref int lpErrors, IntPtr lpStat);
        
      [DllImport("kernel32.dll", EntryPoint="PurgeComm", CharSet=CharSet.Auto,
       SetLastError = true)]
      public static extern bool PurgeComm(SafeFileHandle hFile, uint dwFlags);
        
      [DllImport("kernel32.dll", EntryPoint="FlushFileBuffers", CharSet=CharSet.Auto,
       SetLastError = true)]
      public static extern bool FlushFileBuffers(SafeFileHandle hFile);
        

      [DllImport("kernel32.dll", EntryPoint="GetCommProperties", CharSet=CharSet.Auto,
       SetLastError = true)]
      public static extern bool GetCommProperties(SafeFileHandle hFile, ref COMMPROP lpCommProp);

      /// <summary>
      /// Overlapped form: callers pass IntPtr.Zero for the count and get it from
      /// GetOverlappedResult. A zero return with a pending-I/O last error means the read goes on in
      /// the background, so the buffer must stay pinned until it completes.
      /// </summary>
      [DllImport("kernel32.dll", SetLastError=true)]
      public unsafe static extern int ReadFile(SafeFileHandle handle, byte* bytes, int numBytesToRead, IntPtr numBytesRead, NativeOverlapped* overlapped);

      /// <summary>
      /// Synchronous form: the count comes back through the out parameter, and a nonzero return
      /// means success.
      /// </summary>
      [DllImport("kernel32.dll", SetLastError=true)]
      public unsafe static extern int ReadFile(SafeFileHandle handle, byte* bytes, int numBytesToRead, out int numBytesRead, IntPtr overlapped);

      [DllImport("kernel32.dll", SetLastError=true)]
      public unsafe static extern int WriteFile(SafeFileHandle handle, byte* bytes, int numBytesToWrite, IntPtr numBytesWritten, NativeOverlapped* lpOverlapped);

      [DllImport("kernel32.dll", SetLastError=true)]
      public unsafe static extern int WriteFile(SafeFileHandle handle, byte* bytes, int numBytesToWrite, out int numBytesWritten, IntPtr lpOverlapped);

      [DllImport("kernel32.dll", SetLastError=true)]
      public static extern int GetFileType (SafeFileHandle hFile);

      [DllImport("kernel32.dll", SetLastError=true)]
      public static extern bool EscapeCommFunction(SafeFileHandle hFile, int dwFunc);
        
      /// <summary>
      /// With overlapped I/O the event mask is written when the wait completes, so lpEvtMask must
      /// point at memory that stays fixed until then.
      /// </summary>
      [DllImport("kernel32.dll", SetLastError=true)]
      public unsafe static extern bool WaitCommEvent(SafeFileHandle hFile, int* lpEvtMask, NativeOverlapped* lpOverlapped);

      [DllImport("kernel32.dll", EntryPoint="SetCommMask", CharSet=CharSet.Auto, SetLastError=true)]
      public static extern bool SetCommMask( SafeFileHandle hFile, int dwEvtMask);

      /// <summary>
      /// bWait true blocks until the operation finishes; false returns at once with the current
      /// state.
      /// </summary>
      [DllImport("kernel32.dll", EntryPoint="GetOverlappedResult", CharSet=CharSet.Auto, SetLastError=true)]
      public unsafe static extern bool GetOverlappedResult(SafeFileHandle hFile, NativeOverlapped* lpOverlapped, ref int lpNumberOfBytesTransferred, bool bWait);

      [DllImport("kernel32.dll", CharSet=CharSet.Auto, SetLastError=true)]
      public static extern int FormatMessage(int dwFlags, HandleRef lpSource, int dwMessageId, int dwLanguageId, StringBuilder lpBuffer, int nSize, IntPtr arguments);
      [DllImport("kernel32.dll", SetLastError=true)]
      internal static unsafe extern bool WaitCommEvent(SafeFileHandle hFile,
                                                          ref int lpEvtMask,
                                                          NativeOverlapped* lpOverlapped);
    }

  public class InternalResources
  {
    /// <summary>
    /// Asks FormatMessage for the system text of the code in a 512-character buffer. FormatMessage
    /// returns the number of characters written, and zero means no text, which yields "Unknown
    /// Error".
    /// </summary>
    public static string GetMessage(int errorCode)
    {
      StringBuilder msg = new StringBuilder(512);
      if (UnsafeNativeMethods.FormatMessage((0x2000 | 0x1000 | 0x200), new HandleRef(null, IntPtr.Zero), errorCode, 0, msg, msg.Capacity, IntPtr.Zero) != 0)
      {
        return msg.ToString();
      }
      else
        return "Unknown Error";
    }

    /// <summary>
    /// Puts a Win32 error code into the low 16 bits of a failure HRESULT: code 5 gives 0x80070005,
    /// which is negative as an int. unchecked permits the out-of-range constant cast.
    /// </summary>
    public static int MakeHrFromErrorCode(int errorCode)
    {
      return unchecked(((int)0x80070000) | errorCode);
    }

    /// <summary>
    /// Always throws, and must run directly after the failing call, since any Win32 call in between
    /// can replace the last error.
    /// </summary>
    public static void WinIOError()
    {
      int errorCode = Marshal.GetLastWin32Error();
      throw new IOException(GetMessage(errorCode), MakeHrFromErrorCode(errorCode));
    }

    /// <summary>
    /// Throws an IOException for the given code, with text and HResult built as in the
    /// parameterless form.
    /// </summary>
    public static void WinIOError( int error_code, string message)
    {
      throw new IOException(GetMessage(error_code), MakeHrFromErrorCode(error_code));
    }

  }
}
