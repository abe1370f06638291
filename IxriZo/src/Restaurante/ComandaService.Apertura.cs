using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Restaurante.Models;
using IxriZo.Configuracion;
using IxriZo.Core.Restaurante;

namespace IxriZo.Restaurante
{
    // ================================================================
    //  ComandaService — lógica de negocio de comandas de restaurante.
    // ================================================================
    public sealed partial class ComandaService
    {
        // ===============================================================
        //  SEPARAR CANTIDAD — mover una parte de una misma línea a un
        //  lugar distinto sin tocar la parte que se queda.
        //
        //  La línea se parte en dos dentro de UNA transacción: la original
        //  se reduce y nace una nueva con la cantidad movida en el lugar
        //  indicado.
        //
        //  Se valida aquí (no confiar en la pantalla):
        //    - La línea existe.
        //    - cantidad > 0 y cantidad < Cantidad (si es total, usar mover).
        //
        //  LÓGICA DE IMPORTES (proporcional, redondeada a 2 decimales):
        //    factor = cantidad_a_mover / cantidad_actual
        //    Cada importe (Subtotal, IVA, IEPS, Total, Descuento) se parte
        //    por ese factor. El resto se queda en la línea original.
        //
        //  La línea nueva toma el lugar indicado y la original conserva
        //  su lugar actual.
        // ===============================================================
        public void SepararCantidad(int idDetalleComanda, decimal cantidadMover, int nuevoLugar)
        {
            using var cnn = Abrir();
            using var tx = cnn.BeginTransaction();
            try
            {
                // Leer la línea origen.
                int idComanda; int idArticulo; decimal cantidadActual;
                decimal precioUnitario, descuento, subtotalL, ivaL, ieps, totalL;
                string notas;
                bool tieneIEPS = ColumnaExiste(cnn, tx, "DetalleComandas", "IEPS");
                using (var cmd = new SqlCommand(
                    "SELECT IdComanda, IdArticulo, Cantidad, PrecioUnitario, Descuento, Subtotal, IVA, Total, " +
                    "ISNULL(Notas,'') AS Notas" + (tieneIEPS ? ", ISNULL(IEPS,0) AS IEPS" : "") +
                    " FROM dbo.DetalleComandas WHERE IdDetalleComanda = @id", cnn, tx))
                {
                    cmd.Parameters.AddWithValue("@id", idDetalleComanda);
                    using var r = cmd.ExecuteReader();
                    if (!r.Read())
                        throw new InvalidOperationException("La línea ya no existe.");
                    idComanda      = Convert.ToInt32(r["IdComanda"]);
                    idArticulo     = Convert.ToInt32(r["IdArticulo"]);
                    cantidadActual = Convert.ToDecimal(r["Cantidad"]);
                    precioUnitario = Convert.ToDecimal(r["PrecioUnitario"]);
                    descuento      = Convert.ToDecimal(r["Descuento"]);
                    subtotalL      = Convert.ToDecimal(r["Subtotal"]);
                    ivaL           = Convert.ToDecimal(r["IVA"]);
                    totalL         = Convert.ToDecimal(r["Total"]);
                    notas          = r["Notas"]?.ToString() ?? "";
                    ieps           = tieneIEPS ? Convert.ToDecimal(r["IEPS"]) : 0m;
                }

                // This check comes after the read because it needs the stored quantity. Moving the
                // whole quantity is rejected here; that case belongs to the move operation. It
                // also rules out division by zero below: if Cantidad is 0, any cantidadMover
                // either fails "<= 0" or fails ">= cantidadActual".
                if (cantidadMover <= 0 || cantidadMover >= cantidadActual)
                    throw new InvalidOperationException(
                        "La cantidad a separar debe ser mayor a 0 y menor a la cantidad de la línea.");

                // Proporción movida → cada importe se parte por porcentaje.
                decimal factor        = cantidadMover / cantidadActual;
                // Only the moved share is rounded. The original line later keeps the exact
                // difference, so the two lines always add back to the amounts read. Example:
                // Subtotal 100.00 on quantity 3, moving 1 gives factor 0.3333…; the new line gets
                // 33.33 and the original keeps 66.67.
                decimal subtotalMover = Math.Round(subtotalL * factor, 2, MidpointRounding.AwayFromZero);
                decimal ivaMover      = Math.Round(ivaL      * factor, 2, MidpointRounding.AwayFromZero);
                decimal totalMover    = Math.Round(totalL    * factor, 2, MidpointRounding.AwayFromZero);
                decimal descMover     = Math.Round(descuento * factor, 2, MidpointRounding.AwayFromZero);
                decimal iepsMover     = Math.Round(ieps      * factor, 2, MidpointRounding.AwayFromZero);

                // Siguiente número de línea en la misma comanda.
                int siguienteLinea;
                // UPDLOCK with HOLDLOCK keeps the range locked until commit. Two splits on the
                // same order cannot both read the same MAX(Linea) and insert duplicate line
                // numbers.
                using (var cmd = new SqlCommand(
                    "SELECT ISNULL(MAX(Linea),0)+1 FROM dbo.DetalleComandas WITH (UPDLOCK, HOLDLOCK) WHERE IdComanda = @c", cnn, tx))
                {
                    cmd.Parameters.AddWithValue("@c", idComanda);
                    siguienteLinea = Convert.ToInt32(cmd.ExecuteScalar());
                }

                // Insertar la línea nueva con la cantidad partida.
                int idNuevo;
                // The new line is inserted with the same Status as the original line.
                // Notas and PrecioUnitario are copied unchanged, because the unit price does not
                // depend on quantity.
                using (var cmd = new SqlCommand(@"
                    INSERT INTO dbo.DetalleComandas
                        (IdComanda, IdArticulo, Linea, Cantidad, PrecioUnitario, Descuento,
                         Subtotal, IVA, Total, Status, Notas, NumLugar)
                    VALUES (@c, @a, @l, @cant, @p, @d, @s, @iva, @t,
                            (SELECT Status FROM dbo.DetalleComandas WHERE IdDetalleComanda = @orig), @n, @lugar);
                    SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn, tx))
                {
                    cmd.Parameters.AddWithValue("@c", idComanda);
                    cmd.Parameters.AddWithValue("@a", idArticulo);
                    cmd.Parameters.AddWithValue("@l", siguienteLinea);
                    cmd.Parameters.AddWithValue("@cant", cantidadMover);
                    cmd.Parameters.AddWithValue("@p", precioUnitario);
                    cmd.Parameters.AddWithValue("@d", descMover);
                    cmd.Parameters.AddWithValue("@s", subtotalMover);
                    cmd.Parameters.AddWithValue("@iva", ivaMover);
                    cmd.Parameters.AddWithValue("@t", totalMover);
                    cmd.Parameters.AddWithValue("@n", notas);
                    cmd.Parameters.AddWithValue("@lugar", nuevoLugar);
                    cmd.Parameters.AddWithValue("@orig", idDetalleComanda);
                    idNuevo = Convert.ToInt32(cmd.ExecuteScalar());
                }

                // IEPS is not in the INSERT column list because the column may not exist. When it
                // does, the moved share is written afterwards on the new row, inside the same
                // transaction.
                if (tieneIEPS)
                {
                    using var cmd = new SqlCommand(
                        "UPDATE dbo.DetalleComandas SET IEPS = @i WHERE IdDetalleComanda = @id", cnn, tx);
                    cmd.Parameters.AddWithValue("@i", iepsMover);
                    cmd.Parameters.AddWithValue("@id", idNuevo);
                    cmd.ExecuteNonQuery();
                }

                // Reducir la línea original: se le resta lo movido.
                using (var cmd = new SqlCommand(
                    "UPDATE dbo.DetalleComandas SET Cantidad=@cant, Descuento=@d, Subtotal=@s, IVA=@iva, Total=@t" +
                    (tieneIEPS ? ", IEPS=@ieps" : "") +
                    " WHERE IdDetalleComanda = @id", cnn, tx))
                {
                    // Remaining amounts are computed by subtraction, not by applying the factor
                    // again. That keeps the original plus the new line equal to the amounts read,
                    // to the cent.
                    cmd.Parameters.AddWithValue("@cant", cantidadActual - cantidadMover);
                    cmd.Parameters.AddWithValue("@d", descuento - descMover);
                    cmd.Parameters.AddWithValue("@s", subtotalL - subtotalMover);
                    cmd.Parameters.AddWithValue("@iva", ivaL - ivaMover);
                    cmd.Parameters.AddWithValue("@t", totalL - totalMover);
                    // This parameter is only added when the SET clause includes "IEPS=@ieps".
                    // Otherwise the command would carry an unused parameter.
                    if (tieneIEPS) cmd.Parameters.AddWithValue("@ieps", ieps - iepsMover);
                    cmd.Parameters.AddWithValue("@id", idDetalleComanda);
                    cmd.ExecuteNonQuery();
                }

                tx.Commit();
            }
            catch
            {
                // Any failure undoes the read locks, the insert and the IEPS update together. The
                // line is never left half split.
                tx.Rollback();
                throw;
            }
        }

        // ==============================================================
        //  PROPINA SUGERIDA (no obligatoria, editable).
        //  Se calcula contra la comanda según el modo configurado.
        //  Cualquier error regresa 0 (no estorbar el cobro).
        // ==============================================================
        public decimal CalcularPropinaSugerida(int idComanda)
        {
            // Every failure, including missing configuration or database errors, ends in the catch
            // below and yields 0. Suggesting a tip must not block payment.
            try
            {
                var cfg = new IxriZo.Configuracion.ConfigService();
                ModoPropina modo = PropinaSugerida.ModoDesdeTexto(cfg.Get("REST_PROPINA_MODO"));
                decimal global = ParseDec(cfg.Get("REST_PROPINA_GLOBAL"), 0m);
                // La base es el TOTAL por defecto; el subtotal es una base opcional.
                bool sobreSubtotal = string.Equals(
                    (cfg.Get("REST_PROPINA_BASE") ?? "").Trim(), "SUBTOTAL",
                    StringComparison.OrdinalIgnoreCase);

                decimal subtotal = 0, total = 0;
                int personas = 0;
                using (var cnn = Abrir())
                {
                    using (var cmd = new SqlCommand(@"
                    SELECT ISNULL(Subtotal,0), ISNULL(Total,0), ISNULL(NumPersonas,0)
                    FROM dbo.MaestroComandas WHERE IdComanda = @id", cnn))
                    {
                        cmd.Parameters.AddWithValue("@id", idComanda);
                        using var r = cmd.ExecuteReader();
                        // If the order does not exist, subtotal, total and people count stay 0.
                        // The calculation then runs on zeros instead of failing.
                        if (r.Read())
                        {
                            subtotal = Convert.ToDecimal(r.GetValue(0));
                            total    = Convert.ToDecimal(r.GetValue(1));
                            personas = Convert.ToInt32(r.GetValue(2));
                        }
                    }
                }

                List<(int cat, decimal total)>? importePorCategoria = null;
                Dictionary<int, decimal>? pctPorCategoria = null;
                if (modo == ModoPropina.PorGrupo)
                {
                    importePorCategoria = new List<(int, decimal)>();
                    pctPorCategoria = new Dictionary<int, decimal>();
                    using (var cnn = Abrir())
                    {
                        using (var cmd = new SqlCommand(@"
                        SELECT ISNULL(a.IdCategoria,0) AS IdCategoria, SUM(dc.Total) AS TotalCat
                        FROM dbo.DetalleComandas dc
                        INNER JOIN dbo.Articulos a ON a.IdArticulo = dc.IdArticulo
                        WHERE dc.IdComanda = @id AND dc.Status <> 5
                        GROUP BY ISNULL(a.IdCategoria,0)", cnn))
                        {
                            cmd.Parameters.AddWithValue("@id", idComanda);
                            using var r = cmd.ExecuteReader();
                            while (r.Read())
                            {
                                int idCat = Convert.ToInt32(r["IdCategoria"]);
                                // SUM over only NULL totals yields DBNull, which is taken as 0.
                                decimal val = r["TotalCat"] == DBNull.Value
                                    ? 0m : Convert.ToDecimal(r["TotalCat"]);
                                importePorCategoria.Add((idCat, val));
                            }
                        }
                        // Cuando REST_PROPINA_CAT_<IdCategoria> está configurado, se
                        // usa su porcentaje específico en lugar del global.
                        foreach (var grupo in importePorCategoria)
                        {
                            int idCat = grupo.cat;
                            string? pctCat = cfg.Get($"REST_PROPINA_CAT_{idCat}");
                            if (!string.IsNullOrWhiteSpace(pctCat))
                                pctPorCategoria[idCat] = ParseDec(pctCat, global);
                        }
                    }
                }

                // El cálculo lo hace Core.Restaurante.PropinaSugerida.
                var entrada = new PropinaEntrada
                {
                    Modo = modo,
                    PorcentajeGlobal = global,
                    SobreSubtotal = sobreSubtotal,
                    Subtotal = subtotal,
                    Total = total,
                    MontoPorComensal = ParseDec(cfg.Get("REST_PROPINA_COMENSAL"), 0m),
                    Comensales = personas,
                    MinimoComensales = (int)OpcionesRestauranteConfig.Numero(
                        "REST_PROPINA_MIN_PERSONAS"),
                    ImportePorCategoria = importePorCategoria,
                    PorcentajePorCategoria = pctPorCategoria,
                };
                // The input is passed by reference, so Calcular may read from and write to this
                // same struct.
                return PropinaSugerida.Calcular(ref entrada);
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[ComandaService] propina: " + ex.Message);
                return 0m;
            }
        }

        // Total actual de la comanda desde DB — garantiza validación fresca,
        // no confía en el valor que la UI ya tiene renderizado.
        private decimal LeerTotalComanda(int idComanda)
        {
            using var cnn = Abrir();
            using var cmd = new SqlCommand(
                "SELECT ISNULL(Total,0) FROM dbo.MaestroComandas WHERE IdComanda=@id", cnn);
            cmd.Parameters.AddWithValue("@id", idComanda);
            // With no matching order, ExecuteScalar returns null and the result is 0.
            return Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m);
        }

        private static bool SurtidoAutomatico()
        {
            try
            {
                string? modo = new IxriZo.Configuracion.ConfigService().Get("REST_SURTIDO_AUTO");
                // Only "TRUE" (any case) or "1" turns this on. Any other text, no value, or a
                // configuration error means off.
                return (modo ?? "").Trim().Equals("TRUE", StringComparison.OrdinalIgnoreCase) ||
                       (modo ?? "").Trim() == "1";
            }
            catch { return false; }
        }

        // Motivo obligatorio para cancelar/eliminar, leído de la configuración en cada llamada.
        // Devuelve el motivo ya normalizado. Lanza InvalidOperationException si falta y
        // la configuración lo exige.
        private static string ExigirMotivoPartida(OperacionPartida op, string? motivo)
        {
            bool cancel = false, elimin = false;
            try
            {
                var cfg = new IxriZo.Configuracion.ConfigService();
                cancel = MotivoPartida.LeerCasilla(cfg.Get("REST_MOTIVO_CANCELAR_OBLIGATORIO"));
                elimin = MotivoPartida.LeerCasilla(cfg.Get("REST_MOTIVO_ELIMINAR_OBLIGATORIO"));
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ComandaService] motivo obligatorio: " + ex.Message); }

            bool exige = MotivoPartida.Exige(op, cancel, elimin);
            string? error = MotivoPartida.Validar(op, exige, motivo);
            if (error != null) throw new InvalidOperationException(error);
            return MotivoPartida.Normalizar(motivo);
        }

        /// <summary>
        /// Parsing uses the invariant culture, so the decimal separator is always "." regardless of
        /// the machine's locale. Empty, null or invalid text returns def.
        /// </summary>
        private static decimal ParseDec(string? s, decimal def)
            => decimal.TryParse((s ?? "").Trim(),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : def;
        // ============================================================
        //  ABRIR COMANDA
        // ============================================================
        public int AbrirComanda(
            int idMesa,
            int idMesero,
            int numPersonas,
            int idTienda,
            int idCaja,
            string observaciones = "")
        {
            using var cnn = Abrir();
            // Everything below, including the folio, the order insert, table status and cover,
            // commits or rolls back as one unit.
            using var tx = cnn.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                // Si la mesa pertenece a un grupo de unión existente, devuelve
                // la comanda abierta del grupo en lugar de abrir una nueva.
                var idGrupoExistente = ObtenerIdGrupoMesa(idMesa, cnn, tx);
                if (idGrupoExistente.HasValue)
                {
                    var idComandaGrupo = ObtenerComandaAbiertaDelGrupo(idGrupoExistente.Value, cnn, tx);
                    if (idComandaGrupo.HasValue)
                    {
                        ActualizarStatusMesa(idMesa, StatusMesa.Ocupada, tx);
                        tx.Commit();
                        return idComandaGrupo.Value;
                    }
                }

                // UPDLOCK with HOLDLOCK keeps the table row locked until commit. Two terminals
                // opening the same table are serialized here. A missing table reads as status 0
                // and continues to the store validation.
                using (var checkCmd = new SqlCommand(
                    "SELECT Status FROM dbo.Mesas WITH (UPDLOCK, HOLDLOCK) WHERE IdMesa = @id",
                    cnn, tx))
                {
                    checkCmd.Parameters.AddWithValue("@id", idMesa);
                    var status = Convert.ToInt32(checkCmd.ExecuteScalar() ?? 0);
                    // The status flag alone is not trusted. Only a live order in MaestroComandas,
                    // meaning Status other than 5 or 6, blocks opening. A stale 2 or 4 with no
                    // live order is logged and overwritten below.
                    if (status == 2 || status == 4)
                    {
                        // 2 = Ocupada, 4 = NoDisponible (cuenta pedida).
                        // Se confirma contra la DB si la mesa tiene una comanda viva.
                        using var checkComanda = new SqlCommand(@"
                            SELECT TOP 1 1 FROM dbo.MaestroComandas
                            WHERE IdMesa = @m AND Status NOT IN (5,6)", cnn, tx);
                        checkComanda.Parameters.AddWithValue("@m", idMesa);
                        bool hayComandaVivaEnDb =
                            checkComanda.ExecuteScalar() != null;
                        if (hayComandaVivaEnDb && status == 2)
                            throw new InvalidOperationException(
                                "La mesa ya tiene una comanda abierta.");
                        if (hayComandaVivaEnDb)
                            throw new InvalidOperationException(
                                "La mesa tiene la cuenta pedida (pendiente de cobro). " +
                                "Cóbrela o cancélela antes de abrir otra comanda.");
                        // Mesa marcada ocupada pero SIN comanda viva: se registra
                        // y se deja abrir.
                        IxriZo.Helpers.AppLogger.Warn(
                            $"[ComandaService] mesa {idMesa} marcada {status} sin comanda viva: se autorrepara y se abre.");
                    }
                }

                // Validar que la mesa pertenece a la tienda activa.
                MesasTiendaService.ValidarMesaParaCuenta(cnn, tx, idMesa, idTienda);

                // Folio de comanda: se genera DENTRO de esta misma transacción y
                // abajo se inserta + SCOPE_IDENTITY() sobre esta misma conexión.
                string folio = Folios().GenerarFolioEnTx(cnn, tx, "K", idCaja);

                // Detectar si MaestroComandas tiene IdCaja.
                bool cmTieneIdCaja = ColumnaExiste(cnn, tx, "MaestroComandas", "IdCaja");

                using var cmd = new SqlCommand(
                $@"
                    INSERT INTO dbo.MaestroComandas
                        (Folio, IdMesa, IdMesero, IdTienda, NumPersonas,
                         Status, FechaApertura, Observaciones{(cmTieneIdCaja ? ", IdCaja" : "")})
                    VALUES
                        (@Folio, @IdMesa, @IdMesero, @IdTienda, @NumPersonas,
                         1, {HorarioSistema.SqlAhora()}, @Obs{(cmTieneIdCaja ? ", @IdCaja" : "")});
                    SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn, tx);
                cmd.Parameters.AddWithValue("@Folio", folio);
                cmd.Parameters.AddWithValue("@IdMesa", idMesa);
                cmd.Parameters.AddWithValue("@IdMesero", idMesero);
                cmd.Parameters.AddWithValue("@IdTienda", idTienda);
                cmd.Parameters.AddWithValue("@NumPersonas", numPersonas);
                cmd.Parameters.AddWithValue("@Obs", observaciones);
                if (cmTieneIdCaja) cmd.Parameters.AddWithValue("@IdCaja", idCaja);

                // SCOPE_IDENTITY runs in the same batch and connection, so it returns this
                // insert's id and not one from a trigger or another session.
                var idComanda = Convert.ToInt32(cmd.ExecuteScalar());

                // Número de referencia del mesero (independiente del Folio).
                AsignarFolioMeseroEnTx(cnn, tx, idComanda, idMesero,
                    OpcionesRestauranteConfig.Casilla("REST_FOLIO_MESERO"));

                // Lista de precios de la comanda: hereda la de la mesa (si está activa).
                // Si la mesa no tiene ninguna, queda sin lista.
                if (ColumnaExiste(cnn, tx, "MaestroComandas", "IdListaPrecio")
                    && ColumnaExiste(cnn, tx, "Mesas", "IdListaPrecio"))
                {
                    // When ListasPrecios has an Activo column, an inactive list fails the join.
                    // The UPDATE then matches no row and the order keeps no list. A NULL Activo
                    // counts as active.
                    string filtroLp = ColumnaExiste(cnn, tx, "ListasPrecios", "Activo")
                        ? "JOIN dbo.ListasPrecios lp ON lp.IdListaPrecio = m.IdListaPrecio AND ISNULL(lp.Activo, 1) = 1"
                        : "JOIN dbo.ListasPrecios lp ON lp.IdListaPrecio = m.IdListaPrecio";
                    using var setLp = new SqlCommand($@"
                        UPDATE mc SET mc.IdListaPrecio = m.IdListaPrecio
                        FROM dbo.MaestroComandas mc JOIN dbo.Mesas m ON m.IdMesa = mc.IdMesa
                        {filtroLp}
                        WHERE mc.IdComanda = @c;", cnn, tx);
                    setLp.Parameters.AddWithValue("@c", idComanda);
                    setLp.ExecuteNonQuery();
                }

                // Actualizar status de todas las mesas del grupo (o solo la mesa actual)
                if (idGrupoExistente.HasValue)
                    MarcarMesasGrupoOcupadas(idGrupoExistente.Value, cnn, tx);
                else
                    ActualizarStatusMesa(idMesa, StatusMesa.Ocupada, tx);

                // Artículo "Cover" (REST_COVER_ARTICULO): cuota de entrada por
                // persona. Se agrega ya entregado.
                AgregarCoverEnTx(cnn, tx, idComanda, numPersonas);

                tx.Commit();
                return idComanda;
            }
            catch { tx.Rollback(); throw; }
        }

        // ============================================================
        //  COVER — cuota de entrada
        // ============================================================
        internal static int ArticuloCover()
        {
            try
            {
                var cfg = new IxriZo.Configuracion.ConfigService();
                // Only a positive integer counts as configured. Blank, invalid, zero or negative
                // values, and read errors, all mean "no cover".
                return int.TryParse((cfg.Get("REST_COVER_ARTICULO") ?? "").Trim(), out var idC) && idC > 0 ? idC : 0;
            }
            catch { return 0; }
        }

        // Agrega el artículo Cover con una unidad por persona, al precio que
        // devuelve el servicio de precios.
        private void AgregarCoverEnTx(SqlConnection cnn, SqlTransaction tx, int idComanda, int numPersonas)
        {
            try
            {
                int idArt = ArticuloCover();
                // There is no cover when none is configured or when there are no people.
                if (idArt <= 0 || numPersonas <= 0) return;

                decimal cuota = new IxriZo.Servicios.PrecioService().ObtenerPrecio(
                    idArticulo: idArt, idCliente: null, idCaja: Program.IdCaja,
                    idTienda: Program.IdTienda, cantidad: numPersonas);
                // A zero or negative price skips the cover with a warning rather than adding a
                // free line.
                if (cuota <= 0)
                {
                    IxriZo.Helpers.AppLogger.Warn($"[ComandaService] cover: el artículo {idArt} no tiene precio — no se agregó.");
                    return;
                }

                // Quantity is the people count and the unit price is the quoted fee. For example,
                // 4 people at 50 gives one line of quantity 4.
                int linea = AgregarArticuloEnTx(cnn, tx, idComanda, idArt, numPersonas, cuota, 0m, 0m,
                    "Cover");

                // Nace Entregado (4) para que no se mande a cocina.
                using var st = new SqlCommand("UPDATE dbo.DetalleComandas SET Status = 4 WHERE IdDetalleComanda = @d", cnn, tx);
                st.Parameters.AddWithValue("@d", linea);
                st.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // El cover no debe romper la apertura.
                IxriZo.Helpers.AppLogger.Warn("[ComandaService] cover: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null both when the table has no group and when the query fails. The caller then
        /// treats it as a standalone table.
        /// </summary>
        private static int? ObtenerIdGrupoMesa(int idMesa, SqlConnection cnn, SqlTransaction tx)
        {
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT IdGrupoMesa FROM dbo.Mesas WHERE IdMesa = @id", cnn, tx);
                cmd.Parameters.AddWithValue("@id", idMesa);
                var val = cmd.ExecuteScalar();
                return (val != null && val != DBNull.Value) ? Convert.ToInt32(val) : null;
            }
            catch { return null; }
        }

        private static int? ObtenerComandaAbiertaDelGrupo(int idGrupo, SqlConnection cnn, SqlTransaction tx)
        {
            using var cmd = new SqlCommand(@"
                SELECT TOP 1 mc.IdComanda
                FROM   dbo.MaestroComandas mc
                INNER JOIN dbo.Mesas m ON m.IdMesa = mc.IdMesa
                WHERE  m.IdGrupoMesa = @g AND mc.Status NOT IN (5,6)
                ORDER  BY mc.IdComanda DESC", cnn, tx);
            cmd.Parameters.AddWithValue("@g", idGrupo);
            var val = cmd.ExecuteScalar();
            return (val != null && val != DBNull.Value) ? Convert.ToInt32(val) : null;
        }

        private static void MarcarMesasGrupoOcupadas(int idGrupo, SqlConnection cnn, SqlTransaction tx)
        {
            using var cmd = new SqlCommand(
                "UPDATE dbo.Mesas SET Status = 2 WHERE IdGrupoMesa = @g", cnn, tx);
            cmd.Parameters.AddWithValue("@g", idGrupo);
            cmd.ExecuteNonQuery();
        }

        // ---- Lista de precios de la mesa/comanda ----

        /// <summary>
        /// Lista de precios de una comanda (la que se capturó al abrirla).
        /// Null si la comanda no tiene o es inválida.
        /// </summary>
        public int? ObtenerListaPrecioComanda(int idComanda)
        {
            if (idComanda <= 0) return null;
            try
            {
                using var cnn = Abrir();
                using var cmd = new SqlCommand(
                    "IF COL_LENGTH('dbo.MaestroComandas','IdListaPrecio') IS NOT NULL " +
                    "SELECT IdListaPrecio FROM dbo.MaestroComandas WHERE IdComanda=@c", cnn);
                cmd.Parameters.AddWithValue("@c", idComanda);
                var v = cmd.ExecuteScalar();
                return v != null && v != DBNull.Value ? Convert.ToInt32(v) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Lista de precios de la COMANDA con su nombre en un SOLO acceso a la
        /// conexión local. Null/null si la comanda no tiene lista.
        /// </summary>
        public (int? idLista, string? nombre) ListaDeComanda(int idComanda)
        {
            if (idComanda <= 0) return (null, null);
            try
            {
                using var cnn = Abrir();
                // La consulta solo se ejecuta cuando la columna existe.
                using var cmd = new SqlCommand(@"
                    IF COL_LENGTH('dbo.MaestroComandas','IdListaPrecio') IS NOT NULL
                    EXEC sp_executesql N'SELECT mc.IdListaPrecio, lp.Nombre FROM dbo.MaestroComandas mc
                                         LEFT JOIN dbo.ListasPrecios lp ON lp.IdListaPrecio = mc.IdListaPrecio
                                         WHERE mc.IdComanda = @c', N'@c INT', @c = @c", cnn);
                cmd.Parameters.Add("@c", System.Data.SqlDbType.Int).Value = idComanda;
                using var rd = cmd.ExecuteReader();
                // No row, no column, or a NULL list all give (null, null). The LEFT JOIN keeps the
                // id even when its list has been deleted, and the name is then null.
                if (!rd.Read() || rd.IsDBNull(0)) return (null, null);
                return (Convert.ToInt32(rd.GetValue(0)),
                        (rd.IsDBNull(1) ? null : rd.GetValue(1)?.ToString()));
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[ComandaService] lista de la comanda: " + ex.Message);
                return (null, null);
            }
        }

        /// <summary>
        /// Lista ACTIVA de la MESA con su nombre. Si no se resuelve, viene null/null.
        /// </summary>
        public (int? idLista, string? nombre) ListaActivaDeMesa(int idMesa)
        {
            if (idMesa <= 0) return (null, null);
            try
            {
                using var cnn = Abrir();
                // Sin la columna de lista en Mesas no hay qué resolver.
                if (!ColumnaExiste(cnn, null, "Mesas", "IdListaPrecio")) return (null, null);

                // When ListasPrecios has no Activo column, every list counts as active. The inner
                // join still drops ids that point to no list.
                string filtroLp = ColumnaExiste(cnn, null, "ListasPrecios", "Activo")
                    ? " AND ISNULL(lp.Activo, 1) = 1" : "";
                using var cmd = new SqlCommand(@"
                    SELECT m.IdListaPrecio, lp.Nombre FROM dbo.Mesas m
                    JOIN dbo.ListasPrecios lp ON lp.IdListaPrecio = m.IdListaPrecio" + filtroLp + @"
                    WHERE m.IdMesa = @m", cnn);
                cmd.Parameters.Add("@m", System.Data.SqlDbType.Int).Value = idMesa;
                using var rd = cmd.ExecuteReader();
                if (!rd.Read() || rd.IsDBNull(0)) return (null, null);
                return (Convert.ToInt32(rd.GetValue(0)),
                        (rd.IsDBNull(1) ? null : rd.GetValue(1)?.ToString()));
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[ComandaService] lista de la mesa: " + ex.Message);
                return (null, null);
            }
        }
    }
}
