namespace IxriZo.Core.Contabilidad;

/// <summary>
/// SQL del libro de pólizas, adaptado a las columnas opcionales que tenga la base.
/// Las columnas presentes se averiguan con <see cref="SondaColumnas"/>.
/// </summary>
public static class PolizaLibroSql
{
    /// <summary>
    /// Flags for the optional columns present in dbo.Polizas. Ajuste and Razon default to false, so
    /// older callers that pass three values still compile.
    /// </summary>
    public readonly record struct ColumnasOpcionales(
        bool Tipo,      // TipoPoliza  → prefijo de folio + consecutivo por tipo
        bool Periodo,   // IdPeriodo   → amarre a PeriodosContables
        bool Numero,    // NumeroPoliza→ número oficial
        bool Ajuste = false, // EnAjuste
        bool Razon = false   // IdRazonSocial
    )
    {
        /// <summary>
        /// Base sin ninguna de las columnas TipoPoliza, IdPeriodo y NumeroPoliza.
        /// </summary>
        public bool Ninguna => !Tipo && !Periodo && !Numero;
    }

    /// <summary>
    /// Expresión que resuelve cuál razón social se está escribiendo.
    /// </summary>
    /// <remarks>
    /// Cuando el parámetro <c>@rz</c> llega nulo se usa la razón social principal.
    /// </remarks>
    public const string RazonEfectiva = "ISNULL(@rz, dbo.fn_RazonSocialPrincipal())";

    /// <summary>
    /// Returns one row of 0/1 flags. R and PR are 1 only when the column exists and the
    /// principal-company function also exists, because RazonEfectiva calls that function.
    /// </summary>
    public const string SondaColumnas = @"
SELECT CASE WHEN COL_LENGTH('dbo.Polizas','TipoPoliza')   IS NULL THEN 0 ELSE 1 END AS T,
       CASE WHEN COL_LENGTH('dbo.Polizas','IdPeriodo')    IS NULL THEN 0 ELSE 1 END AS P,
       CASE WHEN COL_LENGTH('dbo.Polizas','NumeroPoliza') IS NULL THEN 0 ELSE 1 END AS N,
       CASE WHEN OBJECT_ID('dbo.PeriodosContables','U')   IS NULL THEN 0 ELSE 1 END AS B,
       CASE WHEN COL_LENGTH('dbo.Polizas','EnAjuste')     IS NULL THEN 0 ELSE 1 END AS A,
       CASE WHEN COL_LENGTH('dbo.Polizas','IdRazonSocial') IS NULL
              OR OBJECT_ID('dbo.fn_RazonSocialPrincipal')    IS NULL THEN 0 ELSE 1 END AS R,
       CASE WHEN COL_LENGTH('dbo.PeriodosContables','IdRazonSocial') IS NULL
              OR OBJECT_ID('dbo.fn_RazonSocialPrincipal')    IS NULL THEN 0 ELSE 1 END AS PR";

    /// <summary>
    /// La póliza NO tiene un contraasiento de anulación.
    /// </summary>
    /// <remarks>
    /// Un contraasiento se identifica por <c>Origen = 'Anulacion'</c> y
    /// <c>IdDocumento</c> apuntando a la póliza que anula.
    /// </remarks>
    public static string SinContraAsiento(string alias) =>
        $"""
        NOT EXISTS (SELECT 1 FROM dbo.Polizas pa_
                            WHERE pa_.Origen = N'Anulacion' AND pa_.IdDocumento = {alias}.IdPoliza)
        """;

    /// <summary>
    /// La póliza SÍ tiene un contraasiento de anulación.
    /// </summary>
    public static string ConContraAsiento(string alias) =>
        $"""
        EXISTS (SELECT 1 FROM dbo.Polizas pa_
                            WHERE pa_.Origen = N'Anulacion' AND pa_.IdDocumento = {alias}.IdPoliza)
        """;

    /// <summary>
    /// INSERT del encabezado para la base que corresponda, sea cual sea su versión.
    /// </summary>
    public static string InsertEncabezado(ColumnasOpcionales cols, bool conPeriodo,
                                          string sqlAhora = "dbo.fn_HoraLocal()", string estatus = "Registrada",
                                          bool enAjuste = false)
    {
        // Each optional column adds its name and its value together, so both lists stay the same
        // length and in the same order.
        var columnas = "";
        var valores = "";
        if (cols.Tipo) { columnas += ", TipoPoliza"; valores += ", @tipo"; }
        // The period is written only when the base has the column and the caller asks for it.
        // Otherwise the entry stays without a period.
        if (cols.Periodo && conPeriodo) { columnas += ", IdPeriodo"; valores += ", @per"; }
        if (cols.Numero) { columnas += ", NumeroPoliza"; valores += ", @num"; }
        if (cols.Ajuste) { columnas += ", EnAjuste"; valores += enAjuste ? ", 1" : ", 0"; }
        if (cols.Razon) { columnas += ", IdRazonSocial"; valores += ", " + RazonEfectiva; }
        // A blank time expression falls back to the local-time function.
        var ahora = string.IsNullOrWhiteSpace(sqlAhora) ? "dbo.fn_HoraLocal()" : sqlAhora;
        // The status goes straight into the SQL text, so single quotes are doubled. A null status
        // becomes 'Registrada'.
        var est = (estatus ?? "Registrada").Replace("'", "''");
        return $@"
INSERT INTO dbo.Polizas (Modulo, Origen, IdDocumento, Folio, Fecha, Concepto,
                         TotalCargos, TotalAbonos, Estatus, IdTienda, IdUsuario, FechaCreacion{columnas})
VALUES (@m, @o, @d, @f, @fe, @c, @tc, @ta, N'{est}', @t, @u, {ahora}{valores});
SELECT CAST(SCOPE_IDENTITY() AS INT);";
    }

    /// <summary>Siguiente consecutivo, adaptado a la base.</summary>
    public static string SiguienteConsecutivo(bool porTipo) => SiguienteConsecutivo(porTipo, false, false);

    /// <summary>
    /// El filtro de razón social que se agrega a una consulta sobre Polizas.
    /// </summary>
    /// <param name="alias">
    /// Alias de Polizas. Vacío cuando el predicado cuelga directo del FROM.
    /// </param>
    /// <param name="hayColumna">La tabla tiene la columna <c>IdRazonSocial</c>.</param>
    public static string FiltroRazon(string alias, bool hayColumna) =>
        hayColumna
            ? " AND " + (string.IsNullOrEmpty(alias) ? "" : alias + ".")
                       + "IdRazonSocial = " + RazonEfectiva
            : "";

    /// <summary>Siguiente consecutivo, adaptado a la base.</summary>
    public static string SiguienteConsecutivo(bool porTipo, bool porPeriodo, bool hayPeriodo,
                                              bool porRazon = false)
    {
        // The type and company filters go after the base WHERE. An empty company parameter
        // resolves to the principal company, the same rule the INSERT uses.
        var cond = (porTipo ? " AND TipoPoliza = @t" : "")
                 + (porRazon ? " AND IdRazonSocial = " + RazonEfectiva : "");
        // When numbering per period, only rows tied to @per count, so each accounting month
        // restarts at 1. UPDLOCK with HOLDLOCK keeps the range locked until the transaction ends,
        // so two concurrent writers cannot read the same maximum.
        if (porPeriodo)
            return $@"
SELECT ISNULL(MAX(NumeroPoliza), 0) + 1
  FROM dbo.Polizas WITH (UPDLOCK, HOLDLOCK)
 WHERE IdPeriodo = @per{cond}";

        // Without period-based numbering the range is the date window [@ini, @fin). If the column
        // exists, rows tied to another period are left out, while rows with no period still count.
        var expedientes = hayPeriodo ? " AND (IdPeriodo IS NULL OR IdPeriodo = @per)" : "";
        return $@"
SELECT ISNULL(MAX(NumeroPoliza), 0) + 1
  FROM dbo.Polizas WITH (UPDLOCK, HOLDLOCK)
 WHERE Fecha >= @ini AND Fecha < @fin{cond}{expedientes}";
    }

    /// <summary>Los periodos guardados de los ejercicios @a y @b.</summary>
    public static string PeriodosDeLosEjercicios(bool porRazon = false) => $@"
SELECT IdPeriodo, Ejercicio, Mes, ISNULL(Estado, N'Abierto')
  FROM dbo.PeriodosContables
 WHERE Ejercicio IN (@a, @b){(porRazon ? " AND IdRazonSocial = " + RazonEfectiva : "")}
 ORDER BY Ejercicio, Mes, IdPeriodo";

    /// <summary>INSERT de una partida, adaptado a la base.</summary>
    public static string InsertPartida(bool conIdCuenta) => InsertPartida(conIdCuenta, false);

    /// <summary>
    /// INSERT de una partida para la base que corresponda.
    /// </summary>
    /// <param name="conCentro">
    /// La partida lleva la columna <c>IdCentroCosto</c>.
    /// </param>
    /// <remarks>
    /// Si <c>@cc</c> llega nulo, el centro sale del primero de la tienda de la póliza.
    /// </remarks>
    public static string InsertPartida(bool conIdCuenta, bool conCentro)
    {
        // With neither optional column the plain VALUES form is used. The other forms need SELECT
        // so they can use subqueries.
        if (!conIdCuenta && !conCentro)
            return @"
INSERT INTO dbo.PolizaPartidas (IdPoliza, Cuenta, Concepto, Cargo, Abono)
VALUES (@p, @cta, @con, @car, @ab)";

        var cols = "IdPoliza, Cuenta, Concepto, Cargo, Abono"
                 + (conIdCuenta ? ", IdCuenta" : "")
                 + (conCentro ? ", IdCentroCosto" : "");
        // IdCuenta is the lowest id with code @cta. If no account matches, the subquery gives
        // NULL.
        var vals = $"@p, @cta, @con, @car, @ab"
                 + (conIdCuenta
                     ? ",\r\n       (SELECT TOP 1 c.IdCuenta FROM dbo.CuentasContables c WHERE c.Codigo = @cta ORDER BY c.IdCuenta)"
                     : "")
                 + (conCentro
                     ? ",\r\n       COALESCE(@cc, (SELECT TOP 1 cc.IdCentroCosto FROM dbo.CentrosCosto cc\r\n"
                       + "                       WHERE cc.IdTienda = (SELECT pz.IdTienda FROM dbo.Polizas pz WHERE pz.IdPoliza = @p)\r\n"
                       + "                       ORDER BY cc.IdCentroCosto))"
                     : "");

        // INSERT ... SELECT with no FROM yields exactly one row.
        return $@"
INSERT INTO dbo.PolizaPartidas ({cols})
SELECT {vals}";
    }

    /// <summary>
    /// El centro EFECTIVO de una partida: el que trajera, y cuando no, el
    /// primero de la TIENDA de la póliza — la misma regla del INSERT de arriba.
    /// </summary>
    public static string CentroEfectivo(string aliasPartida, string aliasPoliza) =>
        "COALESCE(" + aliasPartida + ".IdCentroCosto, " +
        "(SELECT TOP 1 cce.IdCentroCosto FROM dbo.CentrosCosto cce " +
        "WHERE cce.IdTienda = " + aliasPoliza + ".IdTienda ORDER BY cce.IdCentroCosto))";

    /// <summary>Lee el encabezado de un borrador, bloqueándolo.</summary>
    public static string LeerBorrador(bool conTipo = false, bool conRazon = false)
    {
        // Missing columns come back as a typed NULL, so the reader always sees the same column
        // shape.
        var tipo = conTipo ? "CAST(p.TipoPoliza AS INT)" : "CAST(NULL AS INT)";
        var razon = conRazon ? "p.IdRazonSocial" : "CAST(NULL AS INT)";
        return $@"
SELECT p.IdPoliza,
       {tipo} AS TipoPoliza,
       {razon} AS IdRazonSocial,
       ISNULL(p.Estatus, N'Registrada') AS Estatus,
       ISNULL(p.Folio, N'')             AS Folio,
       ISNULL(p.Concepto, N'')          AS Concepto,
       p.Fecha                          AS Fecha,
       ISNULL(p.TotalCargos, 0)         AS TotalCargos,
       ISNULL(p.TotalAbonos, 0)         AS TotalAbonos,
       (SELECT COUNT(*) FROM dbo.PolizaPartidas d WHERE d.IdPoliza = p.IdPoliza) AS Partidas
  FROM dbo.Polizas p WITH (UPDLOCK, HOLDLOCK)
 WHERE p.IdPoliza = @id";
    }

    /// <summary>Aprueba un borrador, con número oficial si la base lo tiene.</summary>
    public static string AprobarBorrador(bool conNumero)
    {
        // The status check on the old value makes approval happen only once. If the draft has
        // already changed status, zero rows are updated.
        var numero = conNumero ? ", NumeroPoliza = @num" : "";
        return $@"
UPDATE dbo.Polizas
   SET Estatus          = @est{numero},
       FechaAprobacion  = dbo.fn_HoraLocal(),
       IdUsuarioAprueba = @u
 WHERE IdPoliza = @id
   AND ISNULL(Estatus, N'Registrada') = @bor";
    }

    /// <summary>Borra un borrador, solo si sigue en ese estatus.</summary>
    public static string DescartarBorrador() => @"
DELETE FROM dbo.Polizas
 WHERE IdPoliza = @id
   AND ISNULL(Estatus, N'Registrada') = @bor";

    /// <summary>Borradores entre dos fechas, del más reciente al más antiguo.</summary>
    public static string ListaBorradores() => @"
SELECT p.IdPoliza,
       ISNULL(p.Folio, N'')     AS Folio,
       p.Fecha                  AS Fecha,
       ISNULL(p.Modulo, N'')    AS Modulo,
       ISNULL(p.Origen, N'')    AS Origen,
       ISNULL(p.Concepto, N'')  AS Concepto,
       ISNULL(p.TotalCargos, 0) AS TotalCargos,
       ISNULL(p.TotalAbonos, 0) AS TotalAbonos,
       ISNULL(p.TotalCargos, 0) - ISNULL(p.TotalAbonos, 0) AS Descuadre,
       (SELECT COUNT(*) FROM dbo.PolizaPartidas d WHERE d.IdPoliza = p.IdPoliza) AS Partidas,
       p.IdUsuario              AS IdUsuario,
       p.FechaCreacion          AS FechaCreacion
  FROM dbo.Polizas p
 WHERE ISNULL(p.Estatus, N'Registrada') = @bor
   AND CAST(p.Fecha AS DATE) BETWEEN @desde AND @hasta
 ORDER BY p.Fecha DESC, p.IdPoliza DESC";
}
