using System.Data;
using IxriZo.Core.Compras;
using Microsoft.Data.SqlClient;

namespace IxriZo.Compras;

/// <summary>
/// Feeds the compact "Forma de pago" readout of a purchase.
///
/// READ-ONLY. Works out the line from the purchase's header, its payment lines and its other
/// credits:
///   * no lines → the payment terms decide, otherwise the head's own <c>IdFormaPago</c>;
///   * one line → that line; several lines that share a method → that method; several of
///     different methods → Mixto.
/// </summary>
internal static class FormaPagoCompraService
{
    /// <summary>How many ids each statement asks for, so a grid page is read in as few round
    /// trips as this, not from one query per row.</summary>
    private const int Lote = 500;

    /// <summary>Reads one purchase, or null when the id doesn't exist.</summary>
    public static FormaPagoCompraResultado Leer(SqlConnection cnn, int idCompra, SqlTransaction trx = null)
    {
        // A non-positive id can never match a purchase, so it returns null without touching the
        // database.
        if (idCompra <= 0)
            return null;

        return LeerVarias(cnn, new[] { idCompra }, trx).TryGetValue(idCompra, out var fp) ? fp : null;
    }

    /// <summary>
    /// Every id in one round trip per lote instead of one per purchase. A purchase the schema
    /// can't read comes back missing from the result, not as some guess.
    /// </summary>
    public static Dictionary<int, FormaPagoCompraResultado> LeerVarias(
        SqlConnection cnn, IEnumerable<int> idsCompra, SqlTransaction trx = null)
    {
        var salida = new Dictionary<int, FormaPagoCompraResultado>();
        // Non-positive and repeated ids are dropped first, so each purchase is read once and an
        // empty or null input costs no query.
        var ids = (idsCompra ?? Array.Empty<int>()).Where(i => i > 0).Distinct().ToList();
        if (ids.Count == 0)
            return salida;

        // The schema is probed once per call, and every column used below is checked against it,
        // so a database missing optional columns still reads.
        var esquema = new Esquema(cnn, trx);
        if (!esquema.HayCompras)
            return salida;

        // Each batch holds at most Lote ids, keeping the parameter count per statement at 500,
        // under SQL Server's limit of about 2100.
        for (int inicio = 0; inicio < ids.Count; inicio += Lote)
        {
            var lote = ids.Skip(inicio).Take(Lote).ToList();
            var encabezados = LeerEncabezados(cnn, trx, esquema, lote);
            var pagos = LeerPagos(cnn, trx, esquema, lote);
            var abonados = LeerOtrosAbonos(cnn, trx, esquema, lote);

            // Every purchase that exists is armed — with or without lines.
            foreach (var (id, e) in encabezados)
            {
                var lineas = pagos.TryGetValue(id, out var fp) ? fp : null;
                salida[id] = FormaPagoCompra.Armar(new DatosFormaPagoCompra
                {
                    FechaCompra = e.Fecha,
                    Total = e.Total,
                    SaldoPendiente = e.Saldo,
                    Cancelada = e.Cancelada,
                    Vencimiento = e.Vence,
                    FormaEncabezado = e.Forma,
                    TieneOtrosAbonos = abonados.Contains(id),
                    Pagos = (IReadOnlyList<PagoDeCompra>)(lineas is null
                        ? new List<PagoDeCompra>()
                        : lineas.Select(p => p.Fecha == DateTime.MinValue
                            ? p with { Fecha = e.Fecha }
                            : p).ToList())
                });
            }
        }

        return salida;
    }

    /// <summary>
    /// Fills one "Forma de pago" cell per row of a grid's table, with one read for the whole
    /// table. The column is created as a string column when missing, made writable and
    /// unlimited in length while it's filled, and restored to its read-only state afterwards.
    /// </summary>
    /// <param name="dt">The grid's table.</param>
    /// <param name="colId">Where each row's purchase id lives.</param>
    /// <param name="colForma">Where the readout goes.</param>
    /// <param name="soloSi">
    /// The rows to read. Rows left out keep whatever the cell holds.
    /// </param>
    public static void CompletarColumna(SqlConnection cnn, DataTable dt,
        string colId = "IdCompra", string colForma = "FormaPago",
        Func<DataRow, bool> soloSi = null)
    {
        if (dt is null || !dt.Columns.Contains(colId) || dt.Rows.Count == 0)
            return;

        if (!dt.Columns.Contains(colForma))
            dt.Columns.Add(colForma, typeof(string));

        DataColumn cambio = dt.Columns[colForma];
        // Only a string column can take the readout; any other type leaves the table untouched.
        if (cambio.DataType != typeof(string))
            return;

        // No reset here: a cell this pass leaves alone has to keep the text it already holds.
        bool mantener = cambio.ReadOnly;
        cambio.ReadOnly = false;
        cambio.MaxLength = -1;

        var filas = new List<(DataRow Fila, int Id)>();
        foreach (DataRow fila in dt.Rows)
        {
            if (soloSi is not null && !soloSi(fila))
                continue; // keeps what it holds
            // Ids are parsed from text so the column may be int, long or string; null, unparsable
            // or non-positive ids are skipped and their cells left as they are.
            if (fila[colId] != DBNull.Value
                && int.TryParse(Convert.ToString(fila[colId]), out int idCompra) && idCompra > 0)
                filas.Add((fila, idCompra));
        }
        // The read-only flag is restored on this early exit as on the normal one, so the column
        // ends as it began.
        if (filas.Count == 0)
        {
            cambio.ReadOnly = mantener;
            return;
        }

        // No transaction is passed here, so this read runs outside any transaction the caller may
        // have open.
        var leidos = LeerVarias(cnn, filas.Select(f => f.Id));
        foreach (var (fila, idCompra) in filas)
        {
            if (leidos.TryGetValue(idCompra, out var fp))
                fila[cambio] = fp.Resumen;
        }
        // A purchase the schema couldn't read comes back missing from the result, and its cell
        // keeps whatever it already said.

        cambio.ReadOnly = mantener;
    }

    /// <summary>
    /// The purchase's lines as a table with a "FormaPago" and a "Monto" column.
    /// </summary>
    public static DataTable ComoTablaDePagos(FormaPagoCompraResultado fp)
    {
        var dt = new DataTable("PagosCompra");
        dt.Columns.Add("FormaPago", typeof(string));
        dt.Columns.Add("Monto", typeof(decimal));
        if (fp is not null)
            foreach (var renglon in fp.Renglones)
                dt.Rows.Add(renglon.Texto, renglon.Importe);
        return dt;
    }

    // ------------------------------------------------------------------ lecturas

    private sealed record Encabezado(DateTime Fecha, decimal Total, decimal? Saldo, bool Cancelada,
        DateTime? Vence, string Forma);

    private static Dictionary<int, Encabezado> LeerEncabezados(SqlConnection cnn, SqlTransaction trx,
        Esquema s, List<int> ids)
    {
        // Every optional column has a typed constant fallback so the SELECT shape stays fixed
        // whichever columns exist.
        string ganaSaldo = s.Compras.Contains("SaldoPendiente") ? "c.SaldoPendiente" : "CAST(NULL AS DECIMAL(18,2))";
        string cancelDeEncab = s.Compras.Contains("Cancelada") ? "CAST(ISNULL(c.Cancelada, 0) AS BIT)" : "CAST(0 AS BIT)";
        string ganaVence = s.Compras.Contains("FechaVencimiento") ? "TRY_CAST(c.FechaVencimiento AS DATETIME)" : "CAST(NULL AS DATETIME)";
        string ganaTotal = s.Compras.Contains("Total") ? "ISNULL(c.Total, 0)" : "CAST(0 AS DECIMAL(18,2))";
        string ganaFecha = s.Compras.Contains("Fecha") ? "CAST(c.Fecha AS DATETIME)" : "CAST(NULL AS DATETIME)";
        string ganaForma = "CAST(NULL AS NVARCHAR(200))";
        string ganaJoin = string.Empty;
        if (s.Compras.Contains("IdFormaPago") && s.NombreForma is not null)
        {
            ganaJoin = " LEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = c.IdFormaPago";
            // The column name comes only from the fixed choice in Esquema, never from input, which
            // is why it can be spliced into the SQL.
            ganaForma = "CAST(fp.[" + s.NombreForma + "] AS NVARCHAR(200))";
        }

        using var cmd = new SqlCommand { Connection = cnn, Transaction = trx };
        string idsSql = ParametrosIds(cmd, ids);
        cmd.CommandText = $@"
SELECT c.IdCompra, {ganaFecha} AS Fecha, {ganaTotal} AS Total, {ganaSaldo} AS Saldo, {cancelDeEncab} AS Cancelada, {ganaVence} AS Vence, {ganaForma} AS Forma
FROM dbo.Compras c{ganaJoin}
WHERE c.IdCompra IN ({idsSql})";

        var salida = new Dictionary<int, Encabezado>();
        using var rdr = cmd.ExecuteReader();
        while (rdr.Read())
        {
            salida[rdr.GetInt32(0)] = new Encabezado(
                Fecha: rdr.IsDBNull(1) ? DateTime.MinValue : rdr.GetDateTime(1),
                Total: rdr.IsDBNull(2) ? 0m : Convert.ToDecimal(rdr.GetValue(2)),
                Saldo: rdr.IsDBNull(3) ? (decimal?)null : Convert.ToDecimal(rdr.GetValue(3)),
                Cancelada: !rdr.IsDBNull(4) && rdr.GetBoolean(4),
                Vence: rdr.IsDBNull(5) ? (DateTime?)null : rdr.GetDateTime(5),
                Forma: rdr.IsDBNull(6) ? null : rdr.GetString(6));
        }
        return salida;
    }

    /// <summary>
    /// Lines from the two sources, unioned — the payments applied to the purchase through
    /// aplicaciones, and the payments that point at the purchase directly and have no
    /// aplicaciones. Each line says whether its payment was captured together with the purchase
    /// (the CapturadoConCompra marker, or a Contado entry in the supplier ledger).
    /// </summary>
    private static Dictionary<int, List<PagoDeCompra>> LeerPagos(SqlConnection cnn, SqlTransaction trx,
        Esquema s, List<int> ids)
    {
        var salida = new Dictionary<int, List<PagoDeCompra>>();

        bool conAplicaciones = s.HayAplicaciones;
        bool sinAplicaciones = s.Pagos.Contains("IdCompra") && s.Pagos.Contains("IdPagoProveedor") && s.Pagos.Contains("Monto");
        if (s.Pagos.Count == 0 || (!conAplicaciones && !sinAplicaciones))
            return salida;

        // Lines default to an empty method name rather than NULL, so the reader never sees a
        // missing Forma as a different value from an unnamed one.
        string forma = "CAST(N'' AS NVARCHAR(200))";
        string joinForma = string.Empty;
        if (s.Pagos.Contains("IdFormaPago") && s.NombreForma is not null)
        {
            joinForma = " LEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = p.IdFormaPago";
            forma = "CAST(ISNULL(fp.[" + s.NombreForma + "], N'') AS NVARCHAR(200))";
        }

        string fecha = s.Pagos.Contains("Fecha") ? "CAST(p.Fecha AS DATETIME)"
            : s.Pagos.Contains("FechaRegistro") ? "CAST(p.FechaRegistro AS DATETIME)"
            : "CAST(NULL AS DATETIME)";
        // Whether the payment was cancelled, as a flag on each line.
        string cancelado = s.Pagos.Contains("Cancelado") ? "CAST(ISNULL(p.Cancelado, 0) AS BIT)" : "CAST(0 AS BIT)";

        // Marks the line as captured alongside its purchase.
        var condiciones = new List<string>();
        if (s.Pagos.Contains("CapturadoConCompra"))
            condiciones.Add("ISNULL(p.CapturadoConCompra, 0) = 1");
        // A payment counts as captured with the purchase when the ledger holds a PagoContado entry
        // for it, even if the table has no CapturadoConCompra column.
        if (s.LibroConPago)
            condiciones.Add("EXISTS (SELECT 1 FROM dbo.MovimientosProveedores m WHERE m.IdPagoProveedor = p.IdPagoProveedor AND m.Concepto = @conceptoContado)");
        // With neither marker available, every line reads as not captured with its purchase.
        string conCompra = condiciones.Count == 0 ? "CAST(0 AS BIT)"
            : "CAST(CASE WHEN " + string.Join(" OR ", condiciones) + " THEN 1 ELSE 0 END AS BIT)";

        // A zero or NULL ImporteMXN falls back to Monto, so a payment recorded only in Monto still
        // shows its amount.
        string importeSinAplicaciones = s.Pagos.Contains("ImporteMXN")
            ? "COALESCE(NULLIF(p.ImporteMXN, 0), p.Monto)" : "p.Monto";

        using var cmd = new SqlCommand { Connection = cnn, Transaction = trx };
        string idsSql = ParametrosIds(cmd, ids);
        cmd.Parameters.Add(new SqlParameter("@conceptoContado", SqlDbType.NVarChar, 50) { Value = "PagoContado" });

        var union = new List<string>();

        if (conAplicaciones)
        {
            // Without a TipoDocumento column every aplicación whose IdDocumento matches is taken
            // as a purchase aplicación.
            string filtroTipo = s.AplicacionConTipo ? "a.TipoDocumento = N'COMPRA' AND " : string.Empty;
            union.Add($@"
SELECT a.IdDocumento AS IdCompra, {forma} AS Forma, {fecha} AS Fecha, CAST(a.ImporteAplicado AS DECIMAL(18,4)) AS Importe,
       {cancelado} AS Cancelado, {conCompra} AS ConLaCompra
FROM dbo.PagosProveedoresAplicaciones a
INNER JOIN dbo.PagosProveedores p ON p.IdPagoProveedor = a.IdPagoProveedor{joinForma}
WHERE {filtroTipo}a.IdDocumento IN ({idsSql})");
        }

        if (sinAplicaciones)
        {
            // Payments pointing at the purchase directly — never one that has aplicaciones too
            // (counted there).
            string seguroContraDoble = conAplicaciones
                ? " AND NOT EXISTS (SELECT 1 FROM dbo.PagosProveedoresAplicaciones a2 WHERE a2.IdPagoProveedor = p.IdPagoProveedor)"
                : string.Empty;
            union.Add($@"
SELECT p.IdCompra AS IdCompra, {forma} AS Forma, {fecha} AS Fecha, CAST({importeSinAplicaciones} AS DECIMAL(18,4)) AS Importe,
       {cancelado} AS Cancelado, {conCompra} AS ConLaCompra
FROM dbo.PagosProveedores p{joinForma}
WHERE p.IdCompra IN ({idsSql}){seguroContraDoble}");
        }

        // Both SELECTs share the same id parameters; at least one branch is always present because
        // of the early return above.
        cmd.CommandText = string.Join("\nUNION ALL", union);

        using var rdr = cmd.ExecuteReader();
        while (rdr.Read())
        {
            if (rdr.IsDBNull(0))
                continue;
            int id = Convert.ToInt32(rdr.GetValue(0));
            if (!salida.TryGetValue(id, out var lista))
                salida[id] = lista = new List<PagoDeCompra>();

            lista.Add(new PagoDeCompra(
                Forma: rdr.IsDBNull(1) ? string.Empty : rdr.GetString(1),
                Fecha: rdr.IsDBNull(2) ? DateTime.MinValue : rdr.GetDateTime(2),
                Importe: rdr.IsDBNull(3) ? 0m : rdr.GetDecimal(3),
                Cancelado: !rdr.IsDBNull(4) && rdr.GetBoolean(4),
                ConLaCompra: !rdr.IsDBNull(5) && rdr.GetBoolean(5)));
        }
        return salida;
    }

    /// <summary>
    /// Which of the purchases carry credit-note applications or other credits in the supplier
    /// ledger. One query per source, not one per row.
    /// </summary>
    private static HashSet<int> LeerOtrosAbonos(SqlConnection cnn, SqlTransaction trx, Esquema s, List<int> ids)
    {
        var salida = new HashSet<int>();

        if (s.HayCreditoDevolucion)
        {
            using var cmd = new SqlCommand { Connection = cnn, Transaction = trx };
            string idsSql = ParametrosIds(cmd, ids);
            cmd.Parameters.Add(new SqlParameter("@tipoCompra", SqlDbType.NVarChar, 20) { Value = "COMPRA" });
            // A purchase only counts when its applied credit notes add up to more than zero, so
            // zero or cancelling entries are ignored.
            cmd.CommandText = @"
SELECT a.IdDocumento
FROM dbo.DevolucionProveedorAplicaciones a
WHERE a.IdDocumento IN (" + idsSql + @") AND a.TipoDocumento = @tipoCompra
GROUP BY a.IdDocumento
HAVING ISNULL(SUM(a.ImporteAplicado), 0) > 0";
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
                if (!rdr.IsDBNull(0))
                    salida.Add(Convert.ToInt32(rdr.GetValue(0)));
        }

        // Ledger credits other than payments, cash payments and cancellation reversals.
        if (!s.LibroConCompra)
            return salida;

        // These three concepts are payments or reversals, not credits, so an Abono with any of
        // them does not mark the purchase as having other credits.
        const string conceptosNoAbono = "@cPago, @cContado, @cCancel";
        using var cmd2 = new SqlCommand { Connection = cnn, Transaction = trx };
        string idsSql2 = ParametrosIds(cmd2, ids);
        // A ledger without an Activo column treats every movement as active, and a NULL Activo
        // counts as active too.
        string activo = s.Libro.Contains("Activo") ? " AND ISNULL(m.Activo, 1) = 1" : string.Empty;
        cmd2.Parameters.Add(new SqlParameter("@cPago", SqlDbType.NVarChar, 50) { Value = "Pago" });
        cmd2.Parameters.Add(new SqlParameter("@cContado", SqlDbType.NVarChar, 50) { Value = "PagoContado" });
        cmd2.Parameters.Add(new SqlParameter("@cCancel", SqlDbType.NVarChar, 50) { Value = "CancelacionCompra" });
        cmd2.CommandText = $@"
SELECT DISTINCT m.IdCompra
FROM dbo.MovimientosProveedores m
WHERE m.IdCompra IN ({idsSql2}) AND m.TipoMovimiento = N'Abono'{activo}
  AND m.Concepto IS NOT NULL AND m.Concepto NOT IN ({conceptosNoAbono})";

        using var rdr2 = cmd2.ExecuteReader();
        while (rdr2.Read())
            if (!rdr2.IsDBNull(0))
                salida.Add(Convert.ToInt32(rdr2.GetValue(0)));

        return salida;
    }

    /// <summary>Adds @id0, @id1, … to <paramref name="cmd"/> and returns the IN-list text.</summary>
    private static string ParametrosIds(SqlCommand cmd, List<int> ids)
    {
        // For ids [7, 9] this adds @id0=7 and @id1=9 and returns "@id0, @id1".
        var nombres = new System.Text.StringBuilder();
        for (int i = 0; i < ids.Count; i++)
        {
            if (i > 0)
                nombres.Append(", ");
            nombres.Append("@id").Append(i);
            cmd.Parameters.Add(new SqlParameter("@id" + i, SqlDbType.Int) { Value = ids[i] });
        }
        return nombres.ToString();
    }

    // ------------------------------------------------------------------ esquema

    private sealed class Esquema
    {
        public readonly HashSet<string> Compras, Pagos, Aplicaciones, Libro, Formas, CreditoDevolucion;
        public readonly string NombreForma;

        public Esquema(SqlConnection cnn, SqlTransaction trx)
        {
            Compras = Columnas(cnn, trx, "dbo.Compras");
            Pagos = Columnas(cnn, trx, "dbo.PagosProveedores");
            Aplicaciones = Columnas(cnn, trx, "dbo.PagosProveedoresAplicaciones");
            Libro = Columnas(cnn, trx, "dbo.MovimientosProveedores");
            Formas = Columnas(cnn, trx, "dbo.FormasPago");
            CreditoDevolucion = Columnas(cnn, trx, "dbo.DevolucionProveedorAplicaciones");
            // Nombre wins over Descripcion when both exist; without IdFormaPago neither is usable
            // and methods are not named.
            NombreForma = !Formas.Contains("IdFormaPago") ? null
                : Formas.Contains("Nombre") ? "Nombre" : Formas.Contains("Descripcion") ? "Descripcion" : null;
        }

        public bool HayCompras => Compras.Contains("IdCompra");
        public bool HayAplicaciones => Pagos.Contains("IdPagoProveedor") && Pagos.Contains("Monto")
                                       && Aplicaciones.Contains("IdPagoProveedor") && Aplicaciones.Contains("IdDocumento")
                                       && Aplicaciones.Contains("ImporteAplicado");
        public bool AplicacionConTipo => Aplicaciones.Contains("TipoDocumento");
        public bool LibroConPago => Libro.Contains("IdPagoProveedor") && Libro.Contains("Concepto");
        public bool LibroConCompra => Libro.Contains("IdCompra") && Libro.Contains("TipoMovimiento") && Libro.Contains("Concepto");
        public bool HayCreditoDevolucion => CreditoDevolucion.Contains("TipoDocumento") && CreditoDevolucion.Contains("IdDocumento")
                                            && CreditoDevolucion.Contains("ImporteAplicado");

        private static HashSet<string> Columnas(SqlConnection cnn, SqlTransaction trx, string tabla)
        {
            // Case-insensitive so checks like Contains("Monto") match however the column was
            // declared.
            var salida = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var cmd = new SqlCommand(
                "SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(@t)", cnn, trx);
            cmd.Parameters.AddWithValue("@t", tabla);
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
                salida.Add(rdr.GetString(0));
            return salida;
        }
    }
}
