/*
 * Holds the three firmware version numbers and raises PropertyChanged on every set, even when the
 * value does not change. The view model listens and builds a dotted version string once none of
 * the three is -1. Listeners must compare against the exact names sent, which differ in case:
 * "SwMajor", "SWMinor" and "SWBuild".
 */
using System.ComponentModel;

namespace PF_Update
{
    /// <summary>
    /// Firmware version the device reported; -1 while unknown.
    /// </summary>
    public class MainboardInfo : INotifyPropertyChanged
    {
        int _swMajor = -1;
        int _swMinor = -1;
        int _swBuild = -1;

        public int SwMajor
        {
            get { return _swMajor; }
            set
            {
                _swMajor = value;
                SendPropertyChanged("SwMajor");
            }
        }

        public int SWMinor
        {
            get { return _swMinor; }
            set
            {
                _swMinor = value;
                SendPropertyChanged("SWMinor");
            }
        }

        public int SWBuild
        {
            get { return _swBuild; }
            set
            {
                _swBuild = value;
                SendPropertyChanged("SWBuild");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Checks the event for null before raising it, so a set with no subscriber only stores the
        /// value. Handlers run on the thread that performed the set.
        /// </summary>
        private void SendPropertyChanged(string pName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(pName));
        }
    }
}
