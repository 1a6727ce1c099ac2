/*
 * Gathers facts about the local Windows machine and the account running the process, and writes
 * diagnostic dumps of them to a log. The constructor creates the logger and then runs a single WMI
 * query over Win32_ComputerSystem, which fills the domain name, the domain-membership flag and the
 * process account name that the read-only properties expose. Only when the machine is in a domain
 * does it go on to call the native DsGetDcName API through GetDomainInfo, copying the returned
 * buffer into a managed DOMAIN_CONTROLLER_INFO and freeing it. GetOSInfo builds a one-line OS
 * description from WMI, and falls back to Environment data when WMI gives nothing. DumpSystemInfo
 * logs that line, the culture's date/time formats and every non-null computer-system property
 * between begin and end banners.
 */
using System;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace SystemLibrary
{
    /// <summary>
    /// Gathers its data once, in the constructor; after that the public properties only return the
    /// stored fields and do not query again. Each failing step is caught and logged, so a partly
    /// filled instance is still built rather than an exception reaching the caller.
    /// </summary>
    public class SystemInfo
    {
        /// <summary>
        /// The logger functionality.
        /// </summary>
        private static Logger m_logger;

        /// <summary>
        /// Domain controller information class.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class DOMAIN_CONTROLLER_INFO
        {
            /// <summary>
            /// The layout is sequential and Marshal.PtrToStructure maps fields by position, so the
            /// field order and types must match the native structure exactly. Each string is held
            /// there as a pointer to a wide string, because CharSet is Unicode.
            /// </summary>
            [MarshalAs(UnmanagedType.LPTStr)]
            public string domainControllerName;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string domainControllerAddress;

            public uint domainControllerAddressType;
            /// <summary>
            /// A Guid is marshaled inline as 16 bytes, so it moves the offsets of every field after
            /// it.
            /// </summary>
            public Guid domainGuid;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string domainName;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string dnsForestName;

            public uint flags;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string dcSiteName;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string clientSiteName;

            /// <summary>
            /// Starts every string as empty rather than null, so an instance built here can be read
            /// without null checks. Instances produced by Marshal.PtrToStructure get their values
            /// from the native buffer instead.
            /// </summary>
            public DOMAIN_CONTROLLER_INFO()
            {
                domainControllerName = "";
                domainControllerAddress = "";
                domainControllerAddressType = 0;
                domainName = "";
                dnsForestName = "";
                flags = 0;
                dcSiteName = "";
                clientSiteName = "";
            }
        }

        /// <summary>
        /// With CharSet.Auto on Windows NT-family systems, strings are passed as wide characters,
        /// which matches the Unicode layout of DOMAIN_CONTROLLER_INFO. On success the last argument
        /// receives a buffer the API allocated; the caller must release it with NetApiBufferFree.
        /// </summary>
        [DllImport("Netapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int DsGetDcName(
        [MarshalAs(UnmanagedType.LPTStr)] string ComputerName,
        [MarshalAs(UnmanagedType.LPTStr)] string DomainName,
        [In] int DomainGuid, // NULL == int
        [MarshalAs(UnmanagedType.LPTStr)] string SiteName,
        uint Flags,
        out IntPtr pDOMAIN_CONTROLLER_INFO
        );

        /// <summary>
        /// Releases the buffer that DsGetDcName hands back; GetDomainInfo calls it in a finally
        /// block once the data has been copied out.
        /// </summary>
        [DllImport("Netapi32.dll", SetLastError = true)]
        static extern int NetApiBufferFree(IntPtr Buffer);

        /// <summary>
        /// System information.
        /// </summary>
        private bool m_isMashineInDomain;
        /// <summary>
        /// Null unless the machine reported PartOfDomain as true and GetDomainInfo succeeded;
        /// callers of domainControllerInfo must expect null.
        /// </summary>
        private DOMAIN_CONTROLLER_INFO m_DCInfo;

        /// <summary>
        /// Domain controller info.
        /// </summary>
        public DOMAIN_CONTROLLER_INFO domainControllerInfo { get { return m_DCInfo; } }

        /// <summary>
        /// Current domain.
        /// </summary>
        public string currentDomain { get { return m_currentDomain; } }

        /// <summary>
        /// Is the machine in a domain.
        /// </summary>
        public bool isMashineInDomain { get { return m_isMashineInDomain; } }

        /// <summary>
        /// The user name, which runs the process.
        /// </summary>
        private string m_currentDomain = "";
        /// <summary>
        /// Filled from the WMI UserName property, which is the user signed in to the machine and
        /// may differ from the account that runs the process; Convert.ToString turns a null value
        /// into an empty string.
        /// </summary>
        private string m_userName = "";
        /// <summary>
        /// The full name of the process identity, for example "CORP\svc_app" for a domain account.
        /// </summary>
        private string m_runAsUserName = "";
        /// <summary>
        /// The part after the last backslash of runAsUserName, for example "svc_app" from
        /// "CORP\svc_app"; a name without a backslash is kept whole.
        /// </summary>
        private string m_runAsUserNameOnly = "";

        /// <summary>
        /// The user name, which runs the process.
        /// </summary>
        public string runAsUserName { get { return m_runAsUserName; } }
        public string runAsUserNameOnly { get { return m_runAsUserNameOnly; } }

        /// <summary>
        /// Constructor.
        /// </summary>
        public SystemInfo()
        {
            // Must come before CollectLocalComputerInfo, because every step of the collection
            // writes to this logger.
            m_logger = new Logger("SystemInfo");

            // Runs the WMI query, the identity lookup and, for domain members, the domain
            // controller lookup, all synchronously inside the constructor.
            CollectLocalComputerInfo();
        }

        /// <summary>
        /// Retrieve local machine information
        /// </summary>
        private void CollectLocalComputerInfo()
        {
            // Declared outside the try so the finally block can dispose whatever was created, even
            // if the query fails partway.
            ManagementObjectSearcher searcher = null;
            ManagementObjectCollection objCol = null;
            try
            {
                m_logger.WriteToLog(LogLevel.LL_INFO, "Try to Collect Local Computer Info. ");

                string wmqQuery = "select * from Win32_ComputerSystem";

                
                ManagementScope scope = new ManagementScope(@"root\cimv2");
                SelectQuery query = new SelectQuery(wmqQuery);

                // Initialize an object searcher with this query.
                searcher = new ManagementObjectSearcher(scope, query);

                // Get the results of this query.
                objCol = searcher.Get();

                // Win32_ComputerSystem normally yields one row; if several came back, the values
                // from the last one would remain in the fields.
                foreach (ManagementObject obj in objCol)
                {
                    if (obj != null)
                    {
                        // If the Domain value is null, ToString throws; the outer catch logs it as
                        // fatal, skipping the rest of this row. The second try block below still
                        // runs.
                        m_currentDomain = obj.GetPropertyValue("Domain").ToString();
                        m_userName = Convert.ToString(obj["UserName"]);

                        // Kept in its own try so a missing PartOfDomain property does not lose the
                        // domain and user name already read; m_isMashineInDomain then stays false.
                        try
                        {
                            // Unboxing a null value to bool throws, which lands in the catch below
                            // and leaves the flag false, so no domain controller lookup happens
                            // later.
                            m_isMashineInDomain = (bool)obj.GetPropertyValue("PartOfDomain");

                        }
                        catch (Exception ex)
                        {
                            m_logger.WriteToLog(LogLevel.LL_ERROR, "Could not get the PartOfDomain property. Some systems don't have this.", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteToLog(LogLevel.LL_FATAL, "Could not get the current user name and domain name. ", ex);
            }
            finally
            {
                // Disposes the collection before the searcher that produced it.
                if (objCol != null)
                    objCol.Dispose();
                if (searcher != null)
                    searcher.Dispose();
            }

            // Separate from the WMI block so the process identity is still read when WMI fails.
            try
            {
                m_runAsUserName = WindowsIdentity.GetCurrent().Name;
                m_runAsUserNameOnly = m_runAsUserName;

                char[] split = { '\\' };
                // Splitting "CORP\svc_app" on the backslash gives ["CORP", "svc_app"], and the
                // last element becomes the short name.
                var splitString = m_runAsUserName.Split(split);
                if (splitString.Length > 0)
                {
                    m_runAsUserNameOnly = splitString[splitString.Length - 1];
                }

                // Depends on the PartOfDomain value read above; a machine in a workgroup leaves
                // m_DCInfo null.
                if (m_isMashineInDomain)
                {
                    m_DCInfo = GetDomainInfo();
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteToLog(LogLevel.LL_FATAL, "Could not gather the system information. ", ex);
            }
        }

        /// <summary>
        /// Dump the system information to the log file.
        /// </summary>
        public void DumpSystemInfo()
        {
            // Disposed in the finally block, which also writes the closing banner, so the dump is
            // always bracketed by begin and end lines in the log.
            ManagementObjectSearcher searcher = null;
            ManagementObjectCollection objCol = null;
            try
            {
                m_logger.WriteToLog(LogLevel.LL_INFO, "Try to Dump System Info.");

                // Call the MSWIN32 class to retrieve the host information
                string wmqQuery = "select * from Win32_ComputerSystem";

                
                ManagementScope scope = new ManagementScope(@"root\cimv2");
                SelectQuery query = new SelectQuery(wmqQuery);

                // Initialize an object searcher with this query.
                searcher = new ManagementObjectSearcher(scope, query);

                // Get the results of this query.
                objCol = searcher.Get();

                // An empty line separates the dump visually from the earlier log entries.
                m_logger.WriteToLog(LogLevel.LL_INFO, "");
                m_logger.WriteToLog(LogLevel.LL_INFO, "================= Begin of the system information dump =================");

                // GetOSInfo and DumpDateTimeFormats log their own "Try to..." lines, so those
                // entries appear inside the banners before the property list.
                m_logger.WriteToLog(LogLevel.LL_INFO, "OS Version: " + GetOSInfo());               

                m_logger.WriteToLog(LogLevel.LL_INFO, "Current Date and Time Formats: ");
                DumpDateTimeFormats();
                m_logger.WriteToLog(LogLevel.LL_INFO, "");

                // Each property is read twice, once for the null test and once for formatting;
                // null values are left out of the log rather than printed as blanks. An exception
                // from any read ends the loop, skips the remaining properties and is logged as
                // fatal.
                foreach (ManagementObject obj in objCol)
                {
                    if (obj.GetPropertyValue("AdminPasswordStatus") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("AdminPasswordStatus:\t\t{0}", obj.GetPropertyValue("AdminPasswordStatus")));
                    if (obj.GetPropertyValue("AutomaticResetBootOption") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("AutomaticResetBootOption:\t\t{0}", obj.GetPropertyValue("AutomaticResetBootOption")));
                    if (obj.GetPropertyValue("AutomaticResetCapability") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("AutomaticResetCapability:\t\t{0}", obj.GetPropertyValue("AutomaticResetCapability")));
                    if (obj.GetPropertyValue("BootOptionOnLimit") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("BootOptionOnLimit:\t\t{0}", obj.GetPropertyValue("BootOptionOnLimit")));
                    if (obj.GetPropertyValue("BootOptionOnWatchDog") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("BootOptionOnWatchDog:\t\t{0}", obj.GetPropertyValue("BootOptionOnWatchDog")));
                    if (obj.GetPropertyValue("BootROMSupported") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("BootROMSupported:\t\t{0}", obj.GetPropertyValue("BootROMSupported")));
                    if (obj.GetPropertyValue("BootupState") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("BootupState:\t\t{0}", obj.GetPropertyValue("BootupState")));
                    if (obj.GetPropertyValue("Caption") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("Caption:\t\t{0}", obj.GetPropertyValue("Caption")));
                    if (obj.GetPropertyValue("ChassisBootupState") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("ChassisBootupState:\t\t{0}", obj.GetPropertyValue("ChassisBootupState")));
                    if (obj.GetPropertyValue("CreationClassName") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("CreationClassName:\t\t{0}", obj.GetPropertyValue("CreationClassName")));
                    if (obj.GetPropertyValue("CurrentTimeZone") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("CurrentTimeZone:\t\t{0}", obj.GetPropertyValue("CurrentTimeZone")));
                    if (obj.GetPropertyValue("DaylightInEffect") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("DaylightInEffect:\t\t{0}", obj.GetPropertyValue("DaylightInEffect")));
                    if (obj.GetPropertyValue("Description") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("Description:\t\t{0}", obj.GetPropertyValue("Description")));
                    if (obj.GetPropertyValue("Domain") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("Domain:\t\t{0}", obj.GetPropertyValue("Domain")));
                    if (obj.GetPropertyValue("DomainRole") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("DomainRole:\t\t{0}", obj.GetPropertyValue("DomainRole")));
                    if (obj.GetPropertyValue("EnableDaylightSavingsTime") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("EnableDaylightSavingsTime:\t\t{0}", obj.GetPropertyValue("EnableDaylightSavingsTime")));
                    if (obj.GetPropertyValue("FrontPanelResetStatus") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("FrontPanelResetStatus:\t\t{0}", obj.GetPropertyValue("FrontPanelResetStatus")));
                    if (obj.GetPropertyValue("InfraredSupported") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("InfraredSupported:\t\t{0}", obj.GetPropertyValue("InfraredSupported")));
                    if (obj.GetPropertyValue("InitialLoadInfo") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("InitialLoadInfo:\t\t{0}", obj.GetPropertyValue("InitialLoadInfo")));
                    if (obj.GetPropertyValue("InstallDate") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("InstallDate:\t\t{0}", obj.GetPropertyValue("InstallDate")));
                    if (obj.GetPropertyValue("KeyboardPasswordStatus") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("KeyboardPasswordStatus:\t\t{0}", obj.GetPropertyValue("KeyboardPasswordStatus")));
                    if (obj.GetPropertyValue("LastLoadInfo") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("LastLoadInfo:\t\t{0}", obj.GetPropertyValue("LastLoadInfo")));
                    if (obj.GetPropertyValue("Manufacturer") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("Manufacturer:\t\t{0}", obj.GetPropertyValue("Manufacturer")));
                    if (obj.GetPropertyValue("Model") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("Model:\t\t{0}", obj.GetPropertyValue("Model")));
                    if (obj.GetPropertyValue("Name") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("Name:\t\t{0}", obj.GetPropertyValue("Name")));
                    if (obj.GetPropertyValue("NameFormat") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("NameFormat:\t\t{0}", obj.GetPropertyValue("NameFormat")));
                    if (obj.GetPropertyValue("NetworkServerModeEnabled") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("NetworkServerModeEnabled:\t\t{0}", obj.GetPropertyValue("NetworkServerModeEnabled")));
                    if (obj.GetPropertyValue("PartOfDomain") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("PartOfDomain:\t\t{0}", obj.GetPropertyValue("PartOfDomain")));
                    if (obj.GetPropertyValue("PauseAfterReset") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("PauseAfterReset:\t\t{0}", obj.GetPropertyValue("PauseAfterReset")));
                    // PowerManagementCapabilities is an array in WMI, so string.Format prints the
                    // array's type name rather than its elements.
                    if (obj.GetPropertyValue("PowerManagementCapabilities") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("PowerManagementCapabilities:\t\t{0}", obj.GetPropertyValue("PowerManagementCapabilities")));
                    if (obj.GetPropertyValue("PowerManagementSupported") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("PowerManagementSupported:\t\t{0}", obj.GetPropertyValue("PowerManagementSupported")));
                    if (obj.GetPropertyValue("PowerOnPasswordStatus") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("PowerOnPasswordStatus:\t\t{0}", obj.GetPropertyValue("PowerOnPasswordStatus")));
                    if (obj.GetPropertyValue("PowerState") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("PowerState:\t\t{0}", obj.GetPropertyValue("PowerState")));
                    if (obj.GetPropertyValue("PowerSupplyState") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("PowerSupplyState:\t\t{0}", obj.GetPropertyValue("PowerSupplyState")));
                    if (obj.GetPropertyValue("PrimaryOwnerContact") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("PrimaryOwnerContact:\t\t{0}", obj.GetPropertyValue("PrimaryOwnerContact")));
                    if (obj.GetPropertyValue("PrimaryOwnerName") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("PrimaryOwnerName:\t\t{0}", obj.GetPropertyValue("PrimaryOwnerName")));
                    if (obj.GetPropertyValue("ResetCapability") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("ResetCapability:\t\t{0}", obj.GetPropertyValue("ResetCapability")));
                    if (obj.GetPropertyValue("ResetCount") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("ResetCount:\t\t{0}", obj.GetPropertyValue("ResetCount")));
                    if (obj.GetPropertyValue("ResetLimit") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("ResetLimit:\t\t{0}", obj.GetPropertyValue("ResetLimit")));
                    if (obj.GetPropertyValue("Status") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("Status:\t\t{0}", obj.GetPropertyValue("Status")));
                    if (obj.GetPropertyValue("SystemStartupDelay") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("SystemStartupDelay:\t\t{0}", obj.GetPropertyValue("SystemStartupDelay")));
                    if (obj.GetPropertyValue("SystemType") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("SystemType:\t\t{0}", obj.GetPropertyValue("SystemType")));
                    if (obj.GetPropertyValue("ThermalState") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("ThermalState:\t\t{0}", obj.GetPropertyValue("ThermalState")));
                    if (obj.GetPropertyValue("TotalPhysicalMemory") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("TotalPhysicalMemory:\t\t{0}", obj.GetPropertyValue("TotalPhysicalMemory")));
                    if (obj.GetPropertyValue("UserName") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("UserName:\t\t{0}", obj.GetPropertyValue("UserName")));
                    if (obj.GetPropertyValue("WakeUpType") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("WakeUpType:\t\t{0}", obj.GetPropertyValue("WakeUpType")));
                    if (obj.GetPropertyValue("Workgroup") != null)
                        m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("Workgroup:\t\t{0}", obj.GetPropertyValue("Workgroup")));
                }
            }
            catch (Exception ex)
            {
                // The end banner is still written by the finally block after this fatal entry.
                m_logger.WriteToLog(LogLevel.LL_FATAL, "Error. ", ex);
            }
            finally
            {
                if (objCol != null)
                    objCol.Dispose();
                if (searcher != null)
                    searcher.Dispose();
                // Written even when the query failed, so every begin banner in the log has a
                // matching end banner.
                m_logger.WriteToLog(LogLevel.LL_INFO, "================= End of the system information dump =================");
            }
        }


        /// <summary>
        /// Get the domain information.
        /// </summary>
        public DOMAIN_CONTROLLER_INFO GetDomainInfo()
        {
            // Starts as IntPtr.Zero so the finally block frees only a buffer that DsGetDcName
            // actually returned.
            IntPtr pdomainControllerInfo = IntPtr.Zero;
            // Remains null when the call fails or throws, and that null is what the method
            // returns.
            DOMAIN_CONTROLLER_INFO domainControllerInfo = null;
            try
            {

                m_logger.WriteToLog(LogLevel.LL_INFO, "Try to get the domain information. ");
                // An empty computer name asks the local machine to do the lookup, and the domain
                // comes from the WMI Domain value. The flags combine to 0x40000000 | 0x200 | 0x10
                // = 0x40000210: a directory-service domain controller that has an IP address, with
                // DNS-style names in the result.
                var ret = DsGetDcName("", m_currentDomain, 0, "",
                    (uint)(DSGETDCNAME_FLAGS.DS_RETURN_DNS_NAME
                    | DSGETDCNAME_FLAGS.DS_IP_REQUIRED
                    | DSGETDCNAME_FLAGS.DS_DIRECTORY_SERVICE_REQUIRED),
                    out pdomainControllerInfo);

                // DsGetDcName returns 0 on success; any other value is an error code, and the
                // method then returns null without logging it.
                if (ret == 0)
                {
                    // PtrToStructure copies the native strings into managed strings, so the result
                    // stays valid after the native buffer is freed in the finally block.
                    domainControllerInfo = (DOMAIN_CONTROLLER_INFO)Marshal.PtrToStructure(pdomainControllerInfo, typeof(DOMAIN_CONTROLLER_INFO));
                    domainControllerInfo.domainControllerAddress = domainControllerInfo.domainControllerAddress.Replace("\\", "");
                    string s = "Forest : " + domainControllerInfo.dnsForestName + "\r\n";
                    s += "DC-Site: " + domainControllerInfo.domainControllerName + "\r\n";
                    s += " Client: " + domainControllerInfo.clientSiteName + "\r\n";
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteToLog(LogLevel.LL_FATAL, "Could not get the domain information", ex);
            }
            finally
            {
                // Runs on both success and exception, so the native buffer is released on every
                // path where one was handed back.
                if (pdomainControllerInfo != IntPtr.Zero)
                    NetApiBufferFree(pdomainControllerInfo);
            }

            return domainControllerInfo;
        }

        /// <summary>
        /// Get OS company name and version.
        /// </summary>
        /// <returns>OS name.</returns>
        /// <remarks>
        ///Name Platform Major Version  Minor Version  Service Pack
        ///Windows NT 4.0 Win32NT 4	  0
        ///Windows 2000 Win32NT 5	  0
        ///Windows XP Win32NT 5	  1
        ///Windows 2003 Win32NT 5	  2
        ///Windows Vista Win32NT 6	  0
        ///Windows 2008 Win32NT 6	  0
        ///Windows 2008 R2 Win32NT 6	  1
        ///Windows 7 Win32NT 6		  1
        ///Windows 8 Win32NT 6		  2
        ///Windows 8.1 Win32NT 6		  3
        /// </remarks>
        public string GetOSInfo()
        {
            // Stays empty if WMI yields no usable caption; the legacy fallback after the try block
            // uses that as its signal.
            string os = "";
            // 0 means "not yet known"; WMI sets 32 or 64, and if it stays 0 the
            // environment-variable fallback is used.
            int osArchitecture = 0;
            ManagementObjectSearcher searcher = null;
            ManagementObjectCollection objCol = null;

            try
            {
                m_logger.WriteToLog(LogLevel.LL_INFO, "Try to get OS version. ");

                // Uses the default WMI scope, root\cimv2, the same namespace the other queries
                // name explicitly.
                searcher = new ManagementObjectSearcher("SELECT * FROM  Win32_OperatingSystem");
                objCol = searcher.Get();

                foreach (var managementObject in objCol)
                {
                    object caption = managementObject.GetPropertyValue("Caption");

                    if (caption != null)
                    {
                        // Keeps only letters, digits, dots and spaces, so trademark symbols and
                        // other punctuation in the caption are removed before the prefix checks.
                        string ver = Regex.Replace(caption.ToString(), "[^A-Za-z0-9. ]", "");
                        // Strips the nine-character vendor word; for example "Microsoft Windows 7
                        // Professional" becomes " Windows 7 Professional".
                        if (ver.StartsWith("Microsoft"))
                        {
                            ver = ver.Substring(9);
                        }
                        // Trimmed before the test because the vendor strip leaves a leading space;
                        // " Windows 7 Professional" becomes " 7 Professional" and then "7
                        // Professional" on the next line.
                        if (ver.Trim().StartsWith("Windows"))
                        {
                            ver = ver.Trim().Substring(7);
                        }

                        os = ver.Trim();
                        if (!string.IsNullOrEmpty(os))
                        {
                            object servicePackMajor = null;
                            try
                            {
                                servicePackMajor = managementObject.GetPropertyValue("ServicePackMajorVersion");
                                // WMI reports no service pack as 0, so only a non-zero major
                                // version is appended; for 1 the text becomes "7 Professional
                                // Service Pack 1". Otherwise the Environment service pack string
                                // is tried instead.
                                if (servicePackMajor != null && servicePackMajor.ToString() != "0")
                                {
                                    os = os + " Service Pack " + servicePackMajor.ToString();
                                }
                                else
                                {
                                    os = os + GetOSServicePackLegacy();
                                }
                            }
                            catch (Exception)
                            {
                                // A missing ServicePackMajorVersion property makes
                                // GetPropertyValue throw, so the Environment-based service pack
                                // string is used here as well.
                                os = os + GetOSServicePackLegacy();
                            }
                        }

                        object osArc = null;
                        // OSArchitecture is missing on some systems; the empty catch leaves
                        // osArchitecture at 0, so the environment-variable fallback below decides
                        // the width.
                        try
                        {
                            osArc = managementObject.GetPropertyValue("OSArchitecture");
                            if (osArc != null)
                            {
                                string arc = osArc.ToString();
                                // Any value that contains "64", such as "64-bit", counts as 64;
                                // every other value, such as "32-bit", counts as 32.
                                osArchitecture = arc.Contains("64") ? 64 : 32;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }   
            }
            catch (Exception ex)
            {
                m_logger.WriteToLog(LogLevel.LL_FATAL, "Could not get the OS information", ex);
                // Returns early with an empty string, so on a WMI failure neither fallback runs
                // and no "-bit" suffix is added.
                return "";
            }
            finally
            {
                if (objCol != null)
                    objCol.Dispose();
                if (searcher != null)
                    searcher.Dispose();
            }

            // Reached only when the query itself worked but produced no usable caption.
            if (os == "")
            {
                os = GetOSLegacy();                
            }

            if (osArchitecture == 0)
            {
                osArchitecture = GetOSArchitectureLegacy();
            }

            // Always ends in "-bit"; "7 Professional Service Pack 1" with architecture 64 gives "7
            // Professional Service Pack 1 64-bit". If both sources fail the result can be "
            // 0-bit", and an unrecognized legacy version gives " 64-bit" with a leading space.
            return os + " " + osArchitecture.ToString() + "-bit";
        }

        /// <summary>
        /// Get OS 'Legacy' company name and version (mainly pre-2003)
        /// </summary>
        /// <returns>OS name.</returns>
        private string GetOSLegacy()
        {
            // Stays empty for any platform or version the switches below do not recognize.
            string os = "";

            try
            {
                m_logger.WriteToLog(LogLevel.LL_INFO, "Try to get OS legacy.");

                // Environment.OSVersion gives the platform family plus a major, minor and build
                // number, which the switches map to short names.
                OperatingSystem osInfo = Environment.OSVersion;
                Version version = osInfo.Version;

                switch (osInfo.Platform)
                {
                    case PlatformID.Win32Windows:
                        {
                            // Within this family only the minor version tells the releases apart:
                            // 0, 10 and 90; any other value leaves os empty.
                            switch (version.Minor)
                            {
                                case 0:
                                    {
                                        os = "95";
                                        break;
                                    }
                                case 10:
                                    {
                                        // Minor 10 is split on the build number: build 2222 gives
                                        // "98SE", and any other build gives "98".
                                        if (version.Build == 2222)
                                        {
                                            os = "98SE";
                                            break;
                                        }
                                        else
                                        {
                                            os = "98";
                                            break;
                                        }
                                    }
                                case 90:
                                    {
                                        os = "Me";
                                        break;
                                    }
                            }

                            break;
                        }
                    case PlatformID.Win32NT:
                        {
                            // Majors 3 to 6 are mapped. Major 3 always gives "NT 3.51" whatever
                            // its minor, and any major outside 3 to 6 leaves os empty.
                            switch (version.Major)
                            {
                                case 3:
                                    {
                                        os = "NT 3.51";
                                        break;
                                    }
                                case 4:
                                    {
                                        os = "NT 4.0";
                                        break;
                                    }
                                case 5:
                                    {
                                        // Only minor 0 gives "2000"; every other minor under major
                                        // 5, including 2, gives "XP".
                                        if (version.Minor == 0)
                                        {
                                            os = "2000";
                                            break;
                                        }
                                        else
                                        {
                                            os = "XP";
                                            break;
                                        }
                                    }
                                case 6:
                                    {
                                        // Minors 0, 1 and 2 map to "Vista", "7" and "8"; every
                                        // higher minor falls to "8.1".
                                        if (version.Minor == 0)
                                        {
                                            os = "Vista";
                                            break;
                                        }
                                        else if (version.Minor == 1)
                                        {
                                            os = "7";
                                            break;
                                        }
                                        else if (version.Minor == 2)
                                        {
                                            os = "8";
                                            break;
                                        }
                                        else
                                        {
                                            os = "8.1";
                                            break;
                                        }
                                    }
                            }
                            break;
                        }
                }

                // The service pack is appended only to a recognized name, so an empty result stays
                // empty and GetOSInfo can tell that nothing matched.
                if (os != "")
                {
                    os = os + GetOSServicePackLegacy();
                }

            }
            catch (Exception ex)
            {
                m_logger.WriteToLog(LogLevel.LL_FATAL, "Could not get the OS Legacy information", ex);
                return "";
            }

            return os;
        }

        /// <summary>
        /// Get OS service pack.
        /// </summary>
        /// <returns>OS service pack.</returns>
        private string GetOSServicePackLegacy()
        {
            // Reads the service pack text Environment reports, for example "Service Pack 1".
            string sp = System.Environment.OSVersion.ServicePack;
            // Treats null, empty and a single space as "no service pack".
            if (sp != null && sp.ToString() != "" && sp.ToString() != " ")
            {
                // Prefixed with a space so callers can append the result directly, for example
                // "XP" becomes "XP Service Pack 3".
                return " " + sp.ToString();
            }
            // Returning empty rather than null lets callers concatenate without a null check.
            return "";
        }

        /// <summary>
        /// Get OS architecture (32 OR 64)
        /// </summary>
        /// <returns>OS architecture.</returns>
        private int GetOSArchitectureLegacy()
        {
            try
            {
                m_logger.WriteToLog(LogLevel.LL_INFO, "Try to Get OS Architecture Legacy.");

                // PROCESSOR_ARCHITEW6432 is set only for a 32-bit process on a 64-bit OS, so it is
                // checked first; otherwise PROCESSOR_ARCHITECTURE describes both the process and
                // the OS.
                string sArchitecturePossibilities = System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")
                    ?? System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
                // Compares the first three characters with "x86", ignoring case: "x86" or a
                // missing value gives 32, while "AMD64" or "ARM64" gives 64.
                return string.IsNullOrEmpty(sArchitecturePossibilities)
                      || string.Compare(sArchitecturePossibilities, 0, @"x86", 0, 3, true) == 0 ? 32 : 64;
            }
            catch (Exception ex)
            {
                m_logger.WriteToLog(LogLevel.LL_FATAL, "Could not get the OS Architecture Legacy information", ex);
                // 0 tells GetOSInfo that the width is unknown; it is printed as "0-bit".
                return 0;
            }
        }

        /// <summary>
        /// .Net date, time and number formats.
        /// </summary>
        public void DumpDateTimeFormats()
        {
            try
            {
                // Returns silently without a logger, since there would be nowhere to write the
                // output.
                if (m_logger == null)
                    return;

                m_logger.WriteToLog(LogLevel.LL_INFO, "Try to Dump Date Time Formats.");

                // The current culture's format info is passed to every ToString call, so each
                // sample line shows exactly what the patterns printed beside it produce.
                DateTimeFormatInfo dtfi = CultureInfo.CurrentCulture.DateTimeFormat;
                m_logger.WriteToLog(LogLevel.LL_INFO, "Current Culture is " + CultureInfo.CurrentCulture.Name);
                m_logger.WriteToLog(LogLevel.LL_INFO, "Current UI Culture is " + CultureInfo.CurrentUICulture.Name);

                // Captured once so every sample line shows the same instant.
                DateTime date = DateTime.Now;
                m_logger.WriteToLog(LogLevel.LL_INFO, "FORMAT  current culture EXAMPLE");
                // The trailing "\n" in this and later entries adds a blank line after each group
                // in the log.
                m_logger.WriteToLog(LogLevel.LL_INFO, "CHAR    VALUE OF ASSOCIATED PROPERTY, IF ANY" + "\n");

                m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("  d     {0}", date.ToString("d", dtfi)));
                m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("        {0} {1}" + "\n", dtfi.ShortDatePattern, "(ShortDatePattern)"));

                m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("  D     {0}", date.ToString("D", dtfi)));
                m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("        {0} {1}" + "\n", dtfi.LongDatePattern, "(LongDatePattern)"));

                // f, g, G, o and U print only a sample because each combines patterns or uses a
                // fixed one, so no single pattern property is shown for them.
                m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("  f     {0}" + "\n", date.ToString("f", dtfi)));

                m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("  F     {0}", date.ToString("F", dtfi)));
                m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("        {0} {1}" + "\n", dtfi.FullDateTimePattern, "(FullDateTimePattern)"));

                m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("  g     {0}" + "\n", date.ToString("g", dtfi)));

                m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("  G     {0}" + "\n", date.ToString("G", dtfi)));

                m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("  m     {0}", date.ToString("m", dtfi)));
                m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("        {0} {1}" + "\n", dtfi.MonthDayPattern, "(MonthDayPattern)"));

                m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("  M     {0}", date.ToString("M", dtfi)));
                // M, R and Y are aliases of m, r and y, so each pair prints the same pattern
                // property twice.
                m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("        {0} {1}" + "\n", dtfi.MonthDayPattern, "(MonthDayPattern)"));

                m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("  o     {0}" + "\n", date.ToString("o", dtfi)));

                m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("  r     {0}", date.ToString("r", dtfi)));
                m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("        {0} {1}" + "\n", dtfi.RFC1123Pattern, "(RFC1123Pattern)"));

                m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("  R     {0}", date.ToString("R", dtfi)));
                m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("        {0} {1}" + "\n", dtfi.RFC1123Pattern, "(RFC1123Pattern)"));

                m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("  s     {0}", date.ToString("s", dtfi)));
                m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("        {0} {1}" + "\n", dtfi.SortableDateTimePattern, "(SortableDateTimePattern)"));

                m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("  t     {0}", date.ToString("t", dtfi)));
                m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("        {0} {1}" + "\n", dtfi.ShortTimePattern, "(ShortTimePattern)"));

                m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("  T     {0}", date.ToString("T", dtfi)));
                m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("        {0} {1}" + "\n", dtfi.LongTimePattern, "(LongTimePattern)"));

                m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("  u     {0}", date.ToString("u", dtfi)));
                m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("        {0} {1}" + "\n", dtfi.UniversalSortableDateTimePattern, "(UniversalSortableDateTimePattern)"));

                m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("  U     {0}" + "\n", date.ToString("U", dtfi)));

                m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("  y     {0}", date.ToString("y", dtfi)));
                m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("        {0} {1}" + "\n", dtfi.YearMonthPattern, "(YearMonthPattern)"));

                m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("  Y     {0}", date.ToString("Y", dtfi)));
                m_logger.WriteToLog(LogLevel.LL_INFO, string.Format("        {0} {1}" + "\n", dtfi.YearMonthPattern, "(YearMonthPattern)"));

            }
            catch (Exception ex)
            {
                // Any failure stops the rest of the format list; entries already written stay in
                // the log.
                m_logger.WriteToLog(LogLevel.LL_FATAL, "Exception. ", ex);
            }
        }

        #region ForceFlags enum

        /// <summary>
        /// Each member is a separate bit, so members are combined with bitwise OR and cast to uint
        /// before being passed as the Flags argument of DsGetDcName.
        /// </summary>
        public enum DSGETDCNAME_FLAGS : uint
        {
            DS_FORCE_REDISCOVERY = 0x00000001,

            DS_DIRECTORY_SERVICE_REQUIRED = 0x00000010, // DS_WRITABLE_REQUIRED | DS_GC_SERVER_REQUIRED | DS_KDC_REQUIRED | DS_DIRECTORY_SERVICE_PREFERRED
            DS_DIRECTORY_SERVICE_PREFERRED = 0x00000020,
            DS_GC_SERVER_REQUIRED = 0x00000040, // DS_GC_SERVER_PREFERRED is hardcode to 0x200
            DS_PDC_REQUIRED = 0x00000080, //DS_PDC is not supported in the server
            DS_BACKGROUND_ONLY = 0x00000100, //DS_BACKGROUND is not supported in the server

            DS_IP_REQUIRED = 0x00000200,
            DS_KDC_REQUIRED = 0x00000400,
            DS_TIMESERV_REQUIRED = 0x00000800, //DS_TIMESERV is not supported in the server
            DS_WRITABLE_REQUIRED = 0x00001000,
            DS_GOOD_TIMESERV_PREFERRED = 0x00002000, //DS_GOOD_TIMESERV is not supported in the server
            DS_AVOID_SELF = 0x00004000,
            DS_ONLY_LDAP_NEEDED = 0x00008000,

            DS_IS_FLAT_NAME = 0x00010000,		// used in conjuntion with AccountName parameter
            DS_IS_DNS_NAME = 0x00020000,		// used in conjuntion with AccountName parameter
            /// <summary>
            /// Uses bit 30. It is combined with DS_IP_REQUIRED and DS_DIRECTORY_SERVICE_REQUIRED in
            /// GetDomainInfo, which is why the address there is an IP string.
            /// </summary>
            DS_RETURN_DNS_NAME = 0x40000000,	// return in DomainControllerName the DC dns name and return in Domain- ControllerAddress the IP address of the DC
            DS_RETURN_FLAT_NAME = 0x80000000		// return in DomainControllerName the DC netbios account name.
        }

        #endregion
    }
}
