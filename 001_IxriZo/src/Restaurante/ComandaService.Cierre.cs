using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using IxriZo.Configuracion;
using IxriZo.Inventario;
using IxriZo.Restaurante.Models;
using IxriZo.Ventas;
using Microsoft.Data.SqlClient;

namespace IxriZo.Restaurante;

public sealed partial class ComandaService
{
    /// <summary>
    /// Cierra la comanda en una sola venta: guarda la venta con las partidas vigentes, escribe los
    /// pagos, canjea puntos, aplica modificadores al inventario, devenga comisión y acumula puntos,
    /// todo en la misma transacción. Devuelve el IdVenta.
    /// </summary>
    public int CerrarComanda(int idComanda, int idFormaPago, int idCliente, int idUsuario,
        int idTienda, int idCaja, int idAlmacen, decimal tasaIva,
        List<PagoVenta>? pagos = null, string? observaciones = null,
        bool creditoSobreLimiteAutorizado = false)
    {
        AvisoExistencia = null;
        AvisoPuntos = null;
        using var cnn = Abrir();
        using var tx = cnn.BeginTransaction();
        try
        {
            // Partidas vigentes de la comanda (las canceladas, Status 5, no se cobran).
            var lineas = new List<(int idDet, int idArt, decimal cant, decimal precio, decimal desc, decimal sub, decimal iva, decimal total)>();
            using (var c = new SqlCommand(@"
                    SELECT IdDetalleComanda, IdArticulo, Cantidad, PrecioUnitario, ISNULL(Descuento,0) AS Descuento,
                           ISNULL(Subtotal,0) AS Subtotal, ISNULL(IVA,0) AS IVA, ISNULL(Total,0) AS Total
                    FROM   dbo.DetalleComandas
                    WHERE  IdComanda = @c AND ISNULL(Status,1) <> 5
                    ORDER  BY Linea", cnn, tx))
            {
                c.Parameters.AddWithValue("@c", idComanda);
                using var rd = c.ExecuteReader();
                while (rd.Read())
                    lineas.Add((Convert.ToInt32(rd["IdDetalleComanda"]), Convert.ToInt32(rd["IdArticulo"]),
                        Convert.ToDecimal(rd["Cantidad"]), Convert.ToDecimal(rd["PrecioUnitario"]),
                        Convert.ToDecimal(rd["Descuento"]), Convert.ToDecimal(rd["Subtotal"]),
                        Convert.ToDecimal(rd["IVA"]), Convert.ToDecimal(rd["Total"])));
            }
            if (lineas.Count == 0)
                throw new InvalidOperationException("La comanda no tiene partidas por cobrar.");

            var detalle = VentaDocumentoEsquema.CrearDetalle(false);
            var porRenglon = new List<RenglonResuelto>();
            foreach (var l in lineas)
            {
                DataRow r = detalle.NewRow();
                r["ArticuloId"] = l.idArt;
                r["Cantidad"] = l.cant;
                r["PrecioUnitario"] = l.precio;
                r["Descuento"] = l.desc;
                r["Impuesto"] = l.iva;
                r["Total"] = l.total;
                r["TasaIvaLinea"] = tasaIva;
                detalle.Rows.Add(r);
                porRenglon.Add(new RenglonResuelto(tasaIva, null, null));
            }

            decimal total = lineas.Sum(l => l.total);
            var tablaPagos = VentaDocumentoEsquema.CrearPagos();
            bool hayCredito = IxriZo.Cajas.FormasPagoFlags.EsCreditoClientes(idFormaPago)
                || (pagos != null && pagos.Any(p => IxriZo.Cajas.FormasPagoFlags.EsCreditoClientes(p.IdFormaPago)));
            var venta = new VentaPorGuardar
            {
                IdCliente = idCliente,
                NombreCliente = string.Empty,
                TipoCliente = string.Empty,
                IdFormaPagoPrincipal = idFormaPago,
                IdVendedor = idUsuario,
                Observaciones = observaciones ?? string.Empty,
                IdDocumentoOrigen = idComanda,
                TipoDocumentoOrigen = "Comanda",
                InicioCaptura = null,
                FolioReservado = null,
                Subtotal = lineas.Sum(l => l.sub),
                Descuento = lineas.Sum(l => l.desc),
                Iva = lineas.Sum(l => l.iva),
                Ieps = 0m,
                Total = total,
                SaldoPendiente = hayCredito ? total : 0m,
                DescuentoFormaPago = 0m,
                HayFormaCredito = hayCredito,
                CreditoSobreLimiteAutorizado = creditoSobreLimiteAutorizado,
                PuntosCanjeadosCantidad = 0m,
                PuntosCanjeadosPesos = 0m,
                EsEfectivoPorForma = new Dictionary<int, bool> { [idFormaPago] = false },
                Detalle = detalle,
                Pagos = tablaPagos,
                PorRenglon = porRenglon,
            };
            var ctx = new IxriZo.Ventas.ContextoCaja(idTienda, idCaja > 0 ? idCaja : null, idCaja, idAlmacen,
                idUsuario, string.Empty, HorarioSistema.Ahora());
            VentaGuardada guardada = new VentaGuardadoService().GuardarEnTx(cnn, tx, venta, ctx);
            int idVenta = guardada.IdVenta;
            string folio = guardada.Folio;

            // Pagos de la cuenta (con su propina por forma, si la hay).
            bool tieneIdCaja = ColumnaExiste(cnn, tx, "Pagos", "IdCaja");
            bool tienePropina = ColumnaExiste(cnn, tx, "Pagos", "Propina");
            foreach (PagoVenta p in pagos ?? new List<PagoVenta>())
                EscribirPagoPOS(cnn, tx, idVenta, p.IdFormaPago, p.Monto, idUsuario, idCaja,
                    p.Referencia, tieneIdCaja, tienePropina, p.Propina, 0, p.PropinaPorForma);

            // El canje va en el mismo tx: si falla, se deshace la venta.
            CanjearPuntosCierre(tx, idVenta, idCliente, folio, idUsuario, pagos);

            // Salidas de los modificadores que afectan inventario.
            var ledger = new ConsumoOcurrido();
            foreach (var l in lineas)
                AplicarModificadoresInventario(l.idDet, l.cant, idAlmacen, idVenta, cnn, tx, ledger,
                    folio: folio, referencia: folio, idUsuario: idUsuario, idArticuloPlatillo: l.idArt);

            DevengarComisionCierre(cnn, tx, idComanda, idVenta, idUsuario);
            AcumularPuntosCierre(cnn, tx, idVenta, idCliente, total, folio, idUsuario, pagos);

            using (var c = new SqlCommand(
                "UPDATE dbo.MaestroComandas SET Status = @s, IdVenta = @v WHERE IdComanda = @c", cnn, tx))
            {
                c.Parameters.AddWithValue("@s", (int)StatusComanda.Cobrada);
                c.Parameters.AddWithValue("@v", idVenta);
                c.Parameters.AddWithValue("@c", idComanda);
                c.ExecuteNonQuery();
            }

            AvisoExistencia = ledger.Aviso(tx, "La cuenta " + folio);
            tx.Commit();
            return idVenta;
        }
        catch
        {
            try { tx.Rollback(); } catch { }
            throw;
        }
    }
}
