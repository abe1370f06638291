using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Cobranza;

namespace IxriZo.Cobranza;

/// <summary>
/// Consultas de cobranza sobre el libro del cliente (MovimientosClientes): cola de cargos vivos,
/// cartera vencida por cliente, saldo del cliente y los asientos del libro.
///
/// Las columnas opcionales se detectan en la BD y cada consulta usa solo las que existen.
/// </summary>
public static class LibroClientesSql
{
    /// <summary>
    /// Columnas del libro que esta instalacion ya tiene. <c>Existe</c> indica si hay libro
    /// utilizable; sin el, las consultas regresan vacio o el respaldo indicado.
    /// </summary>
    public sealed class Esquema
    {
        /// <summary>Columna del id: en algunas BD se llama IdMovimiento.</summary>
        public string ColId { get; init; } = "IdMovimientoCliente";
        public bool Existe { get; init; }
        public bool Concepto { get; init; }
        public bool IdVenta { get; init; }
        public bool Referencia { get; init; }
        public bool TiendaPropia { get; init; }
        public bool VentasFolio { get; init; }
        public bool VentasPactada { get; init; }
        public bool VentasTienda { get; init; }
        public bool ControlCredito { get; init; }
    }

    /// <summary>
    /// Reads one row of 0/1 flags, so the ordinals below must follow the SELECT column order.
    /// Existe needs the table and at least one of the two id columns, and IdMovimientoCliente wins
    /// when both exist.
    /// </summary>
    public static Esquema Detectar(SqlConnection cnn, SqlTransaction? trx = null)
    {
        using var cmd = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID(N'dbo.MovimientosClientes','U') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.MovimientosClientes','IdMovimientoCliente') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.MovimientosClientes','IdMovimiento')        IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.MovimientosClientes','Concepto')            IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.MovimientosClientes','IdVenta')             IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.MovimientosClientes','Referencia')          IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.MovimientosClientes','IdTienda')            IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Ventas','Folio')                            IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Ventas','FechaVencimiento')                 IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Ventas','IdTienda')                         IS NULL THEN 0 ELSE 1 END,
       CASE WHEN OBJECT_ID(N'dbo.ControlCredito','U') IS NULL
              OR COL_LENGTH('dbo.ControlCredito','DiasCredito') IS NULL THEN 0 ELSE 1 END", cnn, trx);
        using var dr = cmd.ExecuteReader();
        // The SELECT has no FROM clause, so it always returns exactly one row and a single Read is
        // enough.
        dr.Read();

        static bool Uno(SqlDataReader r, int c) => Convert.ToInt32(r.GetValue(c)) == 1;
        var tiene = Uno(dr, 0);
        var idMov = Uno(dr, 1);
        var idMovimiento = Uno(dr, 2);
        // Ordinal 4 is MovimientosClientes.IdVenta. The Ventas flags are kept only when it exists,
        // because the join to Ventas goes through m.IdVenta.
        var pactada = Uno(dr, 4);

        // When neither id column exists, ColId falls back to IdMovimiento, but Existe is then
        // false, so no query uses it.
        return new Esquema
        {
            Existe = tiene && (idMov || idMovimiento),
            ColId = idMov ? "IdMovimientoCliente" : "IdMovimiento",
            Concepto = Uno(dr, 3),
            IdVenta = pactada,
            Referencia = Uno(dr, 5),
            TiendaPropia = Uno(dr, 6),
            VentasFolio = pactada && Uno(dr, 7),
            VentasPactada = pactada && Uno(dr, 8),
            VentasTienda = pactada && Uno(dr, 9),
            ControlCredito = Uno(dr, 10),
        };
    }

    /// <summary>
    /// Expresion SQL del saldo del cliente: la suma de su extracto en el libro mas el saldo
    /// inicial de <paramref name="colSaldoInicial"/>, que solo cuenta si es positivo y no quedo
    /// ya asentado como cargo de saldo inicial en el libro. Sin libro regresa
    /// <paramref name="respaldo"/>.
    /// </summary>
    public static string ExpresionSaldoDelCliente(Esquema e, string colIdCliente,
        string colSaldoInicial, string respaldo)
    {
        if (!e.Existe) { return respaldo; }

        var ext = CobranzaSaldoCalculo.ExpresionSaldoSql(
            e.Concepto ? "ms.Concepto" : "CAST(NULL AS NVARCHAR(50))", "ms.TipoMovimiento", "ms.Monto");
        // Rows with a null Activo count as active, here and in the opening-balance check below.
        var extracto = "ISNULL((SELECT SUM(" + ext + ") FROM dbo.MovimientosClientes ms "
            + "WHERE ms.IdCliente = " + colIdCliente + " AND ISNULL(ms.Activo, 1) = 1), 0)";

        // With no opening-balance column, the balance is the ledger extract alone.
        if (string.IsNullOrWhiteSpace(colSaldoInicial)) { return "(" + extracto + ")"; }

        var quedasCuentasCon = new List<string>(2);
        if (e.Referencia)
        {
            quedasCuentasCon.Add("UPPER(LTRIM(RTRIM(ISNULL(mi.Referencia, '')))) = N'SALDO INICIAL'");
        }
        if (e.Concepto)
        {
            quedasCuentasCon.Add("LTRIM(RTRIM(ISNULL(mi.Concepto, ''))) = N'SaldoInicial'");
        }
        // Without Referencia or Concepto a posted opening balance cannot be recognized. "1 = 0"
        // then makes NOT EXISTS true, so a positive opening balance is always added.
        var condicion = quedasCuentasCon.Count == 0 ? "1 = 0" : string.Join(" OR ", quedasCuentasCon);

        // This keeps the opening balance from being counted twice. An extract of 500 plus an
        // unposted opening of 200 gives 700. Once a 200 'Cargo' marked as opening balance is in
        // the ledger, the extract already holds it and the result stays 500. Zero or negative
        // opening amounts add nothing.
        var asentado = "CASE WHEN " + colSaldoInicial + " > 0 AND NOT EXISTS (SELECT 1 "
            + "FROM dbo.MovimientosClientes mi WHERE mi.IdCliente = " + colIdCliente
            + " AND ISNULL(mi.Activo, 1) = 1 AND mi.TipoMovimiento = 'Cargo' "
            + "AND (" + condicion + ")) THEN " + colSaldoInicial + " ELSE 0 END";

        return "(" + extracto + " + " + asentado + ")";
    }

    /// <summary>
    /// La tienda de un asiento: la del libro y, si falta, la de la venta. Null si no hay
    /// ninguna de las dos columnas.
    /// </summary>
    public static string? ExpresionTienda(Esquema e)
    {
        // The ledger's own store takes precedence, and the sale's store only fills in where it is
        // null.
        if (e.TiendaPropia && e.VentasTienda) { return "COALESCE(m.IdTienda, v.IdTienda)"; }
        if (e.TiendaPropia) { return "m.IdTienda"; }
        if (e.VentasTienda) { return "v.IdTienda"; }
        return null;
    }

    /// <summary>
    /// El JOIN a <c>Ventas</c> por <c>IdVenta</c> que usan estas consultas. Vacio si el libro no
    /// guarda la venta.
    /// </summary>
    public static string JoinVenta(Esquema e)
        => e.IdVenta ? " LEFT JOIN dbo.Ventas v ON v.IdVenta = m.IdVenta" : string.Empty;

    /// <summary>
    /// Los dias de credito del cliente desde ControlCredito, un solo renglon por cliente
    /// (OUTER APPLY TOP 1) para no duplicar filas. Vacio si la tabla o la columna no existen.
    /// </summary>
    public static string JoinPlazo(Esquema e)
        => e.ControlCredito
            ? " OUTER APPLY (SELECT TOP 1 x.DiasCredito FROM dbo.ControlCredito x WHERE x.IdCliente = m.IdCliente) cc"
            : string.Empty;

    /// <summary>
    /// Consulta de la cola de CARGOS vivos del libro, armada por <see cref="LibroFifoSql"/>.
    /// El <paramref name="filtro"/> se aplica dentro de la cola.
    /// </summary>
    public static string CargosVivos(Esquema e, string? filtro)
        => LibroFifoSql.CargosVivos(
            e.ColId,
            e.Concepto,
            e.VentasPactada ? "v.FechaVencimiento" : null,
            LibroFifoSql.ExpresionPlazo(e.ControlCredito ? "cc" : null, "@DiasGlobal"),
            JoinVenta(e) + JoinPlazo(e),
            filtro ?? string.Empty,
            "@Hoy");

    /// <summary>
    /// La cartera vencida por cliente, con sus buckets de antigüedad, calculada desde el libro.
    /// </summary>
    public static string CarteraPorCliente(Esquema e, string? filtro)
        => LibroFifoSql.PorCliente(CargosVivos(e, filtro), "@Hoy");

    /// <summary>
    /// Lee el resultado de <see cref="CarteraPorCliente"/> por cliente, convirtiendo los valores
    /// con Convert.ToDecimal/ToInt32 para aceptar cualquier tipo numerico de columna.
    /// </summary>
    public static Dictionary<int, Core.Cobranza.CarteraVencida.Resultado> LeerCarteraPorCliente(
        SqlConnection cnn, Esquema e, DateTime hoy, string filtro = "",
        Action<SqlCommand>? parametros = null, SqlTransaction? trx = null)
    {
        var dicc = new Dictionary<int, Core.Cobranza.CarteraVencida.Resultado>();
        // Without a usable ledger this returns an empty dictionary and runs no query.
        if (!e.Existe) { return dicc; }

        using var cmd = new SqlCommand(CarteraPorCliente(e, filtro), cnn, trx) { CommandTimeout = 180 };
        // The parameter is typed as Date, so the time of day on hoy plays no part in aging.
        cmd.Parameters.Add(new SqlParameter("@Hoy", SqlDbType.Date) { Value = hoy.Date });
        cmd.Parameters.AddWithValue("@DiasGlobal", DiasCreditoRepo.GlobalDeLaCaja());
        // This runs after the built-in parameters, so callers add whatever their filtro refers to.
        parametros?.Invoke(cmd);

        using var dr = cmd.ExecuteReader();
        var iId = dr.GetOrdinal("IdCliente");
        var iSaldo = dr.GetOrdinal("Saldo");
        var iCorr = dr.GetOrdinal("Corriente");
        var i1 = dr.GetOrdinal("Dias1_30");
        var i2 = dr.GetOrdinal("Dias31_60");
        var i3 = dr.GetOrdinal("Dias61_90");
        var i4 = dr.GetOrdinal("Mas90");
        var iMax = dr.GetOrdinal("DiasVencidoMax");
        var iVen = dr.GetOrdinal("DocumentosVencidos");
        var iViv = dr.GetOrdinal("DocumentosVivos");

        // Null columns read as zero.
        decimal D(int c) => dr.IsDBNull(c) ? 0m : Convert.ToDecimal(dr.GetValue(c));
        int N(int c) => dr.IsDBNull(c) ? 0 : Convert.ToInt32(dr.GetValue(c));

        while (dr.Read())
        {
            // A repeated IdCliente overwrites the earlier row.
            dicc[N(iId)] = new Core.Cobranza.CarteraVencida.Resultado
            {
                Saldo = D(iSaldo),
                Corriente = D(iCorr),
                Dias1_30 = D(i1),
                Dias31_60 = D(i2),
                Dias61_90 = D(i3),
                Mas90 = D(i4),
                DiasVencidoMax = N(iMax),
                DocumentosVencidos = N(iVen),
                DocumentosVivos = N(iViv)
            };
        }
        return dicc;
    }

    /// <summary>
    /// Consulta de los asientos activos del libro hasta <c>@corte</c>, con el nombre del cliente,
    /// ordenados por cliente y fecha. El llamador agrega columnas (<paramref name="selectExtra"/>)
    /// y condiciones (<paramref name="whereExtra"/>).
    /// </summary>
    public static string AsientosConCliente(Esquema e, string selectExtra, string whereExtra)
        => $@"
SELECT mc.IdCliente,
       ISNULL(NULLIF(LTRIM(RTRIM(cl.Nombre)),''),'(Sin cliente)') AS Cliente,
       CAST(mc.[{e.ColId}] AS BIGINT)                          AS IdMovimiento,
       mc.Fecha,
       ISNULL(mc.Monto, 0)                                     AS Monto,
       ISNULL(mc.TipoMovimiento, N'')                          AS TipoMovimiento,
       {(e.Concepto ? "ISNULL(mc.Concepto, N'')" : "N''")}     AS Concepto{selectExtra}
FROM dbo.MovimientosClientes mc
JOIN dbo.Clientes cl ON cl.IdCliente = mc.IdCliente
WHERE ISNULL(mc.Activo, 1) = 1
  AND CAST(mc.Fecha AS date) <= @corte{whereExtra}
ORDER BY mc.IdCliente, mc.Fecha, mc.[{e.ColId}]";

    /// <summary>
    /// Los asientos activos del libro de un cliente, en orden de fecha, con los datos de la
    /// venta que esten disponibles.
    /// </summary>
    public static List<SaldoClienteResumen.AsientoLibro> Leer(
        SqlConnection cnn, Esquema e, int idCliente, SqlTransaction? trx = null)
    {
        var lista = new List<SaldoClienteResumen.AsientoLibro>();
        // Ids of zero or below return an empty list without querying.
        if (!e.Existe || idCliente <= 0) { return lista; }

        // Entries that share a Fecha are ordered by id, so their order stays stable between reads.
        using var cmd = new SqlCommand($@"
SELECT CAST(m.[{e.ColId}] AS BIGINT)                          AS Id,
       m.Fecha                                                AS Fecha,
       {(e.Concepto ? "ISNULL(m.Concepto, N'')" : "N''")}     AS Concepto,
       ISNULL(m.TipoMovimiento, N'')                          AS TipoMovimiento,
       ISNULL(m.Monto, 0)                                     AS Monto,
       {(e.IdVenta ? "ISNULL(m.IdVenta, 0)" : "0")}           AS IdVenta,
       {(e.Referencia ? "ISNULL(m.Referencia, N'')" : "N''")} AS Referencia,
       {(e.VentasFolio ? "ISNULL(v.Folio, N'')" : "N''")}     AS FolioVenta,
       {(e.VentasPactada ? "v.FechaVencimiento" : "CAST(NULL AS DATETIME)")} AS VencePactado
FROM dbo.MovimientosClientes m{JoinVenta(e)}
WHERE m.IdCliente = @id AND ISNULL(m.Activo, 1) = 1
ORDER BY m.Fecha, m.[{e.ColId}]", cnn, trx) { CommandTimeout = 60 };
        cmd.Parameters.AddWithValue("@id", idCliente);

        using var dr = cmd.ExecuteReader();
        while (dr.Read())
        {
            lista.Add(new SaldoClienteResumen.AsientoLibro
            {
                Id = Convert.ToInt64(dr["Id"]),
                Fecha = dr["Fecha"] is DateTime f ? f : DateTime.MinValue,
                Concepto = dr["Concepto"]?.ToString() ?? string.Empty,
                TipoMovimiento = dr["TipoMovimiento"]?.ToString() ?? string.Empty,
                Monto = Convert.ToDecimal(dr["Monto"]),
                IdVenta = Convert.ToInt32(dr["IdVenta"]),
                Referencia = dr["Referencia"]?.ToString() ?? string.Empty,
                FolioVenta = dr["FolioVenta"]?.ToString() ?? string.Empty,
                VencePactado = dr["VencePactado"] is DateTime v ? v : null
            });
        }
        return lista;
    }
}
