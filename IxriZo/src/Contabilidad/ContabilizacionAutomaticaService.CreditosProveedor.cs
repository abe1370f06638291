/*
 * Turns supplier-credit activity into journal entries or annuls entries that no longer hold. The
 * first routine reads credit applications in a date range, gathers purchase, credit, breakdown and
 * payment data for the purchases those credits covered, and walks each purchase's VAT events. It
 * then either reports each application in r or registers a journal entry for it through
 * RegistrarGrupo. The other two routines read purchases cancelled after receiving a credit, and
 * credit notes that were cancelled, and either preview or annul their entries through
 * PolizaLibro.Anular. Each routine opens its own connection, and each returns early when the SQL
 * built from the Sondear probe is empty.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad
{
    public static partial class ContabilizacionAutomaticaService
    {
        /// <summary>Contabiliza, para el rango pedido, cada aplicación de un crédito de proveedor
        /// a una compra.</summary>
        private static void AplicacionesDeCreditoProveedor(DateTime desde, DateTime hasta, DateTime inicio, DateTime? inicioCreditos, bool escribir, Resultado r, RazonSocialDeDocumentos rc)
        {
            // One connection serves every read in this method, including the CuentasDe local
            // function and rc.DePoliza, and it stays open until the method returns.
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            // The probe result d is passed to every query builder and reader below, so all of them
            // build their SQL from the same probe.
            var d = CreditosProveedorContables.Sondear(cnn, null);
            string sqlApl = IxriZo.Core.Contabilidad.PolizaCreditoProveedorSql.AplicacionesDelRango(d);
            // An empty string means the builder produced no query for this probe, so the method
            // adds no rows.
            if (sqlApl.Length == 0) return;

            var apls = new List<(long IdAplicacion, long IdMov, int IdCompraOrigen, int IdCompra, decimal Aplicado, DateTime Fecha, string FolioDevolucion, bool Ya)>();
            using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(sqlApl, cnn))
            {
                // @tA carries the document type tag, and Rango adds the date range parameters.
                cmd.Parameters.AddWithValue("@tA", "CreditoProveedorAplicado");
                Rango(cmd, desde, hasta);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                    apls.Add((Convert.ToInt64(rd["IdAplicacion"]), Convert.ToInt64(rd["IdMovimiento"]),
                        Convert.ToInt32(rd["IdCompraOrigen"]), Convert.ToInt32(rd["IdCompra"]),
                        Convert.ToDecimal(rd["Aplicado"]), Convert.ToDateTime(rd["Fecha"]),
                        rd["FolioDevolucion"]?.ToString() ?? "",
                        Convert.ToBoolean(rd["Ya"])));
            }
            if (apls.Count == 0) return;

            // Se trabaja por cada COMPRA que el crédito cubrió, no por cada origen.
            var compras = apls.Select(x => x.IdCompra).Distinct().ToList();
            var compra = CreditosProveedorContables.Compras(cnn, null, compras);
            var aplRows = CreditosProveedorContables.AplicacionesDeCreditos(cnn, null, d, compras, inicio);
            var lineasComp = CreditosProveedorContables.Lineas(cnn, null, d, compras);
            // With no credits start date no credits are read, so aplRem and porDev are built from
            // an empty list.
            var creditos = inicioCreditos == null
                ? new List<CreditosProveedorContables.CreditoLeido>()
                : CreditosProveedorContables.CreditosDeCompras(cnn, null, d, compras, inicioCreditos.Value);
            // Note applications are read only for credits whose Clase is 1.
            var aplRem = CreditosProveedorContables.AplicacionesDeNotas(cnn, null,
                creditos.Where(c => c.Clase == 1)
                        .Select(c => c.Id));
            var porDev = CreditosProveedorContables.Desgloses(creditos, aplRem, lineasComp);
            var pagosCxp = CreditosProveedorContables.Pagos(cnn, null, compras);
            var efectos = new Dictionary<long, IxriZo.Core.Contabilidad.EfectoIvaCompra>();
            foreach (var cidIva in compras)
                if (compra.TryGetValue(cidIva, out var cInfoIva))
                    foreach (var ef in IxriZo.Core.Contabilidad.IvaPendienteCompra.Recorrer(
                        cInfoIva.IvaPendiente, cInfoIva.Total,
                        CreditosProveedorContables.Eventos(cidIva, pagosCxp, creditos, porDev,
                            aplRows.Select(a => (a.IdCompra, a.IdAplicacion, a.Aplicado, a.Fecha)))))
                        if (ef.Id >= 3000000000000L)
                            efectos[ef.Id] = ef;
            DateTime? inicioPagos = FechasInicioContables.Leer("COMPRAS_PAGOS");
            // La tienda de la póliza la fija la COMPRA que el crédito cubrió: el IVA que corrige es
            // de esa compra.
            var cachePuente = new Dictionary<int, IxriZo.Core.Contabilidad.CuentasCreditoProveedor>();
            foreach (var a in apls)
            {
                int? idPolizaCr = a.IdAplicacion is > 0 and <= int.MaxValue ? (int)a.IdAplicacion : (int?)null;
                string folioCr = "ACR-" + a.IdAplicacion.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // This check comes before the size check, so an already-posted application is
                // reported as YaEstaba even when its id does not fit.
                if (a.Ya)
                {
                    r.Renglones.Add(new IxriZo.Core.Contabilidad.RenglonLote("CreditoProveedorAplicado", idPolizaCr, folioCr, a.Fecha.Date, a.Aplicado,
                        IxriZo.Core.Contabilidad.ResultadoRenglon.YaEstaba, "Ya contabilizada."));
                    continue;
                }
                // Un número de aplicación que no cabe en la clave del documento no puede ligarse a
                // su póliza: se asienta a mano.
                if (idPolizaCr == null)
                {
                    r.Renglones.Add(new IxriZo.Core.Contabilidad.RenglonLote("CreditoProveedorAplicado", null, folioCr, a.Fecha.Date, a.Aplicado,
                        IxriZo.Core.Contabilidad.ResultadoRenglon.Fallido,
                        "El número de la aplicación del crédito no cabe en la clave con que se liga una póliza a su documento: capture su póliza a mano."));
                    continue;
                }
                if (!compra.TryGetValue(a.IdCompra, out var compraAp))
                {
                    r.Renglones.Add(new IxriZo.Core.Contabilidad.RenglonLote("CreditoProveedorAplicado", idPolizaCr, folioCr, a.Fecha.Date, a.Aplicado,
                        IxriZo.Core.Contabilidad.ResultadoRenglon.Fallido, $"No se encontró la compra {a.IdCompra.ToString(CultureInfo.InvariantCulture)} que este crédito cubrió."));
                    continue;
                }
                // A cancelled purchase is reported as Omitido, not Fallido, so it does not count
                // as an error.
                if (compraAp.Cancelada)
                {
                    // El contra-asiento de la compra cancelada ya revierte su IVA pendiente.
                    r.Renglones.Add(new IxriZo.Core.Contabilidad.RenglonLote("CreditoProveedorAplicado", idPolizaCr, folioCr, a.Fecha.Date, a.Aplicado,
                        IxriZo.Core.Contabilidad.ResultadoRenglon.Omitido,
                        $"La compra {compraAp.Folio} está CANCELADA: el contra-asiento de su póliza ya revierte su IVA pendiente, así que lo que el crédito le pagó no se acredita aparte.", IdTienda: compraAp.IdTienda));
                    continue;
                }
                // Postponed only when the purchase has no entry, a payments start date is set, and
                // the purchase is dated on or after it. Purchases dated before that start date go
                // ahead without an entry.
                if (compraAp.IdPoliza == null && inicioPagos != null && compraAp.Fecha.Date >= inicioPagos.Value.Date)
                {
                    r.Renglones.Add(new IxriZo.Core.Contabilidad.RenglonLote("CreditoProveedorAplicado", idPolizaCr, folioCr, a.Fecha.Date, a.Aplicado,
                        IxriZo.Core.Contabilidad.ResultadoRenglon.Omitido,
                        $"La compra {compraAp.Folio} todavía no tiene su póliza: se asienta después de ella (su IVA pendiente sale de ahí).", IdTienda: compraAp.IdTienda));
                    continue;
                }
                // When no effect is stored for this application, efIva keeps its type's default
                // value, and the plan is built from that.
                efectos.TryGetValue(CreditosProveedorContables.IdEventoAplicacion(a.IdAplicacion), out var efIva);
                var plan = IxriZo.Core.Contabilidad.PolizaCreditoProveedorPlan.ConstruirAplicacion(
                    efIva.Reclasifica, compraAp.Folio, a.FolioDevolucion, compraAp.CuentaPendiente, CuentasDe(compraAp.IdTienda));
                // Records a role key in r.RolesFaltantes when the plan's reason names that role's
                // account by its label.
                void Nombrar((string Clave, string Rotulo) rol)
                {
                    if (plan.Motivo.Contains("cuenta contable de " + rol.Rotulo, StringComparison.Ordinal))
                        r.RolesFaltantes.Add(rol.Clave);
                }
                // A plan that emits nothing is Fallido when its reason mentions a missing account,
                // and both VAT roles are then checked. Any other reason is reported as Omitido.
                if (!plan.Emite)
                {
                    bool porCuenta = plan.Motivo.Contains("cuenta contable de", StringComparison.Ordinal);
                    if (porCuenta)
                        foreach (var rol in new[] { ("IVA_ACREDITABLE", "IVA ACREDITABLE"), ("IVA_PENDIENTE_ACREDITAR", "IVA PENDIENTE") })
                            Nombrar(rol);
                    r.Renglones.Add(new IxriZo.Core.Contabilidad.RenglonLote("CreditoProveedorAplicado", idPolizaCr, folioCr, a.Fecha.Date, a.Aplicado,
                        porCuenta ? IxriZo.Core.Contabilidad.ResultadoRenglon.Fallido : IxriZo.Core.Contabilidad.ResultadoRenglon.Omitido,
                        plan.Motivo, IdTienda: compraAp.IdTienda));
                    continue;
                }
                // Rows from here on report the total of the planned lines, while the earlier rows
                // report a.Aplicado.
                decimal importeTot = IxriZo.Core.Contabilidad.ContabilizacionAutomatica.Importe(plan.Partidas);
                // The business name comes first from the purchase's own entry. Only when that
                // yields nothing is it resolved from the store and application date, and any
                // warnings go to r.Avisos.
                int? idRaCr = rc.DePoliza(cnn, "Compras", "Compra", a.IdCompra, null);
                if (idRaCr == null)
                {
                    var dsCr = rc.Rs.DeDocumento(null, null, compraAp.IdTienda, a.Fecha);
                    RazonSocialDeDocumentos.Avisar(r.Avisos, dsCr);
                    if (!dsCr.Resuelta)
                    {
                        r.Renglones.Add(new IxriZo.Core.Contabilidad.RenglonLote("CreditoProveedorAplicado", idPolizaCr, folioCr, a.Fecha.Date, importeTot,
                            IxriZo.Core.Contabilidad.ResultadoRenglon.Fallido, dsCr.Error, IdTienda: compraAp.IdTienda));
                        continue;
                    }
                    idRaCr = dsCr.IdRazonSocial;
                }
                string conCr = IxriZo.Core.Contabilidad.ContabilizacionAutomatica.Concepto(
                    "Crédito de la devolución ", a.FolioDevolucion, $" aplicado a la compra {compraAp.Folio} ({a.Fecha:dd/MM/yyyy})" + rc.EnConcepto(idRaCr, a.Fecha.Date));
                // One element whose first slot holds the application id, not a purchase id,
                // together with the folio, the total and the serialized lines.
                var sobreCr = new List<(int IdCompra, string Pdr, decimal Importe, string Partidas)>
                {
                    (idPolizaCr.Value, folioCr, importeTot,
                     IxriZo.Core.Contabilidad.ContabilizacionAutomatica.Serializar(plan.Partidas)),
                };
                // The entry folio is "ACR-<id>" plus the suffix for the business name and date,
                // and the callback does nothing.
                RegistrarGrupo(r, escribir, "CreditoProveedorAplicado", "Proveedores", "CreditoProveedorAplicado",
                    IxriZo.Core.Contabilidad.TipoPoliza.Diario, folioCr + rc.Sufijo(idRaCr, a.Fecha.Date), conCr, plan.Partidas, a.Fecha.Date, compraAp.IdTienda, sobreCr,
                    () => { }, idRaCr);
            }

            // Local function that captures cnn, r and cachePuente; it is declared after the loop
            // but can still be called inside it.
            IxriZo.Core.Contabilidad.CuentasCreditoProveedor CuentasDe(int? tienda)
            {
                int clave = tienda.GetValueOrDefault();
                if (cachePuente.TryGetValue(clave, out var guardadas))
                    return guardadas;
                // Account warnings are added to r.Avisos only once each, even when several stores
                // raise the same one.
                var cuentasTienda = PolizaPeriodoService.LeerCuentasDeTienda(cnn, null, tienda, out var avisosCuentas);
                foreach (var aviso in avisosCuentas)
                    if (!r.Avisos.Contains(aviso))
                        r.Avisos.Add(aviso);
                // Only the VAT creditable and VAT pending accounts are filled; every other slot is
                // null.
                var cuentas = new IxriZo.Core.Contabilidad.CuentasCreditoProveedor(null, null, null,
                    NormalizarCuenta(PolizaPeriodoService.Cuenta(cuentasTienda, "IVA_ACREDITABLE")),
                    NormalizarCuenta(PolizaPeriodoService.Cuenta(cuentasTienda, "IVA_PENDIENTE_ACREDITAR")),
                    null, null, null);
                cachePuente[clave] = cuentas;
                return cuentas;
            }
        }

        /// <summary>Anula la póliza de cada nota o devolución de proveedor aplicada a una compra
        /// que después se canceló: el contra-asiento de la compra ya revierte lo que el crédito
        /// le descontó. Si el crédito también cubrió otra compra o dejó remanente, se manda a
        /// revisión.</summary>
        private static void CreditosDeComprasCanceladas(bool escribir, Resultado r)
        {
            // Tuple slots: Clase, IdPoliza, Folio, FolioCompra, FechaCancelacion.
            var porLote = new List<(int, int, string, string, DateTime?)>();
            // The reader and connection are closed before any annulment, so PolizaLibro.Anular
            // runs outside this connection.
            using (var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew())
            {
                string sql = IxriZo.Core.Contabilidad.PolizaCreditoProveedorSql.ComprasCanceladasConCredito(CreditosProveedorContables.Sondear(cnn, null));
                if (sql.Length == 0) return;
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, cnn);
                cmd.Parameters.AddWithValue("@tD", "DevolucionProveedor");
                cmd.Parameters.AddWithValue("@tC", "CancelacionDevolucionProveedor");
                cmd.Parameters.AddWithValue("@tN", "NotaCreditoProveedor");
                cmd.Parameters.AddWithValue("@tR", "RebajaProveedor");
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    porLote.Add((Convert.ToInt32(rd["Clase"]), Convert.ToInt32(rd["IdPoliza"]),
                        rd["Folio"]?.ToString() ?? "", rd["FolioCompra"]?.ToString() ?? "",
                        rd["FechaCancelacion"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(rd["FechaCancelacion"])));
                }
            }
            // Grouping by entry id keeps the first row per entry, so each entry is reported or
            // annulled once even if several rows name it.
            foreach (var lote in porLote.GroupBy(x => x.Item2).Select(g => g.First()))
            {
                string z = "#" + lote.Item2.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Clase 2 is always reported as Fallido, even when escribir is true, and no
                // annulment is attempted.
                if (lote.Item1 == 2)
                {
                    // El crédito también cubrió otra compra o dejó remanente: revertirlo entero
                    // descontaría lo que sigue vigente.
                    r.Renglones.Add(new IxriZo.Core.Contabilidad.RenglonLote("DocumentoCancelado",
                        lote.Item2, lote.Item3, lote.Item5, 0m,
                        IxriZo.Core.Contabilidad.ResultadoRenglon.Fallido,
                        $"La nota {lote.Item3} se aplicó a la compra {lote.Item4}, que se canceló, y además a otra compra o con remanente: " +
                        $"su póliza {z} no se anula a ciegas. Capture a mano el contra-asiento de lo que se aplicó a la compra cancelada."));
                    continue;
                }
                // Clase 1 is described as a note's discount, and every other class as returned
                // goods.
                string detalle = $"La compra {lote.Item4} se canceló: su contra-asiento ya revierte " +
                                 (lote.Item1 == 1 ? "lo que esta nota le descontó" : "lo devuelto");
                // In preview mode the row is PorContabilizar and nothing is changed.
                if (!escribir)
                {
                    r.Renglones.Add(new IxriZo.Core.Contabilidad.RenglonLote("DocumentoCancelado",
                        lote.Item2, lote.Item3, lote.Item5, 0m, IxriZo.Core.Contabilidad.ResultadoRenglon.PorContabilizar,
                        $"{detalle}: se anula su póliza {z}."));
                    continue;
                }
                // Anular returns null on failure and puts the reason in errorAnular; the
                // cancellation date is passed along, and a non-null result is stored in the row.
                int? resultado = PolizaLibro.Anular(lote.Item2, detalle, out var errorAnular, lote.Item5);
                r.Renglones.Add(new IxriZo.Core.Contabilidad.RenglonLote("DocumentoCancelado",
                    lote.Item2, lote.Item3, lote.Item5, 0m,
                    resultado == null ? IxriZo.Core.Contabilidad.ResultadoRenglon.Fallido
                                      : IxriZo.Core.Contabilidad.ResultadoRenglon.Contabilizado,
                    resultado == null ? $"{detalle}: {errorAnular}" : detalle, resultado));
            }
        }

        /// <summary>Anula la póliza de cada nota de crédito de proveedor que se canceló después
        /// de contabilizarse.</summary>
        private static void NotasCreditoCanceladas(bool escribir, Resultado r)
        {
            // Tuple slots: IdNota, FolioNota, IdPoliza, Folio, FechaCancelacion.
            var porLote = new List<(int, string, int, string, DateTime?)>();
            using (var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew())
            {
                string sql = IxriZo.Core.Contabilidad.PolizaCreditoProveedorSql.NotasCanceladasConPoliza(CreditosProveedorContables.Sondear(cnn, null));
                if (sql.Length == 0) return;
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, cnn);
                cmd.Parameters.AddWithValue("@tD", "DevolucionProveedor");
                cmd.Parameters.AddWithValue("@tC", "CancelacionDevolucionProveedor");
                cmd.Parameters.AddWithValue("@tN", "NotaCreditoProveedor");
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    porLote.Add((Convert.ToInt32(rd["IdNota"]), rd["FolioNota"]?.ToString() ?? "",
                        Convert.ToInt32(rd["IdPoliza"]), rd["Folio"]?.ToString() ?? "",
                        rd["FechaCancelacion"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(rd["FechaCancelacion"])));
                }
            }
            // Deduplicated by entry id, while the reported document id is the note id.
            foreach (var lote in porLote.GroupBy(x => x.Item3).Select(g => g.First()))
            {
                string detalle = $"La nota de crédito {lote.Item2} del proveedor se canceló: se anula su póliza #{lote.Item3.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
                // Preview only: the row is marked PorContabilizar with the same text and a closing
                // period.
                if (!escribir)
                {
                    r.Renglones.Add(new IxriZo.Core.Contabilidad.RenglonLote("NotaCreditoProveedor", lote.Item1,
                        lote.Item4, lote.Item5, 0m, IxriZo.Core.Contabilidad.ResultadoRenglon.PorContabilizar, $"{detalle}."));
                    continue;
                }
                // A null result means the annulment failed and errorAnular is appended to the
                // text; otherwise the row is Contabilizado and carries the result.
                int? resultado = PolizaLibro.Anular(lote.Item3, detalle, out var errorAnular, lote.Item5);
                r.Renglones.Add(new IxriZo.Core.Contabilidad.RenglonLote("NotaCreditoProveedor", lote.Item1,
                    lote.Item4, lote.Item5, 0m,
                    resultado == null ? IxriZo.Core.Contabilidad.ResultadoRenglon.Fallido
                                      : IxriZo.Core.Contabilidad.ResultadoRenglon.Contabilizado,
                    resultado == null ? $"{detalle}: {errorAnular}" : $"{detalle}.", resultado));
            }
        }
    }
}
