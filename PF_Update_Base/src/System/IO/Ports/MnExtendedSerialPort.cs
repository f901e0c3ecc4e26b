using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Management;

namespace System.IO.Ports
{
    /// <summary>
    /// Represents a serial port resource class.
    /// </summary>
    public class MnExtendedSerialPort : SerialPort
    {
        #region Methods

        /// <summary>
        /// Gets a list of available serial ports names by excluding processes specified by exclusion text.
        /// </summary>
        /// <param name="exclusionTexts">The exclusion text that part of the current process to be skipped.</param>
        /// <returns></returns>
        public static List<string> GetSelectedComPorts(List<string> exclusionTexts)
        {
            // Only entities that end in "(name)" for a name from GetPortNames are kept, so each
            // result is a port the system currently reports.
            Dictionary<string, string> filteredPorts = new Dictionary<string, string>();
            try
            {
                // Only Plug and Play entities whose ClassGuid matches this value are returned.
                // With no % or _ in the pattern, LIKE acts as an equality test.
                ManagementObjectCollection moReturn = GetManagementObjectCollection("Win32_PnPEntity", "ClassGuid", "{4D36E978-E325-11CE-BFC1-08002BE10318}");
                string[] names = SerialPort.GetPortNames(); // Get serial port names
                using (moReturn)
                foreach (ManagementObject mo in moReturn)
                {
                    // An entity with no Name value throws here, and the exception reaches the
                    // caller through the rethrow.
                    string portName;
                    using (mo) portName = mo["Name"].ToString();
                    foreach (string portDevice in names)
                    {
                        // Matching the bracketed suffix keeps COM1 from matching a device named
                        // "...(COM10)", because "(COM10)" does not end with "(COM1)".
                        if (portName.EndsWith(string.Format(CultureInfo.InvariantCulture, "({0})", portDevice), StringComparison.InvariantCulture))
                        {
                            /*
                                            examples:
                                            Silicon Laboratories CP210x USB to UART Bridge (COM8)
                                            Silicon Laboratories CP210x USB to UART Bridge (COM9)
                            */
                            bool include = true;
                            if (exclusionTexts != null)
                            {
                                foreach (string etext in exclusionTexts)
                                {
                                    // The match is case-sensitive. An empty or blank exclusion
                                    // text matches every port, and a null entry throws.
                                    if (portName.Contains(etext.Trim()))
                                    {
                                        include = false;
                                        break;
                                    }
                                }

                            }

                            if (include)
                            {
                                // When two entities name the same port, only the first is kept.
                                // The dictionary variant below throws instead.
                                if (!filteredPorts.ContainsKey(portDevice))
                                {
                                    filteredPorts.Add(portDevice, portName);
                                }
                            }
                        }
                    }
                }
                // Ports come back in discovery order, not sorted by number.
                return filteredPorts.Keys.ToList();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Gets a list of available serial ports names by excluding processes specified by exclusion text.
        /// </summary>
        /// <param name="exclusionTexts">The exclusion text that part of the current process to be skipped.</param>
        /// <returns></returns>
        public static Dictionary<string, string> GetSelectedComPortsDict(List<string> exclusionTexts)
        {
            Dictionary<string, string> filteredPorts = new Dictionary<string, string>();
            try
            {
                ManagementObjectCollection moReturn = GetManagementObjectCollection("Win32_PnPEntity", "ClassGuid", "{4D36E978-E325-11CE-BFC1-08002BE10318}");
                string[] names = SerialPort.GetPortNames(); // Get serial port names
                using (moReturn)
                foreach (ManagementObject mo in moReturn)
                {
                    string portName;
                    using (mo) portName = mo["Name"].ToString();
                    foreach (string portDevice in names)
                    {
                        if (portName.EndsWith(string.Format(CultureInfo.InvariantCulture, "({0})", portDevice), StringComparison.InvariantCulture))
                        {
                            /*
                                            examples:
                                            Silicon Laboratories CP210x USB to UART Bridge (COM8)
                                            Silicon Laboratories CP210x USB to UART Bridge (COM9)
                            */
                            bool include = true;
                            if (exclusionTexts != null)
                            {
                                foreach (string etext in exclusionTexts)
                                {
                                    if (portName.Contains(etext.Trim()))
                                    {
                                        include = false;
                                        break;
                                    }
                                }

                            }

                            if (include)
                            {
                                // Unlike GetSelectedComPorts, a second entity with the same port
                                // name makes Add throw ArgumentException, which reaches the
                                // caller.
                                filteredPorts.Add(portDevice, portName);
                            }
                        }
                    }
                }
                return filteredPorts;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Gets the Wmi scope for all settings.
        /// </summary>
        /// <param name="Root">The root of namespace.</param>
        /// <param name="Table">The Wmi table to query.</param>
        /// <returns></returns>
        public static ManagementObjectCollection GetManagementObjectCollection(string Root, string Table)
        {
            try
            {
                // Root is the WMI namespace path to search. The returned collection is
                // IDisposable, and the caller must dispose it.
                using (ManagementObjectSearcher Searcher = new ManagementObjectSearcher(Root, "SELECT * FROM " + Table))
                {
                    return Searcher.Get();
                }
            }
            catch
            {
                throw;
            }

        }

        /// <summary>
        /// Gets the Wmi scope for filtered settings.
        /// </summary>
        /// <param name="Table">The Wmi table to query.</param>
        /// <param name="Field">The field to look.</param>
        /// <param name="Value">The filter.</param>
        /// <returns></returns>
        public static ManagementObjectCollection GetManagementObjectCollection(string Table, string Field, string Value)
        {
            try
            {
                // Backslashes are doubled before quotes are escaped. The other order would double
                // the backslash added for each quote. Example: a'b becomes a\'b. A null Value
                // becomes an empty pattern.
                string escapedValue = (Value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
                // Table and Field are inserted as given and must be valid WQL names. % and _ in
                // Value still act as LIKE wildcards.
                using (ManagementObjectSearcher Searcher = new ManagementObjectSearcher("SELECT * FROM " + Table + " WHERE " + Field + " LIKE '" + escapedValue + "'"))
                {
                    return Searcher.Get();
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// With no namespace argument, the searcher uses the library's default WMI namespace.
        /// </summary>
        public static ManagementObjectCollection GetManagementObjectCollection(string Table)
        {
            try
            {
                using (ManagementObjectSearcher Searcher = new ManagementObjectSearcher("SELECT * FROM " + Table))
                {
                    return Searcher.Get();
                }
            }
            catch
            {
                throw;
            }
        }
        #endregion
    }
}
