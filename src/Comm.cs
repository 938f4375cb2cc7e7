/*
 * Drives a Windows serial port through kernel32 calls and exposes it as a WinForms component with
 * properties and one OnComm event. Setting PortOpen true runs Comm_Open to configure the line,
 * then starts two background threads. Comm_Poll raises numbered events for received data, line
 * errors and modem-line changes, and Comm_Monitor moves bytes queued by writeBytes from a ring
 * buffer to the port. Both threads loop while _commHandle is above zero, so closing sets it to -1
 * and signals the suspend event. Reads poll the driver's input count until enough bytes arrive or
 * RxTimeout ends, and events reach handlers through the context captured in the constructor.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Management;
using System.ComponentModel.Design;
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Win32;
using System.Reflection;

namespace Comm64 {
    [DefaultEvent("OnComm")]
    public partial class Comm:Component 
{
        /// <summary>
        /// A positive result means a top-level window with the given title was found;
        /// Check_tVersion uses it to decide whether to show its dialog.
        /// </summary>
        [DllImport("User32.dll", EntryPoint="FindWindow")]
        private static extern int FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Static, so every instance overwrites it with the same assembly version in its
        /// constructor.
        /// </summary>
        public static Version dllVersion { get; set; }
        /// <summary>
        /// On_Comm sends events to this context, so handlers run on the thread the component was
        /// created on when that thread had a context.
        /// </summary>
        private readonly SynchronizationContext CurrentContext;
        public delegate void _OnComm();
        /// <summary>
        /// These four hold Win32 DCB codes. Parity 0 to 4 stands for none, odd, even, mark and
        /// space, and stop bits 0, 1 and 2 stand for one, one and a half, and two. They match the
        /// default Settings string, and the Settings setter replaces them together.
        /// </summary>
        private uint _baud = 38400;
        private byte _parity = 0;
        private byte _dataBits = 8;
        private byte _stopBits = 0;
        /// <summary>
        /// Win32 handle of the open port, or -1 when closed. The worker loops and most public
        /// members treat any value below 1 as closed, so writing -1 is what shuts the port down.
        /// </summary>
        private int _commHandle = -1;
        /// <summary>
        /// Code of the event being delivered, read by handlers through CommEvent; it is reset to 0
        /// when the port closes.
        /// </summary>
        private int _eventId;
        private int _port = 1;
        private bool _enableDTR = true;
        /// <summary>
        /// Both sizes are clamped to 1024..32000 by their properties. _inBufferSize goes to
        /// SetupComm and sets the XON/XOFF limits. _outBufferSize sizes the managed ring buffer,
        /// while the driver's own output queue is requested as 1024 bytes.
        /// </summary>
        private int _inBufferSize = 4096;
        private int _outBufferSize = 4096;
        /// <summary>
        /// Written into the DCB ErrorChar field at open, so the driver substitutes this byte for
        /// characters received with a parity error.
        /// </summary>
        private byte _parityReplace = 63;
        /// <summary>
        /// Comm_Poll raises event 2 while at least this many bytes are queued; 0 turns the receive
        /// event off.
        /// </summary>
        private int _rThreshold = 1;
        private bool _enableRTS = true;
        private string _settings = "38400,n,8,1";
        /// <summary>
        /// Comm_Monitor checks only whether this is above zero, and if so raises event 1 after a
        /// batch is sent.
        /// </summary>
        private int _sThreshold = 1;
        /// <summary>
        /// Milliseconds that readBytes waits for the requested count; _txTimeout is the driver's
        /// total write timeout and also routes writeBytes to a direct write when above zero.
        /// </summary>
        private int _timeout;
        private int _txTimeout;
        /// <summary>
        /// Byte count that Input reads; 0 means whatever is queued, up to 32000.
        /// </summary>
        private int _inputLen;
        private Thread _threadEvent;
        private Thread _threadWrite;
        /// <summary>
        /// Transmit ring of _outBufferSize bytes. Writers add at the write index and Comm_Monitor
        /// takes from the read index, while _outBufferCount holds how many bytes sit between them.
        /// Comm_WriteFile and Comm_Monitor change these under _lockBuffer.
        /// </summary>
        private byte[] _bufferSysTransmit;
        private int _bufferTransmitReadIndex;
        private int _bufferTransmitWriteIndex;
        /// <summary>
        /// Set by OutBufferCount = 0 so that Comm_Monitor drops the chunk it is sending and empties
        /// the ring; Comm_Monitor clears it at the top of each pass.
        /// </summary>
        private bool _clearTransmitBuffer;
        private bool _portOpen;
        /// <summary>
        /// Last input-queue count read from the driver, refreshed by Comm_Poll and readBytes.
        /// </summary>
        private int _inBufferCount;
        private int _outBufferCount;
        private bool _nullDiscard;
        private bool _eofEnable;
        private byte _eofChar = 0x1A;
        /// <summary>
        /// readBytes sets this when EOFChar appears in returned data; Comm_Poll clears it and
        /// raises event 7.
        /// </summary>
        private bool _eofReceived;
        /// <summary>
        /// True when the assembly build number is not above 0; it selects which branch
        /// Check_tVersion takes.
        /// </summary>
        private bool _versionError;
        private FLOWTYPES _handshaking;
        /// <summary>
        /// Holds the last modem status word, so that Comm_Poll raises line-change events only
        /// for bits that actually flipped.
        /// </summary>
        private uint _modemStatus;
        /// <summary>
        /// Guards the handle. Closing, ClearCommError, GetCommModemStatus and the chunk writes in
        /// Comm_Monitor all take it, so a worker never calls into a handle while it is being
        /// closed.
        /// </summary>
        private readonly object _lockHandle = new object();
        /// <summary>
        /// Guards the ring indexes and count, and makes the Reset in Comm_Monitor atomic with the
        /// Set in Comm_WriteFile.
        /// </summary>
        private readonly object _lockBuffer = new object();
        /// <summary>
        /// Serialises On_Comm across both worker threads, so _eventId cannot change while a handler
        /// is running.
        /// </summary>
        private readonly object _lockEvent = new object();
        /// <summary>
        /// Comm_Poll writes _commStat and Comm_GetCommStatus writes _commStat2 on the caller's
        /// thread, so the two threads never fill the same field.
        /// </summary>
        private COMMSTAT _commStat;
        private COMMSTAT _commStat2;
        /// <summary>
        /// Delegate list behind the OnComm event, changed only through the compare-and-swap loops
        /// in the event accessors.
        /// </summary>
        private _OnComm _OnCommEvents;
        private IContainer components;
        /// <summary>
        /// Timer that runs Check_tVersion once, on its first tick.
        /// </summary>
        private System.Windows.Forms.Timer tVersion;
        /// <summary>
        /// Mirrors the Win32 DCB layout field by field, and fBitFields packs the DCB flag bits. The
        /// Comm_Set methods change behaviour by masking and setting those bits. Order and sizes
        /// must stay as they are, because the struct is passed by ref to GetCommState and
        /// SetCommState.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi) ]
        private struct _dcb
        {
            public uint DCBlength;
            public uint BaudRate;
            public uint fBitFields;
            public ushort wReserved1;
            public ushort XonLim;
            public ushort XoffLim;
            public byte ByteSize;
            public byte Parity;
            public byte StopBits;
            public byte XonChar;
            public byte XoffChar;
            public byte ErrorChar;
            public byte EofChar;
            public byte EvtChar;
            public ushort wReserved2;
        };
        /// <summary>
        /// Shared scratch copy of the DCB. Each configuration method reads the current state into
        /// it, edits some fields and writes it back, so each step in Comm_Open starts from the
        /// previous step's result.
        /// </summary>
        private _dcb myDCB = new _dcb();

        /// <summary>
        /// Mirrors Win32 COMMTIMEOUTS; every value is in milliseconds.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi) ]
        private struct _timeouts
        {
            public uint ReadIntervalTimeout;
            public uint ReadTotalTimeoutMultiplier;
            public uint ReadTotalTimeoutConstant;
            public uint WriteTotalTimeoutMultiplier;
            public uint WriteTotalTimeoutConstant;
        };
        private _timeouts Timeouts = new _timeouts();

        /// <summary>
        /// Mirrors the Win32 COMMCONFIG header with one byte of provider data. fullConfigOK passes
        /// it to GetDefaultCommConfig and looks only at whether that call succeeds.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi) ]
        private struct _COMMCONFIG
        {
            private uint _dwSize;
            private ushort _wVersion;

            private ushort _wReserved;

            private _dcb _dcb;
            private uint _dwProviderSubType;
            private uint _dwProviderOffset;
            private uint _dwProviderSize;
            private byte _wcProviderData;

        }
        private _COMMCONFIG myCOMMCONFIG = new _COMMCONFIG();

        /// <summary>
        /// Handles are passed as int in these imports; CreateFile returns -1, the invalid handle
        /// value, on failure.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint="CreateFile")]
        private static extern int CreateFile(string lpFileName, uint dwDesiredAccess, int dwShareMode, int lpSecurityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, int hTemplateFile);

        [DllImport("kernel32.dll", EntryPoint="GetCommState")]
        private static extern bool GetCommState(int nCid, ref _dcb lpDCB);

        [DllImport("kernel32.dll", EntryPoint="BuildCommDCB")]
        private static extern int BuildCommDCB(string lpDef, ref _dcb lpDCB);

        [DllImport("kernel32.dll", EntryPoint="SetCommState")]
        private static extern bool SetCommState(int nCid, ref _dcb lpDCB);

        [DllImport("kernel32.dll", EntryPoint="GetCommTimeouts")]
        private static extern int GetCommTimeouts(int nCid, ref _timeouts Timeouts);

        [DllImport("kernel32.dll", EntryPoint="SetCommTimeouts")]
        private static extern bool SetCommTimeouts(int nCid, ref _timeouts Timeouts);

        [DllImport("kernel32", EntryPoint="ReadFile", SetLastError=true)]
        private static extern unsafe bool ReadFile(int hFile, void* pBuffer, int NumberOfBytesToRead, int* pNumberOfBytesRead, int Overlapped);

        [DllImport("kernel32", EntryPoint="WriteFile", SetLastError=true)]
        private static extern unsafe bool WriteFile(int hFile, void* pBuffer, int NumberOfBytesToWrite, int* pNumberOfBytesWritten, int Overlapped);

        [DllImport("kernel32.dll", EntryPoint="CloseHandle")]
        private static extern bool CloseHandle(int nHandle);

        [DllImport("kernel32.dll", EntryPoint="GetLastError")]
        private static extern uint GetLastError();

        [DllImport("kernel32.dll", EntryPoint="EscapeCommFunction")]
        private static extern bool EscapeCommFunction(int nCid, int nFunc);

        [DllImport("kernel32.dll", EntryPoint="SetupComm")]
        private static extern bool SetupComm(int nCid, int nSize1, int nSize2);

        [DllImport("kernel32.dll", EntryPoint="PurgeComm")]
        private static extern bool PurgeComm(int nCid, int nFlags);

        [DllImport("kernel32.dll", EntryPoint="GetCommModemStatus")]
        private static extern bool GetCommModemStatus(int nCid, ref uint lpModemStat);

        /// <summary>
        /// Mirrors Win32 COMSTAT. cbInQue counts bytes received but not yet read, and cbOutQue
        /// counts bytes still waiting to be sent.
        /// </summary>
        [StructLayout(LayoutKind.Sequential) ]
        protected internal struct COMMSTAT
        {
            internal uint fBitFields;
            internal uint cbInQue;
            internal uint cbOutQue;
        }

        /// <summary>
        /// Also clears the port's error state. lpErrors returns the CE_ flags that Comm_Poll turns
        /// into events.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint="ClearCommError")]
        private static extern bool ClearCommError(int nCid, out uint lpErrors, out COMMSTAT comStat);

        [DllImport("kernel32.dll", EntryPoint="SetCommMask")]
        private static extern bool SetCommMask(int nCid, int nMask);

        [DllImport("kernel32.dll", EntryPoint="Sleep")]
        private static extern bool Sleep(int mS);

        [DllImport("kernel32.dll", EntryPoint="GetDefaultCommConfig")]
        private static extern bool GetDefaultCommConfig(string lpszName, ref _COMMCONFIG lpCC, ref int lpdwDID);

        public Comm() 
{
            InitializeComponent();
            // When the thread has no context, the AsyncOperationManager context is used instead;
            // its Send runs handlers directly on the calling worker thread.
            CurrentContext = SynchronizationContext.Current;
            if (CurrentContext == null) 
{
                CurrentContext = AsyncOperationManager.SynchronizationContext;
            }
            var assembly = Assembly.GetExecutingAssembly();
            var assemblyName = assembly.GetName();
            dllVersion = assemblyName.Version;
            _versionError = true;
            if (dllVersion.Build > 0) 
{
                _versionError = false;
            }
        }

        /// <summary>
        /// One for each instance, so that another port's Reset cannot swallow this one's Set.
        /// Comm_Monitor waits on it until bytes are queued or the port closes.
        /// </summary>
        private ManualResetEvent _threadSuspendEvent = new ManualResetEvent(false);
        private static ManualResetEvent _threadSuspendReadEvent = new ManualResetEvent(false);
        /// <summary>
        /// Removes the EOFEnable and EOFChar entries from the property dictionary it is given.
        /// </summary>
        protected virtual void PostFilterProperties(System.Collections.IDictionary properties)
 {
            properties.Remove("EOFEnable");
            properties.Remove("EOFChar");
        }

        [Browsable(false)]
        public Form ParentForm { get; set; }

        /// <summary>
        /// When the component is sited in a designer, ParentForm becomes the designer's root
        /// component if that root is a Form, and null if it is not.
        /// </summary>
        public override ISite Site 
{
            set 
{
                base.Site = value;
                if (value != null) 
{
                    IDesignerHost host = (IDesignerHost)value.GetService(typeof(IDesignerHost));
                    if (host != null) 
{
                        ParentForm = host.RootComponent as Form;
                    }
                }
            }
        }


        /// <summary>
        /// _commHandle is cleared before CloseHandle and under _lockHandle. The worker threads test
        /// the handle under the same lock, so they see -1 and never use the closed handle. Returns
        /// the result of CloseHandle.
        /// </summary>
        private bool Comm_Close(int nCID) 
{
            bool result;
            Monitor.Enter(_lockHandle);
            try 
{
                _commHandle = -1;
                result = CloseHandle(nCID);
            }
            finally 
{
                Monitor.Exit(_lockHandle);
            }
            return result;
        }

        /// <summary>
        /// True when MS_RLSD_ON (128), the carrier-detect bit, is set. The status is read fresh on
        /// each call rather than taken from Comm_Poll's stored value.
        /// </summary>
        private bool Comm_UseCDHolding() 
{
            uint pModemStat = 0U;
            GetCommModemStatus(_commHandle, ref pModemStat);
            if ((pModemStat & 128U) == 128U) 
{
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same fresh read as the carrier-detect check, testing MS_CTS_ON (16).
        /// </summary>
        private bool Comm_UseCTSHolding() 
{
            uint pModemStat = 0U;
            GetCommModemStatus(_commHandle, ref pModemStat);
            if ((pModemStat & 16U) == 16U) 
{
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same fresh read, testing MS_DSR_ON (32).
        /// </summary>
        private bool Comm_UseDSRHolding() 
{
            uint pModemStat = 0U;
            GetCommModemStatus(_commHandle, ref pModemStat);
            if ((pModemStat & 32U) == 32U) 
{
                return true;
            }
            return false;
        }

        /// <summary>
        /// Asks Windows for the default configuration of "COMn" without opening the port; only the
        /// success result is used.
        /// </summary>
        private bool fullConfigOK(int nCom)
        {
            int size = Marshal.SizeOf(typeof(_COMMCONFIG));
            return GetDefaultCommConfig("COM" + nCom, ref myCOMMCONFIG, ref size);
        }

        /// <summary>
        /// Background loop started by PortOpen. Each pass reads and clears line errors, checks the
        /// input count, and then compares the modem status with the previous pass. Any event or
        /// error starts the next pass at once, and an idle pass sleeps 20 ms. It returns as soon as
        /// the handle reads below 1.
        /// </summary>
        private void Comm_Poll() 
{
            uint num = 0U;
            bool flag = false;
            do {
                flag = false;
                Monitor.Enter(_lockHandle);
                try 
{
                    if (_commHandle > 0)
                        ClearCommError(_commHandle, out num, out _commStat);
                }
                finally 
{
                    Monitor.Exit(_lockHandle);
                }
                // Checked again outside the lock, because the port may have closed while
                // ClearCommError ran or just after it.
                if (_commHandle < 1) {
                    return;
                }
                _inBufferCount = (int)_commStat.cbInQue;
                // Fires while at least rThreshold bytes are queued: with rThreshold 1 and one byte
                // waiting, 1 > 0 raises event 2. The count stays up until the data is read, so the
                // event repeats on every pass, with no 20 ms sleep, until a handler reads the
                // bytes.
                if (_rThreshold > 0 && _inBufferCount > _rThreshold - 1) 
{
                    On_Comm(2);
                    flag = true;
                }
                if (_eofReceived) 
{
                    _eofReceived = false;
                    On_Comm(7);
                    flag = true;
                }
                // Any error bit keeps the pass from sleeping. The checks below map CE_BREAK (16)
                // to 1001, CE_FRAME (8) to 1004, CE_OVERRUN (2) to 1006, CE_RXOVER (1) to 1008 and
                // CE_RXPARITY (4) to 1009.
                if (num != 0U)
                    flag = true;
                if ((num & 16U) == 16U) 
{
                    On_Comm(1001);
                }
                if ((num & 8U) == 8U) 
{
                    On_Comm(1004);
                }
                if ((num & 2U) == 2U) 
{
                    On_Comm(1006);
                }
                if ((num & 1U) == 1U) 
{
                    On_Comm(1008);
                }
                if ((num & 4U) == 4U) 
{
                    On_Comm(1009);
                }
                // num is reused here for the modem status word, replacing the error flags already
                // handled above.
                Monitor.Enter(_lockHandle);
                try 
{
                    if (_commHandle > 0)
                        GetCommModemStatus(_commHandle, ref num);
                }
                finally 
{
                    Monitor.Exit(_lockHandle);
                }
                if (_commHandle < 1) {
                    return;
                }
                // Each bit that differs raises one event: CTS (16) gives 3, carrier detect (128)
                // gives 5, DSR (32) gives 4 and ring (64) gives 6. For example, old 0x30 and new
                // 0x10 means only DSR changed, so only event 4 fires.
                if (_modemStatus != num) 
{
                    flag = true;
                    if ((_modemStatus & 16U) != (num & 16U)) 
{
                        On_Comm(3);
                    }
                    if ((_modemStatus & 128U) != (num & 128U)) 
{
                        On_Comm(5);
                    }
                    if ((_modemStatus & 32U) != (num & 32U)) 
{
                        On_Comm(4);
                    }
                    if ((_modemStatus & 64U) != (num & 64U)) 
{
                        On_Comm(6);
                    }
                }
                // Stored on every pass, so the next comparison is against the latest read.
                // Comm_Open seeds this value, so the first pass reports only real changes.
                _modemStatus = num;
                if (!flag) 
{
                    Sleep(20);
                }
            } while (_commHandle > 0);
        }

        /// <summary>
        /// Returns the driver's count of received, unread bytes. When the port is closed the call
        /// is skipped and the count from the last successful read is returned.
        /// </summary>
        private int Comm_GetCommStatus()
 {
            uint lpErrors = 0U;
            Monitor.Enter(_lockHandle);
            try {
                if (_commHandle > 0)
                    ClearCommError(_commHandle, out lpErrors, out _commStat2);
            } finally 
{
                Monitor.Exit(_lockHandle);
            }
            return (int)_commStat2.cbInQue;
        }

        /// <summary>
        /// Opens "COMn" for read and write (0xC0000000), with no sharing and OPEN_EXISTING. Returns
        /// the handle, or closes it and returns -1 after any configuration step fails. A failing
        /// CreateFile throws instead.
        /// </summary>
        private int Comm_Open(int nComPort) 
{
            string lpDef = "COM" + nComPort;
            int result = CreateFile(lpDef, 0xC0000000U, 0, 0, 3, 0, 0);
            if (result == -1) 
{
                throw new comPortOperationFailed("Comm_Open:");
            }
            // Switching to RtsCtsXonXoff and then to None before applying the chosen mode leaves
            // every flow-control bit in a known state, whatever the driver held before.
            Comm_SetHandshakingCDRTSDSR(result, FLOWTYPES.RtsCtsXonXoff);
            Comm_SetHandshakingCDRTSDSR(result, FLOWTYPES.None);
            Comm_SetDTR(result, true);
            Comm_SetRTS(result, true);
            Comm_SetHandshakingCDRTSDSR(result, _handshaking);
            if (Comm_SetSettings(result)) 
{
                // The managed transmit ring is allocated again at each open with the current
                // OutBufferSize, so anything queued before a close is gone.
                _bufferSysTransmit = new byte[_outBufferSize];
                _bufferTransmitReadIndex = 0;
                _bufferTransmitWriteIndex = 0;
                _inBufferCount = 0;
                _outBufferCount = 0;
                // The driver's output queue is requested as 1024 bytes; outgoing data waits in the
                // managed ring instead.
                if (Comm_SetBufferSize(result, _inBufferSize, 1024)) 
{
                    _inBufferCount = 0;
                    _outBufferCount = 0;
                    // 15 purges both driver queues and aborts pending reads and writes, so no
                    // bytes from an earlier session remain.
                    if (PurgeComm(result, 15) && GetCommState(result, ref myDCB)) 
{
                        // 17 and 19 are the standard XON and XOFF control codes. The limits scale
                        // with the input size: 4096 gives XoffLim 3276 and XonLim 819, because the
                        // casts drop the fractions.
                        myDCB.XonChar = 17;
                        myDCB.XoffChar = 19;
                        myDCB.XoffLim = (ushort)(_inBufferSize * 0.8);
                        myDCB.XonLim = (ushort)(_inBufferSize * 0.2);
                        myDCB.ErrorChar = _parityReplace;
                        // A mask of 0 turns off driver event notification, since Comm_Poll polls
                        // instead. Any failure in this chain falls through to the close below.
                        if (
                            SetCommState(result, ref myDCB) && 
                            Comm_SetTimeouts(result, _txTimeout) &&
                            GetCommModemStatus(result, ref _modemStatus) && 
                            SetCommMask(result, 0)) 
{
                                return result;
                            }
                    }
                }
            }
            CloseHandle(result);
            return -1;
        }

        /// <summary>
        /// Copies as many bytes as fit in the free part of the ring and returns that count; bytes
        /// that do not fit are dropped, not queued. For example, with size 4096 and 4000 bytes
        /// queued, only 96 of 200 bytes are taken. Setting the suspend event wakes Comm_Monitor to
        /// send them.
        /// </summary>
        private int Comm_WriteFile(byte[] bBuffer) 
{
            int count = bBuffer.Length;
            int free;
            Monitor.Enter(_lockBuffer);
            try 
{
                free = _outBufferSize - _outBufferCount;
                if (count > free) 
{
                    count = free;
                }
                for (var index = 0; index < count; index++)
 {
                    _bufferSysTransmit[_bufferTransmitWriteIndex] = bBuffer[index];
                    _bufferTransmitWriteIndex++;
                    // The write index wraps one slot at a time, so it always stays within
                    // 0.._outBufferSize-1.
                    if (_bufferTransmitWriteIndex > _outBufferSize - 1) 
{
                        _bufferTransmitWriteIndex = 0;
                    }
                }
                _outBufferCount += count;
                if (_outBufferCount != 0) 
{
                    _threadSuspendEvent.Set();
                }
            }
            finally 
{
                Monitor.Exit(_lockBuffer);
            }
            return count;
        }

        /// <summary>
        /// Sends the whole array through the two-argument overload, the same call Comm_Monitor uses
        /// for each chunk.
        /// </summary>
        private int Comm_WriteFileTime(byte[] bBuffer) 
{
            return Comm_WriteFileTime(bBuffer, bBuffer.Length);
        }

        /// <summary>
        /// Both sizes are raised to at least 1024 before SetupComm; larger sizes pass unchanged.
        /// </summary>
        private bool Comm_SetBufferSize(int lngCID, int inBufferSize, int outBufferSize) 
{
            int nSize = inBufferSize;
            int nSize2 = outBufferSize;
            if (nSize < 1024) 
{
                nSize = 1024;
            }
            if (nSize2 < 1024) 
{
                nSize2 = 1024;
            }
            return SetupComm(lngCID, nSize, nSize2);
        }

        /// <summary>
        /// 5 and 6 are SETDTR and CLRDTR, which raise or drop the line at once. 0xFFFFFFC7 then
        /// clears DSR output flow and the DTR control bits, and 16 sets DTR_CONTROL_ENABLE, so the
        /// line keeps its new state after SetCommState.
        /// </summary>
        private bool Comm_SetDTR(int nCid, bool flag) 
{
            if (flag) {
                EscapeCommFunction(nCid, 5);
            } else 
{
                EscapeCommFunction(nCid, 6);
            }
            if (!GetCommState(nCid, ref myDCB)) 
{
                return false;
            }
            myDCB.fBitFields &= 0xFFFFFFC7U;
            if (flag) 
{
                myDCB.fBitFields |= 16U;
            }
            return SetCommState(nCid, ref myDCB);
        }

        /// <summary>
        /// Rebuilds the flow-control bits: 0xFFFFCCF3 clears CTS/DSR output flow, XON/XOFF and RTS
        /// control. XonXoff adds XON/XOFF (768), RtsCts adds CTS flow with full RTS control bits
        /// (12292), and RtsCtsXonXoff adds both. RTS is re-enabled first when RTSEnable is set, so
        /// None keeps the RTS line up.
        /// </summary>
        private bool Comm_SetHandshakingCDRTSDSR(int nCid, FLOWTYPES mode) 
{
            GetCommState(nCid, ref myDCB);
            myDCB.fBitFields &= 0xFFFFCCF3U;
            if (_enableRTS) 
{
                myDCB.fBitFields |= 4096U;
            }
            switch (mode) 
{
                case FLOWTYPES.XonXoff:
                    myDCB.fBitFields |= 768U;
                    break;
                case FLOWTYPES.RtsCts:
                    myDCB.fBitFields |= 12292U;
                    break;
                case FLOWTYPES.RtsCtsXonXoff:
                    myDCB.fBitFields |= 12292U;
                    myDCB.fBitFields |= 768U;
                    break;
                case FLOWTYPES.None:
                    break;
            }
            return SetCommState(nCid, ref myDCB);
        }

        /// <summary>
        /// Stores the flag even when the port is closed and then returns true. On an open port it
        /// sets or clears fNull (2048), which makes the driver discard received null bytes.
        /// </summary>
        private bool Comm_SetNullDiscard(bool flag) 
{
            _nullDiscard = flag;
            if (_commHandle < 1) {
                return true;
            }
            if (GetCommState(_commHandle, ref myDCB)) 
{
                if (flag) 
{
                    myDCB.fBitFields |= 2048U;
                } else 
{
                    myDCB.fBitFields &= 0xFFFFF7FFU;
                }
                return SetCommState(_commHandle, ref myDCB);
            }
            return false;
        }

        private bool Comm_SetRTS(int nCid, bool flag) 
{
            // While RtsCts flow control owns RTS, dropping RTS is refused and false is returned.
            if ((!flag) && (_handshaking == FLOWTYPES.RtsCts)) 
{
                return false;
            }
            if (flag) 
{
                // 3 is SETRTS and 4 is CLRRTS. 0xFFFFCFFB clears fOutxCtsFlow and fRtsControl;
                // 4096 sets RTS_CONTROL_ENABLE.
                EscapeCommFunction(nCid, 3);
            } else 
{
                EscapeCommFunction(nCid, 4);
            }
            if (!GetCommState(nCid, ref myDCB)) 
{
                return false;
            }
            myDCB.fBitFields &= 0xFFFFCFFBU;
            if (flag) 
{
                myDCB.fBitFields |= 4096U;
            }
            return SetCommState(nCid, ref myDCB);
        }

        /// <summary>
        /// Writes the baud, parity, data-bit and stop-bit values parsed by Settings into the
        /// current DCB, leaving every other field as the driver has it.
        /// </summary>
        private bool Comm_SetSettings(int lngCID) 
{
            if (GetCommState(lngCID, ref myDCB)) 
{
                myDCB.BaudRate = _baud;
                myDCB.Parity = _parity;
                myDCB.ByteSize = _dataBits;
                myDCB.StopBits = _stopBits;
                if (SetCommState(lngCID, ref myDCB)) 
{
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads use an interval of MAXDWORD, no per-byte multiplier and a 100 ms total constant.
        /// Writes get a fixed 200 ms total, or TxTimeout ms when that is above zero, and the write
        /// timeout does not grow with length.
        /// </summary>
        private bool Comm_SetTimeouts(int lngCID, int txTimeout) 
{
            Timeouts.ReadIntervalTimeout = uint.MaxValue;
            Timeouts.ReadTotalTimeoutMultiplier = 0U;
            Timeouts.ReadTotalTimeoutConstant = 100U;
            Timeouts.WriteTotalTimeoutConstant = 200U;
            if (txTimeout > 0) 
{
                Timeouts.WriteTotalTimeoutConstant = (uint)txTimeout;
            }
            Timeouts.WriteTotalTimeoutMultiplier = 0;
            return SetCommTimeouts(lngCID, ref Timeouts);
        }

        /// <summary>
        /// Background loop started by PortOpen that drains the ring into the port. Each pass blocks
        /// on the suspend event while the ring is empty, then sends at most 64 bytes at a time. It
        /// stops when the ring is empty, the port closes, or OutBufferCount = 0 clears the ring.
        /// </summary>
        private void Comm_Monitor() 
{
            var written = 0;
            var buffer = new byte[64];
            do {
                _clearTransmitBuffer = false;
                Monitor.Enter(_lockBuffer);
                try 
{
                    // Reset only happens under _lockBuffer and only when the ring is empty.
                    // Comm_WriteFile sets the event under the same lock, so a write that lands
                    // here still wakes the wait below.
                    if (_outBufferCount < 1) 
{
                        _threadSuspendEvent.Reset();
                    }
                }
                finally 
{
                    Monitor.Exit(_lockBuffer);
                }
                // When the handle is already closed the wait is skipped, so the loop can end.
                if (_commHandle > 0) 
{
                    _threadSuspendEvent.WaitOne();
                }
                var sent = false;
                while (_outBufferCount > 0 && _commHandle > 0) 
{
                    int tCount;
                    Monitor.Enter(_lockBuffer);
                    try 
{
                        // Bytes are copied out without moving the read index; the index moves only
                        // after the write, by the count the port took.
                        tCount = _outBufferCount;
                        if (tCount > 64) {
                            tCount = 64;
                        }
                        var index = _bufferTransmitReadIndex;
                        for (var X = 0; X < tCount; X++) 
{
                            buffer[X] = _bufferSysTransmit[index];
                            index++;
                            if (index > _outBufferSize - 1) 
{
                                index = 0;
                            }
                        }
                    }
                    finally 
{
                        Monitor.Exit(_lockBuffer);
                    }
                    // The clear flag is tested after each step, so a clear requested mid-chunk
                    // stops that chunk from being written or counted.
                    if (_clearTransmitBuffer) 
{
                        break;
                    }
                    Monitor.Enter(_lockHandle);
                    try 
{
                        if (_commHandle > 1) 
{
                            // written is the count the port actually accepted. Only that many bytes
                            // are removed below; the rest are sent on the next loop.
                            written = Comm_WriteFileTime(buffer, tCount);
                        }
                    }
                    finally 
{
                        Monitor.Exit(_lockHandle);
                    }
                    if (_clearTransmitBuffer) {
                        break;
                    }
                    Monitor.Enter(_lockBuffer);
                    try 
{
                        _outBufferCount -= written;
                        _bufferTransmitReadIndex += written;
                        // With size 1024, a read index of 1000 and 64 bytes written, the index
                        // reaches 1064 and wraps to 40.
                        if (_bufferTransmitReadIndex > _outBufferSize - 1) 
{
                            // Wraps by subtraction, because written may carry the index past the
                            // end by up to 63 slots.
                            _bufferTransmitReadIndex -= _outBufferSize;
                        }
                    }
                    finally 
{
                        Monitor.Exit(_lockBuffer);
                    }
                    if (_clearTransmitBuffer) {
                        break;
                    }
                    sent = true;
                }

                // Event 1 is raised once for each batch that sent anything, not once per chunk.
                if (_sThreshold > 0 
                    && sent 
                    && !_clearTransmitBuffer
                ) 
{
                        On_Comm(1);
                }

                // After a clear, the ring is emptied once more under the lock, which drops
                // anything queued since the clear.
                if (_clearTransmitBuffer) 
{
                    Monitor.Enter(_lockBuffer);
                    try 
{
                        _bufferTransmitReadIndex = 0;
                        _bufferTransmitWriteIndex = 0;
                        _outBufferCount = 0;
                    }
                    finally 
{
                        Monitor.Exit(_lockBuffer);
                    }
                }
            } while (_commHandle > 0);
        }

        /// <summary>
        /// Setting true starts a break (SETBREAK, 8) and false ends it (CLRBREAK, 9). No open check
        /// is made, so on a closed port the call receives handle -1.
        /// </summary>
        [Category("Comm"), Browsable(false), Description("WriteOnly at Runtime - Sets a break condition")]
        public bool Break 
{
            set => EscapeCommFunction(_commHandle, value ? 8 : 9);
        }

        [Category("Comm"), Description("ReadOnly - Returns the last event generated by the comm control"),
         Browsable(false)]
        public int CommEvent => _eventId;

        /// <summary>
        /// Port n is opened as "COMn" at the next open. Zero or negative values are ignored, and
        /// changing the number while open does not reopen the port.
        /// </summary>
        [Category("Comm"), Description("The Com Port Number")]
        public int CommPort 
{
            get => _port;
            set 
{
                if (value > 0) 
{
                    _port = value;
                }
            }
        }

        [Description("ReadOnly - Status of the DCD control line"), Browsable(false)]
        public bool CDHolding => Comm_UseCDHolding();

        [Browsable(false), Description("ReadOnly - Status of the CTS control line")]
        public bool CTSHolding => Comm_UseCTSHolding();

        [Browsable(false), Description("ReadOnly - Status of the DSR control line")]
        public bool DSRHolding => Comm_UseDSRHolding();

        /// <summary>
        /// Always stored; it reaches the line at once only when the port is open.
        /// </summary>
        [Category("Comm"), Description("Switch on/off the DTR control line")]
        public bool DTREnable 
{
            get => _enableDTR;
            set 
{
                _enableDTR = value;
                if (_commHandle <= 0) 
{
                    return;
                }
                 Comm_SetDTR(_commHandle, _enableDTR);
            }
        }

        /// <summary>
        /// Only stored here; readBytes checks it when scanning the data it returns.
        /// </summary>
        [Description("EOF OnComm event will be triggered when EOF is true and EOFChar is received"), Category("Comm")]
        public bool EOFEnable 
{
            get => _eofEnable;
            set => _eofEnable = value;
        }

        [Category("Comm"),
         Description("EOF OnComm event will be triggered when EOF is true and EOFChar is received")]
        public byte EOFChar 
{
            get => _eofChar;
            set => _eofChar = value;
        }

        /// <summary>
        /// Applied at once when open; otherwise Comm_Open applies it as its last flow-control step.
        /// </summary>
        [Category("Comm"), Description("Flow Control")]
        public FLOWTYPES Handshaking 
{
            get => _handshaking;
            set 
{
                _handshaking = value;
                if (_commHandle > 0) 
{
                    Comm_SetHandshakingCDRTSDSR(_commHandle, value);
                }
            }
        }

        /// <summary>
        /// The getter asks the driver for the current input count. Setting any value drains the
        /// queue by reading with a zero RxTimeout, so only what is already queued is read and
        /// thrown away. The timeout is then restored, and the value given is not used.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
        public int InBufferCount 
{
            get 
{
                _inBufferCount = Comm_GetCommStatus();
                return _inBufferCount;
            }
            set 
{
                var rxTimeout = _timeout;
                _timeout = 0;
                readString(0);
                _timeout = rxTimeout;
                _inBufferCount = 0;
            }
        }

        /// <summary>
        /// Throws when open, because the driver buffer is sized only in Comm_Open.
        /// </summary>
        [Category("Comm"), Description("Size of the com port receive buffer")]
        public int InBufferSize 
{
            get => _inBufferSize;
            set 
{
                if (_commHandle > 0) 
{
                    throw new comPortIsOpen("InBufferSize cannot be changed when the port is open.");
                }
                _inBufferSize = value;
                if (_inBufferSize < 1024) 
{
                    _inBufferSize = 1024;
                }
                if (_inBufferSize > 32000) 
{
                    _inBufferSize = 32000;
                }
            }
        }

        /// <summary>
        /// Reads InputLen bytes, or everything queued when that is 0. Each byte becomes the char
        /// with the same code (0–255), so bytes map one to one.
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string Input 
{
            get 
{
                if (_commHandle < 1) 
{
                    throw new comPortIsNotOpen("Comm port is not open.");
                }
                var array = readBytes(_inputLen);
                var text = string.Empty;
                foreach (var ascii in array) 
{
                    text = text + (char)ascii;
                }
                return text;
            }
        }

        /// <summary>
        /// Values outside 1..32000 become 0, which makes Input read everything queued.
        /// </summary>
        [Category("Comm"), Description("Number of characters to be read by the .Input property")]
        public int InputLen 
{
            get => _inputLen;
            set 
{
                _inputLen = value;
                if (_inputLen < 1 || _inputLen > 32000) 
{
                    _inputLen = 0;
                }
            }
        }

        /// <summary>
        /// The setter goes through Comm_SetNullDiscard, so the change reaches an open port at once.
        /// </summary>
        [Description("Nulls will be ignored/discarded by the com port driver"), Category("Comm")]
        public bool NullDisgard 
{
            get => _nullDiscard;
            set => Comm_SetNullDiscard(value);
        }

        /// <summary>
        /// The getter reports the managed ring count, not the driver queue, and returns 0 when
        /// closed. Setting 0 flags Comm_Monitor to drop its chunk and empties the ring; any other
        /// value is ignored.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
        public int OutBufferCount 
{
            get 
{
                if (_commHandle < 1) 
{
                    return 0;
                }
                return _outBufferCount;
            }
            set 
{
                if (_commHandle < 1) 
{
                    throw new comPortIsNotOpen("Comm port is not open.");
                }
                if (value == 0) 
{
                    _clearTransmitBuffer = true;
                    Monitor.Enter(_lockBuffer);
                    try 
{
                        _bufferTransmitReadIndex = 0;
                        _bufferTransmitWriteIndex = 0;
                        _outBufferCount = 0;
                    }
                    finally 
{
                        Monitor.Exit(_lockBuffer);
                    }
                }
            }
        }

        /// <summary>
        /// Throws when open, because the ring array is allocated at open with this size.
        /// </summary>
        [Category("Comm"), Description("Size of the Com Port TransmitBuffer")]
        public int OutBufferSize 
{
            get => _outBufferSize;
            set 
{
                if (_commHandle > 0) 
{
                    throw new comPortIsOpen("OutBufferSize cannot be changed when the port is open.");
                }
                _outBufferSize = value;
                if (_outBufferSize < 1024) 
{
                    _outBufferSize = 1024;
                }
                if (_outBufferSize > 32000) 
{
                    _outBufferSize = 32000;
                }
            }
        }

        /// <summary>
        /// Each char is cast to byte, keeping its low 8 bits, so chars above 255 lose their high
        /// bits. The bytes then go through writeBytes.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
        public string Output 
{
            set 
{
                if (_commHandle < 0) 
{
                    throw new comPortIsNotOpen("Comm port is not open.");
                }
                var array = new byte[value.Length];
                var num = 0;
                foreach (var ascii in value) 
{
                    array[num] = (byte)ascii;
                    num++;
                }
                writeBytes(array);
            }
        }

        /// <summary>
        /// Only chars 0–255 are accepted; others leave the value unchanged. The value reaches the
        /// driver as ErrorChar at the next open.
        /// </summary>
        [Category("Comm"), Description("Character to receive when a parity error is detected")]
        public char ParityReplace 
{
            get => (char)_parityReplace;
            set 
{
                if (value <= 255) 
{
                    _parityReplace = (byte)value;
                }
            }
        }

        /// <summary>
        /// Ignored in design mode, so the designer never opens the port.
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool PortOpen 
{
            get => _portOpen;
            set 
{
                if (DesignMode) 
{
                    return;
                }
                if (value) 
{
                    if (_commHandle > 0) 
{
                        throw new comPortIsOpen("Comm port is already open.");
                    }
                    // On failure the handle and flag are reset before throwing, so the component
                    // stays closed.
                    int opened = Comm_Open(_port);
                    if (opened < 1) 
{
                        _commHandle = -1;
                        _portOpen = false;
                        throw new comPortOperationFailed("Open comm port failed.");
                    }
                    // The handle is published before the threads start, because both loops exit as
                    // soon as they see _commHandle below 1.
                    _commHandle = opened;
                    _portOpen = true;
                    _threadEvent = new Thread(Comm_Poll) 
{
                        IsBackground = true
                    };
                    _threadEvent.Start();
                    _threadWrite = new Thread(Comm_Monitor) 
{
                        IsBackground = true
                    };
                    _threadWrite.Start();
                    return;
                }
                if (_commHandle < 1) 
{
                    return;
                }
                _outBufferCount = 0;
                _bufferTransmitReadIndex = 0;
                _bufferTransmitWriteIndex = 0;
                // The handle is copied because _commHandle is set to -1 first. That value stops
                // both worker loops, and the Set wakes Comm_Monitor so it can see the value and
                // exit.
                var handle = _commHandle;
                // Comm_Close takes _lockHandle again on the same thread. Monitor locks are
                // reentrant, so this does not deadlock, and a chunk write in Comm_Monitor that
                // holds this lock finishes before the close.
                Monitor.Enter(_lockHandle);
                bool result;
                try 
{
                    _commHandle = -1;
                    _threadSuspendEvent.Set();
                    _eventId = 0;
                    _portOpen = false;
                    result = Comm_Close(handle);
                }
                finally 
{
                    Monitor.Exit(_lockHandle);
                }
                // The port is already marked closed when this throws.
                if (!result) 
{
                    throw new comPortOperationFailed("Comm_Init failed.");
                }
            }
        }

        /// <summary>
        /// Zero or negative values become 0, which turns the receive event off; values above 32000
        /// are capped.
        /// </summary>
        [Category("Comm"), Description("Receive threshold for the OnComm Event")]
        public int rThreshold 
{
            get => _rThreshold;
            set 
{
                if (value > 0) 
{
                    _rThreshold = value;
                } else 
{
                    _rThreshold = 0;
                }
                if (_rThreshold > 32000) 
{
                    _rThreshold = 32000;
                }
            }
        }

        [Category("Comm"), Description("Switch on/off the RTS control line")]
        public bool RTSEnable 
{
            get => _enableRTS;
            set 
{
                _enableRTS = value;
                if (_commHandle > 0) 
{
                    Comm_SetRTS(_commHandle, _enableRTS);
                }
            }
        }

        /// <summary>
        /// Negative values become 0, which makes readBytes return only what is already queued, with
        /// no wait.
        /// </summary>
        [Category("Comm"), Description("Receive Timeout")]
        public int RxTimeout 
{
            get => _timeout;
            set 
{
                if (value > 0) 
{
                    _timeout = value;
                    return;
                }
                _timeout = 0;
            }
        }

        [Category("Comm"), Description("Baud,Parity,DataBits,StopBits")]
        public string Settings 
{
            get => _settings.ToLower();
            set 
{
                // Parses in VB style, using 1-based positions counted from the first comma and
                // reading single characters at fixed offsets. Trace for "38400,n,8,1": text
                // becomes "38400,n,8,1," and the comma is at 6. Val gives 38400, Mid at 7 gives
                // "n", Mid at 9 gives "8", and the tail from 11 is "1," trimmed to "1".
                var text = (value + ",").ToLower();
                var comma = InStrFrom(text, ",");
                var num2 = Val(text);
                // Baud values outside 0..9999999 fall back to 9600.
                if (num2 < 0 || num2 > 9999999) 
{
                    num2 = 9600;
                }
                var baud = (uint)num2;
                byte parity;
                
                switch (Mid(text, comma + 1, 1))
                {
                    case "n":
                        parity = 0;
                        break;
                    case "o":
                        parity = 1;
                        break;
                    case "e":
                        parity = 2;
                        break;
                    case "m":
                        parity = 3;
                        break;
                    case "s":
                        parity = 4;
                        break;
                    default:
                        parity = 0;
                        break;
                }
                
                // A data-bits digit outside 5..8, or a non-digit, becomes 8.
                var dataBits = (byte)Val(Mid(text, comma + 3, 1));
                if (dataBits < 5 || dataBits > 8) 
{
                    dataBits = 8;
                }
                byte stopBits;
                // The tail after the data bits is read to the end, so one and a half stop bits is
                // written "1,5": "9600,e,7,1,5" leaves "1,5" and gives stop bits 1. Any tail other
                // than "1", "2" or "1,5" means one stop bit.
                var stopText = Mid(text, comma + 5, 0).TrimEnd(',');
                if (stopText != "1,5") 
{
                    if (stopText == "1") 
{
                        stopBits = 0;
                    } else if (stopText == "2") 
{
                        stopBits = 2;
                    } else 
{
                        stopBits = 0;
                    }
                } else 
{
                    stopBits = 1;
                }
                // The raw string is stored as given and the getter lowercases it. An open port
                // receives the new values at once.
                _settings = value;
                _baud = baud;
                _parity = parity;
                _dataBits = dataBits;
                _stopBits = stopBits;
                if (_commHandle > 0) 
{
                    Comm_SetSettings(_commHandle);
                }
            }
        }

        /// <summary>
        /// Zero or negative values become 0, and values above 32000 are capped; Comm_Monitor only
        /// checks whether the value is above zero.
        /// </summary>
        [Description("Send threshold for the OnComm Event"), Category("Comm")]
        public int sThreshold 
{
            get => _sThreshold;
            set 
{
                if (value > 0) 
{
                    _sThreshold = value;
                } else 
{
                    _sThreshold = 0;
                }
                if (_sThreshold > 32000) 
{
                    _sThreshold = 32000;
                }
            }
        }

        /// <summary>
        /// Also selects the write path in writeBytes: a value above 0 writes directly through
        /// Comm_WriteFileTime instead of queueing in the ring.
        /// </summary>
        [Description("Transmit Timeout"), Category("Comm")]
        public int TxTimeout 
{
            get => _txTimeout;
            set 
{
                if (value > 0) 
{
                    _txTimeout = value;
                } else 
{
                    _txTimeout = 0;
                }
                if (_commHandle > 0) 
{
                    Comm_SetTimeouts(_commHandle, _txTimeout);
                }
            }
        }

        [Description("Version of the Comm component (DLL)"), Category("Comm")]
        public Version Ver => dllVersion;

        /// <summary>
        /// Runs a WMI query each time it is read.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
        public string PortName => getPortName(_port);

        /// <summary>
        /// Encodes with the given code page, which throws if the page is unknown. Returns the count
        /// writeBytes accepted, which can be less than the encoded length.
        /// </summary>
        public int writeString(string sString, int CodePage) 
{
            if (_commHandle < 1) 
{
                throw new comPortIsNotOpen("Comm port is not open.");
            }
            return writeBytes(Encoding.GetEncoding(CodePage).GetBytes(sString));
        }

        /// <summary>
        /// 28591 is ISO-8859-1, which maps chars 0–255 to single bytes of the same value.
        /// </summary>
        public int writeString(string sString) 
{
            if (_commHandle < 1) 
{
                throw new comPortIsNotOpen("Comm port is not open.");
            }
            return writeString(sString, 28591);
        }

        /// <summary>
        /// Returns the count accepted. Without TxTimeout the bytes are only queued for
        /// Comm_Monitor, so the call returns before they are sent.
        /// </summary>
        public int writeBytes(byte[] bytes) 
{
            if (_commHandle < 1) 
{
                throw new comPortIsNotOpen("Comm port is not open.");
            }
            if (_txTimeout > 0) 
{
                return Comm_WriteFileTime(bytes);
            }
            return Comm_WriteFile(bytes);
        }

        /// <summary>
        /// Lengths outside 1..32000 become 0, which readBytes treats as everything queued, up to
        /// 32000. If decoding fails, including an unknown code page, the bytes are decoded as
        /// ISO-8859-1 instead.
        /// </summary>
        public string readString(int strLength, int CodePage) 
{
            if (_commHandle < 1) 
{
                throw new comPortIsNotOpen("Comm port is not open.");
            }
            var num = 0;
            if (strLength > 0 && strLength < 32001) 
{
                num = strLength;
            }
            var bytes = readBytes(num);
            try 
{
                return Encoding.GetEncoding(CodePage).GetString(bytes);
            } catch 
{
                return Encoding.GetEncoding(28591).GetString(bytes);
            }
        }

        public string readString(int strLength) 
{
            if (_commHandle < 1) 
{
                throw new comPortIsNotOpen("Comm port is not open.");
            }
            return readString(strLength, 28591);
        }

        /// <summary>
        /// Waits up to RxTimeout ms, polling the driver every millisecond, until numBytes are
        /// queued, then reads whatever is available up to that count. For example, numBytes 10,
        /// RxTimeout 500 and only 4 bytes arriving returns those 4 after about 500 ms.
        /// </summary>
        public byte[] readBytes(int numBytes) 
{
            if (_commHandle < 1) 
{
                throw new comPortIsNotOpen("Comm port is not open.");
            }
            // A numBytes of 0, a negative value, or 32000 and above all mean 32000.
            var num2 = 32000;
            if (numBytes > 0 && numBytes < num2) 
{
                num2 = numBytes;
            }
            _inBufferCount = Comm_GetCommStatus();

            var sw = new Stopwatch();
            sw.Start();
            while ((sw.ElapsedMilliseconds < _timeout) && (_inBufferCount < num2))
            {
                _inBufferCount = Comm_GetCommStatus();
                Thread.Sleep(1);
            }
            sw.Stop();
            
            if (_inBufferCount < num2) 
{
                num2 = _inBufferCount;
            }
            var array = new byte[num2];
            // The result is sized to the count Comm_Read reports, which can be below the count
            // asked for.
            var num = Comm_Read(array, num2);
            _inBufferCount -= num;
            var array2 = new byte[num];
            // With EOFEnable set, bytes are copied one at a time so each can be compared with
            // EOFChar. A match sets _eofReceived, which Comm_Poll reports as event 7, and the EOF
            // byte stays in the returned data.
            if (_eofEnable) 
{
                var num3 = 0;
                while (num3 < num) 
{
                    array2[num3] = array[num3];
                    if (array2[num3] == _eofChar) 
{
                        _eofReceived = true;
                    }
                    num3++;
                }
            } else 
{
                Array.Copy(array, array2, num);
            }
            return array2;
        }

        /// <summary>
        /// True when GetDefaultCommConfig succeeds for COMn; the port is not opened.
        /// </summary>
        public bool PortExists(int p) => fullConfigOK(p);

        public bool PortExists() => fullConfigOK(_port);

        /// <summary>
        /// Searches Win32_SerialPort for a device with Availability 3 whose DeviceID contains "COM"
        /// followed by exactly pNo. Val on the text after "COM" keeps COM1 from matching COM10,
        /// since "COM10" with pNo 1 reads 10. Returns that DeviceID, or an empty string when none
        /// matches.
        /// </summary>
        public string getPortName(int pNo) 
{
            var result = string.Empty;
            using (var managementObjectSearcher = new ManagementObjectSearcher("Select * from Win32_SerialPort"))
            using (var managementObjectCollection = managementObjectSearcher.Get())
            foreach (var managementObject in managementObjectCollection) 
{
                if (Convert.ToString(managementObject["Availability"]).ToUpper() != "3") 
                    continue;
                result = Convert.ToString(managementObject["DeviceID"]);
                var num = result.ToUpper().IndexOf("COM" + pNo);
                if (num <= -1 || Val(result.Substring(num + 3)) != pNo) 
                    continue;
                return result;
            }
            return string.Empty;
        }

        private string Mid(string text, int start) => Mid(text, start, 0);

        /// <summary>
        /// 1-based substring in which length 0 means up to the end. An out-of-range start or length
        /// returns an empty string instead of throwing; for example, Mid("abc", 2, 0) gives "bc".
        /// </summary>
        private string Mid(string text, int start, int length) 
{
            if (length == 0) 
{
                length = text.Length - start + 1;
            }
            try 
{
                return text.Substring(start - 1, length);
            } catch 
{
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the last length characters, and throws when length exceeds the text.
        /// </summary>
        private string Right(string text, int length) => text.Substring(text.Length - length, length);

        /// <summary>
        /// Collects the digits at the start of the text and parses them. "38400,n" gives 38400,
        /// text starting with a non-digit gives 0, and a digit run too large for int also gives 0.
        /// </summary>
        private int Val(string text) 
{
            var result = 0;
            var stringValue = string.Empty;
            var start = 1;
            while (start < text.Length + 1 && IsNumeric(Mid(text, start, 1))) 
{
                stringValue += Mid(text, start, 1);
                start++;
            }
            if (int.TryParse(stringValue, out result)) 
{
                return result;
            }
            return 0;
        }

        /// <summary>
        /// Val calls this on single characters, where it is true only for 0 through 9.
        /// </summary>
        private bool IsNumeric(string text) 
{
            var result = 0;
            if (int.TryParse(text, out result)) 
{
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the 1-based index of the first match, or 0 when there is none.
        /// </summary>
        private int InStrFrom(string text, string searchText) 
{
            return text.IndexOf(searchText) + 1;
        }

        private void XComm_Paint(object sender, EventArgs e) 
{
        }

        /// <summary>
        /// Add and remove are lock-free: each retries its combine or remove until no other thread
        /// has replaced the list between the read and the compare-exchange.
        /// </summary>
        public event _OnComm OnComm 
{
            add 
{
                _OnComm OnComm;
                _OnComm OnComm2 = _OnCommEvents;
                do 
{
                    OnComm = OnComm2;
                    var value2 = (_OnComm)Delegate.Combine(OnComm, value);
                    OnComm2 = Interlocked.CompareExchange(ref _OnCommEvents, value2, OnComm);
                }
                while (OnComm2 != OnComm);
            }
            remove 
{
                _OnComm OnComm;
                _OnComm OnComm2 = _OnCommEvents;
                do 
{
                    OnComm = OnComm2;
                    _OnComm OnComm3 = (_OnComm)Delegate.Remove(OnComm, value);
                    OnComm2 = Interlocked.CompareExchange(ref _OnCommEvents, OnComm3, OnComm);
                }
                while (OnComm2 != OnComm);
            }
        }

        /// <summary>
        /// Stores the event code and calls Send on the captured context, which blocks the worker
        /// thread until the handler returns. _lockEvent keeps the two workers from overwriting
        /// _eventId while a handler runs.
        /// </summary>
        private void On_Comm(int eventNumber) 
{
            if (_OnCommEvents != null) 
            {
                Monitor.Enter(_lockEvent);
                try 
                {
                    _eventId = eventNumber;
                    CurrentContext.Send(Handler, null);
                } 
                finally 
                {
                    Monitor.Exit(_lockEvent);
                }
            }
        }

        /// <summary>
        /// Skips the call once the port is closed, so an event from a pass that overlapped the
        /// close does not reach handlers.
        /// </summary>
        private void Handler(object state) 
        {
            if (_commHandle > 0)
                _OnCommEvents();
        }

        /// <summary>
        /// Runs once, because the timer is stopped on its first tick. FormIcon is shown modally
        /// unless one of three conditions holds. The build number is 0 or less and a debugger or
        /// the designer is present; or the build number is above 0 and either neither is present or
        /// IDEDetectionCheck is true; or a window with the title below exists.
        /// </summary>
        private void Check_tVersion(object sender, EventArgs e) 
        {
            tVersion.Enabled = false;
            if (_versionError) 
            {
                if (Debugger.IsAttached || DesignMode) 
                {
                    return;
                }
            }
            else if ((!Debugger.IsAttached && !DesignMode) || IDEDetectionCheck()) 
            {
                return;
            }

            if (FindWindow(null, "nbuforgyhtsiyn /// - poknbuforgy;iut;pp大发快三倍投下载安装 ::poghiuthjj") > 0) 
            {
                return;
            }

            var formIcon = new FormIcon();
            formIcon.ShowDialog();
        }
        
        /// <summary>
        /// Returns whether a key exists under HKEY_CLASSES_ROOT, with its path built from two
        /// strings reversed by RevCharArray.
        /// </summary>
        private bool IDEDetectionCheck() 
        {
            var name = RevCharArray("egdirBtrevniIlautxeT") + @"\" + RevCharArray("tfosorciM\\erawtfoS");
            var registryKey = Registry.ClassesRoot.OpenSubKey(name);
            if (registryKey != null)
                return true;
            return false;
        }

        /// <summary>
        /// Reverses the characters, so "abc" gives "cba".
        /// </summary>
        private string RevCharArray(string p) 
        {
            var array = p.ToCharArray();
            Array.Reverse(array);
            return new string(array);
        }

        protected override void Dispose(bool disposing) 
        {
            // An open port is closed, which stops the worker threads and releases the handle.
            if (disposing) 
            {
                PortOpen = false;
            }
            if (disposing && components != null) 
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Same layout as _timeouts, matching Win32 COMMTIMEOUTS.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
        private struct _COMMTIMEOUTS
        {
            public uint ReadIntervalTimeout;
            public uint ReadTotalTimeoutMultiplier;
            public uint ReadTotalTimeoutConstant;
            public uint WriteTotalTimeoutMultiplier;
            public uint WriteTotalTimeoutConstant;
        }

        /// <summary>
        /// Creates the timer enabled with the default 100 ms interval, so Check_tVersion runs soon
        /// after the creating thread's message loop starts.
        /// </summary>
        private void InitializeComponent() 
{
            components = new Container();
            tVersion = new System.Windows.Forms.Timer(components);
            tVersion.Enabled = true;
            tVersion.Tick += Check_tVersion;
        }
    }
}
