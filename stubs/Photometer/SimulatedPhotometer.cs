// Stand-in for the photometer, not its firmware: a pseudo-terminal that speaks
// ../shared/device-protocol.md (application "ver" and settings lines, bootloader frames) on
// memory of its own, so that the library's jobs can run without a device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using CRC16;
using PF_Update;

namespace Photometer
{
    public sealed class SimulatedPhotometer : IDisposable
    {
        const byte STX = 0x0F;
        const byte ETX = 0x04;
        const byte DLE = 0x05;
        const int BlockLength = 128;
        public const int BootloaderStart = 0x1F000;

        public readonly byte[] Flash = new byte[0x20000];
        public readonly byte[] Config = new byte[16];
        public readonly byte[] DeviceId = { 0xA5, 0x5A };
        public readonly byte[] Eeprom = new byte[1024];
        public readonly List<string> ReceivedLines = new List<string>();

        readonly string linkPath;
        readonly int master;
        readonly int slave;
        readonly Thread thread;
        volatile bool stop;
        bool inBootloader;
        bool inFrame;
        bool escaped;
        readonly Crc16Ccitt crc = new Crc16Ccitt(InitialCrcValue.Zeros);
        readonly List<byte> frame = new List<byte>();
        readonly StringBuilder line = new StringBuilder();

        public SimulatedPhotometer(PfType type, int major, int minor, int build, string linkPath)
        {
            for (int i = 0; i < Flash.Length; i++)
                Flash[i] = 0xFF;
            SetWord(0x100, major);
            SetWord(0x102, minor);
            SetWord(0x104, build);
            SetWord(0x106, type == PfType.PF12Plus ? 2 : 1);
            for (int i = 0; i < Eeprom.Length; i++)
                Eeprom[i] = (byte)(i * 7);
            for (int i = 0; i < Config.Length; i++)
                Config[i] = (byte)(0xC0 + i);

            byte[] name = new byte[256];
            if (openpty(out master, out slave, name, IntPtr.Zero, IntPtr.Zero) != 0)
                throw new IOException("openpty failed: " + Marshal.GetLastWin32Error());
            byte[] termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);

            this.linkPath = linkPath;
            if (File.Exists(linkPath) || Directory.Exists(linkPath))
                File.Delete(linkPath);
            File.CreateSymbolicLink(linkPath, Encoding.ASCII.GetString(name).TrimEnd('\0'));
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        void SetWord(int address, int value)
        {
            Flash[address] = (byte)value;
            Flash[address + 1] = (byte)(value >> 8);
        }

        int Word(int address)
        {
            return Flash[address] + (Flash[address + 1] << 8);
        }

        void Serve()
        {
            byte[] buffer = new byte[4096];
            PollFd pfd = new PollFd { fd = master, events = 1 };
            while (!stop)
            {
                if (poll(ref pfd, 1, 100) <= 0)
                    continue;
                int n = (int)read(master, buffer, (IntPtr)buffer.Length);
                for (int i = 0; i < n; i++)
                {
                    if (inBootloader || buffer[i] == STX)
                        BootloaderByte(buffer[i]);
                    else
                        ApplicationByte(buffer[i]);
                }
            }
        }

        void ApplicationByte(byte b)
        {
            if (b != '\r')
            {
                line.Append((char)b);
                return;
            }
            string text = line.ToString().Trim();
            line.Clear();
            lock (ReceivedLines)
                ReceivedLines.Add(text);
            if (text == "ver")
                Send(Encoding.ASCII.GetBytes(Word(0x106) + " " + Word(0x100) + "." + Word(0x102) + "." + Word(0x104) + "\r"));
        }

        void BootloaderByte(byte b)
        {
            inBootloader = true;
            if (escaped)
            {
                escaped = false;
                frame.Add(b);
            }
            else if (b == DLE)
                escaped = true;
            else if (b == STX)
            {
                Send(new[] { STX });
                inFrame = true;
                frame.Clear();
            }
            else if (b == ETX && inFrame)
            {
                inFrame = false;
                Command(frame.ToArray());
            }
            else if (inFrame)
                frame.Add(b);
        }

        void Command(byte[] f)
        {
            if (f.Length < 3)
                return;
            int length = f.Length - 2;
            byte[] sum = crc.ComputeChecksumBytes(f, 0, length);
            if (sum[0] != f[length] || sum[1] != f[length + 1])
                return;
            byte[] p = new byte[length];
            Array.Copy(f, p, length);
            int address = length > 3 ? p[1] + (p[2] << 8) + (p[3] << 16) : 0;
            int count = length > 6 ? p[5] + (p[6] << 8) : 0;
            List<byte> reply = new List<byte>();
            switch (p[0])
            {
                case 0:
                    reply.AddRange(new byte[] { 0x00, 0x10, 1, 5, 0, 4 });
                    reply.AddRange(new[] { (byte)(BootloaderStart & 0xFF), (byte)((BootloaderStart >> 8) & 0xFF), (byte)(BootloaderStart >> 16) });
                    break;
                case 1:
                    for (int i = 0; i < count; i++)
                        reply.Add(Peek(address + i));
                    break;
                case 2:
                    for (int i = 0; i < count; i++)
                        reply.AddRange(crc.ComputeChecksumBytes(Flash, address + i * BlockLength, BlockLength));
                    break;
                case 3:
                    for (int i = 0; i < p[5] * BlockLength; i++)
                        Flash[address + i] = 0xFF;
                    reply.Add(3);
                    break;
                case 4:
                    Array.Copy(p, 6, Flash, address, p[5] * BlockLength);
                    reply.Add(4);
                    break;
                case 5:
                    for (int i = 0; i < count; i++)
                        reply.Add(Eeprom[(address + i) % Eeprom.Length]);
                    break;
                case 8:
                    inBootloader = false;
                    return;
                default:
                    return;
            }
            SendFrame(reply);
        }

        byte Peek(int address)
        {
            if (address < Flash.Length)
                return Flash[address];
            if (address >= 0x300000 && address < 0x300000 + Config.Length)
                return Config[address - 0x300000];
            if (address >= 0x3FFFFE && address <= 0x3FFFFF)
                return DeviceId[address - 0x3FFFFE];
            return 0;
        }

        void SendFrame(List<byte> payload)
        {
            payload.AddRange(crc.ComputeChecksumBytes(payload.ToArray()));
            List<byte> output = new List<byte> { STX };
            foreach (byte b in payload)
            {
                if (b == STX || b == ETX || b == DLE)
                    output.Add(DLE);
                output.Add(b);
            }
            output.Add(ETX);
            Send(output.ToArray());
        }

        void Send(byte[] data)
        {
            write(master, data, (IntPtr)data.Length);
        }

        public void Dispose()
        {
            stop = true;
            thread.Join();
            File.Delete(linkPath);
            close(master);
            close(slave);
        }

        [StructLayout(LayoutKind.Sequential)]
        struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc", SetLastError = true)]
        static extern int openpty(out int master, out int slave, byte[] name, IntPtr termp, IntPtr winp);
        [DllImport("libc")]
        static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")]
        static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")]
        static extern int tcsetattr(int fd, int optionalActions, byte[] termios);
        [DllImport("libc")]
        static extern int poll(ref PollFd fds, ulong nfds, int timeout);
        [DllImport("libc")]
        static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")]
        static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")]
        static extern int close(int fd);
    }
}
