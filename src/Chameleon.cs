/*
 * Declares the status codes, flags and native entry points used to reach USB devices through the
 * D2XX driver library ftd2xx.dll. Each native call is a static extern method that marshals its
 * arguments straight to the library, and device handles travel as plain 32-bit unsigned integers.
 * Callers list devices first, open one by serial number with FT_W32_CreateFile, then pass the
 * returned handle to the write, status, read, reset and close calls. The library-version, listing
 * and open calls need no handle.
 */
using System;
using System.Runtime.InteropServices;


namespace WrapperChameleon
{
    #region D2xx Enums
    /// <summary>
    /// Values are implicit and count up from zero in declaration order (FT_OK is 0, FT_IO_ERROR is
    /// 4). Native calls return them directly, so reordering or inserting an entry changes what each
    /// returned code means.
    /// </summary>
    public enum chamEnumError : uint
    {
        FT_OK,
        FT_INVALID_HANDLE,
        FT_DEVICE_NOT_FOUND,
        FT_DEVICE_NOT_OPENED,
        FT_IO_ERROR,
        FT_INSUFFICIENT_RESOURCES,
        FT_INVALID_PARAMETER,
        FT_INVALID_BAUD_RATE,
        FT_DEVICE_NOT_OPENED_FOR_ERASE,
        FT_DEVICE_NOT_OPENED_FOR_WRITE,
        FT_FAILED_TO_WRITE_DEVICE,
        FT_EEPROM_READ_FAILED,
        FT_EEPROM_WRITE_FAILED,
        FT_EEPROM_ERASE_FAILED,
        FT_EEPROM_NOT_PRESENT,
        FT_EEPROM_NOT_PROGRAMMED,
        FT_INVALID_ARGS,
        FT_OTHER_ERROR
    };

    /// <summary>
    /// Bit flags combined with OR. The FT_LIST_ values choose what FT_ListDevices reports: a count,
    /// or one entry by index. The FT_OPEN_BY_ values choose serial number or description.
    /// FILE_ATTRIBUTE_NORMAL sits here so the open call can carry its attributes and its open mode
    /// in one argument.
    /// </summary>
    public enum chamEnumFlagListDevices : UInt32
    {
        FT_LIST_NUMBER_ONLY = 0x80000000,
        FT_LIST_BY_INDEX = 0x40000000,
        FT_LIST_ALL = 0x20000000,
        FT_OPEN_BY_SERIAL_NUMBER = 0x00000001,
        FT_OPEN_BY_DESCRIPTION = 0x00000002,
        FILE_ATTRIBUTE_NORMAL = 0x00000080
    };

    #endregion


    /// <summary>
    /// FT_ListDevices and FT_List bind the same native entry. With FT_LIST_NUMBER_ONLY the first
    /// argument is written back as the device count, so it is passed by ref. With FT_LIST_BY_INDEX
    /// it is the index, passed by value, and the buffer receives that device's string.
    /// </summary>
    public class Chameleon
    {
        #region Constants
        /// <summary>
        /// Access values for FT_W32_CreateFile. GENERIC_READ shares its bit pattern with
        /// FT_LIST_NUMBER_ONLY, and GENERIC_WRITE shares one with FILE_FLAG_OVERLAPPED and
        /// FT_LIST_BY_INDEX, so the argument a value is passed to decides its meaning.
        /// </summary>
        public const UInt32 GENERIC_READ = 0x80000000;
        public const UInt32 GENERIC_WRITE = 0x40000000;
        public const UInt32 OPEN_EXISTING = 3;
        public const UInt32 FILE_FLAG_OVERLAPPED = 0x40000000;
        /// <summary>
        /// Signed -1. It is compared against the unsigned handle from FT_W32_CreateFile through an
        /// unchecked cast, which turns it into 0xFFFFFFFF.
        /// </summary>
        public const int INVALID_HANDLE_VALUE = -1;
        #endregion

        /// <summary>
        /// Library name shared by every import. It is loaded on the first native call, and if it
        /// cannot be found that call throws an exception instead of returning a status.
        /// </summary>
        const string ftd2xx = "ftd2xx.dll";


        /**********************
         * List function
         * *******************/

        /** Get driver version **/
        [DllImport(Chameleon.ftd2xx, EntryPoint = "FT_GetDriverVersion")]
        public static extern chamEnumError FT_GetDriverVersion(UInt32 ftHandle, ref int version);

        /** Get library version **/
        [DllImport(Chameleon.ftd2xx, EntryPoint = "FT_GetLibraryVersion")]
        public static extern chamEnumError FT_GetLibraryVersion(ref int version);

        /** List all device connected **/
        [DllImport(Chameleon.ftd2xx, EntryPoint = "FT_ListDevices")]
        public static extern chamEnumError FT_ListDevices(ref int pCount, IntPtr pBuf ,
            chamEnumFlagListDevices pFlag);

        /** Get information on one device by index **/
        [DllImport(Chameleon.ftd2xx, EntryPoint = "FT_ListDevices")]
        public static extern chamEnumError FT_List(int pNumber, IntPtr pBuf ,
            chamEnumFlagListDevices pFlag);

        /**
        * ==function connect==
        */
        /** Open a device **/
        [DllImport(Chameleon.ftd2xx, EntryPoint = "FT_W32_CreateFile")]
        public static extern UInt32 FT_W32_CreateFile(string lpszName,
            UInt32 dwAccess, UInt32 dwShareMode, UInt32 lpSecurityAttributes,
            UInt32 dwCreate, chamEnumFlagListDevices dwAttrsAndFlags, UInt32 hTemplate);

        /** Close the communication handle **/
         [DllImport(Chameleon.ftd2xx, EntryPoint = "FT_W32_CloseHandle")]
        public static extern UInt16 FT_W32_CloseHandle(UInt32 ftHandle);

        /**
         * === function send ===         
         */
        /** Send data to the device **/
        [DllImport(Chameleon.ftd2xx, EntryPoint = "FT_W32_WriteFile")]
        public static extern UInt16 FT_W32_WriteFile(UInt32 ftHandle, IntPtr lpBuffer, int dwBytesToWrite,
                ref UInt32 lpdwBytesWritten,UInt32 LPOVERLAPPED);

        /**
        * === function recieve ===
        */

        /** read bytes of data from the device **/
        [DllImport(Chameleon.ftd2xx, EntryPoint = "FT_W32_ReadFile")]
        public static extern Boolean FT_W32_ReadFile(UInt32 ftHandle, IntPtr lpBuffer, int dwBytesToRead,
            ref int lpdwBytesReturned, int LPOVERLAPPED);

        
        [DllImport(Chameleon.ftd2xx, EntryPoint = "FT_W32_GetOverlappedResult")]
        public static extern chamEnumError FT_W32_GetOverlappedResult(UInt32 ftHandle,
                UInt32 LPOVERLAPPED, UInt32 lpdwBytesTransferred, UInt16 bWait);

        /** get amount of data in receive buffer **/
        [DllImport(Chameleon.ftd2xx, EntryPoint = "FT_GetStatus")]
        public static extern chamEnumError FT_GetStatus(UInt32 ftHandle, ref int lpdwAmountInRxQueue,
            ref int lpdwAmountInTxQueue,ref int lpdwEventStatus);

        /** read bytes of data from the device **/
         [DllImport(Chameleon.ftd2xx, EntryPoint = "FT_Read")]
        public static extern chamEnumError FT_Read(UInt32 ftHandle, IntPtr lpBuffer, int dwBytesToRead,
            ref int lpdwBytesReturned);

        /***
         * === reset ===
         */
         /** resets devices */
         [DllImport(Chameleon.ftd2xx, EntryPoint = "FT_ResetDevice")]
        public static extern chamEnumError FT_ResetDevice(UInt32 ftHandle);

    }
}
