using Microsoft.Data.SqlClient;
using IxriZo.Core.Cobranza;
using IxriZo.Helpers;

namespace IxriZo.Cobranza;

/// <summary>
/// Reparación de la cesión de factura: documentos cuya deuda quedó repartida entre el comprador de la
/// venta y el receptor de la factura.
///
/// Toda la lógica de cambio está en <see cref="CesionFacturaService"/>; aquí solo se DETECTA y se ACOTA.
/// </summary>
internal static class CesionFacturaReparador
{
    internal sealed class Caso
    {
        /// <summary>Documento FACTURA que se transfirió.</summary>
        public int IdFactura { get; init; }

        /// <summary>Venta a la que ese documento hace referencia.</summary>
        public int IdVenta { get; init; }

        /// <summary>Comprador real: el titular de la venta.</summary>
        public int IdComprador { get; init; }

        /// <summary>Tercero a cuyo nombre se emitió la factura.</summary>
        public int IdReceptor { get; init; }

        /// <summary>Neto que quedó cargado al COMPRADOR en este documento. Positivo = cargado;
        /// negativo = abonado.</summary>
        public decimal NetoComprador { get; init; }

        /// <summary>Mismo neto al RECEPTOR.</summary>
        public decimal NetoReceptor { get; init; }

        /// <summary>Suma de los netos del comprador y del receptor.</summary>
        public decimal NetoDocumento => NetoComprador + NetoReceptor;

        /// <summary>Deudor propuesto (por defecto el comprador). Puede cambiarse antes de aplicar.</summary>
        public CesionDeudaPlan.Deudor Propuesta { get; set; } = CesionDeudaPlan.Deudor.ClienteDeLaVenta;

        /// <summary>A quién se le quita el saldo del documento y a quién se le pasa.</summary>
        public string Efecto
        {
            get
            {
                // When the buyer is proposed, the receiver is the one whose share moves away, so
                // every pick below is mirrored; with the receiver proposed, the buyer's share
                // moves instead.
                bool aQuien = Propuesta == CesionDeudaPlan.Deudor.ClienteDeLaVenta;
                int deudor = aQuien ? IdReceptor : IdComprador;
                string quienDeudor = aQuien ? Receptor : Comprador;
                string quienSale = aQuien ? Comprador : Receptor;
                // Example: NetoReceptor = 150.00 with the buyer proposed gives "150.00 of debt"
                // removed from the receiver and charged to the buyer; -150.00 reads as a credit
                // balance instead.
                decimal neto = aQuien ? NetoReceptor : NetoComprador;
                // Rounding to cents treats leftovers below half a cent as nothing split. A missing
                // id on the losing side also means no change.
                if (deudor <= 0 || Math.Round(neto, 2) == 0) return "sin cambios: no hay nada repartido";
                var monto = Math.Abs(Math.Round(neto, 2));
                return neto < 0
                    ? $"a {quienDeudor} se le quitan ${monto:N2} de saldo a favor; a {quienSale} se le abonan ${monto:N2}"
                    : $"a {quienDeudor} se le quitan ${monto:N2} de deuda; a {quienSale} se le cargan ${monto:N2}";
            }
        }

        public string Documento { get; init; } = string.Empty;
        public string FolioTicket { get; init; } = string.Empty;
        public string Comprador { get; init; } = string.Empty;
        public string Receptor { get; init; } = string.Empty;

        /// <summary>Deudor capturado en la factura (0 si no hay).</summary>
        public int DeudorCapturado { get; init; }
    }

    /// <summary>Busca las facturas cuyo cliente difiere del comprador de su venta y que tienen
    /// movimientos del receptor sobre esa venta; de ellas devuelve las que tienen algún neto
    /// distinto de cero para el comprador o el receptor.</summary>
    internal static List<Caso> Detectar(int topeFilas = 500)
    {
        var lista = new List<Caso>();
        using (var cnn = SqlConnectionFactory.OpenNew("Detectar"))
        {
            // Without a resolvable movements table there is nothing to compare against, so no
            // cases are reported.
            var tabla = CesionFacturaService.ResolverTablaMovimientos(cnn);
            if (tabla == null) return lista;

            bool colIdVenta = Columna(cnn, "Facturas", "IdVenta");
            // Sin IdVenta el documento puede traer su origen.
            bool colOrigenDoc = Columna(cnn, "Facturas", "DocumentoOrigenId")
                             && Columna(cnn, "Facturas", "TipoDocumentoOrigen");
            bool colDeudorCap = Columna(cnn, "Facturas", "IdClienteDeudor");
            bool colMovActivo = Columna(cnn, tabla, "Activo");
            bool colFolio = Columna(cnn, "Ventas", "Folio");

            // La venta de cada documento: la del encabezado, la de su origen, o la única de su lista.
            var partes = new List<string>();
            if (colIdVenta)    partes.Add("NULLIF(f.IdVenta, 0)");
            if (colOrigenDoc) partes.Add("CASE WHEN UPPER(ISNULL(f.TipoDocumentoOrigen,'')) = 'VENTA' THEN NULLIF(f.DocumentoOrigenId, 0) END");
            // The link table only gives a sale when the invoice has exactly one linked sale. With
            // several links the subquery yields NULL, so that source is ignored.
            if (Tabla(cnn, "FacturasVentas")) partes.Add(
                "(SELECT CASE WHEN COUNT(*) = 1 THEN MIN(fv.IdVenta) END "
                + "FROM dbo.FacturasVentas fv WHERE fv.IdFactura = f.IdFactura)");
            // With no column or table able to name the sale, nothing can be matched, so the result
            // is empty rather than a query with an empty COALESCE.
            if (partes.Count == 0) return lista;
            // COALESCE takes the first non-null source in the order added: header IdVenta, then a
            // 'VENTA' origin, then the link table. A zero in either column counts as absent
            // through NULLIF.
            var ventaDelDoc = "COALESCE(" + string.Join(", ", partes) + ")";

            // A NULL Activo counts as active, so older rows without the flag still qualify.
            var filtroActivo = colMovActivo ? "AND ISNULL(m.Activo, 1) = 1" : string.Empty;

            var sql = $@"
SELECT TOP {topeFilas}
       f.IdFactura,
       LTRIM(RTRIM(ISNULL(f.Serie,'') + ISNULL(CAST(f.Folio AS NVARCHAR(30)),''))) AS Documento,
       v.IdVenta,
       {(colFolio ? "ISNULL(CAST(v.Folio AS NVARCHAR(30)),'')" : "''")} AS FolioTicket,
       ISNULL(v.IdCliente, 0)  AS IdComprador,
       ISNULL(cv.Nombre, '')   AS Comprador,
       ISNULL(f.IdCliente, 0)  AS IdReceptor,
       ISNULL(cf.Nombre, '')   AS Receptor,
       {(colDeudorCap ? "ISNULL(f.IdClienteDeudor, 0)" : "0")} AS DeudorCapturado
FROM dbo.Facturas f
CROSS APPLY (SELECT {ventaDelDoc} AS IdVenta) x
INNER JOIN dbo.Ventas v   ON v.IdVenta = x.IdVenta
LEFT  JOIN dbo.Clientes cv ON cv.IdCliente = v.IdCliente
LEFT  JOIN dbo.Clientes cf ON cf.IdCliente = f.IdCliente
WHERE ISNULL(f.IdCliente, 0) <> ISNULL(v.IdCliente, 0)
  AND ISNULL(f.IdCliente, 0) > 0
  AND ISNULL(v.IdCliente, 0) > 0
  AND EXISTS (SELECT 1 FROM dbo.[{tabla}] m
              WHERE m.IdVenta = v.IdVenta
                AND m.IdCliente = f.IdCliente
                {filtroActivo})
ORDER BY f.IdFactura DESC";

            using (var cmd = new SqlCommand(sql, cnn) { CommandTimeout = 120 })
            using (var dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    lista.Add(new Caso
                    {
                        IdFactura = Convert.ToInt32(dr["IdFactura"]),
                        Documento = dr["Documento"]?.ToString() ?? string.Empty,
                        IdVenta   = Convert.ToInt32(dr["IdVenta"]),
                        FolioTicket = dr["FolioTicket"]?.ToString() ?? string.Empty,
                        IdComprador = Convert.ToInt32(dr["IdComprador"]),
                        Comprador   = dr["Comprador"]?.ToString() ?? string.Empty,
                        IdReceptor  = Convert.ToInt32(dr["IdReceptor"]),
                        Receptor    = dr["Receptor"]?.ToString() ?? string.Empty,
                        DeudorCapturado = Convert.ToInt32(dr["DeudorCapturado"]),
                    });
                }
            }

            // Se calcula el neto de cada lado; quedan fuera los documentos sin nada repartido.
            var casos = new List<Caso>(lista.Count);
            // Nets are computed after the reader is closed because the same connection is reused.
            // SqlClient rejects a second command while a reader is open unless multiple active
            // result sets are enabled.
            foreach (var c in lista)
            {
                var enComprador = CesionFacturaService.NetoDeClienteEnDocumento(c.IdVenta, c.IdComprador, cnn);
                var enReceptor  = CesionFacturaService.NetoDeClienteEnDocumento(c.IdVenta, c.IdReceptor, cnn);
                // A case is dropped only when both sides round to zero. One non-zero side is
                // enough to keep it.
                if (Math.Round(enReceptor, 2) == 0 && Math.Round(enComprador, 2) == 0) continue;

                casos.Add(new Caso
                {
                    IdFactura = c.IdFactura, Documento = c.Documento, IdVenta = c.IdVenta,
                    FolioTicket = c.FolioTicket, IdComprador = c.IdComprador, Comprador = c.Comprador,
                    IdReceptor = c.IdReceptor, Receptor = c.Receptor, DeudorCapturado = c.DeudorCapturado,
                    NetoComprador = enComprador, NetoReceptor = enReceptor,
                    // Por defecto el comprador; el receptor solo si fue el deudor capturado.
                    Propuesta = c.DeudorCapturado > 0 && c.DeudorCapturado == c.IdReceptor
                        ? CesionDeudaPlan.Deudor.ReceptorDeLaFactura
                        : CesionDeudaPlan.Deudor.ClienteDeLaVenta,
                });
            }
            return casos;
        }
    }

    /// <summary>Aplica la regularización a cada caso, aislando los fallos por documento para que
    /// uno no aborte el resto. Devuelve (corregidos, con error, detalle por documento).</summary>
    internal static (int ok, int errores, List<string> detalle) Aplicar(IEnumerable<Caso> casos, int? idUsuario)
    {
        int ok = 0, err = 0;
        var det = new List<string>();
        foreach (var c in casos)
        {
            try
            {
                // Each case gets its own connection and transaction, so a failure rolls back only
                // that document and earlier commits stay.
                using var cnn = SqlConnectionFactory.OpenNew("Aplicar");
                using var tx = cnn.BeginTransaction();
                try
                {
                    var r = CesionFacturaService.Regularizar(c.IdFactura, c.Propuesta, idUsuario, tx);
                    tx.Commit();
                    // The transaction is committed even when no entries were produced, but only
                    // cases with at least one entry count as corrected. The detail line is added
                    // either way.
                    if (r.Asientos > 0) ok++;
                    det.Add($"Factura {c.Documento}: {r.Detalle}");
                }
                catch
                {
                    // A rollback failure is swallowed so the original exception is the one
                    // rethrown and logged.
                    try { tx.Rollback(); } catch { }
                    throw;
                }
            }
            catch (Exception ex)
            {
                // The error count and the detail line use the shown document number, while the log
                // carries IdFactura so the row can be traced.
                err++;
                det.Add($"Factura {c.Documento}: NO se pudo regularizar — {ex.Message}");
                AppLogger.Error($"[CesionFacturaReparador] Factura {c.IdFactura} no se pudo regularizar.", ex);
            }
        }
        return (ok, err, det);
    }

    // ── Esquema ──
    private static bool Tabla(SqlConnection cnn, string tabla)
    {
        // OBJECT_ID with type 'U' matches only user tables, so a view with that name reports as
        // absent.
        using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@o,'U') IS NULL THEN 0 ELSE 1 END", cnn);
        cmd.Parameters.AddWithValue("@o", "dbo." + tabla);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    /// <summary>
    /// COL_LENGTH returns NULL when either the table or the column is missing, so both cases read
    /// as false.
    /// </summary>
    private static bool Columna(SqlConnection cnn, string tabla, string columna)
    {
        using var cmd = new SqlCommand(
            "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        cmd.Parameters.AddWithValue("@c", columna);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }
}
