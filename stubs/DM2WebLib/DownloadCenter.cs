// Stand-in for the maker's Download Center database layer (dbPackage, WebUtilities, DomainInfo): only the
// members DownloadCenterUpgrade calls, on PostgreSQL through Npgsql (schema and seed: stubs/downloadcenter.sql),
// using the connection string that dmConf.SetDBInfo kept.
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DM2ContentIndexingMsg;
using Npgsql;

namespace DM2WebDB.DownloadCenter
{
    public class dbPackage
    {
        public List<string> GetEmptyLoginNameDirectoryGUIDs()
        {
            var directoryGUIDs = new List<string>();
            using (var connection = new NpgsqlConnection(DM2WebLib.dmConf.DBConnectionString))
            using (var command = new NpgsqlCommand("SELECT DISTINCT directory_guid FROM package_visibility WHERE login_name = ''", connection))
            {
                connection.Open();
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        directoryGUIDs.Add(reader.GetString(0));
            }
            return directoryGUIDs;
        }

        // Sets each "id" row's "name" as the login name of the rows with that GUID, in any letter case, whose
        // login name is still empty; returns how many rows changed.
        public int UpdateEmptyLoginNames(DataTable loginNames)
        {
            int updated = 0;
            using (var connection = new NpgsqlConnection(DM2WebLib.dmConf.DBConnectionString))
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction())
                {
                    foreach (DataRow row in loginNames.Rows)
                        using (var command = new NpgsqlCommand("UPDATE package_visibility SET login_name = @name WHERE lower(directory_guid) = lower(@id) AND login_name = ''", connection, transaction))
                        {
                            command.Parameters.AddWithValue("id", row["id"]);
                            command.Parameters.AddWithValue("name", row["name"]);
                            updated += command.ExecuteNonQuery();
                        }
                    transaction.Commit();
                }
            }
            return updated;
        }
    }
}

namespace DM2WebLib
{
    public static class WebUtilities
    {
        public static DataTable GetProviders()
        {
            var providers = new DataTable();
            using (var adapter = new NpgsqlDataAdapter("SELECT * FROM directory_provider", dmConf.DBConnectionString))
                adapter.Fill(providers);
            return providers;
        }

        // One DomainInfo a provider of the type asked for (2: Active Directory). The three flags' meaning is not
        // known from the caller; they select nothing here.
        public static List<DomainInfo> GetDomainInfoList(DataTable providers, bool unknown1, bool unknown2, bool unknown3, int providerType) =>
            providers.Rows.Cast<DataRow>().Where(provider => (int)provider["provider_type"] == providerType).Select(provider => new DomainInfo
            {
                domainName = (string)provider["domain_name"],
                hostName = (string)provider["host_name"],
                serviceUserName = (string)provider["service_user_name"],
                servicePassword = (string)provider["service_password"],
                secureLDAP = (bool)provider["secure_ldap"],
            }).ToList();
    }
}

namespace DM2ContentIndexingMsg
{
    public class DomainInfo
    {
        public string domainName, hostName, serviceUserName, servicePassword;
        public bool secureLDAP;
    }
}
