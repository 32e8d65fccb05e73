// Stand-in for the SQL Server that holds the master's database: the databases live in memory,
// created by the host part, and a connection string reaches one by its Data Source and Initial
// Catalog.
namespace Genetec.Plugins.CommonEx.Sdk.Database
{
    using System;
    using System.Collections.Concurrent;
    using System.Data.SqlClient;

    public interface IDatabase
    {
        string ConnectionString { get; set; }

        bool TryConnection();

        bool TryGetDatabaseVersion(out int version);
    }

    public static class InMemoryDatabaseServer
    {
        private static readonly ConcurrentDictionary<Tuple<string, string>, int> versions = new ConcurrentDictionary<Tuple<string, string>, int>();

        public static void CreateDatabase(string server, string name, int version)
        {
            versions[Tuple.Create(server, name)] = version;
        }

        internal static bool TryGetVersion(string connectionString, out int version)
        {
            var builder = new SqlConnectionStringBuilder(connectionString ?? string.Empty);
            return versions.TryGetValue(Tuple.Create(builder.DataSource, builder.InitialCatalog), out version);
        }
    }

    public class Database : IDatabase, IDisposable
    {
        private bool isDisposed;

        public string ConnectionString { get; set; }

        public bool TryConnection()
        {
            int version;
            return TryGetDatabaseVersion(out version);
        }

        public bool TryGetDatabaseVersion(out int version)
        {
            version = 0;
            return !isDisposed && InMemoryDatabaseServer.TryGetVersion(ConnectionString, out version);
        }

        public void Dispose()
        {
            isDisposed = true;
        }
    }
}
