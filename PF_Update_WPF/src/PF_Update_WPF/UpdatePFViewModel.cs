/*
 * Backs the updater window. It owns one PfUpdate, turns its device and file version events into
 * bindable strings, progress values and a serial port list, and builds the commands bound to the
 * view. StartUserUpdate downloads a description file, stores the firmware path for the connected
 * device type in _UpdateFileName, and calls initProgrammUpdate. When BlVersion later becomes
 * non-null, the updater handler reads that file from the server or disk, passes its text to
 * ProcHexFile, and calls WriteFirmware on the UI thread. Settings come from the executable's
 * configuration file, held in the static _config.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Shell;
using PF_Update;
using PF_Update_Base;


namespace PF_Update_WPF
{
    public class UpdatePFViewModel : INotifyPropertyChanged
    {
        #region Fields

        PF3_Update.PfUpdate _updater;
        FindPFCommand _findPFCommand = null;
        UnlockPfCommand _unlockPFCommand = null;
        RunPfCommand _runPfCommand = null;
        LoadFirmwareCommand _loadFirmwareCommand = null;
        WriteFirmwareCommand _writeFirmwareCommand = null;
        UserUpdateProcessCommand _UserUpdate = null;
        ObservableCollection<String> _ComPorts = new ObservableCollection<String>();
        String _selectedComPort = null;
        string _DeviceSoftwareversion = null;
        string _LoadedSoftwareVersion = String.Empty;
        /// <summary>
        /// Starts at int.MaxValue so the bar reads 0 of int.MaxValue until the first evProgress
        /// sets the real range.
        /// </summary>
        double _progressMax = int.MaxValue;
        double _progressValue = 0;
        System.Windows.Visibility _ComSelectionVisibility = System.Windows.Visibility.Collapsed;
        /// <summary>
        /// Maps a device type key from the description file to its relative firmware path. It is
        /// cleared and refilled on each successful download.
        /// </summary>
        Dictionary<String, String> _ServerFilePathes = new Dictionary<string, string>();
        /// <summary>
        /// Empty means no firmware source has been chosen. Otherwise it holds a server path,
        /// recognised by containing "http", or a local file path.
        /// </summary>
        String _UpdateFileName = "";
        /// <summary>
        /// Shared by all instances; each constructor overwrites it with the executable's
        /// configuration.
        /// </summary>
        public static System.Configuration.Configuration _config = null;
        string _Title = "SELBENOR Photometer update";
        System.Windows.Shell.TaskbarItemProgressState _pState = TaskbarItemProgressState.None;
        String m_DeviceType = "";
        System.Windows.Media.Brush m_VersionBackground = System.Windows.Media.Brushes.LightGray;
        #endregion

        #region Constructor

        public UpdatePFViewModel()
        {
            _config = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None);
            // Subscribed before initPortlist so the first fill already raises ComPorts
            // notifications.
            _ComPorts.CollectionChanged += _ComPorts_CollectionChanged;
            initUpdater();
            initPortlist();
            // These handlers must be attached after initUpdater because PfInfo and MBinfo belong
            // to the updater it creates.
            _updater.PfInfo.MBinfo.PropertyChanged += MBinfo_PropertyChanged;
            _updater.PfInfo.PropertyChanged += PfInfo_PropertyChanged;
            _updater.PropertyChanged += _updater_PropertyChanged;

            // Each command subscribes to the current Updater in its constructor, so the commands
            // are created only after initUpdater.
            _findPFCommand = new FindPFCommand(this);
            _unlockPFCommand = new UnlockPfCommand(this);
            _runPfCommand = new RunPfCommand(this);
            _loadFirmwareCommand = new LoadFirmwareCommand(this);
            _writeFirmwareCommand = new WriteFirmwareCommand(this);
            _UserUpdate = new UserUpdateProcessCommand(this);
            // The COM port selection becomes visible only when the "MnService" setting is exactly
            // "1911". A missing key or any other value leaves it Collapsed.
            if (_config != null && _config.AppSettings.Settings.AllKeys.Contains("MnService"))
            {
                if (_config.AppSettings.Settings["MnService"].Value == "1911")
                {
                    ComSelectionVisibility = System.Windows.Visibility.Visible;
                }                
            }
            // Appends the executing assembly's four-part version string to the window title.
            Title += " Version: " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Runs on whatever thread raises the updater's event. All branches share one try, so any
        /// failure, including a download or read error escaping the inner catch, ends in an error
        /// box.
        /// </summary>
        private void _updater_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                if (e.PropertyName == "SwMajorFile" || e.PropertyName == "SwMinorFile" || e.PropertyName == "SwBuildFile")
                {
                    // -1 in any part means unknown and clears the display. For example, 2, 5 and
                    // 13 give "2.5.13".
                    if (_updater.SwMajorFile != -1 && _updater.SwMinorFile != -1 && _updater.SwBuildFile != -1)
                    {
                        LoadedSoftwareVersion = _updater.SwMajorFile.ToString(System.Globalization.CultureInfo.InvariantCulture) + "." + _updater.SwMinorFile.ToString() + "." + _updater.SwBuildFile.ToString();
                    }
                    else
                    {
                        LoadedSoftwareVersion = "";
                    }
                }
                if (e.PropertyName == "IsTest")
                {
                    VersionBackground = System.Windows.Media.Brushes.LightGray;
                    // Only an IsTest value of 1 turns the background orange; every other value
                    // leaves it light gray.
                    if (_updater.IsTest == 1) VersionBackground = System.Windows.Media.Brushes.Orange;
                }
                if (e.PropertyName == "PfFound")
                {
                    if (Updater.PfFound)
                    {
                        // Setting SelectedComPort also forwards the name to Updater.SetPortName.
                        // When the device is lost, null is forwarded.
                        SelectedComPort = Updater.PfInfo.Portname;
                    }
                    else
                    {
                        SelectedComPort = null;
                    }
                }
                // Only null is excluded here, so an empty BlVersion also starts loading and
                // writing the firmware.
                if (e.PropertyName == "BlVersion" && Updater.BlVersion != null)
                {
                    string hexstring = "";
                    try
                    {
                        // A name containing "http" anywhere is downloaded. A local name that does
                        // not exist leaves hexstring empty, so nothing is written.
                        if (_UpdateFileName.Contains("http"))
                        {
                            using (System.Net.WebClient wc = new System.Net.WebClient())
                            {
                                hexstring = wc.DownloadString(_UpdateFileName);
                            }
                        }
                        else
                        {
                            if (System.IO.File.Exists(_UpdateFileName))
                            {
                                using (System.IO.StreamReader sr = new System.IO.StreamReader(_UpdateFileName))
                                {
                                    hexstring = sr.ReadToEnd();
                                }
                            }
                        }
                    }
                    catch
                    {
                        // After a failed download or read, NoServerMessage may replace
                        // _UpdateFileName with a local file, which is then read. An exception from
                        // this read reaches the outer catch.
                        NoServerMessage();
                        if (System.IO.File.Exists(_UpdateFileName))
                        {
                            using (System.IO.StreamReader sr = new System.IO.StreamReader(_UpdateFileName))
                            {
                                hexstring = sr.ReadToEnd();
                            }
                        }
                    }
                    // Empty text skips writing without a message. ProcHexFile runs on the event
                    // thread. WriteFirmware shows message boxes, so it is run through
                    // Dispatcher.Invoke, which waits until it returns.
                    if (hexstring.Length > 0)
                    {
                        Updater.ProcHexFile(hexstring);
                        System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => WriteFirmware()));
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void PfInfo_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "PfTyp")
            {
                PfInfo pInfo = sender as PfInfo;
                // DeviceType becomes the enum name of PfTyp, for example "PF3". A sender that is
                // not a PfInfo is ignored.
                if (pInfo != null) DeviceType = pInfo.PfTyp.ToString();
            }
        }

        private void MBinfo_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            MainboardInfo _mbInfo = sender as MainboardInfo;
            if (e.PropertyName == "SwMajor" || e.PropertyName == "SWMinor" || e.PropertyName == "SWBuild")
            {
                // Same -1 rule as the file version, but an unknown device version becomes null
                // rather than an empty string. Both count as missing in
                // WriteFirmwareCommand.CanExecute.
                if (_mbInfo != null && _mbInfo.SwMajor != -1 && _mbInfo.SWMinor != -1 && _mbInfo.SWBuild != -1)
                {
                    DeviceSoftwareversion = _mbInfo.SwMajor.ToString(System.Globalization.CultureInfo.InvariantCulture) + "." + _mbInfo.SWMinor.ToString() + "." + _mbInfo.SWBuild.ToString();
                }
                else
                {
                    DeviceSoftwareversion = null;
                }
            }
        }

        private void _ComPorts_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Each Clear and Add in initPortlist raises a separate ComPorts notification. A fill
            // of three ports therefore raises four.
            SendPropertyChanged("ComPorts");
        }

        /// <summary>
        /// Resets the display after the updater's run event: ProgressMax 1 with ProgressValue 0
        /// shows an empty bar, and clearing LoadedSoftwareVersion disables the write command.
        /// </summary>
        private void _updater_evSendRun(object sender, LastCommandEventArgs e)
        {
            ProgressMax = 1;
            ProgressValue = 0;
            ProgressState = TaskbarItemProgressState.None;
            LoadedSoftwareVersion = null;
            DeviceType = null;
            // Blocks the raising thread for one second. The port list is then rebuilt through the
            // dispatcher because the bound collection must be changed on the UI thread.
            System.Threading.Thread.Sleep(1000);
            System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => initPortlist()));
        }

        private void _updater_evProgress(object sender, ProgressEventArgs e)
        {
            // The setters ignore equal values, so repeated positions raise no notification.
            ProgressMax = e.max;
            ProgressValue = e.pos;
        }
        private void initUpdater()
        {
            // Disposes any previous updater before creating the new one and hooking its progress
            // and run events. The constructor is the only caller.
            if (Updater != null)
            {
                Updater.Dispose();
                Updater = null;
            }
            Updater = new PF3_Update.PfUpdate("");
            Updater.evProgress += _updater_evProgress;
            Updater.evSendRun += _updater_evSendRun;            
        }

        private void initPortlist()
        {
            List<String> _Exclude = new List<string>();
                                    
            // PortExclusion is a semicolon list. For example, "COM1;;COM3" excludes COM1 and COM3,
            // because empty entries are dropped.
            if (_config != null && _config.AppSettings.Settings.AllKeys.Contains("PortExclusion"))
            {
                char[] Separator = { ';' };
                _Exclude = _config.AppSettings.Settings["PortExclusion"].Value.Split(Separator, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
            _ComPorts.Clear();
            List<String> portNames = MnExtendedSerialPort.GetSelectedComPorts(_Exclude);
            PortCompare pc = new PortCompare();
            // The port names are ordered with PortCompare before being shown.
            portNames.Sort(pc);
            foreach (String p in portNames)
            {
                _ComPorts.Add(p);
            }
           
        }
        #endregion
        #region Public Methods

        internal void FindPF3()
        {
            try
            {                
                // Clears the firmware source so a path from an earlier search is not reused. A
                // failure from FindPF shows the message and shuts the application down.
                _UpdateFileName = "";
                _updater.FindPF();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                System.Windows.Application.Current.Shutdown();
            }
        }
        #endregion Public Methods
        #region ViewModelProperties

        public ICommand FindPF
        {
            get
            {                
                return _findPFCommand;
            }
            private set
            {
                // The private setters cast with "as", so assigning a command of another type
                // stores null.
                _findPFCommand = value as FindPFCommand;
            }
        }
        public ICommand UnlockPf
        {
            get
            {
                return _unlockPFCommand;
            }
            private set
            {
                _unlockPFCommand = value as UnlockPfCommand;
            }
        }
        public ICommand RunPf
        {
            get
            {
                return _runPfCommand;
            }
            private set
            {
                _runPfCommand = value as RunPfCommand;
            }
        }
        public ICommand LoadFw
        {
            get
            {
                return _loadFirmwareCommand;
            }
            private set
            {
                _loadFirmwareCommand = value as LoadFirmwareCommand;
            }
        }
        public ICommand WriteFw
        {
            get
            {
                return _writeFirmwareCommand;
            }
            private set
            {
                _writeFirmwareCommand = value as WriteFirmwareCommand;
            }
        }
        public ICommand UserUpdate
        {
            get
            {
                return _UserUpdate;
            }
            private set
            {
                _UserUpdate = value as UserUpdateProcessCommand;
            }
        }
        public ObservableCollection<String> ComPorts
        {
            get
            {
                return _ComPorts;
            }
        }
        public String SelectedComPort
        {
            get
            {
                return _selectedComPort;
            }
            set
            {
                // There is no equality check, so every set calls SetPortName and raises a
                // notification, even for an unchanged or null value.
                _selectedComPort = value;
                Updater.SetPortName(_selectedComPort);
                SendPropertyChanged("SelectedComPort");
            }
        }
        public TaskbarItemProgressState ProgressState
        {
            get
            {
                return _pState;
            }
            set
            {
                _pState = value;
                SendPropertyChanged("ProgressState");
            }
        }

        public System.Windows.Visibility ComSelectionVisibility
        {
            get
            {
                return _ComSelectionVisibility;
            }
            set
            {
                _ComSelectionVisibility = value;
                SendPropertyChanged("ComSelectionVisibility");
            }
        }
  
        public PF3_Update.PfUpdate Updater
        {
            get
            {
                return _updater;
            }
            private set
            {
                _updater = value;
                SendPropertyChanged("Updater");
            }
        }

        public string DeviceSoftwareversion
        {
            get
            {
                return _DeviceSoftwareversion;
            }
            set
            {
                _DeviceSoftwareversion = value;
                SendPropertyChanged("DeviceSoftwareversion");
            }
        }

        public string LoadedSoftwareVersion
        {
            get
            {
                return _LoadedSoftwareVersion;
            }
            set
            {
                _LoadedSoftwareVersion = value;
                SendPropertyChanged("LoadedSoftwareVersion");
            }
        }

        public System.Windows.Media.Brush VersionBackground
        {
            get
            {
                return m_VersionBackground;
            }
            set
            {
                m_VersionBackground = value;
                SendPropertyChanged("VersionBackground");
            }
        }

        public double ProgressMax
        {
            get
            {
                return _progressMax;
            }
            set
            {
                // Exact double comparison; only a different value is stored and announced.
                if (_progressMax != value)
                {
                    _progressMax = value;
                    SendPropertyChanged("ProgressMax");
                }
            }
        }

        public double ProgressValue
        {
            get
            {
                return _progressValue;
            }
            set
            {
                if (_progressValue != value)
                {
                    _progressValue = value;
                    SendPropertyChanged("ProgressValue");
                }
            }
        }
        public String Title
        {
            get
            {
                return _Title;
            }
            // The title changes only inside this class, through the constructor's version suffix.
            private set
            {
                _Title = value;
                SendPropertyChanged("Title");
            }
        }

        public String DeviceType
        {
            get
            {
                return m_DeviceType;
            }
            set
            {
                m_DeviceType = value;
                SendPropertyChanged("DeviceType");
            }
        }
        #endregion ViewModelProperties

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region methods

        private void SendPropertyChanged(String pName)
        {
            if(PropertyChanged != null)PropertyChanged(this, new PropertyChangedEventArgs(pName));
        }

        /// <summary>
        /// Starts the server update. The address is UpdateAddress, plus "/" if it is missing, plus
        /// DescriptionFile; for example "base" and "list.txt" give "base/list.txt". If either
        /// setting is missing, the lookup fails and the message box catch handles it.
        /// </summary>
        internal void StartUserUpdate()
        {
            try
            {
                using (System.Net.WebClient wc = new System.Net.WebClient())
                {                                            
                    if(_config != null)
                    {
                        string downloadLink = _config.AppSettings.Settings["UpdateAddress"].Value;
                        if(!downloadLink.EndsWith("/", StringComparison.InvariantCulture)) downloadLink += "/";
                        downloadLink += _config.AppSettings.Settings["DescriptionFile"].Value;
                        wc.DownloadStringCompleted += wc_DownloadStringCompleted;
                        // The call returns at once. The downloaded text arrives in
                        // wc_DownloadStringCompleted.
                        wc.DownloadStringAsync(new Uri(downloadLink));
                    }
                    else
                    {
                        // Without a configuration, the user is offered a local file.
                        // initProgrammUpdate runs only if a name results.
                        NoServerMessage();
                        if(!String.IsNullOrEmpty(_UpdateFileName)) Updater.initProgrammUpdate();
                    }
                }
            }
            catch(Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }
        /// <summary>
        /// Parses the description file. Each line has the form "key;path", for example "PF3;
        /// fw/pf3.hex" gives key "PF3" and path "fw/pf3.hex". A failed download makes e.Result
        /// throw, which leads to the catch and the local file offer.
        /// </summary>
        private void wc_DownloadStringCompleted(object sender, System.Net.DownloadStringCompletedEventArgs e)
        {
            try
            {
                if (e.Result != null)
                {
                    _ServerFilePathes.Clear();
                    string[] lines = e.Result.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string line in lines)
                    {
                        string[] pair = line.Split(new char[] { ';' });
                        // Lines without exactly one semicolon are skipped. When a key repeats, the
                        // first line wins.
                        if (pair.Length == 2 && !_ServerFilePathes.ContainsKey(pair[0].Trim()))
                        {
                            _ServerFilePathes.Add(pair[0].Trim(), pair[1].Trim());
                        }
                    }
                    _UpdateFileName = _config.AppSettings.Settings["UpdateAddress"].Value;
                    // PF1 and PF2 have no server entry, and any type not listed here also keeps
                    // the bare address. PF12Plus is looked up under "PF12+", and PF3 under "PF3".
                    switch (Updater.PfInfo.PfTyp)
                    {
                        case PF_Update.PfType.PF1:
                        case PF_Update.PfType.PF2:
                            break;
                        case PF_Update.PfType.PF12Plus:
                            if (_ServerFilePathes.ContainsKey("PF12+"))
                            {
                                if (!_UpdateFileName.EndsWith("/", StringComparison.InvariantCulture)) _UpdateFileName += "/";
                                _UpdateFileName += _ServerFilePathes["PF12+"];
                            }
                            break;
                        case PF_Update.PfType.PF3:
                            if (_ServerFilePathes.ContainsKey("PF3"))
                            {
                                if (!_UpdateFileName.EndsWith("/", StringComparison.InvariantCulture)) _UpdateFileName += "/";
                                _UpdateFileName += _ServerFilePathes["PF3"];
                            }
                            break;
                    }
                    // No entry for this device type: the bare server address is no firmware file.
                    if (_UpdateFileName == _config.AppSettings.Settings["UpdateAddress"].Value) _UpdateFileName = "";
                    // An empty name offers a local file. initProgrammUpdate then runs only if a
                    // server path or a user-chosen file exists.
                    if (String.IsNullOrEmpty(_UpdateFileName))
                    {
                        NoServerMessage();
                    }
                    if (!String.IsNullOrEmpty(_UpdateFileName)) Updater.initProgrammUpdate();
                }
                else
                {
                    NoServerMessage();
                    if (!String.IsNullOrEmpty(_UpdateFileName)) Updater.initProgrammUpdate();
                }
            }
            catch (Exception)
            {
                NoServerMessage();
                if (!String.IsNullOrEmpty(_UpdateFileName)) Updater.initProgrammUpdate();
            }            
        }

        /// <summary>
        /// Asks in English and German. On Yes, an existing selected file becomes _UpdateFileName.
        /// No or Cancel leaves any earlier value in place. DefaultExt does not restrict which files
        /// the dialog shows.
        /// </summary>
        private void NoServerMessage()
        {
            if (MessageBox.Show("No update data were found on the server or the server is not accessible. Do you want to load a firmware from your hard drive?"
                                + Environment.NewLine + Environment.NewLine + " Es wurden keine Daten auf dem Server gefunden oder der Server ist nicht erreichbar. Möchten Sie eine Firmware von Ihrer lokalen Festplatte laden?", "No update data were found!", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                Microsoft.Win32.OpenFileDialog ofd = new Microsoft.Win32.OpenFileDialog();
                ofd.DefaultExt = "*.hex";
                if (ofd.ShowDialog() == true)
                {
                    if (System.IO.File.Exists(ofd.FileName))
                    {
                        _UpdateFileName = ofd.FileName;
                    }
                }
            }
        }

        /// <summary>
        /// Must run on the UI thread because it shows a message box. When the file's firmware type
        /// differs from the device type, answering No returns before progress or flashing starts.
        /// Otherwise the taskbar progress becomes Normal and the whole flash is written.
        /// </summary>
        public void WriteFirmware()
        {
            if(Updater.SwFirmwareType != Updater.PfInfo.PfTyp)
            {
                if (System.Windows.MessageBox.Show("The selected firmware does not match the connected device you want to program anyway? Attention, the device could be damaged by the action!", "The selected firmware does not match", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.No)
                {
                    return;
                }
            }
            ProgressState = TaskbarItemProgressState.Normal;
            Updater.WriteCompleteFlash();
        }
        #endregion
    }
}
