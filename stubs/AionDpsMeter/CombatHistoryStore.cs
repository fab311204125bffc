// Stands in for the missing AionDpsMeter library's combat history: the fights kept in combats.db (SQLite).
using System.Text.Json;
using AionDpsMeter.Services.Services.Session;
using AionDpsMeter.Services.Services.Session.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace AionDpsMeter.Services.Services.Session.Persistence
{
    public sealed record HistorySessionListItem(Guid SessionId, DateTime SessionStart, string TargetName, TimeSpan Duration, long TotalDamage);

    public interface ICombatHistoryStore
    {
        /// <summary>Queues the fight as it stands now; a later save of the same SessionId replaces it. Reads flush the queue first.</summary>
        void Save(HistorySessionSnapshot snapshot);
        /// <summary>Writes every queued fight to the file, in one transaction.</summary>
        void FlushPendingSaves();
        HistorySessionSnapshot? GetSession(Guid sessionId);
        /// <summary>The latest fights first, by start.</summary>
        IEnumerable<HistorySessionSnapshot> GetRecentSummaries(int count);
        IReadOnlyList<HistorySessionListItem> GetSessionPage(int take, int skip = 0);
    }

    /// <summary>Safe across threads: one connection, used under one lock.</summary>
    public sealed class SqliteCombatHistoryStore : ICombatHistoryStore, IDisposable
    {
        private readonly object gate = new();
        private readonly SqliteConnection connection;
        private readonly Dictionary<Guid, (HistorySessionListItem Item, string Json)> pending = new();

        public SqliteCombatHistoryStore(string path)
        {
            connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
            connection.Open();
            using var create = connection.CreateCommand();
            create.CommandText = "CREATE TABLE IF NOT EXISTS Sessions (SessionId TEXT PRIMARY KEY, SessionStart INTEGER NOT NULL, TargetName TEXT NOT NULL, Duration INTEGER NOT NULL, TotalDamage INTEGER NOT NULL, Snapshot TEXT NOT NULL)";
            create.ExecuteNonQuery();
        }

        public void Save(HistorySessionSnapshot snapshot)
        {
            var item = new HistorySessionListItem(snapshot.SessionId, snapshot.SessionStart.ToUniversalTime(), snapshot.TargetName, snapshot.Duration, snapshot.PlayerStats.Sum(p => p.TotalDamage));
            var json = JsonSerializer.Serialize(snapshot);
            lock (gate) pending[snapshot.SessionId] = (item, json);
        }

        public void FlushPendingSaves()
        {
            lock (gate)
            {
                if (pending.Count == 0) return;
                using var transaction = connection.BeginTransaction();
                foreach (var (item, json) in pending.Values)
                {
                    using var upsert = connection.CreateCommand();
                    upsert.CommandText = """
                        INSERT INTO Sessions (SessionId, SessionStart, TargetName, Duration, TotalDamage, Snapshot)
                        VALUES ($id, $start, $target, $duration, $damage, $snapshot)
                        ON CONFLICT(SessionId) DO UPDATE SET SessionStart = excluded.SessionStart, TargetName = excluded.TargetName,
                            Duration = excluded.Duration, TotalDamage = excluded.TotalDamage, Snapshot = excluded.Snapshot
                        """;
                    upsert.Parameters.AddWithValue("$id", item.SessionId.ToString());
                    upsert.Parameters.AddWithValue("$start", item.SessionStart.Ticks);
                    upsert.Parameters.AddWithValue("$target", item.TargetName);
                    upsert.Parameters.AddWithValue("$duration", item.Duration.Ticks);
                    upsert.Parameters.AddWithValue("$damage", item.TotalDamage);
                    upsert.Parameters.AddWithValue("$snapshot", json);
                    upsert.ExecuteNonQuery();
                }
                transaction.Commit();
                // Cleared only once committed: a failed write stays queued for the next flush.
                pending.Clear();
            }
        }

        public HistorySessionSnapshot? GetSession(Guid sessionId)
            => Snapshots("SELECT Snapshot FROM Sessions WHERE SessionId = $value", sessionId.ToString()).SingleOrDefault();

        public IEnumerable<HistorySessionSnapshot> GetRecentSummaries(int count)
            => Snapshots("SELECT Snapshot FROM Sessions ORDER BY SessionStart DESC LIMIT $value", count);

        public IReadOnlyList<HistorySessionListItem> GetSessionPage(int take, int skip = 0)
        {
            lock (gate)
            {
                FlushPendingSaves();
                using var query = connection.CreateCommand();
                query.CommandText = "SELECT SessionId, SessionStart, TargetName, Duration, TotalDamage FROM Sessions ORDER BY SessionStart DESC LIMIT $take OFFSET $skip";
                query.Parameters.AddWithValue("$take", take);
                query.Parameters.AddWithValue("$skip", skip);
                using var reader = query.ExecuteReader();
                var items = new List<HistorySessionListItem>();
                while (reader.Read())
                    items.Add(new(Guid.Parse(reader.GetString(0)), new DateTime(reader.GetInt64(1), DateTimeKind.Utc), reader.GetString(2), TimeSpan.FromTicks(reader.GetInt64(3)), reader.GetInt64(4)));
                return items;
            }
        }

        private List<HistorySessionSnapshot> Snapshots(string sql, object value)
        {
            lock (gate)
            {
                FlushPendingSaves();
                using var query = connection.CreateCommand();
                query.CommandText = sql;
                query.Parameters.AddWithValue("$value", value);
                using var reader = query.ExecuteReader();
                var found = new List<HistorySessionSnapshot>();
                while (reader.Read()) found.Add(JsonSerializer.Deserialize<HistorySessionSnapshot>(reader.GetString(0))!);
                return found;
            }
        }

        public void Dispose() { lock (gate) connection.Dispose(); }
    }
}

namespace AionDpsMeter.Services.Extensions
{
    public static class CombatHistoryServiceCollectionExtensions
    {
        /// <summary>Registers the combat history kept in the SQLite file at databasePath.</summary>
        public static IServiceCollection AddCombatHistoryPersistence(this IServiceCollection services, string databasePath)
            => services.AddSingleton<ICombatHistoryStore>(_ => new SqliteCombatHistoryStore(databasePath));
    }
}
