// Stand-in for the Cassandra C# driver: only the members this project calls, storing the keyspace
// in PostgreSQL (one database per keyspace, tables from schema.sql) through Npgsql.
// CQL runs as written with "?" turned into $1, $2, ... and ALLOW FILTERING dropped; inserts and
// updates are upserts; as on the server, an update may not set a key column. UDT, list and tuple
// columns are jsonb, keyed by the UdtMap field names. Disposing a cluster closes its sessions.

using System.Collections;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Cassandra.Data.Linq;
using Cassandra.Mapping.Attributes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using NpgsqlTypes;

namespace Cassandra
{
    public enum ConsistencyLevel { Any, One, Two, Three, Quorum, All, LocalQuorum, EachQuorum, Serial, LocalSerial, LocalOne }

    public enum HostDistance { Local, Remote, Ignored }

    public class QueryOptions
    {
        /// <summary>
        /// Ignores the level and returns itself, whereas the real driver makes it the default
        /// consistency for statements.
        /// </summary>
        public QueryOptions SetConsistencyLevel(ConsistencyLevel level) => this;
    }

    public class SocketOptions
    {
        public int ConnectTimeoutMillis { get; private set; } = 5000;

        /// <summary>
        /// Keep-alive, no-delay and the read timeout are ignored here, while the real driver
        /// applies them; only the connect timeout is stored and used.
        /// </summary>
        public SocketOptions SetKeepAlive(bool keepAlive) => this;

        public SocketOptions SetTcpNoDelay(bool tcpNoDelay) => this;

        public SocketOptions SetReadTimeoutMillis(int milliseconds) => this;

        public SocketOptions SetConnectTimeoutMillis(int milliseconds)
        {
            ConnectTimeoutMillis = milliseconds;
            return this;
        }
    }

    public class PoolingOptions
    {
        /// <summary>
        /// The pool sizes and heartbeat interval are ignored here, while the real driver sizes its
        /// connection pools and sends heartbeats with them.
        /// </summary>
        public PoolingOptions SetCoreConnectionsPerHost(HostDistance distance, int connections) => this;

        public PoolingOptions SetMaxConnectionsPerHost(HostDistance distance, int connections) => this;

        public PoolingOptions SetHeartBeatInterval(int milliseconds) => this;
    }

    public interface IReconnectionPolicy
    {
    }

    public class ExponentialReconnectionPolicy : IReconnectionPolicy
    {
        /// <summary>
        /// Both delays are ignored, and Builder.WithReconnectionPolicy drops the policy anyway; the
        /// real driver waits between reconnection attempts, growing the wait from the base delay up
        /// to the maximum.
        /// </summary>
        public ExponentialReconnectionPolicy(long baseDelayMs, long maxDelayMs)
        {
        }
    }

    public class NoHostAvailableException : Exception
    {
        public NoHostAvailableException(IDictionary<IPEndPoint, Exception> errors)
            : base("All hosts tried for query failed (" + string.Join("; ", errors.Select(e => $"tried {e.Key}: {e.Value.Message}")) + ")")
        {
            Errors = errors;
        }

        public IDictionary<IPEndPoint, Exception> Errors { get; }
    }

    public class InvalidQueryException : Exception
    {
        public InvalidQueryException(string message) : base(message)
        {
        }
    }

    public class Builder
    {
        private string _host = "localhost";
        /// <summary>
        /// Defaults to 5432, the PostgreSQL port, where the real driver defaults to 9042.
        /// </summary>
        private int _port = 5432;
        private string _user;
        private string _password;
        private SocketOptions _socketOptions = new();

        public Builder AddContactPoint(string address)
        {
            // Each call replaces the single host, whereas the real driver adds every contact point
            // to a list that it tries.
            _host = address;
            return this;
        }

        public Builder WithPort(int port)
        {
            _port = port;
            return this;
        }

        public Builder WithCredentials(string username, string password)
        {
            _user = username;
            _password = password;
            return this;
        }

        /// <summary>
        /// Query options are dropped, so a consistency set on them never applies here, unlike in
        /// the real driver.
        /// </summary>
        public Builder WithQueryOptions(QueryOptions options) => this;

        public Builder WithSocketOptions(SocketOptions options)
        {
            _socketOptions = options;
            return this;
        }

        public Builder WithReconnectionPolicy(IReconnectionPolicy policy) => this;

        public Builder WithPoolingOptions(PoolingOptions options) => this;

        public Cluster Build() => new(_host, _port, _user, _password, _socketOptions.ConnectTimeoutMillis);
    }

    public class Cluster : IDisposable
    {
        private readonly List<Session> _sessions = new();
        private readonly string _host;
        private readonly int _port;
        private readonly string _user;
        private readonly string _password;
        private readonly int _connectTimeoutMillis;

        internal Cluster(string host, int port, string user, string password, int connectTimeoutMillis)
        {
            _host = host;
            _port = port;
            _user = user;
            _password = password;
            _connectTimeoutMillis = connectTimeoutMillis;
        }

        public static Builder Builder() => new();

        public ISession Connect(string keyspace)
        {
            var connectionString = new NpgsqlConnectionStringBuilder
            {
                Host = _host,
                Port = _port,
                Username = _user,
                Password = _password,
                Database = keyspace,
                Pooling = true,
                Timeout = Math.Clamp(_connectTimeoutMillis / 1000, 1, 1024)
            };
            var connection = new NpgsqlConnection(connectionString.ConnectionString);
            try
            {
                connection.Open();
            }
            catch (NpgsqlException ex)
            {
                connection.Dispose();
                throw new NoHostAvailableException(new Dictionary<IPEndPoint, Exception> { [EndPoint()] = ex });
            }
            var session = new Session(connection);
            lock (_sessions)
                _sessions.Add(session);
            return session;
        }

        // As with the real driver, shutting the cluster down closes the sessions it opened.
        public void Dispose()
        {
            lock (_sessions)
                _sessions.ForEach(s => s.Dispose());
        }

        private IPEndPoint EndPoint()
        {
            try
            {
                return new IPEndPoint(IPAddress.TryParse(_host, out var ip) ? ip : Dns.GetHostAddresses(_host)[0], _port);
            }
            catch (Exception)
            {
                return new IPEndPoint(IPAddress.None, _port);
            }
        }
    }

    public interface ISession : IDisposable
    {
        UdtMappingDefinitions UserDefinedTypes { get; }
    }

    public abstract class UdtMap
    {
        protected UdtMap(Type netType, string udtName)
        {
            NetType = netType;
            UdtName = udtName;
        }

        public Type NetType { get; }

        public string UdtName { get; }

        internal List<(string Field, PropertyInfo Property)> Fields { get; } = new();

        public static UdtMap<T> For<T>(string udtName) => new(udtName);
    }

    public class UdtMap<T> : UdtMap
    {
        internal UdtMap(string udtName) : base(typeof(T), udtName)
        {
        }

        public UdtMap<T> Map(Expression<Func<T, object>> property, string fieldName)
        {
            var body = property.Body is UnaryExpression { NodeType: ExpressionType.Convert } convert ? convert.Operand : property.Body;
            if (body is not MemberExpression { Member: PropertyInfo info })
                throw new NotSupportedException($"UdtMap.Map expects a property of {typeof(T).Name}, got {property}");
            Fields.Add((fieldName, info));
            return this;
        }
    }

    public class UdtMappingDefinitions
    {
        private readonly ConcurrentDictionary<Type, UdtMap> _maps = new();

        public void Define(params UdtMap[] maps)
        {
            foreach (var map in maps)
                _maps[map.NetType] = map;
        }

        internal UdtMap Get(Type type) => _maps.TryGetValue(type, out var map)
            ? map
            : throw new InvalidOperationException($"No user-defined type mapping is defined on this session for {type.FullName}; register it with UserDefinedTypes.Define(UdtMap.For<{type.Name}>(...))");
    }

    internal static class Rows
    {
        private static readonly ConcurrentDictionary<Type, List<(string Name, PropertyInfo Property)>> Cache = new();

        internal static string TableName(Type type) => type.GetCustomAttribute<TableAttribute>()?.Name ?? type.Name.ToLowerInvariant();

        /// <summary>
        /// Only properties with a [Column] attribute are read or written here; the real mapper also
        /// maps properties without one by their names.
        /// </summary>
        internal static List<(string Name, PropertyInfo Property)> Columns(Type type) => Cache.GetOrAdd(type, t => t.GetProperties()
            .Select(p => (p.GetCustomAttribute<ColumnAttribute>()?.Name, p))
            .Where(c => c.Name != null)
            .ToList());

        internal static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type == typeof(string) || type == typeof(Guid) || type == typeof(DateTime) || type == typeof(decimal);
        }
    }

    internal sealed class Session : ISession
    {
        private readonly NpgsqlConnection _connection;
        private bool _disposed;

        internal Session(NpgsqlConnection connection)
        {
            _connection = connection;
        }

        public UdtMappingDefinitions UserDefinedTypes { get; } = new();

        public void Dispose()
        {
            lock (_connection)
            {
                _disposed = true;
                _connection.Dispose();
            }
        }

        internal void Execute(string sql, IEnumerable<object> values)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var parameters = values.Select(Parameter).ToList();
            lock (_connection)
            {
                using var command = Command(sql, parameters);
                command.ExecuteNonQuery();
            }
        }

        internal List<T> Fetch<T>(string cql, object[] args)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var position = 0;
            var sql = Regex.Replace(cql, @"\s*\bALLOW\s+FILTERING\b", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\?", _ => "$" + ++position);
            var parameters = (args ?? []).Select(Parameter).ToList();
            var columns = Rows.Columns(typeof(T)).ToDictionary(c => c.Name, c => c.Property);
            var rows = new List<T>();
            lock (_connection)
            {
                using var command = Command(sql, parameters);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var row = Activator.CreateInstance<T>();
                    for (var i = 0; i < reader.FieldCount; i++)
                        if (columns.TryGetValue(reader.GetName(i), out var property) && !reader.IsDBNull(i))
                            property.SetValue(row, Read(reader, i, property.PropertyType));
                    rows.Add(row);
                }
            }
            return rows;
        }

        private NpgsqlCommand Command(string sql, List<NpgsqlParameter> parameters)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var command = new NpgsqlCommand(sql, _connection);
            command.Parameters.AddRange(parameters.ToArray());
            return command;
        }

        private NpgsqlParameter Parameter(object value) => value switch
        {
            null => new NpgsqlParameter { Value = DBNull.Value },
            DateTime time => new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Timestamp, Value = time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time },
            _ when Rows.IsSimple(value.GetType()) => new NpgsqlParameter { Value = value },
            _ => new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Jsonb, Value = ToJson(value).ToString(Formatting.None) }
        };

        private object Read(NpgsqlDataReader reader, int ordinal, Type propertyType)
        {
            var type = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
            if (!Rows.IsSimple(type))
            {
                using var json = new JsonTextReader(new StringReader(reader.GetFieldValue<string>(ordinal))) { DateParseHandling = DateParseHandling.None };
                return FromJson(JToken.ReadFrom(json), propertyType);
            }
            var value = reader.GetValue(ordinal);
            if (type.IsInstanceOfType(value))
                return value;
            return type == typeof(Guid) ? Guid.Parse(value.ToString()) : Convert.ChangeType(value, type);
        }

        private JToken ToJson(object value)
        {
            if (value == null)
                return JValue.CreateNull();
            if (Rows.IsSimple(value.GetType()))
                return new JValue(value);
            if (value is ITuple tuple)
                return new JObject(Enumerable.Range(0, tuple.Length).Select(i => new JProperty($"Item{i + 1}", ToJson(tuple[i]))));
            if (value is IEnumerable items)
                return new JArray(items.Cast<object>().Select(ToJson));
            var map = UserDefinedTypes.Get(value.GetType());
            return new JObject(map.Fields.Select(f => new JProperty(f.Field, ToJson(f.Property.GetValue(value)))));
        }

        private object FromJson(JToken token, Type type)
        {
            if (token == null || token.Type == JTokenType.Null)
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (Rows.IsSimple(type))
                return token.ToObject(type);
            if (typeof(ITuple).IsAssignableFrom(type))
                return Activator.CreateInstance(type, type.GetGenericArguments().Select((t, i) => FromJson(token[$"Item{i + 1}"], t)).ToArray());
            if (typeof(IEnumerable).IsAssignableFrom(type))
            {
                var elementType = type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));
                foreach (var item in token)
                    list.Add(FromJson(item, elementType));
                return list;
            }
            var map = UserDefinedTypes.Get(type);
            var result = Activator.CreateInstance(type);
            foreach (var (field, property) in map.Fields)
                property.SetValue(result, FromJson(token[field], property.PropertyType));
            return result;
        }
    }
}

namespace Cassandra.Mapping
{
    public class Mapper
    {
        private readonly Session _session;

        public Mapper(ISession session)
        {
            // The cast throws InvalidCastException for any ISession that Cluster.Connect did not
            // create here, while the real Mapper works with any ISession.
            _session = (Session)session;
        }

        public IEnumerable<T> Fetch<T>(string cql, params object[] args) => _session.Fetch<T>(cql, args);

        public T FirstOrDefault<T>(string cql, params object[] args) => _session.Fetch<T>(cql, args).FirstOrDefault();
    }
}

namespace Cassandra.Mapping.Attributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class TableAttribute : Attribute
    {
        public TableAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class ColumnAttribute : Attribute
    {
        public ColumnAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}

namespace Cassandra.Data.Linq
{
    public class Table<T>
    {
        private readonly ISession _session;

        public Table(ISession session)
        {
            _session = session;
        }

        public CqlInsert<T> Insert(T item) =>
            new(_session, Rows.TableName(typeof(T)), [], Rows.Columns(typeof(T)).Select(c => (c.Name, c.Property.GetValue(item))).ToList());

        /// <summary>
        /// Only == comparisons joined by &amp;&amp; are accepted, and anything else throws
        /// NotSupportedException; the real LINQ provider also translates range comparisons and
        /// Contains into CQL.
        /// </summary>
        public CqlQuery<T> Where(Expression<Func<T, bool>> predicate)
        {
            var keys = new List<(string, object)>();
            AddKeys(predicate.Body, keys);
            return new CqlQuery<T>(_session, keys, []);
        }

        private static void AddKeys(Expression body, List<(string, object)> keys)
        {
            if (body is BinaryExpression { NodeType: ExpressionType.AndAlso } and)
            {
                AddKeys(and.Left, keys);
                AddKeys(and.Right, keys);
                return;
            }
            if (body is BinaryExpression { NodeType: ExpressionType.Equal } equal)
            {
                var (column, value) = CqlQuery<T>.ColumnOf(equal.Left) is { } left ? (left, equal.Right) : (CqlQuery<T>.ColumnOf(equal.Right), equal.Left);
                if (column != null)
                {
                    keys.Add((column, CqlQuery<T>.Evaluate(value)));
                    return;
                }
            }
            throw new NotSupportedException($"Unsupported Where expression: {body}");
        }
    }

    public class CqlQuery<T>
    {
        private readonly ISession _session;
        private readonly List<(string Column, object Value)> _keys;
        private readonly List<(string Column, object Value)> _sets;

        internal CqlQuery(ISession session, List<(string, object)> keys, List<(string, object)> sets)
        {
            _session = session;
            _keys = keys;
            _sets = sets;
        }

        /// <summary>
        /// Here Select takes only u =&gt; new T { ... } for building an update, while the real
        /// provider also projects into other types for reading.
        /// </summary>
        public CqlQuery<T> Select(Expression<Func<T, T>> selector)
        {
            if (selector.Body is not MemberInitExpression init)
                throw new NotSupportedException($"Select expects u => new {typeof(T).Name} {{ ... }}, got {selector}");
            var sets = new List<(string, object)>();
            foreach (var binding in init.Bindings.Cast<MemberAssignment>())
            {
                var column = Rows.Columns(typeof(T)).FirstOrDefault(c => c.Property.Name == binding.Member.Name).Name
                    ?? throw new NotSupportedException($"{typeof(T).Name}.{binding.Member.Name} has no [Column]");
                sets.Add((column, Evaluate(binding.Expression)));
            }
            return new CqlQuery<T>(_session, _keys, sets);
        }

        public CqlUpdate Update() => new(_session, Rows.TableName(typeof(T)), _keys, _sets);

        internal static string ColumnOf(Expression expression)
        {
            if (expression is UnaryExpression { NodeType: ExpressionType.Convert } convert)
                expression = convert.Operand;
            return expression is MemberExpression { Expression: ParameterExpression, Member: PropertyInfo property }
                ? Rows.Columns(typeof(T)).FirstOrDefault(c => c.Property.Name == property.Name).Name
                : null;
        }

        internal static object Evaluate(Expression expression)
        {
            Func<object> compiled;
            try
            {
                compiled = Expression.Lambda<Func<object>>(Expression.Convert(expression, typeof(object))).Compile();
            }
            catch (InvalidOperationException ex)
            {
                throw new NotSupportedException($"Only values not depending on the lambda parameter are supported, got {expression}", ex);
            }
            return compiled();
        }
    }

    public abstract class CqlCommand
    {
        private readonly ISession _session;
        private readonly string _table;
        private readonly List<(string Column, object Value)> _keys;
        private readonly List<(string Column, object Value)> _sets;

        internal CqlCommand(ISession session, string table, List<(string, object)> keys, List<(string, object)> sets)
        {
            _session = session;
            _table = table;
            _keys = keys;
            _sets = sets;
        }

        public void Execute() => Run((Session)_session);

        internal void Run(Session session)
        {
            if (_sets.FirstOrDefault(s => _keys.Any(k => k.Column == s.Column)) is { Column: not null } key)
                throw new InvalidQueryException($"PRIMARY KEY part {key.Column} found in SET part");
            var columns = _keys.Concat(_sets).ToList();
            var sql = $"INSERT INTO \"{_table}\" ({string.Join(", ", columns.Select(c => $"\"{c.Column}\""))}) "
                + $"VALUES ({string.Join(", ", columns.Select((_, i) => "$" + (i + 1)))}) "
                + $"ON CONFLICT ON CONSTRAINT \"{_table}_pkey\" DO "
                + (_sets.Count == 0 ? "NOTHING" : "UPDATE SET " + string.Join(", ", _sets.Select(s => $"\"{s.Column}\" = EXCLUDED.\"{s.Column}\"")));
            session.Execute(sql, columns.Select(c => c.Value));
        }
    }

    public class CqlInsert<T> : CqlCommand
    {
        internal CqlInsert(ISession session, string table, List<(string, object)> keys, List<(string, object)> sets)
            : base(session, table, keys, sets)
        {
        }
    }

    public class CqlUpdate : CqlCommand
    {
        internal CqlUpdate(ISession session, string table, List<(string, object)> keys, List<(string, object)> sets)
            : base(session, table, keys, sets)
        {
        }
    }
}
