/*
 * Console program that fills in empty login names in a package visibility table by resolving the
 * stored directory GUIDs against Active Directory. Main reads the instance name from the command
 * line, falling back to a default, and stores it in Util.InstanceName.
 * BeginDownloadCenterDBUpgrade then checks database connectivity, fetches the GUIDs whose login
 * name is empty, and queries every configured directory server in parallel. It merges the
 * per-server tables and hands them to the database update. Util holds shared static state, the
 * instance name and a lazily created logger, and each level catches and logs its own exceptions
 * instead of rethrowing.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Data;
using System.Text;
using DM2WebLib;
using DM2WebLib.Security;
using DM2WebLib.Utils;
using DM2ContentIndexingMsg;
using pelvevel.utils;
using DM2WebDB.DownloadCenter;
using System.Threading.Tasks;

namespace DownloadCenterUpgrade
{
    /// <summary>
    /// Entry point plus the Active Directory lookup; all members are static and hold no state of
    /// their own.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Main function.
        /// </summary>
        /// <param name="args">The command line args.</param>
        public static void Main(string[] args)
        {
            // Declared outside the try so the catch block can still report which instance failed.
            string instance = string.Empty;
            try
            {
                // GetArgument returns an empty string when neither flag is present, which triggers
                // the default below.
                instance = Util.GetArgument("-I", "INSTANCE_NAME");
                if (string.IsNullOrEmpty(instance))
                {
                    instance = "Instance001";
                }
                // Must be set before the upgrade runs, because assertDM2Connection and the first
                // getLogger call both read InstanceName.
                Util.InstanceName = instance;
                BeginDownloadCenterDBUpgrade();
            }
            catch (Exception Ex)
            {
                Util.getLogger().logException("Main", Ex);
                Util.getLogger().Error("Main", "DownloadCenterUpgrade failed for [{0}]", instance);
            }
        }

        static void BeginDownloadCenterDBUpgrade()
        {
            try
            {
                // If the connection test fails nothing else runs; assertDM2Connection has already
                // printed and logged the outcome.
                if (Util.assertDM2Connection())
                {
                    DataTable[] directoryResponseDTs;
                    List<DomainInfo> directoryServerList;
                    int publishedPackagesUpdated = 0;
                    dbPackage packageUpgradeDB = new dbPackage();
                    //Fetch all the directory GUIDs from package visibility table, whose login name is empty
                    List<string> directoryGUIDs = packageUpgradeDB.GetEmptyLoginNameDirectoryGUIDs();
                    Dictionary<string, string> guidLoginNameMap = new Dictionary<string, string>();
                    if (directoryGUIDs != null && directoryGUIDs.Count > 0)
                    {
                        // Dictionary.Add throws on a duplicate GUID, and the outer catch then logs
                        // it and ends the whole upgrade before any server is queried.
                        foreach (string directoryGUID in directoryGUIDs)
                        {
                            //We are keeping this collection controlled , in case we start using same login name
                            //we will have to move this logic outside
                            guidLoginNameMap.Add(directoryGUID, string.Empty);
                        }
                        //We have directoryGUIDs for which we need to find out the login names
                        directoryServerList = WebUtilities.GetDomainInfoList(WebUtilities.GetProviders(), false, true, false, 2);
                        // One slot per server, so each parallel iteration writes only its own
                        // index and no locking is needed.
                        directoryResponseDTs = new DataTable[directoryServerList.Count];
                        // Parallel.For returns only after every server query finishes;
                        // QueryActiveDirectory catches its own exceptions, so a failing server
                        // leaves a null slot instead of faulting the loop.
                        Parallel.For(0, directoryServerList.Count, i =>
                        {
                            directoryResponseDTs[i] = QueryActiveDirectory(directoryServerList[i], directoryGUIDs);
                        });
                        // Starts with no columns; Merge copies the id and name schema from the
                        // first non-null table it receives.
                        DataTable responseDT = new DataTable();
                        //Combine the parallel responses
                        for (int i = 0; i < directoryResponseDTs.Length; i++)
                        {
                            // A slot is null when that server failed authentication, matched
                            // nothing or threw.
                            if (directoryResponseDTs[i] != null)
                            {
                                // The tables have no primary key, so a GUID found on two servers
                                // yields two rows in responseDT.
                                responseDT.Merge(directoryResponseDTs[i]);
                            }
                        }

                        // Zero rows here means no server returned a match for any of the GUIDs.
                        if (responseDT.Rows.Count > 0)
                        {
                            foreach (DataRow dataRow in responseDT.Rows)
                            {
                                // Column 0 is the GUID string and column 1 the domain-qualified
                                // name built in QueryActiveDirectory.
                                Util.getLogger().Error("BeginDownloadCenterDBUpgrade", "GUID to Login Name found Key:[{0}] Value:[{1}]", dataRow[0].ToString(), dataRow[1].ToString());
                            }
                            //Call SP to update login name
                            publishedPackagesUpdated = packageUpgradeDB.UpdateEmptyLoginNames(responseDT);
                            // The count comes back from UpdateEmptyLoginNames.
                            Util.getLogger().Error("BeginDownloadCenterDBUpgrade", "Update [{0}] rows in package visibility table with valid login names", publishedPackagesUpdated);
                        }
                        else
                        {
                            Util.getLogger().Error("BeginDownloadCenterDBUpgrade", "No rows found with empty login name in package visibility table");
                        }
                    }
                    else
                    {
                        // Reached when the GUID list is null or empty.
                        Util.getLogger().Error("BeginDownloadCenterDBUpgrade", "No rows found to upgrade");
                    }
                }
            }
            catch (Exception Ex)
            {
                Util.getLogger().logException("BeginDownloadCenterDBUpgrade", Ex);
            }
        }

        /// <summary>
        /// Contact the specified Active Directory server and query info for all the GUIDs specified.
        /// </summary>
        /// <param name="domain">contains the info about the specific domain to be queried</param>
        /// <param name="searchGUIDs"></param>
        /// <returns>result as a data table.</returns>
        static DataTable QueryActiveDirectory(DomainInfo domain, List<string> searchGUIDs)
        {
            // Stays null when authentication fails, the search matches nothing or an exception
            // occurs; the caller skips null results.
            DataTable responseDataTable = null;
            try
            {
                using (Authenticator auth = new Authenticator { ADServerName = domain.hostName })
                {
                    // The stored service password is decrypted just before binding; secureLDAP and
                    // the trailing 0 and "" are passed through unchanged.
                    if (auth.AuthenticateAgainstAD(domain.serviceUserName, dmConf.GetDecryptedPassword(domain.servicePassword), domain.domainName, domain.secureLDAP, 0, ""))
                    {
                        using (DirectorySearcher searcher = new DirectorySearcher(auth.DirectoryEntry))
                        {
                            // The client gives up after 30 seconds per search.
                            searcher.ClientTimeout = new TimeSpan(0, 0, 30);
                            // Paged, so that more matches than the server's size limit all come back.
                            searcher.PageSize = 1000;
                            // Builds one OR filter so each server needs a single query for all
                            // GUIDs.
                            StringBuilder stringBuilder = new StringBuilder();
                            foreach (string GUID in searchGUIDs)
                            {
                                // Guid.ToByteArray gives the byte order AD uses for objectGUID,
                                // and each byte is escaped as \xx, so a 16-byte GUID becomes 48
                                // filter characters. A malformed GUID string makes the Guid
                                // constructor throw, and the catch below returns null for this
                                // server.
                                stringBuilder.Append(string.Format("(objectGUID={0})", ByteArrayToString(new Guid(GUID).ToByteArray())));
                            }
                            // The result has the form (|(objectGUID=\..)(objectGUID=\..)); the
                            // caller only calls this with a non-empty list.
                            searcher.Filter = string.Format("(|{0})", stringBuilder.ToString());
                            Util.getLogger().Error("QueryActiveDirectory", "Directory server:[{0}] query:[{1}]", domain.domainName, searcher.Filter);
                            searcher.PropertiesToLoad.Add("samaccountname");
                            searcher.PropertiesToLoad.Add("objectGUID");
                            using SearchResultCollection searchResults = searcher.FindAll();
                            if (searchResults != null &&
                                searchResults.Count > 0)
                            {
                                // The table is created only when at least one entry matched, so an
                                // empty search still returns null.
                                responseDataTable = new DataTable();
                                string idColumnName = "id";
                                string nameColumnName = "name";
                                responseDataTable.Columns.Add(new DataColumn(idColumnName, typeof(string)));
                                responseDataTable.Columns.Add(new DataColumn(nameColumnName, typeof(string)));
                                foreach (SearchResult ldapObject in searchResults)
                                {
                                    string userName = null;
                                    string objectGuid = null;
                                    // Both attributes are read from the bound DirectoryEntry of
                                    // each result.
                                    DirectoryEntry entry = ldapObject.GetDirectoryEntry();
                                    if (entry.Properties["samaccountname"] != null &&
                                        entry.Properties["samaccountname"].Value != null)
                                    {
                                        userName = entry.Properties["samaccountname"].Value.ToString();
                                    }

                                    if (entry.Properties["objectGuid"] != null &&
                                        entry.Properties["objectGuid"].Value != null)
                                    {
                                        // objectGUID is binary, so its value is cast to a byte
                                        // array.
                                        byte[] objectGuidAsBytes = (byte[])entry.Properties["objectGuid"].Value;
                                        if (objectGuidAsBytes == null ||
                                            objectGuidAsBytes.Length == 0)
                                        {
                                            objectGuid = Guid.Empty.ToString();
                                        }
                                        else
                                        {
                                            // The Guid constructor undoes the byte order used in
                                            // the filter and yields the standard hyphenated string
                                            // form.
                                            objectGuid = new Guid(objectGuidAsBytes).ToString();
                                        }
                                    }

                                    // Entries whose GUID could not be read are dropped, because
                                    // the GUID is the key the update matches on.
                                    if (!string.IsNullOrEmpty(objectGuid))
                                    {
                                        DataRow dataRow = responseDataTable.NewRow();
                                        dataRow[idColumnName] = objectGuid;
                                        dataRow[nameColumnName] = string.IsNullOrEmpty(userName) ? string.Format("??{0}??", objectGuid) : string.Format("{0}\\{1}", domain.domainName, userName);
                                        responseDataTable.Rows.Add(dataRow);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                // The failure is logged with the domain name and the method returns whatever it
                // had, normally null.
                Util.logException("QueryActiveDirectory", Ex);
                Util.getLogger().Error("QueryActiveDirectory", "AD lookup failed for domain:[{0}]", domain.domainName);
            }
            return responseDataTable;
        }

        /// <summary>
        /// Turns bytes into LDAP filter escapes: byte 0x0A becomes "\0a" and 0xFF becomes "\ff".
        /// </summary>
        private static string ByteArrayToString(byte[] ba)
        {
            // The capacity is only a starting size; each byte produces three characters, and
            // StringBuilder grows as needed.
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("\\{0:x2}", b);
            return hex.ToString();
        }
    }

    /// <summary>
    /// Static helpers for arguments, logging and database setup, shared by Program and by every
    /// parallel query thread.
    /// </summary>
    class Util
    {
        /// <summary>
        /// Same default that Main applies when no instance argument is given.
        /// </summary>
        private static string instanceName = "Instance001";
        public static string InstanceName
        {
            get { return instanceName; }
            set { instanceName = value; }
        }
  
        /// <summary>
        /// Created on first use and reused afterwards.
        /// </summary>
        private static EvDebugDM2Wrapper logger;
        private const string appName = "DownloadCenterUpgrade";
        public static EvDebugDM2Wrapper getLogger()
        {
            if (logger == null)
            {
                // The logger is bound to whichever instance name is current at the first getLogger
                // call; later changes to InstanceName do not reach it.
                LogUtil.Initialize(appName, getInstance(), true);
                logger = LogUtil.getLogger();
            }
            return logger;
        }

        /// <summary>
        /// get the Commserve instance
        /// </summary>
        /// <returns></returns>
        private static string getInstance()
        {
            // dmConf.getFocus is consulted only when InstanceName has been set to null or empty.
            if (!String.IsNullOrEmpty(InstanceName))
            {
                return InstanceName;
            }
            return dmConf.getFocus();
        }

        /// <summary>
        /// This function obtains the argument value with the specified argument name from the command-line.
        /// </summary>
        /// <param name="shortName">Short option</param>
        /// <param name="fullName">Full name option</param>
        /// <returns></returns>
        public static string GetArgument(string shortName, string fullName)
        {
            string sFunctionName = "Util:GetArgument";
            try
            {
                string[] argv = System.Environment.GetCommandLineArgs();
                // Index 0 of GetCommandLineArgs is the program path, so the scan starts at 1.
                for (int i = 1; i < argv.Length; i++)
                {
                    // The match ignores case and the first matching flag wins, so "-i Instance002"
                    // returns "Instance002"; a flag given as the last argument has no value and
                    // the scan moves on.
                    if (argv[i].Equals(shortName, StringComparison.OrdinalIgnoreCase) || argv[i].Equals(fullName, StringComparison.OrdinalIgnoreCase))
                    {
                        if (i + 1 < argv.Length)
                            return argv[i + 1];
                    }
                }
            }
            catch (Exception Ex)
            {
                logException(sFunctionName, Ex);
            }
            // An empty string means the argument is absent or reading it failed.
            return "";
        }

        /// <summary>
        /// This function logs the exception.
        /// </summary>
        /// <param name="function"></param>
        /// <param name="exObj"></param>
        public static void logException(string function, Exception exObj)
        {
            // Each part that is present is logged separately at debug level 1.
            if (exObj.Message != null)
                getLogger().DebugLvl(function, 1, "Exception Message [{0}]", exObj.Message);

            if (exObj.Source != null)
                getLogger().DebugLvl(function, 1, "Exception Source [{0}]", exObj.Source);

            if (exObj.InnerException != null)
                getLogger().DebugLvl(function, 1, "Exception InnerException [{0}]", exObj.InnerException);

            if (exObj.StackTrace != null)
                getLogger().DebugLvl(function, 1, "Exception StackTrace [{0}]", exObj.StackTrace);
        }

        /// <summary>
        /// This function logs and prints the message.
        /// </summary>
        /// <param name="function"></param>
        /// <param name="message"></param>
        /// <param name="logLevel"></param>
        public static void logAndPrint(string function, string message, int logLevel)
        {
            // Writes to the console as well as to the log, so progress shows when the tool is run
            // by hand.
            Console.Out.WriteLine(message);
            getLogger().DebugLvl(function, logLevel, message);
        }

        /// <summary>
        /// This function gets the db connection string
        ///
        /// Used in standalone executable that should not have this dependency
        /// </summary>
        /// <returns>true, if no problem.</returns>
        internal static bool assertDM2Connection()
        {
            string sFunctionName = "PerformPruning:assertDM2Connection";
            bool bIsConnectionAble = false;
            try
            {
                logAndPrint(sFunctionName, string.Format("Trying to get connection string for Instance [{0}]...", InstanceName), 2);
                // Set before the connection strings are fetched, so dmConf resolves them for this
                // instance.
                dmConf.externalInstanceName = Util.InstanceName;

                string sqlConnectionString = dmConf.GetDBConnectionString(Util.InstanceName);
                string commservConnectionString = dmConf.GetCommServDBConnectionString(Util.InstanceName);

                logAndPrint(sFunctionName, "About to verify connectivity to CS database...", 2);

                //validate the Connection string to CommServ DataBase
                bIsConnectionAble = checkConnection(commservConnectionString);

                string restoreFolderPath = dmConf.getRestoreFolderPath(Util.InstanceName);

                //set the confidential information in dmConf static variables
                dmConf.SetDBInfo(commservConnectionString, sqlConnectionString, restoreFolderPath, string.Empty, InstanceName);

                string consoleTestMsg = bIsConnectionAble ? "Test Connection to CS Database is successful." : "Connection not available to CS Database..";
                logAndPrint(sFunctionName, consoleTestMsg, 1);
            }
            catch (Exception Ex)
            {
                logException(sFunctionName, Ex);
            }
            return bIsConnectionAble;
        }

        /// <summary>
        /// This function checks the connection string.
        /// </summary>
        /// <param name="sqlConnectionString"></param>
        /// <returns> true, If Connection is successful.</returns>
        private static bool checkConnection(string sqlConnectionString)
        {
            // Becomes true only if Open succeeds; the using block closes the connection again
            // immediately.
            bool bConnOk = false;
            try
            {
                using (System.Data.SqlClient.SqlConnection dbConn =
                           new System.Data.SqlClient.SqlConnection(sqlConnectionString))
                {
                    dbConn.Open();
                    bConnOk = true;
                }
            }
            catch (Exception Ex)
            {
                logException("PerformPruning:checkConnection();", Ex);
            }
            return bConnOk;
        }
    }
}
