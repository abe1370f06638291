using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace IxriZo.Core.Sincronizacion;

/// <summary>
/// SQL para abrir y recalcular los contadores de uso de las promociones con tope
/// (PromocionesAxB, Combos, Ofertas) a partir del registro global PromocionesConsumo.
/// </summary>
public static class SyncTopesSql
{
    // ID de "venta" que marca un movimiento de apertura de tope, no una venta real.
    public const int IdVentaApertura = 0;

    /// <summary>
    /// This text is matched nowhere; the apertura row is recognized by IdVentaApertura alone, so
    /// changing the text does not affect detection.
    /// </summary>
    public const string ReferenciaApertura = "Apertura del tope de la campaña (sincronización)";

    /// <summary>
    /// Every generated statement hard-codes or interpolates this name, so it must match the literal
    /// used in CrearTemporal and BorrarTemporal.
    /// </summary>
    public const string TemporalTopes = "#sync_topes";

    public static IReadOnlyList<string> ColumnasLibro { get; } = new[]
    {
        "IdConsumo", "IdVenta", "Tipo", "IdPromocion", "IdArticulo",
        "Unidades", "Fecha", "Referencia", "IdUsuario",
    };

    /// <summary>
    /// Tipo is the value stored in PromocionesConsumo.Tipo and in the temporary table, so it must
    /// stay unique across Contadores.
    /// </summary>
    public sealed record Contador(char Tipo, string Tabla, string Llave,
        string Columna, string Condicion);

    /// <summary>
    /// Condicion is spliced into SQL as raw text and always refers to the alias p; Validar only
    /// accepts these instances.
    /// </summary>
    public static IReadOnlyList<Contador> Contadores { get; } = new[]
    {
        new Contador('A', "PromocionesAxB", "IdPromocion", "VecesUsada",
            "p.[TipoVigencia] = 'C' AND p.[CantidadLimite] IS NOT NULL"),
        new Contador('K', "Combos", "IdCombo", "VecesUsada", "p.[Modo] = 'K'"),
        // Oferta: su propio contador CantidadVendida y sus propios topes; no tocar
        // nunca los de combo ('K') ni los de PromocionesAxB ('A').
        new Contador('O', "Ofertas", "IdOferta", "CantidadVendida",
            "p.[TipoVigencia] = 'C' AND p.[CantidadLimite] IS NOT NULL"),
    };

    // Columnas que el contador necesita en el SELECT: su llave, su conteo y las de su
    // predicado de elegibilidad.
    public static IReadOnlyList<string> ColumnasRequeridas(Contador c)
        => c.Tipo == 'K'
            ? new[] { c.Llave, c.Columna, "Modo" }
            : new[] { c.Llave, c.Columna, "TipoVigencia", "CantidadLimite" };

    /// <summary>
    /// The composite key rejects duplicate (Tipo, IdPromocion) pairs, so running CandidatosApertura
    /// twice in one cycle fails with a key violation.
    /// </summary>
    public static string CrearTemporal() =>
        "CREATE TABLE #sync_topes (" +
        "Tipo CHAR(1) NOT NULL, IdPromocion INT NOT NULL, " +
        "PRIMARY KEY (Tipo, IdPromocion));";

    public static string BorrarTemporal() => "DROP TABLE #sync_topes;";

    // Candado de aplicación que serializa las aperturas de topes entre barridas concurrentes.
    public const string CandadoApertura = "IxriZo.Sync.AperturaTopes";

    public static string TomarCandadoApertura() =>
        "DECLARE @r INT;\n" +
        "EXEC @r = sp_getapplock @Resource = N'" + CandadoApertura + "', " +
        "@LockMode = N'Exclusive', @LockOwner = N'Transaction', @LockTimeout = 30000;\n" +
        "SELECT @r;";

    // Bloquea los contadores anotados en la temporal con UPDLOCK/HOLDLOCK hasta el final de
    // la transacción, de modo que la recomprobación no puede colarse entre la toma y la
    // escritura.
    public static string Bloquear(Contador c)
    {
        // Validar restricts the input to the known counters, so only these fixed table and
        // condition strings reach the interpolated SQL.
        Validar(c);
        return $"SELECT COUNT(*) FROM dbo.{Corchetes(c.Tabla)} AS p WITH (UPDLOCK, HOLDLOCK)\n" +
               $"JOIN {TemporalTopes} AS t ON t.Tipo = '{c.Tipo}' AND t.IdPromocion = p.{Corchetes(c.Llave)}\n" +
               $"WHERE {c.Condicion};";
    }

    // Anota en la temporal los contadores con tope que aún no tienen apertura y que ya
    // tienen conteo o algún consumo registrado.
    public static string CandidatosApertura(Contador c)
    {
        // The lock hints hold the eligible rows until commit, so concurrent sales cannot change
        // the counter between selection and apertura.
        Validar(c);
        string llave = "p." + Corchetes(c.Llave);
        return $"INSERT INTO {TemporalTopes} (Tipo, IdPromocion)\n" +
               $"SELECT '{c.Tipo}', {llave}\n" +
               $"FROM dbo.{Corchetes(c.Tabla)} AS p WITH (UPDLOCK, HOLDLOCK)\n" +
               $"WHERE {c.Condicion}\n" +
               $"  AND NOT EXISTS (SELECT 1 FROM dbo.PromocionesConsumo AS a WHERE a.Tipo = '{c.Tipo}' " +
                   $"AND a.IdPromocion = {llave} AND a.IdVenta = {IdVentaApertura})\n" +
               $"  AND (ISNULL(p.{Corchetes(c.Columna)}, 0) <> 0\n" +
               $"       OR EXISTS (SELECT 1 FROM dbo.PromocionesConsumo AS e WHERE e.Tipo = '{c.Tipo}' " +
                   $"AND e.IdPromocion = {llave}));";
    }

    /// <summary>
    /// ahoraSql is inserted as a raw SQL expression and is not quoted or validated beyond being
    /// non-blank.
    /// </summary>
    public static string InsertarAperturas(Contador c, string ahoraSql)
    {
        Validar(c);
        if (string.IsNullOrWhiteSpace(ahoraSql))
            throw new ArgumentException("Falta la expresión de la hora.", nameof(ahoraSql));
        // The apertura amount is the current counter minus the consumption already logged below
        // the IdConsumo cutoff. For example, VecesUsada 10 with 4 units logged gives an apertura
        // of 6, so the log then sums to 10.
        string llave = "p." + Corchetes(c.Llave);
        return "INSERT INTO dbo.PromocionesConsumo (IdVenta, Tipo, IdPromocion, IdArticulo, " +
                    "Unidades, Fecha, Referencia, IdUsuario)\n" +
               "SELECT " + IdVentaApertura + ", '" + c.Tipo + "', " + llave + ", 0,\n" +
               "       CAST(ISNULL(p." + Corchetes(c.Columna) + ", 0) AS DECIMAL(18,4)) - ISNULL(nat.Unidades, 0),\n" +
               "       " + ahoraSql + ", N'" + ReferenciaApertura + "', NULL\n" +
               "FROM dbo." + Corchetes(c.Tabla) + " AS p\n" +
               $"JOIN {TemporalTopes} AS t ON t.Tipo = '{c.Tipo}' AND t.IdPromocion = {llave}\n" +
               "OUTER APPLY (SELECT SUM(n.Unidades) AS Unidades FROM dbo.PromocionesConsumo AS n\n" +
               $"             WHERE n.Tipo = '{c.Tipo}' AND n.IdPromocion = {llave} AND n.IdConsumo < {1050000000L}) AS nat\n" +
               "WHERE " + c.Condicion + "\n" +
               $"  AND NOT EXISTS (SELECT 1 FROM dbo.PromocionesConsumo AS a WHERE a.Tipo = '{c.Tipo}' " +
                   $"AND a.IdPromocion = {llave} AND a.IdVenta = {IdVentaApertura});";
    }

    // Recalcula el contador desde el registro de consumo solo cuando ya hay apertura, y
    // escribe la columna solo si su valor cambia.
    public static string Recalcular(Contador c)
    {
        // The CASE clamps a negative or empty sum to 0, and CEILING rounds fractional units up.
        // For example, 2.25 units gives 3.
        Validar(c);
        string llave = "p." + Corchetes(c.Llave);
        string columna = "p." + Corchetes(c.Columna);
        // The change-tracking context tags this update, so the sync can tell its own writes from
        // user edits.
        return SyncSqlBuilder.DeclararContexto() +
               $"\nWITH CHANGE_TRACKING_CONTEXT (@syncctx)\n" +
               $"UPDATE p SET {columna} = n.Nuevo\n" +
               $"FROM dbo.{Corchetes(c.Tabla)} AS p\n" +
               $"JOIN {TemporalTopes} AS t ON t.Tipo = '{c.Tipo}' AND t.IdPromocion = {llave}\n" +
               "CROSS APPLY (SELECT CASE WHEN ISNULL(SUM(l.Unidades), 0) <= 0 THEN 0 " +
                   "ELSE CAST(CEILING(SUM(l.Unidades)) AS INT) END AS Nuevo\n" +
               $"             FROM dbo.PromocionesConsumo AS l WHERE l.Tipo = '{c.Tipo}' AND l.IdPromocion = {llave}) AS n\n" +
               "WHERE " + c.Condicion + "\n" +
               $"  AND EXISTS (SELECT 1 FROM dbo.PromocionesConsumo AS a WHERE a.Tipo = '{c.Tipo}' " +
                   $"AND a.IdPromocion = {llave} AND a.IdVenta = {IdVentaApertura})\n" +
               $"  AND ({columna} IS NULL OR {columna} <> n.Nuevo);";
    }

    // Cuenta los contadores de la temporal que siguen sin apertura.
    public static string SinApertura() =>
        $"SELECT COUNT(*) FROM {TemporalTopes} AS t\n" +
        "WHERE NOT EXISTS (SELECT 1 FROM dbo.PromocionesConsumo AS a WHERE a.Tipo = t.Tipo " +
            $"AND a.IdPromocion = t.IdPromocion AND a.IdVenta = {IdVentaApertura});";

    /// <summary>
    /// Identity is checked by record value equality, so a copy with identical fields passes but any
    /// altered field is rejected.
    /// </summary>
    private static void Validar(Contador c)
    {
        if (c is null) throw new ArgumentNullException(nameof(c));
        foreach (var known in Contadores)
            if (known == c) return;
        throw new ArgumentException(
            "Contador desconocido: solo se aceptan los de SyncTopesSql.Contadores.", nameof(c));
    }

    /// <summary>
    /// Doubling ] escapes the identifier, so a name containing "]" cannot close the bracket early.
    /// </summary>
    private static string Corchetes(string nombre) => "[" + nombre.Replace("]", "]]") + "]";
}
