/*
 * Assembles one bootloader reply frame byte by byte and checks its CRC. AddByte restarts the
 * buffer at an unescaped STX and drops each escaping DLE. On an unescaped ETX it compares a CRC-16
 * over the frame body with the two bytes before ETX, then raises evCommandReady or evCommandError.
 * GetData copies out the bytes stored so far, DeMaskBLData removes DLE escapes from a whole buffer
 * at once, and ToString dumps the outgoing CmdArr and the received bytes in hex.
 */
using CRC16;
using PF3_Update;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PF_Update
{
    public class cBlCommand
    {
        public delegate void delcBlCommandMessageEventHandler(Object sender, EventArgs e);
        public event delcBlCommandMessageEventHandler evCommandReady;
        public event delcBlCommandMessageEventHandler evCommandError;

        /// <summary>
        /// Framing bytes: STX starts a frame, ETX ends it, and DLE makes the next byte count as
        /// plain data.
        /// </summary>
        const byte STX = 15;
        const byte ETX = 4;
        const byte DLE = 5;
        int _indx = 0;
        bool _isComplete = false;
        byte _LastByte = 0x00;
        byte[] _cmdArr;
        byte[] _inBuffer;
        byte[] _result;
        int _inBufferIndex;
        CommandType _cmdTyp;
        bool _isOK;

        Crc16Ccitt crcCalc;

        public cBlCommand(CommandType cmdType)
        {
            // An index past 5000 throws inside AddByte, where the catch discards the byte; this
            // repeats for every later byte until an unescaped STX resets the index.
            _inBuffer = new byte[5000];
            _inBufferIndex = 0;
            _cmdTyp = cmdType;
            _isComplete = false;
            _isOK = false;
            _result = null;
            crcCalc = new Crc16Ccitt(InitialCrcValue.Zeros);
        }

        public void AddByte(byte inByte)
        {
            try
            {
                // An STX without a DLE before it restarts the frame and drops anything before it;
                // the STX itself is kept at index 0, which is why the CRC starts at offset 1.
                if ((_LastByte != DLE) && (inByte == STX))
                    _inBufferIndex = 0;

                _inBuffer[_inBufferIndex] = inByte;

                // A lone DLE is stored but not counted, so the next byte overwrites it, while the
                // second DLE of a pair is kept. Example: 05 0F stores one 0F and advances the
                // index once.
                if ((inByte != DLE) || (_LastByte == DLE))
                {
                    _inBufferIndex++;
                }

                if ((_LastByte != DLE) && (inByte == ETX)) // End of Transmission...
                {
                    _isComplete = true;

                    // The CRC covers the bytes after STX, up to but not including the two CRC
                    // bytes and ETX. Example: STX a b c x y ETX leaves the index at 7, so 3 bytes
                    // from offset 1 are checked against x at 4 and y at 5.
                    byte[] crc = crcCalc.ComputeChecksumBytes(_inBuffer, 1, _inBufferIndex - 4);

                    // ReadFlashCRC replies are accepted even when the CRC does not match.
                    if (((crc[0] != _inBuffer[(_inBufferIndex - 3)]) || (crc[1] != _inBuffer[(_inBufferIndex - 2)])) && (_cmdTyp != CommandType.ReadFlashCRC))
                    {
                        _result = null;
                        _isOK = false;
                        if (evCommandError != null)
                            evCommandError(this, new EventArgs());
                    }
                    else
                    {
                        _isOK = true;
                        if (evCommandReady != null)
                            evCommandReady(this, new EventArgs());
                    }
                }

                // Clearing LastByte after a DLE pair stops the second DLE from escaping the byte
                // that follows.
                if ((_LastByte == DLE) && (inByte == DLE))
                    _LastByte = 0x00;
                else
                    _LastByte = inByte;
            }
            catch (Exception)
            {
            }
        }

        public CommandType CmdTyp
        {
            get { return _cmdTyp; }
        }

        public byte[] GetData()
        {
            // Returns the bytes stored so far, with DLE escapes removed and STX, the CRC bytes and
            // ETX still included.
            _result = new byte[_inBufferIndex];
            Array.Copy(_inBuffer, _result, _inBufferIndex);
            return _result;
        }

        public int Indx
        {
            get
            {
                return _indx;
            }
            set
            {
                _indx = value;
            }
        }

        public byte[] CmdArr
        {
            get { return _cmdArr; }
            // A new command clears IsComplete, but the receive buffer and its index stay as they
            // are.
            set
            {
                _isComplete = false;
                _cmdArr = value;
            }
        }

        /// <summary>
        /// Applies the same escape rule as AddByte to a whole buffer: 05 05 becomes 05 and 05 0F
        /// becomes 0F. A trailing lone DLE is dropped, null input gives an empty array, and a
        /// length larger than the buffer gives null.
        /// </summary>
        public static byte[] DeMaskBLData(byte[] inBuffer, int length)
        {
            try
            {
                List<byte> outBuffer = new List<byte>();
                byte lastByte = 0x00;
                byte actByte = 0x00;
                if (inBuffer != null)
                {
                    for (int i = 0; i < length; i++)
                    {
                        actByte = inBuffer[i];

                        if ((actByte != DLE) || (lastByte == DLE))
                        {
                            outBuffer.Add(inBuffer[i]);
                            lastByte = 0x00;
                        }
                        else
                        {
                            lastByte = actByte;
                        }
                    }
                }
                return outBuffer.ToArray();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public bool IsComplete
        {
            get { return _isComplete; }
        }

        public bool IsOK
        {
            get { return _isOK; }
        }

        public override string ToString()
        {
            // Output is the command length, a colon, the command bytes in hex, a //--\\ separator,
            // then the received bytes. It throws if CmdArr was never set.
            string sList = _cmdArr.Length.ToString(CultureInfo.InvariantCulture) + ": ";
            foreach (byte out1 in _cmdArr)
                sList = sList + out1.ToString("X2", CultureInfo.InvariantCulture) + " ";
            sList = sList + "//--\\\\";

            for (int i = 0; i < _inBufferIndex; i++)
            {
                sList = sList + _inBuffer[i].ToString("X2", CultureInfo.InvariantCulture) + " ";
            }
            return sList;
        }
    }
}
