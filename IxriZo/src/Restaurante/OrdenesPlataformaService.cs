using System.Data;
using System.Globalization;
using IxriZo.Core.Inventario;
using IxriZo.Core.Plataformas;
using IxriZo.Core.Restaurante;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Restaurante.Models;
using IxriZo.Servicios;
using Microsoft.Data.SqlClient;

namespace IxriZo.Restaurante;

/// <summary>La bandeja de órdenes que llegan de un canal de delivery (hoy Deliverect). Lee cada orden y
/// planea su comanda sin tocar nada. Después la acepta, la rechaza o atiende su cancelación.
///
/// Aceptar la orden y abrir su comanda son UNA transacción: o la orden queda aceptada con su comanda
/// abierta, o no cambia nada.</summary>
public sealed class OrdenesPlataformaService
{
    /// <summary>La clave del proveedor: no hay otro hoy, pero las tablas y los índices se escriben con ella
    /// para que el día que llegue uno nuevo sea añadir la clase de lector y no una migración.</summary>
    public const string ProveedorDeliverect = "DELIVERECT";

    private readonly ComandaService _comandas = new();

    /// <summary>Largo de la nota de una partida en la comanda (la columna <c>Comandas.Notas</c>).</summary>
    private const int LargoNotas = 300;

    internal static ResultadoSonda SondearEsquema() =>
        SondaEsquema.Preguntar(nameof(OrdenesPlataformaService), cnn => EsquemaDisponible(cnn, null), Abrir);

    /// <summary>¿Estas tablas y columnas existen ya en esta base? Mientras no se aplica la actualización
    /// (<c>SqlUpdater</c>), las tablas y las columnas nuevas no existen, y la caja de restaurante la usa
    /// sola: nunca debe fallarle por ello. Una consulta a las tablas del sistema, cacheada en <see cref="SondaEsquema"/> para no repetirla en cada muda de la bandeja.</summary>
    public static bool EsquemaDisponible()
    {
        return SondearEsquema().Disponible;
    }

    internal static bool EsquemaDisponible(SqlConnection cnn, SqlTransaction? tx)
    {
        using SqlCommand cmd = new SqlCommand("""

                                              SELECT CASE WHEN OBJECT_ID(N'dbo.PlataformaOrdenes', N'U') IS NOT NULL
                                                          AND OBJECT_ID(N'dbo.PlataformaCanales', N'U') IS NOT NULL
                                                          AND OBJECT_ID(N'dbo.PlataformaOrdenesBitacora', N'U') IS NOT NULL
                                                          AND OBJECT_ID(N'dbo.PlataformasDelivery', N'U') IS NOT NULL
                                                          AND COL_LENGTH('dbo.MaestroComandas', 'IdOrdenPlataforma') IS NOT NULL
                                                          AND COL_LENGTH('dbo.Meseros', 'EsPlataformas') IS NOT NULL
                                                         THEN 1 ELSE 0 END
                                              """, cnn, tx);
        // ExecuteScalar always returns one row here, so the ?? 0 only guards against a null.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    /// <summary>El resumen de la bandeja de la tienda para los botones del salón. Da cuántas órdenes esperan
    /// aceptarse y cuántas cancelaciones de la plataforma esperan atención. También da la última orden recibida
    /// y la espera más larga en segundos. Null si no se pudo leer.</summary>
    public ResumenBandeja? Resumen(int idTienda)
    {
        try
        {
            using SqlConnection cnn = Abrir();
            if (!EsquemaDisponible(cnn, null))
            {
                return null;
            }

            using SqlCommand cmd = new SqlCommand("""

                                                  SELECT ISNULL(SUM(CASE WHEN Estado = 1 AND CanceladaCanalUtc IS NULL THEN 1 ELSE 0 END), 0),
                                                         ISNULL(SUM(CASE WHEN Estado = 2 AND CanceladaCanalUtc IS NOT NULL THEN 1 ELSE 0 END), 0),
                                                         ISNULL(MAX(CASE WHEN Estado = 1 AND CanceladaCanalUtc IS NULL THEN IdOrdenPlataforma END), 0),
                                                         ISNULL(MAX(CASE WHEN Estado = 1 AND CanceladaCanalUtc IS NULL THEN DATEDIFF(SECOND, RecibidaUtc, SYSUTCDATETIME()) END), 0)
                                                    FROM dbo.PlataformaOrdenes
                                                   WHERE Proveedor = @p AND IdTienda = @t
                                                     AND (Estado = 1 OR (Estado = 2 AND CanceladaCanalUtc IS NOT NULL))
                                                  """, cnn);
            cmd.Parameters.AddWithValue("@p", ProveedorDeliverect);
            cmd.Parameters.AddWithValue("@t", idTienda);
            using SqlDataReader rd = cmd.ExecuteReader();
            if (!rd.Read())
            {
                return new ResumenBandeja(0, 0, 0, 0);
            }

            // The max wait is floored at 0. A server clock behind RecibidaUtc would give negative
            // seconds.
            return new ResumenBandeja(rd.GetInt32(0), rd.GetInt32(1), rd.GetInt32(2), Math.Max(0, rd.GetInt32(3)));
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[OrdenesPlataforma] resumen: " + ex.Message);
            return null;
        }
    }

    /// <summary>Las órdenes por atender de la tienda. Son las recibidas que nadie ha aceptado ni rechazado, y
    /// las aceptadas que la plataforma canceló. Vacía si no se pudo leer (<paramref name="falloConsulta"/>):
    /// la caja sigue sirviendo sin este aviso.</summary>
    public IReadOnlyList<OrdenPorAtender> PorAtender(int idTienda, out bool falloConsulta)
    {
        falloConsulta = false;
        List<OrdenPorAtender> lista = new List<OrdenPorAtender>();
        try
        {
            using SqlConnection cnn = Abrir();
            if (!EsquemaDisponible(cnn, null))
            {
                return lista;
            }

            using SqlCommand cmd = new SqlCommand("""

                                                  SELECT o.IdOrdenPlataforma, o.Estado, o.Canal, ISNULL(p.Nombre, N''), ISNULL(o.FolioCanal, N''),
                                                         DATEDIFF(SECOND, o.RecibidaUtc, SYSUTCDATETIME()),
                                                         CAST(CASE WHEN o.CanceladaCanalUtc IS NULL THEN 0 ELSE 1 END AS BIT), m.Folio, o.Cuerpo
                                                    FROM dbo.PlataformaOrdenes o
                                                    LEFT JOIN dbo.PlataformaCanales c ON c.Proveedor = o.Proveedor AND c.Canal = o.Canal
                                                    LEFT JOIN dbo.PlataformasDelivery p ON p.IdPlataforma = ISNULL(o.IdPlataforma, c.IdPlataforma)
                                                    LEFT JOIN dbo.MaestroComandas m ON m.IdComanda = o.IdComanda
                                                   WHERE o.Proveedor = @p AND o.IdTienda = @t
                                                     AND ((o.Estado = 1 AND o.CanceladaCanalUtc IS NULL) OR (o.Estado = 2 AND o.CanceladaCanalUtc IS NOT NULL))
                                                   ORDER BY o.IdOrdenPlataforma
                                                  """, cnn);
            cmd.Parameters.AddWithValue("@p", ProveedorDeliverect);
            cmd.Parameters.AddWithValue("@t", idTienda);
            using SqlDataReader rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // Each row parses the full body only to show the customer and the total. A body
                // that cannot be read leaves an empty customer and a total of 0, not an error.
                LecturaOrden lectura = LecturaDeliverect.Leer(rd.IsDBNull(8) ? null : rd.GetString(8));
                lista.Add(new OrdenPorAtender(
                    IdOrdenPlataforma: rd.GetInt32(0),
                    Estado: (EstadoBandeja)rd.GetByte(1),
                    Canal: rd.IsDBNull(2) ? null : rd.GetInt32(2),
                    Plataforma: rd.GetString(3),
                    FolioCanal: rd.GetString(4),
                    Cliente: lectura.Orden?.Cliente ?? string.Empty,
                    TotalOrden: lectura.Orden?.TotalCobrado ?? 0m,
                    SegundosEsperando: Math.Max(0, rd.GetInt32(5)),
                    CanceladaPorPlataforma: rd.GetBoolean(6),
                    FolioComanda: rd.IsDBNull(7) ? null : rd.GetString(7)));
            }
        }
        catch (Exception ex)
        {
            falloConsulta = true;
            AppLogger.Warn("[OrdenesPlataforma] por atender: " + ex.Message);
        }

        return lista;
    }

    /// <summary>El detalle de una orden con lo necesario para mostrarla y atenderla. Trae la orden leída, el
    /// plan de comanda (con sus impedimentos y avisos) y la plataforma a la que se ligó el canal. Null si la
    /// orden no existe.
    ///
    /// <paramref name="idTiendaCaja"/> es la tienda de la caja que la mira. Con ella se bloquea aceptar o
    /// rechazar una orden que llegó a otra tienda (ver <c>TiendaRestaurante</c>).</summary>
    public DetalleOrden? Leer(int idOrdenPlataforma, int idTiendaCaja)
    {
        using SqlConnection cnn = Abrir();
        return LeerEnTx(cnn, null, idOrdenPlataforma, idTiendaCaja, conCandado: false, conDiferencias: true);
    }

    internal DetalleOrden? LeerEnTx(SqlConnection cnn, SqlTransaction? tx, int idOrden, int idTiendaCaja, bool conCandado, bool conDiferencias)
    {
        FilaOrden? fila = LeerFila(cnn, tx, idOrden, conCandado);
        if (fila == null)
        {
            return null;
        }

        LecturaOrden lectura = LecturaDeliverect.Leer(fila.Cuerpo);

        // If the order already carries a platform (set on acceptance), it is used directly.
        // Otherwise it is looked up through the channel link, which may be missing.
        CanalLigado? plataforma = fila.IdPlataforma is { } idPlat
            ? PlataformaPorId(cnn, tx, idPlat, fila.Canal)
            : PlataformaDelCanal(cnn, tx, fila.Canal);

        PlanComandaPlataforma? plan = null;
        if (lectura.Orden is { } orden)
        {
            IReadOnlyDictionary<int, ArticuloCatalogo> catalogoArticulos = Catalogo(cnn, tx, orden);
            // Prices are queried only with conDiferencias and a platform that has a list. Null
            // means the plan runs without comparing against the list.
            IReadOnlyDictionary<int, decimal>? precios = conDiferencias && plataforma?.IdListaPrecio is { } lista
                ? PreciosDeLista(lista, catalogoArticulos.Keys)
                : null;
            plan = PlanOrdenPlataforma.Planear(orden, catalogoArticulos, precios, OpcionesDe(cnn, tx, orden));
        }

        List<string> impedimentos = new List<string>();
        // The store check is not filtered by state: it is added even to orders already attended,
        // and only counts for Aceptable.
        MesasPorTienda.Veredicto permiso = TiendaParaAtender(cnn, tx, fila.IdTienda, idTiendaCaja);
        if (!permiso.Permitido)
        {
            impedimentos.Add(permiso.Explicacion);
        }

        if (plataforma == null)
        {
            impedimentos.Add(fila.Canal is { } numeroCanal
                ? "El canal " + numeroCanal + " de Deliverect no está ligado a una plataforma de delivery: líguelo para saber con qué " +
                  "plataforma y con qué lista de precios se cobra."
                : "La orden no dice de qué canal viene: no se puede ligar a una plataforma de delivery.");
        }
        else if (!plataforma.Activa)
        {
            impedimentos.Add("La plataforma «" + plataforma.Plataforma + "» está desactivada en «Para llevar, domicilio y plataformas»: actívela para aceptar sus órdenes.");
        }

        if (lectura.Orden == null)
        {
            impedimentos.Add("La orden no se pudo leer: " + lectura.Motivo);
        }

        return new DetalleOrden(
            IdOrdenPlataforma: fila.Id,
            Estado: fila.Estado,
            IdTienda: fila.IdTienda,
            Canal: fila.Canal,
            FolioCanal: fila.FolioCanal,
            IdOrdenCanal: fila.IdOrdenCanal,
            SegundosEsperando: fila.Segundos,
            CanceladaPorPlataforma: fila.Cancelada,
            Motivo: fila.Motivo,
            IdComanda: fila.IdComanda,
            FolioComanda: fila.FolioComanda,
            ComandaCobrada: fila.ComandaCobrada,
            ComandaCancelada: fila.ComandaCancelada,
            Plataforma: plataforma,
            Lectura: lectura,
            Plan: plan,
            Impedimentos: impedimentos,
            Bitacora: LeerBitacora(cnn, tx, fila.Id));
    }

    /// <summary>Lo que la orden le faltaría al almacén de la caja que la atenderá: los platillos, sus
    /// componentes de kit y los modificadores que mueven inventario. Vacía si la caja permite vender sin
    /// existencia o no hay nada que descontar. <paramref name="falloConsulta"/> si algo no se pudo leer.</summary>
    public IReadOnlyList<FaltanteExistencia> FaltantesParaAceptar(PlanComandaPlataforma? plan, int idAlmacen, out bool falloConsulta)
    {
        falloConsulta = false;
        // With CajaPermiteNegativo nothing is missing by definition, and the database is not
        // queried.
        if (plan == null || plan.Renglones.Count == 0 || ExistenciaSalidaConfig.CajaPermiteNegativo)
        {
            return Array.Empty<FaltanteExistencia>();
        }

        Dictionary<RenglonPlataforma, List<FrmSeleccionarComponentesKit.ComponenteElegido>> componentes = new Dictionary<RenglonPlataforma, List<FrmSeleccionarComponentesKit.ComponenteElegido>>();
        IReadOnlyDictionary<int, FilaModificador> mods;
        List<ExistenciaSalidaService.RenglonSalida> lista;
        try
        {
            using SqlConnection cnn = Abrir();
            // Una lectura por orden, no una por renglón: un modificador repetido en dos platos se lee una vez.
            mods = FilasModificadores(cnn, null, plan.Renglones.SelectMany(r => r.Modificadores).Select(m => m.IdModificador));
            foreach (RenglonPlataforma renglon in plan.Renglones)
            {
                componentes[renglon] = ComponentesDe(cnn, null, renglon);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[OrdenesPlataforma] modificadores y componentes para la existencia: " + ex.Message);
            falloConsulta = true;
            return Array.Empty<FaltanteExistencia>();
        }

        // The same list goes in as both arguments of Faltantes. The kit components and
        // quantity-weighted modifiers are expanded per item with RenglonesDePartida.
        lista = plan.Renglones.SelectMany(r => ComandaService.RenglonesDePartida(
            r.IdArticulo,
            r.Cantidad,
            ComandaService.ComponentesElegidos(componentes[r]),
            ComandaService.ModificadoresQueMueven(ModificadoresDe(r, mods)))).ToList();
        return ExistenciaSalidaService.Faltantes(idAlmacen, lista, lista, out falloConsulta);
    }

    /// <summary>Acepta la orden. Abre su comanda en esta caja con los platillos, modificadores y componentes
    /// de kit que la orden trajo, y la envía a cocina. Luego liga la orden a la comanda y lo apunta en la
    /// bitácora. Todo va en una transacción: o la orden queda aceptada con su comanda, o no cambia nada.</summary>
    public ResultadoAtencion Aceptar(int idOrdenPlataforma, ContextoCaja caja)
    {
        return EnTransaccion(caja, (cnn, tx) => AceptarEnTx(cnn, tx, idOrdenPlataforma, caja));
    }

    internal ResultadoAtencion AceptarEnTx(SqlConnection cnn, SqlTransaction tx, int idOrden, ContextoCaja caja)
    {
        if (!EsquemaDisponible(cnn, tx))
        {
            return ResultadoAtencion.No("Esta base todavía no tiene la bandeja de órdenes de plataforma: falta aplicar la actualización de IxriZo.");
        }

        // conDiferencias is false here, so the price list is not queried inside the transaction.
        // The plan is computed without list prices, and PreciosDeLista opens its own connections
        // outside the transaction.
        DetalleOrden? detalle = LeerEnTx(cnn, tx, idOrden, caja.IdTienda, conCandado: true, conDiferencias: false);
        if (detalle == null)
        {
            return ResultadoAtencion.No("La orden ya no está en la bandeja.");
        }

        // Detalle.Aceptable needs an acceptable plan and no impediments. If it fails, the cashier
        // is given the transition reason plus the impediments, but only while the order is still
        // pending and not cancelled, because otherwise they do not apply.
        Transicion cambio = EstadoOrdenPlataforma.Aceptar(detalle.Estado, detalle.CanceladaPorPlataforma, detalle.Aceptable);
        if (!cambio.Procede)
        {
            List<string> porDecir = new List<string> { cambio.Motivo };
            if (detalle.Estado == EstadoBandeja.Recibida && !detalle.CanceladaPorPlataforma)
            {
                porDecir.AddRange(detalle.Impedimentos);
                if (detalle.Plan != null)
                {
                    porDecir.AddRange(detalle.Plan.Impedimentos);
                }
            }

            // Distinct avoids repeating a reason that appears both in the transition and among the
            // impediments.
            return ResultadoAtencion.No(string.Join(Environment.NewLine, porDecir.Distinct()));
        }

        // These null-forgiving operators rely on Aceptable: it requires a plan, so Orden was read,
        // and no impediments, so a platform is linked.
        PlanComandaPlataforma plan = detalle.Plan!;
        CanalLigado plataforma = detalle.Plataforma!;
        OrdenPlataforma orden = detalle.Lectura.Orden!;
        int idMesero = MeserosService.AsegurarMeseroPlataformas(cnn, tx);
        // If the order brings no channel folio, the channel's order id is used in its place for
        // the ticket name and the reference.
        string folio = detalle.FolioCanal.Length > 0 ? detalle.FolioCanal : detalle.IdOrdenCanal;
        // Referencia decides whether the folio identifies a channel. If it does not, the ticket
        // opens with no channel (null).
        string? canalOrden = VentaPlataforma.Referencia(folio, out var canal, out _) ? canal : null;
        int idComanda = ComandaService.AbrirComandaPlataformaEnTx(cnn, tx, plataforma.IdPlataforma, idMesero, caja.IdTienda, caja.IdCaja,
            Recortar(NombreParaComanda(plataforma.Plataforma, folio, orden.Cliente), 150),
            Recortar(orden.Telefono, 40),
            Recortar(ObservacionesParaComanda(plataforma.Plataforma, folio, orden), 500),
            idOrden, canalOrden);
        IReadOnlyDictionary<int, FilaModificador> filasMods = FilasModificadores(cnn, tx, plan.Renglones.SelectMany(r => r.Modificadores).Select(m => m.IdModificador));
        foreach (RenglonPlataforma renglon in plan.Renglones)
        {
            List<ComandaService.ModificadorAplicado> mods = ModificadoresDe(renglon, filasMods);
            IReadOnlyList<FijoNoUsable> fijosSinSalida;
            List<FrmSeleccionarComponentesKit.ComponenteElegido> comps = ComponentesDe(cnn, tx, renglon, out fijosSinSalida);
            // Kit fixed components that could not be used are not blocking. Each one is logged and
            // the item is still added with the components that were resolved.
            foreach (FijoNoUsable sinSalida in fijosSinSalida)
            {
                Bitacora(cnn, tx, idOrden, "Kit con fijo no usable", KitFijos.AvisoPlataforma(renglon.Descripcion, sinSalida), caja.IdUsuario, caja.IdCaja);
            }

            _comandas.AgregarArticuloEnTx(cnn, tx, idComanda,
                renglon.IdArticulo, renglon.Cantidad,
                renglon.PrecioUnitario + renglon.PrecioComponentes,
                0m, renglon.Descuento,
                NotasParaComanda(renglon),
                (mods.Count > 0) ? mods : null, (comps.Count > 0) ? comps : null,
                true);
        }

        // El total de la comanda contra el de la orden: si no coinciden se revierte todo lo escrito antes de
        // enviarla a la cocina, para no cobrar otra cosa que la orden.
        var (folioComanda, total) = LeerComanda(cnn, tx, idComanda);
        // A difference of one cent or more aborts. The exception rolls back the opened ticket and
        // its items, and nothing has reached the kitchen yet because sending happens after this
        // check.
        if (Math.Abs(total - plan.TotalComanda) >= 0.01m)
        {
            throw new InvalidOperationException("La comanda sumó " + Pesos(total) + " y la orden " + Pesos(plan.TotalComanda) + ": no se aceptó para no cobrar otra " +
                                                "cosa que la orden. Revise los impuestos de sus artículos.");
        }

        // Sending to the kitchen comes after the total check and before the state change. If the
        // UPDATE below fails, its exception also undoes the send inside the same transaction.
        IReadOnlyList<int> enviados = _comandas.EnviarACocinaEnTx(cnn, tx, idComanda, caja.IdCaja);
        using (SqlCommand cmd = new SqlCommand("""

                                               UPDATE dbo.PlataformaOrdenes
                                                  SET Estado = @aceptada, IdComanda = @c, IdPlataforma = @plat, Motivo = NULL,
                                                      AtendidaUtc = SYSUTCDATETIME(), IdUsuarioAtendio = @u, IdCajaAtendio = @caja
                                                WHERE IdOrdenPlataforma = @id AND Estado = @recibida AND CanceladaCanalUtc IS NULL
                                               """, cnn, tx))
        {
            cmd.Parameters.AddWithValue("@aceptada", (byte)EstadoBandeja.Aceptada);
            cmd.Parameters.AddWithValue("@recibida", (byte)EstadoBandeja.Recibida);
            cmd.Parameters.AddWithValue("@c", idComanda);
            cmd.Parameters.AddWithValue("@plat", plataforma.IdPlataforma);
            cmd.Parameters.AddWithValue("@u", caja.IdUsuario ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@caja", caja.IdCaja);
            cmd.Parameters.AddWithValue("@id", idOrden);
            if (cmd.ExecuteNonQuery() != 1)
            {
                throw new InvalidOperationException("La orden cambió mientras se aceptaba. Vuelva a abrirla.");
            }
        }

        Bitacora(cnn, tx, idOrden, "Aceptada", $"Comanda {folioComanda} por {Pesos(total)} en la caja {caja.IdCaja}; la aceptó {Quien(caja)}.", caja.IdUsuario, caja.IdCaja);
        return new ResultadoAtencion(Procede: true, "Orden aceptada.", idComanda, folioComanda, total, enviados, plan.Avisos);
    }

    /// <summary>Rechaza la orden con un motivo, que queda en la orden y en la bitácora. No abre comanda ni
    /// mueve dinero.</summary>
    public ResultadoAtencion Rechazar(int idOrdenPlataforma, string motivo, ContextoCaja caja)
    {
        return EnTransaccion(caja, (cnn, tx) => RechazarEnTx(cnn, tx, idOrdenPlataforma, motivo, caja));
    }

    internal ResultadoAtencion RechazarEnTx(SqlConnection cnn, SqlTransaction tx, int idOrden, string motivo, ContextoCaja caja)
    {
        FilaOrden? fila = LeerFila(cnn, tx, idOrden, conCandado: true);
        if (fila == null)
        {
            return ResultadoAtencion.No("La orden ya no está en la bandeja.");
        }

        MesasPorTienda.Veredicto permiso = TiendaParaAtender(cnn, tx, fila.IdTienda, caja.IdTienda);
        if (!permiso.Permitido)
        {
            return ResultadoAtencion.No(permiso.Explicacion);
        }

        Transicion cambio = EstadoOrdenPlataforma.Rechazar(fila.Estado, motivo);
        if (!cambio.Procede)
        {
            return ResultadoAtencion.No(cambio.Motivo);
        }

        using (SqlCommand cmd = new SqlCommand("""

                                               UPDATE dbo.PlataformaOrdenes
                                                  SET Estado = @rechazada, Motivo = @m, AtendidaUtc = SYSUTCDATETIME(), IdUsuarioAtendio = @u, IdCajaAtendio = @caja
                                                WHERE IdOrdenPlataforma = @id AND Estado = @recibida
                                               """, cnn, tx))
        {
            cmd.Parameters.AddWithValue("@rechazada", (byte)EstadoBandeja.Rechazada);
            cmd.Parameters.AddWithValue("@recibida", (byte)EstadoBandeja.Recibida);
            cmd.Parameters.AddWithValue("@m", Recortar(cambio.Motivo, 400));
            cmd.Parameters.AddWithValue("@u", caja.IdUsuario ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@caja", caja.IdCaja);
            cmd.Parameters.AddWithValue("@id", idOrden);
            if (cmd.ExecuteNonQuery() != 1)
            {
                throw new InvalidOperationException("La orden cambió mientras se rechazaba. Vuelva a abrirla.");
            }
        }

        Bitacora(cnn, tx, idOrden, "Rechazada", $"{cambio.Motivo} (la rechazó {Quien(caja)} en la caja {caja.IdCaja})", caja.IdUsuario, caja.IdCaja);
        return new ResultadoAtencion(Procede: true, "Orden rechazada.");
    }

    /// <summary>Atiende la orden que la plataforma canceló. Cancela su comanda, con sus mermas y avisos de
    /// existencia, marca la orden como cancelada y lo apunta en la bitácora. Si la comanda ya se cobró no se
    /// toca aquí y eso se dice: eso se cancela como venta desde el punto de venta.</summary>
    public ResultadoAtencion CancelarComandaDeOrden(int idOrdenPlataforma, ContextoCaja caja)
    {
        return EnTransaccion(caja, (cnn, tx) => CancelarComandaDeOrdenEnTx(cnn, tx, idOrdenPlataforma, caja));
    }

    internal ResultadoAtencion CancelarComandaDeOrdenEnTx(SqlConnection cnn, SqlTransaction tx, int idOrden, ContextoCaja caja)
    {
        FilaOrden? fila = LeerFila(cnn, tx, idOrden, conCandado: true);
        if (fila == null)
        {
            return ResultadoAtencion.No("La orden ya no está en la bandeja.");
        }

        MesasPorTienda.Veredicto permiso = TiendaParaAtender(cnn, tx, fila.IdTienda, caja.IdTienda);
        if (!permiso.Permitido)
        {
            return ResultadoAtencion.No(permiso.Explicacion);
        }

        // Only an accepted order that the platform cancelled reaches here. The later checks stop
        // an order without a ticket, or one whose ticket was already paid, which must be cancelled
        // as a sale.
        if (fila.Estado != EstadoBandeja.Aceptada || !fila.Cancelada)
        {
            return ResultadoAtencion.No(fila.Estado != EstadoBandeja.Aceptada ? "Esta orden no tiene una comanda aceptada que cancelar." : "La plataforma no ha cancelado esta orden.");
        }
        if (fila.IdComanda is not { } idComanda)
        {
            return ResultadoAtencion.No("La orden aceptada no tiene comanda ligada.");
        }
        if (fila.ComandaCobrada)
        {
            return ResultadoAtencion.No("La comanda de esta orden ya se cobró: lo que procede es cancelar la VENTA desde el punto de venta, y después marcar la orden como cancelada.");
        }

        string motivo = "la plataforma canceló la orden" + (fila.FolioCanal.Length > 0 ? " #" + fila.FolioCanal : string.Empty);
        List<ComandaService.ResultadoCancelacionPartida> partidas = ComandaService.CancelarComandaDePlataformaEnTx(
            cnn, tx, idComanda, motivo, caja.IdUsuario, caja.IdAlmacen, caja.IdCaja);
        // La comanda ya está cancelada: ahora se marca la orden.
        Transicion cambio = EstadoOrdenPlataforma.MarcarCancelada(fila.Estado, fila.Cancelada, true);
        if (!cambio.Procede)
        {
            // La excepción deshace la transacción entera, también la cancelación de la comanda.
            throw new InvalidOperationException(cambio.Motivo);
        }
        MarcarOrdenCancelada(cnn, tx, idOrden, cambio.Motivo, caja);
        // Warnings list the shrinkage folios first and then the stock warnings, in ticket-item
        // order.
        List<string> avisos = partidas.Where(p => p.RegistroMerma).Select(p => "Merma " + p.FolioMerma + ".").Concat(partidas.Where(p => p.AvisoExistencia.Length > 0).Select(p => p.AvisoExistencia)).ToList();
        Bitacora(cnn, tx, idOrden, "Comanda cancelada", $"Comanda {fila.FolioComanda} cancelada por la plataforma ({partidas.Count} platillos; {partidas.Count(p => p.RegistroMerma)} con merma); la canceló {Quien(caja)}.", caja.IdUsuario, caja.IdCaja);
        return new ResultadoAtencion(Procede: true, "Comanda cancelada y orden marcada como cancelada.", idComanda, fila.FolioComanda, 0m, null, avisos);
    }

    /// <summary>Marca como cancelada una orden aceptada que la plataforma canceló, sin tocar su comanda. La
    /// transición decide si procede según el estado de la comanda.</summary>
    public ResultadoAtencion MarcarCancelada(int idOrdenPlataforma, ContextoCaja caja)
    {
        return EnTransaccion(caja, (cnn, tx) => MarcarCanceladaEnTx(cnn, tx, idOrdenPlataforma, caja));
    }

    internal ResultadoAtencion MarcarCanceladaEnTx(SqlConnection cnn, SqlTransaction tx, int idOrden, ContextoCaja caja)
    {
        FilaOrden? fila = LeerFila(cnn, tx, idOrden, conCandado: true);
        if (fila == null)
        {
            return ResultadoAtencion.No("La orden ya no está en la bandeja.");
        }

        MesasPorTienda.Veredicto permiso = TiendaParaAtender(cnn, tx, fila.IdTienda, caja.IdTienda);
        if (!permiso.Permitido)
        {
            return ResultadoAtencion.No(permiso.Explicacion);
        }

        Transicion cambio = EstadoOrdenPlataforma.MarcarCancelada(fila.Estado, fila.Cancelada, fila.ComandaCancelada);
        if (!cambio.Procede)
        {
            return ResultadoAtencion.No(cambio.Motivo);
        }

        MarcarOrdenCancelada(cnn, tx, idOrden, cambio.Motivo, caja);
        Bitacora(cnn, tx, idOrden, "Cancelación atendida", cambio.Motivo + " Atendió " + Quien(caja) + ".", caja.IdUsuario, caja.IdCaja);
        return new ResultadoAtencion(Procede: true, "Orden marcada como cancelada.");
    }

    /// <summary>Para la cancelación de una comanda en el POS. Si la comanda era de una orden de plataforma,
    /// marca esa orden como cancelada en la misma transacción. Si la transición no procede, lanza para que se
    /// deshaga la cancelación. La fila de la orden se lee con <c>UPDLOCK</c>.
    ///
    /// Devuelve si había una orden que marcar.</summary>
    internal static bool CancelarOrdenDeComandaEnTx(SqlConnection cnn, SqlTransaction tx, int idComanda, string motivo, int? idUsuario, int idCaja)
    {
        if (!EsquemaDisponible(cnn, tx))
        {
            return false;
        }

        int? idOrden;
        // HOLDLOCK also covers the case where no row exists: it blocks inserting an order with
        // this ticket until the POS cancellation ends. If there are several, the one with the
        // highest id is used.
        using (SqlCommand buscar = new SqlCommand("SELECT TOP (1) IdOrdenPlataforma FROM dbo.PlataformaOrdenes WITH (UPDLOCK, HOLDLOCK) WHERE IdComanda = @c ORDER BY IdOrdenPlataforma DESC", cnn, tx))
        {
            buscar.Parameters.AddWithValue("@c", idComanda);
            object? valor = buscar.ExecuteScalar();
            idOrden = valor != null && valor != DBNull.Value ? Convert.ToInt32(valor) : null;
        }
        if (idOrden is not { } id)
        {
            return false;
        }

        FilaOrden fila = LeerFila(cnn, tx, id, conCandado: true)
            ?? throw new InvalidOperationException("La orden de plataforma de esta comanda ya no está en la bandeja.");
        // Unlike the cancellations in the tray, this one comes from the POS and throws instead of
        // returning No, because the caller must undo its own ticket cancellation.
        Transicion cambio = EstadoOrdenPlataforma.CancelarPorRestaurante(fila.Estado, fila.Cancelada, fila.ComandaCobrada, motivo);
        if (!cambio.Procede)
        {
            throw new InvalidOperationException(cambio.Motivo);
        }

        using (SqlCommand marcar = new SqlCommand("""

                                                  UPDATE dbo.PlataformaOrdenes
                                                     SET Estado = @cancelada, Motivo = @m, AtendidaUtc = SYSUTCDATETIME(), IdUsuarioAtendio = @u, IdCajaAtendio = @caja
                                                   WHERE IdOrdenPlataforma = @id AND Estado = @aceptada
                                                  """, cnn, tx))
        {
            marcar.Parameters.AddWithValue("@cancelada", (byte)EstadoBandeja.Cancelada);
            marcar.Parameters.AddWithValue("@aceptada", (byte)EstadoBandeja.Aceptada);
            marcar.Parameters.AddWithValue("@m", Recortar(cambio.Motivo, 400));
            marcar.Parameters.AddWithValue("@u", idUsuario ?? (object)DBNull.Value);
            marcar.Parameters.AddWithValue("@caja", idCaja);
            marcar.Parameters.AddWithValue("@id", id);
            if (marcar.ExecuteNonQuery() != 1)
            {
                throw new InvalidOperationException("La orden cambió mientras se cancelaba su comanda. Vuelva a intentarlo.");
            }
        }

        // The log event tells apart whether the platform had already cancelled it (attended) or
        // whether the restaurant is cancelling it on its own.
        Bitacora(cnn, tx, id, fila.Cancelada ? "Cancelación atendida" : "Cancelada por el restaurante",
            $"Comanda {fila.FolioComanda} cancelada en la caja {idCaja}. {cambio.Motivo}", idUsuario, idCaja);
        return true;
    }

    /// <summary>Liga un canal de Deliverect a una plataforma del catálogo.</summary>
    public void LigarCanal(int numeroCanal, int idPlataforma, int? idUsuario)
    {
        new EnlacesPlataformaService().LigarCanal(numeroCanal, idPlataforma, idUsuario);
    }

    /// <summary>
    /// The body returns No to change nothing: that rolls back anything it wrote. It commits only
    /// when Procede is true. Any exception rolls back and is rethrown unchanged.
    /// </summary>
    private ResultadoAtencion EnTransaccion(ContextoCaja caja, Func<SqlConnection, SqlTransaction, ResultadoAtencion> cuerpo)
    {
        if (caja == null)
        {
            throw new ArgumentNullException(nameof(caja));
        }

        using SqlConnection cnn = Abrir();
        using SqlTransaction tx = cnn.BeginTransaction(IsolationLevel.ReadCommitted);
        try
        {
            ResultadoAtencion resultado = cuerpo(cnn, tx);
            if (resultado.Procede)
            {
                tx.Commit();
            }
            else
            {
                tx.Rollback();
            }

            return resultado;
        }
        catch
        {
            try
            {
                tx.Rollback();
            }
            catch
            {
                // Rollback a ciegas en el camino de error: si ya no hay transacción abierta, lo que falle aquí no importa, importa la excepción original que se relanza.
            }

            throw;
        }
    }

    /// <summary>El veredicto de si esta caja puede atender una orden de la tienda <paramref name="idTiendaOrden"/>.
    /// Si no puede, la explicación lleva el nombre de esa tienda.</summary>
    private static MesasPorTienda.Veredicto TiendaParaAtender(SqlConnection cnn, SqlTransaction? tx, int idTiendaOrden, int idTiendaCaja)
    {
        MesasPorTienda.Veredicto veredicto = TiendaRestaurante.OrdenPlataformaParaAtender(idTiendaOrden, idTiendaCaja);
        // The store name is read only when permission is denied and both ids are positive. With an
        // id of zero or less the first verdict is returned as is.
        if (veredicto.Permitido || idTiendaOrden <= 0 || idTiendaCaja <= 0)
        {
            return veredicto;
        }

        // El mensaje nombra la tienda que tiene la orden: no se puede decir sin leer su nombre.
        string? nombre;
        using (SqlCommand tienda = new SqlCommand("SELECT Nombre FROM dbo.Tiendas WHERE IdTienda = @t", cnn, tx))
        {
            tienda.Parameters.AddWithValue("@t", idTiendaOrden);
            object? valor = tienda.ExecuteScalar();
            nombre = valor == null || valor == DBNull.Value ? null : Convert.ToString(valor);
        }
        return TiendaRestaurante.OrdenPlataformaParaAtender(idTiendaOrden, idTiendaCaja, nombre);
    }

    private static FilaOrden? LeerFila(SqlConnection cnn, SqlTransaction? tx, int idOrden, bool conCandado)
    {
        // Ventas.Cancelada may not exist in older schemas. Then the sale join is omitted and a
        // sale never counts as cancelled, so only status 6 marks the ticket as cancelled.
        bool ventasCancelada = ColumnaExiste(cnn, tx, "Ventas", "Cancelada");
        string columnaCancelada = ventasCancelada ? "CAST(ISNULL(v.Cancelada, 0) AS BIT)" : "CAST(0 AS BIT)";
        string unionVenta = ventasCancelada ? "LEFT JOIN dbo.Ventas v ON v.IdVenta = m.IdVenta" : "";
        using SqlCommand cmd = new SqlCommand($"""

                                               SELECT o.IdOrdenPlataforma, o.Estado, o.IdTienda, o.Canal, ISNULL(o.FolioCanal, N''), ISNULL(o.IdOrdenCanal, N''), o.Cuerpo,
                                                      DATEDIFF(SECOND, o.RecibidaUtc, SYSUTCDATETIME()),
                                                      CAST(CASE WHEN o.CanceladaCanalUtc IS NULL THEN 0 ELSE 1 END AS BIT), o.Motivo, o.IdPlataforma, o.IdComanda,
                                                      m.Folio, ISNULL(m.Status, 0), m.IdVenta, {columnaCancelada}
                                                 FROM dbo.PlataformaOrdenes o{(conCandado ? " WITH (UPDLOCK, HOLDLOCK)" : "")}
                                                 LEFT JOIN dbo.MaestroComandas m ON m.IdComanda = o.IdComanda
                                                 {unionVenta}
                                                WHERE o.IdOrdenPlataforma = @id
                                               """, cnn, tx);
        cmd.Parameters.AddWithValue("@id", idOrden);
        using SqlDataReader rd = cmd.ExecuteReader();
        if (!rd.Read())
        {
            return null;
        }

        // Status de la comanda: 5 cobrada, 6 cancelada.
        int statusComanda = Convert.ToInt32(rd.GetValue(13));
        bool conVenta = !rd.IsDBNull(14);
        bool ventaCancelada = rd.GetBoolean(15);
        return new FilaOrden(
            Id: rd.GetInt32(0), Estado: (EstadoBandeja)rd.GetByte(1), IdTienda: rd.GetInt32(2), Canal: rd.IsDBNull(3) ? null : rd.GetInt32(3), FolioCanal: rd.GetString(4), IdOrdenCanal: rd.GetString(5),
            Cuerpo: rd.IsDBNull(6) ? null : rd.GetString(6), Segundos: Math.Max(0, rd.GetInt32(7)), Cancelada: rd.GetBoolean(8), Motivo: rd.IsDBNull(9) ? null : rd.GetString(9),
            IdPlataforma: rd.IsDBNull(10) ? null : rd.GetInt32(10), IdComanda: rd.IsDBNull(11) ? null : rd.GetInt32(11),
            FolioComanda: rd.IsDBNull(12) ? null : rd.GetString(12),
            ComandaCobrada: statusComanda == 5 && conVenta && !ventaCancelada,
            ComandaCancelada: statusComanda == 6 || (conVenta && ventaCancelada));
    }

    /// <summary>
    /// With no channel or no link it returns null, and Leer turns that into an impediment. The JOIN
    /// (not LEFT) drops links to deleted platforms.
    /// </summary>
    private static CanalLigado? PlataformaDelCanal(SqlConnection cnn, SqlTransaction? tx, int? canal)
    {
        if (canal == null)
        {
            return null;
        }

        using SqlCommand cmd = new SqlCommand("""

                                              SELECT c.IdPlataforma, ISNULL(p.Nombre, N''), CAST(ISNULL(p.Activo, 0) AS BIT), p.IdListaPrecio
                                                FROM dbo.PlataformaCanales c
                                                JOIN dbo.PlataformasDelivery p ON p.IdPlataforma = c.IdPlataforma
                                               WHERE c.Proveedor = @p AND c.Canal = @c
                                              """, cnn, tx);
        cmd.Parameters.AddWithValue("@p", ProveedorDeliverect);
        cmd.Parameters.AddWithValue("@c", canal.GetValueOrDefault());
        using SqlDataReader rd = cmd.ExecuteReader();
        if (!rd.Read())
        {
            return null;
        }

        return new CanalLigado(canal.GetValueOrDefault(), rd.GetInt32(0), rd.GetString(1), rd.GetBoolean(2), rd.IsDBNull(3) ? (int?)null : rd.GetInt32(3));
    }

    private static CanalLigado? PlataformaPorId(SqlConnection cnn, SqlTransaction? tx, int idPlataforma, int? canal)
    {
        using SqlCommand cmd = new SqlCommand("SELECT ISNULL(Nombre, N''), CAST(ISNULL(Activo, 0) AS BIT), IdListaPrecio FROM dbo.PlataformasDelivery WHERE IdPlataforma = @id", cnn, tx);
        cmd.Parameters.AddWithValue("@id", idPlataforma);
        using SqlDataReader rd = cmd.ExecuteReader();
        if (!rd.Read())
        {
            return null;
        }

        // The channel is reported as 0 when the order does not bring one. GetValueOrDefault turns
        // null into 0.
        return new CanalLigado(canal.GetValueOrDefault(), idPlataforma, rd.GetString(0), rd.GetBoolean(1), rd.IsDBNull(2) ? (int?)null : rd.GetInt32(2));
    }

    /// <summary>Los modificadores y las ranuras de kit (KitSlots) que la orden nombra en sus PLU, incluidos
    /// los de sus subartículos, leídos del catálogo POS para el plan. Si la tabla de ranuras no existe aún en
    /// la base, no hay ranuras que resolver.</summary>
    private static OpcionesCatalogo OpcionesDe(SqlConnection cnn, SqlTransaction? tx, OrdenPlataforma orden)
    {
        HashSet<int> mods = new HashSet<int>();
        HashSet<int> ranuras = new HashSet<int>();

        void Juntar(IEnumerable<ArticuloOrden> articulos)
        {
            foreach (ArticuloOrden a in articulos)
            {
                PluInterpretado p = PluDeliverect.Interpretar((a.Plu ?? string.Empty).Trim());
                if (p.Tipo == TipoPlu.Modificador)
                {
                    mods.Add(p.Id);
                }

                // Insumo PLUs are also collected as slots. Catalogo collects the article for the
                // same PLUs.
                if (p.Tipo is TipoPlu.RanuraKit or TipoPlu.OpcionKit)
                {
                    ranuras.Add(p.Id);
                }

                Juntar(a.Subarticulos);
            }
        }

        Juntar(orden.Articulos);
        Dictionary<int, ModificadorCatalogo> modificadores =
            FilasModificadores(cnn, tx, mods).ToDictionary(k => k.Key,
                k => new ModificadorCatalogo(k.Value.IdModificador, k.Value.Nombre, k.Value.Tipo, k.Value.Activo));
        Dictionary<int, RanuraCatalogo> ranurasCatalogo = new Dictionary<int, RanuraCatalogo>();
        if (ranuras.Count > 0 && TablaExiste(cnn, tx, "KitSlots"))
        {
            using SqlCommand cmd = new SqlCommand("SELECT IdKitSlot, IdArticuloKit, ISNULL(Etiqueta, N'') FROM dbo.KitSlots WHERE IdKitSlot IN (" + string.Join(",", ranuras.Select(i => i.ToString(CultureInfo.InvariantCulture))) + ")", cnn, tx);
            using SqlDataReader rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                ranurasCatalogo[rd.GetInt32(0)] = new RanuraCatalogo(rd.GetInt32(0), rd.GetInt32(1), rd.GetString(2));
            }
        }

        return new OpcionesCatalogo(modificadores, ranurasCatalogo);
    }

    private static IReadOnlyDictionary<int, FilaModificador> FilasModificadores(SqlConnection cnn, SqlTransaction? tx, IEnumerable<int> ids)
    {
        // Ids of zero or less and duplicates are discarded. With nothing left, or without the
        // Modificadores table, the dictionary is empty and the modifiers do not move inventory.
        List<int> lista = ids.Where(i => i > 0).Distinct().ToList();
        Dictionary<int, FilaModificador> resultado = new Dictionary<int, FilaModificador>();
        if (lista.Count == 0)
        {
            return resultado;
        }

        if (!TablaExiste(cnn, tx, "Modificadores"))
        {
            return resultado;
        }

        using SqlCommand cmd = new SqlCommand($"""

                                              SELECT IdModificador, ISNULL(Nombre, N''), ISNULL(Tipo, 0), CAST(ISNULL(Activo, 1) AS BIT), CAST(ISNULL(AfectaInventario, 0) AS BIT),
                                                     IdArticuloInsumo, ISNULL(CantidadDelta, 0)
                                                FROM dbo.Modificadores
                                               WHERE IdModificador IN ({string.Join(",", lista.Select(i => i.ToString(CultureInfo.InvariantCulture)))})
                                              """, cnn, tx);
        using SqlDataReader rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            resultado[rd.GetInt32(0)] = new FilaModificador(
                rd.GetInt32(0), rd.GetString(1), Convert.ToByte(rd.GetValue(2)), rd.GetBoolean(3), rd.GetBoolean(4),
                rd.IsDBNull(5) ? (int?)null : rd.GetInt32(5), Convert.ToDecimal(rd.GetValue(6)));
        }

        return resultado;
    }

    /// <summary>Los modificadores de un renglón para la comanda. El nombre, el tipo, la cantidad y el precio
    /// vienen de la orden; el inventario que mueven sale del catálogo POS.</summary>
    internal static List<ComandaService.ModificadorAplicado> ModificadoresDe(RenglonPlataforma r, IReadOnlyDictionary<int, FilaModificador> filas)
    {
        List<ComandaService.ModificadorAplicado> mods = new List<ComandaService.ModificadorAplicado>();
        foreach (ModificadorRenglon m in r.Modificadores)
        {
            filas.TryGetValue(m.IdModificador, out FilaModificador? fila);
            // La cantidad, si no es 1, va delante del nombre.
            string cantidad = m.Cantidad != 1m ? m.Cantidad.ToString("0.###", CultureInfo.InvariantCulture) + "× " : string.Empty;
            mods.Add(new ComandaService.ModificadorAplicado
            {
                IdModificador = m.IdModificador,
                // Un modificador con precio extra se registra como agregado.
                Tipo = m.Extra > 0m ? TipoModificador.Agregado : (TipoModificador)m.Tipo,
                Nombre = Recortar(cantidad + m.Nombre, 80),
                PrecioExtra = m.Extra,
                AfectaInventario = fila?.AfectaInventario ?? false,
                IdArticuloInsumo = fila?.IdArticuloInsumo,
                CantidadDelta = (fila?.CantidadDelta ?? 0m) * m.Cantidad
            });
        }

        return mods;
    }

    private static bool TablaExiste(SqlConnection cnn, SqlTransaction? tx, string tabla)
    {
        using SqlCommand cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t, N'U') IS NULL THEN 0 ELSE 1 END", cnn, tx);
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
    }

    /// <summary>Los componentes que la orden trajo para un platillo kit, completados con los fijos del kit
    /// (<see cref="KitFijos"/>). Un platillo sin huecos de kit se toma tal como llegó.</summary>
    internal static List<FrmSeleccionarComponentesKit.ComponenteElegido> ComponentesDe(SqlConnection cnn, SqlTransaction? tx, RenglonPlataforma r)
    {
        IReadOnlyList<FijoNoUsable> noUsables;
        return ComponentesDe(cnn, tx, r, out noUsables);
    }

    /// <summary>Como <see cref="ComponentesDe(SqlConnection,SqlTransaction,RenglonPlataforma)"/>, pero
    /// también devuelve los fijos del kit que no se pudieron usar, para dejar constancia en la bitácora de la
    /// orden.</summary>
    internal static List<FrmSeleccionarComponentesKit.ComponenteElegido> ComponentesDe(SqlConnection cnn, SqlTransaction? tx, RenglonPlataforma r, out IReadOnlyList<FijoNoUsable> noUsables)
    {
        noUsables = Array.Empty<FijoNoUsable>();
        List<HuecoKit> huecos = KitHuecosRepo.Leer(cnn, tx, r.IdArticulo);
        // A dish with no kit slots keeps the components exactly as the order sent them, with no
        // fixed ones added and no unusable ones reported.
        if (huecos.Count == 0)
        {
            return Mapear(r);
        }

        List<ComponenteKit> entradas = r.Componentes.Select(c => new ComponenteKit(c.IdKitSlot, c.IdArticulo, c.Nombre ?? string.Empty, c.Cantidad, c.Etiqueta ?? string.Empty))
            .ToList();
        KitCompleto kit = KitFijos.Completar(huecos, entradas);
        noUsables = kit.NoUsables;
        return kit.Componentes.Select(c => new FrmSeleccionarComponentesKit.ComponenteElegido
        {
            IdKitSlot = c.IdKitSlot, IdArticulo = c.IdArticulo, NombreArticulo = c.Nombre, Cantidad = c.Cantidad, EtiquetaSlot = c.EtiquetaSlot
        }).ToList();
    }

    private static List<FrmSeleccionarComponentesKit.ComponenteElegido> Mapear(RenglonPlataforma r)
    {
        return r.Componentes.Select(c => new FrmSeleccionarComponentesKit.ComponenteElegido
        {
            IdKitSlot = c.IdKitSlot,
            IdArticulo = c.IdArticulo,
            NombreArticulo = c.Nombre,
            Cantidad = c.Cantidad,
            EtiquetaSlot = c.Etiqueta
        }).ToList();
    }

    private static IReadOnlyDictionary<int, ArticuloCatalogo> Catalogo(SqlConnection cnn, SqlTransaction? tx, OrdenPlataforma orden)
    {
        HashSet<int> ids = new HashSet<int>();

        void Juntar(IEnumerable<ArticuloOrden> articulos)
        {
            foreach (ArticuloOrden a in articulos)
            {
                string plu = (a.Plu ?? string.Empty).Trim();
                PluInterpretado p = PluDeliverect.Interpretar(plu);
                if (p.Tipo == TipoPlu.Articulo)
                {
                    ids.Add(p.Id);
                }

                if (p.Tipo == TipoPlu.OpcionKit)
                {
                    ids.Add(p.IdArticulo);
                }

                Juntar(a.Subarticulos);
            }
        }

        Juntar(orden.Articulos);
        Dictionary<int, ArticuloCatalogo> resultado = new Dictionary<int, ArticuloCatalogo>();
        if (ids.Count == 0)
        {
            return resultado;
        }

        // Without an Activo column every article counts as active. A null in Activo also counts as
        // active.
        string columnaActivo = ColumnaExiste(cnn, tx, "Articulos", "Activo") ? "CAST(ISNULL(Activo, 1) AS BIT)" : "CAST(1 AS BIT)";
        string lista = string.Join(",", ids.Select(i => i.ToString(CultureInfo.InvariantCulture)));
        using SqlCommand cmd = new SqlCommand($"SELECT IdArticulo, ISNULL(Nombre, N''), {columnaActivo} FROM dbo.Articulos WHERE IdArticulo IN " + $"({lista})", cnn, tx);
        using SqlDataReader rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            resultado[rd.GetInt32(0)] = new ArticuloCatalogo(rd.GetInt32(0), rd.GetString(1), rd.GetBoolean(2));
        }

        return resultado;
    }

    private IReadOnlyDictionary<int, decimal>? PreciosDeLista(int idListaPrecio, IEnumerable<int> idsArticulo)
    {
        try
        {
            Dictionary<int, decimal> precios = new Dictionary<int, decimal>();
            PrecioService precioService = new PrecioService();
            foreach (int id in idsArticulo)
            {
                decimal precio = precioService.ObtenerPrecioDeLista(id, idListaPrecio);
                // A list price of zero or less is treated as having no price for that article. If
                // any lookup fails, null is returned and the plan runs without comparing.
                if (precio > 0m)
                {
                    precios[id] = _comandas.PrecioDeComandaConLista(id, precio);
                }
            }

            return precios;
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[OrdenesPlataforma] precios de la lista {idListaPrecio}: {ex.Message}");
            return null;
        }
    }

    private static List<EventoBitacora> LeerBitacora(SqlConnection cnn, SqlTransaction? tx, int idOrden)
    {
        List<EventoBitacora> eventos = new List<EventoBitacora>();
        bool tieneUsuarios = ColumnaExiste(cnn, tx, "Usuarios", "Usuario");
        using SqlCommand cmd = new SqlCommand($"""

                                               SELECT b.FechaUtc, b.Evento, ISNULL(b.Detalle, N''), {(tieneUsuarios ? "ISNULL(u.Usuario, N'')" : "N''")}
                                                 FROM dbo.PlataformaOrdenesBitacora b
                                                 {(tieneUsuarios ? "LEFT JOIN dbo.Usuarios u ON u.IdUsuario = b.IdUsuario" : "")}
                                                WHERE b.IdOrdenPlataforma = @id
                                                ORDER BY b.IdBitacora
                                               """, cnn, tx);
        cmd.Parameters.AddWithValue("@id", idOrden);
        using SqlDataReader rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // FechaUtc is stored without a kind. It is marked Utc so conversions to local time do
            // not shift it.
            eventos.Add(new EventoBitacora(DateTime.SpecifyKind(rd.GetDateTime(0), DateTimeKind.Utc), rd.GetString(1), rd.GetString(2), rd.GetString(3)));
        }

        return eventos;
    }

    private static (string Folio, decimal Total) LeerComanda(SqlConnection cnn, SqlTransaction? tx, int idComanda)
    {
        using SqlCommand cmd = new SqlCommand("SELECT ISNULL(Folio, N''), ISNULL(Total, 0) FROM dbo.MaestroComandas WHERE IdComanda = @id", cnn, tx);
        cmd.Parameters.AddWithValue("@id", idComanda);
        using SqlDataReader rd = cmd.ExecuteReader();
        if (!rd.Read())
        {
            throw new InvalidOperationException("La comanda recién abierta no se encontró.");
        }

        return (rd.GetString(0), rd.GetDecimal(1));
    }

    private static void MarcarOrdenCancelada(SqlConnection cnn, SqlTransaction? tx, int idOrden, string motivo, ContextoCaja caja)
    {
        using SqlCommand cmd = new SqlCommand("""

                                              UPDATE dbo.PlataformaOrdenes
                                                 SET Estado = @cancelada, Motivo = @m, AtendidaUtc = SYSUTCDATETIME(), IdUsuarioAtendio = @u, IdCajaAtendio = @caja
                                               WHERE IdOrdenPlataforma = @id AND Estado = @aceptada AND CanceladaCanalUtc IS NOT NULL
                                              """, cnn, tx);
        cmd.Parameters.AddWithValue("@cancelada", (byte)EstadoBandeja.Cancelada);
        cmd.Parameters.AddWithValue("@aceptada", (byte)EstadoBandeja.Aceptada);
        cmd.Parameters.AddWithValue("@m", Recortar(motivo, 400));
        cmd.Parameters.AddWithValue("@u", caja.IdUsuario ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@caja", caja.IdCaja);
        cmd.Parameters.AddWithValue("@id", idOrden);
        if (cmd.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException("La orden cambió mientras se atendía su cancelación. Vuelva a abrirla.");
        }
    }

    private static void Bitacora(SqlConnection cnn, SqlTransaction? tx, int idOrden, string evento, string detalle, int? idUsuario, int? idCaja)
    {
        using SqlCommand cmd = new SqlCommand("""

                                              INSERT INTO dbo.PlataformaOrdenesBitacora (IdOrdenPlataforma, Evento, Detalle, IdUsuario, IdCaja)
                                              VALUES (@id, @e, @d, @u, @caja)
                                              """, cnn, tx);
        cmd.Parameters.AddWithValue("@id", idOrden);
        cmd.Parameters.AddWithValue("@e", Recortar(evento, 40));
        // A blank detail is stored as NULL, not as an empty string.
        cmd.Parameters.AddWithValue("@d", string.IsNullOrWhiteSpace(detalle) ? (object)DBNull.Value : Recortar(detalle, 500));
        cmd.Parameters.AddWithValue("@u", idUsuario ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@caja", idCaja ?? (object)DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>El nombre del cliente en la comanda: la plataforma, el folio de su canal y el nombre del
    /// cliente (es lo que el mesero lee en la pantalla y arriba de la comanda impresa). Sin longitud: quien
    /// llama lo recorta.</summary>
    internal static string NombreParaComanda(string plataforma, string folio, string cliente)
    {
        string nombre = plataforma.Trim();
        if (folio.Trim().Length > 0)
        {
            nombre = nombre + " #" + folio.Trim();
        }

        if (cliente.Trim().Length > 0)
        {
            nombre = nombre + " · " + cliente.Trim();
        }

        return nombre;
    }

    /// <summary>La nota de la comanda: quién la mandó, cómo se entrega y la nota de la orden.</summary>
    internal static string ObservacionesParaComanda(string plataforma, string folio, OrdenPlataforma orden)
    {
        List<string> partes = new List<string>
        {
            "Orden de " + plataforma.Trim() + (folio.Trim().Length > 0 ? " #" + folio.Trim() : "") + " por Deliverect"
        };
        string modalidadLegible = orden.Tipo switch
        {
            TipoOrdenPlataforma.Pickup => "pasan por ella",
            TipoOrdenPlataforma.Delivery => "a domicilio",
            TipoOrdenPlataforma.DineIn => "para comer aquí",
            TipoOrdenPlataforma.CurbsidePickup => "se entrega en el auto",
            _ => string.Empty
        };
        if (modalidadLegible.Length > 0)
        {
            partes.Add(modalidadLegible);
        }

        if (orden.Nota.Trim().Length > 0)
        {
            partes.Add("Nota: " + orden.Nota.Trim());
        }

        if (orden.EsPrueba)
        {
            partes.Add("ORDEN DE PRUEBA");
        }

        return string.Join(" · ", partes);
    }

    /// <summary>La nota de cocina de una partida: el platillo al que pertenece y la nota del cliente para ese
    /// platillo. Acotada: va a la columna <c>Comandas.Notas</c> y a la comanda impresa</summary>
    internal static string NotasParaComanda(RenglonPlataforma r)
    {
        string partes = (string.IsNullOrEmpty(r.DePlatillo) ? string.Empty : ("Para «" + r.DePlatillo + "»"));
        if (r.Notas.Trim().Length > 0)
        {
            partes = partes.Length > 0 ? partes + "; " + r.Notas.Trim() : r.Notas.Trim();
        }

        // It is cut to 299 characters plus "…", 300 in all, the column length. Note: 400
        // characters comes out as 299 + "…".
        return partes.Length > LargoNotas ? partes[..(LargoNotas - 1)] + "…" : partes;
    }

    private static string Quien(ContextoCaja caja)
    {
        // Prefers the user's name, then their id, and finally "la caja" when the action has no
        // user.
        return caja.NombreUsuario.Trim().Length > 0 ? caja.NombreUsuario.Trim() : caja.IdUsuario is { } id ? $"el usuario {id}" : "la caja";
    }

    private static string Recortar(string? texto, int largo)
    {
        string limpio = (texto ?? string.Empty).Trim();
        // Trims first and then cuts by UTF-16 code units. Null gives an empty string.
        return limpio.Length > largo ? limpio[..largo] : limpio;
    }

    private static string Pesos(decimal importe)
    {
        // The sign goes before the symbol: -12.5 prints "-$12.50". Invariant culture, with a comma
        // for thousands.
        return (importe < 0m ? "-$" : "$") + Math.Abs(importe).ToString("#,##0.00", CultureInfo.InvariantCulture);
    }

    private static bool ColumnaExiste(SqlConnection cnn, SqlTransaction? tx, string tabla, string columna)
    {
        using SqlCommand cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn, tx);
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        cmd.Parameters.AddWithValue("@c", columna);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    private static SqlConnection Abrir()
    {
        return SqlConnectionFactory.OpenNew();
    }

    /// <summary>La caja y el usuario que atienden la orden.</summary>
    public sealed record ContextoCaja(int IdTienda, int IdCaja, int IdAlmacen, int? IdUsuario, string NombreUsuario);

    /// <summary>Una fila de la bandeja. Es una orden recibida que espera aceptarse o rechazarse, o una orden
    /// aceptada que la plataforma canceló, con el folio de su comanda.</summary>
    public sealed record OrdenPorAtender(int IdOrdenPlataforma, EstadoBandeja Estado, int? Canal, string Plataforma, string FolioCanal, string Cliente, decimal TotalOrden, int SegundosEsperando, bool CanceladaPorPlataforma, string? FolioComanda);

    /// <summary>El resumen de la bandeja para los botones del salón. Da las órdenes que esperan aceptarse y
    /// las cancelaciones que esperan atención. También da la última orden recibida y la espera más larga en
    /// segundos.</summary>
    public sealed record ResumenBandeja(int Recibidas, int CancelacionesPorAtender, int UltimaRecibida, int SegundosMaxEspera);

    /// <summary>Un canal de venta ligado a su plataforma (y con ella, su lista de precios).</summary>
    public sealed record CanalLigado(int Canal, int IdPlataforma, string Plataforma, bool Activa, int? IdListaPrecio);

    public sealed record EventoBitacora(DateTime FechaUtc, string Evento, string Detalle, string Usuario);

    /// <summary>El detalle de una orden para mostrarla y atenderla.</summary>
    /// <param name="Plataforma">La plataforma a la que el canal está ligado (con su lista de precios). Null si el
    /// canal no está ligado aún.</param>
    /// <param name="Impedimentos">Por qué la orden no se puede aceptar, aparte del plan. Puede ser de otra
    /// tienda, venir de un canal sin ligar o de una plataforma desactivada, o no poderse leer.</param>
    public sealed record DetalleOrden(int IdOrdenPlataforma, EstadoBandeja Estado, int IdTienda, int? Canal, string FolioCanal, string IdOrdenCanal, int SegundosEsperando, bool CanceladaPorPlataforma, string? Motivo, int? IdComanda, string? FolioComanda, bool ComandaCobrada, bool ComandaCancelada, CanalLigado? Plataforma, LecturaOrden Lectura, PlanComandaPlataforma? Plan, IReadOnlyList<string> Impedimentos, IReadOnlyList<EventoBitacora> Bitacora)
    {
        /// <summary>
        /// Acceptable needs both the plan's verdict and no impediments of its own (store, channel,
        /// platform, reading). A null plan is never acceptable.
        /// </summary>
        public bool Aceptable => Plan is { Aceptable: true } && Impedimentos.Count == 0;
    }

    public sealed record ResultadoAtencion(bool Procede, string Motivo, int? IdComanda = null, string? FolioComanda = null, decimal TotalComanda = 0m, IReadOnlyList<int>? Enviados = null, IReadOnlyList<string>? Avisos = null)
    {
        public static ResultadoAtencion No(string motivo)
        {
            return new ResultadoAtencion(Procede: false, motivo);
        }
    }

    /// <summary>
    /// Row read by LeerFila. ComandaCobrada and ComandaCancelada are derived there from the ticket
    /// status and its sale, not stored.
    /// </summary>
    private sealed record FilaOrden(int Id, EstadoBandeja Estado, int IdTienda, int? Canal, string FolioCanal, string IdOrdenCanal, string? Cuerpo, int Segundos, bool Cancelada, string? Motivo, int? IdPlataforma, int? IdComanda, string? FolioComanda, bool ComandaCobrada, bool ComandaCancelada);

    internal sealed record FilaModificador(int IdModificador, string Nombre, byte Tipo, bool Activo, bool AfectaInventario, int? IdArticuloInsumo, decimal CantidadDelta);
}
