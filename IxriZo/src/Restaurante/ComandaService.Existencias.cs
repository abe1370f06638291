using System.Text.Json;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Restaurante.Models;

using System.Data;
using IxriZo.Restaurante;

namespace IxriZo.Restaurante;

public sealed partial class ComandaService
{
    public ResultadoEnvioCocina EnviarConExistencia(int idComanda, int idAlmacen,
                                                       AlcanceEnvioCocina alcance)
    {
        var res = new ResultadoEnvioCocina();
        if (idComanda <= 0) return res;

        // Partidas enviables (status 1) en orden de servicio: tiempo del platillo y desempate en
        // orden de captura (linea). Un platillo sin tiempo ('Al primer tiempo') es siempre enviable.
        var partidas = new List<(int Id, string Nombre, int? Tiempo)>();
        int? tiempoLlamado;
        bool conTiempos;
        using (var cnn = Abrir())
        {
            // 'Enviar tiempo completo' existe: el esquema de tiempos se administra
            conTiempos = TiemposActivos() && ColumnaExiste(cnn, null, "DetalleComandas", "TiempoOrden")
                         && ColumnaExiste(cnn, null, "MaestroComandas", "TiempoLlamado");
            using (var cmd = new SqlCommand(@"
                    SELECT dc.IdDetalleComanda, ISNULL(a.Nombre, N''), " +
                (conTiempos ? "dc.TiempoOrden" : "CAST(NULL AS INT)") + @"
                    FROM   dbo.DetalleComandas dc
                    LEFT JOIN dbo.Articulos a ON a.IdArticulo = dc.IdArticulo
                    WHERE  dc.IdComanda = @id AND dc.Status = 1
                    ORDER BY dc.Linea, dc.IdDetalleComanda", cnn))
            {
                cmd.Parameters.AddWithValue("@id", idComanda);
                using var dr = cmd.ExecuteReader();
                while (dr.Read())
                    partidas.Add((Convert.ToInt32(dr.GetValue(0)),
                                  Convert.ToString(dr.GetValue(1)) ?? "",
                                  dr.IsDBNull(2) ? (int?)null : Convert.ToInt32(dr.GetValue(2))));
            }
        }
        tiempoLlamado = conTiempos ? ObtenerTiempoLlamado(idComanda) : null;
        var cat = TiemposOrdenadoService.Catalogo();

        // Tiempo del corte: el siguiente con pendientes, o el de la pulsación
        int? corteTiempo = alcance switch
        {
            AlcanceEnvioCocina.SiguienteTiempo => conTiempos
                ? IxriZo.Core.Restaurante.TiemposOrdenado.Siguiente(cat, partidas.Select(c => c.Tiempo), tiempoLlamado)
                : null,                                     // sin tiempos no hay "siguiente"
            AlcanceEnvioCocina.TodosLosTiempos => conTiempos
                ? IxriZo.Core.Restaurante.TiemposOrdenado.MasTardio(cat, partidas.Select(c => c.Tiempo))
                : null,                                     // el corte llega al más tardío: todo
            _ => null,                                      // 'Enviar':
        };
        // With no schedule (conTiempos false), 'next course' always yields null. It therefore
        // sends nothing, unlike 'Enviar', which sends everything.
        if (alcance == AlcanceEnvioCocina.SiguienteTiempo && corteTiempo == null)
            return res;                                     // sin siguiente tiempo: nada que enviar

        // Sin tiempos, 'Enviar' va completo (como 'Enviar tiempo completo'): equivale a 'Todos
        // los tiempos'. Con ellos, 'Enviar' usa el normalizador: tiempos no canónicos se
        // agrupan en el más tardío en vez de quedar trabados fuera de cada corte.
        int corte = corteTiempo ?? cat.Normalizar(tiempoLlamado);

        var aEnviar = partidas
            .Where(c => IxriZo.Core.Restaurante.TiemposOrdenado.SeEnvia(cat, conTiempos, c.Tiempo, corte))
            .OrderBy(c => cat.Rango(c.Tiempo))
            .ToList();
        // Nothing in this course's cutoff is pending. It returns before any stock read or
        // transaction.
        if (aEnviar.Count == 0) return res;               // nada de ese tiempo: salir sin revisar

        var propuesta = aEnviar;                           // todo se envía salvo lo que no alcance

        if (!ExistenciaSalidaConfig.CajaPermiteNegativo)
        {
            // Backorder por prioridad: la partida más urgente (su tiempo) se queda con lo que
            // alcanza; cada platillo que no quepa completo se retiene. Las que ya no están
            // pendientes (status distinto de 1) cuentan como base: solo revisa lo que está por enviarse.
            List<PartidaSalida>? comandas = null;
            // If the read fails, it is only logged. comandas stays null, the whole proposal goes
            // out unchecked and no shortages are reported.
            try { comandas = LeerPartidasSalida(idComanda); }
            catch (Exception ex)
            {
                AppLogger.Warn($"[ComandaService.EnvioAutomatico] comanda {idComanda}: {ex.Message}", null);
            }
            if (comandas != null)
            {
                var porId = comandas.ToDictionary(p => p.IdDetalle);
                // Lines no longer pending (status other than 1) always count as demand already
                // committed. Only the pending candidates compete for the remaining stock.
                var baseCuenta = comandas.Where(p => p.Status != 1).SelectMany(RenglonesDe).ToList();
                var (envia, retiene) = IxriZo.Core.Restaurante.EnvioCocinaAutomatico.Repartir(
                    aEnviar,
                    (ya, c) =>
                    {
                        // Each candidate is checked against base + lines already accepted by
                        // Repartir + itself. So a dish only gets what earlier, more urgent dishes
                        // left over. A line missing from the read (null) is left for Repartir to
                        // decide.
                        if (!porId.TryGetValue(c.Id, out var pc)) return null;
                        var renglonesC = RenglonesDe(pc);
                        var cuenta = new List<ExistenciaSalidaService.RenglonSalida>(baseCuenta);
                        foreach (var tomada in ya)
                            if (porId.TryGetValue(tomada.Id, out var pt))
                                cuenta.AddRange(RenglonesDe(pt));
                        cuenta.AddRange(renglonesC);
                        var faltantes = ExistenciaSalidaService.Faltantes(idAlmacen, cuenta,
                                                                          renglonesC, out var fallo);
                        // If the stock query fails, this returns null rather than false, so a
                        // lookup error does not hold dishes back.
                        if (fallo) return null;                     // sin consulta: se envía todo
                        if (faltantes.Count == 0) return true;
                        // Shortages are merged by article and size. The same missing input
                        // reported by several held dishes appears only once in the result.
                        foreach (var x in faltantes)
                            if (!res.Faltantes.Any(y => y.IdArticulo == x.IdArticulo
                                                        && y.IdArticuloTalla == x.IdArticuloTalla))
                                res.Faltantes.Add(x);
                        return false;
                    });
                propuesta = envia;
                // Held dishes without a name are listed as "Platillo <id>" so the report never has
                // blank entries.
                res.Retenidos.AddRange(retiene.Select(r =>
                    r.Nombre.Length > 0 ? r.Nombre : "Platillo " + r.Id));
            }
        }

        // Everything was held back for lack of stock. No transaction opens and the called course
        // is not advanced.
        if (propuesta.Count == 0) return res;             // nada alcanza: no hay corte hoy

        // El platillo de referencia debe quedar enviado: el tiempo citado de los que van
        using (var cnn = Abrir())
        using (var tx = cnn.BeginTransaction())
        {
            try
            {
                // The called course is only raised when the cutoff moves it forward (Avanza).
                // Otherwise null is passed and EnviarRevisadoEnTx leaves TiempoLlamado untouched.
                int? claveRef = (conTiempos && corteTiempo is { } ct
                                 && IxriZo.Core.Restaurante.TiemposOrdenado.Avanza(cat, ct, tiempoLlamado))
                    ? ct : (int?)null;
                var (ok, aplicado, ids) = EnviarRevisadoEnTx(cnn, tx, idComanda, Program.IdCaja,
                                                             propuesta.Select(a => a.Id).ToList(),
                                                             claveRef, alcance == AlcanceEnvioCocina.SiguienteTiempo);
                // A failed raise rolls back and returns an empty result, discarding held dishes
                // and shortages, so the caller sees nothing sent.
                if (!ok) { tx.Rollback(); return new ResultadoEnvioCocina(); }
                res.TiempoLlamado = aplicado;
                res.Enviados.AddRange(ids);
                tx.Commit();
            }
            catch { try { tx.Rollback(); } catch {} throw; }
        }

        return res;
    }

    /// <summary>
    /// Sube el tiempo llamado de la comanda al tiempo dado (si la comanda sigue abierta y aún
    /// no llegaba a ese tiempo) y envía a cocina las partidas indicadas. Si el tiempo se exige
    /// y no pudo subir, no envía nada.
    /// </summary>
    internal (bool ok, int? aplicado, List<int> ids) EnviarRevisadoEnTx(
        SqlConnection cnn, SqlTransaction tx, int idComanda, int? idCajaEnvio,
        IReadOnlyCollection<int> ids, int? llamarTiempo, bool exigeLlamar)
    {
        int? aplicado = null;
        if (llamarTiempo is int t)
        {
            var cat = TiemposOrdenadoService.Catalogo();
            // The UPDATE only applies to open comandas (status not 5 or 6) whose current course
            // ranks below the target. This makes the raise monotonic and safe to race: a zero row
            // count means someone got there first or the comanda closed.
            using var u = new SqlCommand(
                "EXEC sp_executesql N'UPDATE dbo.MaestroComandas SET TiempoLlamado = @t WHERE IdComanda = @id AND Status NOT IN (5, 6) AND "
                + IxriZo.Core.Restaurante.TiemposOrdenado.RangoSql(cat, "TiempoLlamado", 0)
                + " < @r', N'@t TINYINT, @r INT, @id INT', @t=@t, @r=@r, @id=@id", cnn, tx);
            u.Parameters.AddWithValue("@t", t);
            // The course is compared by its catalog rank (@r), not by its raw key (@t).
            u.Parameters.AddWithValue("@r", cat.Rango(t));
            u.Parameters.AddWithValue("@id", idComanda);
            // aplicado is set only when a row actually changed, so the caller can tell a real
            // raise from a no-op.
            if (u.ExecuteNonQuery() > 0) aplicado = t;
            else if (exigeLlamar)
                return (false, null, new List<int>());   // el tiempo se adelantó en otra caja: rehacer
        }

        return (true, aplicado, EnviarACocinaEnTx(cnn, tx, idComanda, idCajaEnvio, ids));
    }

    /// <summary>
    /// Revisión de existencia al AGREGAR lo que se captura ahora (producto, kit y modificadores).
    /// Se arma la demanda actual de la comanda y se le suma la partida nueva para revisar el agregado.
    /// </summary>
    public IReadOnlyList<IxriZo.Core.Inventario.FaltanteExistencia> FaltantesAlAgregar(
        int idComanda, int idAlmacen, int idArticulo, decimal cantidad,
        IReadOnlyList<ModificadorAplicado> modificadores,
        IReadOnlyList<FrmSeleccionarComponentesKit.ComponenteElegido> componentesKit,
        out bool falloConsulta)
    {
        var nueva = RenglonesDePartida(idArticulo, cantidad, ComponentesElegidos(componentesKit),
                                       ModificadoresQueMueven(modificadores));
        return RevisarComanda(idComanda, idAlmacen, 0, null, nueva, false, out falloConsulta);
    }

    /// <summary>
    /// Revisión al enviar a cocina: las partidas aún pendientes (status 1) de la comanda
    /// requieren el inventario actual TODAS juntas. Si no hay pendientes, no se consulta.
    /// </summary>
    public IReadOnlyList<IxriZo.Core.Inventario.FaltanteExistencia> FaltantesAlEnviar(
        int idComanda, int idAlmacen, out bool falloConsulta)
        => RevisarComanda(idComanda, idAlmacen, 0, null, null, true, out falloConsulta);

    /// <summary>Revisión al guardar un cambio de cantidad de una partida existente (se revisa
    /// esa partida; las demás cuentan con su captura actual).</summary>
    public IReadOnlyList<IxriZo.Core.Inventario.FaltanteExistencia> FaltantesAlCambiarCantidad(
        int idComanda, int idAlmacen, int idDetalle, decimal nuevaCantidad,
        out bool falloConsulta)
        => RevisarComanda(idComanda, idAlmacen, idDetalle,
            p => RenglonesDePartida(p.IdArticulo, nuevaCantidad,
                                    p.EsKit && p.Kit.Count > 0 ? p.Kit : null,
                                    p.Modificadores),
            null, false, out falloConsulta);

    /// <summary>Revisión al guardar una conversión a kit: la partida sale del inventario por
    /// componente concreto, no por el artículo kit en sí.</summary>
    public IReadOnlyList<IxriZo.Core.Inventario.FaltanteExistencia> FaltantesAlCambiarKit(
        int idComanda, int idAlmacen, int idDetalle,
        IReadOnlyList<FrmSeleccionarComponentesKit.ComponenteElegido> componentes,
        out bool falloConsulta)
    {
        var kit = ComponentesElegidos(componentes);
        return RevisarComanda(idComanda, idAlmacen, idDetalle,
            p => RenglonesDePartida(p.IdArticulo, p.Cantidad,
                                    kit, p.Modificadores),
            null, false, out falloConsulta);
    }

    /// <summary>(id, cantidad) de los componentes marcados en el diálogo de kit, para
    /// descontar el inventario por el componente concreto y no por el artículo kit.</summary>
    internal static List<(int Id, decimal Cantidad)>? ComponentesElegidos(
        IReadOnlyList<FrmSeleccionarComponentesKit.ComponenteElegido> componentes)
    {
        // Null entries, a null list, and components with an id or quantity of zero or less are
        // ignored. An empty result returns null so the line is treated as a plain article.
        var kit = (componentes ?? Array.Empty<FrmSeleccionarComponentesKit.ComponenteElegido>())
                    .Where(c => c != null && c.IdArticulo > 0 && c.Cantidad > 0)
                    .Select(c => (c.IdArticulo, c.Cantidad)).ToList();
        return kit.Count > 0 ? kit : null;
    }

    /// <summary>(insumo, delta, tipo) de los modificadores que mueven inventario, para
    /// tomar del inventario exactamente lo que la partida descontará al enviarse.</summary>
    internal static List<(int Id, decimal Cantidad, TipoModificador Tipo)>
        ModificadoresQueMueven(IReadOnlyList<ModificadorAplicado>? modificadores)
        => (modificadores ?? Array.Empty<ModificadorAplicado>())
                .Where(m => m != null && m.AfectaInventario && m.IdArticuloInsumo is > 0)
                .Select(m => (m.IdArticuloInsumo!.Value, m.CantidadDelta, m.Tipo)).ToList();

    /// <summary>
    /// Núcleo de revisión de una comanda: toda su demanda cuenta, pero solo se revisa la
    /// partida cambiada, la nueva o (al enviar) las pendientes. Cero si la caja permite
    /// negativos o no hay nada que revisar.
    /// </summary>
    private IReadOnlyList<IxriZo.Core.Inventario.FaltanteExistencia> RevisarComanda(
        int idComanda, int idAlmacen, int idDetalleCambiado,
        Func<PartidaSalida, List<ExistenciaSalidaService.RenglonSalida>>? renglonesDelCambiado,
        List<ExistenciaSalidaService.RenglonSalida>? partidaNueva,
        bool soloPendientes, out bool falloConsulta)
    {
        falloConsulta = false;
        if (ExistenciaSalidaConfig.CajaPermiteNegativo)
            return Array.Empty<IxriZo.Core.Inventario.FaltanteExistencia>();

        // Si la lectura falla, el llamador se entera por falloConsulta
        List<PartidaSalida> comandas;
        // Unlike the send path, a read failure here is surfaced through falloConsulta so the
        // caller can decide whether to block.
        try { comandas = LeerPartidasSalida(idComanda); }
        catch (Exception ex)
        {
            falloConsulta = true;
            AppLogger.Warn($"[ComandaService.Existencia] comanda {idComanda}: {ex.Message}", null);
            return Array.Empty<IxriZo.Core.Inventario.FaltanteExistencia>();
        }

        var cuenta = new List<ExistenciaSalidaService.RenglonSalida>();
        var revisar = new List<ExistenciaSalidaService.RenglonSalida>();
        foreach (var p in comandas)
        {
            // Only the changed line (idDetalleCambiado > 0) is rebuilt from the new capture. Every
            // other line counts with its stored capture, so the total demand reflects the edit.
            bool cambiada = idDetalleCambiado > 0 && p.IdDetalle == idDetalleCambiado;
            var renglones = cambiada && renglonesDelCambiado != null
                ? renglonesDelCambiado(p)
                : RenglonesDe(p);
            cuenta.AddRange(renglones);
            // Demand includes every line, but shortages are only reported for the rows under
            // review. Example: two lines each needing 2 units against 3 in stock; editing the
            // second flags 1 missing, attributed to that line.
            if (cambiada || (soloPendientes && p.Status == 1))
                revisar.AddRange(renglones);
        }

        if (partidaNueva != null)
        {
            cuenta.AddRange(partidaNueva);
            revisar.AddRange(partidaNueva);
        }

        // Nothing to review (no pending lines, unknown changed id, empty new line) returns empty
        // without touching stock.
        if (revisar.Count == 0) return Array.Empty<IxriZo.Core.Inventario.FaltanteExistencia>();

        return ExistenciaSalidaService.Faltantes(idAlmacen, cuenta, revisar, out falloConsulta);
    }

    private static List<ExistenciaSalidaService.RenglonSalida> RenglonesDe(PartidaSalida p)
    {
        // La captura actual de la partida (sea kit o directo, con sus modificadores)
        return RenglonesDePartida(p.IdArticulo, p.Cantidad,
            p.EsKit && p.Kit.Count > 0 ? p.Kit : null, p.Modificadores);
    }

    /// <summary>
    /// Renglones que la partida descontaría al enviarse con esta captura: el artículo (o sus
    /// componentes, si es un kit concreto) y cada modificador que mueve inventario por la
    /// cantidad de la partida.
    /// </summary>
    internal static List<ExistenciaSalidaService.RenglonSalida> RenglonesDePartida(
        int idArticulo, decimal cantidad,
        IReadOnlyList<(int Id, decimal Cantidad)>? componentesKit,
        IReadOnlyList<(int IdInsumo, decimal Delta, TipoModificador Tipo)>? modificadores)
    {
        var r = new List<ExistenciaSalidaService.RenglonSalida>();
        // A non-positive article or quantity yields no rows at all, modifiers included.
        if (idArticulo <= 0 || cantidad <= 0) return r;

        // A concrete kit takes stock by component. KitVenta.Salidas scales the components by the
        // line quantity, and the kit row keeps the kit article and quantity.
        if (componentesKit is { Count: > 0 })
        {
            // Components with an id or quantity of zero or less are dropped here too, so a kit
            // list with only invalid entries still produces the kit row with empty outputs.
            var kit = componentesKit.Where(c => c.Id > 0 && c.Cantidad > 0)
                .Select(c => new ComponenteKit(0, c.Id, "", c.Cantidad, "", 0m)).ToList();
            r.Add(new ExistenciaSalidaService.RenglonSalida
            {
                IdArticulo = idArticulo,
                Cantidad = cantidad,
                SalidasKit = KitVenta.Salidas(kit, cantidad)
                                     .Select(s => (s.IdArticulo, s.Cantidad)).ToList()
            });
        }
        else r.Add(new ExistenciaSalidaService.RenglonSalida { IdArticulo = idArticulo, Cantidad = cantidad });

        if (modificadores != null)
            foreach (var m in modificadores)
            {
                // Modifiers scale with the line quantity and the sign comes from Tipo, not from
                // Delta. Example: delta -0.5 on a quantity of 3 gives 1.5. A 'Quita' modifier adds
                // a negative row of -1.5 that is not exploded, so it offsets the removed input.
                // Any other type adds +1.5 of demand.
                var delta = Math.Abs(m.Delta) * cantidad;
                if (m.IdInsumo <= 0 || delta <= 0) continue;
                r.Add(m.Tipo == TipoModificador.Quita
                    ? new ExistenciaSalidaService.RenglonSalida { IdArticulo = m.IdInsumo, Cantidad = -delta,
                                                                  SinExplotar = true }
                    : new ExistenciaSalidaService.RenglonSalida { IdArticulo = m.IdInsumo, Cantidad = delta });
            }
        return r;
    }
}
