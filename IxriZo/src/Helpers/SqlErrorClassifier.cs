using Microsoft.Data.SqlClient;

namespace IxriZo.Helpers;

/// <summary>Distingue los choques de concurrencia entre los errores de SQL Server.</summary>
public static class SqlErrorClassifier
{
    /// <summary>El choque que trae la excepción (o alguna interna); None si no es uno.</summary>
    public static SqlConflictKind Classify(Exception? ex)
    {
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is not SqlException sql) continue;
            foreach (SqlError err in sql.Errors)
            {
                switch (err.Number)
                {
                    case 1205: return SqlConflictKind.Deadlock;
                    case 2627:
                    case 2601: return SqlConflictKind.DuplicateKey;
                    case 1222: return SqlConflictKind.LockTimeout;
                }
            }
        }
        return SqlConflictKind.None;
    }
}
