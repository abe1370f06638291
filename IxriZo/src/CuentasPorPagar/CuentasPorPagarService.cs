using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using IxriZo.Compras;
using IxriZo.Configuracion;
using IxriZo.Consultas;
using IxriZo.Core.Compras;
using IxriZo.Helpers;
using IxriZo.Proveedores;

namespace IxriZo.CuentasPorPagar;

public sealed partial class CuentasPorPagarService
{
    /// <summary>
    /// Vencimiento de una compra de proveedor en el SQL de los reportes: su fecha de vencimiento, si la
    /// columna existe, con el respaldo del plazo de las condiciones de pago del proveedor.
    /// </summary>
    internal static string VenceCompra(Microsoft.Data.SqlClient.SqlConnection cnn)
        => VencimientoDocumento.VencimientoCompraSql(
            ReporteFiltros.ColExiste(cnn, "Compras", "FechaVencimiento")
                ? "c.FechaVencimiento" : null,
            "c.Fecha", "c.IdProveedor",
            ReporteFiltros.TablaExiste(cnn, "CondicionesPagoProveedor"));

    /// <summary>
    /// El saldo VENCIDO del proveedor: sólo lo que las compras vivas SIGUEN DEBIENDO, con el vencimiento
    /// pactado, más lo vencido de los gastos a crédito que se le pase.
    /// </summary>
    internal static string SaldoVencidoSql(string venceSql, string candadoCompras,
                                            string gastosVencidos = "")
    {
        // Only the balance still owed counts; fully paid purchases are left out by "> 0".
        string aPesos = VencimientoDocumento.SaldoCompraSql("c");
        // gastosVencidos starts with " + ", so it is added to the purchase SUM in the same scalar,
        // and empty leaves just the purchase total.
        return $@"
                    SELECT ISNULL(SUM({aPesos}),0){gastosVencidos}
                    FROM dbo.Compras c
                    WHERE c.IdProveedor = @id
                      AND ISNULL(c.Cancelada,0) = 0
                      AND {aPesos} > 0
                      AND {venceSql} < CAST({HorarioSistema.SqlAhora()} AS DATE){candadoCompras}";
    }

    /// <summary>
    /// Los gastos a crédito VENCIDOS del proveedor, para sumarlos al vencido de las compras con el
    /// mismo candado de las cuentas por pagar. Vacío si la base no tiene el gasto a crédito.
    /// </summary>
    internal static string GastosVencidosSql(SqlConnection cnn, string candadoGastos)
    {
        // The fragment is concatenated into a SELECT that already binds @id; here no parameter is
        // added.
        SondaGastosCxP sg = SondearGastos(cnn);
        // An empty string keeps SaldoVencidoSql valid with only purchases.
        if (!sg.Hay) return "";           // base sin el alta de gastos a crédito
        string saldoGasto = SaldoGastoSql(sg);
        // CROSS APPLY computes the balance once per row so the filter and the SUM use the same
        // value; ISNULL gives 0 when nothing is overdue.
        return $@" + ISNULL((SELECT SUM(gs.Saldo) FROM dbo.Gastos g
                                 CROSS APPLY (SELECT {saldoGasto} AS Saldo) gs
                                 WHERE g.IdProveedor = @id AND {GastoPorPagar.VivoSql("g")} AND gs.Saldo > 0.005
                                   AND {VenceGastoSql(sg)} < CAST({HorarioSistema.SqlAhora()} AS DATE){candadoGastos}), 0)";
    }

    // ─────────────────────────────────────────────────────────────────────
    //  Pago a proveedor
    //
    //  Un pago aplicado deja movimiento en la cuenta del proveedor y, cuando el pago se asienta en
    //  caja, su salida de la caja. El renglón contable no entra desde aquí.
    // ─────────────────────────────────────────────────────────────────────

    public Task<ResultadoOperacionCxP> RegistrarPagoAsync(RegistrarPagoProveedorDto dto) =>
        Task.Run(() =>
        {
            // The store is read once so the cut lock and the cash entry use the same one.
            int tienda = Program.IdTienda;
            // Only a payment entered in the till takes the cash-cut lock.
            bool asientaCaja = dto.PlanCaja is not null && dto.PlanCaja.Asienta;
            SqlConnection? candadoCorte;
            try
            {
                // The cut lock is taken before the transaction and held until the payment is done;
                // if it cannot be taken, the rejection is returned without opening anything.
                candadoCorte = asientaCaja ? MovimientosProveedoresService.TomarCandadoCorte(tienda) : null;
            }
            catch (PagoProveedorRechazadoException ex)
            {
                return new ResultadoOperacionCxP { Exitoso = false, Mensaje = ex.Message };
            }
            // using on a null connection is allowed: disposal is skipped when no lock was taken.
            using (candadoCorte)
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                using var trx = cnn.BeginTransaction();
                try
                {
                    // All steps of the payment run in this one transaction; commit is the last
                    // step, so any throw leaves no partial payment.
                    var (idPago, folio) = RegistrarPagoEnTx(dto, tienda, cnn, trx);
                    trx.Commit();
                    return new ResultadoOperacionCxP
                    {
                        Exitoso = true,
                        Mensaje = "Pago a proveedor registrado correctamente.",
                        IdGenerado = idPago,
                        FolioGenerado = folio
                    };
                }
                catch (PagoProveedorRechazadoException ex)
                {
                    // A rollback failure after a business rejection is only logged at debug level
                    // so that the caller still gets the rejection reason.
                    try { trx.Rollback(); } catch (Exception rex) { AppLogger.Debug("[CxP] " + rex.Message); }
                    AppLogger.Warn($"[CxP] pago al proveedor {dto.IdProveedor} por {dto.Monto:N2} rechazado: {ex.Message}");
                    return new ResultadoOperacionCxP { Exitoso = false, Mensaje = ex.Message };
                }
                catch (Exception ex)
                {
                    // The rollback error is swallowed so the original exception is the one logged
                    // and shown.
                    try { trx.Rollback(); } catch { }
                    AppLogger.Error($"[CxP] no se pudo registrar el pago al proveedor {dto.IdProveedor} por {dto.Monto:N2}", ex);
                    return new ResultadoOperacionCxP
                    {
                        Exitoso = false,
                        Mensaje = "NO se registró el pago. El asiento en el estado de cuenta del proveedor no se pudo hacer, así que se revirtió todo para que el pago y el libro no queden diciendo cosas distintas.\n\nDetalle: " + ex.Message
                    };
                }
            }
        });

    // El pago DENTRO de una transacción ya abierta: revisa la forma de pago, bloquea al proveedor,
    // valida el reparto contra el importe y el saldo de cada documento, llama al SP y deja los
    // movimientos en el libro del proveedor (y en la caja, si el plan lo asienta).
    internal static (int IdPago, string Folio) RegistrarPagoEnTx(RegistrarPagoProveedorDto dto, int tiendaCaja,
                                                                 SqlConnection cnn, SqlTransaction trx)
    {
        // A zero form of payment is sent as "none".
        int? idForma = dto.IdFormaPago != 0 ? dto.IdFormaPago : null;
        MovimientosProveedoresService.RevisarFormaDelPago(idForma, false);
        // The supplier is locked before any balance is read, so two payments to the same supplier
        // run one after another.
        MovimientosProveedoresService.BloquearProveedor(dto.IdProveedor, trx);
        // A non-positive exchange rate is treated as 1, so a peso payment with rate 0 keeps its
        // amount.
        decimal pesos = MonedaProveedor.APesos(dto.Monto, dto.TipoCambio <= 0m ? 1m : dto.TipoCambio);

        IReadOnlyList<(int IdCompra, decimal Pesos)> deCompras = TopePagoProveedor.PorCompra(
            dto.Aplicaciones.Where(a => string.Equals(a.TipoDocumento, "COMPRA", StringComparison.OrdinalIgnoreCase))
                            .Select(a => (a.IdDocumento, a.ImporteAplicado)));
        IReadOnlyList<(int IdGasto, decimal Pesos)> deGastos = GastoPorPagar.PorGasto(
            dto.Aplicaciones.Where(a => string.Equals(a.TipoDocumento, "GASTO", StringComparison.OrdinalIgnoreCase))
                            .Select(a => (a.IdDocumento, a.ImporteAplicado)));
        // This check comes after both splits, so a document of any other type rejects the whole
        // payment instead of being silently dropped.
        if (dto.Aplicaciones.Any(a => !string.Equals(a.TipoDocumento, "COMPRA", StringComparison.OrdinalIgnoreCase)
                                   && !string.Equals(a.TipoDocumento, "GASTO", StringComparison.OrdinalIgnoreCase)))
            throw new PagoProveedorRechazadoException("No se registró el pago: uno de los documentos no es una compra ni un gasto a crédito.");
        // The sum of the allocations cannot exceed the payment amount in pesos.
        string excede = TopePagoProveedor.ExcedeElPago(
            pesos, deCompras.Sum(a => a.Pesos) + deGastos.Sum(a => a.Pesos));
        if (excede.Length > 0) throw new PagoProveedorRechazadoException(excede);

        // Compras en moneda: lo que el pago abona a cada factura se lee al tipo del documento.
        var enMoneda = new Dictionary<int, (CompraEnMoneda.Leida Doc, MonedaProveedor.Aplicacion App)>();
        foreach (var (idCompra, importe) in deCompras)
        {
            // Compras with no currency record return null and keep their peso amount.
            CompraEnMoneda.Leida? doc = CompraEnMoneda.Leer(idCompra, trx);
            if (doc is null) continue;
            string monedaPago = MonedaProveedor.Normalizar(dto.Moneda);
            // A foreign-currency invoice can only be paid in pesos or its own currency; paying a
            // USD invoice in EUR is rejected.
            if (monedaPago != "MXN" && monedaPago != doc.Moneda)
                throw new PagoProveedorRechazadoException(
                    $"No se registró el pago: una de las facturas es en {doc.Moneda} y el pago en {monedaPago}. " +
                    $"Se paga en {doc.Moneda} o en pesos.");
            decimal tcPago = CompraEnMoneda.TipoCambioDelPago(
                doc, dto.Moneda, dto.TipoCambio, HorarioSistema.Ahora(), false, trx);
            // The document is always applied as pesos at the payment rate; PesosHistoricos is what
            // reduces its balance at the document's rate.
            MonedaProveedor.Aplicacion app = MonedaProveedor.Aplicar(doc.Documento, "MXN", tcPago, importe);
            if (!app.Procede)
                throw new PagoProveedorRechazadoException("No se registró el pago: " + app.Motivo);
            enMoneda[idCompra] = (doc, app);
        }

        // For currency purchases the cap and the SP use historical pesos; for the rest the amount
        // as entered.
        decimal PorDocumento(int idCompra, decimal importe)
            => enMoneda.TryGetValue(idCompra, out var en) ? en.App.PesosHistoricos : importe;

        // The purchase caps are checked after all the currency conversions, because the capped
        // amount depends on them.
        foreach (var (idCompra, importe) in deCompras)
            MovimientosProveedoresService.RevisarTopeCompra(idCompra, PorDocumento(idCompra, importe), trx);

        // Las compras en moneda van al SP con su importe en pesos históricos.
        List<AplicacionDocumentoProveedor> aplicaciones = dto.Aplicaciones
            .Where(a => !string.Equals(a.TipoDocumento, "COMPRA", StringComparison.OrdinalIgnoreCase)
                        || !enMoneda.ContainsKey(a.IdDocumento))
            .Concat(enMoneda.Select(e => new AplicacionDocumentoProveedor
            {
                IdDocumento = e.Key, TipoDocumento = "COMPRA", ImporteAplicado = e.Value.App.PesosHistoricos
            }))
            .ToList();
        // With no allocations the SP receives null, not an empty JSON array.
        string? aplicJ = aplicaciones.Count > 0 ? JsonSerializer.Serialize(aplicaciones) : null;

        // The expense caps are checked inside the transaction just before the SP, with the expense
        // rows locked until commit.
        foreach (var (idGasto, importe) in deGastos)
            RevisarTopeGasto(dto.IdProveedor, idGasto, importe, cnn, trx);

        using var cmd = new SqlCommand("dbo.SP_AplicarPagoProveedor", cnn, trx) { CommandType = System.Data.CommandType.StoredProcedure };
        cmd.Parameters.AddWithValue("@IdProveedor",   dto.IdProveedor);
        // The SP receives the amount in the payment's currency; ImporteMXN is written afterwards
        // with the converted amount.
        cmd.Parameters.AddWithValue("@Monto",         dto.Monto);
        cmd.Parameters.AddWithValue("@Moneda",        dto.Moneda);
        cmd.Parameters.AddWithValue("@TipoCambio",    dto.TipoCambio);
        cmd.Parameters.AddWithValue("@IdFormaPago",   dto.IdFormaPago == 0 ? DBNull.Value : (object)dto.IdFormaPago);
        cmd.Parameters.AddWithValue("@Referencia",    dto.Referencia    ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@UUID",          !string.IsNullOrEmpty(dto.UUID) ? dto.UUID : (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@Observaciones", dto.Observaciones ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@Usuario",       dto.Usuario       ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@Aplicaciones",  aplicJ            ?? (object)DBNull.Value);
        var outId = cmd.Parameters.Add("@IdPagoGenerado", System.Data.SqlDbType.Int);
        outId.Direction = System.Data.ParameterDirection.Output;
        var outFol = cmd.Parameters.Add("@FolioGenerado", System.Data.SqlDbType.NVarChar, 30);
        outFol.Direction = System.Data.ParameterDirection.Output;
        cmd.ExecuteNonQuery();

        // A null output id becomes 0; every later step that writes by payment id is skipped when
        // it is 0.
        int idPago = outId.Value == DBNull.Value ? 0 : Convert.ToInt32(outId.Value);
        string folio = outFol.Value?.ToString() ?? "";

        if (idPago > 0)
        {
            using var mxn = new SqlCommand("UPDATE dbo.PagosProveedores SET ImporteMXN = @mxn WHERE IdPagoProveedor = @p", cnn, trx);
            mxn.Parameters.Add("@mxn", System.Data.SqlDbType.Decimal).Value = pesos;
            mxn.Parameters.Add("@p", System.Data.SqlDbType.Int).Value = idPago;
            mxn.ExecuteNonQuery();
        }

        // Only a real form of payment can bring a default bank account.
        int? idCuenta = dto.IdFormaPago != 0
            ? MovimientosProveedoresService.CuentaBancariaPorOmision(dto.IdFormaPago, trx) : null;
        if (idPago > 0 && idCuenta is int cuenta)
        {
            // "IdCuentaBancaria IS NULL" keeps an account the SP may already have set.
            using var cb = new SqlCommand("UPDATE dbo.PagosProveedores SET IdCuentaBancaria = @c WHERE IdPagoProveedor = @p AND IdCuentaBancaria IS NULL", cnn, trx);
            cb.Parameters.AddWithValue("@c", cuenta);
            cb.Parameters.AddWithValue("@p", idPago);
            cb.ExecuteNonQuery();
        }

        foreach (var (idCompra, en) in enMoneda)
            if (idPago > 0)
                CompraEnMoneda.CompletarAplicacion(idPago, idCompra, en.App.ImporteMoneda, en.App.PesosPagados, trx);

        // El libro del proveedor recibe lo pagado sin la fluctuación cambiaria, repartido por compra.
        decimal fluctuacion = enMoneda.Values.Sum(e => e.App.Fluctuacion);
        var porCompra = deCompras.Select(x => (x.IdCompra, PorDocumento(x.IdCompra, x.Pesos))).ToList();
        // Each entry may have a null purchase id, for a portion not tied to a document; in that
        // case there is no currency detail.
        foreach (var (idCompra, importe) in TopePagoProveedor.AbonosDelPago(pesos - fluctuacion, porCompra))
        {
            MonedaProveedor.EnMoneda? enM = idCompra is int ixm && enMoneda.TryGetValue(ixm, out var en)
                ? new MonedaProveedor.EnMoneda(en.Doc.Moneda, en.Doc.TipoCambio, en.App.ImporteMoneda)
                : null;
            MovimientosProveedoresService.RegistrarMovimiento(
                dto.IdProveedor, "Pago", importe, idCompra, idForma,
                string.IsNullOrWhiteSpace(dto.Referencia) ? folio : dto.Referencia, dto.Observaciones,
                null, idPago != 0 ? idPago : (int?)null, trx, null, null, false, null, enM);
        }

        // Cash entry happens last, inside the same transaction, so a failure here also undoes the
        // payment and the ledger entries.
        if (dto.PlanCaja is not null && dto.PlanCaja.Asienta)
            IxriZo.Cajas.CajaService.AplicarPagoProveedorEnCaja(
                tiendaCaja, Program.IdCaja, idPago, dto.PlanCaja, ("Pago a proveedor " + folio).Trim(), trx);

        return (idPago, folio);
    }

    // ── Condiciones de pago ──────────────────────────────────────────────────

    public Task<List<CondicionPagoProveedor>> ObtenerCondicionesPagoAsync(CandadoCxP candado) =>
        Task.Run(() =>
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            ClausulasCxP cl = candado.Resolver(cnn);
            // The due-date expression is used only in the overdue subquery; only purchases count
            // toward these balances, not expenses.
            string vw = VenceCompra(cnn);
            // LEFT JOIN: los proveedores sin condiciones capturadas también salen, con los valores por omisión.
            using var cmd = new SqlCommand($@"
                    SELECT
                        ISNULL(cp.IdCondicion,0),
                        p.IdProveedor,
                        ISNULL(p.Nombre,'') AS NombreProveedor,
                        ISNULL(cp.DiasCredito,30),
                        ISNULL(cp.LimiteCredito,0),
                        ISNULL(cp.FormaPagoPreferida,''),
                        ISNULL(cp.DescuentoProntoPago,0),
                        ISNULL(cp.DiasDescuento,0),
                        ISNULL(cp.Observaciones,''),
                        ISNULL((SELECT SUM(ISNULL(c.SaldoPendiente,c.Total)) FROM dbo.Compras c
                                WHERE c.IdProveedor=p.IdProveedor AND ISNULL(c.Cancelada,0)=0
                                  AND ISNULL(c.SaldoPendiente,c.Total)>0{cl.Compras}),0) AS SaldoActual,
                        ISNULL((SELECT SUM(ISNULL(c.SaldoPendiente,c.Total)) FROM dbo.Compras c
                                WHERE c.IdProveedor=p.IdProveedor AND ISNULL(c.Cancelada,0)=0
                                  AND ISNULL(c.SaldoPendiente,c.Total)>0
                                  AND {vw} < CAST({HorarioSistema.SqlAhora()} AS DATE){cl.Compras}),0) AS SaldoVencido,
                        ISNULL((SELECT COUNT(*) FROM dbo.Compras c
                                WHERE c.IdProveedor=p.IdProveedor AND ISNULL(c.Cancelada,0)=0
                                  AND ISNULL(c.SaldoPendiente,c.Total)>0{cl.Compras}),0) AS DocsPendientes
                    FROM dbo.Proveedores p
                    LEFT JOIN dbo.CondicionesPagoProveedor cp ON cp.IdProveedor = p.IdProveedor
                    WHERE ISNULL(p.Activo,1) = 1{cl.ProveedoresConMovimiento("p.IdProveedor")}
                    ORDER BY p.Nombre", cnn);

            var lista = new List<CondicionPagoProveedor>();
            using var r = cmd.ExecuteReader();
            while (r.Read())
                lista.Add(new CondicionPagoProveedor
                {
                    IdCondicion          = r.GetInt32(0),
                    IdProveedor          = r.GetInt32(1),
                    NombreProveedor      = r.GetString(2),
                    DiasCredito          = r.GetInt32(3),
                    LimiteCredito        = r.GetDecimal(4),
                    FormaPagoPreferida   = r.GetString(5),
                    DescuentoProntoPago  = r.GetDecimal(6),
                    DiasDescuento        = r.GetInt32(7),
                    Observaciones        = r.GetString(8),
                    SaldoActual          = r.GetDecimal(9),
                    SaldoVencido         = r.GetDecimal(10),
                    DocumentosPendientes = r.GetInt32(11)
                });
            return lista;
        });

    // El acuerdo de crédito con el proveedor: un MERGE (actualiza o inserta) y su registro en la
    // bitácora con lo que cambió, dentro de la misma transacción.
    public Task<bool> GuardarCondicionPagoAsync(CondicionPagoProveedor cp,
                                                   int? idAutoriza) => Task.Run(() =>
    {
        // The prior read, the MERGE and the log entry share one transaction, so a log entry always
        // matches the write it records.
        using var cnn = SqlConnectionFactory.OpenNew();
        using var trx = cnn.BeginTransaction();
        try
        {
            // El estado anterior se lee ANTES del MERGE y bloqueado hasta el commit (UPDLOCK, HOLDLOCK),
            // para que la bitácora diga qué valor regía cuando se cambió.
            CondicionPagoValores? antes = null;
            // A missing row leaves "antes" null, which marks the save as new and is logged as a
            // creation.
            using (var leer = new SqlCommand(@"
                        SELECT DiasCredito, LimiteCredito, FormaPagoPreferida, DescuentoProntoPago, DiasDescuento, Observaciones
                        FROM dbo.CondicionesPagoProveedor WITH (UPDLOCK, HOLDLOCK)
                        WHERE IdProveedor = @id", cnn, trx))
            {
                leer.Parameters.AddWithValue("@id", cp.IdProveedor);
                using var r = leer.ExecuteReader();
                if (r.Read())
                    antes = new CondicionPagoValores(
                        r.GetInt32(0), r.GetDecimal(1),
                        r.IsDBNull(2) ? null : r.GetString(2),
                        r.GetDecimal(3), r.GetInt32(4),
                        r.IsDBNull(5) ? null : r.GetString(5));
            }

            var despues = new CondicionPagoValores(
                cp.DiasCredito, cp.LimiteCredito,
                cp.FormaPagoPreferida, cp.DescuentoProntoPago, cp.DiasDescuento,
                cp.Observaciones);
            IReadOnlyList<string> cambios = CondicionPagoCambios.Cambios(antes, despues);

            // Sin cambios sobre una condición existente no se escribe nada ni se deja bitácora.
            if (antes is not null && cambios.Count == 0) { trx.Rollback(); return false; }
            // HOLDLOCK on the MERGE keeps two first saves from both reaching the INSERT for the
            // same supplier.
            using (var cmd = new SqlCommand($@"
                        MERGE dbo.CondicionesPagoProveedor WITH (HOLDLOCK) AS tgt
                        USING (SELECT @id AS IdProveedor) AS src ON tgt.IdProveedor = src.IdProveedor
                        WHEN MATCHED THEN
                            UPDATE SET DiasCredito=@dias, LimiteCredito=@lim,
                                       FormaPagoPreferida=@forma, DescuentoProntoPago=@dto,
                                       DiasDescuento=@ddto, Observaciones=@obs,
                                       Usuario=@usr, FechaModificacion={HorarioSistema.SqlAhora()}
                        WHEN NOT MATCHED THEN
                            INSERT (IdProveedor,DiasCredito,LimiteCredito,FormaPagoPreferida,
                                    DescuentoProntoPago,DiasDescuento,Observaciones,Usuario,FechaModificacion)
                            VALUES (@id,@dias,@lim,@forma,@dto,@ddto,@obs,@usr,{HorarioSistema.SqlAhora()});", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@id",    cp.IdProveedor);
                cmd.Parameters.AddWithValue("@dias",  cp.DiasCredito);
                cmd.Parameters.AddWithValue("@lim",   cp.LimiteCredito);
                cmd.Parameters.AddWithValue("@forma", cp.FormaPagoPreferida);
                cmd.Parameters.AddWithValue("@dto",   cp.DescuentoProntoPago);
                cmd.Parameters.AddWithValue("@ddto",  cp.DiasDescuento);
                cmd.Parameters.AddWithValue("@obs",   cp.Observaciones ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@usr",   Program.UsuarioActual?.Usuario ?? "");
                cmd.ExecuteNonQuery();
            }

            // The log names the approving supervisor when there is one, otherwise the session's
            // own permission.
            string quien = idAutoriza is { } u
                ? $"el supervisor (usuario {u})" : "la sesión con su permiso";
            AuditLogService.LogEnTrx(cnn, trx, "Compras", "CondicionPagoProveedor",
                CondicionPagoCambios.Detalle(cp.NombreProveedor, cp.IdProveedor,
                                             antes is null, cambios, quien),
                "Proveedor", cp.IdProveedor.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "Warning", "FrmCondicionPago");
            trx.Commit();
            return true;
        }
        catch { try { trx.Rollback(); } catch { }; throw; }
    });

    // ── Alertas de límite de crédito ──────────────────────────────────────────

    public Task<bool> SuperaLimiteCreditoAsync(int idProveedor, decimal importeNuevo) =>
        Task.Run(() =>
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(@"
                    SELECT ISNULL(cp.LimiteCredito,0),
                           ISNULL((SELECT SUM(ISNULL(c.SaldoPendiente,c.Total))
                                   FROM dbo.Compras c
                                   WHERE c.IdProveedor=@id AND ISNULL(c.Cancelada,0)=0
                                     AND ISNULL(c.SaldoPendiente,c.Total)>0),0)
                    FROM dbo.CondicionesPagoProveedor cp
                    WHERE cp.IdProveedor = @id", cnn);
            cmd.Parameters.AddWithValue("@id", idProveedor);
            using var r = cmd.ExecuteReader();
            // A supplier without a condition row has no limit and never exceeds it.
            if (!r.Read()) return false;

            decimal limite  = r.GetDecimal(0);
            decimal saldo   = r.GetDecimal(1);
            // A limit of 0 or less means unlimited.
            if (limite <= 0) return false;               // sin límite → no superó
            // Only purchases are counted here; for example balance 9,000 plus 1,500 new against a
            // 10,000 limit exceeds it.
            return (saldo + importeNuevo) > limite;
        });

    // ── Exportar Excel ────────────────────────────────────────────────────────

    // El estado de cuenta se exporta como CSV en UTF-8 a la carpeta elegida.
    public Task<string> ExportarEstadoCuentaExcelAsync(EstadoCuentaProveedor edo, string carpeta) =>
        Task.Run(() =>
        {
            // Spaces in the name become underscores; other characters go into the file name as
            // they are.
            string ruta = Path.Combine(carpeta,
                $"CxP_{edo.NombreProveedor.Replace(" ", "_")}_{HorarioSistema.Ahora().Date:yyyyMMdd}.csv");

            // false overwrites an export of the same supplier and day.
            using var w = new StreamWriter(ruta, false, Encoding.UTF8);
            w.WriteLine("ESTADO DE CUENTA PROVEEDOR");
            w.WriteLine(FilaCsv("Proveedor:", edo.NombreProveedor));
            w.WriteLine(FilaCsv("RFC:", edo.RFC));
            // Dates and amounts use the current culture; with decimal commas, CeldaCsv quotes the
            // cell.
            w.WriteLine(FilaCsv("Fecha de Corte:", edo.FechaCorte.ToString("dd/MM/yyyy")));
            w.WriteLine(FilaCsv("Saldo Anterior:", edo.SaldoAnterior.ToString("N2")));
            w.WriteLine();
            w.WriteLine(FilaCsv("Fecha", "Tipo", "Folio", "Cargo", "Abono", "Saldo Acumulado", "Moneda", "En su moneda", "Referencia", "Folio fiscal (UUID)"));
            foreach (var m in edo.Movimientos)
                // El folio fiscal va en su COLUMNA y no enterrado en «Referencia»: el contador
                // concilia contra la factura del proveedor por el UUID.
                w.WriteLine(FilaCsv(m.Fecha.ToString("dd/MM/yyyy"), m.TipoDoc, m.Folio,
                               m.Cargo.ToString("N2"), m.Abono.ToString("N2"), m.SaldoAcumulado.ToString("N2"),
                               m.Moneda, m.ImporteMonedaTexto, m.Referencia, m.UUID));
            w.WriteLine();
            w.WriteLine(FilaCsv("Total Cargos:", edo.TotalCargos.ToString("N2")));
            w.WriteLine(FilaCsv("Total Abonos:", edo.TotalAbonos.ToString("N2")));
            w.WriteLine(FilaCsv("Saldo Actual:", edo.SaldoActual.ToString("N2")));
            return ruta;
        });

    /// <summary>
    /// A shorthand for the failed result used across the credit-note paths.
    /// </summary>
    internal static ResultadoOperacionCxP Rechazado(string m) => new() { Exitoso = false, Mensaje = m };

    /// <summary>
    /// Invariant formatting keeps the log text the same on any machine culture: 1234.5 becomes
    /// "1,234.50".
    /// </summary>
    internal static string N2(decimal d) => d.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);

    // El escape CSV de una celda.
    internal static string CeldaCsv(string? v)
    {
        string s = v ?? "";
        // Comillas cuando la celda trae comas, comillas o saltos de línea: los folios y referencias traen comas seguido.
        return s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }

    /// <summary>
    /// Each cell is escaped on its own, so a comma inside a value never splits the row.
    /// </summary>
    internal static string FilaCsv(params string[] campos) => string.Join(",", campos.Select(CeldaCsv));

    // ─────────────────────────────────────────────────────────────────────
    //  Notas de crédito de proveedor
    // ─────────────────────────────────────────────────────────────────────

    // La nota de crédito en su propia transacción: se confirma si se aplicó y se revierte si no.
    public Task<ResultadoOperacionCxP> AplicarNotaCreditoAsync(AplicarNotaCreditoProveedorDto dto) =>
        Task.Run(() =>
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();
            ResultadoOperacionCxP res;
            try
            {
                res = AplicarNotaCreditoEnTx(dto, cnn, trx);
                // The note's own rejections also roll back, since the SP may already have written
                // before a later check rejects.
                if (res.Exitoso) trx.Commit(); else trx.Rollback();
                return res;
            }
            catch (Exception ex)
            {
                try { trx.Rollback(); } catch { }
                AppLogger.Error("[CxP] no se pudo aplicar la nota de crédito del proveedor " + dto.IdProveedor
                              + " por " + dto.Importe.ToString("N2"), ex);
                return Rechazado("NO se aplicó la nota de crédito. El asiento en el estado de cuenta del proveedor "
                    + "no se pudo hacer, así que se revirtió todo.\n\nDetalle: " + ex.Message);
            }
        });

    // La nota de crédito de proveedor como operación DENTRO de una transacción ya abierta: quien la
    // llama decide si confirma o revierte.
    internal static ResultadoOperacionCxP AplicarNotaCreditoEnTx(AplicarNotaCreditoProveedorDto dto,
                                                                 SqlConnection cnn, SqlTransaction trx)
    {
        // El desglose que trajo la nota se valida antes de registrarla.
        if (dto.Subtotal is decimal sub)
        {
            // The breakdown is checked against the total before anything is written; with no
            // subtotal there is nothing to check.
            string motivoDesglose = DesgloseCreditoProveedor.ValidarNota(dto.Importe, sub, dto.Iva ?? 0m, dto.Ieps ?? 0m);
            if (motivoDesglose.Length > 0) return Rechazado(motivoDesglose);
        }
        // A note tied to a returns movement only documents it: no allocations and no new credit.
        bool esDevolucion = dto.IdMovimientoDevolucion is long;
        if (esDevolucion)
        {
            // La nota DOCUMENTA la devolución que ya bajó lo que se le debía al proveedor.
            NotaCreditoProveedorPlan.DevolucionADocumentar dev =
                LeerDevolucionADocumentar(dto.IdMovimientoDevolucion!.Value, cnn, trx);
            // The link is validated against the return's supplier, amount and live-note state,
            // read under lock.
            string motivoLiga = NotaCreditoProveedorPlan.ValidarLiga(
                dto.IdProveedor, dto.Importe, dto.SubTipo, dto.Aplicaciones.Count, dev);
            if (motivoLiga.Length > 0) return Rechazado(motivoLiga);
        }
        // A documenting note never sends allocations to the SP, even if some came in the DTO.
        string? aplicJ = !esDevolucion && dto.Aplicaciones.Count > 0
            ? JsonSerializer.Serialize(dto.Aplicaciones) : null;

        // Lo que se reparte entre las compras no puede ser más que la nota (con medio centavo de tolerancia).
        IReadOnlyList<(int IdCompra, decimal Pesos)> deCompras = !esDevolucion
            ? TopePagoProveedor.PorCompra(
                dto.Aplicaciones.Where(a => string.Equals(a.TipoDocumento, "COMPRA", StringComparison.OrdinalIgnoreCase))
                                .Select(a => (a.IdDocumento, a.ImporteAplicado)))
            : Array.Empty<(int, decimal)>();
        decimal repartido = deCompras.Sum(a => a.Pesos);
        // The total is rounded to cents and half a cent is tolerated: with a 100.00 note, 100.004
        // passes and 100.01 does not.
        if (repartido > Math.Round(dto.Importe, 2) + 0.005m)
            return Rechazado($"No se registró la nota: lo que se reparte entre las facturas ({TopePagoProveedor.Pesos(repartido)}) " +
                             $"es más que la nota ({TopePagoProveedor.Pesos(dto.Importe)}). Corrija el reparto.");

        using var cmd = new SqlCommand("dbo.SP_AplicarNotaCreditoProveedor", cnn, trx) { CommandType = System.Data.CommandType.StoredProcedure };
        cmd.Parameters.AddWithValue("@IdProveedor", dto.IdProveedor);
        cmd.Parameters.AddWithValue("@SubTipo",     dto.SubTipo);
        cmd.Parameters.AddWithValue("@Concepto",    dto.Concepto    ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@Importe",     dto.Importe);
        cmd.Parameters.AddWithValue("@UUID",        !string.IsNullOrEmpty(dto.UUID) ? dto.UUID : (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@Usuario",     dto.Usuario     ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@Aplicaciones", aplicJ ?? (object)DBNull.Value);
        var outId = cmd.Parameters.Add("@IdNotaGenerada", System.Data.SqlDbType.Int);
        outId.Direction = System.Data.ParameterDirection.Output;
        var outFol = cmd.Parameters.Add("@FolioGenerado", System.Data.SqlDbType.NVarChar, 30);
        outFol.Direction = System.Data.ParameterDirection.Output;
        cmd.ExecuteNonQuery();

        int nuevoId = outId.Value == DBNull.Value ? 0 : Convert.ToInt32(outId.Value);
        string folioGenerado = outFol.Value?.ToString() ?? "";

        // El desglose de la nota y la liga con la devolución van en columnas opcionales del esquema.
        using (var colC = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.NotasCreditoProveedor','Subtotal') IS NULL\r\n                                                   OR COL_LENGTH('dbo.NotasCreditoProveedor','IdMovimientoDevolucion') IS NULL THEN 0 ELSE 1 END", cnn, trx))
        {
            // A null scalar counts as "no columns".
            bool tieneDesgloseNota = Convert.ToInt32(colC.ExecuteScalar() ?? 0) == 1;
            // Sin esas columnas, una nota con desglose o ligada a una devolución no se aplica.
            if (!tieneDesgloseNota) { if (esDevolucion || dto.Subtotal is not null) return Rechazado("Esta base todavía no tiene el desglose de la nota (V664). Cierre IxriZo y vuelva a entrar para que se aplique."); }
            if (tieneDesgloseNota)
            {
                if (dto.Subtotal is decimal subN)
                {
                    // The stored breakdown is derived again from the amounts; it is not copied
                    // from the DTO.
                    DesgloseCredito dn = DesgloseCreditoProveedor.DeNota(dto.Importe, subN, dto.Iva ?? 0m, dto.Ieps ?? 0m);
                    using var uN = new SqlCommand("UPDATE dbo.NotasCreditoProveedor SET Subtotal = @s, Iva = @i, Ieps = @e WHERE IdNotaCredito = @id", cnn, trx);
                    uN.Parameters.AddWithValue("@s", dn.Base); uN.Parameters.AddWithValue("@i", dn.Iva);
                    uN.Parameters.AddWithValue("@e", dn.Ieps);
                    uN.Parameters.AddWithValue("@id", nuevoId);
                    uN.ExecuteNonQuery();
                }
                // La liga con la devolución se escribe fuera del SP y la nota queda aplicada completa.
                if (esDevolucion)
                {
                    // ImporteAplicado = Importe marks the note fully used, so it cannot be applied
                    // to invoices later.
                    using var uD = new SqlCommand(
                        @"UPDATE dbo.NotasCreditoProveedor
                             SET IdMovimientoDevolucion = @d, ImporteAplicado = Importe
                           WHERE IdNotaCredito = @id", cnn, trx);
                    uD.Parameters.AddWithValue("@d", dto.IdMovimientoDevolucion!.Value);
                    uD.Parameters.AddWithValue("@id", nuevoId);
                    uD.ExecuteNonQuery();
                    // La promesa NO se repite: la devolución ya la abonó, y abonarla otra vez subiría
                    // lo que se le debe al proveedor dos veces. Solo se documenta.
                    CreditoProveedorRepo.CerrarPorNotaEnTx(dto.IdMovimientoDevolucion!.Value, nuevoId, cnn, trx);
                }
            }
        }

        // Compras en moneda: lo que la nota abona a cada factura se lleva a la moneda del documento.
        var enMoneda = new Dictionary<int, MonedaProveedor.EnMoneda>();
        if (!esDevolucion)
        {
            foreach (var (idCompra, importe) in deCompras)
            {
                CompraEnMoneda.Leida? doc = CompraEnMoneda.Leer(idCompra, trx);
                // Only purchases with a positive rate get currency detail; the rest stay in pesos.
                if (doc is not null && doc.TipoCambio > 0m)
                    enMoneda[idCompra] = new MonedaProveedor.EnMoneda(
                        doc.Moneda, doc.TipoCambio, MonedaProveedor.AMoneda(importe, doc.TipoCambio));
            }
        }

        // La cantidad en moneda PROPIA de la nota: solo si todas las compras referenciadas van en la
        // misma moneda extranjera y el reparto cubre la nota completa.
        if (enMoneda.Count > 0 && enMoneda.Count == deCompras.Count
            && enMoneda.Values.Select(e => e.Moneda).Distinct().Count() == 1
            && Math.Abs(repartido - Math.Round(dto.Importe, 2)) <= 0.005m
            && MovimientosProveedoresService.ColumnaExiste("NotasCreditoProveedor", "ImporteMoneda", trx))
        {
            decimal cantidad = enMoneda.Values.Sum(e => e.Importe);
            using var u = new SqlCommand(
                @"UPDATE dbo.NotasCreditoProveedor
                  SET Moneda = @m, TipoCambio = @tc, ImporteMoneda = @im WHERE IdNotaCredito = @id", cnn, trx);
            u.Parameters.AddWithValue("@m",  enMoneda.Values.First().Moneda);
            // Implied rate = note / currency amount, to 6 decimals: 1,850.00 / 100 USD gives 18.5.
            u.Parameters.AddWithValue("@tc", cantidad > 0 ? Math.Round(Math.Round(dto.Importe, 2) / cantidad, 6) : 1m);
            u.Parameters.AddWithValue("@im", cantidad);
            u.Parameters.AddWithValue("@id", nuevoId);
            u.ExecuteNonQuery();
        }
        if (!esDevolucion)
        {
            // El reparto prorrateado a pesos por compra: así el estado de cuenta de cada factura muestra su propio renglón.
            foreach (var (idAplicacion, importe) in TopePagoProveedor.AbonosDelPago(
                         Math.Round(dto.Importe, 2), deCompras))
            {
                MonedaProveedor.EnMoneda? enM = null;
                if (idAplicacion is int ixm && enMoneda.TryGetValue(ixm, out var em))
                    enM = em with { Importe = MonedaProveedor.AMoneda(importe, em.TipoCambio) };
                MovimientosProveedoresService.RegistrarMovimiento(
                    dto.IdProveedor, "NotaCredito", importe, idAplicacion, null,
                    folioGenerado, dto.Concepto, null, null, trx, null, null, false, null, enM);
            }
        }

        return new ResultadoOperacionCxP {
            Exitoso = true,
            // En una devolución el SP no tocó el saldo de nada: el mensaje lo dice.
            Mensaje = esDevolucion
                ? "Nota de crédito registrada: documenta la devolución, que ya había bajado lo que se le debe al proveedor."
                : "Nota de crédito de proveedor aplicada.",
            IdGenerado = nuevoId,
            FolioGenerado = folioGenerado
        };
    }

    /// <summary>
    /// La cancelación de una nota de crédito de proveedor en su propia transacción.
    ///
    /// La nota es un movimiento que BAJA lo que se le debe al proveedor. Cancelarla no borra ese
    /// movimiento: se ASIENTA el contrario (un cargo por cada compra a la que abonó) y lo repartido
    /// entre las facturas REGRESA al saldo de cada una, con tope en su total; así la factura y el
    /// estado de cuenta siguen casando. Una nota que sólo documentaba una devolución se marca
    /// cancelada sin mover el libro.
    /// </summary>
    public static ResultadoOperacionCxP CancelarNotaCredito(int idNota, string? motivo, int? idUsuario, int? idAutoriza = null)
    {
        // Public path with its own connection; the transaction commits only on success.
        using var cnn = SqlConnectionFactory.OpenNew();
        using var trx = cnn.BeginTransaction();
        try
        {
            ResultadoOperacionCxP res = CancelarNotaCreditoEnTx(cnn, trx, idNota, motivo, idUsuario, idAutoriza);
            if (res.Exitoso) trx.Commit(); else trx.Rollback();
            return res;
        }
        catch (Exception ex)
        {
            try { trx.Rollback(); } catch { }
            AppLogger.Error("[CxP] no se pudo cancelar la nota de crédito #" + idNota + " del proveedor", ex);
            return new ResultadoOperacionCxP
            {
                Exitoso = false,
                Mensaje = "NO se canceló la nota de crédito: la operación se revirtió completa.\n\nDetalle: " + ex.Message
            };
        }
    }

    // El cuerpo sobre conexión y transacción ambientes, sin commit: quien lo llama decide.
    internal static ResultadoOperacionCxP CancelarNotaCreditoEnTx(
        SqlConnection cnn, SqlTransaction trx, int idNota, string? motivo, int? idUsuario, int? idAutoriza)
    {
        // A local rejection helper, so the steps can return early with a message.
        ResultadoOperacionCxP No(string m) => new() { Exitoso = false, Mensaje = m };
        // Returned before any write when the cancellation columns are missing.
        string migra = "Esta base todavía no tiene la cancelación de notas de crédito del proveedor (V682). Cierre IxriZo y vuelva a entrar para que se aplique, o ejecute Verificar/Reparar tablas. No se canceló nada.";

        // Si las columnas de la cancelación no están, no se aplica, y el aviso lo dice — no una
        // caída de SqlCommand por nombre inválido.
        bool Col(string tabla, string col)
        {
            // The table and column are parameters, so no names are concatenated into the SQL.
            using var c = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn, trx);
            c.Parameters.AddWithValue("@t", "dbo." + tabla);
            c.Parameters.AddWithValue("@c", col);
            return Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
        }
        // All four columns are needed by the final UPDATE; checking them first avoids writing
        // ledger entries that a failed UPDATE would then have to undo.
        if (!Col("NotasCreditoProveedor", "Cancelado") || !Col("NotasCreditoProveedor", "MotivoCancelacion")
            || !Col("NotasCreditoProveedor", "FechaCancelacion") || !Col("NotasCreditoProveedor", "IdUsuarioCancelacion"))
            return No(migra);
        bool tieneDevolucion = Col("NotasCreditoProveedor", "IdMovimientoDevolucion");
        bool tieneEstado = Col("NotasCreditoProveedor", "Estado");

        // La nota y su folio se leen bloqueados dentro de la MISMA transacción: dos cajas que la
        // cancelan a la vez no asientan el contrario dos veces.
        IxriZo.Core.Compras.CancelacionNotaCreditoProveedor.Nota cn1;
        // UPDLOCK makes a second concurrent cancellation wait; that one then reads Cancelado = 1
        // and the plan rejects it.
        using (var snap = new SqlCommand(@"
SELECT IdProveedor, ISNULL(Folio, N''), ISNULL(Importe, 0), CAST(ISNULL(Cancelado, 0) AS BIT),
       " + (tieneDevolucion ? "CAST(CASE WHEN IdMovimientoDevolucion IS NULL THEN 0 ELSE 1 END AS BIT)" : "CAST(0 AS BIT)") + @"
  FROM dbo.NotasCreditoProveedor WITH (UPDLOCK, ROWLOCK)
 WHERE IdNotaCredito = @id", cnn, trx))
        {
            snap.Parameters.AddWithValue("@id", idNota);
            using var rr = snap.ExecuteReader();
            cn1 = rr.Read()
                ? new IxriZo.Core.Compras.CancelacionNotaCreditoProveedor.Nota(
                    true, Convert.ToInt32(rr.GetValue(0)), rr.GetString(1), Convert.ToDecimal(rr.GetValue(2)),
                    rr.GetBoolean(3), rr.GetBoolean(4))
                : new IxriZo.Core.Compras.CancelacionNotaCreditoProveedor.Nota(false, 0, "", 0m, false, false);
        }
        // Inexistente: el veredicto sale de la MISMA función pura que planea la cancelación.
        if (!cn1.Existe)
            return No(IxriZo.Core.Compras.CancelacionNotaCreditoProveedor.Planear(cn1, motivo, null, null).Motivo);

        // The supplier is locked before reading applications and ledger rows, the same order as
        // the payment path, so the two wait on each other and do not deadlock.
        IxriZo.Proveedores.MovimientosProveedoresService.BloquearProveedor(cn1.IdProveedor, trx);

        var apls = new List<IxriZo.Core.Compras.CancelacionNotaCreditoProveedor.Aplicacion>();
        // Allocations are grouped by purchase, summing repeats, and each one carries whether that
        // purchase is cancelled so the plan can decide about it.
        using (var aa = new SqlCommand(@"
SELECT a.IdDocumento, ISNULL(MAX(c.Folio), CAST(a.IdDocumento AS NVARCHAR(20))), SUM(ISNULL(a.ImporteAplicado, 0)),
       CAST(MAX(CASE WHEN ISNULL(c.Cancelada, 0) = 1 THEN 1 ELSE 0 END) AS BIT)
  FROM dbo.NotasCreditoProveedorAplicaciones a
  LEFT JOIN dbo.Compras c WITH (UPDLOCK, ROWLOCK) ON c.IdCompra = a.IdDocumento
 WHERE a.IdNotaCredito = @id AND a.TipoDocumento = N'COMPRA'
 GROUP BY a.IdDocumento", cnn, trx))
        {
            aa.Parameters.AddWithValue("@id", idNota);
            using var rr = aa.ExecuteReader();
            while (rr.Read())
                apls.Add(new IxriZo.Core.Compras.CancelacionNotaCreditoProveedor.Aplicacion(
                    Convert.ToInt32(rr.GetValue(0)), rr.GetString(1), Convert.ToDecimal(rr.GetValue(2)), rr.GetBoolean(3)));
        }

        // Los abonos que la nota dejó en el libro del proveedor (y los saldos a favor que movió),
        // por su folio como referencia.
        var abonosLibro = new List<IxriZo.Core.Compras.AbonosEnLibroProveedor.Renglon>();
        if (Col("MovimientosProveedores", "Concepto"))
        {
            // Only live entries not tied to a payment count as the note's credits; each optional
            // column filters only when it exists.
            string soloActivos = Col("MovimientosProveedores", "Activo") ? " AND ISNULL(Activo, 1) = 1" : "";
            string sinPago = Col("MovimientosProveedores", "IdPagoProveedor") ? " AND IdPagoProveedor IS NULL" : "";
            // Without a store column, a null store is read, and the plan decides where to post.
            string colTienda = Col("MovimientosProveedores", "IdTienda") ? "IdTienda" : "CAST(NULL AS INT)";
            using var ab = new SqlCommand($@"
SELECT IdCompra, ISNULL(Monto, 0), ISNULL(Concepto, N''), {colTienda}
  FROM dbo.MovimientosProveedores
 WHERE IdProveedor = @p AND Referencia = @f{soloActivos}{sinPago}
   AND ((Concepto IN (N'NotaCredito', N'SaldoFavorRecibido') AND TipoMovimiento = N'Abono')
        OR Concepto = N'SaldoFavorEnviado')
 ORDER BY IdMovimientoProveedor", cnn, trx);
            ab.Parameters.AddWithValue("@p", cn1.IdProveedor);
            ab.Parameters.AddWithValue("@f", cn1.Folio);
            using var rx = ab.ExecuteReader();
            while (rx.Read())
                abonosLibro.Add(new IxriZo.Core.Compras.AbonosEnLibroProveedor.Renglon(
                    rx.IsDBNull(0) ? null : (int?)Convert.ToInt32(rx.GetValue(0)),
                    Convert.ToDecimal(rx.GetValue(1)), rx.GetString(2),
                    rx.IsDBNull(3) ? null : (int?)Convert.ToInt32(rx.GetValue(3))));
        }

        // The plan alone decides whether to proceed, the charges and the restitutions; this method
        // only writes what it returns.
        IxriZo.Core.Compras.CancelacionNotaCreditoProveedor.Plan pl =
            IxriZo.Core.Compras.CancelacionNotaCreditoProveedor.Planear(
                cn1, motivo, apls, AbonosEnLibroProveedor.Agrupar(abonosLibro));
        if (!pl.Procede) return No(pl.Motivo);
        string motivoNorm = (motivo ?? "").Trim();

        // A note that only documented a return does not touch the ledger or the balances.
        if (!pl.SoloMarcar)
        {
            // Cada cargo pasa por MovimientosProveedoresService.
            foreach (IxriZo.Core.Compras.CancelacionNotaCreditoProveedor.Cargo cg in pl.Cargos)
                IxriZo.Proveedores.MovimientosProveedoresService.RegistrarMovimiento(
                    cn1.IdProveedor, "CancelacionNotaCredito", cg.Monto, cg.IdCompra, null,
                    cn1.Folio, "Cancelación de la nota de crédito " + cn1.Folio + ": " + motivoNorm,
                    idUsuario, null, trx, null, null, true, cg.IdTiendaAsiento);

            // Y el saldo que la nota ya había abatido REGRESA a cada factura, sin pasar de su total.
            foreach (var (idCompra, monto) in pl.Restituir)
            {
                // The balance is capped at the total: with 1,000 total and 950 owed, restoring 100
                // leaves 1,000.
                using var rs = new SqlCommand(@"
UPDATE dbo.Compras SET SaldoPendiente =
       CASE WHEN ISNULL(SaldoPendiente, 0) + @m > ISNULL(Total, 0) THEN ISNULL(Total, 0) ELSE ISNULL(SaldoPendiente, 0) + @m END
 WHERE IdCompra = @c", cnn, trx);
                rs.Parameters.AddWithValue("@m", monto);
                rs.Parameters.AddWithValue("@c", idCompra);
                rs.ExecuteNonQuery();
            }
        }

        // El crédito de devolución que la nota había consumido se devuelve, en la misma transacción.
        List<CreditoProveedorRepo.CreditoDesaplicado> desaplicados =
            CreditoProveedorRepo.DesaplicarEnTx(
                "NOTA", idNota, cnn, trx);
        decimal devueltoAlAbierto = 0m;
        foreach (CreditoProveedorRepo.CreditoDesaplicado d in desaplicados) devueltoAlAbierto += d.Importe;

        // The mark goes last, after the contra-entries, so a failure earlier leaves the note live
        // for a retry.
        using (var up = new SqlCommand(@"
UPDATE dbo.NotasCreditoProveedor
   SET Cancelado = 1, MotivoCancelacion = @m, FechaCancelacion = " + HorarioSistema.SqlAhora() + @",
       IdUsuarioCancelacion = @u" + (tieneEstado ? ", Estado = N'CANCELADA'" : "") + @"
 WHERE IdNotaCredito = @id", cnn, trx))
        {
            // The reason is stored trimmed, the same text used in the entries and the log.
            up.Parameters.AddWithValue("@m", motivoNorm);
            up.Parameters.AddWithValue("@u", idUsuario ?? (object)DBNull.Value);
            up.Parameters.AddWithValue("@id", idNota);
            up.ExecuteNonQuery();
        }

        // La bitácora anota, cuando lo hubo, qué supervisor autorizó la cancelación.
        IxriZo.Helpers.AuditLogService.LogEnTrx(cnn, trx, "Compras", "CancelarNotaCreditoProveedor",
            $"Nota de crédito {cn1.Folio} (#{idNota}) del proveedor {cn1.IdProveedor} por {N2(cn1.Importe)} cancelada"
            + (pl.SoloMarcar ? " (documentaba una devolución: no mueve el libro)"
                             : $"; contra-asiento por {N2(pl.TotalCargos)}")
            + (desaplicados.Count > 0
                ? "; se devolvieron " + N2(devueltoAlAbierto) + " de crédito de devolución a "
                  + string.Join(", ", desaplicados.ConvertAll(x => (x.Folio.Length > 0 ? x.Folio : "renglón " + x.IdMovimientoProveedor.ToString(System.Globalization.CultureInfo.InvariantCulture)) + " por " + N2(x.Importe)))
                : "")
            + ". Motivo: " + motivoNorm + "."
            + (idAutoriza is not null ? " Autorizó el supervisor (usuario " + idAutoriza + ")." : ""),
            "NotasCreditoProveedor", idNota.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "Warning", "FrmCancelarNotaCreditoProveedor");

        return new ResultadoOperacionCxP
        {
            Exitoso = true,
            Mensaje = IxriZo.Core.Compras.CancelacionNotaCreditoProveedor.Resumen(cn1, pl),
            IdGenerado = idNota, FolioGenerado = cn1.Folio
        };
    }

    // ── Helpers privados ─────────────────────────────────────────────────────

    /// <summary>
    /// Los datos de la devolución que la nota documenta, leídos con UPDLOCK para que el «ya tiene
    /// nota» no se le cuele a un alta en paralelo. «Ya tiene nota» reconoce el registro VIVO: uno
    /// cancelado no documenta nada y deja elegir la liga buena.
    /// </summary>
    internal static IxriZo.Core.Compras.NotaCreditoProveedorPlan.DevolucionADocumentar LeerDevolucionADocumentar(
        long idMovimiento, Microsoft.Data.SqlClient.SqlConnection cnn, Microsoft.Data.SqlClient.SqlTransaction trx)
    {
        // The note subquery also takes locks, so two notes for the same return are serialized and
        // the second sees "already has a note".
        using var cmd = new SqlCommand(@"
SELECT m.IdProveedor, ISNULL(m.Activo, 1), ISNULL(m.Monto, 0),
       CASE WHEN EXISTS (SELECT 1 FROM dbo.NotasCreditoProveedor n WITH (UPDLOCK, HOLDLOCK)
                          WHERE n.IdMovimientoDevolucion = m.IdMovimientoProveedor AND ISNULL(n.Cancelado, 0) = 0) THEN 1 ELSE 0 END
  FROM dbo.MovimientosProveedores m WITH (UPDLOCK, ROWLOCK)
 WHERE m.IdMovimientoProveedor = @id AND m.Concepto = N'DevolucionMercancia'", cnn, trx);
        cmd.Parameters.AddWithValue("@id", idMovimiento);
        using var rd = cmd.ExecuteReader();
        // Ordinals: the flag is column 3 and the amount column 2, swapped in the constructor's
        // order.
        return rd.Read()
            ? new IxriZo.Core.Compras.NotaCreditoProveedorPlan.DevolucionADocumentar(
                true, Convert.ToInt32(rd.GetValue(0)), Convert.ToBoolean(rd.GetValue(1)),
                Convert.ToInt32(rd.GetValue(3)) == 1, Convert.ToDecimal(rd.GetValue(2)))
            : new IxriZo.Core.Compras.NotaCreditoProveedorPlan.DevolucionADocumentar(
                false, 0, false, false, 0m);
    }

}
