/*
 * Reads and stores one row version number per handler in t..SpeedyCraftRowVersion, keyed by
 * HandlerRef. Each call opens its own connection from the injected connection info, runs one
 * statement and disposes the connection. GetRowVersion returns the stored number, and ISNULL reads
 * a NULL column as 0. SaveRowVersionForHandler inserts a row the first time a HandlerRef is saved
 * and updates it after that, so each HandlerRef keeps a single row.
 */
namespace Fennotor.Sync.SpeedyCraft.Services
{
    using Dapper;
    using Fennotor.Connections.Uni;
    using Fennotor.Connections.Uni.Extensions;

    public class SpeedyCraftRowVersionService
    {
        private IUniConnectionInfo _connectionInfo;

        public SpeedyCraftRowVersionService(IUniConnectionInfo connectionInfo)
        {
            this._connectionInfo = connectionInfo;
        }

        public long GetRowVersion(int register)
        {
            long rowVersion;

            var sql = @"
SELECT ISNULL(RowVersion, 0)
FROM t..SpeedyCraftRowVersion
WHERE HandlerRef = @HandlerRef
";

            using (var conn = _connectionInfo.OpenConnection())
            {
                rowVersion = conn.ExecuteScalar<long>(sql, new { HandlerRef = register });
            }

            return rowVersion;
        }

        public void SaveRowVersionForHandler(int register, long rowVersion)
        {
            // The existence check and the insert or update go to the server as one batch, so the
            // caller needs no separate lookup before saving.
            string sql = @"
IF NOT EXISTS(SELECT * FROM t..SpeedyCraftRowVersion WHERE HandlerRef = @HandlerRef)
BEGIN
  INSERT INTO t..SpeedyCraftRowVersion (HandlerRef, RowVersion)
  VALUES (@HandlerRef, @VersionNumber);
END
ELSE
BEGIN
  UPDATE t..SpeedyCraftRowVersion
  SET RowVersion = @VersionNumber
  WHERE HandlerRef = @HandlerRef;
END
";
            using (var conn = _connectionInfo.OpenConnection())
            {
                conn.Execute(sql, new { HandlerRef = register, VersionNumber = rowVersion });
            }
        }
    }
}
