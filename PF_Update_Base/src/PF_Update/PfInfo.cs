using System;
using System.ComponentModel;
using System.Globalization;
using System.IO.Ports;

namespace PF_Update
{
    /// <summary>
    /// The photometer found on a serial port: its port, its type and its firmware version.
    /// </summary>
    public class PfInfo : INotifyPropertyChanged
    {
        PfType _pfTyp = PfType.nD;

        public PfInfo()
        {
            MBinfo = new MainboardInfo();
        }

        public MainboardInfo MBinfo { get; private set; }

        /// <summary>
        /// Passed on as the sender of PfUpdate.evNewBlockInfo.
        /// </summary>
        public object OBinfo { get; set; }

        public string Portname { get; set; }

        public PfType PfTyp
        {
            get { return _pfTyp; }
            set
            {
                _pfTyp = value;
                SendPropertyChanged("PfTyp");
            }
        }

        /// <summary>
        /// Asks every serial port for the application firmware's version ("ver" at 19200 8N1) and
        /// fills info from the first port that answers with a known type. PfTyp becomes nD when
        /// no port answers.
        /// </summary>
        public static void SearchPF3(PfInfo info)
        {
            foreach (string name in SerialPort.GetPortNames())
            {
                try
                {
                    string answer;
                    using (SerialPort port = new SerialPort(name, 19200, Parity.None, 8, StopBits.One))
                    {
                        port.ReadTimeout = 500;
                        port.Open();
                        port.DiscardInBuffer();
                        port.Write("ver\r");
                        answer = port.ReadTo("\r");
                        port.Close();
                    }
                    // "<type> <major>.<minor>.<build>", type 1 = PF3, 2 = PF12Plus
                    string[] parts = answer.Trim().Split(' ');
                    string[] version = parts[1].Split('.');
                    PfType typ;
                    if (parts[0] == "1")
                        typ = PfType.PF3;
                    else if (parts[0] == "2")
                        typ = PfType.PF12Plus;
                    else
                        continue;
                    int major = int.Parse(version[0], CultureInfo.InvariantCulture);
                    int minor = int.Parse(version[1], CultureInfo.InvariantCulture);
                    int build = int.Parse(version[2], CultureInfo.InvariantCulture);
                    info.Portname = name;
                    info.MBinfo.SwMajor = major;
                    info.MBinfo.SWMinor = minor;
                    info.MBinfo.SWBuild = build;
                    info.PfTyp = typ;
                    return;
                }
                catch (Exception)
                {
                    // not opened, no answer or another answer: next port
                }
            }
            info.PfTyp = PfType.nD;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void SendPropertyChanged(string pName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(pName));
        }
    }
}
