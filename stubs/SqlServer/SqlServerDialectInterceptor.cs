// Stand-in for SQL Server: SQLite runs the database here, and this interceptor lets it read the
// T-SQL that the library writes by hand (SELECT TOP (n) ...), which SQLite spells ... LIMIT n.
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace SqlServer;

/// <summary>
/// Wraps each connection EF Core creates, so that commands made from it, including raw ones from
/// Database.GetDbConnection().CreateCommand(), have SELECT TOP (n) turned into LIMIT n. Any other
/// statement passes unchanged.
/// </summary>
public class SqlServerDialectInterceptor : DbConnectionInterceptor
{
    /// <summary>
    /// Only a command that begins with SELECT TOP (n) is rewritten. TOP without parentheses, or a
    /// TOP inside a subquery or after a WITH clause, passes as written and SQLite rejects it,
    /// though SQL Server accepts it.
    /// </summary>
    private static readonly Regex SelectTop = new(@"^\s*SELECT\s+TOP\s*\(\s*(\d+)\s*\)\s+(.*?)\s*;?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);

    public override DbConnection ConnectionCreated(ConnectionCreatedEventData eventData, DbConnection result) =>
        result is DialectConnection ? result : new DialectConnection(result);

    /// <summary>
    /// Turns "SELECT TOP (n) rest" into "SELECT rest LIMIT n"; other text is returned as it is.
    /// </summary>
    public static string Rewrite(string commandText)
    {
        var match = SelectTop.Match(commandText);
        // LIMIT goes after the whole rest, so any ORDER BY stays ahead of it. "SELECT TOP (5) Name
        // FROM Customer ORDER BY Name;" becomes "SELECT Name FROM Customer ORDER BY Name LIMIT 5",
        // with the semicolon dropped.
        return match.Success ? $"SELECT {match.Groups[2].Value} LIMIT {match.Groups[1].Value}" : commandText;
    }

    private sealed class DialectConnection(DbConnection inner) : DbConnection
    {
        public DbConnection Inner { get; } = inner;

        [AllowNull]
        public override string ConnectionString
        {
            get => Inner.ConnectionString;
            set => Inner.ConnectionString = value;
        }

        public override string Database => Inner.Database;
        public override string DataSource => Inner.DataSource;
        public override string ServerVersion => Inner.ServerVersion;
        public override ConnectionState State => Inner.State;
        public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);
        public override void Open() => Inner.Open();
        public override Task OpenAsync(CancellationToken cancellationToken) => Inner.OpenAsync(cancellationToken);
        public override void Close() => Inner.Close();
        public override Task CloseAsync() => Inner.CloseAsync();
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) =>
            new DialectTransaction(Inner.BeginTransaction(isolationLevel), this);
        protected override DbCommand CreateDbCommand() => new DialectCommand(Inner.CreateCommand(), this);

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }

        public override ValueTask DisposeAsync() => Inner.DisposeAsync();
    }

    private sealed class DialectCommand(DbCommand inner, DialectConnection connection) : DbCommand
    {
        private DialectConnection? _connection = connection;

        [AllowNull]
        public override string CommandText
        {
            get => inner.CommandText;
            set => inner.CommandText = Rewrite(value ?? string.Empty);
        }

        public override int CommandTimeout { get => inner.CommandTimeout; set => inner.CommandTimeout = value; }
        public override CommandType CommandType { get => inner.CommandType; set => inner.CommandType = value; }
        public override bool DesignTimeVisible { get => inner.DesignTimeVisible; set => inner.DesignTimeVisible = value; }
        public override UpdateRowSource UpdatedRowSource { get => inner.UpdatedRowSource; set => inner.UpdatedRowSource = value; }

        protected override DbConnection? DbConnection
        {
            get => _connection;
            set
            {
                _connection = value as DialectConnection;
                inner.Connection = _connection?.Inner ?? value;
            }
        }

        protected override DbParameterCollection DbParameterCollection => inner.Parameters;
        private DbTransaction? _transaction;

        protected override DbTransaction? DbTransaction
        {
            get => _transaction;
            set
            {
                _transaction = value;
                inner.Transaction = value is DialectTransaction dialect ? dialect.Inner : value;
            }
        }
        public override void Cancel() => inner.Cancel();
        public override void Prepare() => inner.Prepare();
        protected override DbParameter CreateDbParameter() => inner.CreateParameter();
        public override int ExecuteNonQuery() => inner.ExecuteNonQuery();
        public override object? ExecuteScalar() => inner.ExecuteScalar();
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => inner.ExecuteReader(behavior);

        protected override Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken) =>
            inner.ExecuteReaderAsync(behavior, cancellationToken);

        public override Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken) => inner.ExecuteNonQueryAsync(cancellationToken);
        public override Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken) => inner.ExecuteScalarAsync(cancellationToken);

        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }

    private sealed class DialectTransaction(DbTransaction inner, DialectConnection connection) : DbTransaction
    {
        public DbTransaction Inner { get; } = inner;
        protected override DbConnection DbConnection => connection;
        public override IsolationLevel IsolationLevel => Inner.IsolationLevel;
        public override bool SupportsSavepoints => Inner.SupportsSavepoints;
        public override void Commit() => Inner.Commit();
        public override void Rollback() => Inner.Rollback();
        public override void Save(string savepointName) => Inner.Save(savepointName);
        public override void Rollback(string savepointName) => Inner.Rollback(savepointName);
        public override void Release(string savepointName) => Inner.Release(savepointName);

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
