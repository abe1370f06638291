/*
 * Turns customer advance payments and their refunds, read from cash-drawer movements in a date
 * range, into accounting entries. It first checks which tables and columns exist, then loads the
 * matching movements into memory before doing any other work with them. Each movement gets its tax
 * portions (IVA and the IEPS amount), a payment destination, a legal entity and store accounts,
 * and then a built entry plan that RegistrarGrupo records on the Resultado. Caches keyed by store
 * and by document live for the whole run, and advance receipts are added to the receipts cache as
 * they are posted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Linq;
using System.Text;
using Dapper;
using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;
using N = IxriZo.Core.Contabilidad.ContabilizacionAutomaticaSql;

namespace IxriZo.Contabilidad
{
    public static partial class ContabilizacionAutomaticaService
    {
        // ── El anticipo de cliente ──────────────────────────────
        private static void AnticiposDeClientes(DateTime desde, DateTime hasta, bool escribir, Resultado r, RazonSocialDeDocumentos rc)
        {
            // This one connection serves the schema check, the movement query and every helper
            // lookup in the loop, and is disposed when the method returns.
            using var cnn = SqlConnectionFactory.OpenNew("AnticiposDeClientes");
            N.OpcionesAnticipos o;
            // Returns a single row of 0/1 flags saying whether each optional table or column
            // exists; DP holds the first detail-table name found among three candidates, or an
            // empty string.
            using (var cmd = new SqlCommand(
                @"
SELECT CASE WHEN OBJECT_ID('dbo.movimientos_caja','U') IS NULL OR COL_LENGTH('dbo.movimientos_caja','origen_documento') IS NULL
              OR COL_LENGTH('dbo.movimientos_caja','id_forma_pago') IS NULL OR COL_LENGTH('dbo.movimientos_caja','id_documento') IS NULL
            THEN 0 ELSE 1 END AS MC,
       CASE WHEN COL_LENGTH('dbo.movimientos_caja','id_tienda') IS NULL THEN 0 ELSE 1 END AS TD,
       CASE WHEN COL_LENGTH('dbo.movimientos_caja','id_caja') IS NULL THEN 0 ELSE 1 END AS CJ,
       CASE WHEN OBJECT_ID('dbo.Pedidos','U') IS NULL THEN 0 ELSE 1 END AS PE,
       CASE WHEN COL_LENGTH('dbo.Pedidos','IEPS') IS NULL THEN 0 ELSE 1 END AS PI,
       CASE WHEN OBJECT_ID('dbo.DetailPedidos','U') IS NOT NULL THEN N'DetailPedidos'
            WHEN OBJECT_ID('dbo.DetallePedidos','U') IS NOT NULL THEN N'DetallePedidos'
            WHEN OBJECT_ID('dbo.PedidosDetalle','U') IS NOT NULL THEN N'PedidosDetalle' ELSE N'' END AS DP,
       CASE WHEN OBJECT_ID('dbo.LavOrdenes','U') IS NULL OR OBJECT_ID('dbo.LavOrdenDetalle','U') IS NULL THEN 0 ELSE 1 END AS LV,
       CASE WHEN COL_LENGTH('dbo.Articulos','TasaIVA') IS NULL THEN 0 ELSE 1 END AS TA,
       CASE WHEN COL_LENGTH('dbo.Articulos','Exento') IS NULL THEN 0 ELSE 1 END AS EX,
       CASE WHEN COL_LENGTH('dbo.Ventas','DocumentoOrigenId') IS NULL OR COL_LENGTH('dbo.Ventas','TipoDocumentoOrigen') IS NULL
            THEN 0 ELSE 1 END AS VO", cnn))
            using (var rd = cmd.ExecuteReader())
            {
                // No row means nothing is reported at all; the method simply returns.
                if (!rd.Read()) return;
                // Argument order must match the SELECT column order; index 5 is the only string
                // (the detail-table name), all others are converted from 0/1 to bool.
                o = new N.OpcionesAnticipos(
                    rd.GetInt32(0) == 1, rd.GetInt32(1) == 1, rd.GetInt32(2) == 1,
                    rd.GetInt32(3) == 1, rd.GetInt32(4) == 1, rd.GetString(5),
                    rd.GetInt32(6) == 1, rd.GetInt32(7) == 1, rd.GetInt32(8) == 1,
                    rd.GetInt32(9) == 1);
            }
            // When the options say the source data is not usable, no renglones are added.
            if (!o.Disponible) return;

            // Rows are copied into this list and the reader is closed before the loop, because the
            // loop runs further commands on the same connection; Ya marks a movement that was
            // already posted.
            var caps = new List<(int IdMov, DateTime Fecha, string Tipo, decimal Monto, int? IdFormaPago,
                int? IdDocumento, string Sello, int? IdTienda, int? IdCaja, bool Ya)>();
            using (var cmd = new SqlCommand(N.MovimientosAnticipo(o), cnn))
            {
                Rango(cmd, desde, hasta);
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                        caps.Add((
                            Convert.ToInt32(rd["IdMov"]), Convert.ToDateTime(rd["Fecha"]), rd["Tipo"]?.ToString() ?? "",
                            Convert.ToDecimal(rd["Monto"]), Int(rd["IdFormaPago"]), Int(rd["IdDocumento"]), rd["Sello"]?.ToString() ?? "",
                            Int(rd["IdTienda"]), Int(rd["IdCaja"]), Convert.ToBoolean(rd["Ya"])));
            }
            // With no movements the catalogs, bank accounts and readers below are never loaded.
            if (caps.Count == 0) return;

            // Loaded once per run; the readers are functions of the year, so each movement gets
            // the configuration of its own year.
            var formas = IxriZo.Cajas.FormasPagoFlags.Catalogo().ToDictionary(f => f.Id, f => f);
            var bancos = PolizaPeriodoService.CuentasBancariasContables(cnn);
            var lector = ContabilidadPuntosConfig.Lector();
            var lectorCanje = ContabilidadPuntosConfig.LectorCanje();
            var cache = new Dictionary<int, (CuentasIngresos C, string Suc)>();
            var docCache = new Dictionary<(string tipo, int id), DocumentoAnticipo>();
            var recibosCache = new Dictionary<(string tipo, int id), List<(decimal LineaBruta, decimal Iva, decimal IepsCuota)>>();

            // Primero los anticipos y después los retiros, cada grupo por fecha.
            foreach (var cap in caps.OrderBy(x => x.Tipo == "Retiro").ThenBy(x => x.Fecha).ThenBy(x => x.IdMov))
            {
                // Any Tipo equal to "Retiro", ignoring case, is a refund; every other Tipo is
                // handled as an advance received.
                bool devolucion = string.Equals(cap.Tipo, "Retiro", StringComparison.OrdinalIgnoreCase);
                string origen = devolucion ? "DevolucionAnticipo" : "AnticipoCliente";
                string folio = devolucion ? PolizaAnticipoPlan.FolioDevolucion(cap.IdMov) : PolizaAnticipoPlan.FolioRecibo(cap.IdMov);

                // Already-posted movements still get a YaEstaba renglon so they show up in the
                // result, but nothing else is done for them.
                if (cap.Ya) { r.Renglones.Add(new RenglonLote(origen, cap.IdMov, folio, cap.Fecha.Date, cap.Monto, ResultadoRenglon.YaEstaba, "Ya está contabilizado.", IdTienda: cap.IdTienda)); continue; }

                // A missing or non-positive document id fails the row, because the tax split comes
                // from the pedido or laundry order.
                if (!(cap.IdDocumento.HasValue && cap.IdDocumento.Value > 0))
                { r.Renglones.Add(new RenglonLote(origen, cap.IdMov, folio, cap.Fecha.Date, cap.Monto, ResultadoRenglon.Fallido, "El renglón de caja del anticipo no dice de qué pedido u orden es: no se sabe qué parte es IVA. Capture la póliza a mano.", IdTienda: cap.IdTienda)); continue; }
                int idDoc = cap.IdDocumento.Value;

                string notaVentaEnLibro = "";

                // alicVal is the IVA amount in money, not a rate; cuotaVal is passed through to
                // the plan as returned by the proportion helpers.
                decimal alicVal;
                decimal cuotaVal;
                if (!devolucion)
                {
                    // Si la venta del documento está en el libro, la póliza de
                    // ella causó el IVA: no se causa otra vez por el apartado
                    // y el anticipo entra entero sin IVA.
                    if (DocEnLibro(cnn, o, cap.Sello, idDoc)) { alicVal = 0m; cuotaVal = 0m; notaVentaEnLibro = " La venta de su documento ya estaba en el libro y causó su IVA: el anticipo entra sin IVA."; }
                    else
                    {
                        // Example: a 116.00 advance with a rate of 0.137931 gives 15.999996, which
                        // rounds to 16.00; any non-empty warning fails the row instead.
                        var (alic, cuota, adv) = PolizaAnticipoPlan.ProporcionDelDocumento(DocumentoDe(cnn, o, docCache, cap.Sello, idDoc));
                        if (adv.Length > 0) { r.Renglones.Add(new RenglonLote(origen, cap.IdMov, folio, cap.Fecha.Date, cap.Monto, ResultadoRenglon.Fallido, adv, IdTienda: cap.IdTienda)); continue; }
                        alicVal = Math.Round(cap.Monto * alic, 2, MidpointRounding.AwayFromZero); cuotaVal = cuota;
                    }
                }
                else
                {
                    // El IVA y el IEPS del anticipo YA están causados. La
                    // devolución se reparte con la proporción de lo recibido.
                    var proporcion = PolizaAnticipoPlan.ProporcionIva(RecibosDe(cnn, recibosCache, cap.Sello, idDoc));
                    // A refund with no receipts for its document is Omitido rather than Fallido,
                    // since the receipt itself was not posted by this process.
                    if (proporcion == null) { r.Renglones.Add(new RenglonLote(origen, cap.IdMov, folio, cap.Fecha.Date, cap.Monto, ResultadoRenglon.Omitido, "Devuelve un anticipo cuyo recibo no está en el libro (anterior a la fecha de inicio, o se capturó a mano): la devolución tampoco se asienta sola.", IdTienda: cap.IdTienda)); continue; }
                    // The refund's IVA comes from what the receipts recorded, and the second item
                    // of the proportion supplies cuotaVal.
                    alicVal = PolizaAnticipoPlan.IvaYaCausado(cap.Monto, proporcion);
                    cuotaVal = proporcion.Value.Item2;
                }

                // A null destination means the payment method could not be resolved to cash drawer
                // or bank.
                var (destino, listo, aviso, fallo, referencia) = DestinoDe(cap.IdFormaPago, formas, bancos, lector(cap.Fecha.Year));
                if (!destino.HasValue) { r.Renglones.Add(new RenglonLote(origen, cap.IdMov, folio, cap.Fecha.Date, cap.Monto, ResultadoRenglon.Fallido, "El anticipo no tiene forma de pago: no se sabe si entró al cajón o al banco. Capture la póliza a mano.", IdTienda: cap.IdTienda)); continue; }
                // A non-null reason from the redemption check fails the row with that text as its
                // motive.
                string parcial = MotivoCanjeParcial(destino, lectorCanje(cap.Fecha.Year));
                if (parcial != null) { r.Renglones.Add(new RenglonLote(origen, cap.IdMov, folio, cap.Fecha.Date, cap.Monto, ResultadoRenglon.Fallido, parcial, IdTienda: cap.IdTienda)); continue; }
                // Warnings from resolving the legal entity are added to r.Avisos even when the
                // resolution succeeds.
                ResolucionRazonSocial rs = rc.Rs.DeDocumento(cap.IdCaja, null, cap.IdTienda, cap.Fecha);
                RazonSocialDeDocumentos.Avisar(r.Avisos, rs);
                if (!rs.Resuelta) { r.Renglones.Add(new RenglonLote(origen, cap.IdMov, folio, cap.Fecha.Date, cap.Monto, ResultadoRenglon.Fallido, rs.Error, IdTienda: cap.IdTienda)); continue; }
                // Store accounts are read through the per-store cache, so each store is read only
                // once per run.
                var (cuentas, margen) = Sucursal(cnn, cache, cap.IdTienda);
                var poliza = PolizaAnticipoPlan.Construir(
                    new MovimientoAnticipo(cap.IdMov, cap.Fecha, cap.Monto, devolucion, new Cobro(destino.Value, cap.Monto, aviso, fallo, referencia), cap.IdTienda, cap.IdCaja),
                    (alicVal, cuotaVal), cuentas, margen);
                // When the plan declines to emit, its own Motivo becomes the failure text.
                if (!poliza.Emite) { r.Renglones.Add(new RenglonLote(origen, cap.IdMov, folio, cap.Fecha.Date, cap.Monto, ResultadoRenglon.Fallido, poliza.Motivo, IdTienda: cap.IdTienda)); continue; }

                // Only Sello "AnticipoPedido" is described as a pedido; every other Sello is
                // described as a laundry order.
                string tag = cap.Sello == "AnticipoPedido" ? $"del pedido {idDoc}" : $"de la orden de lavandería {idDoc}";
                string concepto = (devolucion ? $"Devolución del anticipo {tag}" : $"Anticipo {tag}") + $" ({cap.Fecha:dd/MM/yyyy})" + rc.EnConcepto(rs.IdRazonSocial, cap.Fecha);
                var regMov = new List<(int IdMov, string Folio, decimal Importe, string Partidas)> { (cap.IdMov, folio, ContabilizacionAutomatica.Importe(poliza.Partidas), ContabilizacionAutomatica.Serializar(poliza.Partidas)) };
                // Remembers where this movement's renglones begin, so the note below is added only
                // to the ones RegistrarGrupo appends for this movement.
                int primerRenglon = r.Renglones.Count;
                // Refunds are posted as Egreso and advances as Ingreso; the folio gets the
                // legal-entity suffix, and the callback does nothing.
                RegistrarGrupo(r, escribir, origen, "Clientes", devolucion ? "DevolucionAnticipo" : "AnticipoCliente", devolucion ? TipoPoliza.Egreso : TipoPoliza.Ingreso, folio + rc.Sufijo(rs.IdRazonSocial, cap.Fecha), concepto, poliza.Partidas, cap.Fecha.Date, cap.IdTienda, regMov, () => { }, rs.IdRazonSocial);
                // RenglonLote is copied with a changed Motivo, because the list holds immutable
                // records.
                if (notaVentaEnLibro.Length > 0) for (int i = primerRenglon; i < r.Renglones.Count; i++) r.Renglones[i] = r.Renglones[i] with { Motivo = r.Renglones[i].Motivo + notaVentaEnLibro };
                // Adds the amount received and both tax values for this advance to the receipts
                // list for its document.
                if (!devolucion && alicVal >= 0m) RecibosDe(cnn, recibosCache, cap.Sello, idDoc).Add((cap.Monto, cuotaVal, alicVal));
            }

            // Cuentas de ingresos de la tienda y la de anticipos de clientes (una lectura por tienda).
            (CuentasIngresos, string) Sucursal(SqlConnection c, Dictionary<int, (CuentasIngresos C, string Suc)> k, int? tienda)
            {
                // Bundles the connection, cache and result into one state value handed by
                // reference to CuentasDeAnticipos.
                var e = new EstadoAnticipos { cnn = c, cache = k, r = r };
                return CuentasDeAnticipos(tienda, ref e);
            }
        }
    }
}
