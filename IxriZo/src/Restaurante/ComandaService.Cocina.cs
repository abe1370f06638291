using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using IxriZo.Configuracion;
using IxriZo.Core.Restaurante;
using IxriZo.Inventario;
using Microsoft.Data.SqlClient;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Servicio de comandas de restaurante.
    ///
    /// Ciclo de vida de una línea (Status):
    ///   1 = En proceso (se captura)   → al ENVIAR A COCINA pasa a 2
    ///   2 = En cocina                 → al MARCAR LISTO pasa a 3
    ///   3 = Listo                     → al ENTREGAR pasa a 4
    ///   4 = Entregado
    ///   5 = Cancelado / Devuelto
    ///   6 = En preparación            → cocina empezó; al MARCAR LISTO pasa a 3
    /// </summary>
    public sealed partial class ComandaService
    {
        /// <summary>
        /// Reemplaza los componentes elegidos de una partida de kit en la comanda: borra los actuales, guarda los
        /// nuevos y, si el cargo por cambio de componentes modifica el precio, reescribe la línea, su
        /// ImporteNoCobrado y los totales de la comanda en la MISMA transacción.
        /// <para>
        /// Sólo se permite mientras la línea no se ha enviado a cocina. El criterio es la columna
        /// <c>DetalleComandas.Status</c> guardada en la base de datos, no el estado en pantalla.
        /// </para>
        /// </summary>
        internal CambioComponentesKit ActualizarComponentesKitEnTx(SqlConnection cnn, SqlTransaction tx,
            int idDetalleComanda, List<FrmSeleccionarComponentesKit.ComponenteElegido> componentes,
            decimal tasaIva, int? idUsuario)
        {
            // El status guardado del detalle es el único criterio de "ya salió a cocina".
            var actual = LeerLinea(cnn, tx, idDetalleComanda);
            // The stored status is what counts, not the screen state. Only status 1 (En proceso)
            // may be edited, so a line already sent, in preparation, ready or delivered is
            // rejected before any write.
            if (actual.Status != 1)
                throw new InvalidOperationException(
                    "Solo se puede editar una línea que aún no se ha enviado a cocina.");

            var selecciones = componentes ?? new List<FrmSeleccionarComponentesKit.ComponenteElegido>();
            decimal cargoActual = IxriZo.Core.Ventas.KitCargoCambio.Cargos(
                LeerCargosComponentesEnTx(cnn, tx, idDetalleComanda));
            decimal cargoNuevo = IxriZo.Core.Ventas.KitCargoCambio.Cargos(selecciones.Select(c =>
                new IxriZo.Core.Ventas.CargoComponente(c.ImporteExtra, 0m)));

            // El delta del cargo se aplica sobre el precio y el descuento YA GUARDADOS de la línea.
            // Si el precio quedaría negativo, se detiene.
            var ajuste = IxriZo.Core.Ventas.KitCargoCambio.Ajustar(
                actual.Precio, actual.Cantidad, actual.Descuento, cargoActual, cargoNuevo);

            // Ajustar returns null when the new unit price would fall below zero. For example, a
            // stored price of 20 with a stored charge of 30 and a new charge of 0 gives 20 − 30 +
            // 0 = −10. The message shows that would-be price.
            if (ajuste == null)
                throw new InvalidOperationException(
                    IxriZo.Core.Ventas.KitCargoCambio.MensajePrecioNegativo(
                        actual.Articulo, cargoActual, actual.Precio - cargoActual + cargoNuevo));

            // The current components are deleted before the new ones are inserted, so the new
            // choice replaces the old one instead of being added to it. An empty selection leaves
            // the line with no kit components at all.
            using (var del = new SqlCommand("DELETE FROM dbo.DetalleComandaKitItems WHERE IdDetalleComanda=@id", cnn, tx))
            {
                del.Parameters.AddWithValue("@id", idDetalleComanda);
                del.ExecuteNonQuery();
            }

            // This runs after the delete and inside the same transaction, so a failure partway
            // through rolls back to the previous components.
            InsertarComponentesKitEnTx(cnn, tx, idDetalleComanda, selecciones);

            // The line, its ImporteNoCobrado and the order totals are rewritten only when the unit
            // price or the discount actually changed. A change of components with the same charge
            // touches only the kit rows.
            bool cambioPrecio = ajuste.PrecioUnitario != actual.Precio || ajuste.Descuento != actual.Descuento;
            if (cambioPrecio)
            {
                ReescribirLineaEnTx(cnn, tx, idDetalleComanda,
                    actual.IdArticulo, actual.Cantidad, ajuste.PrecioUnitario, ajuste.Descuento, tasaIva);
                ActualizarImporteNoCobradoEnTx(cnn, tx, idDetalleComanda,
                    actual.IdArticulo, actual.Cantidad, ajuste.PrecioUnitario, tasaIva);
                // Se reconcilian las promociones y se recalcula el encabezado en la misma transacción.
                ReconciliarPromocionesEnTx(actual.IdComanda, cnn, tx);
                // Promotions are reconciled first so that the header totals include any promotion
                // change caused by the new price.
                RecalcularTotalesComanda(actual.IdComanda, cnn, tx);
            }

            // Trazabilidad: qué lleva el kit y, si cambió, el precio y el cargo por cambio.
            var cult = System.Globalization.CultureInfo.GetCultureInfo("es-MX");
            string llevaTxt = string.Join(", ", selecciones.Select(c => (c.NombreArticulo ?? string.Empty).Trim())
                .Where(n => n.Length > 0));
            string detTxt = "Lleva: " + (llevaTxt.Length > 0 ? llevaTxt : "(nada)")
                + (cambioPrecio
                    ? $" · precio ${actual.Precio.ToString("N2", cult)} → ${ajuste.PrecioUnitario.ToString("N2", cult)}"
                        + $" (cargo por cambio ${cargoActual.ToString("N2", cult)} → ${cargoNuevo.ToString("N2", cult)})"
                    : string.Empty);
            // The text is cut to 399 characters plus the ellipsis, so the stored detail is never
            // longer than 400.
            if (detTxt.Length > 400) detTxt = detTxt.Substring(0, 399) + "…";

            RegistrarAccionComanda(cnn, tx, "ComponentesKit", actual.IdComanda, idDetalleComanda,
                actual.IdArticulo, actual.Articulo, actual.Cantidad,
                Math.Round((ajuste.PrecioUnitario - actual.Precio) * actual.Cantidad, 2, MidpointRounding.AwayFromZero),
                detTxt, idUsuario, null);

            // The old and new price and charge are returned so the caller can show what changed.
            return new CambioComponentesKit(actual.Precio, ajuste.PrecioUnitario, cargoActual, cargoNuevo);
        }

        /// <summary>Inserta los componentes elegidos del kit. El ImporteExtra se guarda sólo si la columna ya
        /// existe (instalaciones recientes); en una DB sin esa columna se omite.</summary>
        private static void InsertarComponentesKitEnTx(SqlConnection cnn, SqlTransaction tx, int idDetalle,
            List<FrmSeleccionarComponentesKit.ComponenteElegido> componentes)
        {
            // An empty or null list inserts nothing. Together with the earlier delete, this leaves
            // the kit empty.
            if (componentes == null || componentes.Count == 0) return;
            // The column is checked on every call, so the same code writes to databases with or
            // without ImporteExtra.
            bool conExtra = ColumnaExiste(cnn, tx, "DetalleComandaKitItems", "ImporteExtra");
            string sql = conExtra
                ? @"INSERT INTO dbo.DetalleComandaKitItems
                        (IdDetalleComanda, IdKitSlot, IdArticulo, Cantidad, EtiquetaSlot, NombreSnapshot, ImporteExtra)
                    VALUES (@det, @slot, @art, @cant, @eti, @nom, @extra);"
                : @"INSERT INTO dbo.DetalleComandaKitItems
                        (IdDetalleComanda, IdKitSlot, IdArticulo, Cantidad, EtiquetaSlot, NombreSnapshot)
                    VALUES (@det, @slot, @art, @cant, @eti, @nom);";

            foreach (var c in componentes)
            {
                using var ins = new SqlCommand(sql, cnn, tx);
                ins.Parameters.AddWithValue("@det", idDetalle);
                ins.Parameters.AddWithValue("@slot", c.IdKitSlot);
                ins.Parameters.AddWithValue("@art", c.IdArticulo);
                ins.Parameters.AddWithValue("@cant", c.Cantidad);
                ins.Parameters.AddWithValue("@eti", c.EtiquetaSlot ?? "");
                ins.Parameters.AddWithValue("@nom", c.NombreArticulo ?? "");
                if (conExtra)
                    ins.Parameters.Add("@extra", SqlDbType.Decimal).Value = Math.Max(0m, c.ImporteExtra);
                ins.ExecuteNonQuery();
            }
        }

        /// <summary>Cargos del kit YA guardado: el extra guardado y el que corresponde según la tarifa actual.</summary>
        private static List<IxriZo.Core.Ventas.CargoComponente> LeerCargosComponentesEnTx(
            SqlConnection cnn, SqlTransaction tx, int idDetalle)
        {
            // Each optional column is checked on its own, and a missing column changes only its
            // expression, not the shape of the query.
            bool conExtra = ColumnaExiste(cnn, tx, "DetalleComandaKitItems", "ImporteExtra");
            bool conTarifa = ColumnaExiste(cnn, tx, "KitSlotCambios", "ImporteExtra")
                          && ColumnaExiste(cnn, tx, "Articulos", "IdCategoria");
            // When the column is missing, Guardado is NULL rather than 0, which lets the charge
            // calculation tell "never stored" apart from "stored as zero".
            string expExtra = conExtra ? "ki.ImporteExtra" : "CAST(NULL AS DECIMAL(18,2))";
            // Tarifa actual de la opción elegida: cobra sólo si el componente es de la categoría destino de un
            // cambio del slot y de una categoría distinta a la del slot.
            string expTarifa = conTarifa
                ? @"CAST(ISNULL((SELECT TOP (1) c.ImporteExtra
                                   FROM dbo.KitSlotCambios c
                                   JOIN dbo.KitSlots s ON s.IdKitSlot = c.IdKitSlot
                                   JOIN dbo.Articulos a ON a.IdArticulo = ki.IdArticulo
                                  WHERE c.IdKitSlot = ki.IdKitSlot AND c.IdCategoriaDestino = a.IdCategoria
                                    AND a.IdCategoria <> s.IdCategoria
                                  ORDER BY c.IdKitSlotCambio), 0) * ki.Cantidad AS DECIMAL(18,2))"
                : "CAST(0 AS DECIMAL(18,2))";

            var lista = new List<IxriZo.Core.Ventas.CargoComponente>();
            // One CargoComponente is read per stored component row. A line with no components
            // gives an empty list.
            using var cmd = new SqlCommand($@"
                SELECT {expExtra} AS Guardado, {expTarifa} AS SegunTarifa
                FROM   dbo.DetalleComandaKitItems ki
                WHERE  ki.IdDetalleComanda = @d", cnn, tx);
            cmd.Parameters.AddWithValue("@d", idDetalle);
            using var rd = cmd.ExecuteReader();
            // A NULL Guardado stays null, and a NULL SegunTarifa becomes 0.
            while (rd.Read())
                lista.Add(new IxriZo.Core.Ventas.CargoComponente(
                    rd.IsDBNull(0) ? (decimal?)null : Convert.ToDecimal(rd.GetValue(0)),
                    rd.IsDBNull(1) ? 0m : Convert.ToDecimal(rd.GetValue(1))));
            return lista;
        }

        /// <summary>Marca Entregado (4) las líneas indicadas de la comanda que siguen En cocina (2).</summary>
        public void MarcarEntregados(int idComanda, IReadOnlyCollection<int> ids)
        {
            // An empty or null set returns without opening a connection. Only lines still at
            // status 2 become 4.
            if (ids == null || ids.Count == 0) return;
            using var cnn = Abrir();
            using var cmd = new SqlCommand($@"
                UPDATE dbo.DetalleComandas SET Status = 4
                WHERE IdComanda = @id AND Status = 2
                  AND IdDetalleComanda IN ({string.Join(",", ids)})", cnn);
            cmd.Parameters.AddWithValue("@id", idComanda);
            cmd.ExecuteNonQuery();
        }

        /// <summary>Al CERRAR la cuenta surte (→ Entregado) las líneas cuyo status está en
        /// <see cref="IxriZo.Core.Restaurante.OrdenadoAutomatico.StatusQueSurteAlCerrar"/>.
        /// Devuelve cuántas líneas cambiaron.</summary>
        public int SurtirAlCerrar(int idComanda)
        {
            using var cnn = Abrir();
            // The statuses that are filled come from OrdenadoAutomatico, so the closing rule is
            // kept in one place.
            using var cmd = new SqlCommand(SqlSurtirAlCerrar, cnn);
            cmd.Parameters.AddWithValue("@id", idComanda);
            return cmd.ExecuteNonQuery();
        }

        /// <summary>SQL de SurtirAlCerrar. Los statuses salen de
        /// <see cref="IxriZo.Core.Restaurante.OrdenadoAutomatico"/>.</summary>
        internal static string SqlSurtirAlCerrar
            => $@"UPDATE dbo.DetalleComandas SET Status = 4 WHERE IdComanda = @id AND Status IN ({string.Join(", ", IxriZo.Core.Restaurante.OrdenadoAutomatico.StatusQueSurteAlCerrar)})";

        /// <summary>Envía a cocina lo que está en "En proceso" (1) y pasa la comanda a status 2 (Enviada), en
        /// una transacción propia.</summary>
        /// <returns>Los <c>IdDetalleComanda</c> recién enviados a cocina.</returns>
        public List<int> EnviarACocina(int idComanda)
        {
            using var cnn = Abrir();
            using var tx = cnn.BeginTransaction();
            try
            {
                // The cash register of this session is recorded as the one that sent the lines.
                var enviados = EnviarACocinaEnTx(cnn, tx, idComanda, Program.IdCaja);
                tx.Commit();
                return enviados;
            }
            catch { tx.Rollback(); throw; }
        }

        /// <summary>Cuerpo de enviar a cocina (sin transacción propia). Devuelve los
        /// <c>IdDetalleComanda</c> recién enviados.</summary>
        /// <param name="soloIds">Sólo estas líneas; vacío = nada; null = todas. El aparto de tiempos
        /// (TiempoOrden/TiempoLlamado) sólo corre cuando se envían todas.</param>
        internal List<int> EnviarACocinaEnTx(SqlConnection cnn, SqlTransaction tx, int idComanda, int? idCajaEnvio,
            IReadOnlyCollection<int>? soloIds = null)
        {
            var enviados = new List<int>();
            // An empty selection returns before any query. Null means every line at status 1 is
            // sent.
            if (soloIds != null && soloIds.Count == 0) return enviados;   // envío selectivo sin nada marcado

            // The register parameter is added only when its column exists. Otherwise the query
            // does not reference @caja.
            bool ciclo = HayColumnaCajaEnvio(cnn, tx);   // columna de la caja que envía, si ya existe
            // El aparto de la orden sólo corre con tiempos activos y las columnas de tiempos presentes.
            bool conAparto = soloIds == null && TiemposActivos() && ColumnaExiste(cnn, tx, "DetalleComandas", "TiempoOrden")
                             && ColumnaExiste(cnn, tx, "MaestroComandas", "TiempoLlamado");

            // La consulta devuelve los IdDetalleComanda enviados.
            using (var cmd = new SqlCommand(SqlEnviarACocina(ciclo, conAparto, soloIds), cnn, tx))
            {
                cmd.Parameters.AddWithValue("@id", idComanda);
                if (ciclo)
                    cmd.Parameters.Add(new SqlParameter("@caja", SqlDbType.Int) { Value = (object?)idCajaEnvio ?? DBNull.Value });
                using var rd0 = cmd.ExecuteReader();
                while (rd0.Read()) enviados.Add(rd0.GetInt32(0));
            }

            // Surtido automático: lo recién enviado pasa directo a Entregado (4).
            if (enviados.Count > 0 && SurtidoAutomatico())
            {
                using var s = new SqlCommand($@"
                        UPDATE dbo.DetalleComandas SET Status = 4
                        WHERE  IdComanda = @id AND Status = 2
                          AND  IdDetalleComanda IN ({string.Join(",", enviados)})", cnn, tx);
                s.Parameters.AddWithValue("@id", idComanda);
                s.ExecuteNonQuery();
            }

            // La comanda pasa a Enviada (2) y, si la columna existe, queda ordenada. 5/6 = cerrada/cancelada.
            if (enviados.Count > 0)
            {
                // A header at status 5 or 6 keeps its status. The Ordenada flag is written only if
                // the column exists, so older databases run the same batch.
                using (var upd = new SqlCommand(@"
                        UPDATE dbo.MaestroComandas SET Status = 2 WHERE IdComanda = @id AND Status NOT IN (5, 6);
                        IF COL_LENGTH('dbo.MaestroComandas','Ordenada') IS NOT NULL
                            UPDATE dbo.MaestroComandas SET Ordenada = 1 WHERE IdComanda = @id AND Status NOT IN (5, 6);", cnn, tx))
                {
                    upd.Parameters.AddWithValue("@id", idComanda);
                    upd.ExecuteNonQuery();
                }
            }
            return enviados;
        }

        /// <summary>Desde cocina: una partida En cocina (2) o En preparación (6) pasa a Lista (3).</summary>
        public void MarcarListo(int idDetalleComanda)
        {
            using var cnn = Abrir();
            // The kitchen minutes are measured from FechaEnvio up to the same system clock used
            // for FechaListo. Only lines at status 2 or 6 change, so marking a line ready twice
            // does not overwrite its time.
            using var cmd = new SqlCommand($@"
                UPDATE dbo.DetalleComandas
                SET    Status        = 3,
                       FechaListo    = {HorarioSistema.SqlAhora()},
                       MinutosCocina = DATEDIFF(MINUTE, FechaEnvio, {HorarioSistema.SqlAhora()})
                WHERE  IdDetalleComanda = @id AND Status IN (2, 6)", cnn);
            cmd.Parameters.AddWithValue("@id", idDetalleComanda);
            cmd.ExecuteNonQuery();
        }

        /// <summary>Desde cocina: cocina empezó la partida → pasa a En preparación (6). La ve el mesero, pero
        /// no puede entregarla hasta que cocina la marque Lista (3).</summary>
        public void MarcarEnPreparacion(int idDetalleComanda)
        {
            using var cnn = Abrir();
            // Only status 2 moves to 6. A line that is already ready, delivered or cancelled is
            // left as it is.
            using var cmd = new SqlCommand(@"
                UPDATE dbo.DetalleComandas SET Status = 6
                WHERE  IdDetalleComanda = @id AND Status = 2", cnn);
            cmd.Parameters.AddWithValue("@id", idDetalleComanda);
            cmd.ExecuteNonQuery();
        }

        /// <summary>Marca LISTO el lote entero en UN UPDATE: mismo UPDATE de <see cref="MarcarListo"/>, con el
        /// IN completo y UNA FechaListo para todo el lote.</summary>
        public int MarcarLoteListo(IReadOnlyCollection<int> idsDetalle)
        {
            // An empty or null set returns 0 without opening a connection.
            if (idsDetalle == null || idsDetalle.Count == 0) return 0;
            using var cnn = Abrir();
            using var cmd = new SqlCommand();
            // ParametrosIn adds @id0, @id1… to the command while the text is being built, so the
            // parameters and the IN list always match.
            cmd.CommandText = $@"
                UPDATE dbo.DetalleComandas
                SET    Status        = 3,
                       FechaListo    = {HorarioSistema.SqlAhora()},
                       MinutosCocina = DATEDIFF(MINUTE, FechaEnvio, {HorarioSistema.SqlAhora()})
                WHERE  IdDetalleComanda IN ({ParametrosIn(cmd, idsDetalle)}) AND Status IN (2, 6)";
            // The connection is assigned after the text and parameters. ExecuteNonQuery returns
            // how many lines of the batch actually changed.
            cmd.Connection = cnn;
            return cmd.ExecuteNonQuery();
        }

        /// <summary>Mismo UPDATE de <see cref="MarcarEntregado"/> para el lote entero: sólo cambian las líneas
        /// del lote que están Listo (3).</summary>
        public int MarcarLoteEntregado(IReadOnlyCollection<int> idsDetalle)
        {
            // An empty or null set returns 0. Lines of the batch that are not at status 3 are
            // skipped silently.
            if (idsDetalle == null || idsDetalle.Count == 0) return 0;
            using var cnn = Abrir();
            using var cmd = new SqlCommand();
            cmd.CommandText = $@"
                UPDATE dbo.DetalleComandas SET Status = 4
                WHERE  IdDetalleComanda IN ({ParametrosIn(cmd, idsDetalle)}) AND Status = 3";
            cmd.Connection = cnn;
            return cmd.ExecuteNonQuery();
        }

        /// <summary>Parámetros <c>@id0</c>, <c>@id1</c>… en vez de concatenar los ids en el IN.</summary>
        private static string ParametrosIn(SqlCommand cmd, IReadOnlyCollection<int> ids)
        {
            var nombres = new List<string>(ids.Count);
            int i = 0;
            foreach (var id in ids)
            {
                // The names run @id0, @id1… in the order the ids are enumerated. Duplicate ids get
                // separate parameters, and the IN list still matches each line once.
                string p = "@id" + (i++).ToString();
                nombres.Add(p);
                cmd.Parameters.AddWithValue(p, id);
            }
            return string.Join(",", nombres);
        }

        /// <summary>Mesero: entregó la partida → Entregado (4). Sólo si la cocina ya la marcó Lista (3).</summary>
        public void MarcarEntregado(int idDetalleComanda)
        {
            using var cnn = Abrir();
            using var cmd = new SqlCommand(@"
                UPDATE dbo.DetalleComandas SET Status = 4
                WHERE IdDetalleComanda = @id AND Status = 3", cnn);
            // A line that is not at status 3 is left unchanged, with no error.
            cmd.Parameters.AddWithValue("@id", idDetalleComanda);
            cmd.ExecuteNonQuery();
        }

        /// <summary>Devolución: la partida YA se entregó y vuelve. Se registra con su propia acción
        /// ("Devuelta") y su propio motivo exigido.</summary>
        public ResultadoCancelacionPartida DevolverArticulo(int idDetalleComanda, string? motivo = null,
            int? idUsuario = null, int? idAutoriza = null)
            => CancelarPartida(idDetalleComanda, comoDevolucion: true, motivo, idUsuario, idAutoriza);

        private ResultadoCancelacionPartida CancelarPartida(int idDetalle, bool comoDevolucion, string? motivo,
            int? idUsuario, int? idAutoriza)
        {
            // The required register context is read before the connection opens, so a missing
            // context fails without a transaction.
            int idAlmacenCaja = ContextoCaja.IdAlmacenRequerido;   // almacén requerido de la caja
            int idCaja = ContextoCaja.IdCajaRequerida;   // sesión de trabajo → IdCaja del movimiento
            // La justificación se EXIGE según la operación.
            motivo = ExigirMotivoPartida(
                comoDevolucion ? OperacionPartida.Devolver : OperacionPartida.Cancelar, motivo);
            using var cnn = Abrir();
            // ReadCommitted is enough here because the reads that matter take explicit UPDLOCK
            // hints.
            using var tx = cnn.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                var r = CancelarPartidaEnTx(cnn, tx, idDetalle, comoDevolucion, motivo, idUsuario, idAutoriza,
                    idAlmacenCaja, idCaja);
                tx.Commit();
                return r;
            }
            catch { try { tx.Rollback(); } catch { } throw; }
        }

        /// <summary>Cuerpo transaccional de <see cref="CancelarPartida"/>, para quien ya tiene abiertas su
        /// conexión y su transacción: no abre ni confirma una propia.</summary>
        public static ResultadoCancelacionPartida CancelarPartidaEnTx(SqlConnection cnn, SqlTransaction tx,
            int idDetalle, bool comoDevolucion, string? motivo, int? idUsuario, int? idAutoriza,
            int idAlmacen, int idCaja)
        {
            // 1) Localiza la comanda y corta si ella (o su cuenta) ya no admiten cambios.
            int idComanda;
            // This unlocked read only finds the order. The line is read again under a lock further
            // down.
            using (var find = new SqlCommand("SELECT IdComanda FROM dbo.DetalleComandas WHERE IdDetalleComanda = @id", cnn, tx))
            {
                find.Parameters.AddWithValue("@id", idDetalle);
                var o = find.ExecuteScalar();
                if (o == null || o == DBNull.Value) throw new InvalidOperationException("La línea ya no existe en la comanda.");
                idComanda = Convert.ToInt32(o);
            }
            int comandaStatus; int? idVenta; string folioComanda; string? meseroComanda;
            using (var enc = new SqlCommand(@"
                SELECT m.Status, m.IdVenta, ISNULL(m.Folio, ''),
                       (SELECT TOP 1 RTRIM(ms.Nombre) FROM dbo.Meseros ms WHERE ms.IdMesero = m.IdMesero)
                FROM   dbo.MaestroComandas m WITH (UPDLOCK, HOLDLOCK)
                WHERE  m.IdComanda = @c", cnn, tx))
            {
                enc.Parameters.AddWithValue("@c", idComanda);
                using var rd = enc.ExecuteReader();
                if (!rd.Read()) throw new InvalidOperationException("La comanda de esa línea ya no existe.");
                comandaStatus = rd.IsDBNull(0) ? 0 : Convert.ToInt32(rd.GetValue(0));
                idVenta = rd.IsDBNull(1) ? (int?)null : Convert.ToInt32(rd.GetValue(1));   // venta ya cobrada
                folioComanda = Convert.ToString(rd.GetValue(2)) ?? string.Empty;
                meseroComanda = rd.IsDBNull(3) ? null : Convert.ToString(rd.GetValue(3));
            }
            // An order that is already linked to a sale, or at status 5, is never changed here.
            // Status 6 is rejected separately.
            if (idVenta.HasValue || comandaStatus == 5)
                throw new InvalidOperationException("Esta cuenta ya se cobró" +
                    (idVenta.HasValue ? $" (venta #{idVenta.Value})" : "") +
                    ": sus partidas no se cancelan aquí. Si procede, cancele la venta.");
            if (comandaStatus == 6)
                throw new InvalidOperationException("Esta comanda está cancelada.");

            // 2) Línea activa + estado fresco leído bajo candado.
            int idArticulo; decimal cantidad, total; int status; string nombreArt;
            using (var q = new SqlCommand(@"
                SELECT d.IdArticulo, ISNULL(d.Cantidad, 0), ISNULL(d.Total, 0), ISNULL(d.Status, 1), ISNULL(a.Nombre, '')
                FROM   dbo.DetalleComandas d WITH (UPDLOCK, ROWLOCK)
                LEFT   JOIN dbo.Articulos a ON a.IdArticulo = d.IdArticulo
                WHERE  d.IdDetalleComanda = @id", cnn, tx))
            {
                q.Parameters.AddWithValue("@id", idDetalle);
                using var rd = q.ExecuteReader();
                if (!rd.Read()) throw new InvalidOperationException("La línea ya no existe en la comanda.");
                idArticulo = Convert.ToInt32(rd.GetValue(0));
                cantidad = Convert.ToDecimal(rd.GetValue(1));
                total = Convert.ToDecimal(rd.GetValue(2));
                status = Convert.ToInt32(rd.GetValue(3));
                nombreArt = Convert.ToString(rd.GetValue(4)) ?? string.Empty;
            }

            // The decision comes only from the status read under the lock. A line still at status
            // 1 must be deleted, not cancelled.
            var dec = CancelacionPartida.Decidir(status);
            if (dec.Destino == CancelacionPartida.Destino.Eliminar)
                throw new InvalidOperationException(
                    "Esa partida todavía no se envía a cocina: se ELIMINA de la cuenta, no se cancela.");
            if (!dec.SePuedeCancelar)
                throw new InvalidOperationException(dec.Motivo);

            // El estado pudo cambiar mientras se pedía la autorización: se exige la misma operación con la que
            // se decidió; si la partida cambió de categoría, se recarga y se repite.
            bool eraEntrega = status == 4;   // 4 = entregada
            // Both directions are rejected so that the operation matches the permission that was
            // requested. The caller reloads the order and asks again.
            if (eraEntrega != comoDevolucion)
                throw new InvalidOperationException(eraEntrega
                    ? $"'{nombreArt}' se ENTREGÓ mientras la cuenta estaba abierta. Se volvió a cargar la comanda: presione Cancelar línea otra vez (pedirá el permiso de devolver un platillo entregado)."
                    : $"'{nombreArt}' ya no está como entregado. Se volvió a cargar la comanda: presione Cancelar línea otra vez.");

            // 3) Nuevo status (con el status leído en el WHERE).
            using (var upd = new SqlCommand("UPDATE dbo.DetalleComandas SET Status = 5 WHERE IdDetalleComanda = @id AND ISNULL(Status, 1) = @s", cnn, tx))
            {
                upd.Parameters.AddWithValue("@id", idDetalle);
                upd.Parameters.AddWithValue("@s", status);
                if (upd.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("La partida cambió en otra terminal. Vuelva a cargar la comanda.");
            }

            string? folioMerma = null; string avisoExist = string.Empty;
            if (dec.RegistraMerma)
            {
                // La MERMA registra QUIÉN la autorizó junto al mesero de la comanda.
                string? autorizoNombre = null;
                // Without a user there is no authorizer name. The observation then carries only
                // the waiter.
                if (idUsuario.HasValue)
                {
                    using var nom = new SqlCommand(
                        "SELECT TOP 1 ISNULL(NULLIF(LTRIM(RTRIM(Nombre)), ''), Usuario) FROM dbo.Usuarios WHERE IdUsuario = @u", cnn, tx);
                    nom.Parameters.AddWithValue("@u", idUsuario.Value);
                    var v = nom.ExecuteScalar();
                    autorizoNombre = v == null || v == DBNull.Value ? null : Convert.ToString(v);
                }
                var obs = CancelacionPartida.Observacion(meseroComanda, autorizoNombre);
                (folioMerma, avisoExist) = RegistrarMermaDePartidaEnTx(cnn, tx, idComanda, folioComanda,
                    idDetalle, idArticulo, cantidad, obs, idAlmacen, idCaja, idUsuario);
            }

            // When a waste record exists, its folio is appended to the reason. For example, "Se
            // quemó" becomes "Se quemó · Merma M…". With no reason, only "Merma …" is stored.
            string? obsLinea = folioMerma == null ? motivo
                : (string.IsNullOrWhiteSpace(motivo) ? "" : motivo!.Trim() + " · ") + "Merma " + folioMerma;
            // The text is cut to 400 characters to match the limit used in the audit detail.
            if (obsLinea != null && obsLinea.Length > 400) obsLinea = obsLinea.Substring(0, 400);
            RegistrarAccionComanda(cnn, tx, comoDevolucion ? "Devuelta" : "Cancelada",
                idComanda, idDetalle, idArticulo, nombreArt, cantidad, total, obsLinea, idUsuario, idAutoriza);

            // Se reconcilian las promociones y el total se recalcula en este mismo commit.
            new ComandaService().ReconciliarPromocionesEnTx(idComanda, cnn, tx);
            RecalcularTotalesComanda(idComanda, cnn, tx);

            // AvisoExistencia is empty when no waste was recorded.
            return new ResultadoCancelacionPartida { Destino = dec.Destino, FolioMerma = folioMerma, AvisoExistencia = avisoExist };
        }

        /// <summary>Baja por MERMA de una partida cancelada: salida de sus componentes de kit (o del artículo
        /// simple) y de sus modificadores, con un folio de merma propio y motivo 'CancelacionComanda'.
        /// Devuelve el folio y el aviso de existencia (la merma se registra igual).</summary>
        private static (string? folio, string aviso) RegistrarMermaDePartidaEnTx(SqlConnection cnn, SqlTransaction tx,
            int idComanda, string folioComanda, int idDetalle, int idArticulo, decimal cantidad, string observacion,
            int idAlmacen, int idCaja, int? idUsuario)
        {
            var ledger = new ConsumoOcurrido();
            // The folio is generated first so that every movement of this waste record, including
            // kit components and modifiers, shares the same folio.
            string folio = Folios().GenerarFolioEnTx(cnn, tx, "M", idCaja);
            const string motivo = "CancelacionComanda";
            string? folioRef = string.IsNullOrWhiteSpace(folioComanda) ? null : folioComanda;
            // A kit with no stored components falls back to removing the kit item itself as a
            // simple item.
            if (EsArticuloKit(idArticulo, cnn, tx) && TieneComponentesKit(idDetalle, cnn, tx))
                AplicarSalidaComponentesKit(idDetalle, cantidad, idAlmacen, idComanda, cnn, tx,
                    ledger, 'M', motivo, observacion, folio, folioRef, idUsuario, idArticulo);
            else
                InventarioService.RegistrarMovimiento('M', idArticulo, idAlmacen, cantidad,
                    idComanda, motivo, idUsuario, observacion, tx, referencia: folioRef, consumoOcurrido: ledger,
                    folio: folio);
            // Modifiers are always removed, after either the kit path or the simple path.
            AplicarModificadoresInventario(idDetalle, cantidad, idAlmacen, idComanda, cnn, tx,
                ledger, 'M', 'E', motivo, observacion, folio, folioRef, idUsuario, idArticulo);
            // The stock warning is returned as text and does not stop the waste record.
            return (folio, ledger.Aviso(tx, "La merma " + folio));
        }
    }
}
