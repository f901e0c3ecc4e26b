/*
 * Talks over a serial port to a bootloader on a mainboard to read, erase and write its flash,
 * EEPROM and configuration memory, and parses Intel HEX files into a memory map for writing. Each
 * operation builds a frame: STX, a command byte, a little-endian address and count, a CRC-16
 * (CCITT, zero initial value) over the unescaped payload, then ETX, with DLE inserted before any
 * byte equal to STX, ETX or DLE. Frames go into a shared queue, and SendNextCommand sends one at a
 * time. The reply handler stores the data and then calls SendNextCommand again, which is how a
 * batch drains. initProgrammUpdate must succeed first, because the bootloader-info reply sets the
 * flash size that writing and the reset-vector patch rely on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO.Ports;
using System.IO;
using PF_Update;
using PF_Update_Base;
using System.ComponentModel;
using System.Globalization;

namespace PF3_Update
{
    /// <summary>
    /// Holds four address-to-byte memory maps: flash read back from the board, flash parsed from
    /// the hex file, EEPROM and configuration. It also holds the command queue and the single
    /// command currently awaiting a reply. Property setters raise PropertyChanged so a bound UI can
    /// follow the connection and the firmware versions.
    /// </summary>
    public class PfUpdate : IDisposable, INotifyPropertyChanged
    {
 
         /// <summary>
         /// Frame delimiters. Any payload, address, count or CRC byte equal to one of these three
         /// values is sent with DLE in front of it.
         /// </summary>
         private const byte STX = 0x0F;
        private const byte ETX = 0x04;
        /// <summary>
        /// Escape byte. It is also used as a command code, which is why the EEPROM read command
        /// 0x05 goes out as DLE 0x05.
        /// </summary>
        private const byte DLE = 0x05;
        /// <summary>
        /// Flash contents read back from the board, keyed by byte address. WriteCompleteFlash
        /// compares it with _MemFile to decide which blocks to rewrite.
        /// </summary>
        private Dictionary<int, byte> _MemFlash;
        /// <summary>
        /// Flash image from the hex file. OpenHexFile replaces it, and ProcHexFile fills it and
        /// patches its first four bytes.
        /// </summary>
        private Dictionary<int, byte> _MemFile;
        private Dictionary<int, byte> _MemEEprom;
        private Dictionary<int, byte> _MemConfig;
        /// <summary>
        /// Block index to "differs from file" flag, rebuilt by each WriteCompleteFlash call.
        /// </summary>
        private Dictionary<int, bool> _writeBlock;

        /// <summary>
        /// Highest flash address prefilled and read by ReadDeviceFlashMemory, 0x1FFFF, so 131072
        /// bytes.
        /// </summary>
        private const int MaxAdd = 131071;
        public delegate void delNewFrame(CommandType LastCommand,byte[] frameData);
        public event EventHandler<NewFrameEventArgs> evNewFrame;
        public event EventHandler<NewFrameEventArgs> evNewMemPart;
        public delegate void delLastCommand(string lastCommand, int No);
        public event EventHandler<LastCommandEventArgs> evLastCommand;
		public delegate void delProgress(double pos,double max);
		public event EventHandler<ProgressEventArgs> evProgress;
        public event EventHandler evPortClosed;
        public event EventHandler evNewBlockInfo;
        public event EventHandler evNewMainboardData;
        public event EventHandler<LastCommandEventArgs> evSendRun;
        
        /// <summary>
        /// Flash block size in bytes, used for erase, write and comparison.
        /// </summary>
        private readonly int _blkLen = 128;
        /// <summary>
        /// Only the first byte, STX, is used during the sync loop. The whole five-byte array is
        /// then sent as the bootloader-info command.
        /// </summary>
        readonly byte[] cmdGetBootLoaderInfo = {STX, 0, 0, 0, ETX };
        private string _BlVersion = "";
        private string _PicType="";
        private int _bootLoaderstart = 0;
		/// <summary>
		/// Upper address bits from the last type-04 hex record, already shifted left by 16. As a
		/// field it keeps its value between ProcHexFile calls.
		/// </summary>
		private int _HexAddHigh=0;
		/// <summary>
		/// Number of commands in the current batch, set when a batch is queued. Its int.MaxValue
		/// default keeps progress near zero before any batch.
		/// </summary>
		private int _MaxProgress = int.MaxValue;
        private bool _PfFound = false;
        private MnExtendedSerialPort _com = new MnExtendedSerialPort();
        private Queue<cBlCommand> _CommandQueue = new Queue<cBlCommand>();
        /// <summary>
        /// Command in flight. It is null when idle, and the receive handler only reads bytes while
        /// it is set.
        /// </summary>
        private cBlCommand _cmd = null;
        private PfInfo _pfInfo = null;
        private int _ReadByte = 0;

        private int _commandCnt = 0;
        private int _swMajorFile = -1;
        private int _swMinorFile = -1;
        private int _swBuildFile = -1;
        private PfType _swFirmwareType = PfType.nD;
        private bool _isBusy = false;
        private int _isTest = 0;
        
        
        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="Portname">Portname of BL-Device (RS232-Stick or similar)</param>
        public PfUpdate(string Portname)
        {
            // The name is taken only if the system lists that port. Otherwise the SerialPort
            // default name remains.
            if(SerialPort.GetPortNames().Contains(Portname))
                _com.PortName = Portname;
            
            // The baud rate is used as written. initSetting briefly switches to 19200 and then
            // restores this value.
            _com.ReadBufferSize = 64000;
            _com.BaudRate = 115000;
            _com.DataBits = 8;
            _com.Parity = Parity.None;
            _com.StopBits = StopBits.One;
            
            _com.ErrorReceived += new SerialErrorReceivedEventHandler(_com_ErrorReceived);
            _com.DataReceived += new SerialDataReceivedEventHandler(_com_DataReceived);
            
            PfInfo = new PfInfo();
            // Both flash maps start as 0x1FFFF+1 entries of 0xFF, the erased-flash value. The
            // bootloader-info reply later rebuilds _MemFlash up to the bootloader start.
            _MemFlash = new Dictionary<int, byte>();
            _MemFile = new Dictionary<int, byte>();
            ////prefill Flash memory
            for (int i = 0; i <= MaxAdd; i++)
            {
                _MemFlash.Add(i, 0xff);
                _MemFile.Add(i, 0xff);
            }
            _MemEEprom = new Dictionary<int, byte>();
            // The loop bound is inclusive, so the EEPROM map holds 1025 entries, 0 to 0x400.
            // SaveEEpromMem writes from index 0.
            for (int i = 0; i <= 0x400;i++ )
            {
                _MemEEprom.Add(i, 0xff);
            }
            _MemConfig = new Dictionary<int, byte>();
            _writeBlock = new Dictionary<int, bool>();
            
        }
        /// <summary>
        /// change portname
        /// </summary>
        /// <param name="Portname">new name of port</param>
        public void SetPortName(string Portname)
        {
            // The port is closed before renaming, because SerialPort does not allow changing
            // PortName while open.
            if (_com.IsOpen)
                _com.Close();
            // A null name keeps the old port name, but the change notification is still raised.
            if (Portname != null)
            {
                _com.PortName = Portname;
                PfInfo.Portname = Portname;
            }
            SendPropertyChanged("ComPortName");
        }

        /// <summary>
        /// Information about the found LORVINOR-Board
        /// </summary>
        public PfInfo PfInfo
        {
            get { return _pfInfo; }
            set
            {
                _pfInfo = value;
                if (_pfInfo != null)
                {
                    // evNewBlockInfo is raised with PfInfo.OBinfo as its sender, not this object.
                    if (evNewBlockInfo != null)
                        evNewBlockInfo(PfInfo.OBinfo,new EventArgs());
                    if (evNewMainboardData != null)
                        evNewMainboardData(this, new EventArgs());
                    if (!string.IsNullOrEmpty(_pfInfo.Portname))
                        _com.PortName = _pfInfo.Portname;
                }
                SendPropertyChanged("PfInfo");
            }
        }

        /// <summary>
        /// searching for a   PF3-Device in all com-Ports
        /// </summary>
        /// <returns>true if PF3 was founf</returns>
        public bool FindPF()
        {
            // Clears every board-related value before the search, so a failed search leaves no
            // stale version or bootloader data.
            BlVersion = "";
            PfInfo.MBinfo.SwMajor = -1;
            PfInfo.MBinfo.SWMinor = -1;
            PfInfo.MBinfo.SWBuild = -1;
            PfFound = false;
            bool rVal = false;
            if (_com.IsOpen)
                _com.Close();
            // The type is set to PfType.nF before PfInfo.SearchPF3. Afterwards any type other than
            // PfType.nD counts as found.
            PfInfo.PfTyp = PfType.nF;
            PfInfo.SearchPF3(PfInfo);

            if (PfInfo.PfTyp != PfType.nD)
            {
                rVal = true;
                PfFound = true;
            }
            return rVal;
        }
        /// <summary>
        /// close communication to LORVINOR-Mainboard
        /// </summary>
        public void Close()
        {
            _com.Close();
            if (evPortClosed != null)
                evPortClosed(this, new EventArgs());
        }
        /// <summary>
        /// Synchronize with integrated BL in MB and Opens com-Port for further actions
        /// </summary>
        /// <returns>True if communication could be synchronized</returns>
        public bool initProgrammUpdate()
        {
            // Upper bound on sync attempts. Each attempt writes one byte and checks once for a
            // reply.
            int timeout = 3200;
            int ch;
            cBlCommand cmd;
            
            if (_com.IsOpen==false)
                _com.PortName=PfInfo.Portname;
            if (_com.IsOpen == false)
                _com.Open();
            // Holds a break condition on the line for one second before the sync loop starts
            // probing for the bootloader.
            _com.BreakState = true;
            Thread.Sleep(1000);
            _com.BreakState = false;
            _com.DiscardInBuffer();
            _com.DiscardOutBuffer();
            // Writes a single STX per pass until the board answers with STX. Buffers are flushed
            // each pass so stale bytes are not taken as the answer.
            while (timeout > 0)
            {
                timeout--;
                // Only the first byte of cmdGetBootLoaderInfo, STX, is written here, not the whole
                // frame.
                _com.Write(cmdGetBootLoaderInfo,0,1);
                if (_com.BytesToRead > 0)
                {
                    ch = _com.ReadByte();
                    if (ch == STX)
                    {
                        _com.DiscardInBuffer();
                        _com.DiscardOutBuffer();
                        break;
                    }
                }
                _com.DiscardInBuffer();
                _com.DiscardOutBuffer();
            }
            _com.DiscardInBuffer();
            _com.DiscardOutBuffer();
            // When the attempts run out, the port is closed and false is returned, and nothing is
            // queued.
            if (timeout == 0)
            {
                _com.Close();
                return false;
            }   
            // After sync the full bootloader-info frame is queued and sent. Its reply, handled in
            // _cmd_evCommandReady, sets _bootLoaderstart, the PIC type and BlVersion, and queues
            // ReadDeviceID.
            Thread.Sleep(50);
            cmd = new cBlCommand(CommandType.GetBootloaderInfo);
            cmd.CmdArr = cmdGetBootLoaderInfo;
            lock (_CommandQueue) _CommandQueue.Enqueue(cmd);
            SendNextCommand();
            
            return true;
        }

        /// <summary>
        /// CommandQueue for serial communication
        /// </summary>
        public Queue<cBlCommand> CommandQueue { get { return _CommandQueue; } }
        /// <summary>
        /// type of Pic which is used in actual mainboard (PIC18)
        /// </summary>
        public string PicType { get { return _PicType; } }
        /// <summary>
        /// Memory map from hex-file
        /// </summary>
        public Dictionary<int, byte> MemFile { get { return _MemFile; } }
        /// <summary>
        /// memory map from LORVINOR-Board
        /// </summary>
        public Dictionary<int, byte> MemFlash{ get { return _MemFlash; } }
        /// <summary>
        /// EEPROM-Data
        /// </summary>
        public Dictionary<int, byte> MemEEprom { get { return _MemEEprom; } }
        /// <summary>
        /// deviceconfiguration
        /// </summary>
        public Dictionary<int, byte> MemConfig { get { return _MemConfig; } }
        /// <summary>
        /// version of integrated BL
        /// </summary>
        public string BlVersion 
        { 
            get { return _BlVersion; }
            private set
            {
                _BlVersion = value;
                SendPropertyChanged("BlVersion");
            }
        }
        /// <summary>
        /// major-version of firmware in hex-file
        /// </summary>
        public int SwMajorFile { get { return _swMajorFile; } set
        {
            _swMajorFile = value;
            SendPropertyChanged("SwMajorFile");
        } }
        
        /// <summary>
        /// minor-version of firmware in hex-file
        /// </summary>
        public int SwMinorFile { get { return _swMinorFile; } set
        {
            _swMinorFile = value;
            SendPropertyChanged("SwMinorFile");
        } }
        /// <summary>
        /// build-version of firmware in hex-file
        /// </summary>
        public int SwBuildFile { get { return _swBuildFile; } set
        {
            _swBuildFile = value;
            SendPropertyChanged("SwBuildFile");
        } }
        /// <summary>
        /// Firmaware is Testfirmware read from hex-file
        /// </summary>
        public int IsTest
        {
            get { return _isTest; }
            set
            {
                _isTest = value;
                SendPropertyChanged("IsTest");
            }
        }
        /// <summary>
        /// Programm is busy in execution of a serial command
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            private set
            {
                _isBusy = value;
                SendPropertyChanged("IsBusy");
                SendPropertyChanged("IsNotBusy");
            }
        }
        /// <summary>
        /// revers of IsBusy
        /// </summary>
        public bool IsNotBusy
        {
            get { return !_isBusy; }
        }
        /// <summary>
        /// Name of connected Port e.g. com-port
        /// </summary>
        public string ComPortName
        { get { return _com.PortName; } }
        /// <summary>
        /// LORVINOR-Mainboard found and connected
        /// </summary>
        public bool PfFound
        {
            get { return _PfFound; }
            private set
            {
                _PfFound = value;
                SendPropertyChanged("PfFound");
            }
        }
        /// <summary>
        /// Typ of Software in Hex-file
        /// </summary>
        public PfType SwFirmwareType
        {
            get { return _swFirmwareType; }
            private set
            {
                _swFirmwareType = value;
                SendPropertyChanged("SwFirmwareType");
            }
        }
        /// <summary>
        /// unused event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _com_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
        }

/// <summary>
/// raises after data is available in com-Port input buffer
/// </summary>
/// <param name="sender"></param>
/// <param name="e"></param>
        private void _com_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Bytes are read only while a command is current: before that, the sync loop in
            // initProgrammUpdate is the only reader of the port.
            while (_cmd != null && _com.IsOpen && _com.BytesToRead > 0)
            {
                try
                {
                    // Each byte is passed to the current command, which collects its own reply.
                    // _cmd is checked again because RunApp or SendNextCommand may set it to null
                    // between reads.
                    _ReadByte = _com.ReadByte();
                    if(_cmd != null )
                        _cmd.AddByte((byte)_ReadByte);
                }
                catch(Exception)
                {
                }
            }
        }

        /// <summary>
        /// Runs when a command reports its reply ready. It stores the data by command type and then
        /// calls SendNextCommand. That call is what moves the queue on, so a queued batch drains
        /// one reply at a time.
        /// </summary>
        private void _cmd_evCommandReady(object sender, EventArgs e)
        {
            cBlCommand cmd = sender as cBlCommand;
            if (cmd != null)
            {
                switch (cmd.CmdTyp)
                {
                    // Flash read replies are saved into _MemFlash at the address taken from the
                    // sent command.
                    case CommandType.ReadFlaschMemory:
                        SaveMemBlock(cmd);
                        if (evNewMemPart != null)
                            evNewMemPart(this, new NewFrameEventArgs() { LastCommand = cmd.CmdTyp, frameData = cmd.GetData() });
                        break;
                    case CommandType.ReadEEpromMemory:
                        SaveEEpromMem(cmd);
                        if (evNewMemPart != null)
                            evNewMemPart(this, new NewFrameEventArgs() { LastCommand = cmd.CmdTyp, frameData = cmd.GetData() });
                        break;
                    // The bootloader-info reply gives the bootloader start address in bytes 7 to
                    // 9, low byte first. For example, bytes 00 E0 01 give 0x01E000.
                    case CommandType.GetBootloaderInfo:
                        byte[] frame = cmd.GetData();
                        _bootLoaderstart = frame[9] << 16;
						_bootLoaderstart += frame[8] << 8;
						_bootLoaderstart += frame[7];
                        // _MemFlash is rebuilt to cover only addresses below the bootloader start,
                        // all 0xFF. Addresses above it are dropped, so WriteCompleteFlash never
                        // compares them.
                        _MemFlash.Clear();
						for (int i = 0; i < _bootLoaderstart; i++)
						     _MemFlash.Add(i, 0xff);
                        // Bit 2 of byte 6 selects the "PIC18" label. Any other value gives "???".
                        if ((frame[6] & 4) == 4)
                            _PicType = "PIC18";
						else
						    _PicType = "???";
						if (evNewFrame != null)
						    evNewFrame(this, new NewFrameEventArgs() { LastCommand = cmd.CmdTyp, frameData = frame });
						// ReadDeviceID is queued here, and one of the SendNextCommand calls sends
						// it once this command counts as complete. BlVersion is byte 3, a dot,
						// then byte 4 with two digits, so 1 and 5 give "1.05".
						ReadDeviceID();
// ReSharper disable once AssignNullToNotNullAttribute
				        BlVersion = frame[3].ToString(CultureInfo.InvariantCulture) + "." + frame[4].ToString("00",CultureInfo.InvariantCulture);
				        break;
                    case CommandType.ReadConfigMemory:
                        SaveConfigMem(cmd);
                        if (evNewMemPart != null)
                            evNewMemPart(this, new NewFrameEventArgs() { LastCommand = cmd.CmdTyp, frameData = cmd.GetData() });
                        break;
                    case CommandType.EraseFlashMemory:
                        break;
                    case CommandType.ReadFlashCRC:
                        break;
                    case CommandType.WriteFlashMemory:
                        break;
					default:
					    if (evNewFrame != null)
					        evNewFrame(this, new NewFrameEventArgs() { LastCommand = cmd.CmdTyp, frameData = cmd.GetData() });
					    break;
                }
                // delay
                Thread.Sleep(10);
                // The 10 ms pause comes before the next frame is sent. It runs for every reply
                // type, including the ones with nothing to store.
                SendNextCommand();
            }
        }
        /// <summary>
        /// Read a memory block (128 Bytes) from targed/mainboard
        /// </summary>
        /// <param name="memBlock">Command that was sent to mainboard</param>
        private void SaveMemBlock(cBlCommand memBlock)
        {
            try
            {
                // The address is read from the sent command, not the reply. DeMaskBLData is
                // applied to CmdArr, and indexes 2 to 4 are used as the address.
                byte[] data = cBlCommand.DeMaskBLData(memBlock.CmdArr, memBlock.CmdArr.Length);
                // Assembles the 24-bit start address low byte first. For example, 80 0F 00 gives
                // 0x000F80.
                int add = data[2] + (data[3] << 8) + (data[4] << 16);
                byte[] frame = memBlock.GetData();
                // Skips the first byte and the last three bytes of the reply data. Each byte in
                // between goes into consecutive flash addresses. An index outside the map throws,
                // and the empty catch drops the rest of the block.
                for (int j = 1; j < frame.Length - 3; j++)
                {
                    _MemFlash[add] = frame[j];
                    add++;
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// readback eeprom content
        /// </summary>
        /// <param name="EEproromData">Sent command</param>
        private void SaveEEpromMem(cBlCommand EEproromData)
        {
            try
            {
                // EEPROM bytes are always stored from index 0, whatever start address was
                // requested, so only a read starting at 0 lines up with the map.
                byte[] frame = EEproromData.GetData();
                for (int j = 1; j < frame.Length - 3; j++)
                {
                    _MemEEprom[j - 1] = frame[j];
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// read back configuration from mainboard
        /// </summary>
        /// <param name="ConfigData"></param>
        private void SaveConfigMem(cBlCommand ConfigData)
        {
            // Same address handling as SaveMemBlock. Unlike flash, the config map starts empty, so
            // unseen addresses are added rather than overwritten.
            byte[] data = cBlCommand.DeMaskBLData(ConfigData.CmdArr, ConfigData.CmdArr.Length);
            int add = data[2] + (data[3] << 8) + (data[4] << 16);
            byte[] frame = ConfigData.GetData();
            for (int j = 1; j < frame.Length - 3; j++)
            {
                // ReadDeviceID replies also come through here, because that command is tagged
                // ReadConfigMemory. Its two bytes are stored at 0x3FFFFE and 0x3FFFFF.
                if (_MemConfig.ContainsKey(add))
                    _MemConfig[add] = frame[j];
                else
                    _MemConfig.Add(add, frame[j]);
                add++;
            }
        }

        /// <summary>
        /// Reads complete Flash memory
        /// </summary>
        /// <param name="step">Read memory block</param>
        public void ReadDeviceFlashMemory(int step)
        {
            // Queues one read per step bytes over 0 to 0x1FFFF. With step 128 that is 1024
            // commands. A step of 0 or less never ends the loop.
            for (int i = 0; i <= MaxAdd; i += step)
            {
                ReadFlashAddress(i, step,false);
            }
			// The progress total is the whole queue, including any commands queued before this
			// call.
			_MaxProgress = _CommandQueue.Count;
            SendNextCommand();
        }
        
        /// <summary>
        /// Read the flash memory of the mavbordrd
        /// </summary>
        /// <param name="StartAdd">Startadd for readomg</param>
        /// <param name="len">length of block to read</param>
        /// <param name="start">start reading imediately or add command to Queue (send later)</param>
        /// 
        public void ReadFlashAddress(int StartAdd, int len,bool start)
        {
            // Starts the shared frame layout: STX, command, three address bytes, a zero byte,
            // count bytes, two CRC bytes, ETX. The CRC covers the command through the count,
            // without escapes.
            CRC16.Crc16Ccitt crc = new CRC16.Crc16Ccitt(CRC16.InitialCrcValue.Zeros);
            List<byte> ar = new List<byte>();
            ar.Add(STX);
            // BitConverter returns the host's byte order, so the address goes out low byte first
            // on a little-endian machine.
            byte[] add = BitConverter.GetBytes(StartAdd);
            ar.Add(0x01);
            crc.addValue(0x01);
            // Example with StartAdd 0x000F80: the bytes 80 0F 00 go out as 80 DLE 0F 00, because
            // 0x0F equals STX. The CRC still sees only 80 0F 00.
            for (int i = 0; i < 3;i++)
            {
                if ((add[i] == STX) || (add[i] == ETX) || (add[i] == DLE))
                    ar.Add(DLE);
                ar.Add(add[i]);
                crc.addValue(add[i]);
            }
            // A fixed zero byte fills the fourth address position.
            ar.Add(0);
            crc.addValue(0);
            // Only the low two bytes of len are sent, so values above 0xFFFF are truncated.
            byte[] cnt = BitConverter.GetBytes(len);
            for (int i = 0; i < 2; i++)
            {
                if ((cnt[i] == STX) || (cnt[i] == ETX) || (cnt[i] == DLE))
                    ar.Add(DLE);
                ar.Add(cnt[i]);
                crc.addValue(cnt[i]);
            }
            // The CRC bytes are escaped like the payload but are not fed back into the CRC.
            byte[] mcrc = crc.GetChecksum();
            for (int i = 0; i < 2; i++)
            {
                if ((mcrc[i] == STX) || (mcrc[i] == ETX) || (mcrc[i] == DLE))
                    ar.Add(DLE);
                ar.Add(mcrc[i]);
            }
            // With start false the frame waits in the queue, which lets ReadDeviceFlashMemory
            // queue a batch and send once.
            ar.Add(ETX);
            cBlCommand cmd = new cBlCommand(CommandType.ReadFlaschMemory);
            cmd.CmdArr = ar.ToArray();
            lock (_CommandQueue) _CommandQueue.Enqueue(cmd);
            if (start)
                SendNextCommand();
        }
        /// <summary>
        /// Read the Crc of the Flashmemory - Memblock sized of 64 Words
        /// </summary>
        /// <param name="StartAdd">start-address for crc readout</param>
        /// <param name="Blocks">Number of blocks to read</param>
        public void ReadCrcOfFlash(int StartAdd, int Blocks)
        {
            // Same frame as a flash read, with command 0x02 and a two-byte block count. The reply
            // is not stored: the ReadFlashCRC case only moves on to the next command.
            CRC16.Crc16Ccitt crc = new CRC16.Crc16Ccitt(CRC16.InitialCrcValue.Zeros);
            List<byte> ar = new List<byte>();
            ar.Add(STX);
            byte[] add = BitConverter.GetBytes(StartAdd);
            // 0x02 is not a framing byte, so it needs no escape.
            ar.Add(0x02);
            crc.addValue(0x02);
            for (int i = 0; i < 3; i++)
            {
                if ((add[i] == STX) || (add[i] == ETX) || (add[i] == DLE))
                    ar.Add(DLE);
                ar.Add(add[i]);
                crc.addValue(add[i]);
            }
            ar.Add(0);
            crc.addValue(0);
            byte[] cnt = BitConverter.GetBytes(Blocks);
            for (int i = 0; i < 2; i++)
            {
                if ((cnt[i] == STX) || (cnt[i] == ETX) || (cnt[i] == DLE))
                    ar.Add(DLE);
                ar.Add(cnt[i]);
                crc.addValue(cnt[i]);
            }
            byte[] mcrc = crc.GetChecksum();
            for (int i = 0; i < 2; i++)
            {
                if ((mcrc[i] == STX) || (mcrc[i] == ETX) || (mcrc[i] == DLE))
                    ar.Add(DLE);
                ar.Add(mcrc[i]);
            }
            ar.Add(ETX);
            cBlCommand cmd = new cBlCommand(CommandType.ReadFlashCRC);
            cmd.CmdArr = ar.ToArray();
            lock (_CommandQueue) _CommandQueue.Enqueue(cmd);
            SendNextCommand();
        }
        /// <summary>
        /// erase Flash-Memory
        /// </summary>
        /// <param name="StartAdd">Start address for erasing process</param>
        /// <param name="Pages">length of Bytes for erasing</param>
        /// <param name="start">Start erasing immeadetely</param>
        /// 
        public void EraseFlashMemory(int StartAdd, int Pages, bool start)
        {
            // Same frame layout with command 0x03, but only the low byte of Pages is sent, so
            // Pages is limited to 0 to 255.
            CRC16.Crc16Ccitt crc = new CRC16.Crc16Ccitt(CRC16.InitialCrcValue.Zeros);
            List<byte> ar = new List<byte>();
            ar.Add(STX);
            byte[] add = BitConverter.GetBytes(StartAdd);
            ar.Add(0x03);
            crc.addValue(0x03);
            for (int i = 0; i < 3; i++)
            {
                if ((add[i] == STX) || (add[i] == ETX) || (add[i] == DLE))
                    ar.Add(DLE);
                ar.Add(add[i]);
                crc.addValue(add[i]);
            }
            ar.Add(0);
            crc.addValue(0);
            byte[] cnt = BitConverter.GetBytes(Pages);
            for (int i = 0; i < 1; i++)
            {
                if ((cnt[i] == STX) || (cnt[i] == ETX) || (cnt[i] == DLE))
                    ar.Add(DLE);
                ar.Add(cnt[i]);
                crc.addValue(cnt[i]);
            }
            byte[] mcrc = crc.GetChecksum();
            for (int i = 0; i < 2; i++)
            {
                if ((mcrc[i] == STX) || (mcrc[i] == ETX) || (mcrc[i] == DLE))
                    ar.Add(DLE);
                ar.Add(mcrc[i]);
            }
            ar.Add(ETX);
            cBlCommand cmd = new cBlCommand(CommandType.EraseFlashMemory);
            cmd.CmdArr = ar.ToArray();
            lock (_CommandQueue) _CommandQueue.Enqueue(cmd);
            if (start)
                SendNextCommand();
        }
        /// <summary>
        /// Write a block of memory into Flash of mainboard
        /// </summary>
        /// <param name="StartAdd">Startaddress for writing</param>
        /// <param name="BlocksL">len of block to write</param>
        /// <param name="start">start writing immeadetely</param>
        public void WriteFlashMemory(int StartAdd, int BlocksL, bool start)
        {
            CRC16.Crc16Ccitt crc = new CRC16.Crc16Ccitt(CRC16.InitialCrcValue.Zeros);
            List<byte> ar = new List<byte>();
            ar.Add(STX);
            byte[] add = BitConverter.GetBytes(StartAdd);
            // The command code 4 equals ETX, so it is sent as DLE 4. The CRC still takes the bare
            // 4.
            ar.Add(DLE);
            ar.Add(4);
            crc.addValue(4);
            
            for (int i = 0; i < 3; i++)
            {
                if ((add[i] == STX) || (add[i] == ETX) || (add[i] == DLE))
                    ar.Add(DLE);
                ar.Add(add[i]);
                crc.addValue(add[i]);
            }
            ar.Add(0);
            crc.addValue(0);
            // Only the low byte of BlocksL is sent as the block count.
            byte[] cnt = BitConverter.GetBytes(BlocksL);
            for (int i = 0; i < 1; i++)
            {
                if ((cnt[i] == STX) || (cnt[i] == ETX) || (cnt[i] == DLE))
                    ar.Add(DLE);
                ar.Add(cnt[i]);
                crc.addValue(cnt[i]);
            }
            // Appends BlocksL × 128 data bytes starting at StartAdd. Each byte is escaped if
            // needed and added to the CRC, so one block makes a frame of at least 128 data bytes.
            for (int i = 0; i < BlocksL; i++)
            {
                int  blockAdd = StartAdd+ i*_blkLen;
                for (int j = 0; j < _blkLen; j++)
                {
                    // Addresses missing from the hex file are sent as 0xFF, the erased value.
                    byte tByte = 0xFF;
                    if(_MemFile.ContainsKey(blockAdd+j))
                    {
                        tByte = _MemFile[blockAdd + j];
                    }
                    if ((tByte == STX) || (tByte == ETX) || (tByte == DLE))
                        ar.Add(DLE);
					ar.Add(tByte);
					crc.addValue(tByte);
                }
            }
            
            byte[] mcrc = crc.GetChecksum();
            for (int i = 0; i < 2; i++)
            {
                if ((mcrc[i] == STX) || (mcrc[i] == ETX) || (mcrc[i] == DLE))
                    ar.Add(DLE);
                ar.Add(mcrc[i]);
            }
            ar.Add(ETX);
            cBlCommand cmd = new cBlCommand(CommandType.WriteFlashMemory);
            cmd.CmdArr = ar.ToArray();
            lock (_CommandQueue) _CommandQueue.Enqueue(cmd);
            if (start)
                SendNextCommand();
        }
/// <summary>
/// prepares Queue for reprogramming the whole flashmemory
/// </summary>
        public void WriteCompleteFlash()
        {
            // IsBusy stays true until SendNextCommand dequeues the RUN frame, or until the else
            // branch finds nothing to write.
            IsBusy = true;
            // One flag per 128-byte block below the bootloader start. If _bootLoaderstart is below
            // 128, the map stays empty and Keys.Max() throws, so the bootloader-info reply must be
            // handled first.
            _writeBlock.Clear();
            //Compare first only thebootloader-size
            for (int i = 0; i < _bootLoaderstart/_blkLen; i++)
                _writeBlock.Add(i, false);
            //Check only Block before end of bootloader
            for (int i = 0; i <= _writeBlock.Keys.Max(); i++)
            {
                // Block i covers addresses i×128 to i×128+127. It is marked on the first file byte
                // that differs from _MemFlash. Bytes absent from the file are not compared.
                int Add = i * _blkLen;
                for (int j = 0; j < _blkLen; j++)
                {
                    // If flash was never read back, _MemFlash is all 0xFF, so any block with a
                    // non-0xFF file byte is marked.
                    if ((_MemFile.ContainsKey(Add + j)) && (_MemFlash[Add + j] != _MemFile[Add + j]))
                    {
                        _writeBlock[i] = true;
                        break;
                    }
                }
            }
            // Each marked block gets an erase of one page and a write of one block at the same
            // address. For example, blocks 0 and 5 give frames at 0x0000 and 0x0280.
            if (_writeBlock.Values.Contains(true))
            {
                foreach (int adr in _writeBlock.Keys)
                {
                    if (_writeBlock[adr])
                    {
                        EraseFlashMemory(adr * _blkLen, 1, false);
                        WriteFlashMemory(adr * _blkLen, 1, false);
                    }
                }
                // The RUN frame is STX, 0x08, the CRC of the single byte 0x08, then ETX. It goes
                // last, so the board runs the new firmware only after every write.
                CRC16.Crc16Ccitt crc = new CRC16.Crc16Ccitt(CRC16.InitialCrcValue.Zeros);
                byte[] inp = {0x08};
                byte[] runCrc = crc.ComputeChecksumBytes(inp);
                byte[] cmdrun = { STX, 0x08, runCrc[0], runCrc[1], ETX };
          
                cBlCommand cmdR = new cBlCommand(CommandType.RUN);
                cmdR.CmdArr = cmdrun;
                lock (_CommandQueue) _CommandQueue.Enqueue(cmdR);
                // The progress total includes the RUN frame. With three changed blocks it is 3 × 2
                // + 1 = 7.
                _MaxProgress = _CommandQueue.Count;
                SendNextCommand();
            }
            else
            {
                // No block differs, so no RUN is queued to clear IsBusy.
                IsBusy = false;
            }
        }
/// <summary>
/// read eeprom memory area
/// </summary>
        public void ReadDeviceEEprom()
        {
            ReadEEPromAddress(0, 1024);
        }
/// <summary>
/// read of eprom of mainboard
/// </summary>
/// <param name="StartAdd">start address for reading</param>
/// <param name="len">len of block to read</param>
        public void ReadEEPromAddress(int StartAdd, int len)
        {
            // EEPROM read: command 0x05 sent as DLE 0x05, two address bytes and two zero bytes,
            // then a two-byte count.
            CRC16.Crc16Ccitt crc = new CRC16.Crc16Ccitt(CRC16.InitialCrcValue.Zeros);
            List<byte> ar = new List<byte>();
            ar.Add(STX);
            byte[] add = BitConverter.GetBytes(StartAdd);
            // The escape is written by hand because the command byte 0x05 equals DLE. The CRC
            // takes the bare 0x05.
            ar.Add(DLE);
            ar.Add(0x05);
            crc.addValue(0x05);
            for (int i = 0; i < 2; i++)
            {
                if ((add[i] == STX) || (add[i] == ETX) || (add[i] == DLE))
                    ar.Add(DLE);
                ar.Add(add[i]);
                crc.addValue(add[i]);
            }
            ar.Add(0);
            ar.Add(0);
            crc.addValue(0);
            crc.addValue(0);
            // From ReadDeviceEEprom, a len of 1024 gives count bytes 00 04. The 04 equals ETX, so
            // it goes out as 00 DLE 04.
            byte[] cnt = BitConverter.GetBytes(len);
            for (int i = 0; i < 2; i++)
            {
                if ((cnt[i] == STX) || (cnt[i] == ETX) || (cnt[i] == DLE))
                    ar.Add(DLE);
                ar.Add(cnt[i]);
                crc.addValue(cnt[i]);
            }
            byte[] mcrc = crc.GetChecksum();
            for (int i = 0; i < 2; i++)
            {
                if ((mcrc[i] == STX) || (mcrc[i] == ETX) || (mcrc[i] == DLE))
                    ar.Add(DLE);
                ar.Add(mcrc[i]);
            }
            ar.Add(ETX);
            cBlCommand cmd = new cBlCommand(CommandType.ReadEEpromMemory);
            cmd.CmdArr = ar.ToArray();
            lock (_CommandQueue) _CommandQueue.Enqueue(cmd);
            SendNextCommand();
        }
/// <summary>
/// reading of device configuration
/// </summary>
        public void ReadConfig()
        {
            CRC16.Crc16Ccitt crc = new CRC16.Crc16Ccitt(CRC16.InitialCrcValue.Zeros);
            List<byte> ar = new List<byte>();

            ar.Add(STX);
            // Reads 13 (0x0D) bytes starting at 0x300001. They are stored in _MemConfig under their
            // addresses.
            byte[] add = BitConverter.GetBytes(0x300001);
            ar.Add(0x01);
            crc.addValue(0x01);

            for (int i = 0; i < 3;i++)
            {
                if((add[i] == STX) || (add[i] == ETX) || (add[i] == DLE))
                    ar.Add(DLE);
                ar.Add(add[i]);
                crc.addValue(add[i]);
            }
            ar.Add(0);
            crc.addValue(0);
            byte[] cnt = BitConverter.GetBytes(0x0D);
            if ((cnt[0] == STX) || (cnt[0] == ETX) || (cnt[0] == DLE))
                ar.Add(DLE);
            ar.Add(cnt[0]);
            crc.addValue(cnt[0]);
            if ((cnt[1] == STX) || (cnt[1] == ETX) || (cnt[1] == DLE))
                ar.Add(DLE);
            ar.Add(cnt[1]);
            crc.addValue(cnt[1]);
            byte[] mcrc = crc.GetChecksum();
            if ((mcrc[0] == STX) || (mcrc[0] == ETX) || (mcrc[0] == DLE))
                ar.Add(DLE);
            ar.Add(mcrc[0]);
            if ((mcrc[1] == STX) || (mcrc[1] == ETX) || (mcrc[1] == DLE))
                ar.Add(DLE);
            ar.Add(mcrc[1]);
            ar.Add(ETX);
            cBlCommand cmd = new cBlCommand(CommandType.ReadConfigMemory);
            cmd.CmdArr = ar.ToArray();
            lock (_CommandQueue) _CommandQueue.Enqueue(cmd);
            SendNextCommand();
        }
/// <summary>
/// Reading of Device-ID
/// </summary>
        public void ReadDeviceID()
        {
            // Builds a two-byte flash read at 0x3FFFFE, but tags it ReadConfigMemory. The reply
            // therefore lands in _MemConfig through SaveConfigMem.
            CRC16.Crc16Ccitt crc = new CRC16.Crc16Ccitt(CRC16.InitialCrcValue.Zeros);
            List<byte> ar = new List<byte>();

            ar.Add(STX);
            // The bytes FE FF 3F contain no framing values, so no escapes are added.
            byte[] add = BitConverter.GetBytes(0x3FFFFE);
            ar.Add(0x01);
            crc.addValue(0x01);

            for (int i = 0; i < 3; i++)
            {
                if ((add[i] == STX) || (add[i] == ETX) || (add[i] == DLE))
                    ar.Add(DLE);
                ar.Add(add[i]);
                crc.addValue(add[i]);
            }
            ar.Add(0);
            crc.addValue(0);
            byte[] cnt = BitConverter.GetBytes(0x02);
            if ((cnt[0] == STX) || (cnt[0] == ETX) || (cnt[0] == DLE))
                ar.Add(DLE);
            ar.Add(cnt[0]);
            crc.addValue(cnt[0]);
            if ((cnt[1] == STX) || (cnt[1] == ETX) || (cnt[1] == DLE))
                ar.Add(DLE);
            ar.Add(cnt[1]);
            crc.addValue(cnt[1]);
            byte[] mcrc = crc.GetChecksum();
            if ((mcrc[0] == STX) || (mcrc[0] == ETX) || (mcrc[0] == DLE))
                ar.Add(DLE);
            ar.Add(mcrc[0]);
            if ((mcrc[1] == STX) || (mcrc[1] == ETX) || (mcrc[1] == DLE))
                ar.Add(DLE);
            ar.Add(mcrc[1]);
            ar.Add(ETX);
            cBlCommand cmd = new cBlCommand(CommandType.ReadConfigMemory);
            cmd.CmdArr = ar.ToArray();
            lock (_CommandQueue) _CommandQueue.Enqueue(cmd);
            SendNextCommand();
        }
/// <summary>
/// Open hex-file for firmware update
/// </summary>
/// <param name="Path">complete path inclusive filename</param>
/// <returns>file could be opened and proccesssed</returns>
        public bool OpenHexFile(string Path)
        {
            // Replaces the file map with a new, empty dictionary, so _MemFile no longer shares the
            // instance a caller got from the MemFile property.
            _MemFile = new Dictionary<int, byte>();
            using (StreamReader sr = new StreamReader(Path))
            {

                string newLine = sr.ReadToEnd();
                return ProcHexFile(newLine);
            }
        }
/// <summary>
/// Read hex-file and put it line by line into Memmap
/// </summary>
/// <param name="Txt">complete text of hex-file</param>
/// <returns>firmware type of hex-file matches the connected LORVINOR-Device</returns>
        public bool ProcHexFile(string Txt)
        {
            // Lines are split on CR and LF, and empty entries are dropped. Every remaining line
            // must have at least one character for the Substring(0, 1) test.
            char[] delimiterChars = {'\r','\n'};
            string[] words = null; 
            if (Txt != null)
                words = Txt.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);
			_MemFile.Clear();
            if (words != null)
                foreach (string s in words)
                {
                    // Only lines starting with ':' are Intel HEX records. Byte count is at 1–2,
                    // address at 3–6, type at 7–8, data from 9, and the last two characters are
                    // the record checksum.
                    if (s.Substring(0, 1) == ":") //Hex Datei
                    {
                        int Cnt = Int32.Parse(s.Substring(1, 2),System.Globalization.NumberStyles.HexNumber,CultureInfo.InvariantCulture);
                        int Add = Int32.Parse(s.Substring(3, 4), System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                        string Reg = s.Substring(7, 2);

                        int CRC = Int32.Parse(s.Substring(s.Length - 2, 2),System.Globalization.NumberStyles.HexNumber,CultureInfo.InvariantCulture);

                        #region special records
                        // A type 04 record sets the upper 16 address bits. For data 0001,
                        // _HexAddHigh becomes 0x10000.
                        if (Reg == "04") //Setzt Adressregister auf Segment
						{
						    _HexAddHigh=Int32.Parse(s.Substring(9, 4), System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture);
						    _HexAddHigh <<= 16;
						}
                        else
						{
						    // Every other record type is offset by the current upper address, so
						    // data at 0x0100 after a 0001 segment goes to 0x10100.
						    Add += _HexAddHigh;
						}
						#endregion
						// Data bytes are stored one per address. A later record overwrites an
						// earlier one at the same address. Other record types are ignored.
						if (Reg == "00") // daten
                        {
                            byte[] buffer = new byte[Cnt];
                            for (int j = 0; j < Cnt; j++)
                            {
                                buffer[j] = byte.Parse(s.Substring(9 + j * 2, 2),System.Globalization.NumberStyles.HexNumber,CultureInfo.InvariantCulture);
                                if (!(_MemFile.ContainsKey(Add + j)))
                                {
                                    _MemFile.Add((Add + j),buffer[j]);
                                }
                                else
                                {
                                    _MemFile[Add + j] = buffer[j];
                                }
                            }
                        }
                        else
                        {
							// nothing to do
						}
                    }
                }
            //Set Resetvector to bootloader
			int NewAdd = _bootLoaderstart - 4;
            // Rewrites bytes 0–3 with a jump target of _bootLoaderstart + 2. The original four
            // bytes are kept at _bootLoaderstart − 4. For 0x1E000: val1 = 0xEF01, val2 = 0xF0F0,
            // so the bytes are 01 EF F0 F0.
            int val1 = ((((_bootLoaderstart + 2) >> 1) & 255) | 0xEF00);
            int val2 = ((((_bootLoaderstart + 2) >> 9) & 4095) | 0xF000);
            int val = ((val1) | val2 << 16);
            byte[] newBlLoc = BitConverter.GetBytes(val);
            for (int i = 0; i < 4; i++)
            {
                // The file must contain addresses 0–3, or the read throws KeyNotFoundException. It
                // must not contain _bootLoaderstart − 4 to − 1, or Add throws on a duplicate key.
                _MemFile.Add(NewAdd + i, _MemFile[i]);
                _MemFile[i] = newBlLoc[i];
            }
            // Reads 16-bit little-endian values from the image. Major is at 0x100, minor 0x102,
            // build 0x104, type 0x106 and the test flag 0x108. All these addresses must be present
            // in the file.
            IsTest = (_MemFile[0x108] + (_MemFile[0x109] << 8));
            SwMajorFile = _MemFile[0x100] + (_MemFile[0x101] << 8);
            SwMinorFile = _MemFile[0x102] + (_MemFile[0x103] << 8);
            SwBuildFile = _MemFile[0x104] + (_MemFile[0x105] << 8);
            int BlTyp = _MemFile[0x106] + (_MemFile[0x107] << 8);
            // With no board info the file is accepted without a type check, and SwFirmwareType is
            // left unchanged.
            if (_pfInfo == null)
                return true;
            // Type 1 maps to PF3 and type 2 to PF12Plus. Any other value keeps the previous
            // SwFirmwareType, which then decides the comparison.
            switch (BlTyp)
            {
                case 1:
                    SwFirmwareType = PfType.PF3;
                    break;
                case 2:
                    SwFirmwareType = PfType.PF12Plus;
                    break;
            }

            // Returns true only when the board's type equals the file's type.
            if (_pfInfo.PfTyp == SwFirmwareType)
                return true;
            return false;
        }

/// <summary>
/// changes serial number,revition and hardwareconfiguration 
/// </summary>
/// <param name="sn">new serialnumber</param>
        public void initSetting(int sn)
        {
            // The current baud rate is saved so it can be restored after these text commands at
            // 19200. The port must be closed on entry, since Open throws on an open port.
            int curBaud = _com.BaudRate;
            _com.BaudRate = 19200;
            // Each text command ends with a carriage return and is followed by a 200 ms pause. No
            // reply is read.
            _com.Open();
                
                _com.Write("bsn " + sn.ToString(CultureInfo.InvariantCulture) + "\r");
            Thread.Sleep(200);
                _com.Write("bapp 1\r");
            Thread.Sleep(200);
                _com.Write("brev 0\r");
            Thread.Sleep(200);
            _com.Write("pwm 255\r");
            Thread.Sleep(200);
            _com.Write("srt 30\r");
            Thread.Sleep(200);
            _com.Write("skt 10\r");
            Thread.Sleep(200);
            _com.Write("sri 2\r");
            Thread.Sleep(200);
            _com.Write("srl 3\r");
            Thread.Sleep(200);
                _com.Write("cprt\r");
            Thread.Sleep(200);
                _com.Close();
            _com.BaudRate = curBaud;
        }
        /// <summary>
        /// Run written firmware
        /// </summary>
        public void RunApp()
        {
            // Clears the found flag and board versions first, because the board leaves the
            // bootloader after RUN.
            PfFound = false;
            BlVersion = "";
            PfInfo.MBinfo.SwMajor = -1;
            PfInfo.MBinfo.SWMinor = -1;
            PfInfo.MBinfo.SWBuild = -1;

            // Same RUN frame as in WriteCompleteFlash: STX, 0x08, the CRC of 0x08, ETX.
            CRC16.Crc16Ccitt crc = new CRC16.Crc16Ccitt(CRC16.InitialCrcValue.Zeros);
            byte[] inp = { 0x08 };
            byte[] runCrc = crc.ComputeChecksumBytes(inp);
            byte[] cmdrun = { STX, 0x08, runCrc[0], runCrc[1], ETX };
            cBlCommand cmd = new cBlCommand(CommandType.RUN);
            cmd.CmdArr = cmdrun;
            // SendNextCommand sends RUN only if no earlier command is still pending. Whatever
            // remains queued is dropped right after.
            lock (_CommandQueue) _CommandQueue.Enqueue(cmd);
            SendNextCommand();
            lock (_CommandQueue) _CommandQueue.Clear();
            _cmd = null;
            _com.Close();
            if (evPortClosed != null)
                evPortClosed(this, new EventArgs());
        }
        /// <summary>
        /// Read next command from Queue 
        /// </summary>
        public void SendNextCommand()
        {
            // Shared by callers and the reply handler, so it can run on the serial receive thread.
            cBlCommand next = null;
            // Nothing is sent while the current command still waits for its reply. This is what
            // keeps a single command in flight. The caller's thread and the serial receive thread
            // both get here, so the check and the dequeue are one step under the queue's lock.
            lock (_CommandQueue)
            {
                if ((_cmd == null || _cmd.IsComplete) && (_CommandQueue.Count>0))
                    _cmd = next = _CommandQueue.Dequeue();
            }
            if (next != null)
            {
                // Progress counts the command just dequeued. For example, with _MaxProgress = 10
                // the first send reports 0.1 and the last reports 1.0.
                if(evProgress != null)
					evProgress(this, new ProgressEventArgs() { pos = (double)(_MaxProgress-_CommandQueue.Count) / _MaxProgress, max = 1});
                // The handler is attached to each command as it is dequeued, so each command gets
                // one subscription.
                _cmd.evCommandReady += _cmd_evCommandReady;
                if (evLastCommand != null)
                    evLastCommand(this,new LastCommandEventArgs{lastCommand=_cmd.ToString(), No=_commandCnt - _CommandQueue.Count});
                // Pending output is discarded before writing, so only this frame goes out.
                _com.DiscardOutBuffer();
                _com.Write(_cmd.CmdArr, 0, _cmd.CmdArr.Length);
            }
            else
            {
				// When nothing was sent, progress drops to 0, which also marks the end of a batch.
				if (evProgress != null)
					evProgress(this, new ProgressEventArgs() { pos = 0, max = 1 });
			}
			// RUN command doesn't have feedback from mainboard --> add iminent feedback
			if (_cmd != null && _cmd.CmdTyp == CommandType.RUN)
            {
                // RUN gets no reply, so its completion is handled here at once. Versions and flags
                // are cleared, IsBusy goes false, evSendRun is raised and the port is closed.
                PfInfo.MBinfo.SwMajor = -1;
                PfInfo.MBinfo.SWMinor = -1;
                PfInfo.MBinfo.SWBuild = -1;
                _swMajorFile = -1;
                _swMinorFile = -1;
                SwBuildFile = -1;
                PfFound = false;
                BlVersion = null;
                IsBusy = false;
                if (evSendRun != null)
                    evSendRun(this, new LastCommandEventArgs() { lastCommand = "run", No = 0 });
                // _cmd is cleared before Close, so no further bytes are routed to the RUN command.
                _cmd = null;
                Close();
            }

		}
        /// <summary>
        /// Eventhandler for Property changed
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged only when a handler is attached. Names are passed as literal
        /// strings.
        /// </summary>
        private void SendPropertyChanged(string pName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(pName));
        }
        /// <summary>
        /// Closes the port if open and then disposes it. Both Dispose overloads end here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_com.IsOpen)
                _com.Close();
            _com.Dispose();
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
