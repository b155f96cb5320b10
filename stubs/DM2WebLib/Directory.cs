// Stand-in for the maker's Authenticator (DM2WebLib.Security) and for the members of System.DirectoryServices
// that DownloadCenterUpgrade calls, built on Mono's LDAP client Novell.Directory.Ldap. Unlike Mono's own
// System.DirectoryServices, a value whose syntax in the server's schema is an octet string comes back as byte[].
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.DirectoryServices;
using System.Linq;
using Novell.Directory.Ldap;
using Novell.Directory.Ldap.Asn1;

namespace DM2WebLib.Security
{
    public class Authenticator : System.IDisposable
    {
        readonly LdapConnection connection = new LdapConnection();

        // "host" or "host:port".
        public string ADServerName { get; set; }

        // The bound entry at the domain's root.
        public DirectoryEntry DirectoryEntry { get; private set; }

        // Binds to ADServerName as the given user (over SSL when secureLDAP) and says whether it succeeded.
        public bool AuthenticateAgainstAD(string userName, string password, string domainName, bool secureLDAP, int unknown1, string unknown2)
        {
            string[] hostAndPort = ADServerName.Split(':');
            connection.SecureSocketLayer = secureLDAP;
            try
            {
                connection.Connect(hostAndPort[0], hostAndPort.Length > 1 ? int.Parse(hostAndPort[1]) : secureLDAP ? 636 : 389);
                connection.Bind(userName, password);
            }
            catch (LdapException)
            {
                return false;
            }
            DirectoryEntry = new DirectoryEntry(connection, string.Join(",", domainName.Split('.').Select(label => "dc=" + label)), new PropertyCollection());
            return true;
        }

        public void Dispose() => connection.Disconnect();
    }
}

namespace System.DirectoryServices
{
    public class DirectoryEntry
    {
        internal readonly LdapConnection Connection;
        internal readonly string DistinguishedName;

        internal DirectoryEntry(LdapConnection connection, string distinguishedName, PropertyCollection properties)
        {
            Connection = connection;
            DistinguishedName = distinguishedName;
            Properties = properties;
        }

        public PropertyCollection Properties { get; }
    }

    public class PropertyCollection
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public PropertyValueCollection this[string propertyName] =>
            new PropertyValueCollection { Value = Values.TryGetValue(propertyName, out object value) ? value : null };
    }

    public class PropertyValueCollection
    {
        public object Value { get; internal set; }
    }

    public class DirectorySearcher : IDisposable
    {
        const string OctetStringSyntax = "1.3.6.1.4.1.1466.115.121.1.40", PagedResultsOid = "1.2.840.113556.1.4.319";
        readonly DirectoryEntry searchRoot;

        public DirectorySearcher(DirectoryEntry searchRoot) => this.searchRoot = searchRoot;

        public TimeSpan ClientTimeout { get; set; }

        public string Filter { get; set; }

        public StringCollection PropertiesToLoad { get; } = new StringCollection();

        // 0: one search, cut at the server's size limit; else pages of this many entries (RFC 2696), all of them.
        public int PageSize { get; set; }

        // Searches the subtree below the search root.
        public SearchResultCollection FindAll()
        {
            LdapConnection connection = searchRoot.Connection;
            LdapSchema schema = connection.FetchSchema(connection.GetSchemaDN());
            var constraints = new LdapSearchConstraints { TimeLimit = (int)ClientTimeout.TotalMilliseconds, MaxResults = 0 };
            var results = new SearchResultCollection();
            var cookie = new sbyte[0];
            do
            {
                if (PageSize > 0)
                    constraints.setControls(new LdapControl(PagedResultsOid, true,
                        new Asn1Sequence(new Asn1Object[] { new Asn1Integer(PageSize), new Asn1OctetString(cookie) }, 2).getEncoding(new LBEREncoder())));
                LdapSearchResults entries = connection.Search(searchRoot.DistinguishedName, LdapConnection.SCOPE_SUB, Filter, PropertiesToLoad.Cast<string>().ToArray(), false, constraints);
                while (entries.hasMore())
                {
                    LdapEntry entry = entries.next();
                    var properties = new PropertyCollection();
                    foreach (LdapAttribute attribute in entry.getAttributeSet())
                        properties.Values[attribute.Name] = schema.getAttributeSchema(attribute.Name)?.SyntaxString == OctetStringSyntax
                            ? (object)(byte[])(Array)attribute.ByteValue : attribute.StringValue;
                    results.Results.Add(new SearchResult(new DirectoryEntry(connection, entry.DN, properties)));
                }
                LdapControl pagedResults = entries.ResponseControls?.FirstOrDefault(control => control.ID == PagedResultsOid);
                // The server's answer: the size estimate, then the cookie for the next page, empty after the last.
                cookie = pagedResults == null ? new sbyte[0]
                    : ((Asn1OctetString)((Asn1Sequence)new LBERDecoder().decode(pagedResults.getValue())).get_Renamed(1)).byteValue();
            }
            while (cookie.Length > 0);
            return results;
        }

        public void Dispose() { }
    }

    public class SearchResult
    {
        readonly DirectoryEntry entry;

        internal SearchResult(DirectoryEntry entry) => this.entry = entry;

        public DirectoryEntry GetDirectoryEntry() => entry;
    }

    public class SearchResultCollection : IEnumerable, IDisposable
    {
        internal readonly List<SearchResult> Results = new List<SearchResult>();

        public int Count => Results.Count;

        public IEnumerator GetEnumerator() => Results.GetEnumerator();

        // Holds no handles here: the results are read whole.
        public void Dispose() { }
    }
}
