namespace IxriZo.Cobranza;

using Microsoft.Data.SqlClient;
using IxriZo.Core.Cobranza;
using IxriZo.Clientes;

/// <summary>
/// La cesión de deuda vista desde el documento: qué cliente responde por una factura.
///
/// Todo se escribe en la transacción que se recibe: la marca del documento y los asientos
/// salen juntos o no sale ninguno.
/// </summary>
internal static class CesionFacturaService
{
    /// <summary>
    /// Los datos que la cesión necesita del documento, resueltos contra su
    /// venta cuando la posee.
    /// </summary>
    internal readonly struct Partes
    {
        public Partes(
            int idFactura,
            int idReceptor,
            int idVenta,
            int idClienteVenta,
            int clienteConLaDeuda,
            int? deudorCapturado,
            decimal saldoVivo,
            decimal yaCedido)
        {
            IdFactura            = idFactura;
            IdReceptor           = idReceptor;
            IdVenta              = idVenta;
            IdClienteVenta       = idClienteVenta;
            ClienteConLaDeuda    = clienteConLaDeuda;
            DeudorCapturado      = deudorCapturado;
            SaldoVivo            = saldoVivo;
            YaCedido             = yaCedido;
        }

        public int  IdFactura         { get; }

        /// <summary>El cliente de la factura (Facturas.IdCliente).</summary>
        public int  IdReceptor        { get; }
        public int  IdVenta           { get; }

        /// <summary>El cliente de la venta (Ventas.IdCliente).</summary>
        public int  IdClienteVenta    { get; }

        /// <summary>El único cliente con saldo positivo en la venta; cero si no hay ninguno o hay varios.</summary>
        public int  ClienteConLaDeuda { get; }

        /// <summary>La marca Facturas.IdClienteDeudor; nula si la columna no existe o no tiene valor.</summary>
        public int? DeudorCapturado   { get; }
        public decimal SaldoVivo      { get; }
        public decimal YaCedido       { get; }

        /// <summary>
        /// Only true when both clients are known and they differ; a zero on either side means the
        /// receptor is not treated as someone else.
        /// </summary>
        public bool ReceptorEsOtro =>
            IdClienteVenta > 0 && IdReceptor > 0 && IdClienteVenta != IdReceptor;

        /// <summary>
        /// A quién se le cobraba antes de la cesión: el cliente de la venta si ya hay algo
        /// cedido; si no, el cliente con la deuda o, a falta de él, el cliente de la venta.
        /// </summary>
        public int DeudorAnterior
        {
            get
            {
                // Once something is already ceded, the sale's client is taken as the original
                // debtor, because the client that now holds the balance may be the one it was
                // ceded to.
                if (YaCedido > 0m && IdClienteVenta > 0) return IdClienteVenta;
                return ClienteConLaDeuda > 0 ? ClienteConLaDeuda : IdClienteVenta;
            }
        }

        /// <summary>La marca que corresponde a la factura.</summary>
        public int Deudor => DeudorCapturado switch
        {
            int d when d > 0 => d,
            _                => ClienteConLaDeuda > 0 ? ClienteConLaDeuda : IdReceptor,
        };
    }

    /// <summary>
    /// Se resuelve dentro de la misma transacción que va a escribir: lo que se planea con
    /// una foto vieja es justo la cesión a medias que esto viene a evitar.
    /// </summary>
    internal static Partes Resolver(int idFactura, SqlConnection cnn, SqlTransaction? trx)
    {
        // A non-positive id gets all-zero parts without touching the database. Every later step
        // treats zeros as "unknown", so nothing gets written.
        if (idFactura <= 0) return new Partes(0, 0, 0, 0, 0, null, 0m, 0m);

        // Columns are probed one by one so the same query works on databases where these columns
        // are missing. A missing column is read as 0 or NULL rather than failing.
        bool tieneDeudor = ColumnaExiste("Facturas", "IdClienteDeudor", cnn, trx);
        bool tieneIdVenta = ColumnaExiste("Facturas", "IdVenta", cnn, trx);
        // Hay facturas que guardan la venta en DocumentoOrigenId/TipoDocumentoOrigen
        // y dejan IdVenta en NULL.
        bool tieneDocOrigen = ColumnaExiste("Facturas", "DocumentoOrigenId", cnn, trx)
                              && ColumnaExiste("Facturas", "TipoDocumentoOrigen", cnn, trx);
        int  idReceptor = 0;
        int  idVenta = 0;
        int? capturado = null;

        string sql = $@"SELECT TOP 1 ISNULL(IdCliente,0),
                          {(tieneIdVenta  ? "ISNULL(IdVenta,0)" : "0")},
                          {(tieneDocOrigen ? "CASE WHEN UPPER(ISNULL(TipoDocumentoOrigen,'')) = 'VENTA' THEN ISNULL(DocumentoOrigenId,0) ELSE 0 END" : "0")},
                          {(tieneDeudor   ? "IdClienteDeudor" : "CAST(NULL AS INT)")}
                   FROM dbo.Facturas WHERE IdFactura = @IdFactura";

        using (var cmd = new SqlCommand(sql, cnn, trx))
        {
            cmd.Parameters.AddWithValue("@IdFactura", idFactura);
            using var dr = cmd.ExecuteReader();
            if (dr.Read())
            {
                int    d    = Convert.ToInt32(dr[0]);
                int    v    = Convert.ToInt32(dr[1]);
                int    orig = Convert.ToInt32(dr[2]);
                idReceptor = d;
                // An explicit IdVenta wins. The origin document is only used when IdVenta is zero,
                // and it only counts when its type is 'VENTA'.
                if (v <= 0) v = orig;  // la venta del documento de origen
                idVenta = v;
                if (!dr.IsDBNull(3)) capturado = Convert.ToInt32(dr[3]);
            }
        }

        // The bridge table is consulted only as a last resort. It yields a sale only when exactly
        // one row links the invoice; zero or several links give 0.
        if (idVenta <= 0 && TablaExiste("FacturasVentas", cnn, trx))
        {
            const string sqlBridge = @"
SELECT CASE WHEN COUNT(*) = 1 THEN MIN(IdVenta) ELSE 0 END
FROM dbo.FacturasVentas WHERE IdFactura = @IdFactura";
            using var cmd = new SqlCommand(sqlBridge, cnn, trx);
            cmd.Parameters.AddWithValue("@IdFactura", idFactura);
            // Convert.ToInt32 of a DBNull would throw, but this query always returns a value.
            idVenta = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }

        // El cliente de la venta.
        int idClienteVenta = 0;
        if (idVenta > 0)
        {
            const string sqlVenta = "SELECT TOP 1 ISNULL(IdCliente,0) FROM dbo.Ventas WHERE IdVenta = @IdVenta";
            using var cmd = new SqlCommand(sqlVenta, cnn, trx);
            cmd.Parameters.AddWithValue("@IdVenta", idVenta);
            idClienteVenta = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }

        decimal saldoVivo = 0m;
        int idCliente    = 0;
        if (idVenta > 0)
        {
            var (saldo, cliente)  = LeerDeudaDelDocumento(idVenta, cnn, trx);
            saldoVivo             = saldo;
            idCliente             = cliente;
        }

        // The already-ceded amount is read against the invoice's own client. The invoice id is
        // part of the reference, so entries from other invoices don't count.
        decimal yaCedido = idReceptor > 0
            ? CesionVivaDelReceptor(idFactura, idReceptor, cnn, trx) : 0m;

        return new Partes(idFactura, idReceptor, idVenta, idClienteVenta, idCliente, capturado, saldoVivo, yaCedido);
    }

    /// <summary>
    /// El saldo vivo de la venta y el único cliente con saldo positivo en ella
    /// (cero si no hay ninguno o hay más de uno).
    /// </summary>
    internal static (decimal Saldo, int IdCliente) LeerDeudaDelDocumento(int idVenta, SqlConnection cnn, SqlTransaction? trx)
    {
        // If there is no ledger table, the result is (0, 0), which means no balance and no single
        // debtor.
        string? tabla = ResolverTablaMovimientos(cnn, trx);
        if (tabla is null || idVenta <= 0) return (0m, 0);

        bool tieneConcepto = ColumnaExiste(tabla, "Concepto", cnn, trx);
        bool tieneActivo   = ColumnaExiste(tabla, "Activo",   cnn, trx);

        string sql = $@"
SELECT ISNULL(IdCliente, 0)                              AS IdCliente,
       {(tieneConcepto ? "ISNULL(Concepto, '')" : "''")} AS Concepto,
       ISNULL(TipoMovimiento, '')                        AS TipoMovimiento,
       ISNULL(Monto, 0)                                  AS Monto
FROM dbo.[{tabla}]
WHERE IdVenta = @IdVenta
  {(tieneActivo ? "AND ISNULL(Activo, 1) = 1" : string.Empty)}";

        decimal saldo = 0m;
        var porCliente = new Dictionary<int, decimal>();
        using (var lectura = new SqlCommand(sql, cnn, trx))
        {
            lectura.Parameters.AddWithValue("@IdVenta", idVenta);
            using var dr = lectura.ExecuteReader();
            while (dr.Read())
            {
                int idCliente   = dr["IdCliente"] == DBNull.Value ? 0 : Convert.ToInt32(dr["IdCliente"]);
                string concepto = dr["Concepto"]?.ToString() ?? string.Empty;
                string tipoMov  = dr["TipoMovimiento"]?.ToString() ?? string.Empty;
                decimal monto   = dr["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(dr["Monto"]);

                // A blank concept is inferred from the movement type. 'Abono' counts as a payment
                // and anything else as a sale, so untagged rows still carry a sign.
                if (string.IsNullOrWhiteSpace(concepto))
                    concepto = string.Equals(tipoMov, "Abono", StringComparison.OrdinalIgnoreCase) ? "Pago" : "Venta";

                decimal signo;
                switch (CobranzaSaldoCalculo.Clasificar(concepto))
                {
                    case CobranzaSaldoCalculo.Naturaleza.Cargo:   signo = 1m;  break;
                    case CobranzaSaldoCalculo.Naturaleza.Abono:  signo = -1m; break;
                    // Concepts that neither add nor subtract are skipped entirely. They affect
                    // neither the total nor any client's share.
                    default: continue;
                }

                saldo += signo * monto;
                // Rows with no client still count toward the sale's total balance, but are not
                // attributed to anyone.
                if (idCliente > 0)
                    porCliente[idCliente] = (porCliente.TryGetValue(idCliente, out var previo) ? previo : 0m) + signo * monto;
            }
        }

        // Only one client may have a positive net. Example: client 4 at +300 and client 9 at −300
        // gives 4; clients 4 and 9 both at +150 gives 0, because a second positive cancels the
        // pick.
        int conDeuda = 0;
        foreach (var par in porCliente)
        {
            if (par.Value <= 0m) continue;
            if (conDeuda > 0) { conDeuda = 0; break; }
            conDeuda = par.Key;
        }
        return (saldo, conDeuda);
    }

    /// <summary>
    /// Lo que el receptor tiene vivo bajo la referencia de cesión de esta factura:
    /// los cargos menos los abonos.
    /// </summary>
    internal static decimal CesionVivaDelReceptor(int idFactura, int idReceptor, SqlConnection cnn, SqlTransaction? trx)
    {
        string? tabla = ResolverTablaMovimientos(cnn, trx);
        if (tabla is null || idFactura <= 0 || idReceptor <= 0) return 0m;
        if (!ColumnaExiste(tabla, "Referencia", cnn, trx)) return 0m;

        bool tieneActivo = ColumnaExiste(tabla, "Activo", cnn, trx);

        // Here the sign comes only from TipoMovimiento: 'Abono' subtracts and everything else
        // adds. The comparison is exact, unlike the case-insensitive check used elsewhere.
        // Trimming the reference lets padded values still match.
        string sql = @"
SELECT ISNULL(SUM(CASE WHEN ISNULL(TipoMovimiento,'') = 'Abono' THEN -ISNULL(Monto,0) ELSE ISNULL(Monto,0) END), 0)
FROM dbo.[" + tabla + @"]
WHERE IdCliente = @IdCliente
  AND LTRIM(RTRIM(ISNULL(Referencia,''))) = @Referencia
  " + (tieneActivo ? "AND ISNULL(Activo, 1) = 1" : string.Empty);

        using var cmd = new SqlCommand(sql, cnn, trx);
        cmd.Parameters.AddWithValue("@IdCliente", idReceptor);
        cmd.Parameters.AddWithValue("@Referencia", CesionDeudaPlan.ReferenciaDe(idFactura));
        object? valor = cmd.ExecuteScalar();
        return valor is null || valor == DBNull.Value ? 0m : Convert.ToDecimal(valor);
    }

    /// <summary>
    /// Cede la deuda del documento: marca la factura con su nuevo deudor y escribe
    /// los asientos que el plan calcula con el libro leído dentro de la transacción.
    /// </summary>
    internal static Resultado Aplicar(int idFactura, CesionDeudaPlan.Deudor deudor, int? idUsuario, SqlTransaction trx)
    {
        // A transaction with no connection is rejected. All reads and writes must share one
        // transaction so the mark and the entries commit together.
        if (trx?.Connection is null) throw new ArgumentNullException(nameof(trx));
        var cnn = trx.Connection;

        Partes p = Resolver(idFactura, cnn, trx);

        // For Zaltanex the invoice's client becomes the debtor. Otherwise the previous debtor is
        // kept, falling back to the invoice's client when it is unknown.
        int receptorNuevo = deudor == CesionDeudaPlan.Deudor.ReceptorDeLaFactura ? p.IdReceptor : (p.DeudorAnterior > 0 ? p.DeudorAnterior : p.IdReceptor);
        // The mark is written before the plan and is kept even if the plan produces no entries.
        GuardarDeudor(idFactura, receptorNuevo, cnn, trx);
        var planAplicar = CesionDeudaPlan.Planear(
            idFactura, p.DeudorAnterior, p.IdReceptor, p.SaldoVivo, p.YaCedido,
            deudor, CesionDeudaPlan.Operacion.Ceder);

        return Escribir(
            planAplicar,
            p.IdVenta, idUsuario, trx,
            DescribirOmisiones(planAplicar));
    }

    /// <summary>
    /// Devuelve la deuda del documento a quien la tenía antes de la cesión; la marca
    /// solo se mueve si el plan escribió asientos.
    /// </summary>
    internal static Resultado Revertir(int idFactura, int? idUsuario, SqlTransaction trx)
    {
        if (trx?.Connection is null) throw new ArgumentNullException(nameof(trx));
        var cnn = trx.Connection;

        Partes p = Resolver(idFactura, cnn, trx);

        var planRev = CesionDeudaPlan.Planear(
            idFactura, p.DeudorAnterior, p.IdReceptor, p.SaldoVivo, p.YaCedido,
            CesionDeudaPlan.Deudor.ReceptorDeLaFactura, CesionDeudaPlan.Operacion.Revertir);

        var res = Escribir(
            planRev,
            p.IdVenta, idUsuario, trx,
            DescribirOmisiones(planRev));

        // Reverting moves the mark only when entries were actually written and a previous debtor
        // is known. Otherwise the invoice keeps its current mark.
        if (planRev.Asientos.Count > 0 && p.DeudorAnterior > 0)
            GuardarDeudor(idFactura, p.DeudorAnterior, cnn, trx);

        return res;
    }

    /// <summary>
    /// El neto que un cliente acumula sobre un documento: suman los conceptos de cargo
    /// y restan los de abono; los demás no cuentan.
    /// </summary>
    internal static decimal NetoDeClienteEnDocumento(int idVenta, int idCliente, SqlConnection cnn, SqlTransaction? trx = null)
    {
        string? tabla = ResolverTablaMovimientos(cnn, trx);
        if (tabla is null || idVenta <= 0 || idCliente <= 0) return 0m;

        bool tieneConcepto = ColumnaExiste(tabla, "Concepto", cnn, trx);
        bool tieneActivo   = ColumnaExiste(tabla, "Activo",   cnn, trx);

        string sql = $@"
SELECT {(tieneConcepto ? "ISNULL(Concepto, '')" : "''")} AS Concepto,
       ISNULL(TipoMovimiento, '')                        AS TipoMovimiento,
       ISNULL(Monto, 0)                                  AS Monto
FROM dbo.[{tabla}]
WHERE IdVenta = @IdVenta
  AND IdCliente = @IdCliente
  {(tieneActivo ? "AND ISNULL(Activo, 1) = 1" : string.Empty)}";

        decimal neto = 0m;
        using (var lectura = new SqlCommand(sql, cnn, trx))
        {
            lectura.Parameters.AddWithValue("@IdVenta", idVenta);
            lectura.Parameters.AddWithValue("@IdCliente", idCliente);
            using var dr = lectura.ExecuteReader();
            while (dr.Read())
            {
                string concepto = dr["Concepto"]?.ToString() ?? string.Empty;
                string tipoMov  = dr["TipoMovimiento"]?.ToString() ?? string.Empty;
                decimal monto   = dr["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(dr["Monto"]);

                if (string.IsNullOrWhiteSpace(concepto))
                    concepto = string.Equals(tipoMov, "Abono", StringComparison.OrdinalIgnoreCase) ? "Pago" : "Venta";

                switch (CobranzaSaldoCalculo.Clasificar(concepto))
                {
                    case CobranzaSaldoCalculo.Naturaleza.Cargo:   neto += monto; break;
                    case CobranzaSaldoCalculo.Naturaleza.Abono:  neto -= monto; break;
                    default: break;
                }
            }
        }
        return neto;
    }

    /// <summary>
    /// Pasa a un cliente lo que su contraparte acumula sobre el documento, según el neto
    /// de la contraparte, y deja la factura marcada con ese cliente.
    /// </summary>
    internal static Resultado Regularizar(int idFactura, CesionDeudaPlan.Deudor deudor, int? idUsuario, SqlTransaction trx)
    {
        if (trx?.Connection is null) throw new ArgumentNullException(nameof(trx));
        var cnn = trx.Connection;

        Partes p = Resolver(idFactura, cnn, trx);
        // Client and counterparty swap roles depending on the debtor: Zaltanex pulls from the
        // sale's client toward the invoice's client, and the other option does the reverse.
        int cliente    = deudor == CesionDeudaPlan.Deudor.ReceptorDeLaFactura ? p.IdReceptor : p.IdClienteVenta;
        int contraparte = deudor == CesionDeudaPlan.Deudor.ReceptorDeLaFactura ? p.IdClienteVenta : p.IdReceptor;

        decimal neto = NetoDeClienteEnDocumento(p.IdVenta, contraparte, cnn, trx);
        var plan = CesionDeudaPlan.PlanearRegularizacion(idFactura, cliente, contraparte, neto);

        var res = Escribir(plan, p.IdVenta, idUsuario, trx, DescribirOmisiones(plan));
        // The mark is set whenever the client is known, even if the plan wrote no entries.
        if (cliente > 0) GuardarDeudor(idFactura, cliente, cnn, trx);

        return res;
    }

    /// <summary>
    /// Escribe en el libro los asientos que el plan ya calculó; si no hay ninguno,
    /// devuelve el motivo.
    /// </summary>
    private static Resultado Escribir(CesionDeudaPlan.Plan plan, int idVenta, int? idUsuario, SqlTransaction trx,
                                      string sinAsientos)
    {
        // Nothing is written when the plan is empty; the reason for the omissions is returned
        // instead.
        if (plan.Asientos.Count == 0)
            return new Resultado(0, 0m, sinAsientos);

        foreach (var a in plan.Asientos)
        {
            MovimientosClientesService.RegistrarMovimiento(
                a.IdCliente,
                a.EsCargo ? "OtrosCargos" : "OtrosAbonos",
                a.Monto,
                idVenta > 0 ? idVenta : null,
                null, null,
                a.Referencia, a.Observaciones, idUsuario, trx);
        }

        return new Resultado(plan.Asientos.Count, plan.MontoMovido,
            $"la deuda del documento cambió de dueño por ${plan.MontoMovido:N2}");
    }

    private static string DescribirOmisiones(CesionDeudaPlan.Plan plan)
    {
        if (plan.Omitidos.Count == 0) return "sin cambios en el libro";
        var motivos = new List<string>(plan.Omitidos.Count);
        foreach (var o in plan.Omitidos)
            motivos.Add(CesionDeudaPlan.DescribirOmision(o.Motivo));
        return string.Join("; ", motivos);
    }

    private static void GuardarDeudor(int idFactura, int idClienteDeudor, SqlConnection cnn, SqlTransaction? trx)
    {
        // A non-positive invoice or debtor id is ignored, so a zero from Resolver never overwrites
        // an existing mark.
        if (idFactura <= 0 || idClienteDeudor <= 0) return;
        if (!ColumnaExiste("Facturas", "IdClienteDeudor", cnn, trx)) return;

        const string sql = "UPDATE dbo.Facturas SET IdClienteDeudor = @Deudor WHERE IdFactura = @IdFactura";
        using var cmd = new SqlCommand(sql, cnn, trx);
        cmd.Parameters.AddWithValue("@Deudor",    idClienteDeudor);
        cmd.Parameters.AddWithValue("@IdFactura", idFactura);
        cmd.ExecuteNonQuery();
    }

    // ─────────────────────────────────────────────────────────────
    //  Soporte: detección de tablas/columnas y totales del documento
    // ─────────────────────────────────────────────────────────────
    internal static string? ResolverTablaMovimientos(SqlConnection cnn, SqlTransaction? trx = null)
    {
        // Both table names are accepted, and the first that exists wins.
        foreach (string candidata in new[] { "MovimientosClientes", "MovimientosCliente" })
        {
            if (TablaExiste(candidata, cnn, trx)) return candidata;
        }
        return null;
    }

    private static bool TablaExiste(string tabla, SqlConnection cnn, SqlTransaction? trx)
    {
        // Type 'U' restricts the lookup to user tables, so a view with the same name is not taken
        // as the ledger.
        const string sql = "SELECT CASE WHEN OBJECT_ID(@obj, 'U') IS NULL THEN 0 ELSE 1 END";
        using var cmd = new SqlCommand(sql, cnn, trx);
        cmd.Parameters.AddWithValue("@obj", $"dbo.{tabla}");
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    private static bool ColumnaExiste(string tabla, string columna, SqlConnection cnn, SqlTransaction? trx)
    {
        const string sql = "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END";
        using var cmd = new SqlCommand(sql, cnn, trx);
        cmd.Parameters.AddWithValue("@t", $"dbo.{tabla}");
        cmd.Parameters.AddWithValue("@c", columna);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    internal readonly struct Resultado
    {
        public Resultado(int asientos, decimal monto, string detalle)
        {
            Asientos = asientos;
            Monto    = monto;
            Detalle  = detalle;
        }
        public int     Asientos { get; }
        public decimal Monto    { get; }
        public string  Detalle  { get; }
    }
}
