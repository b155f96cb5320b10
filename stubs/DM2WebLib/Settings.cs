// Stand-in for the maker's dmConf, LogUtil and EvDebugDM2Wrapper (namespaces DM2WebLib, DM2WebLib.Utils,
// pelvevel.utils): only the members DownloadCenterUpgrade calls. An instance's settings, which the real
// product keeps in the Windows registry, are read from Instances/<instance>.conf beside the program
// (key=value lines: CommServDBConnectionString, DBConnectionString, RestoreFolder, DebugLevel).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using pelvevel.utils;

namespace DM2WebLib
{
    public static class dmConf
    {
        public static string externalInstanceName;
        internal static string DBConnectionString;

        static string SettingsFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Instances");

        // Throws when the instance has no settings file.
        internal static Dictionary<string, string> ReadSettings(string instance) =>
            File.ReadAllLines(Path.Combine(SettingsFolder, instance + ".conf")).Where(line => line.Contains("="))
                .ToDictionary(line => line.Substring(0, line.IndexOf('=')), line => line.Substring(line.IndexOf('=') + 1));

        public static string GetDBConnectionString(string instance) => ReadSettings(instance)["DBConnectionString"];

        public static string GetCommServDBConnectionString(string instance) => ReadSettings(instance)["CommServDBConnectionString"];

        public static string getRestoreFolderPath(string instance) => ReadSettings(instance)["RestoreFolder"];

        // Keeps the Download Center connection string, the one setting the calls that follow read; the fourth
        // argument's meaning is not known here.
        public static void SetDBInfo(string commServDBConnectionString, string dbConnectionString, string restoreFolderPath, string unknown, string instanceName) =>
            DBConnectionString = dbConnectionString;

        // The first instance that has a settings file.
        public static string getFocus() => Path.GetFileNameWithoutExtension(Directory.GetFiles(SettingsFolder, "*.conf").OrderBy(file => file).First());

        // The stand-in's stored form of a password is its Base64 text; the real scheme is not known.
        public static string GetDecryptedPassword(string storedPassword) => Encoding.UTF8.GetString(Convert.FromBase64String(storedPassword));
    }
}

namespace DM2WebLib.Utils
{
    public static class LogUtil
    {
        static EvDebugDM2Wrapper logger;

        // One log file a program, "Log Files/<appName>.log" beside it, at the instance's debug level (1 when not set).
        public static void Initialize(string appName, string instance, bool unknown)
        {
            string debugLevel = null;
            try { dmConf.ReadSettings(instance).TryGetValue("DebugLevel", out debugLevel); }
            catch (IOException) { }
            logger = new EvDebugDM2Wrapper(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log Files", appName + ".log"), instance, int.Parse(debugLevel ?? "1"));
        }

        public static EvDebugDM2Wrapper getLogger() => logger;
    }
}

namespace pelvevel.utils
{
    public class EvDebugDM2Wrapper
    {
        readonly string logFile, instance;
        readonly int debugLevel;

        public EvDebugDM2Wrapper(string logFile, string instance, int debugLevel)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(logFile));
            this.logFile = logFile;
            this.instance = instance;
            this.debugLevel = debugLevel;
        }

        public void Error(string function, string format, params object[] args) => Write(function, string.Format(format, args));

        public void DebugLvl(string function, int level, string format, params object[] args)
        {
            if (level <= debugLevel)
                Write(function, string.Format(format, args));
        }

        public void logException(string function, Exception exception) => Write(function, exception.ToString());

        void Write(string function, string message)
        {
            lock (this)
                File.AppendAllText(logFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{instance}] {function}: {message}{Environment.NewLine}");
        }
    }
}
