/*
 * Wraps System.DirectoryServices to bind to an Active Directory domain over LDAP. It searches for
 * users, contacts, groups or computers, exports the results to a delimited text file, and changes
 * individual accounts. A constructor builds the LDAP path from a server address and the domain
 * name split into DC= parts, checks supplied credentials with a test search, and keeps the
 * resulting DirectoryEntry as the root of every later instance search. GetADObjects hands back an
 * ADObjectCollection whose search result SaveADObjects later writes out, using the static per-type
 * attribute lists as the leading header columns. The static helpers work on a DirectoryEntry
 * passed in, or on the current domain and forest, without any instance state.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Windows.Forms;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Security.Principal;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using SystemLibrary;

namespace ADLibrary
{
    /// <summary>
    /// Instance state is the root DirectoryEntry, the server address, the dotted domain name and
    /// the credentials given at construction. Construction logs most bind failures rather than
    /// throwing, so callers should check IsValid before searching; most instance methods
    /// dereference the root entry.
    /// </summary>
    public class ADManager
    {
        #region Constants and var section

        /// <summary>
        /// Shared by every instance and by the static helpers, so all log lines from this class go
        /// under one category name.
        /// </summary>
        static SystemLibrary.Logger m_logger = new SystemLibrary.Logger("GeneralAD"); 
        /// <summary>
        /// Used by the SaveADObjects overload that takes no separator; any value containing it gets
        /// quoted in the file.
        /// </summary>
        private const string DEAFULT_AD_FIELDS_SEPARATOR = ";";
        /// <summary>
        /// Setting a page size makes DirectorySearcher run a paged search, so result sets larger
        /// than one page are fetched in successive pages of 1000.
        /// </summary>
        private const int SEARCH_PAGE_SIZE = 1000;

        /// <summary>
        /// Dotted domain name that GetSplitedDomainName turns into the DC= part of the LDAP path.
        /// </summary>
        private string m_selectedDomain = "";
        /// <summary>
        /// Root of all instance searches and the parent under which AddADObject and AddUser create
        /// children. It stays null when initialisation fails.
        /// </summary>
        private DirectoryEntry m_directoryEntry;
        private string m_ADServerAddress = "";

        /// <summary>
        /// The setter lets a caller swap the root after construction; every instance search and
        /// IsValid read it through this property.
        /// </summary>
        public DirectoryEntry DirectoryObject
        {
          get { return m_directoryEntry; }
          set { m_directoryEntry = value; }
        }

        public string ADServerAddress
        {
            get { return m_ADServerAddress; }
        }

        /// <summary>
        /// Static, so one set of four lists is shared by all instances, indexed by casting
        /// ADObjectsType to int. Every type used with it must therefore cast to an index from 0 to
        /// 3. Each InitADManager call replaces the lists with fresh copies.
        /// </summary>
        public static ArrayList[] m_propertiesNames = new ArrayList[4];
        /// <summary>
        /// Kept after construction; RenameADObject binds with this name but with a password
        /// supplied per call.
        /// </summary>
        private string m_userName = "";
        private string m_userPassword = "";
        /// <summary>
        /// Supplies the domain, the domain controller address, the run-as user name and the
        /// in-domain flag that the constructors feed into InitADManager.
        /// </summary>
        private SystemInfo m_systemInfo = new SystemInfo();
        /// <summary>
        /// Read before and after a search or save, and the second reading is what gets logged.
        /// </summary>
        private HighPerformanceTimer m_timer = new HighPerformanceTimer();

        #endregion

        #region Constructors
        /// <summary>
        /// Binds with the current machine's domain and domain controller address. The password
        /// passed on is empty, so InitADManager skips credential validation and binds with a plain
        /// path.
        /// </summary>
        public ADManager()
        {
            m_logger.WriteToLog(LogLevel.DEBUG_INFO, "Create the default Active Directory manager.");
            if (m_systemInfo == null)
            {
                m_logger.WriteToLog(LogLevel.ERROR, "Could not initialize manager. The system info is invalid!!!");
                return;
            }
            // When no domain controller info is available, the address stays empty and the LDAP
            // path gets an empty server part.
            if (null != m_systemInfo.domainControllerInfo)
            {
                m_ADServerAddress = m_systemInfo.domainControllerInfo.domainControllerAddress;
            }
            // The run-as user name is stored, but with an empty password the credentialed branch
            // in InitADManager is never taken.
            InitADManager(m_ADServerAddress, m_systemInfo.currentDomain, m_systemInfo.runAsUserName, "");
        }

        /// <summary>
        /// Only the domain is chosen here. No credentials are given, so binding takes the
        /// DirectoryEntry.Exists branch.
        /// </summary>
        public ADManager(string domainName)
        {
            m_logger.WriteToLog(LogLevel.DEBUG_INFO, "Create the Active Directory manager with domain " + domainName);
            InitADManager(m_ADServerAddress, domainName, "", "");
        }

        /// <summary>
        /// Uses the current domain from the system info together with an explicit server and
        /// credentials. If both the name and password are non-empty, they are validated before the
        /// entry is created.
        /// </summary>
        public ADManager(string ADServerAddress, string userName, string password)
        {
            m_logger.WriteToLog(LogLevel.DEBUG_INFO, string.Format(
                "Create the Active Directory manager with AD Server Address '{0}' and user '{1}'.", 
                ADServerAddress, userName));
            if (m_systemInfo == null)
            {
                m_logger.WriteToLog(LogLevel.ERROR, 
                    "Could not initialize manager. The system info is invalid!!!");
                return;
            }
            // If validation fails, InitADManager returns without creating the entry, and IsValid
            // then reports false.
            InitADManager(ADServerAddress, m_systemInfo.currentDomain, userName, password);
        }

        /// <summary>
        /// Fully explicit variant: whether a credentialed or plain bind is used depends only on
        /// both userName and password being non-empty.
        /// </summary>
        public ADManager(string ADServerAddress, string domainName, string userName, string password)
        {
            m_logger.WriteToLog(LogLevel.DEBUG_INFO, string.Format(
                "Create the Active Directory manager with AD Server Address '{0}', domain '{1}' and user '{2}'.",
                ADServerAddress, domainName, userName));
            InitADManager(ADServerAddress, domainName, userName, password);
        }

        private void InitADManager(string ADServerAddress, string domainName, string userName, string password)
        {
            m_logger.WriteToLog(LogLevel.DEBUG_INFO, "Init Active Directory manager.");
            if (m_systemInfo == null)
            {
                m_logger.WriteToLog(LogLevel.ERROR,
                        "Could not initialize manager. System info is invalid!!!");
                throw (new Exception("Could not initialize manager. System info is invalid!!!"));
            }
            // Not joining a domain is logged only; initialisation carries on and may still fail
            // later when binding.
            if (m_systemInfo.isMashineInDomain == false)
            {
                m_logger.WriteToLog(LogLevel.ERROR,
                        "Could not initialize manager. The machine is NOT included in any domain!!!");
            }

            // Refills the shared static lists on every construction, so instances created later
            // see the same content.
            InitPropertyNamesArray();
            m_selectedDomain = domainName;

            m_userName = userName;
            m_userPassword = password;
            m_ADServerAddress = ADServerAddress;

            try
            {
                string ADSPath = "LDAP://" + m_ADServerAddress + "/" + GetSplitedDomainName();
                m_logger.WriteToLog(LogLevel.DEBUG_INFO, "LDAP path is " + ADSPath);
                // Credentials are used only when both name and password are non-empty; an empty
                // password falls through to the plain path bind.
                if (userName.Length > 0 && m_userPassword.Length > 0)
                {
                    if (ValidateUserInAD(ADSPath, m_userName, m_userPassword) == false)
                    {
                        m_logger.WriteToLog(LogLevel.ERROR,
                            String.Format("Could not validate the use '{0}' in the current domain",
                            userName));
                        return;
                    }
                    // Secure authentication is requested, matching the flags ValidateUserInAD used
                    // for the test bind just before.
                    m_directoryEntry = new DirectoryEntry(ADSPath, m_userName, m_userPassword,
                                                System.DirectoryServices.AuthenticationTypes.Secure);
                }
                else
                {
                    // Exists probes the path without credentials; a missing path throws here, and
                    // the catch below turns it into a log entry.
                    if (DirectoryEntry.Exists(ADSPath) == false)
                    {
                        throw (new Exception("Could not create the Active Directory Object!!!"));
                    }
                    m_directoryEntry = new DirectoryEntry(ADSPath);
                }
                if (null != m_directoryEntry)
                {
                    // With the property cache on, property reads come from a local cache and
                    // writes need CommitChanges to reach the directory.
                    m_directoryEntry.UsePropertyCache = true;
                }
            }
            catch (Exception e)
            {
                // The exception is swallowed, so constructors return normally even when no entry
                // was created.
                m_logger.WriteToLog(LogLevel.ERROR, "An error has occurred. ", e);
            }     
        }
        #endregion

        #region Supplyed functions (static)
        /// <summary>
        /// Lazily fills the shared lists when the computers slot is still null, which is the case
        /// before any instance has been constructed. It then returns the live static array, so
        /// callers that modify the lists change them for every instance.
        /// </summary>
        public static ArrayList[] GetPropertiesNames()
        {
            if (m_propertiesNames[(int)ADObjectsType.AD_COMPUTERS] == null)
            {
                InitPropertyNamesArray();
            }
            return m_propertiesNames;
        }

        /// <summary>
        /// Replaces all four lists and then fills each with the attribute names that form the
        /// leading CSV columns for that object type. The order of Add calls is the column order
        /// SaveADObjects writes.
        /// </summary>
        private static void InitPropertyNamesArray()
        {
            for (int i = 0; i < m_propertiesNames.Length; i++)
            {
                m_propertiesNames[i] = new ArrayList();
            }

            // Computer columns: identity, DNS name, operating system details, account data and the
            // object GUID.
            m_propertiesNames[(int)ADObjectsType.AD_COMPUTERS].Add("cn");
            m_propertiesNames[(int)ADObjectsType.AD_COMPUTERS].Add("name");
            m_propertiesNames[(int)ADObjectsType.AD_COMPUTERS].Add("dnshostname");
            m_propertiesNames[(int)ADObjectsType.AD_COMPUTERS].Add("distinguishedname");
            m_propertiesNames[(int)ADObjectsType.AD_COMPUTERS].Add("samaccountname");
            m_propertiesNames[(int)ADObjectsType.AD_COMPUTERS].Add("operatingsystem");
            m_propertiesNames[(int)ADObjectsType.AD_COMPUTERS].Add("operatingsystemversion");
            m_propertiesNames[(int)ADObjectsType.AD_COMPUTERS].Add("operatingsystemservicepack");
            m_propertiesNames[(int)ADObjectsType.AD_COMPUTERS].Add("iscriticalsystemobject");
            m_propertiesNames[(int)ADObjectsType.AD_COMPUTERS].Add("serviceprincipalname");
            m_propertiesNames[(int)ADObjectsType.AD_COMPUTERS].Add("primarygroupid");
            m_propertiesNames[(int)ADObjectsType.AD_COMPUTERS].Add("accountexpires");
            m_propertiesNames[(int)ADObjectsType.AD_COMPUTERS].Add("objectclass");
            m_propertiesNames[(int)ADObjectsType.AD_COMPUTERS].Add("objectcategory");
            m_propertiesNames[(int)ADObjectsType.AD_COMPUTERS].Add("whencreated");
            m_propertiesNames[(int)ADObjectsType.AD_COMPUTERS].Add("codepage");
            m_propertiesNames[(int)ADObjectsType.AD_COMPUTERS].Add("objectguid");

            // Contact columns: naming attributes plus creation, change and replication metadata.
            m_propertiesNames[(int)ADObjectsType.AD_CONTACTS].Add("cn");
            m_propertiesNames[(int)ADObjectsType.AD_CONTACTS].Add("name");
            m_propertiesNames[(int)ADObjectsType.AD_CONTACTS].Add("givenname");
            m_propertiesNames[(int)ADObjectsType.AD_CONTACTS].Add("sn");
            m_propertiesNames[(int)ADObjectsType.AD_CONTACTS].Add("displayname");
            m_propertiesNames[(int)ADObjectsType.AD_CONTACTS].Add("whenchanged");
            m_propertiesNames[(int)ADObjectsType.AD_CONTACTS].Add("whencreated");
            m_propertiesNames[(int)ADObjectsType.AD_CONTACTS].Add("dscorepropagationdata");
            m_propertiesNames[(int)ADObjectsType.AD_CONTACTS].Add("objectcategory");
            m_propertiesNames[(int)ADObjectsType.AD_CONTACTS].Add("distinguishedname");
            m_propertiesNames[(int)ADObjectsType.AD_CONTACTS].Add("objectclass");
            m_propertiesNames[(int)ADObjectsType.AD_CONTACTS].Add("objectguid");

            // Group columns include "member", of which SaveADObjects writes only the first value
            // per group.
            m_propertiesNames[(int)ADObjectsType.AD_GROUPS].Add("cn");
            m_propertiesNames[(int)ADObjectsType.AD_GROUPS].Add("name");
            m_propertiesNames[(int)ADObjectsType.AD_GROUPS].Add("description");
            m_propertiesNames[(int)ADObjectsType.AD_GROUPS].Add("grouptype");
            m_propertiesNames[(int)ADObjectsType.AD_GROUPS].Add("distinguishedname");
            m_propertiesNames[(int)ADObjectsType.AD_GROUPS].Add("whencreated");
            m_propertiesNames[(int)ADObjectsType.AD_GROUPS].Add("objectclass");
            m_propertiesNames[(int)ADObjectsType.AD_GROUPS].Add("objectcategory");
            m_propertiesNames[(int)ADObjectsType.AD_GROUPS].Add("member");
            m_propertiesNames[(int)ADObjectsType.AD_GROUPS].Add("objectguid");
            m_propertiesNames[(int)ADObjectsType.AD_GROUPS].Add("samaccountname");
            m_propertiesNames[(int)ADObjectsType.AD_GROUPS].Add("iscriticalsystemobject");
            m_propertiesNames[(int)ADObjectsType.AD_GROUPS].Add("whenchanged");
            
            // User columns include the account state attributes userAccountControl,
            // msds-user-account-control-computed and lockoutTime, written exactly as listed here
            // in mixed case.
            m_propertiesNames[(int)ADObjectsType.AD_USERS].Add("name");
            m_propertiesNames[(int)ADObjectsType.AD_USERS].Add("sn");
            m_propertiesNames[(int)ADObjectsType.AD_USERS].Add("givenname");
            m_propertiesNames[(int)ADObjectsType.AD_USERS].Add("cn");
            m_propertiesNames[(int)ADObjectsType.AD_USERS].Add("description");
            m_propertiesNames[(int)ADObjectsType.AD_USERS].Add("distinguishedname");
            m_propertiesNames[(int)ADObjectsType.AD_USERS].Add("samaccountname");
            m_propertiesNames[(int)ADObjectsType.AD_USERS].Add("memberof");
            m_propertiesNames[(int)ADObjectsType.AD_USERS].Add("accountexpires");
            m_propertiesNames[(int)ADObjectsType.AD_USERS].Add("objectcategory");
            m_propertiesNames[(int)ADObjectsType.AD_USERS].Add("iscriticalsystemobject");
            m_propertiesNames[(int)ADObjectsType.AD_USERS].Add("codepage");
            m_propertiesNames[(int)ADObjectsType.AD_USERS].Add("whencreated");
            m_propertiesNames[(int)ADObjectsType.AD_USERS].Add("objectclass");
            m_propertiesNames[(int)ADObjectsType.AD_USERS].Add("badpwdcount");
            m_propertiesNames[(int)ADObjectsType.AD_USERS].Add("primarygroupid");
            m_propertiesNames[(int)ADObjectsType.AD_USERS].Add("objectguid");
            m_propertiesNames[(int)ADObjectsType.AD_USERS].Add("userAccountControl");
            m_propertiesNames[(int)ADObjectsType.AD_USERS].Add("msds-user-account-control-computed");
            m_propertiesNames[(int)ADObjectsType.AD_USERS].Add("lockoutTime");
        }

        #endregion

        #region Private section

        /// <summary>
        /// Maps the type to the object class name passed to Children.Add in AddADObject. An unknown
        /// type logs an error and yields an empty string.
        /// </summary>
        private string GetObjectTypeName(ADObjectsType objectType)
        {
            switch (objectType)
            {
                case ADObjectsType.AD_USERS:
                    return "USER";
                case ADObjectsType.AD_CONTACTS:
                    return "CONTACT";
                case ADObjectsType.AD_GROUPS:
                    return "GROUP";
                case ADObjectsType.AD_COMPUTERS:
                    return "COMPUTER";
                default:
                    m_logger.WriteToLog(LogLevel.ERROR, string.Format("Could not take the filter for strange object type '{0}'",
                        objectType));
                    return "";
            }
        }

         /// <summary>
         /// Returns an LDAP filter that selects exactly one kind of object. Computer objects also
         /// carry objectClass=user, so the user filter must exclude computer explicitly, while the
         /// computer filter requires both classes. An unknown type logs an error and returns an
         /// empty string.
         /// </summary>
         private string GetADObjectFilter(ADObjectsType objectType)
        {
            switch (objectType)
            {
                case ADObjectsType.AD_USERS :
                    return "(&(objectClass=user)(!(objectClass=computer))(!(objectClass=contact))(!(objectClass=group)))"; 
                case ADObjectsType.AD_CONTACTS :
                    return "(&(!(objectClass=user))(!(objectClass=computer))(objectClass=contact)(!(objectClass=group)))";
                case ADObjectsType.AD_GROUPS :
                    return "(&(!(objectClass=user))(!(objectClass=computer))(!(objectClass=contact))(objectClass=group))";
                case ADObjectsType.AD_COMPUTERS :
                    return "(&(objectClass=user)(objectClass=computer)(!(objectClass=contact))(!(objectClass=group)))";
                default :
                    m_logger.WriteToLog(LogLevel.ERROR, string.Format("Could not take the filter for strange object type '{0}'",
                        objectType));
                    return "";
            }
        }

        /// <summary>
        /// Appends the type's listed attribute names to the searcher's PropertiesToLoad in list
        /// order. It does nothing when the searcher or the list is null.
        /// </summary>
        private void GetPropertiesToLoad(DirectorySearcher deSearch, ADObjectsType objectType)
        {
            if (deSearch == null || m_propertiesNames[(int)objectType] == null)
                return;

            int count = m_propertiesNames[(int)objectType].Count;
            for(int i = 0; i < count ; i++)
            {
                deSearch.PropertiesToLoad.Add(m_propertiesNames[(int)objectType][i].ToString());
            }
        }

        /// <summary>
        /// Escapes the characters that have special meaning in an LDAP filter value as a backslash
        /// plus two hex digits. Example: "a*(b)" becomes "a\2a\28b\29". Null yields an empty
        /// string.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
            {
                return "";
            }

            StringBuilder escaped = new StringBuilder();
            // Each character is handled once, so the backslashes added for one character are never
            // escaped again.
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\':
                        escaped.Append("\\5c");
                        break;
                    case '*':
                        escaped.Append("\\2a");
                        break;
                    case '(':
                        escaped.Append("\\28");
                        break;
                    case ')':
                        escaped.Append("\\29");
                        break;
                    case '\0':
                        escaped.Append("\\00");
                        break;
                    default:
                        escaped.Append(ch);
                        break;
                }
            }
            return escaped.ToString();
        }

        #endregion

        #region The working functions
        /// <summary>
        /// Unlimited variant: -1 makes the overload below keep SizeLimit at 0.
        /// </summary>
        public ADObjectCollection GetADObjects(ADObjectsType objectType, string additionalFilters, string condition)
        {
            return GetADObjects(objectType, additionalFilters, condition, -1);
        }
        /// <summary>
        /// Builds a subtree search from the root entry and returns the collection holding its
        /// SearchResultCollection. It returns null if there is no root entry, and logs and rethrows
        /// search failures. additionalFilters and condition must be non-null, because their Length
        /// is read outside the try.
        /// </summary>
        public ADObjectCollection GetADObjects(ADObjectsType objectType, string additionalFilters, string condition, int sizeLimit)
        {
            m_logger.WriteToLog(LogLevel.DEBUG_INFO, string.Format(
                "Getting AD objects. Try to take the objects from AD. Objects type: '{0}', additionalFilter: '{1}', condition: '{2}'",
                objectType, additionalFilters, condition));
            if (DirectoryObject == null)
            {
                m_logger.WriteToLog(LogLevel.ERROR, "The Directory entity is invalid!!!");
                return null;
            }

            double timeElaps;
            timeElaps = m_timer.Elapsed;
            ADObjectCollection objectsCollection = new ADObjectCollection(objectType);
            
            DirectorySearcher deSearch = new DirectorySearcher(DirectoryObject);
            deSearch.PageSize = SEARCH_PAGE_SIZE;
            // 0 means no client-side limit; any value other than -1 replaces it.
            deSearch.SizeLimit = 0;
            if (sizeLimit != -1)
            {
                deSearch.SizeLimit = sizeLimit;
            }
            m_logger.WriteToLog(LogLevel.DEBUG_INFO, string.Format("The page size is {0}", SEARCH_PAGE_SIZE));

            // With extra filters, the type filter and the extra clause are joined by the condition
            // operator, which defaults to "&". Example: users, additionalFilters "sn=Smith",
            // condition "" gives "(&" + user filter + "(sn=Smith))", while condition "|" would
            // give OR.
            if (additionalFilters.Length != 0)
            {
                if (condition.Length == 0)
                    condition = "&";

                // additionalFilters is inserted unescaped and wrapped in one pair of parentheses,
                // so it must be a single filter item without outer parentheses.
                deSearch.Filter = "(" + condition +
                   GetADObjectFilter(objectType) + "(" + additionalFilters + "))";
            }
            else
            {
                deSearch.Filter = GetADObjectFilter(objectType);
            }
            // Subtree scope searches the root entry and every container below it.
            deSearch.SearchScope = SearchScope.Subtree;

            try
            {
                // The collection keeps the SearchResultCollection itself; SaveADObjects enumerates
                // it later, so it must still be usable at that point.
                objectsCollection.searchResult = deSearch.FindAll();
            }
            catch (Exception ex)
            {
                m_logger.WriteToLog(LogLevel.ERROR, "Could not load the Active Directory objects. Something is wrong. ", ex);
                throw ex;
            }

            timeElaps = m_timer.Elapsed;
            m_logger.WriteToLog(LogLevel.DEBUG_INFO, "Getting AD objects: time elapsed: " + String.Format("{0} sec", timeElaps));

            return objectsCollection;
        }

        /// <summary>
        /// Discovers the attribute names actually set on the first object of the given type and
        /// returns them lowercased. It returns null if there is no root entry, no matching object,
        /// or the search fails.
        /// </summary>
        public ArrayList GetADObjectProperties(ADObjectsType objectType)
        {
            if (DirectoryObject == null)
            {
                m_logger.WriteToLog(LogLevel.ERROR, "The Directory entity is invalid!!!");
                return null;
            }

            DirectorySearcher deSearch = new DirectorySearcher(DirectoryObject);
            deSearch.PageSize = SEARCH_PAGE_SIZE;
            deSearch.SizeLimit = 0;
            // Only attribute names are requested, since the names are all this method uses.
            deSearch.PropertyNamesOnly = true;

            deSearch.Filter = GetADObjectFilter(objectType);
            deSearch.SearchScope = SearchScope.Subtree;
            SearchResult oSearchResult = null;
            try
            {
                // FindOne returns the first match, so the result depends on which object the
                // server returns first, and the set of names can differ from object to object.
                oSearchResult = deSearch.FindOne();
            }
            catch (Exception ex)
            {
                m_logger.WriteToLog(LogLevel.ERROR, 
                    "Could not load the properties of Active Directory object. Something is wrong. ",
                    ex);
                return null;
            }

            if (oSearchResult != null)
            {
                // The names are read from the bound entry rather than from the search result, so
                // they reflect the attributes that entry exposes.
                DirectoryEntry oDirectoryEntry = oSearchResult.GetDirectoryEntry();
                ArrayList result = new ArrayList();
                foreach (string propertyKey in oDirectoryEntry.Properties.PropertyNames)
                {
                    // Lowercasing lets callers such as RemoveUselessPropertyNames compare against
                    // the lowercase lists.
                    result.Add(propertyKey.ToLower());
                }
                return result;
            }
            return null;
        }


        /// <summary>
        /// CSV-style quoting: embedded double quotes are doubled and the whole value is wrapped in
        /// quotes. Example: a"b;c becomes "a""b;c". A null value throws.
        /// </summary>
        public string ProcessADValue(string value)
        {
            value = value.Replace("\"", "\"\"");
            value = "\"" + value + "\"";
            return value;
        }

        /// <summary>
        /// Uses ";" as the separator and then the windows-1251 encoding through the next overload.
        /// </summary>
        public bool SaveADObjects(ADObjectCollection ADCollection, string filePath, IEventsHandler callbackHandler)
        {
            return SaveADObjects(ADCollection, filePath, DEAFULT_AD_FIELDS_SEPARATOR, callbackHandler);
        }

        /// <summary>
        /// Fixes the encoding to windows-1251 before delegating to the full overload.
        /// </summary>
        public bool SaveADObjects(ADObjectCollection objectsCollection, string filePath, string separator, IEventsHandler callbackHandler)
        {
            Encoding enc = Encoding.GetEncoding("windows-1251");
            return SaveADObjects(objectsCollection, filePath, separator, enc, callbackHandler);
        }

        /// <summary>
        /// Writes a header line and then one line per search result, overwriting the file. It
        /// returns false for a null collection or result, throws when there are no results, and
        /// logs, closes and rethrows any other failure. The header columns are the type's
        /// predefined names followed by any extra names found on the first result. Each row writes
        /// only the first value of each column, and writes nothing between separators when an
        /// attribute is missing.
        /// </summary>
        public bool SaveADObjects(ADObjectCollection objectsCollection, string filePath, string separator, Encoding encoding, IEventsHandler callbackHandler)
        {
            StreamWriter sw = null;
            try
            {
                m_logger.WriteToLog(LogLevel.DEBUG_INFO, string.Format(
                    "Save the AD objects into file '{0}', separator is '{1}', encoding is '{2}'",
                    filePath, separator, encoding == null ? "" : encoding.ToString()));

                // The rest of this method enumerates the search result, so both the collection and
                // its result must be present.
                if (objectsCollection == null || objectsCollection.searchResult == null)
                {
                    m_logger.WriteToLog(LogLevel.ERROR, "Could not save the AD objects - one object is invalid");
                    return false;
                }

                SearchResultCollection deSearch = objectsCollection.searchResult;
                double timeElapsd = m_timer.Elapsed;
                // A null encoding falls back to the same windows-1251 default as the shorter
                // overload.
                if (encoding == null)
                {
                    encoding = Encoding.GetEncoding("windows-1251");
                }
                // append is false, so an existing file is truncated before anything is written.
                sw = new StreamWriter(filePath, false, encoding);
                if (sw == null)
                {
                    m_logger.WriteToLog(LogLevel.ERROR, 
                        "Could not save the Active Directory objects. Could not create the file for save. " +
                        String.Format("Path is \"{0}\"", filePath));
                    return false;
                }

                // Column order: predefined names first, then any extra names from the first
                // result. Rows are written against this list, so its order is the file's column
                // order.
                ArrayList AllProperties = new ArrayList();

                //начала заголовок
                foreach (string propertyItem in m_propertiesNames[(int)objectsCollection.objectsType])
                {
                    AllProperties.Add(propertyItem);
                }

                //copy first object
                SearchResult sr2Copy = null;
                // Takes only the first result; later results can have attributes that never get a
                // column.
                foreach (SearchResult sr in deSearch)
                {
                    sr2Copy = sr;
                    break;
                }
                // An empty result leaves the file created but empty. The exception raised here
                // goes to the catch below, which logs it and rethrows it to the caller.
                if (sr2Copy == null)
                {
                    sw.Close();
                    throw (new Exception("Sorry, but there is nothing to save."));
                }

                // Extra names are compared case-insensitively against the predefined list, so an
                // attribute such as "lockouttime" does not add a second column beside
                // "lockoutTime".
                foreach (string propertyKey in sr2Copy.Properties.PropertyNames)
                {
                    if (!m_propertiesNames[(int)objectsCollection.objectsType].Cast<string>().Any(name => string.Equals(name, propertyKey, StringComparison.OrdinalIgnoreCase)))
                    {
                        AllProperties.Add(propertyKey);
                    }
                }

                int i;
                // Writes the header names joined by the separator, with no separator after the
                // last one.
                for (i = 0; i < AllProperties.Count; i++)
                {
                    m_logger.WriteToLog(LogLevel.DEBUG_INFO, string.Format("Object property name: '{0}'", 
                        AllProperties[i]));
                    sw.Write(AllProperties[i]);
                    if (i < AllProperties.Count - 1)
                    {
                        sw.Write(separator);
                    }
                }
                sw.WriteLine();
                
                //конец заголовка
                int writed = 0;
                // writed counts the rows already written; it serves as the zero-based row index
                // for the trial cut-off and for the callback.
                foreach (SearchResult sr in deSearch)
                {
                    i = 0;
                    foreach (string propertyKey in AllProperties)
                    {
                        // A missing or empty attribute writes nothing, but the separator below
                        // still follows, so columns stay aligned.
                        if (sr.Properties[propertyKey] != null && sr.Properties[propertyKey].Count != 0)
                        {
                            // Multi-valued attributes such as member or memberof contribute only
                            // their first value.
                            string value = sr.Properties[propertyKey][0].ToString();
                            // The raw GUID bytes are turned into a Guid string; if the value is
                            // not a byte array, the cell is left empty.
                            if (propertyKey == "objectguid")
                            {
                                byte[] guidBytes = sr.Properties[propertyKey][0] as byte[];
                                value = guidBytes == null ? "" : new Guid(guidBytes).ToString();
                            }
                            else if (objectsCollection.licenseLimit != -1 &&
                                (propertyKey == "cn" || propertyKey == "name"))
                            {
                                // Example: licenseLimit 10 keeps the real cn and name for rows 0
                                // to 9, and from row 10 on both cells read "Trial". A limit of -1
                                // turns this off.
                                if (writed >= objectsCollection.licenseLimit)
                                {
                                    value = "Trial";
                                }
                            }
                            // Quoting is applied only when the value contains the separator, a
                            // quote, or a line break, which would otherwise break the column or
                            // row structure.
                            if (value.Contains(separator) ||
                                value.Contains("\"") || value.Contains("\n") || value.Contains("\r"))
                            {
                                value = ProcessADValue(value);
                            }
                            
                            sw.Write(value);
                        }

                        // i counts columns in this row; the separator is written after every
                        // column except the last.
                        if (i++ < AllProperties.Count - 1)
                        {
                          sw.Write(separator);
                        }
                    }

                    sw.WriteLine();
                    if (callbackHandler != null)
                    {
                        // The callback receives the zero-based index of the row just written,
                        // before the counter advances.
                        callbackHandler.onADItemSaved(writed);
                    }
                    writed++;
                }

                // Closing flushes the writer; without it, the end of the file may never reach the
                // disk.
                sw.Close();
                timeElapsd = m_timer.Elapsed;
                m_logger.WriteToLog(LogLevel.DEBUG_INFO, string.Format(
                    "Result saving: Number of objects: {0}, time elapsed: {1} sec", 
                    writed, timeElapsd));
            }
            catch(Exception ex)
            {
                // Logged as DEBUG_ERROR and then rethrown, so callers still see the failure; the
                // writer is closed first to release the file.
                m_logger.WriteToLog(LogLevel.DEBUG_ERROR, "An error occurred during the saving AD objects.", ex);
                if (sw != null)
                {
                    sw.Close();
                }
                throw ex;
            }
            return true;
        }

        /// <summary>
        /// Lists the names of all domain controllers of the domain the current machine or user
        /// belongs to. No exception is caught here.
        /// </summary>
        public static ArrayList GetDomainControllers()
        {
            m_logger.WriteToLog(LogLevel.DEBUG_INFO, "Try to get the domain controllers.");
            ArrayList pArray = new ArrayList();
            Domain domain = Domain.GetCurrentDomain();

            foreach(DomainController dc in domain.DomainControllers)
            {
                pArray.Add(dc.Name);
            }

            return pArray;
        }

        /// <summary>
        /// Prints each domain controller's name, the roles it holds and the partitions it hosts to
        /// the console. A null context defaults to the current domain.
        /// </summary>
        private static void EnumDomainControllers(DirectoryContext context)
        {
            if (context == null)
            {
                context = new DirectoryContext(DirectoryContextType.Domain);
            }

            foreach (DomainController dc in DomainController.FindAll(context))
            {
                // write the name of the DomainController to the console.  
                System.Console.WriteLine(dc.Name);
                System.Console.WriteLine();

                // output what roles this DomainController holds.  
                System.Console.WriteLine("Roles held by {0}:", dc.Name);

                ActiveDirectoryRoleCollection roles = dc.Roles;
                foreach (ActiveDirectoryRole s in roles)
                {
                    System.Console.WriteLine("\t" + s);
                }

                System.Console.WriteLine();

                // output the partitions that this DomainController hosts.  
                System.Console.WriteLine("Partitions hosted by {0}:", dc.Name);

                ReadOnlyStringCollection repSets = dc.Partitions;
                foreach (string s in repSets)
                {
                    System.Console.WriteLine("\t" + s);
                }
            }

            return;
        }

        /// <summary>
        /// Returns the names of every domain in the current forest. Failures are logged and
        /// whatever was collected so far is returned, possibly an empty list.
        /// </summary>
        public static ArrayList GetAllDomains()
        {
            ArrayList pArray = new ArrayList();

            try
            {
                Forest forest = Forest.GetCurrentForest();
                if (forest == null)
                {
                    return pArray;
                }

                // Each domain in the forest gets exactly one entry in forest order.
                DomainCollection domains = forest.Domains;
                foreach (Domain domain in domains)
                {
                  pArray.Add(domain.Name);
                }
            }
            catch (Exception x) 
            { 
                // DEBUG_ERROR level, so not being in a forest is reported only in debug logging.
                m_logger.WriteToLog(LogLevel.DEBUG_ERROR, "Could not take all domains in the forest. ", x); 
            }
   
            return pArray;
        }


        /// <summary>
        /// Returns the current forest's name, or the literal "no forest" when it cannot be found;
        /// the exception is logged, not thrown.
        /// </summary>
        public static string GetForestName()
        {
            try
            {
                if (Forest.GetCurrentForest() != null)
                {
                    return Forest.GetCurrentForest().Name;
                }
                 
            }
            catch (Exception x) 
            { 
                m_logger.WriteToLog(LogLevel.DEBUG_ERROR, "Could not get the forest name! ", x); 
            }

            // Callers must compare against this literal to detect failure, since no exception or
            // null is returned.
            return "no forest";
 
        }

        /// <summary>
        /// Returns true only when lockoutTime is non-zero and the lockout moment plus the domain's
        /// lockoutDuration is still in the future. A null entry, a missing attribute, or zero all
        /// mean not locked.
        /// </summary>
        public static bool IsAccountLocked(DirectoryEntry user)
        {
            // This code tests to see if the user's account is locked out  
            if (null == user)
            {
                return false;
            }

            if (user.Properties.Contains("lockoutTime"))
            {
                /*  
                    When the lockoutTime property is 0, you know  
                    the account is not locked out.  
                    Otherwise, it is a time in the future in Large  
                    Integer representation that tells you when the  
                    account may be unlocked. 
                */
                long l;
                // lockoutTime comes back as a COM large integer, so it goes through
                // LongFromLargeInteger to become a FILETIME tick count.
                l = LongFromLargeInteger(user.Properties["lockoutTime"].Value);
                if (l != 0)
                {
                    // get the date and time of the lockout  
                    DateTime ldt = DateTime.FromFileTime(l);

                    // get the parent that contains the lockoutDuration  
                    DirectoryEntry parent = user.Parent;
                    // Walks up the container chain until it reaches the domain object, which holds
                    // the lockoutDuration policy.
                    while (parent.SchemaClassName != "domainDNS")
                    {
                        parent = parent.Parent;
                    }

                    /*  
                        Get the length of time the account is locked out. 
                        The properties collection will contain an IADsLargeInteger 
                        and we have to go through another level of indirection to 
                        get what we really want from the COM object. 
                    */
                    long d = LongFromLargeInteger(parent.Properties["lockoutDuration"].Value);

                    // lockoutDuration is stored as a negative interval, so subtracting it moves
                    // the time forward. Example: locked at 10:00 with a 30-minute duration
                    // (-18,000,000,000 ticks) gives 10:30; at 10:15 the account counts as locked,
                    // at 10:45 it does not.
                    if (DateTime.Now.CompareTo(ldt.AddTicks(-d)) < 0)
                    {
                        // we are locked out  
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reads HighPart and LowPart from a COM large-integer object through late binding and
        /// joins them into one 64-bit value. Null returns 0.
        /// </summary>
        public static long LongFromLargeInteger(object largeInteger)
        {
            if (null == largeInteger)
            {
                return 0;
            }

            System.Type type = largeInteger.GetType();
            // InvokeMember with GetProperty calls the COM property getters at run time, because
            // the object's type is not known at compile time.
            int highPart = (int)type.InvokeMember("HighPart", System.Reflection.BindingFlags.GetProperty, null, largeInteger, null);
            int lowPart = (int)type.InvokeMember("LowPart", System.Reflection.BindingFlags.GetProperty, null, largeInteger, null);
            // The low part is cast to uint so it is not sign-extended. Example: HighPart 1 and
            // LowPart -1 give 0x1FFFFFFFF (8589934591); without the cast, the -1 would set all 64
            // bits.
            return (long)highPart << 32 | (uint)lowPart;
        }

        /// <summary>
        /// Enable the AD account
        /// </summary>
        /// <param name="oDE">
        /// The DirectoryEntry object
        /// </param>
        /// <returns>
        /// No value is returned
        /// </returns>
        public static void EnableUserAccount(DirectoryEntry oDE)
        {
            // Enable User Account  
            if (oDE == null)
            {
                m_logger.WriteToLog(LogLevel.ERROR,
                    "Could not enable the user account - invalid object!!");
                return;
            }

            // AccountDisabled is set on the underlying ADSI object through late binding, and
            // CommitChanges then writes the change to the directory.
            object userAccountDisabled = oDE.NativeObject;
            userAccountDisabled.GetType().InvokeMember(
                "AccountDisabled", 
                System.Reflection.BindingFlags.SetProperty, 
                null, 
                userAccountDisabled, 
                new object[] { false} //enable
                );

            // Without this commit the change stays local and the account is not enabled in the
            // directory.
            oDE.CommitChanges();
        }

        /// <summary>
        /// Disable the AD account
        /// </summary>
        /// <param name="oDE">
        /// The DirectoryEntry object
        /// </param>
        /// <returns>
        /// No value is returned
        /// </returns>
        public static void DisableUserAccount(DirectoryEntry oDE)
        {
            // Disable User Account  
            if (oDE == null)
            {
                m_logger.WriteToLog(LogLevel.ERROR,
                    "Could not disable the user account - invalid object!!");
                return;
            }

            m_logger.WriteToLog(LogLevel.DEBUG_INFO,
                String.Format("Try to disable the account with guid '{0}'.", 
                oDE.Guid.ToString()));

            // The same late-bound AccountDisabled setter as EnableUserAccount, with true.
            object userAccountDisabled = oDE.NativeObject;
            userAccountDisabled.GetType().InvokeMember(
                "AccountDisabled", 
                System.Reflection.BindingFlags.SetProperty, 
                null, 
                userAccountDisabled, 
                new object[] { true } //disable
                );

            oDE.CommitChanges();
        }

        /// <summary>
        /// Unlock (not disabled) the AD account
        /// </summary>
        /// <param name="oDE">
        /// The DirectoryEntry object
        /// </param>
        /// <returns>
        /// No value is returned
        /// </returns>
        public static void UnlockUserAccount(DirectoryEntry oDE)
        {
            // Unlock User Account  
            if (null == oDE)
            {
                m_logger.WriteToLog(LogLevel.ERROR,
                    "Could not unlock the user account - invalid object!!");
                return;
            }

            m_logger.WriteToLog(LogLevel.DEBUG_INFO,
                String.Format("Try to unlock the account with guid '{0}'.",
                oDE.Guid.ToString()));

            // A lockoutTime of 0 is exactly the state IsAccountLocked treats as not locked out.
            oDE.Properties["LockOutTime"].Value = 0;
            oDE.CommitChanges();
        }

        /// <summary>
        /// Remove the expiration of the AD account
        /// </summary>
        /// <param name="oDE">
        /// The DirectoryEntry object
        /// </param>
        /// <returns>
        /// No value is returned
        /// </returns>
        public static void UnexpireUserAccount(DirectoryEntry oDE)
        {
            // Remove the expiration of User Account  
            if (null == oDE)
            {
                m_logger.WriteToLog(LogLevel.ERROR,
                    "Could not remove the expiration of user account - invalid object!!");
                return;
            }

            m_logger.WriteToLog(LogLevel.DEBUG_INFO,
                String.Format("Try to unexpire the account with guid '{0}'.",
                oDE.Guid.ToString()));

            // An accountExpires value of 0 is one that Active Directory reads as never expires.
            oDE.Properties["AccountExpires"].Value = 0;
            oDE.CommitChanges();
        }

        /// <summary>
        /// Reset the user AD password to the given value 
        /// </summary>
        /// <param name="oDE">
        /// The DirectoryEntry object
        /// </param>
        /// <param name="pwd">
        /// The value of password
        /// </param>
        /// <returns>
        /// No value is returned
        /// </returns>
        public static void ResetUserPassword(DirectoryEntry oDE, string pwd)
        {
            // Reset user's password

            if (oDE == null)
            {
                m_logger.WriteToLog(LogLevel.ERROR,
                    "Could not set the password for user account - invalid object!!");
                return;
            }

            m_logger.WriteToLog(LogLevel.DEBUG_INFO,
                String.Format("Try to reset the password for account with guid '{0}'.",
                oDE.Guid.ToString()));

            // SetPassword is the ADSI method that sets a new password without the old one; the
            // account binding this entry must have permission to reset passwords.
            oDE.Invoke("SetPassword", new object[] { pwd });
            oDE.CommitChanges();
        }

        /// <summary>
        /// Sets the AD user attribute "CHANGE_PASSWORD"
        /// </summary>
        /// <param name="oDE">
        /// The DirectoryEntry object
        /// </param>
        /// <returns>
        /// No value is returned
        /// </returns>
        public static void SetUserMustChange(DirectoryEntry oDE)
        {
            // This code sets the "must change password" attribute

            if (oDE == null)
            {
                m_logger.WriteToLog(LogLevel.ERROR,
                    "Could not set the 'must change password' attribute " +
                    "for user account - invalid object!!");
                return;
            }

            m_logger.WriteToLog(LogLevel.DEBUG_INFO,
                String.Format("Try to MustChange the account with guid '{0}'.",
                oDE.Guid.ToString()));

            // Forces the password to be expired on next logon  
            oDE.Properties["pwdLastSet"].Value = 0;

            // The current flags are read back so that only one bit changes. Example: 0x10200
            // (66048) becomes 0x200 (512).
            int val = (int)oDE.Properties["userAccountControl"].Value;
            // Clearing the password-never-expires bit lets the zero pwdLastSet set above actually
            // force a change at next logon.
            oDE.Properties["userAccountControl"].Value = val & ~0x10000;  // ADS_UF_DONT_EXPIRE_PASSWD  

            oDE.CommitChanges();
        }

        #endregion

        #region Additional public functions (expirimental)

        /// <summary>
        /// Validate the user to domain or system
        /// </summary>
        /// <param name="adsPath">
        /// The path (LDAP string) of directory
        /// </param>
        /// <param name="userName">
        /// The user name
        /// </param>
        /// <param name="userPassword">
        /// The user password
        /// </param>
        /// <returns>
        /// Is the user valid
        /// </returns>
        public static bool ValidateUserInAD(string adsPath, string userName, string userPassword)
        {
            // Binds with the given credentials and runs a one-object search. It returns true only
            // if the search succeeds and finds at least one user, and false when the bind or
            // search throws or finds nothing.
            m_logger.WriteToLog(LogLevel.DEBUG_INFO,
                String.Format("Try to validate the user '{0}' in AD.", userName));

            // The using block disposes the test binding whatever the outcome; the credentials are
            // not kept here.
            using (DirectoryEntry de = new DirectoryEntry(adsPath, userName, userPassword,
                System.DirectoryServices.AuthenticationTypes.Secure))
            {
                DirectorySearcher d = new DirectorySearcher(de);
                // Any object of class user will do; the search only proves that the credentials
                // can read the directory.
                d.Filter = "(objectclass=user)";
                try
                {
                    if (d.FindOne() == null)
                    {
                        m_logger.WriteToLog(LogLevel.DEBUG_INFO,
                            string.Format("The user '{0}' is NOT valid in {1}.", userName, adsPath));
                      return false; 
                    }
                }
                catch (Exception ex)
                {
                    // The log text assumes bad credentials, but any exception during the bind or
                    // search ends up here as false.
                    m_logger.WriteToLog(LogLevel.ERROR, "Could not validate the user \"" + userName +
                        "\" in domain. The user name or password is incorrect. ", ex);
                    return false;
                }
            }
            m_logger.WriteToLog(LogLevel.DEBUG_INFO,
                            string.Format("The user '{0}' is valid in {1}.", userName, adsPath));
            return true;
        }

        /// <summary>
        /// True once InitADManager created a root entry, or after a caller set DirectoryObject to a
        /// non-null value.
        /// </summary>
        public bool IsValid()
        {
            return (DirectoryObject != null);
        }


        #endregion
        /// <summary>
        /// Reduces the list in place to the attribute names whitelisted for the type, compared in
        /// lowercase. Example for users: ["Name", "mail"] becomes ["Name"]. A type with no
        /// whitelist empties the list.
        /// </summary>
        public void RemoveUselessPropertyNames(ArrayList objectPropValues, ADObjectsType objectType)
        {
            ArrayList neccessary = new ArrayList();
            ArrayList forRemove = new ArrayList();

            // The whitelists are in lowercase, which is why the check below lowercases each item.
            if (objectType == ADObjectsType.AD_USERS)
            {
                neccessary.Add("name");
                neccessary.Add("samaccountname");
                neccessary.Add("sn");
                neccessary.Add("description");
                neccessary.Add("givenname");
                neccessary.Add("userprincipalname");
                neccessary.Add("cn");
            }
            else if (objectType == ADObjectsType.AD_COMPUTERS)
            {
                neccessary.Add("cn");
                neccessary.Add("name");
                neccessary.Add("dnshostname");
                neccessary.Add("samaccountname");
                neccessary.Add("operatingsystem");
                neccessary.Add("operatingsystemversion");
                neccessary.Add("operatingsystemservicepack");
                neccessary.Add("primarygroupid");
            }
            else if (objectType == ADObjectsType.AD_CONTACTS)
            {
                neccessary.Add("cn");
                neccessary.Add("name");
                neccessary.Add("givenname");
                neccessary.Add("sn");
                neccessary.Add("displayname");
            }
            else if (objectType == ADObjectsType.AD_GROUPS)
            {
                neccessary.Add("cn");
                neccessary.Add("name");
                neccessary.Add("description");
                neccessary.Add("samaccountname");
            }

            // Removal is deferred to a second pass, because removing from an ArrayList while
            // enumerating it with foreach throws.
            foreach (string item in objectPropValues)
            {
                if (neccessary.Contains(item.ToLower()) == false)
                {
                    forRemove.Add(item);
                }
            }

            foreach (string item in forRemove)
            {
                objectPropValues.Remove(item);
            }
        }

        /// <summary>
        /// Creates a new object named by the "name" or "samaccountname" entry under the root entry,
        /// sets every non-empty value and commits. Users and computers are then enabled. It returns
        /// false when no name is found, when an object with that CN already exists, or on any
        /// exception.
        /// </summary>
        public bool AddADObject(Hashtable objectPropValues, ADObjectsType objectType)
        {
            string objectName = "";
            // Hashtable keys are matched exactly as given, so only the lowercase keys "name" and
            // "samaccountname" are found.
            if (objectPropValues.ContainsKey("name"))
            {
                objectName = objectPropValues["name"].ToString();
            }
            else if (objectPropValues.ContainsKey("samaccountname"))
            {
                objectName = objectPropValues["samaccountname"].ToString();
            }

            if (objectName.Length == 0)
            {
                m_logger.WriteToLog(LogLevel.ERROR,
                    "Could not determine the name or samaccountname for added object.");
                return false;
            }

            try
            {
                DirectoryEntry newObj = null;
                // IsObjectExists searches by escaped CN, so an existing object of the same type
                // anywhere under the root causes the add to be skipped.
                if ((newObj = IsObjectExists(objectName, objectType)) == null)
                {
                    // The new object is placed directly under the root entry, with the class name
                    // taken from GetObjectTypeName.
                    newObj = DirectoryObject.Children.Add("CN=" + objectName, GetObjectTypeName(objectType));
                }
                else
                {
                    m_logger.WriteToLog(LogLevel.INFO, "Have found an existing AD object. Skip this one.");
                    return false;
                }
                if (newObj != null)
                {
                    foreach (DictionaryEntry property in objectPropValues)
                    {
                        // Values whose string form is empty are skipped, so an empty string never
                        // becomes an attribute value; a null value throws and the method returns
                        // false.
                        if (property.Value.ToString().Length != 0)
                        {
                            newObj.Properties[property.Key.ToString()].Value = property.Value;
                        }
                    }

                    newObj.CommitChanges();
                    // Enabling needs an object that already exists in the directory, so it comes
                    // after the first CommitChanges.
                    if (objectType == ADObjectsType.AD_COMPUTERS ||
                        objectType == ADObjectsType.AD_USERS)
                    {
                        EnableUserAccount(newObj);
                    }
                }

            }
            catch (Exception ex)
            {
                m_logger.WriteToLog(LogLevel.DEBUG_ERROR, "Could not add a new object into Active Directory. ", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates a user in the users container under the root entry, then sets its password. It
        /// returns true when no exception occurs; exceptions propagate to the caller.
        /// </summary>
        public bool AddUser(string userName, string password)
        {
            // The relative name "CN=userName,CN=users" places the new user inside the users
            // container of the root.
            DirectoryEntry newUser =
                DirectoryObject.Children.Add("CN=" + userName + ",CN=users", "user");
            newUser.Properties["name"].Value = userName;
            newUser.Properties["sAMAccountName"].Value = userName;
            newUser.Properties["userPrincipalName"].Value = userName;
            newUser.Properties["samAccountName"].Value = userName;
            newUser.Properties["HomeDirectory"].Value = "Users";
            // The object must exist in the directory before SetPassword can be invoked, so the
            // first commit creates it.
            newUser.CommitChanges();
            // The second commit writes any remaining cached changes after the password is set.
            newUser.Invoke("SetPassword", new object[] { password });
            newUser.CommitChanges();

            return true;
        }

        /// <summary>
        /// Returns the bound entry of the first object of the given type whose CN equals
        /// objectName, or null if there is none. Search failures are logged and rethrown.
        /// </summary>
        public DirectoryEntry IsObjectExists(string objectName, ADObjectsType objectType)
        {
            DirectorySearcher deSearch = new DirectorySearcher(m_directoryEntry);
            // The name is escaped so that characters such as "*" or "(" match literally. Example:
            // "R&D (EU)" becomes "R&D \28EU\29".
            deSearch.Filter = "(&" + GetADObjectFilter(objectType) + "(CN=" + EscapeLdapFilterValue(objectName) + "))";
            deSearch.SearchScope = SearchScope.Subtree;
            SearchResult oSearchResult = null;
            try
            {
                oSearchResult = deSearch.FindOne();
                if (oSearchResult == null)
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteToLog(LogLevel.ERROR,
                    "Could not load the properties of Active Directory object. Something is wrong. ",
                    ex);
                throw ex;
            }


            // Binding the result gives the caller an entry it can modify and commit.
            return oSearchResult.GetDirectoryEntry();
        }




        /// <summary>
        /// Try to take the domain controller information from some Forest
        /// </summary>
        /// <param name="forestName">
        /// The forest name
        /// </param>
        /// <param name="userDomainName">
        /// User domain name
        /// </param>
        /// <param name="userName">
        /// User name
        /// </param>
        /// <param name="userPassword">
        /// User password
        /// </param>
        /// <returns>
        /// The string array of domain controller information
        /// </returns>
        public string[] GetDomainControllerInfoFromForest(string forestName, string userDomainName,
            string userName, string userPassword)
        {
            string[] result = null;

            DirectoryContext context = new DirectoryContext(DirectoryContextType.Forest,
                forestName, userDomainName + "\\" + userName, userPassword);

            if (context != null)
            {
                Forest forest = Forest.GetForest(context);
                DomainCollection domainCollection = forest.Domains;

                result = new string[domainCollection.Count];
                int index = 0;
                foreach (Domain domain in domainCollection)
                {
                    // Each line costs one extra domain controller lookup with the same
                    // credentials.
                    result[index] = domain.Name + " --> " + GetDomainControllerName(domain.Name, userDomainName, userName, userPassword);
                    index++;
                }
            }


            return result;
        }

        /// <summary>
        /// Gets the domain controller name
        /// </summary>
        /// <param name="domainName">
        /// The name of domain
        /// </param>
        /// <param name="userDomainName">
        /// The name of user domain
        /// </param>
        /// <param name="userName">
        /// The user name
        /// </param>
        /// <param name="userPassword">
        /// The user password
        /// </param>
        /// <returns>
        /// The domain controller name
        /// </returns>
        public string GetDomainControllerName(string domainName, string userDomainName, string userName, string userPassword)
        {
            DirectoryContext context = new DirectoryContext(DirectoryContextType.Domain,
                    domainName, userDomainName + "\\" + userName, userPassword);

            DomainController domainCtrl = DomainController.FindOne(context);

            return domainCtrl.Name;
        }



        /// <summary>
        /// objectName is used as the object's path after the server, so it must be a distinguished
        /// name. The bind uses the stored user name with the password passed here, and the new name
        /// is given as "CN=newName".
        /// </summary>
        public void RenameADObject(string server, string objectName, string password, string newName)
        {
            DirectoryEntry de = new DirectoryEntry("LDAP://" + server + "/" + objectName, m_userName, password);
            de.Rename("CN=" + newName);
        }

        /// <summary>
        /// Returns the domain's DNS name as reported by Domain.GetDomain, or null when that lookup
        /// throws a DirectoryServicesCOMException. Other exception types propagate.
        /// </summary>
        public string FriendlyDomainToLdapDomain(string friendlyDomainName)
        {
            ArrayList list = new ArrayList();
            Domain currentDomain = Domain.GetCurrentDomain();

            foreach (DomainController dc in currentDomain.DomainControllers)
            {
                list.Add(dc.Name);
            }

            DirectoryEntry de = new DirectoryEntry("LDAP://CN=users,DC=" + friendlyDomainName.Replace(".", ",DC="));
            // A new DirectorySearcher using the DirectoryEntry instance as its root  
            DirectorySearcher ds = new DirectorySearcher(de);
            // Find all objects  
            SearchResultCollection src = ds.FindAll();

            string domain = null;
            
            try
            {
                // A Domain context built from the dotted name and the current credentials.
                DirectoryContext context = new DirectoryContext(DirectoryContextType.Domain,
                    friendlyDomainName);
                  
                Domain adDomainInfo = Domain.GetDomain(context);
                domain = adDomainInfo.Name;
            }
            catch (System.DirectoryServices.DirectoryServicesCOMException E)
            {
                m_logger.WriteToLog(LogLevel.ERROR, "Could not get the domain " + friendlyDomainName, E);
            }
            
            return (domain);

        }

        public ArrayList Groups()
        {
            WindowsIdentity myWI = System.Security.Principal.WindowsIdentity.GetCurrent();
            WindowsPrincipal myWP = new WindowsPrincipal(myWI);

            Forest forest = Forest.GetCurrentForest();

            DomainCollection domains = forest.Domains;

            string namingContext;

            DirectoryEntry rootDSE = new DirectoryEntry("LDAP://rootDSE");
            // rootDSE exposes defaultNamingContext, the DN of the domain the machine is bound to,
            // which becomes the search root below.
            namingContext = (string)rootDSE.Properties["defaultNamingContext"].Value;
            DirectoryEntry objADAM = new DirectoryEntry("LDAP://" + namingContext);
            DirectorySearcher objSearchADAM = new
                     DirectorySearcher(objADAM);
            objSearchADAM.Filter = "(objectClass=computer)";                        
            foreach (SearchResult resEnt in objSearchADAM.FindAll())
            {
                DirectoryEntry oSubDE = resEnt.GetDirectoryEntry();
                string s = oSubDE.Name.ToString();
            }
            
            ArrayList pArray = new ArrayList();

            
            return pArray;
        }

        /// <summary>
        /// Creates new account in the local machine
        /// </summary>
        /// <param name="userName">
        /// The name of account
        /// </param>
        /// <param name="userPassword">
        /// The desired password
        /// </param>
        /// <returns>
        /// Was the operation successful
        /// </returns>
        public bool CreateNewADUser(string userName, string userPassword)
        {
            // The WinNT provider on the local machine name creates a local account, not a
            // directory account.
            DirectoryEntry ad = new DirectoryEntry("WinNT://" + System.Environment.MachineName);
            DirectoryEntry newUser = ad.Children.Add(userName, "user");

            // SetPassword is called before the first CommitChanges, and the account is then
            // committed with its password.
            newUser.Invoke("SetPassword", new object[] { userPassword});
            
            newUser.CommitChanges();
            System.Console.WriteLine(newUser.Guid.ToString());
            ad.Close();
            newUser.Close();
            return true;
        }
        /// <summary>
        /// Converts the dotted m_selectedDomain into DC= components. Example: "a.b.c" gives
        /// "DC=a,DC=b,DC=c". An empty domain gives an empty string, and a null domain throws.
        /// </summary>
        public string GetSplitedDomainName()
        {
            string result = "";

            m_logger.WriteToLog(LogLevel.DEBUG_INFO, "Try to split domain " + m_selectedDomain);
            string[] items = m_selectedDomain.Split(new char[] { '.' });
            // Split on an empty string still returns one empty element, so the Length check on the
            // domain keeps "DC=" alone from being produced.
            if ((items.Length > 0) && (m_selectedDomain.Length > 0))
            {
                int i = 0;
                foreach (string item in items)
                {
                    result = result + "DC=" + item;
                    // The comma goes after every component except the last.
                    if (i++ < items.Length - 1)
                    {
                        result += ",";
                    }
                }
            }
            return result;
        }
    }

}
