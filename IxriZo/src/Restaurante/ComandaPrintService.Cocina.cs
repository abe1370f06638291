/*
 * Prints kitchen tickets for one order (comanda). ImprimirComanda reads the order header and the
 * chosen detail lines from SQL Server and attaches their modifiers. It can print product labels,
 * then expands kits into component lines and routes every line to the active print points. It
 * builds one ESC/POS ticket per point with ConstruirTicket and sends it, adding one status message
 * per attempt to the returned list. A missing order or a database error throws, while printer
 * problems only become messages. Optional database columns are checked first with
 * ColumnaExisteRuteo and replaced by typed NULLs when they are absent, so the same queries run
 * with or without them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Restaurante;

namespace IxriZo.Restaurante
{
    public sealed partial class ComandaPrintService
    {
        /// <summary>
        /// Punto de impresión tal como lo lee el ruteo: nombre de impresora, ancho del ticket,
        /// copias y si imprime al enviar.
        /// </summary>
        internal sealed class PuntoConfig
        {
            public int IdPunto;
            public string Nombre = "";
            public string Impresora = "";
            /// <summary>
            /// Ticket width in columns as stored. ConstruirTicket only honours values of 24 or
            /// more, clamped to 48, and uses 40 for anything smaller.
            /// </summary>
            public int Ancho;
            /// <summary>
            /// Number of copies to send. The print loop uses Math.Max(1, Copias), so 0 or a
            /// negative value still prints one copy.
            /// </summary>
            public int Copias;
            /// <summary>
            /// Read from ImprimirAlEnviar. A routed point with this false receives no lines at all,
            /// and it gets no message either.
            /// </summary>
            public bool Habilitado;
            /// <summary>
            /// Raw count of blank lines fed before the ticket. It is 0 when the column is absent or
            /// NULL, and it passes through PapelCocina.RenglonesEnBlanco before use.
            /// </summary>
            public int RenglonesEnBlanco;
        }


        /// <summary>
        /// Datos de cabecera del ticket de cocina: folio, destino de la comanda, mesero y,
        /// opcionalmente, el conteo de personas.
        /// </summary>
        internal sealed class CabeceraCocina
        {
            public string Folio = "";
            /// <summary>
            /// Filled by PapelCocina.Destino from whether the order has a table and its table
            /// label.
            /// </summary>
            public string Destino = "";
            public string Mesero = "";
            // Renglón de quién recoge el pedido (PapelCocina.QuienRecoge). Vacío = nada que poner.
            public string QuienRecoge = "";
            /// <summary>
            /// Null leaves the "Personas" column off the folio row of the ticket.
            /// </summary>
            public int? Personas;
            // Folio del mesero (FolioMesero). Vacío = no aplica.
            public string RotuloMesero = "";
            // Hora de la caja en el momento de imprimir.
            public DateTime AhoraCaja;
            // true si es la reimpresión de la comanda entera y no un envío a cocina.
            public bool NoEsEnvioNuevo;
            // Comanda por comensal: cada línea lleva su número de lugar.
            public bool PorComensal;
        }


        /// <summary>
        /// Línea de comanda tal como sale a cocina. Un kit se expande en una línea por
        /// componente, con la cantidad multiplicada por la del paquete (KitCantidad) y el
        /// nombre del paquete en KitRef.
        /// </summary>
        internal sealed class LineaCocina
        {
            /// <summary>
            /// Component lines made by ExpandirKits keep the package's IdDetalle. ConstruirTicket
            /// relies on that to gather all components of one kit under a single header.
            /// </summary>
            public int IdDetalle;
            public int Linea;
            public decimal Cantidad;
            /// <summary>
            /// Only set on expanded kit lines, to the package quantity. For example, 2 packages of
            /// a kit with 3 units of a component give Cantidad 6 and KitCantidad 2.
            /// </summary>
            public decimal KitCantidad;
            public string Articulo = "";
            public string Notas = "";
            /// <summary>
            /// A non-empty value marks the line as a kit component, and ConstruirTicket prints it
            /// inside the kit block.
            /// </summary>
            public string KitRef = "";
            // Nota de preparación del artículo; en línea de kit, la del componente.
            public string NotaArticulo = "";
            // En línea de kit, la nota de preparación del paquete.
            public string NotaPaquete = "";
            /// <summary>
            /// On expanded kit lines this is the same list object as the package line's, because
            /// ExpandirKits assigns the reference. Every component therefore shows the package's
            /// modifiers.
            /// </summary>
            public List<ModLinea> Modificadores = new List<ModLinea>();
            public int IdArticulo;
            /// <summary>
            /// 0 when the article has no category.
            /// </summary>
            public int IdCategoria;
            /// <summary>
            /// The article's own print point (IdPuntoImpresion), handed to RuteoImpresion.Destinos
            /// alongside the category.
            /// </summary>
            public int? PuntoOverride;
            // Caja donde se pidió la línea; si es nula, el ruteo usa la caja actual.
            public int? IdCajaEnvio;
            // Tiempo (curso) de la línea.
            public int? Tiempo;
            // Cuándo se envió la línea, en hora de la caja.
            public DateTime? Envio;
            // Número de comensal cuando la comanda es por comensal.
            public int? Lugar;
        }

        /// <summary>
        /// One modifier row of a detail line. Precio comes from PrecioExtra, and Nombre comes from
        /// the name stored on the row.
        /// </summary>
        internal sealed class ModLinea
        {
            public TipoMod Tipo;
            public string Nombre = "";
            public decimal Precio;
        }

        /// <summary>
        /// Values are cast straight from the byte Tipo column. On labels Quita prints as "SIN " and
        /// every other value prints as "CON ".
        /// </summary>
        internal enum TipoMod : byte
        {
            Quita = 1,
            AgregaGratis = 2,
            AgregaConCosto = 3,
        }

        /// <summary>
        /// Imprime en cada punto de cocina las líneas que le tocan según el ruteo. Con
        /// <paramref name="avisoCancelacion"/> imprime el aviso de CANCELADO de esas líneas.
        /// </summary>
        public List<string> ImprimirComanda(int idComanda, bool soloRecienEnviadas = true, bool todasLasLineas = false,
                                            IReadOnlyCollection<int> idsDetalle = null, string avisoCancelacion = null)
        {
            // Collects the user-facing status messages and is returned at every exit.
            var salida = new List<string>();
            // A cancellation notice is only printed for explicitly listed detail ids. Without them
            // the method returns an empty list before querying anything.
            bool esCancelacion = avisoCancelacion != null;
            if (esCancelacion && (idsDetalle == null || idsDetalle.Count <= 0))
                return salida;

            string folio = "";
            string mesa = "";
            string mesero = "";
            string observaciones = "";
            int? personas = null;
            bool conMesa = false;
            // ahoraCaja is the local clock. ahoraServidor starts equal to it and is replaced by
            // the server time read in the header query, so send times can be shifted into caja
            // time by PapelCocina.EnHoraDeLaCaja.
            DateTime ahoraCaja = IxriZo.Configuracion.HorarioSistema.Ahora();
            DateTime ahoraServidor = ahoraCaja;
            // The platform name subquery needs both the order column and the platforms table
            // column. Otherwise a typed NULL keeps the SELECT list the same shape.
            string colPlataforma = ColumnaExisteRuteo("MaestroComandas", "IdPlataformaDelivery") && ColumnaExisteRuteo("PlataformasDelivery", "Nombre")
                ? "(SELECT pd.Nombre FROM dbo.PlataformasDelivery pd WHERE pd.IdPlataforma = mc.IdPlataformaDelivery)"
                : "CAST(NULL AS NVARCHAR(100))";
            string colReferencia = ColumnaExisteRuteo("MaestroComandas", "ReferenciaPlataforma")
                ? "mc.ReferenciaPlataforma"
                : "CAST(NULL AS NVARCHAR(100))";
            int tipoServicio = 1;
            string plataforma = "";
            string referencia = "";
            string cliente = "";

            // The Mesa column falls back to a service label when there is no table. For example,
            // IdMesa NULL with TipoServicio 3 gives "DOMICILIO", 4 gives "PLATAFORMA", and
            // anything else gives "PARA LLEVAR".
            using (var cnn = Abrir())
            using (var cmd = new SqlCommand($@"
                SELECT mc.Folio,
                       CASE WHEN mc.IdMesa IS NULL THEN
                                 CASE ISNULL(mc.TipoServicio, 2) WHEN 3 THEN N'DOMICILIO' WHEN 4 THEN N'PLATAFORMA' ELSE N'PARA LLEVAR' END
                            ELSE ISNULL(m.Numero, N'?') END AS Mesa,
                       ISNULL(RTRIM(ms.Nombre + ' ' + ISNULL(ms.Apellidos,'')), N'') AS Mesero,
                       mc.NumPersonas, mc.Observaciones, mc.IdMesa,
                       ISNULL(mc.TipoServicio, 1) AS TipoServicio, mc.NombreCliente,
                       {colPlataforma} AS Plataforma, {colReferencia} AS Referencia,
                       {IxriZo.Configuracion.HorarioSistema.SqlAhora()} AS AhoraServidor
                FROM   dbo.MaestroComandas mc
                LEFT JOIN dbo.Mesas m   ON m.IdMesa   = mc.IdMesa
                LEFT JOIN dbo.Meseros ms ON ms.IdMesero = mc.IdMesero
                WHERE  mc.IdComanda = @id", cnn))
            {
                cmd.Parameters.AddWithValue("@id", idComanda);
                using (var rd = cmd.ExecuteReader())
                {
                    // An unknown order id throws instead of returning a message.
                    if (!rd.Read()) throw new InvalidOperationException("Comanda no encontrada.");
                    conMesa = rd["IdMesa"] != DBNull.Value;
                    folio = rd["Folio"]?.ToString() ?? "";
                    mesa = rd["Mesa"]?.ToString() ?? "";
                    mesero = rd["Mesero"]?.ToString() ?? "";
                    personas = EnteroNulo(rd["NumPersonas"]);
                    observaciones = rd["Observaciones"]?.ToString() ?? "";
                    // TipoServicio is wrapped in ISNULL(…, 1) in the query, so the conversion
                    // never sees DBNull.
                    tipoServicio = Convert.ToInt32(rd["TipoServicio"]);
                    cliente = rd["NombreCliente"]?.ToString() ?? "";
                    plataforma = rd["Plataforma"]?.ToString() ?? "";
                    referencia = rd["Referencia"]?.ToString() ?? "";
                    if (rd["AhoraServidor"] is DateTime ahora)
                        ahoraServidor = ahora;
                }
            }

            // The pickup line is decided from table presence, service type, platform, platform
            // reference and client name.
            string quienRecoge = PapelCocina.QuienRecoge(conMesa, tipoServicio, plataforma, referencia, cliente);
            // Order observations are dropped for cancellation notices and when the option is off.
            // ConstruirTicket then prints no observations block.
            if (esCancelacion || !OpcionesRestauranteConfig.Casilla("REST_COCINA_OBS_COMANDA"))
                observaciones = "";

            // Explicit ids replace the time filter entirely, so soloRecienEnviadas and
            // todasLasLineas no longer narrow the rows.
            bool porIds = idsDetalle != null && idsDetalle.Count > 0;
            string filtro;
            // Without ids, soloRecienEnviadas true and todasLasLineas false keep only lines whose
            // FechaEnvio is within the last 30 seconds of server time. Any other combination adds
            // no time filter.
            if (porIds)
                filtro = "AND dc.IdDetalleComanda IN (" + NombresIn("det", idsDetalle.Count) + ")";
            else
                filtro = soloRecienEnviadas && !todasLasLineas
                    ? "AND dc.FechaEnvio >= DATEADD(SECOND, -30, " + IxriZo.Configuracion.HorarioSistema.SqlAhora() + ")"
                    : "";
            // Status 5 is the cancelled state here: a notice reads only status 5, todasLasLineas
            // reads everything else, and the default reads only statuses 2, 3 and 6.
            string filtroStatus = esCancelacion ? "dc.Status = 5" : todasLasLineas ? "dc.Status <> 5" : "dc.Status IN (2, 3, 6)";
            string colNota = ColumnaExisteRuteo("Articulos", "NotaPreparacion") ? "a.NotaPreparacion" : "NULL";
            string colCaja = ColumnaExisteRuteo("DetalleComandas", "IdCajaEnvio") ? "dc.IdCajaEnvio" : "CAST(NULL AS INT)";
            string colTiempo = ColumnaExisteRuteo("DetalleComandas", "TiempoOrden") ? "dc.TiempoOrden" : "CAST(NULL AS INT)";
            // Diner numbers are read only when the per-diner mode is not Apagado and the NumLugar
            // column exists. Otherwise every Lugar comes back null.
            bool porComensal = ComensalesComanda.Modo(OpcionesRestauranteConfig.Casilla("REST_COMANDA_POR_COMENSAL"),
                                                      OpcionesRestauranteConfig.Casilla("REST_PREGUNTA_COMENSAL")) != ModoComensal.Apagado
                               && ColumnaExisteRuteo("DetalleComandas", "NumLugar");
            string colLugar = porComensal ? "dc.NumLugar" : "CAST(NULL AS INT)";

            var lineas = new List<LineaCocina>();
            // Lines are read ordered by Linea. That order carries through routing into each ticket
            // unless course ordering re-sorts them.
            using (var cnn = Abrir())
            using (var cmd = new SqlCommand($@"
                SELECT dc.IdDetalleComanda, dc.Linea, dc.Cantidad, dc.Notas,
                       a.IdArticulo, a.Nombre AS Articulo, a.IdCategoria,
                       a.IdPuntoImpresion AS PuntoOverride,
                       {colNota} AS NotaArticulo,
                       {colCaja} AS IdCajaEnvio,
                       {colTiempo} AS TiempoOrden,
                       {colLugar} AS NumLugar,
                       dc.FechaEnvio
                FROM   dbo.DetalleComandas dc
                INNER JOIN dbo.Articulos a ON a.IdArticulo = dc.IdArticulo
                WHERE  dc.IdComanda = @id
                  AND  {filtroStatus}
                  {filtro}
                ORDER BY dc.Linea", cnn))
            {
                cmd.Parameters.AddWithValue("@id", idComanda);
                // Binds @det0…@detN-1 in the same order and count that NombresIn generated for the
                // IN list.
                if (porIds) ValoresIn(cmd, "det", idsDetalle);
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        lineas.Add(new LineaCocina
                        {
                            IdDetalle = Convert.ToInt32(rd["IdDetalleComanda"]),
                            Linea = Convert.ToInt32(rd["Linea"]),
                            Cantidad = Convert.ToDecimal(rd["Cantidad"]),
                            Notas = rd["Notas"]?.ToString() ?? "",
                            NotaArticulo = rd["NotaArticulo"]?.ToString() ?? "",
                            IdArticulo = Convert.ToInt32(rd["IdArticulo"]),
                            Articulo = rd["Articulo"]?.ToString() ?? "",
                            IdCategoria = rd["IdCategoria"] == DBNull.Value ? 0 : Convert.ToInt32(rd["IdCategoria"]),
                            PuntoOverride = EnteroNulo(rd["PuntoOverride"]),
                            IdCajaEnvio = EnteroNulo(rd["IdCajaEnvio"]),
                            Tiempo = EnteroNulo(rd["TiempoOrden"]),
                            Lugar = EnteroNulo(rd["NumLugar"]),
                            Envio = rd["FechaEnvio"] is DateTime envio
                                ? PapelCocina.EnHoraDeLaCaja(envio, ahoraServidor, ahoraCaja)
                                : (DateTime?)null,
                        });
                    }
                }
            }

            // Reached for every filter combination, including a cancellation whose ids matched no
            // status-5 row. The caller gets this one message.
            if (lineas.Count == 0)
            {
                salida.Add("(no hay líneas nuevas para enviar a cocina)");
                return salida;
            }

            // Loads the modifiers of all lines with one query. lineas is non-empty here, so the IN
            // list is never empty.
            using (var cnn = Abrir())
            using (var cmd = new SqlCommand(@"
                    SELECT IdDetalleComanda, Tipo, NombreSnapshot, PrecioExtra
                    FROM   dbo.DetalleComandaModificadores
                    WHERE  IdDetalleComanda IN (" + NombresIn("mod", lineas.Count) + @")
                    ORDER  BY IdDetalleComanda, IdDetalleComandaModif", cnn))
            {
                ValoresIn(cmd, "mod", lineas.ConvertAll(l => l.IdDetalle));
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        int idDet = Convert.ToInt32(rd["IdDetalleComanda"]);
                        // Each row is matched to its line with a linear search. Rows whose id is
                        // not among the loaded lines are ignored.
                        var linea = lineas.Find(l => l.IdDetalle == idDet);
                        if (linea != null)
                        {
                            linea.Modificadores.Add(new ModLinea
                            {
                                Tipo = (TipoMod)Convert.ToByte(rd["Tipo"]),
                                Nombre = rd["NombreSnapshot"]?.ToString() ?? "",
                                Precio = Convert.ToDecimal(rd["PrecioExtra"]),
                            });
                        }
                    }
                }
            }

            // Labels print only for sends by explicit ids that are not cancellations, and only
            // with the option on. The step runs before kit expansion, so a kit yields one label
            // under the package name.
            if (!esCancelacion && porIds && OpcionesRestauranteConfig.Casilla("REST_ETIQUETA_PRODUCTO"))
            {
                var piezas = lineas.ConvertAll(l => new IxriZo.Impresion.EtiquetaSurtidoPrintService.PiezaEtiqueta
                {
                    Producto = l.Articulo,
                    Cantidad = l.Cantidad,
                    Modificadores = l.Modificadores.ConvertAll(m =>
                        (m.Tipo == TipoMod.Quita ? "SIN " : "CON ") + m.Nombre),
                    Notas = l.Notas,
                });
                string etiquetas = IxriZo.Impresion.EtiquetaSurtidoPrintService.ImprimirEtiquetas(mesa, folio, piezas);
                // An empty result from the label service adds no message.
                if (etiquetas.Length > 0)
                    salida.Add(etiquetas);
            }

            // This is true only for a plain reprint: not recent-only, not all lines, no ids, and
            // no cancellation.
            bool reimpresionCompleta = !soloRecienEnviadas && !todasLasLineas && idsDetalle == null && !esCancelacion;
            // When the kitchen is not to print, the method stops here. Any label message already
            // in salida is kept.
            if (!ImpresionCocinaExtra.SeImprimeEnCocina(OpcionesRestauranteConfig.Casilla("REST_COCINA_SOLO_SIN_MESA"),
                                                        conMesa, reimpresionCompleta, esCancelacion))
            {
                salida.Add("Cocina: la cuenta de mesa no se imprime; se prepara desde el monitor de cocina (así lo configuró el negocio).");
                return salida;
            }

            bool kitComoPaquete = OpcionesRestauranteConfig.Casilla("REST_KIT_UNA_IMPRESORA");
            // Expansion happens after the labels and before routing. With kitComoPaquete off, each
            // component routes by its own article, category and point. The component query runs
            // once per line.
            lineas = ExpandirKits(lineas, ObtenerComponentesKitRuteo, kitComoPaquete);

            // Only active points are loaded, keyed by id. Routed ids that are not in this
            // dictionary are skipped below.
            string colRenglones = ColumnaExisteRuteo("PuntosImpresion", "RenglonesEnBlanco") ? "pi.RenglonesEnBlanco" : "CAST(0 AS INT)";
            var puntos = new Dictionary<int, PuntoConfig>();
            using (var cnn = Abrir())
            using (var cmd = new SqlCommand(@"
                SELECT pi.IdPuntoImpresion, pi.Nombre, pi.Impresora, pi.Ancho,
                       pi.Copias, pi.ImprimirAlEnviar, " + colRenglones + @" AS RenglonesEnBlanco
                FROM   dbo.PuntosImpresion pi
                WHERE  pi.Activo = 1", cnn))
            using (var rd = cmd.ExecuteReader())
            {
                while (rd.Read())
                {
                    int idPunto = Convert.ToInt32(rd["IdPuntoImpresion"]);
                    puntos[idPunto] = new PuntoConfig
                    {
                        IdPunto = idPunto,
                        Nombre = rd["Nombre"]?.ToString() ?? "",
                        Impresora = rd["Impresora"]?.ToString() ?? "",
                        Ancho = Convert.ToInt32(rd["Ancho"]),
                        Copias = Convert.ToInt32(rd["Copias"]),
                        Habilitado = Convert.ToBoolean(rd["ImprimirAlEnviar"]),
                        RenglonesEnBlanco = rd["RenglonesEnBlanco"] == DBNull.Value ? 0 : Convert.ToInt32(rd["RenglonesEnBlanco"]),
                    };
                }
            }

            ConfigRuteo ruteo;
            using (var cnn = Abrir())
                ruteo = RuteoImpresionRepo.Cargar(cnn, null);

            // Fallback caja for lines that carry no IdCajaEnvio.
            int? cajaActual = Program.IdCaja;
            var porPunto = new Dictionary<int, List<LineaCocina>>();
            var sinEstacion = new List<string>();
            foreach (var l in lineas)
            {
                // Destinos can return several points. An unresolved line is still sent to any
                // points it did return, in addition to being listed as having no station.
                DestinoImpresion destino = RuteoImpresion.Destinos(l.IdCategoria, l.PuntoOverride, l.IdCajaEnvio ?? cajaActual,
                                                                   ruteo.Reglas, ruteo.PuntosActivos, ruteo.ForzadosDe(l.IdArticulo));
                if (!destino.Resuelto)
                    sinEstacion.Add(l.Articulo);
                foreach (int idPunto in destino.Puntos)
                {
                    // Lines routed to an inactive or disabled point are dropped for that point
                    // without any message.
                    if (puntos.TryGetValue(idPunto, out var punto) && punto.Habilitado)
                    {
                        if (!porPunto.TryGetValue(idPunto, out var lista))
                            porPunto[idPunto] = lista = new List<LineaCocina>();
                        // Contains compares references, so the same line object is never added
                        // twice to one point if a point id repeats.
                        if (!lista.Contains(l))
                            lista.Add(l);
                    }
                }
            }

            // Lists article names, so an expanded kit component appears under its own component
            // name.
            if (sinEstacion.Count > 0)
            {
                salida.Add($"✗ SIN ESTACIÓN ({sinEstacion.Count}): {string.Join(", ", sinEstacion)} " +
                    "— nadie las va a preparar. Revise los puntos de impresión de su categoría para esta caja (o el punto forzado del artículo, si está desactivado).");
            }

            string rotulo = RotuloFolioMesero(idComanda, mesero);
            // This marks reprints on the ticket. For example, soloRecienEnviadas false with no ids
            // gives true, while any explicit id list gives false.
            bool noEsEnvioNuevo = !esCancelacion && idsDetalle == null && (!soloRecienEnviadas || todasLasLineas);
            var cab = new CabeceraCocina
            {
                Folio = folio,
                Destino = PapelCocina.Destino(conMesa, mesa),
                Mesero = mesero,
                QuienRecoge = quienRecoge,
                Personas = personas,
                RotuloMesero = rotulo,
                AhoraCaja = ahoraCaja,
                NoEsEnvioNuevo = noEsEnvioNuevo,
                PorComensal = porComensal,
            };

            // Each point gets its own ticket from the shared header and only its own lines.
            foreach (var (idPunto, lineasPunto) in porPunto)
            {
                if (lineasPunto.Count == 0) continue;

                var punto = puntos[idPunto];
                string ticket = ConstruirTicket(punto, cab, lineasPunto, observaciones, avisoCancelacion);
                if (string.IsNullOrWhiteSpace(punto.Impresora))
                {
                    salida.Add("✗ " + punto.Nombre + ": sin impresora configurada");
                }
                else if (!RawPrinterHelper.ImpresoraExiste(punto.Impresora))
                {
                    salida.Add($"✗ {punto.Nombre}: la impresora '{punto.Impresora}' no existe en este equipo");
                }
                else
                {
                    // Each copy is sent separately and adds its own message, so 2 copies give two
                    // success lines.
                    for (int copia = 0; copia < Math.Max(1, punto.Copias); copia++)
                    {
                        if (RawPrinterHelper.SendStringToPrinter(punto.Impresora, ticket, "Comanda " + folio + " - " + punto.Nombre, out string err))
                        {
                            salida.Add(esCancelacion
                                ? $"✓ {punto.Nombre} ({punto.Impresora}): aviso de CANCELADO"
                                : $"✓ {punto.Nombre} ({punto.Impresora}): {lineasPunto.Count} línea(s)");
                        }
                        else
                        {
                            // When the raw send fails, the same text is printed through GDI. A
                            // success is logged as a warning and reported with the raw error, and
                            // a failure reports only the raw error.
                            bool gdi = RawPrinterHelper.ImprimirTextoGdi(punto.Impresora, ticket, out string errGdi);
                            if (gdi)
                                IxriZo.Helpers.AppLogger.Warn($"[ComandaPrintService] {punto.Nombre} ({punto.Impresora}) salió en modo texto: {err}");
                            salida.Add(gdi
                                ? $"✓ {punto.Nombre} ({punto.Impresora}): {lineasPunto.Count} línea(s) [modo texto — el envío directo falló: {err}]"
                                : $"✗ {punto.Nombre} ({punto.Impresora}): {err}");
                        }
                    }
                }
            }

            // Reached when lines existed but nothing printed or warned. For example, every line
            // routed to points with ImprimirAlEnviar off, and no labels were printed.
            if (salida.Count == 0)
                salida.Add("(no hay artículos para imprimir en los puntos configurados — verifique que las categorías estén asignadas a un punto de impresión)");
            return salida;
        }

        // ---- Líneas y kits ----

        /// <summary>
        /// Reemplaza cada línea de kit por una línea por componente. Con <paramref name="kitComoPaquete"/>
        /// los componentes se rutean como el paquete; si no, cada uno por su propio artículo.
        /// </summary>
        internal static List<LineaCocina> ExpandirKits(
            IReadOnlyList<LineaCocina> lineas,
            Func<int, List<(string Slot, string Nombre, decimal Cantidad, int IdArticulo, int IdCategoria, int? PuntoOverride, string NotaFija)>> componentesDe,
            bool kitComoPaquete)
        {
            // Lines without components are passed through as the same objects. A kit line is
            // replaced by its components in component order, at the package's position.
            var salida = new List<LineaCocina>();
            foreach (var l in lineas)
            {
                // Kit lookup failures in ObtenerComponentesKitRuteo yield an empty list, so the
                // package then prints as an ordinary line.
                var componentes = componentesDe(l.IdDetalle);
                if (componentes.Count == 0)
                {
                    salida.Add(l);
                    continue;
                }

                foreach (var c in componentes)
                {
                    // The component inherits the package's notes, modifiers, caja, course, diner
                    // and send time. Only the name, quantity, component note and (unless
                    // kitComoPaquete) the routing ids come from the component.
                    salida.Add(new LineaCocina
                    {
                        IdDetalle = l.IdDetalle,
                        Linea = l.Linea,
                        IdArticulo = kitComoPaquete ? l.IdArticulo : c.IdArticulo,
                        IdCategoria = kitComoPaquete ? l.IdCategoria : c.IdCategoria,
                        PuntoOverride = kitComoPaquete ? l.PuntoOverride : c.PuntoOverride,
                        Cantidad = l.Cantidad * c.Cantidad,
                        KitCantidad = l.Cantidad,
                        Articulo = c.Nombre,
                        Notas = l.Notas,
                        KitRef = l.Articulo,
                        NotaArticulo = c.NotaFija ?? "",
                        NotaPaquete = l.NotaArticulo,
                        Modificadores = l.Modificadores,
                        IdCajaEnvio = l.IdCajaEnvio,
                        Tiempo = l.Tiempo,
                        Lugar = l.Lugar,
                        Envio = l.Envio,
                    });
                }
            }
            // The result can be longer than the input but never shorter.
            return salida;
        }

        /// <summary>
        /// Reads a detail line's kit components on its own connection. Any error is logged at Debug
        /// level and whatever was read before it (possibly nothing) is returned.
        /// </summary>
        private List<(string Slot, string Nombre, decimal Cantidad, int IdArticulo, int IdCategoria, int? PuntoOverride, string NotaFija)> ObtenerComponentesKitRuteo(int idDetalle)
        {
            var componentes = new List<(string Slot, string Nombre, decimal Cantidad, int IdArticulo, int IdCategoria, int? PuntoOverride, string NotaFija)>();
            try
            {
                // A typed NULL stands in when the preparation-note column is absent, giving an
                // empty NotaFija.
                string colNota = ColumnaExisteRuteo("Articulos", "NotaPreparacion") ? "a.NotaPreparacion" : "CAST(NULL AS NVARCHAR(1))";
                using (var cnn = Abrir())
                using (var cmd = new SqlCommand(@"
                    SELECT ki.EtiquetaSlot, ki.NombreSnapshot, ISNULL(ki.Cantidad,1) AS Cantidad,
                           ki.IdArticulo, ISNULL(a.IdCategoria,0) AS IdCategoria, a.IdPuntoImpresion,
                           " + colNota + @" AS NotaFija
                    FROM   dbo.DetalleComandaKitItems ki
                    INNER JOIN dbo.Articulos a ON a.IdArticulo = ki.IdArticulo
                    WHERE  ki.IdDetalleComanda = @id
                    ORDER  BY ki.IdDetalleComandaKitItem", cnn))
                {
                    cmd.Parameters.AddWithValue("@id", idDetalle);
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            componentes.Add((
                                rd["EtiquetaSlot"]?.ToString() ?? "",
                                rd["NombreSnapshot"]?.ToString() ?? "",
                                rd["Cantidad"] == DBNull.Value ? 1m : Convert.ToDecimal(rd["Cantidad"]),
                                Convert.ToInt32(rd["IdArticulo"]),
                                rd["IdCategoria"] == DBNull.Value ? 0 : Convert.ToInt32(rd["IdCategoria"]),
                                EnteroNulo(rd["IdPuntoImpresion"]),
                                rd["NotaFija"]?.ToString() ?? ""));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[ComandaPrintService] kit ruteo: " + ex.Message);
            }
            return componentes;
        }

        /// <summary>
        /// Construye el ticket de cocina del punto dado: encabezado, aviso de cancelación,
        /// observaciones y las líneas, agrupando los componentes de cada kit bajo su paquete.
        /// </summary>
        internal string ConstruirTicket(PuntoConfig p, CabeceraCocina cab, List<LineaCocina> lineas,
                                        string obsComanda = "", string avisoCancelacion = null)
        {
            // Width example: Ancho 32 gives 32 columns, 64 gives 48, and 0 or 20 gives 40.
            int W = p.Ancho >= 24 ? Math.Clamp(p.Ancho, 24, 48) : 40;
            var sb = new StringBuilder();
            // ESC @ resets the printer and ESC t 0 selects code table 0 before any text is sent.
            sb.Append((char)ESC).Append('@');
            sb.Append((char)ESC).Append('t').Append('\0');
            // Feeds the point's leading blank lines before the header.
            for (int i = 0; i < PapelCocina.RenglonesEnBlanco(p.RenglonesEnBlanco); i++)
                sb.AppendLine();

            // Centred and double-size (GS ! 0x11) for the point name. That is why the name is
            // wrapped at W/2 columns.
            sb.Append((char)ESC).Append('a').Append('\u0001');
            sb.Append((char)GS).Append('!').Append('\u0011');
            foreach (string r in Envolver(p.Nombre.ToUpperInvariant(), W / 2, ""))
                sb.AppendLine(r);
            sb.Append((char)GS).Append('!').Append('\0');
            sb.AppendLine(new string('=', W));
            sb.Append((char)ESC).Append('a').Append('\0');
            // Fila puts the destination on the left and the waiter on the right, wrapping both
            // when they do not fit in W.
            sb.AppendLine(Fila(cab.Destino, "Mesero: " + cab.Mesero, W));
            if (cab.QuienRecoge.Length > 0)
            {
                // ESC E 1 and ESC E 0 turn bold on and off around the pickup line.
                sb.Append((char)ESC).Append('E').Append('\u0001');
                foreach (string r in Envolver(cab.QuienRecoge, W, "  "))
                    sb.AppendLine(r);
                sb.Append((char)ESC).Append('E').Append('\0');
            }
            if (cab.RotuloMesero.Length > 0)
                sb.AppendLine(cab.RotuloMesero);
            sb.AppendLine(cab.Personas.HasValue
                ? Fila("Folio: " + cab.Folio, $"Personas: {cab.Personas}", W)
                : "Folio: " + cab.Folio);

            // FechasPapel is computed once from every line's send time. It supplies the header
            // date, the reprint line and the per-line annotations in EmitirEnvio.
            FechasPapel fechas = PapelCocina.Fechas(lineas.Select(x => x.Envio), cab.AhoraCaja, cab.NoEsEnvioNuevo);
            foreach (string r in Envolver(fechas.RenglonFecha, W, "  "))
                sb.AppendLine(r);
            if (fechas.RenglonReimpresa.Length > 0)
                sb.AppendLine(fechas.RenglonReimpresa);

            if (avisoCancelacion != null)
            {
                sb.AppendLine(new string('-', W));
                sb.Append((char)ESC).Append('a').Append('\u0001');
                sb.Append((char)GS).Append('!').Append('\u0011');
                // The banner is double width, so "*** CANCELADO ***" (17 characters) needs 34
                // columns, and narrower tickets print the shorter word.
                sb.AppendLine(W >= 34 ? "*** CANCELADO ***" : "CANCELADO");
                sb.Append((char)GS).Append('!').Append('\0');
                sb.AppendLine("NO PREPARAR");
                sb.Append((char)ESC).Append('a').Append('\0');
                // A blank reason still prints the banner and "NO PREPARAR". Only the Motivo line
                // is omitted.
                if (!string.IsNullOrWhiteSpace(avisoCancelacion))
                {
                    foreach (string r in Envolver("Motivo: " + avisoCancelacion.Trim(), W, "  "))
                        sb.AppendLine(r);
                }
            }

            // The caller already passes an empty string for cancellations or when the option is
            // off, so no block is printed then.
            string[] observaciones = ReglasCocinaCuenta.RenglonesObservacion(obsComanda);
            if (observaciones.Length != 0)
            {
                sb.AppendLine(new string('-', W));
                sb.Append((char)ESC).Append('E').Append('\u0001');
                sb.AppendLine("OBSERVACIONES DE LA COMANDA:");
                sb.Append((char)ESC).Append('E').Append('\0');
                foreach (string obs in observaciones)
                {
                    foreach (string r in Envolver("  " + obs, W, "  "))
                        sb.AppendLine(r);
                }
            }
            sb.AppendLine(new string('-', W));

            // Holds the IdDetalle of every kit already printed, so the kit's other component lines
            // are skipped after the first.
            var kitsImpresos = new HashSet<int>();
            bool porTiempos = OpcionesRestauranteConfig.Casilla("REST_TIEMPOS_ORDENADO");
            CatalogoTiempos catTiempos = TiemposOrdenadoService.Catalogo();
            // OrderBy is stable, so lines in the same course keep their Linea order. Kit
            // components share their package's Tiempo and stay together.
            if (porTiempos)
                lineas = lineas.OrderBy(x => catTiempos.Rango(x.Tiempo)).ToList();

            // Starting at -1 makes the first line open a course header whenever Normalizar returns
            // any other value.
            int tiempoActual = -1;
            bool hayAnterior = false;

            // Separador entre platillos (no antes del primero de cada bloque).
            void Separador()
            {
                if (hayAnterior) sb.AppendLine(new string('-', W));
                hayAnterior = true;
            }

            foreach (var l in lineas)
            {
                if (porTiempos)
                {
                    int tiempo = catTiempos.Normalizar(l.Tiempo);
                    if (tiempo != tiempoActual)
                    {
                        tiempoActual = tiempo;
                        // A course header is preceded by a rule only if something was printed
                        // before it. hayAnterior is then reset so no rule follows the header
                        // directly.
                        if (hayAnterior) sb.AppendLine(new string('-', W));
                        sb.Append((char)ESC).Append('E').Append('\u0001');
                        sb.AppendLine($"--- {TiemposOrdenado.Nombre(catTiempos, l.Tiempo).ToUpperInvariant()} ---");
                        sb.Append((char)ESC).Append('E').Append('\0');
                        hayAnterior = false;
                    }
                }

                string prefijo = PapelCocina.PrefijoComensal(cab.PorComensal, l.Lugar);
                if (!string.IsNullOrEmpty(l.KitRef))
                {
                    // A false result from Add means this kit's block was already printed from an
                    // earlier component.
                    if (!kitsImpresos.Add(l.IdDetalle)) continue;

                    // Gathers every component of this kit from the point's list, so the block
                    // lists only the components routed to this point.
                    var componentes = lineas.FindAll(x => x.IdDetalle == l.IdDetalle && !string.IsNullOrEmpty(x.KitRef));
                    Separador();
                    sb.Append((char)ESC).Append('E').Append('\u0001');
                    // The kit header uses the package quantity and name carried by the first
                    // component met.
                    foreach (string r in Envolver(PapelCocina.EncabezadoKit(prefijo, l.KitCantidad, l.KitRef), W, "  "))
                        sb.AppendLine(r);
                    sb.Append((char)ESC).Append('E').Append('\0');
                    // The send time is printed once per kit. All components copied it from the
                    // package.
                    EmitirEnvio(sb, fechas, l, W);
                    foreach (var comp in componentes)
                    {
                        // Component rows are not bold and show the multiplied quantity. For
                        // example, 2 packages × 3 gives "* 6  NAME".
                        foreach (string r in Envolver($"* {comp.Cantidad:0.###}  {comp.Articulo.ToUpperInvariant()}", W, "     "))
                            sb.AppendLine(r);
                        if (!string.IsNullOrWhiteSpace(comp.NotaArticulo))
                        {
                            foreach (string r in Envolver("     > " + comp.NotaArticulo.Trim(), W, "       "))
                                sb.AppendLine(r);
                        }
                    }
                    // Package-level modifiers, the package note and the line notes come once after
                    // the components, not per component.
                    foreach (string indicacion in IndicacionesCocina.BloquePaquete(ModificadoresCocina(l), l.NotaPaquete, l.Notas, "  "))
                    {
                        foreach (string r in Envolver("   " + indicacion, W, "       "))
                            sb.AppendLine(r);
                    }
                }
                else
                {
                    Separador();
                    sb.Append((char)ESC).Append('E').Append('\u0001');
                    // Quantities are printed with up to three decimals, for example 1.5 shows as
                    // "1.5" and 2 as "2".
                    foreach (string r in Envolver($"{prefijo}{l.Cantidad:0.###}  {l.Articulo}".ToUpperInvariant(), W, "     "))
                        sb.AppendLine(r);
                    sb.Append((char)ESC).Append('E').Append('\0');
                    EmitirEnvio(sb, fechas, l, W);
                    EmitirModsYNotas(sb, l, W);
                }
            }

            // Closing rule, three feed lines, and then GS V 1 cuts the paper.
            sb.AppendLine(new string('=', W));
            sb.AppendLine();
            sb.AppendLine();
            sb.AppendLine();
            sb.Append((char)GS).Append('V').Append('\u0001');
            return sb.ToString();
        }

        /// <summary>Anota bajo la línea cuándo se envió; resaltada si la línea no trae hora de envío.</summary>
        private static void EmitirEnvio(StringBuilder sb, FechasPapel fechas, LineaCocina l, int W)
        {
            // No annotation is printed when FechasPapel has nothing to say for this send time.
            string anotacion = fechas.AnotacionRenglon(l.Envio);
            if (anotacion.Length == 0) return;

            // A line with no send time is printed in bold so the kitchen notices it.
            bool resaltar = !l.Envio.HasValue;
            if (resaltar) sb.Append((char)ESC).Append('E').Append('\u0001');
            foreach (string r in Envolver("   " + anotacion, W, "     "))
                sb.AppendLine(r);
            if (resaltar) sb.Append((char)ESC).Append('E').Append('\0');
        }

        private static void EmitirModsYNotas(StringBuilder sb, LineaCocina l, int W)
        {
            // IndicacionesCocina.Renglones merges modifiers, the article note and the line notes
            // into the rows under a dish.
            foreach (string indicacion in IndicacionesCocina.Renglones(ModificadoresCocina(l), l.NotaArticulo, l.Notas))
            {
                foreach (string r in Envolver("   " + indicacion, W, "     "))
                    sb.AppendLine(r);
            }
        }

        /// <summary>
        /// Maps the print service's modifiers into the shared ModificadorCocina shape, passing the
        /// enum as its byte value.
        /// </summary>
        private static IEnumerable<ModificadorCocina> ModificadoresCocina(LineaCocina l) =>
            l.Modificadores.Select(m => new ModificadorCocina((byte)m.Tipo, m.Nombre, m.Precio));
    }
}
