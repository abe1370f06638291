using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using IxriZo.Articulos;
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

            var venta = VentaDelCierre(lineas, idComanda, idFormaPago, idCliente, idUsuario, pagos, observaciones,
                creditoSobreLimiteAutorizado, tx);
            var ctx = new IxriZo.Ventas.ContextoCaja(idTienda, idCaja > 0 ? idCaja : null, idCaja, idAlmacen,
                idUsuario, string.Empty, HorarioSistema.Ahora());
            VentaGuardada guardada = new VentaGuardadoService().GuardarEnTx(cnn, tx, venta, ctx);
            int idVenta = guardada.IdVenta;
            string folio = guardada.Folio;

            // Cargo a habitación (HABITACION:estancia): va a la cuenta del titular de la estancia
            // abierta, en este tx, como en lavandería, con la propina de su línea.
            foreach (PagoVenta p in (pagos ?? new List<PagoVenta>()).Where(p => p.Monto > 0m && IxriZo.Lavanderia.LavanderiaService.EsCargoHabitacion(p.Referencia)))
            {
                var estancia = int.TryParse(p.Referencia.Substring("HABITACION:".Length), out int idEstancia)
                    ? HabitacionesService.ResolverParaCargo(idEstancia, tx) : null;
                if (estancia == null)
                    throw new InvalidOperationException("La estancia elegida para el cargo a habitación ya no está abierta. No se cobró nada.");
                IxriZo.Clientes.MovimientosClientesService.RegistrarMovimiento(estancia.Value.IdCliente, "Venta", p.Monto + p.Propina,
                    idVenta, null, null, folio, "Cargo a habitación " + estancia.Value.Habitacion + " — comanda " + idComanda,
                    idUsuario > 0 ? idUsuario : (int?)null, tx, null, true, null);
            }

            // Los pagos los escribió el guardado: aquí sólo se sella la propina en un pago de su forma
            // (sin pago de esa forma, la propina va en su propio renglón). El monedero o el crédito
            // del cliente que la lleva la paga también: el guardado sólo les cobró la cuenta.
            if (ColumnaExiste(cnn, tx, "Pagos", "Propina"))
            {
                bool porForma = ColumnaExiste(cnn, tx, "Pagos", "PropinaPorForma");
                foreach (PagoVenta p in (pagos ?? new List<PagoVenta>()).Where(p => p.Propina > 0m))
                {
                    var vale = (p.Referencia ?? "").StartsWith("MONEDERO:", StringComparison.Ordinal)
                        ? IxriZo.Clientes.MonederoService.BuscarPorCodigo(p.Referencia!.Substring("MONEDERO:".Length).Trim(), tx) : null;
                    if (vale is { Activo: true })
                        IxriZo.Clientes.MonederoService.AplicarMovimiento(vale.IdMonedero, "Consumo", -p.Propina, idVenta, folio,
                            "Propina de la comanda " + idComanda, idUsuario, tx, validarNoNegativo: true);
                    else if (IxriZo.Cajas.FormasPagoFlags.EsCreditoClientes(p.IdFormaPago))
                        IxriZo.Clientes.MovimientosClientesService.RegistrarMovimiento(idCliente, "Venta", p.Propina, idVenta, null, null,
                            folio, "Propina de la comanda " + idComanda, idUsuario > 0 ? idUsuario : (int?)null, tx);
                    using var c = new SqlCommand("UPDATE TOP (1) dbo.Pagos SET Propina = ISNULL(Propina, 0) + @prop"
                        + (porForma && p.PropinaPorForma ? ", PropinaPorForma = 1" : "")
                        + " WHERE IdVenta = @v AND IdFormaPago = @fp", cnn, tx);
                    c.Parameters.AddWithValue("@prop", p.Propina);
                    c.Parameters.AddWithValue("@v", idVenta);
                    c.Parameters.AddWithValue("@fp", p.IdFormaPago);
                    if (c.ExecuteNonQuery() == 0)
                        EscribirPagoPOS(cnn, tx, idVenta, p.IdFormaPago, 0m, idUsuario, idCaja, p.Referencia,
                            ColumnaExiste(cnn, tx, "Pagos", "IdCaja"), true, p.Propina, 0, p.PropinaPorForma);
                }
            }

            // El canje va en el mismo tx: si falla, se deshace la venta.
            CanjearPuntosCierre(tx, idVenta, idCliente, folio, idUsuario, pagos);

            // Salidas de los modificadores que afectan inventario.
            var ledger = new ConsumoOcurrido();
            foreach (var l in lineas)
                AplicarModificadoresInventario(l.idDet, l.cant, idAlmacen, idVenta, cnn, tx, ledger,
                    folio: folio, referencia: folio, idUsuario: idUsuario, idArticuloPlatillo: l.idArt);

            DevengarComisionCierre(cnn, tx, idComanda, idVenta, idUsuario);
            AcumularPuntosCierre(cnn, tx, idVenta, idCliente, venta.Total, folio, idUsuario, pagos);

            using (var c = new SqlCommand(SqlComandaCobrada, cnn, tx))
            {
                c.Parameters.AddWithValue("@s", (int)StatusComanda.Cobrada);
                c.Parameters.AddWithValue("@v", idVenta);
                c.Parameters.AddWithValue("@c", idComanda);
                c.Parameters.AddWithValue("@libre", (int)StatusMesa.Libre);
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

    /// <summary>
    /// La venta que deja el cierre: las partidas vigentes con la tasa de IVA de su platillo y los
    /// pagos de la cuenta en la tabla de pagos, que el guardado escribe.
    /// </summary>
    internal static VentaPorGuardar VentaDelCierre(
        IReadOnlyList<(int idDet, int idArt, decimal cant, decimal precio, decimal desc, decimal sub, decimal iva, decimal total)> lineas,
        int idComanda, int idFormaPago, int idCliente, int idUsuario, List<PagoVenta>? pagos,
        string? observaciones, bool creditoSobreLimiteAutorizado, SqlTransaction? tx = null)
    {
        var detalle = VentaDocumentoEsquema.CrearDetalle(false);
        var porRenglon = new List<RenglonResuelto>();
        foreach (var l in lineas)
        {
            // La tasa de IVA de cada platillo, como la calcula CalcularPartida.
            decimal tasa = TasaIvaDeArticulo(ArticuloCache.Obtener(l.idArt));
            DataRow r = detalle.NewRow();
            r["ArticuloId"] = l.idArt;
            r["Cantidad"] = l.cant;
            r["PrecioUnitario"] = l.precio;
            r["Descuento"] = l.desc;
            r["Impuesto"] = l.iva;
            r["Total"] = l.total;
            r["TasaIvaLinea"] = tasa;
            detalle.Rows.Add(r);
            porRenglon.Add(new RenglonResuelto(tasa, null, null));
        }

        decimal total = lineas.Sum(l => l.total);
        // Los pagos van en la tabla, como en el cobro del POS: el guardado los escribe una vez y
        // consume el monedero activo del código de MONEDERO:código (MonederoId y MonederoCodigo).
        var tablaPagos = VentaDocumentoEsquema.CrearPagos();
        tablaPagos.Columns.Add("MonederoId", typeof(int));
        tablaPagos.Columns.Add("MonederoCodigo", typeof(string));
        foreach (PagoVenta p in pagos ?? new List<PagoVenta>())
        {
            string? codigo = (p.Referencia ?? "").StartsWith("MONEDERO:", StringComparison.Ordinal) ? p.Referencia!.Substring("MONEDERO:".Length).Trim() : null;
            var monedero = codigo == null ? null : IxriZo.Clientes.MonederoService.BuscarPorCodigo(codigo, tx);
            tablaPagos.Rows.Add(p.IdFormaPago, null, p.Monto, null, p.Referencia, null, null,
                monedero is { Activo: true } ? monedero.IdMonedero : (int?)null, codigo);
        }
        bool hayCredito = IxriZo.Cajas.FormasPagoFlags.EsCreditoClientes(idFormaPago)
            || (pagos != null && pagos.Any(p => IxriZo.Cajas.FormasPagoFlags.EsCreditoClientes(p.IdFormaPago)));
        return new VentaPorGuardar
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
            // A crédito queda lo que no se pagó con otra forma (sin pagos, todo).
            SaldoPendiente = hayCredito ? Math.Max(0m, total - (pagos ?? new List<PagoVenta>())
                .Where(p => !IxriZo.Cajas.FormasPagoFlags.EsCreditoClientes(p.IdFormaPago)).Sum(p => p.Monto)) : 0m,
            DescuentoFormaPago = 0m,
            HayFormaCredito = hayCredito,
            CreditoSobreLimiteAutorizado = creditoSobreLimiteAutorizado,
            PuntosCanjeadosCantidad = 0m,
            PuntosCanjeadosPesos = 0m,
            EsEfectivoPorForma = VentaGuardadoService.FormasQueDecidenElCambio(tablaPagos, idFormaPago).Append(idFormaPago)
                .Distinct().ToDictionary(f => f, IxriZo.Cajas.CajaService.EsFormaPagoEfectivo),
            Detalle = detalle,
            Pagos = tablaPagos,
            PorRenglon = porRenglon,
        };
    }

    /// <summary>
    /// SQL que deja la comanda cobrada con su venta y su hora de cierre, la venta con su comanda,
    /// libera su mesa (o las de su grupo) y cierra su tiempo abierto, como la cancelación.
    /// </summary>
    internal static string SqlComandaCobrada => @"
                UPDATE dbo.MaestroComandas SET Status = @s, IdVenta = @v, FechaCierre = " + HorarioSistema.SqlAhora() + @"
                WHERE  IdComanda = @c;
                UPDATE dbo.Ventas SET IdComanda = @c WHERE IdVenta = @v;
                UPDATE m SET Status = @libre
                FROM   dbo.Mesas m
                INNER JOIN dbo.MaestroComandas mc ON mc.IdComanda = @c
                INNER JOIN dbo.Mesas cm ON cm.IdMesa = mc.IdMesa
                WHERE  m.IdMesa = cm.IdMesa OR m.IdGrupoMesa = cm.IdGrupoMesa;
                IF OBJECT_ID(N'dbo.ComandaTiempos', N'U') IS NOT NULL
                UPDATE dbo.ComandaTiempos SET FechaFin = ISNULL(FechaFin, " + HorarioSistema.SqlAhora() + @"), Activo = 0 WHERE IdComanda = @c AND FechaFin IS NULL;";
}
