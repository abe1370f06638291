/*
 * Generates the SQL that guards centrally managed tables at a store. SqlVigia counts
 * change-tracking changes between @desde and @hasta, ignoring changes tagged with a fixed context
 * and updates that touched only store-owned columns. SqlCandado creates a trigger that rejects
 * other writes with ErrorCandado. Sessions that first run SqlMarcarMotor set the session key the
 * trigger checks and pass through.
 */
namespace IxriZo.Core.Sincronizacion;

public static class SyncCatalogoSql {

    public const string ClaveSesionMotor = "OblaLio";
    public const int ErrorCandado = 51001;
    public const string TextoCandado =
        "Este dato lo administra la oficina central; la tienda lo recibe en la siguiente sincronización.";
    public const string PrefijoCandado = "TR_SyncCandado_";

    public static string SqlMarcarMotor =>
        "EXEC sys.sp_set_session_context @key = N'" + ClaveSesionMotor + "', @value = 1;";

    public static string NombreCandado(string tabla) => PrefijoCandado + tabla;

    public static string FiltroFueraDeLaTienda(string alias, IEnumerable<string> deLaTienda) {
        var lista = (deLaTienda ?? Array.Empty<string>())
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // An empty list yields no filter, so every column of the table counts as centrally
        // managed.
        if (lista.Count == 0) return "";
        string valores = string.Join(", ",
            lista.Select(c => "N'" + c.Replace("'", "''") + "'"));
        return $" AND {alias}.name NOT IN ({valores})";
    }

    public static string SqlVigia(string tabla, IEnumerable<string> deLaTienda) {
        string qTabla = Corchetes(tabla);
        string filtro = FiltroFueraDeLaTienda("c", deLaTienda);
        // The caller must supply @desde and @hasta, and a leftover #vigia is dropped first.
        // Updates are discarded when no changed column lies outside the store's list. The first
        // result set counts inserts, deletes, updates, and updates with no column mask; the second
        // lists the changed central columns.
        return $@"SET NOCOUNT ON;
DECLARE @obj int = OBJECT_ID(N'dbo.{qTabla.Replace("'", "''")}');
IF OBJECT_ID('tempdb..#vigia') IS NOT NULL DROP TABLE #vigia;
SELECT ct.SYS_CHANGE_OPERATION AS op, ct.SYS_CHANGE_COLUMNS AS cols
INTO #vigia
FROM CHANGETABLE(CHANGES dbo.{qTabla}, @desde) AS ct
WHERE ct.SYS_CHANGE_VERSION <= @hasta
  AND (ct.SYS_CHANGE_CONTEXT IS NULL OR ct.SYS_CHANGE_CONTEXT <> CAST('OBLALIO' AS varbinary(128)));
DELETE v FROM #vigia v
WHERE v.op = 'U' AND v.cols IS NOT NULL
  AND NOT EXISTS (SELECT 1 FROM sys.columns c WHERE c.object_id = @obj{filtro}
                  AND CHANGE_TRACKING_IS_COLUMN_IN_MASK(c.column_id, v.cols) = 1);
SELECT ISNULL(SUM(CASE WHEN op = 'I' THEN 1 ELSE 0 END), 0),
       ISNULL(SUM(CASE WHEN op = 'D' THEN 1 ELSE 0 END), 0),
       ISNULL(SUM(CASE WHEN op = 'U' THEN 1 ELSE 0 END), 0),
       ISNULL(SUM(CASE WHEN op = 'U' AND cols IS NULL THEN 1 ELSE 0 END), 0)
FROM #vigia;
SELECT c.name FROM sys.columns c
WHERE c.object_id = @obj{filtro}
  AND EXISTS (SELECT 1 FROM #vigia v WHERE v.op = 'U' AND v.cols IS NOT NULL
              AND CHANGE_TRACKING_IS_COLUMN_IN_MASK(c.column_id, v.cols) = 1)
ORDER BY c.column_id;
DROP TABLE #vigia;";
    }

    public static string SqlCandado(string tabla, IEnumerable<string> deLaTienda) {
        string filtro = FiltroFueraDeLaTienda("c", deLaTienda);
        // Statements that affect no rows return early. Inserts and deletes always throw unless the
        // session is marked, and an update passes only if none of its set columns is outside the
        // store's list. COLUMNS_UPDATED packs column n into byte (n-1)/8+1, bit (n-1)%8, so column
        // 10 is byte 2, value 2.
        return $@"CREATE OR ALTER TRIGGER dbo.{Corchetes(NombreCandado(tabla))} ON dbo.{Corchetes(tabla)}
AFTER INSERT, UPDATE, DELETE
AS
BEGIN
    SET NOCOUNT ON;
    IF CAST(SESSION_CONTEXT(N'{ClaveSesionMotor}') AS int) = 1 RETURN;
    IF NOT EXISTS (SELECT 1 FROM inserted) AND NOT EXISTS (SELECT 1 FROM deleted) RETURN;
    IF EXISTS (SELECT 1 FROM inserted) AND EXISTS (SELECT 1 FROM deleted)
    BEGIN
        DECLARE @cu varbinary(max) = COLUMNS_UPDATED();
        DECLARE @tabla int = (SELECT parent_id FROM sys.triggers WHERE object_id = @@PROCID);
        IF NOT EXISTS (SELECT 1 FROM sys.columns c
                       WHERE c.object_id = @tabla{filtro}
                         AND CAST(SUBSTRING(@cu, (c.column_id - 1) / 8 + 1, 1) AS tinyint) & POWER(2, (c.column_id - 1) % 8) <> 0)
            RETURN;
    END;
    THROW {ErrorCandado}, N'{TextoCandado.Replace("'", "''")}', 1;
END";
    }

    /// <summary>
    /// Doubling ']' keeps a name intact inside square brackets.
    /// </summary>
    private static string Corchetes(string n) => "[" + n.Replace("]", "]]") + "]";
}
