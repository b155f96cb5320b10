/*
 * Runs the built program under Mono as a child process and checks its console output, its log file
 * and the package_visibility table afterwards. The constructor runs hosts.sh before every test, so
 * each test starts from the seed. Tests run one at a time because they share the servers, the
 * database, the log file and the Instances folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs DownloadCenterUpgrade as users start it, under Mono, against the servers stubs/hosts.sh starts; each test
// begins from the seed, which hosts.sh reloads.
public class ProgramTests
{
    /// <summary>
    /// The repository root, four folders above the folder the test binaries run from.
    /// </summary>
    static readonly string Repository = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    static readonly string ProgramFolder = Path.Combine(Repository, "src/bin/Debug/net48");
    static readonly string LogFile = Path.Combine(ProgramFolder, "Log Files/DownloadCenterUpgrade.log");
    /// <summary>
    /// What Table prints right after the seed loads: rows 1 to 6 have empty login names and row 7
    /// already has one.
    /// </summary>
    const string Seed = "1|\n2|\n3|\n4|\n5|\n6|\n7|corp.test\\david\n";

    public ProgramTests() => Run("bash", Path.Combine(Repository, "stubs/hosts.sh"));

    static string Run(string program, string arguments)
    {
        var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
        // psql takes its password from this variable, since Sql passes none on the command line.
        start.EnvironmentVariables["PGPASSWORD"] = "dcpass";
        using (Process process = Process.Start(start))
        {
            // Reads all output before waiting, so a child that fills the pipe cannot block its own
            // exit.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }

    static string Upgrade(string arguments)
    {
        // Deleting the log first means the assertions on it see only this run's lines.
        File.Delete(LogFile);
        return Run("mono", $"\"{ProgramFolder}/DownloadCenterUpgrade.exe\" {arguments}");
    }

    /// <summary>
    /// With -At, rows come back as bare "id|name" lines, which Table's expected strings rely on.
    /// </summary>
    static string Sql(string query) => Run("psql", $"-h 127.0.0.1 -U dcuser -d downloadcenter -At -c \"{query}\"");

    static string Table() => Sql("SELECT package_id, login_name FROM package_visibility ORDER BY package_id");

    [Theory]
    [InlineData("-I NoSuchInstance", "NoSuchInstance")]
    [InlineData("instance_name NoSuchInstance", "NoSuchInstance")]
    [InlineData("-I", "Instance001")]
    public void InstanceComesFromEitherFlagInAnyCaseElseFallsBack(string arguments, string instance) =>
        Assert.StartsWith($"Trying to get connection string for Instance [{instance}]...\n", Upgrade(arguments));

    [Fact]
    public void UnknownInstanceStopsAfterTheFirstLineAndLogsWhy()
    {
        Assert.Equal("Trying to get connection string for Instance [NoSuchInstance]...\n", Upgrade("-I NoSuchInstance"));
        Assert.Contains("NoSuchInstance.conf", File.ReadAllText(LogFile));
    }

    [Theory]
    [InlineData("Password=cspass", "Password=wrong")]
    [InlineData("127.0.0.1,1433", "127.0.0.1,1434")]
    public void NothingIsReadWhenTheCommServDatabaseRefusesOrIsAbsent(string setting, string replacement)
    {
        string settings = Path.Combine(ProgramFolder, "Instances/Check.conf");
        // A copy of Instance001's settings with one value changed: a password TdsLogin refuses, or
        // a port nothing listens on.
        File.WriteAllText(settings, File.ReadAllText(Path.Combine(ProgramFolder, "Instances/Instance001.conf")).Replace(setting, replacement));
        try
        {
            Assert.EndsWith("\nConnection not available to CS Database..\n", Upgrade("-I Check"));
        }
        finally
        {
            File.Delete(settings);
        }
        // The upgrade step never began, and no row changed.
        Assert.DoesNotContain("BeginDownloadCenterDBUpgrade", File.ReadAllText(LogFile));
        Assert.Equal(Seed, Table());
    }

    [Fact]
    public void UpgradeFillsInTheLoginNamesThatTheReachableDirectoriesKnow()
    {
        Assert.Contains("\nTest Connection to CS Database is successful.\n", Upgrade("-I Instance001"));
        // Rows 1 to 5 get names, 6 stays empty and 7 keeps its seeded name, so the log reports
        // five rows.
        Assert.Equal("1|corp.test\\alice\n2|corp.test\\alice\n3|corp.test\\bob\n4|??6973eca9-c186-4aaf-bd6b-d1c2265b861e??\n5|lab.test\\carol\n6|\n7|corp.test\\david\n", Table());
        Assert.Contains("Update [5] rows", File.ReadAllText(LogFile));
    }

    [Theory]
    [InlineData("UPDATE package_visibility SET login_name = 'set' WHERE login_name = ''", "No rows found to upgrade")]
    [InlineData("UPDATE package_visibility SET login_name = 'set' WHERE directory_guid <> '7c8d0a05-a428-42ad-a43e-097013ec677e'", "No rows found with empty login name")]
    public void NothingChangesWhenNoLoginNameIsEmptyOrFound(string update, string logged)
    {
        Sql(update);
        string table = Table();
        Upgrade("-I Instance001");
        Assert.Contains(logged, File.ReadAllText(LogFile));
        // Comparing with the table taken before the run shows nothing changed.
        Assert.Equal(table, Table());
    }
}
