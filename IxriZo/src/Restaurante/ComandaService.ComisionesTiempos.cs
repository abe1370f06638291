using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using IxriZo;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Restaurante.Models;
using Microsoft.Data.SqlClient;

namespace IxriZo.Restaurante;

public sealed partial class ComandaService
{
    /// <summary>Aviso cuando la acumulación de puntos del último cierre falló (la venta sí se guardó).</summary>
    public string AvisoPuntos { get; private set; }
    public string AvisoExistencia { get; private set; }

    #region Comisiones (al cierre de cuenta)

    /// <summary>
    /// Devenga la comisión del mesero por la cuenta ya cobrada y cerrada, mediante
    /// <see cref="ComisionService.DevengarDocumento"/>.
    /// Una falla se registra en el log y se propaga.
    /// </summary>
    private void DevengarComisionCierre(SqlConnection cnn, SqlTransaction tx,
        int idComanda, int idVenta, int idUsuario)
    {
        try
        {
            int idEmpleado;
            using (var c = new SqlCommand(
                "SELECT ISNULL(IdMesero,0) FROM dbo.MaestroComandas WHERE IdComanda = @c", cnn, tx))
            {
                c.Parameters.AddWithValue("@c", idComanda);
                object r = c.ExecuteScalar();
                idEmpleado = r == null || r == DBNull.Value ? 0 : Convert.ToInt32(r);
            }
            // A bill with no waiter, or a waiter id of 0, earns no commission and nothing more is
            // queried.
            if (idEmpleado <= 0) return;

            // Sin reglas activas no hay nada que devengar.
            using (var c = new SqlCommand(
                @"SELECT CASE WHEN OBJECT_ID('dbo.ComisionReglas','U') IS NULL THEN 0
                               ELSE (SELECT COUNT(*) FROM dbo.ComisionReglas WHERE Activo = 1) END", cnn, tx))
            {
                // If the rules table is missing, the count comes back as 0 and the method returns
                // the same way as when there are no active rules.
                if (Convert.ToInt32(c.ExecuteScalar() ?? 0) == 0) return;
            }

            // Columnas opcionales: el SELECT se arma con las que existen.
            string cortesia = ColumnaExisteComision(cnn, tx, "DetalleComandas", "EsCortesia")
                ? "ISNULL(dc.EsCortesia,0)" : "CAST(0 AS BIT)";
            string catCol = ColumnaExisteComision(cnn, tx, "Articulos", "IdCategoria")
                ? "ISNULL(a.IdCategoria,0)" : "0";
            string famCol = ColumnaExisteComision(cnn, tx, "Articulos", "IdFamilia")
                ? "ISNULL(a.IdFamilia,0)" : "0";
            // Costo: el promedio de existencias si existe; si no, el costo del artículo.
            string costoCol = ColumnaExisteComision(cnn, tx, "Existencias", "CostoPromedio")
                ? "(SELECT TOP 1 ISNULL(ex.CostoPromedio,0) FROM dbo.Existencias ex " +
                  " WHERE ex.IdArticulo = dc.IdArticulo ORDER BY ex.CostoPromedio DESC)"
                : ColumnaExisteComision(cnn, tx, "Articulos", "Costo") ? "ISNULL(a.Costo,0)" : "0";

            var lineas = new List<(int idDet, IxriZo.Core.Ventas.LineaComisionable l)>();
            using (var c = new SqlCommand($@"
                    SELECT dc.IdDetalleComanda, dc.IdArticulo, {catCol} AS Cat, {famCol} AS Fam,
                           dc.Cantidad, dc.Total, {cortesia} AS Cortesia,
                           ISNULL({costoCol}, 0) AS Costo
                    FROM   dbo.DetalleComandas dc
                    INNER  JOIN dbo.Articulos a ON a.IdArticulo = dc.IdArticulo
                    WHERE  dc.IdComanda = @c AND ISNULL(dc.Status,1) <> 5", cnn, tx))
            {
                c.Parameters.AddWithValue("@c", idComanda);
                using (var rd = c.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        decimal costoU = Convert.ToDecimal(rd["Costo"]);
                        lineas.Add((Convert.ToInt32(rd["IdDetalleComanda"]),
                            new IxriZo.Core.Ventas.LineaComisionable(
                                Convert.ToInt32(rd["IdArticulo"]),
                                Convert.ToInt32(rd["Cat"]),
                                Convert.ToInt32(rd["Fam"]),
                                Convert.ToDecimal(rd["Cantidad"]),
                                Convert.ToDecimal(rd["Total"]),
                                costoU > 0m ? (decimal?)costoU : null,
                                rd["Cortesia"] != DBNull.Value && Convert.ToBoolean(rd["Cortesia"]))));
                    }
                }
            }
            if (lineas.Count == 0) return;

            var svc = new ComisionService();
            svc.DevengarDocumento(idEmpleado, idVenta, "Venta", HorarioSistema.Ahora(),
                lineas, idUsuario, tx);
        }
        catch (Exception ex)
        {
            IxriZo.Helpers.AppLogger.Debug($"[Comisiones] cierre {idComanda}: {ex.Message}");
            // The error is rethrown after logging, so a commission failure brings down the close
            // that called this method.
            throw;
        }
    }

    private static bool ColumnaExisteComision(SqlConnection cnn, SqlTransaction tx, string tabla, string col)
    {
        try
        {
            using var c = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn, tx);
            c.Parameters.AddWithValue("@t", "dbo." + tabla);
            c.Parameters.AddWithValue("@c", col);
            return Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
        }
        catch (Exception ex)
        {
            IxriZo.Helpers.AppLogger.Debug($"[Comisiones] {ex.Message}");
            // Any error while checking a column is treated as the column being missing, so the
            // query falls back to the default expression.
            return false;
        }
    }
    #endregion

    /// <summary>
    /// Acumula puntos por el total ya cobrado de la cuenta. Va en su propio try: si
    /// falla la acumulación, la VENTA YA QUEDÓ guardada y sólo se deja el aviso en
    /// <see cref="AvisoPuntos"/>.
    /// </summary>
    private void AcumularPuntosCierre(SqlConnection cnn, SqlTransaction tx,
        int idVenta, int idCliente, decimal total, string folio, int idUsuario,
        List<PagoVenta> pagos)
    {
        // The warning is cleared at the start, so a message left from an earlier close never shows
        // up for this bill.
        AvisoPuntos = null;
        decimal puntos = 0;
        try
        {
            if (!IxriZo.Clientes.PuntosClientesService.Habilitado()) return;
            if (!IxriZo.Clientes.PuntosClientesService.ClienteAcumula(idCliente, tx)) return;

            // Sólo lo que NO se pagó con puntos: a lo canjeado no se le vuelven a dar puntos.
            decimal pagadoConPuntos = MontoPagadoConPuntos(pagos);
            // Lo cobrado a crédito de clientes (fiado) no genera puntos cuando la
            // configuración lo excluye; las demás formas de pago sí.
            decimal fiado = 0m;
            // Credit payments are only added up when the setting excludes credit. Otherwise fiado
            // stays 0 and every payment method earns points.
            if (IxriZo.Clientes.PuntosClientesService.ExcluirCredito() && pagos != null)
                foreach (PagoVenta px in pagos)
                    if (px.Monto > 0 && IxriZo.Cajas.FormasPagoFlags.EsCreditoClientes(px.IdFormaPago))
                        fiado += px.Monto;
            var res = IxriZo.Clientes.PuntosClientesService.AcumularPorVenta(cnn, tx, idVenta,
                idCliente, pagadoConPuntos, fiado, "ACUM-" + folio,
                "Puntos por consumo en mesa (cuenta " + folio + ")", idUsuario);
            puntos = res.Total;
        }
        catch (Exception ex)
        {
            // puntos is still 0 whenever AcumularPuntosCierre throws, because it is only set after
            // the earn call returns. The logged and shown point count is therefore 0 in that case.
            IxriZo.Helpers.AppLogger.Error(
                $"[Puntos.Comanda] cuenta {folio} (IdVenta={idVenta}), cliente {idCliente}: " +
                $"NO se acumularon {puntos:N0} puntos. La venta SÍ se guarda.", ex);
            AvisoPuntos =
                $"No se pudieron acumular {puntos:N0} puntos al cliente en la cuenta {folio}.\n\n" +
                $"Detalle: {ex.Message}\n\n" +
                $"La cuenta SÍ se cobró. Los puntos se pueden abonar a mano desde " +
                $"Clientes → Puntos de Clientes.";
        }
    }

    /// <summary>Lo que el cliente pagó con forma «Por puntos»: no genera puntos nuevos.</summary>
    private static decimal MontoPagadoConPuntos(List<PagoVenta> pagos)
    {
        if (pagos == null || pagos.Count == 0) return 0m;
        try
        {
            return IxriZo.Clientes.PuntosClientesService.PesosPagadosConPuntos(
                pagos.Select(p => (p.IdFormaPago, p.Monto)));
        }
        catch { return 0m; }
    }

    /// <summary>
    /// Descuenta los puntos de los pagos «por puntos» del cierre.
    /// SE LLAMA DENTRO de la transacción del cierre con el MISMO tx: el canje debe cometer
    /// o deshacer junto con el cobro. Si no se puede canjear, lanza y se revierte todo.
    /// </summary>
    private static void CanjearPuntosCierre(SqlTransaction tx, int idVenta, int idCliente,
        string folio, int idUsuario, List<PagoVenta> pagos)
    {
        if (pagos == null || pagos.Count == 0) return;

        decimal puntos = 0m;
        foreach (PagoVenta p in pagos)
        {
            // Payments of zero or less are skipped, so refunds or empty rows never convert into
            // points.
            if (p.Monto <= 0) continue;
            if (!IxriZo.Clientes.PuntosClientesService.EsFormaPorPuntos(p.IdFormaPago)) continue;
            decimal? valor = IxriZo.Clientes.PuntosClientesService.ValorCanjeDeForma(p.IdFormaPago);
            // A points payment with no value per point stops the whole close instead of being
            // skipped. Otherwise the bill would be charged without any points being taken from the
            // customer.
            if (!valor.HasValue)
                throw new InvalidOperationException(
                    "La forma de pago elegida está marcada «Por puntos» pero no tiene capturado " +
                    "cuánto vale un punto. Captúrelo en Catálogos → Formas de pago, o cobre con otra forma.");
            puntos += IxriZo.Core.Clientes.PuntosLineaCalculo.PuntosParaImporte(p.Monto, valor.Value);
        }
        // The enabled and customer checks come only after the payments are summed. A bill with no
        // points payment is never blocked by them, even if points are turned off.
        if (puntos <= 0m) return;

        if (!IxriZo.Clientes.PuntosClientesService.Habilitado())
            throw new InvalidOperationException(
                "El sistema de puntos no está habilitado: no se puede cobrar con puntos.");
        if (!IxriZo.Clientes.PuntosClientesService.ClienteCanjea(idCliente, tx))
            throw new InvalidOperationException(
                "Para cobrar con puntos hay que elegir el cliente de la cuenta (botón «★ Cliente»). " +
                "El público en general no tiene puntos.");

        // Descuenta en el mismo tx del cierre.
        IxriZo.Clientes.PuntosClientesService.Canjear(
            idCliente, puntos, idVenta, "CANJE-" + folio,
            $"Canje de {puntos:N0} puntos en cuenta {folio}", idUsuario, tx);
    }

    #region Modificadores

    /// <summary>
    /// Costea los modificadores de una línea que afectan inventario
    /// (<c>AfectaInventario = 1</c>), con el costo del insumo capturado dentro de la
    /// transacción del cierre.
    /// </summary>
    private static List<IxriZo.Core.Restaurante.ModificadorCosteado> ModificadoresCosteados(int idDetalleComanda,
        int idAlmacen, SqlConnection cnn, SqlTransaction tx)
    {
        var filas = new List<(int idArticulo, decimal cantidad, bool quita)>();
        // Guardado: sin la tabla de modificadores no se lee nada y no rompe.
        using (var cmd = new SqlCommand(@"
                IF OBJECT_ID('dbo.DetalleComandaModificadores','U') IS NOT NULL
                SELECT IdArticuloInsumo, CantidadDelta, Tipo, AfectaInventario
                FROM   dbo.DetalleComandaModificadores
                WHERE  IdDetalleComanda = @id", cnn, tx))
        {
            cmd.Parameters.AddWithValue("@id", idDetalleComanda);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                if (!Convert.ToBoolean(rd["AfectaInventario"])) continue;
                if (rd["IdArticuloInsumo"] == DBNull.Value) continue;
                filas.Add((Convert.ToInt32(rd["IdArticuloInsumo"]),
                    Convert.ToDecimal(rd["CantidadDelta"]),
                    Convert.ToByte(rd["Tipo"]) == 1));
            }
        }

        var resultado = new List<IxriZo.Core.Restaurante.ModificadorCosteado>(filas.Count);
        foreach (var f in filas)
        {
            // The delta is used as an absolute value, and add versus remove comes only from Tipo
            // 1. A row with a delta of 0 gets no cost snapshot.
            decimal cantidad = Math.Abs(f.cantidad);
            if (cantidad <= 0) continue;
            var costo = IxriZo.Inventario.CostoSnapshotService.Capturar(
                cnn, tx, f.idArticulo, idAlmacen, cantidad, false);
            resultado.Add(new IxriZo.Core.Restaurante.ModificadorCosteado(f.quita, cantidad, costo));
        }
        return resultado;
    }

    /// <summary>
    /// Aplica al inventario los modificadores de una línea que AFECTAN inventario
    /// (<c>AfectaInventario = 1</c>). Cada uno genera su propio movimiento: entrada
    /// si el modificador quita el insumo, salida si lo agrega.
    /// </summary>
    private static void AplicarModificadoresInventario(int idDetalleComanda, decimal cantidadLinea,
        int idAlmacen, int idVenta,
        SqlConnection cnn, SqlTransaction tx,
        IxriZo.Inventario.ConsumoOcurrido consumo = null,
        char tipoSalida = 'T',
        char tipoEntrada = 'D',
        // Origen del movimiento; por defecto venta.
        string origen = "V",
        string observacionBase = null,
        string folio = null,
        // Referencia que se guarda en cada movimiento.
        string referencia = null,
        int? idUsuario = null,
        // Platillo al que pertenece el movimiento.
        int? idArticuloPlatillo = null)
    {
        // This SELECT has no existence check, unlike ModificadoresCosteados, so a missing table
        // makes it throw into the caller's transaction.
        var filas = new List<(int idArticulo, decimal cantidad, TipoModificador tipo, bool afecta)>();
        using (var cmd = new SqlCommand(@"
                SELECT IdArticuloInsumo, CantidadDelta, Tipo, AfectaInventario
                FROM   dbo.DetalleComandaModificadores
                WHERE  IdDetalleComanda = @id", cnn, tx))
        {
            cmd.Parameters.AddWithValue("@id", idDetalleComanda);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                if (!Convert.ToBoolean(rd["AfectaInventario"])) continue;
                if (rd["IdArticuloInsumo"] == DBNull.Value) continue;
                filas.Add((Convert.ToInt32(rd["IdArticuloInsumo"]),
                    Convert.ToDecimal(rd["CantidadDelta"]),
                    (TipoModificador)Convert.ToByte(rd["Tipo"]),
                    true));
            }
        }

        foreach (var f in filas)
        {
            // The modifier amount is per unit of the dish, so it is multiplied by the line
            // quantity. For example, a delta of -0.05 on 3 dishes gives 0.15 of the ingredient.
            decimal cantidad = Math.Abs(f.cantidad) * cantidadLinea;
            if (cantidad <= 0) continue;

            // Removing an ingredient puts it back into stock (an entry); adding extra takes it out
            // (an exit).
            char tipo = f.tipo == TipoModificador.Quita ? tipoEntrada : tipoSalida;
            string tipoTxt = f.tipo == TipoModificador.Quita ? "Modificador: insumo retirado" : "Modificador: insumo extra";

            InventarioService.RegistrarMovimiento(tipo, f.idArticulo, idAlmacen, cantidad,
                idVenta, origen, idUsuario,
                string.IsNullOrWhiteSpace(observacionBase) ? tipoTxt : observacionBase + " | " + tipoTxt,
                tx, null, null, referencia, consumo, folio, idArticuloPlatillo);
        }
    }

    #endregion


    /// <summary>Inserta un pago en dbo.Pagos con las columnas opcionales que haya; si falla,
    /// lo inserta con las columnas básicas.</summary>
    private static void EscribirPagoPOS(SqlConnection cnn, SqlTransaction tx,
        int idVenta, int idFormaPago, decimal monto, int idUsuario,
        int idCaja, string referencia, bool pagosTieneIdCaja,
        bool pagosTienePropina = false, decimal propina = 0m, int idMeseroPropina = 0,
        bool propinaPorForma = false)
    {
        try
        {
            // El turno se resuelve por la tienda y la caja del pago.
            var cols = new System.Text.StringBuilder("IdVenta, IdFormaPago, IdUsuario, Monto, Moneda, Referencia, Tipo, Fecha");
            var vals = new System.Text.StringBuilder("@v, @fp, @u, @m, 'MXN', @r, 'Pago', " + HorarioSistema.SqlAhora());
            if (pagosTieneIdCaja)
            {
                cols.Append(", IdCaja");
                vals.Append(", @caja");
            }
            // The shift columns and the shift parameter always travel together. The parameter is
            // only added when the fragment resolved a shift id.
            (string cols, string vals, string parametroTurno, int? idTurno) turno = IxriZo.Cajas.CajaService.FragmentoTurnoPago(
                cnn, tx, Program.IdTienda, idCaja > 0 ? (int?)idCaja : null);
            cols.Append(turno.cols);
            vals.Append(turno.vals);
            // Propina y mesero, si la tabla tiene esas columnas.
            if (pagosTienePropina)
            {
                cols.Append(", Propina, IdMeseroPropina");
                vals.Append(", @prop, @mesero");
            }
            // Marca de propina repartida por forma de pago.
            if (propinaPorForma) { cols.Append(", PropinaPorForma"); vals.Append(", 1"); }
            using var c = new SqlCommand($"INSERT INTO dbo.Pagos ({cols}) VALUES ({vals})", cnn, tx);
            try
            {
                if (turno.idTurno.HasValue) c.Parameters.AddWithValue(turno.parametroTurno, turno.idTurno.Value);
                c.Parameters.AddWithValue("@v", idVenta);
                c.Parameters.AddWithValue("@fp", idFormaPago);
                c.Parameters.AddWithValue("@u", idUsuario);
                c.Parameters.AddWithValue("@m", monto);
                c.Parameters.AddWithValue("@r", referencia ?? "");
                if (pagosTieneIdCaja) c.Parameters.AddWithValue("@caja", idCaja > 0 ? (object)idCaja : DBNull.Value);
                if (pagosTienePropina)
                {
                    c.Parameters.AddWithValue("@prop", propina);
                    c.Parameters.AddWithValue("@mesero", idMeseroPropina > 0 ? (object)idMeseroPropina : DBNull.Value);
                }
                c.ExecuteNonQuery();
            }
            finally
            {
                c.Dispose();
            }
        }
        catch
        {
            // Sin las columnas nuevas: se inserta el pago con las columnas básicas.
            try
            {
                using var c = new SqlCommand(@"
                        INSERT INTO dbo.Pagos (IdVenta, IdFormaPago, Importe, Tipo, Fecha)
                        VALUES (@v, @fp, @i, 'Pago', " + HorarioSistema.SqlAhora() + ")", cnn, tx);
                c.Parameters.AddWithValue("@v", idVenta);
                c.Parameters.AddWithValue("@fp", idFormaPago);
                c.Parameters.AddWithValue("@i", monto);
                c.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // If the basic insert also fails, the error is logged and rethrown, so the close
                // does not commit without a payment row.
                Helpers.AppLogger.Debug($"[ComandaService] {ex.Message}");
                throw;
            }
        }
    }

    /// <summary>SQL que manda a cocina las partidas capturadas (Status 1) y devuelve sus ids;
    /// opcionalmente con caja de envío, filtro de tiempos y sólo ciertas partidas.</summary>
    internal static string SqlEnviarACocina(bool conCajaEnvio, bool conTiempos = false,
        IReadOnlyCollection<int> soloIds = null)
    {
        return $@"
                    UPDATE dbo.DetalleComandas
                    SET    Status = 2, FechaEnvio = {HorarioSistema.SqlAhora()}{(conCajaEnvio ? ", IdCajaEnvio = @caja" : "")}
                    OUTPUT INSERTED.IdDetalleComanda
                    WHERE  IdComanda = @id AND Status = 1{(conTiempos ? FiltroTiempos() : "")}{(soloIds != null && soloIds.Count > 0 ? " AND IdDetalleComanda IN (" + string.Join(",", soloIds) + ")" : "")}";
    }

    // Filtro de envío según el tiempo llamado de la comanda.
    private static string FiltroTiempos()
    {
        return " AND " + IxriZo.Core.Restaurante.TiemposOrdenado.FiltroEnvioSql(
            TiemposOrdenadoService.Catalogo(), "TiempoOrden", "(SELECT mc.TiempoLlamado FROM dbo.MaestroComandas mc WHERE mc.IdComanda = @id)");
    }

    // Casilla de tiempos ordenados; si no se puede leer, se toma como apagada.
    private static bool TiemposActivos()
    {
        // If the setting cannot be read, ordered courses behave as turned off.
        try { return OpcionesRestauranteConfig.Casilla("REST_TIEMPOS_ORDENADO"); }
        catch { return false; }
    }
    /// <summary>TiempoOrden del artículo, tal cual está en catálogo; null si la columna
    /// no existe o no tiene valor.</summary>
    public int? ObtenerTiempoArticulo(int idArticulo)
    {
        try
        {
            using var cnn = Abrir();
            using var c = new SqlCommand(
                "IF COL_LENGTH('dbo.Articulos','TiempoOrden') IS NOT NULL " +
                "EXEC sp_executesql N'SELECT TiempoOrden FROM dbo.Articulos WHERE IdArticulo=@a', N'@a INT', @a=@a", cnn);
            c.Parameters.AddWithValue("@a", idArticulo);
            object o = c.ExecuteScalar();
            return o == null || o == DBNull.Value ? (int?)null : Convert.ToInt32(o);
        }
        catch { return null; }
    }

    /// <summary>
    /// ¿Existe la columna DetalleComandas.TiempoOrden en el servidor?
    /// Sólo la respuesta afirmativa se guarda en cache; un no o una falla se vuelven
    /// a consultar en la siguiente llamada.
    /// </summary>
    public static bool TieneColumnaTiempo()
    {
        // Only a true answer is cached. A column added while the program runs is picked up on a
        // later call, and a failed check is not remembered as missing.
        if (_hayColumnaTiempo) return true;
        try
        {
            using var cnn = new SqlConnection(IxriZo.Sincronizacion.ConexionRouter.CadenaActiva());
            cnn.Open();
            using var c = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.DetalleComandas','TiempoOrden') IS NULL THEN 0 ELSE 1 END", cnn);
            _hayColumnaTiempo = Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
        }
        catch { /* sin cache: la siguiente llamada reintenta */ }
        return _hayColumnaTiempo;
    }
    /// <summary>
    /// Tiempo en el que va la orden; null si la columna no existe o no tiene valor.
    /// </summary>
    public int? ObtenerTiempoLlamado(int idComanda)
    {
        try
        {
            using var cnn = Abrir();
            using var c = new SqlCommand(
                "IF COL_LENGTH('dbo.MaestroComandas','TiempoLlamado') IS NOT NULL EXEC sp_executesql N'SELECT TiempoLlamado " +
                "FROM dbo.MaestroComandas WHERE IdComanda=@c', N'@c INT', @c=@c", cnn);
            c.Parameters.AddWithValue("@c", idComanda);
            object o = c.ExecuteScalar();
            return o == null || o == DBNull.Value ? (int?)null : Convert.ToInt32(o);
        }
        catch { return null; }
    }

    /// <summary>Manda a cocina SOLO el siguiente tiempo de la cuenta.</summary>
    public (int? tiempo, List<int> detalles) MandarSiguienteTiempo(int idComanda)
    {
        using var cnn = Abrir();
        using var tx = cnn.BeginTransaction();
        try
        {
            var r = MandarSiguienteTiempoEnTx(cnn, tx, idComanda, Program.IdCaja);
            // When there is no next course, nothing was written, so the transaction is rolled
            // back; the caller tells this case apart by a null tiempo and an empty list.
            if (r.tiempo == null) tx.Rollback(); else tx.Commit();
            return r;
        }
        catch { try { tx.Rollback(); } catch { } throw; }
    }

    /// <summary>Misma lógica que MandarSiguienteTiempo usándose una conexión + transacción externas.</summary>
    internal (int? tiempo, List<int> detalles) MandarSiguienteTiempoEnTx(SqlConnection cnn,
        SqlTransaction tx, int idComanda, int? idCajaEnvio)
    {
        // Sin las columnas de tiempos no hay nada que mandar.
        if (!ColumnaExiste(cnn, tx, "MaestroComandas", "TiempoLlamado") ||
            !ColumnaExiste(cnn, tx, "DetalleComandas", "TiempoOrden")) return (null, new List<int>());
        // UPDLOCK, HOLDLOCK: dos envíos simultáneos de la misma cuenta se serializan y
        // el segundo lee el tiempo ya avanzado por el primero.
        const string sqlLlamado = "EXEC sp_executesql N'SELECT ISNULL(TiempoLlamado, 0) FROM dbo.MaestroComandas WITH (UPDLOCK, HOLDLOCK) WHERE IdComanda = @id AND Status NOT IN (5, 6)', N'@id INT', @id=@id";
        int? llamado;
        using (var c = new SqlCommand(sqlLlamado, cnn, tx))
        {
            c.Parameters.AddWithValue("@id", idComanda);
            var o = c.ExecuteScalar();
            if (o == null || o == DBNull.Value) return (null, new List<int>());
            int v = Convert.ToInt32(o);
            // A stored 0 means no course has been called yet and is passed on as null, so the
            // calculation of the next course starts from the beginning.
            llamado = v == 0 ? (int?)null : v;
        }

        var tiempos = new List<int?>();
        using (var c = new SqlCommand("EXEC sp_executesql N'SELECT TiempoOrden FROM dbo.DetalleComandas WHERE IdComanda = @id AND Status = 1', N'@id INT', @id=@id", cnn, tx))
        {
            c.Parameters.AddWithValue("@id", idComanda);
            using var rd = c.ExecuteReader();
            while (rd.Read()) tiempos.Add(rd.IsDBNull(0) ? (int?)null : Convert.ToInt32(rd.GetValue(0)));
        }

        // Only lines still in Status 1 count here. Lines already sent do not hold the next course
        // back, and a line with no TiempoOrden is passed on as null.
        int? proximo = IxriZo.Core.Restaurante.TiemposOrdenado.Siguiente(TiemposOrdenadoService.Catalogo(), tiempos, llamado);
        if (proximo == null) return (null, new List<int>());

        // The called course is saved before the lines are sent. That way the send filter, which
        // reads TiempoLlamado back from MaestroComandas, already sees the new value inside the
        // same transaction.
        using (var c = new SqlCommand("EXEC sp_executesql N'UPDATE dbo.MaestroComandas SET TiempoLlamado = @t WHERE IdComanda = @id', N'@t TINYINT, @id INT', @t=@t, @id=@id", cnn, tx))
        {
            c.Parameters.AddWithValue("@t", proximo.Value);
            c.Parameters.AddWithValue("@id", idComanda);
            c.ExecuteNonQuery();
        }

        var ids = EnviarACocinaEnTx(cnn, tx, idComanda, idCajaEnvio);
        return (proximo, ids);
    }

    /// <summary>Cambia el tiempo de una partida que aún no sale a cocina (Status 1).</summary>
    public bool CambiarTiempoPartida(int idDetalleComanda, int tiempo)
    {
        using var cnn = Abrir();
        using var c = new SqlCommand("IF COL_LENGTH('dbo.DetalleComandas','TiempoOrden') IS NOT NULL EXEC sp_executesql N'UPDATE dbo.DetalleComandas " +
            "SET TiempoOrden = @t WHERE IdDetalleComanda = @d AND Status = 1', N'@t TINYINT, @d INT', @t=@t, @d=@d", cnn);
        // The course is normalized against the catalog before it is saved. Only lines still in
        // Status 1 change, so the method returns false for a line already sent or a missing
        // column.
        c.Parameters.AddWithValue("@t", TiemposOrdenadoService.Catalogo().Normalizar(tiempo));
        c.Parameters.AddWithValue("@d", idDetalleComanda);
        return c.ExecuteNonQuery() > 0;
    }
}
