/*
 * Wraps one USB device reached through the native declarations in Chameleon, and keeps a shared
 * static list of the devices currently attached. RefreshList brings that list in line with the
 * driver's device enumeration, matching by serial number. Open takes a handle by serial and sets
 * pins 1 to 11 as inputs, and Send writes newline-terminated text commands. Read polls the device:
 * ReadToBuffer appends pending bytes to a text buffer, and DecodeFromBuffer takes one complete
 * line from it and turns a pin or adc reply into a ClsChamData. A zero handle marks the object
 * closed.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Serialization;

namespace WrapperChameleon
{
    /// <summary>
    /// Every public property except NomDevice is marked XmlIgnore, and the list is static, so XML
    /// serialization of an instance carries only the device name.
    /// </summary>
    [Serializable]
    public class ClsChameleon
    {
        /// <summary>
        /// Set when RefreshList adds the entry, equal to the list count at that moment. It is not
        /// renumbered when earlier entries are removed.
        /// </summary>
        private int m_index = 0;
        private string m_nomDevice = "";
        /// <summary>
        /// Native device handle; zero means closed, and Open also stores zero when creation fails.
        /// </summary>
        private UInt32 m_HandleChameleon = 0;
       
        private int m_VersionDriver = 0;
        private int m_VersionLibrary = 0;
        private Queue<ClsChamData> m_Datas = null;
        /// <summary>
        /// Received text not yet decoded; it may end in a partial line that waits for more bytes.
        /// </summary>
        private string m_BufferRead = "";
        /// <summary>
        /// Presence mark for RefreshList's sweep. It starts true, so entries added during a refresh
        /// survive the sweep that follows.
        /// </summary>
        bool m_Exist = true;
        [XmlIgnore]
        public static List<ClsChameleon> m_ListCham = new List<ClsChameleon>();

        string[] m_SepCham = new string[] { "\n" };

        private string m_Serial;
        private DateTime m_StartRun;

        [XmlIgnore]
        public int Index
        {
            get
            {
                return m_index;
            }
            set
            {
                m_index = value;
            }
        }

        public string NomDevice
        {
            get { return m_nomDevice; }
            set { m_nomDevice = value; }
        }

        [XmlIgnore]
        public bool IsOpen
        {
            get { return m_HandleChameleon != 0; }
        }

        [XmlIgnore]
        public UInt32 HandleChameleon
        {
            get { return m_HandleChameleon; }
            set { m_HandleChameleon = value; }

        }
        [XmlIgnore]
        public int VersionDriver
        {
            get { return m_VersionDriver; }
        }

        [XmlIgnore]
        public int VersionLibrary
        {
            get { return m_VersionLibrary; }
        }


        [XmlIgnore]
        public Queue<ClsChamData> Datas { get => m_Datas; set => m_Datas = value; }

        public override String ToString()
        {
            return "Chameleon " + m_Serial;
        }

        [XmlIgnore]
        public String Serial
        {
            get { return m_Serial; }
            set { m_Serial = value; }
        }

        [XmlIgnore]
        public DateTime StartRun
        {
            get { return m_StartRun; }
            set { m_StartRun = value; }
        }

        /// <summary>
        /// Holds the lock on the static list for the whole update. Every entry is first marked
        /// absent, the device count is fetched, and each index's serial is read; a matching serial
        /// re-marks its entry and a new one adds an entry. Example: list A, B with devices B, C
        /// attached leaves A unmarked, re-marks B and adds C with Index 2; A is then removed,
        /// leaving B (Index 1) and C (Index 2). Errors go to a message box.
        /// </summary>
        public static List<ClsChameleon> RefreshList()
        {

            IntPtr pBuf = new IntPtr(); // pointer to buffer receiving the device serial number
            chamEnumFlagListDevices _listFlagDevice = 0;

            String _buffer = ""; //buffer for device id
            int _nbDevice = 0; //numbrer of chameleon device connected

            try
            {
                Monitor.Enter(m_ListCham);
                foreach (ClsChameleon cham in m_ListCham)
                    cham.m_Exist = false;

                _listFlagDevice =
                    chamEnumFlagListDevices.FT_LIST_NUMBER_ONLY;

                // The count comes back through the ref argument. When it is zero the loop is
                // skipped and the sweep below removes every entry.
                Chameleon.FT_ListDevices(ref _nbDevice, IntPtr.Zero, _listFlagDevice);
                for (int i = 0; i < _nbDevice; i++)
                {

                    // A fresh 200-byte unmanaged buffer for each device, released at the end of
                    // the same iteration.
                    pBuf = Marshal.AllocHGlobal(200);

                    _listFlagDevice =
                        chamEnumFlagListDevices.FT_LIST_BY_INDEX |
                       chamEnumFlagListDevices.FT_OPEN_BY_SERIAL_NUMBER;
                    Chameleon.FT_List(i, pBuf, _listFlagDevice);

                    // Exactly 16 bytes are read and the text is cut at the first NUL, so a longer
                    // serial is truncated to 16 characters.
                    _buffer = Marshal.PtrToStringAnsi(pBuf, 16);
                    int endOfSerial = _buffer.IndexOf('\0');
                    if (endOfSerial >= 0)
                        _buffer = _buffer.Substring(0, endOfSerial);


                    Boolean find = false;
                    // Every entry with the same serial is re-marked, so entries that share a
                    // serial all stay in the list.
                    foreach (ClsChameleon cham in m_ListCham)
                        if (cham.Serial == _buffer)
                        {
                            find = true;
                            cham.m_Exist = true;
                        }
                    if (!find)
                    {
                        ClsChameleon _aChameleon = new ClsChameleon();
                        _aChameleon.Serial = _buffer; //retrieve device id
                        _aChameleon.Index = m_ListCham.Count;
                        _aChameleon.NomDevice = _buffer;
                        m_ListCham.Add(_aChameleon);

                    }

                    Marshal.FreeHGlobal(pBuf);
                }
                // Walks backward so that RemoveAt does not shift entries that have not been
                // checked yet.
                for (int i = m_ListCham.Count - 1; i >= 0; i--)
                    if (!m_ListCham[i].m_Exist)
                        m_ListCham.RemoveAt(i);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "RefreshList" );
            }
            finally
            {
                Monitor.Exit(m_ListCham);
            }
            return m_ListCham;
        }

        public void Open()
        {

            // An open handle is closed before reopening, and the receive buffer is emptied so text
            // from the earlier session is not decoded.
            try
            {
                if (IsOpen)
                    Close();

                m_BufferRead = "";

                // Open the specified port with default communications parameters.
                HandleChameleon = Chameleon.FT_W32_CreateFile(
                    m_Serial,
                    Chameleon.GENERIC_WRITE | Chameleon.GENERIC_READ,
                    0,
                    0,
                    Chameleon.OPEN_EXISTING,
                    chamEnumFlagListDevices.FILE_ATTRIBUTE_NORMAL |
                    chamEnumFlagListDevices.FT_OPEN_BY_SERIAL_NUMBER,
                    0
                    );

                // A failed creation gives all bits set; it is kept as zero, which means closed.
                if (HandleChameleon == unchecked((UInt32)Chameleon.INVALID_HANDLE_VALUE))
                    HandleChameleon = 0;

                if (HandleChameleon != 0)
                {
                    // The version numbers are read into the fields; the returned status codes are
                    // not checked.
                    Chameleon.FT_GetDriverVersion(HandleChameleon, ref m_VersionDriver);
                    Chameleon.FT_GetLibraryVersion(ref m_VersionLibrary);
                    // Replaces any earlier queue. The pins are then configured one command at a
                    // time, e.g. "pin 1 inp\n" for the first of the 11.
                    m_Datas = new Queue<ClsChamData>();

                    //Set GPIO == > power management
                    for (int i = 1; i <= 11; i++)
                        Send("pin {0} inp", i);
                    
                }
            }
            catch (Exception e)
            {
                // Zeroing the field makes IsOpen report closed after any exception.
                m_HandleChameleon = 0;
                MessageBox.Show(e.Message);
            }

        }

        /// <summary>
        /// The native close runs only when a handle is held. The queue and the handle are cleared
        /// on every call, so a second call only resets those fields.
        /// </summary>
        public void Close()
        {
            if (IsOpen)
                Chameleon.FT_W32_CloseHandle(HandleChameleon);
            m_Datas = null;
            HandleChameleon = 0;
        }

        /// <summary>
        /// Formats the command before sending, e.g. Send("pin {0} inp", 3) writes "pin 3 inp\n".
        /// </summary>
        public int Send(String pCmd, params Object[] prm)
        {
            return Send(String.Format(pCmd, prm));

        }

        /// <summary>
        /// Appends the newline terminator, copies the text to unmanaged ANSI memory and writes
        /// sCommand.Length bytes. Returns the write call's result widened to int, or 0 if an
        /// exception occurred before the call returned.
        /// </summary>
        public int Send(String pCmd)
        {
            IntPtr pBuffer = IntPtr.Zero;

            UInt16 ui16Status = 0;

            String sCommand;

            try
            {

                sCommand = pCmd + "\n";

                pBuffer = Marshal.StringToHGlobalAnsi(sCommand);

                UInt32 byteWritten = 0;
                ui16Status = Chameleon.FT_W32_WriteFile(
                    HandleChameleon,
                    pBuffer,
                    sCommand.Length,
                    ref byteWritten,
                    0);


                Marshal.FreeHGlobal(pBuffer);


            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);

            }
            return ui16Status;
        }

        /// <summary>
        /// Returns the receive-queue byte count from FT_GetStatus. The status code and the transmit
        /// and event values are discarded, and any exception, such as the library failing to load,
        /// yields 0.
        /// </summary>
        public int CountByteToRead()
        {
            Int32 count = 0;
            Int32 lpdwAmountInTxQueue = 0;
            Int32 lpdwEventStatus = 0;


            try
            {
                Chameleon.FT_GetStatus(HandleChameleon, ref count, ref lpdwAmountInTxQueue, ref lpdwEventStatus);
                return count;
            }
            catch (Exception )
            {
                return 0 ;
            }
              
        }

        /// <summary>
        /// Reads exactly the number of bytes reported pending and appends them as ANSI text to
        /// m_BufferRead. Returns the count the driver delivered, which is 0 when the device is
        /// closed or nothing is pending.
        /// </summary>
        private Int32 ReadToBuffer()
        {
           Int32 byteRead = 0;

            String Data = "";

            if (!IsOpen)
                return byteRead;

            try
            {

                // get the amount of data that is pending for retrieval from the serial ports receive buffer
                Int32 dataAvail = CountByteToRead();
                if (dataAvail > 0)
                {
                    // The buffer is sized to the pending count, which is also the requested read
                    // size, so the read fits in it.
                    IntPtr pBuffer = Marshal.AllocHGlobal(dataAvail);
                   Chameleon.FT_Read(HandleChameleon, pBuffer, dataAvail, ref byteRead);

                    if (byteRead > 0)
                    {
                        Data = Marshal.PtrToStringAnsi(pBuffer, byteRead);

                        if (Data.Length > 0)
                            m_BufferRead += Data;
                    }
                    Marshal.FreeHGlobal(pBuffer);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
            return byteRead;
        }

        /// <summary>
        /// Consumes at most one line per call. Example: "adc 4 512\n" splits into "adc", "4" and
        /// "512\n"; Convert.ToInt32 accepts the trailing newline as white space, which gives pin 3
        /// and value 512.
        /// </summary>
        private ClsChamData DecodeFromBuffer()
        {
            ClsChamData data = null;

            if (m_BufferRead.Length > 0)
            {//get line to decode                 
                int i = m_BufferRead.IndexOf('\n');
                if (i >= 0)
                {
                    // The line is removed from the buffer before decoding. A line with a different
                    // keyword or a different field count is therefore dropped, and the caller gets
                    // null.
                    string _datas = m_BufferRead.Substring(0, i+1);
                    m_BufferRead = m_BufferRead.Substring(i+1);
                    String[] _dataTabl = _datas.Split(new char[] { ' ' });
                    if (_dataTabl.Length > 1)
                    {
                        // A non-numeric field makes Convert throw. The exception is swallowed and
                        // null is returned, with the line already consumed.
                        try
                        {
                            switch (_dataTabl[0])
                            {
                                case "pin":
                                    if (_dataTabl.Length == 3)
                                    {
                                        data = new ClsChamData();
                                        // Pin numbers in replies start at 1; subtracting one makes
                                        // them zero-based, e.g. pin 1 becomes 0.
                                        data.m_NumPin = Convert.ToInt32(_dataTabl[1]) - 1;
                                        data.m_Value = Convert.ToInt32(_dataTabl[2]);
                                        data.m_type = ClsChamData.TypeData.pin;
                                    }
                                        break;
                                case "adc":
                                    if (_dataTabl.Length == 3)
                                    {
                                        data = new ClsChamData();
                                        data.m_NumPin = Convert.ToInt32(_dataTabl[1])-1;
                                        data.m_Value = Convert.ToInt32(_dataTabl[2]);
                                        data.m_type = ClsChamData.TypeData.adc;
                                    }
                                     break;

                            }
                        }
                         catch (Exception ){}                        
                    }
                }
            }
            return data;
        }


        /// <summary>
        /// Polls up to 20 times, sleeping 1 ms before each pass. Each pass pulls pending bytes and
        /// tries one line. The loop ends once a reply decodes, the tries run out, or the device
        /// reports nothing more pending. Complete lines still in m_BufferRead at that point wait
        /// for the next call, and null is returned when no pin or adc line was decoded.
        /// </summary>
        public ClsChamData Read()
        {
            ClsChamData data = null;
            int _try = 20;
            int nbchar;
            do
            {
                Thread.Sleep(1);
                ReadToBuffer();
                data = DecodeFromBuffer();
                _try--;
                nbchar = CountByteToRead();
            }
            while (data == null && _try > 0 && nbchar > 0);
            return data;
        }
    }
}
