/*
 * Settings classes bound from configuration. LiteDb names two database files, each with a
 * password, and ScyllaDb gives the cloud host, port, credentials, a consistency name and the
 * keyspace.
 */
namespace SylaTor.HubSynchronization.WorkerService.Utility
{
    /// <summary>
    /// The "DatabaseSettings" section of appsettings.json: the hub's local LiteDB files and the
    /// cloud keyspace.
    /// </summary>
    public class DatabaseSettings
    {
        public LiteDbSettings LiteDb { get; set; }
        public ScyllaDbSettings ScyllaDb { get; set; }
    }

    public class LiteDbSettings
    {
        public string DatabasePath { get; set; }
        public string Password { get; set; }
        public string ConfigDBPath { get; set; }
        public string ConfigDBPassword { get; set; }
    }

    public class ScyllaDbSettings
    {
        public string ContactPoint { get; set; }
        /// <summary>
        /// Left at 0 when the key is missing from configuration, since it is an int.
        /// </summary>
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Consistency { get; set; }
        public string Keyspace { get; set; }
    }
}
