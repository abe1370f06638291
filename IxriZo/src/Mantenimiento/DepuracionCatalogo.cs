using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Mantenimiento
{
    /// <summary>
    /// Modelo de la depuración por módulos.
    ///
    /// Cada módulo funcional declara sus tablas «hijas» con el nombre de la columna principal
    /// y de la que referencia al encabezado, y el padre al que cuelgan. El borrado y el
    /// conteo salen de ESA declaración.
    /// </summary>
    public static class DepuracionCatalogo
    {
        /// <summary>
        /// Tablas maestras que nunca se borran: su catálogo no respeta fecha de corte y las
        /// transacciones las referencian por FK. El validador comprueba que no estén en ningún
        /// módulo.
        /// </summary>
        public static readonly IReadOnlyList<string> Catalogos = new[]
        {
            "Articulos", "ArticulosCodigosEquivalentes", "ArticulosEquivalentes", "ArticulosTalla",
            "Familias", "SubFamilias", "Categorias", "Precios", "ListasPrecios", "Unidades",
            "FormasPago", "Combos", "CombosDetalle", "CombosTienda", "CombosNivel",
            "Promociones", "Ofertas", "OfertasAlcance", "PromocionesAxBAlcance",
            "CurvasTalla", "Tallas",
            "Clientes", "Proveedores", "ControlCredito", "LineaCredito",
            "Cajas", "Tiendas", "Almacenes", "Vendedores", "Meseros",
            "Mesas", "Zonas", "ZonasReparto", "Repartidores",
            "RecetasProduccion", "RecetasProduccionDetalle",
            "Usuarios", "Roles", "RolPermisos", "FuncionesPermiso", "Autorizaciones",
            "UsuariosRoles", "Configuracion", "VistasPersonalizadas", "Empresas",
            "sat_unidades", "RegimenFiscal", "UsoCFDI", "MetodoPago", "FormaPagoSat",
            "ObjetoImp", "Estados", "Paises", "Monedas", "TipoRelacion",
        };

        /// <summary>Los módulos de la depuración, en el orden de su pantalla.</summary>
        public static readonly IReadOnlyList<ModuloDepuracion> Modulos = new[]
        {
            // === Inventario / almacén ======================================================
            new ModuloDepuracion("inventario", "Inventario / almacén", fiscal: false, new[]
            {
                Hija("movimientos_inventario", "fecha", 20),
            }),

            // === Ventas ====================================================================
            new ModuloDepuracion("ventas", "Ventas", fiscal: false, new[]
            {
                Hija("FacturasVentasDetalle", orden: 10, padre: "Ventas",
                     fk: "IdVenta", pkPadre: "IdVenta"),
                Hija("RecetaSurtidoDetalle", orden: 10, padre: "RecetaSurtidos",
                     fk: "IdSurtido", pkPadre: "IdSurtido"),
                Hija("FacturasVentas", orden: 11, padre: "Ventas",
                     fk: "IdVenta", pkPadre: "IdVenta"),
                Hija("RecetaSurtidos", orden: 11, padre: "Ventas",
                     fk: "IdVenta", pkPadre: "IdVenta"),
                Hija("RecetasVenta", orden: 11, padre: "Ventas",
                     fk: "IdVenta", pkPadre: "IdVenta"),
                Hija("DetalleVentas", orden: 12, padre: "Ventas",
                     fk: "IdVenta", pkPadre: "IdVenta"),
                Hija("DetalleVentasKitItems", orden: 12, padre: "Ventas",
                     fk: "IdVenta", pkPadre: "IdVenta"),
                Hija("VentasDetalle", orden: 12, padre: "Ventas",
                     fk: "IdVenta", pkPadre: "IdVenta"),
                Hija("AutofacturaSolicitudes", orden: 12, padre: "Ventas",
                     fk: "IdVenta", pkPadre: "IdVenta"),
                Hija("PagosReasignaciones", orden: 12, padre: "Pagos",
                     fk: "IdPago", pkPadre: "IdPago"),
                Hija("Pagos", orden: 13, padre: "Ventas",
                     fk: "IdVenta", pkPadre: "IdVenta"),
                Hija("PagosVenta", orden: 14, padre: "Ventas",
                     fk: "IdVenta", pkPadre: "IdVenta"),
                // La venta se conserva mientras la ocupen sus recetas o sus surtidos.
                Hija("Ventas", "Fecha", 20, pk: "IdVenta",
                     conservaSi: new[] { ("RecetasVenta", "IdVenta"), ("RecetaSurtidos", "IdVenta") }),
            }),

            // === Compras ===================================================================
            new ModuloDepuracion("compras", "Compras", fiscal: false, new[]
            {
                Hija("DetalleCompras", orden: 12, padre: "Compras",
                     fk: "IdCompra", pkPadre: "IdCompra"),
                Hija("Compras", "Fecha", 20),
            }),

            // === Cuentas por cobrar ========================================================
            new ModuloDepuracion("cxc", "Clientes (CxC)", fiscal: false, new[]
            {
                Hija("PagosAplicaciones", orden: 11, padre: "PagosClientes",
                     fk: "IdPagoCliente", pkPadre: "IdPagoCliente"),
                Hija("PagosClientes", "Fecha", 12),
                Hija("NotasCreditoAplicaciones", orden: 13, padre: "NotasCredito",
                     fk: "IdNotaCredito", pkPadre: "IdNotaCredito"),
                Hija("NotasCredito", "Fecha", 14),
                Hija("MovimientosClientes", "Fecha", 20),
            }),

            // === Cuentas por pagar =========================================================
            new ModuloDepuracion("cxp", "Proveedores (CxP)", fiscal: false, new[]
            {
                Hija("PagosProveedoresAplicaciones", orden: 11, padre: "PagosProveedores",
                     fk: "IdPagoProveedor", pkPadre: "IdPagoProveedor"),
                Hija("PagosProveedores", "Fecha", 12),
                Hija("NotasCreditoProveedorAplicaciones", orden: 13, padre: "NotasCreditoProveedor",
                     fk: "IdNotaCredito", pkPadre: "IdNotaCredito"),
                Hija("NotasCreditoProveedor", "Fecha", 14),
                Hija("MovimientosProveedores", "Fecha", 20),
            }),

            // === Caja (dinero en efectivo) =================================================
            new ModuloDepuracion("caja", "Caja", fiscal: false, new[]
            {
                Hija("ArqueoCajaDetalle", orden: 10, padre: "ArqueoCaja",
                     fk: "IdArqueo", pkPadre: "IdArqueo"),
                Hija("ArqueoCaja", orden: 11, padre: "CorteCaja",
                     fk: "IdCorteCaja", pkPadre: "IdCorteCaja"),
                Hija("TraspasosCaja", orden: 11, padre: "CorteCaja",
                     fk: "IdTurnoOrigen", pkPadre: "IdCorteCaja"),
                Hija("movimientos_caja", "Fecha", 12),
                Hija("CorteCaja", "Fecha", 20),
            }),

            // === Puntos de lealtad =========================================================
            new ModuloDepuracion("lealtad", "Lealtad / puntos", fiscal: false, new[]
            {
                Hija("PuntosVentaDetalle", orden: 12, padre: "PuntosClientes",
                     fk: "IdPuntoCliente", pkPadre: "IdPuntoCliente"),
                Hija("PuntosClientes", "Fecha", 20),
            }),

            // === Cotizaciones y pedidos ====================================================
            new ModuloDepuracion("cotizaciones", "Cotizaciones y pedidos", fiscal: false, new[]
            {
                Hija("DetailCotizaciones", orden: 11, padre: "Cotizaciones",
                     fk: "IdCotizacion", pkPadre: "IdCotizacion"),
                Hija("CotizacionesDetalle", orden: 11, padre: "Cotizaciones",
                     fk: "IdCotizacion", pkPadre: "IdCotizacion"),
                Hija("Cotizaciones", "Fecha", 12),
                Hija("DetailPedidos", orden: 13, padre: "Pedidos",
                     fk: "IdPedido", pkPadre: "IdPedido"),
                Hija("PedidosDetalle", orden: 13, padre: "Pedidos",
                     fk: "IdPedido", pkPadre: "IdPedido"),
                Hija("Pedidos", "Fecha", 14),
            }),

            // === Servicio de mesas y cocina ================================================
            new ModuloDepuracion("restaurante", "Restaurante (comandas)", fiscal: false, new[]
            {
                Hija("DetalleComandaKitItems", orden: 11, padre: "DetalleComandas",
                     fk: "IdDetalleComanda", pkPadre: "IdDetalleComanda"),
                Hija("DetalleComandaModificadores", orden: 11, padre: "DetalleComandas",
                     fk: "IdDetalleComanda", pkPadre: "IdDetalleComanda"),
                Hija("DetalleComandas", orden: 12, padre: "MaestroComandas",
                     fk: "IdComanda", pkPadre: "IdComanda"),
                Hija("ComandaTiempos", orden: 13, padre: "MaestroComandas",
                     fk: "IdComanda", pkPadre: "IdComanda"),
                Hija("MaestroComandas", "FechaCierre", 20),
                Hija("PlataformaOrdenesBitacora", orden: 21, padre: "PlataformaOrdenes",
                     fk: "IdOrdenPlataforma", pkPadre: "IdOrdenPlataforma"),
                // Las órdenes de plataforma se conservan mientras una comanda las ocupe y
                // se van con la comanda que generaron.
                Hija("PlataformaOrdenes", "RecibidaUtc", 22, pk: "IdOrdenPlataforma",
                     conservaSi: new[] { ("MaestroComandas", "IdOrdenPlataforma") },
                     seVaCon: ("MaestroComandas", "IdComanda", "IdComanda")),
            }),

            // === Auditoría de seguridad ====================================================
            new ModuloDepuracion("auditoria", "Auditoría", fiscal: false, new[]
            {
                Hija("AuditLog", "Fecha", 20),
            }),

            // === Bitácoras de diagnóstico ==================================================
            // Soporte técnico, no dinero: crecen sin tope.
            new ModuloDepuracion("diagnostico", "Bitácoras de diagnóstico (logs y colas)", fiscal: false, new[]
            {
                Hija("CFDILog", "FechaPeticion", 20),
                Hija("SyncLog", "Fecha", 20),
                Hija("BitacoraAutorizaciones", "Fecha", 20,
                     conservaSiempre: ("Tipo", new[] { "ROL_BAJA" })),
                Hija("BitacoraImpresion", "Fecha", 20),
                Hija("BitacoraFallosFinancieros", "Fecha", 20),
                Hija("BitacoraComandaAcciones", "Fecha", 20),
                Hija("BitacoraPrecios", "Fecha", 20),
                Hija("TransaccionesTerminal", "Fecha", 20),
                Hija("PagosNetPay", "FechaAlta", 20),
                Hija("NetPayRespuestas", "RecibidaUtc", 20),
                Hija("AlertasPendientes", "FechaCreacion", 20),
                Hija("PedidosWebEntrada", "FechaRecepcion", 20),
                Hija("EstatusWebHist", "Fecha", 20),
            }),

            // === CFDI / fiscal =============================================================
            // Módulo marcado como fiscal (CFDI protegido).
            new ModuloDepuracion("fiscal", "CFDI / facturas timbradas", fiscal: true, new[]
            {
                Hija("FacturasDetalle", orden: 12, padre: "Facturas",
                     fk: "IdFactura", pkPadre: "IdFactura"),
                Hija("Facturas", "Fecha", 20),
            }),
        };

        /// <summary>
        /// Tabla con fecha propia: se acota por su columna de fecha. Opcionalmente declara su
        /// llave, las ocupantes que la conservan, la tabla con la que se va y los valores
        /// de una columna que conservan sus renglones siempre.
        /// </summary>
        private static TablaDepurable Hija(string tabla, string fecha, int orden,
                                           string pk = null,
                                           (string tabla, string col)[] conservaSi = null,
                                           (string tabla, string colOrigen, string colFinal)?
                                               seVaCon = null,
                                           (string col, IReadOnlyList<string> valores)?
                                               conservaSiempre = null)
            => new TablaDepurable(tabla, fecha, orden, null, null, null, pk, conservaSi,
                seVaCon, conservaSiempre);

        /// <summary>Hija sin fecha propia: se acota por su padre.</summary>
        private static TablaDepurable Hija(string tabla, int orden, string padre, string fk,
                                           string pkPadre)
            => new TablaDepurable(tabla, null, orden, padre, fk, pkPadre, null, null,
                null, null);

        /// <summary>
        /// Matching ignores case, and an unknown key returns null.
        /// </summary>
        public static ModuloDepuracion Modulo(string clave)
            => Modulos.FirstOrDefault(m => string.Equals(m.Clave, clave,
                StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Case is ignored so that table names spelled with different capitals still count as
        /// catalogue tables.
        /// </summary>
        public static bool EsCatalogo(string tabla)
            => Catalogos.Any(c => string.Equals(c, tabla, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Construye el plan de borrado de los módulos indicados, en orden de dependencia Y los
        /// valores que hay que leer antes de borrar.
        ///
        /// Lo que cada paso LEE lo calcula esta misma función, caminando las mismas
        /// condiciones que el WHERE.
        /// </summary>
        /// <param name="modo">CierrePorFecha o Reiniciar.</param>
        /// <param name="modulosClaves">Claves de los módulos a ejecutar.</param>
        /// <param name="paramFecha">
        /// Nombre del parámetro SQL con la fecha de corte, p. ej. «@corte»; se compara con «&lt;».
        /// </param>
        /// <param name="tablaExiste">
        /// Tablas que existen en esta base. Es opcional; sin ella se asume que existen todas.
        /// </param>
        public static List<PasoBorrado> ConstruirPlan(ModoDepuracion modo,
                                                      IEnumerable<string> modulosClaves,
                                                      string paramFecha = "@corte",
                                                      Func<string, bool> tablaExiste = null)
        {
            // A null predicate means every table is assumed to exist, which is the same assumption
            // Validar makes.
            tablaExiste = tablaExiste ?? (_ => true);
            // Null keys give an empty plan. The comparison ignores case, so "Ventas" selects the
            // "ventas" module.
            var claves = new HashSet<string>(modulosClaves ?? Enumerable.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);

            var plan = new List<PasoBorrado>();
            var vistas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in Modulos)
            {
                // Modules are visited in their declared order, not in the order of the keys passed
                // in, and unknown keys are ignored.
                if (!claves.Contains(m.Clave)) continue;
                foreach (var t in m.Tablas)
                {
                    // A table that appears in several selected modules is planned only once, with
                    // the condition of the first module in Modulos order. Validar rule 2 keeps the
                    // catalogue from relying on this.
                    if (!vistas.Add(t.Tabla)) continue; // ya entró por otro módulo
                    var cols = new List<(string, string)>();
                    // Columns are computed by walking the same branches as ConstruirWhere,
                    // including occupants, «se va con» and parents. If one of the two walks
                    // changes without the other, the list of columns read no longer matches the
                    // SQL.
                    ColumnasQueLee(modo, m, t, cols, tablaExiste);
                    plan.Add(new PasoBorrado(t.Tabla,
                        ConstruirWhere(modo, m, t, paramFecha, tablaExiste), t.Orden,
                        cols.Distinct().ToList()));
                }
            }
            // Steps run in ascending Orden, so children with lower numbers are deleted before
            // their parents. Ties are sorted by table name, which makes the plan identical across
            // calls.
            return plan.OrderBy(p => p.Orden).ThenBy(p => p.Tabla, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Columnas que el plan LEE cuando borra <paramref name="t"/>: la columna de los
        /// renglones que se conservan siempre y, fuera del reinicio, la fecha, las ocupantes
        /// con la llave, la relación «se va con» y la relación con el padre, recorriendo
        /// recursivamente la tabla de destino o el padre.
        /// </summary>
        private static void ColumnasQueLee(ModoDepuracion modo, ModuloDepuracion m,
            TablaDepurable t, List<(string tabla, string col)> acc, Func<string, bool> existe)
        {
            // This column is read in both modes, because the preservation clause survives a reset.
            if (t.ConservaSiempre != null)
            {
                var (col, _) = t.ConservaSiempre.Value;
                acc.Add((t.Tabla, col));
            }
            // In a reset the WHERE has no date, occupant or parent part, so only the column of the
            // preserved values is read.
            if (modo == ModoDepuracion.Reiniciar) return;

            if (t.ColFecha != null)
            {
                acc.Add((t.Tabla, t.ColFecha));
                foreach (var (tabla, col) in Ocupantes(t, existe))
                {
                    acc.Add((tabla, col));
                    // The table's key is added once for each occupant. The duplicates disappear in
                    // the Distinct call of ConstruirPlan, so this list never shows repeated pairs
                    // to callers.
                    acc.Add((t.Tabla, t.Pk));
                }
                var dest = SeVaConEn(m, t, existe);
                if (dest != null)
                {
                    // Both sides of the IN and of the correlation are recorded: the origin column
                    // in this table and the key column in the destination. The walk then continues
                    // through the destination, because its WHERE is embedded here.
                    var (_, colOrigen, colFinal) = t.SeVaCon.Value;
                    acc.Add((t.Tabla, colOrigen));
                    acc.Add((dest.Tabla, colFinal));
                    ColumnasQueLee(modo, m, dest, acc, existe);
                }
                // A table with its own date never uses its parent fields, mirroring
                // ConstruirWhereSinConservar.
                return;
            }
            if (t.Padre != null && t.Fk != null && t.PkPadre != null)
            {
                var padre = m.Tablas.FirstOrDefault(x => string.Equals(x.Tabla, t.Padre,
                    StringComparison.OrdinalIgnoreCase));
                // The parameter name passed here does not matter: the result is only compared with
                // "1=0" to learn whether the parent can be bounded at all. If the parent is never
                // deleted, the child's columns are not read either, which matches the WHERE built
                // for the child.
                if (padre != null && ConstruirWhere(modo, m, padre, "@corte", existe) != "1=0")
                {
                    acc.Add((t.Tabla, t.Fk));
                    acc.Add((t.Padre, t.PkPadre));
                    ColumnasQueLee(modo, m, padre, acc, existe);
                }
                // si el padre nunca se borra, su hija tampoco
            }
        }

        /// <summary>Las ocupantes que EXISTEN en esta base, si la tabla declara su llave.</summary>
        private static IEnumerable<(string tabla, string col)> Ocupantes(TablaDepurable t,
            Func<string, bool> existe)
            => t.Pk == null
                ? Enumerable.Empty<(string, string)>()
                : t.ConservaSiLaOcupa.Where(o => existe(o.Item1));

        /// <summary>
        /// La tabla con la que <paramref name="t"/> se va, siempre que exista en esta base,
        /// esté en el mismo módulo y no se vaya a su vez con otra; null en otro caso.
        /// </summary>
        private static TablaDepurable SeVaConEn(ModuloDepuracion m, TablaDepurable t,
            Func<string, bool> existe)
        {
            // The destination must exist in this database; otherwise the SQL would reference a
            // missing table. Skipping the relation leaves only the date bound in place.
            if (t.SeVaCon == null || !existe(t.SeVaCon.Value.Item1)) return null;
            var destino = t.SeVaCon.Value.Item1;
            // La de destino no tiene la suya: «se va con» no se encadena.
            return m.Tablas.FirstOrDefault(x => x.SeVaCon == null
                && string.Equals(x.Tabla, destino, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Condición de conservación de renglones: el renglón se borra solo si su columna NO
        /// está entre los valores que se conservan.
        /// </summary>
        private static string Conserva((string col, IReadOnlyList<string> valores) conserva)
        {
            // NOT IN descarta la fila cuando la columna guarda NULL; ISNULL la deja pasar.
            var lista = string.Join(", ", conserva.valores.Select(v => "N'" + v.Replace("'", "''") + "'"));
            // A NULL in the column becomes N'' before the comparison. NOT IN then yields true and
            // the row stays deletable instead of being silently excluded by a NULL comparison.
            // Each value has its single quotes doubled, so a value such as O'X becomes N'O''X'.
            return $"ISNULL([{conserva.col}], N'') NOT IN ({lista})";
        }

        /// <summary>
        /// Condición de borrado de una tabla en un módulo: la de su fecha o su padre, más la
        /// conservación de renglones cuando la tabla la declara.
        /// </summary>
        private static string ConstruirWhere(ModoDepuracion modo, ModuloDepuracion m,
                                              TablaDepurable t, string paramFecha,
                                              Func<string, bool> existe)
        {
            var porTabla = ConstruirWhereSinConservar(modo, m, t, paramFecha, existe);
            if (t.ConservaSiempre == null) return porTabla;
            var conserva = Conserva(t.ConservaSiempre.Value);
            // The 1=0 check must come before the preservation clause. Otherwise a table that is
            // never deleted would gain a condition that deletes everything outside the preserved
            // values.
            if (porTabla == "1=0") return porTabla;               // ya nada que borrar
            // In a reset the date bound disappears, but rows whose column holds a preserved value
            // still survive. For example, ROL_BAJA rows in BitacoraAutorizaciones are kept even in
            // a full reset.
            if (porTabla == "1=1") return conserva;               // el reinicio también conserva
            // The «se va con» condition is an OR. AND binds tighter in SQL, so without the
            // parentheses the preserved values would only restrict the second branch. The OR
            // branch would then delete rows that should be kept.
            return (porTabla.Contains(" OR ", StringComparison.Ordinal) ? "(" + porTabla + ")"
                                                                        : porTabla)
                + " AND " + conserva;
        }

        private static string ConstruirWhereSinConservar(ModoDepuracion modo, ModuloDepuracion m,
                                              TablaDepurable t, string paramFecha,
                                              Func<string, bool> existe)
        {
            // This check comes first, so in a reset every table, child or not, gets 1=1 before any
            // date, occupant or parent is looked at. ConstruirWhere then adds only the
            // preservation clause.
            if (modo == ModoDepuracion.Reiniciar) return "1=1"; // reinicio completo: toda

            if (t.ColFecha != null)
            {
                // The comparison is strict, so rows dated exactly at the cut-off are kept. With
                // «@corte», Ventas gets "[Fecha] < @corte" and then one NOT EXISTS clause for each
                // occupant that exists.
                var cond = "[" + t.ColFecha + "] < " + paramFecha;
                int i = 0;
                // Each occupant gets its own alias, ocupa0, ocupa1 and so on, so the subqueries do
                // not shadow each other. The outer table is referenced without brackets, which is
                // why Validar rule 7 demands a name made only of letters, digits and '_' that does
                // not start with a digit.
                foreach (var (tabla, col) in Ocupantes(t, existe))
                {
                    // La ocupante se correlaciona con la llave de la tabla.
                    cond += $" AND NOT EXISTS (SELECT 1 FROM dbo.[{tabla}] ocupa{i} " +
                            $"WHERE ocupa{i}.[{col}] = {t.Tabla}.[{t.Pk}])";
                    i++;
                }
                // A null here means the destination table is missing or chains to another table.
                // In that case the condition stays date-only, and nothing is deleted because of
                // another table.
                var dest = SeVaConEn(m, t, existe);
                if (dest != null)
                {
                    var (tablaDestino, colOrigen, colFinal) = t.SeVaCon.Value;
                    // The destination's WHERE is rebuilt recursively and already includes its own
                    // preservation clause. The origin row is therefore deleted exactly when its
                    // destination row is deleted, or when that destination row no longer exists.
                    // Rows whose origin column is NULL only follow the date branch.
                    var destino = ConstruirWhere(modo, m, dest, paramFecha, existe);
                    // También se borra si su destino se borra o ya no existe.
                    cond = $"({cond}) OR ([{colOrigen}] IS NOT NULL AND " +
                           $"([{colOrigen}] IN (SELECT [{colFinal}] FROM dbo.[{tablaDestino}] " +
                           $"WHERE {destino}) OR NOT EXISTS (SELECT 1 FROM dbo.[{tablaDestino}] seva " +
                           $"WHERE seva.[{colFinal}] = {t.Tabla}.[{colOrigen}])))";
                }
                return cond;
            }
            if (t.Padre != null && t.Fk != null && t.PkPadre != null)
            {
                var padre = m.Tablas.FirstOrDefault(x =>
                    string.Equals(x.Tabla, t.Padre, StringComparison.OrdinalIgnoreCase));
                if (padre != null)
                {
                    // The parent's full condition is nested inside the child's. For example,
                    // FacturasVentasDetalle becomes "[IdVenta] IN (SELECT [IdVenta] FROM
                    // dbo.[Ventas] WHERE [Fecha] < @corte AND NOT EXISTS ...)", so a child row
                    // goes only when its sale goes.
                    var wPadre = ConstruirWhere(modo, m, padre, paramFecha, existe);
                    if (wPadre != "1=0")
                        return $"[{t.Fk}] IN (SELECT [{t.PkPadre}] FROM dbo.[{t.Padre}] WHERE {wPadre})";
                }
            }
            // A table with no date and no resolvable parent is never deleted. Validar rule 4
            // reports it, so this value should only appear for a catalogue that fails validation.
            return "1=0"; // no acotable: nunca se borra sola
        }

        /// <summary>
        /// Validación del catálogo, pensada para un test y para el arranque.
        /// Devuelve los problemas encontrados; lista vacía = catálogo sano.
        /// </summary>
        public static List<string> Validar()
        {
            var errores = new List<string>();
            // Every table is assumed to exist, so the checks judge the whole catalogue and not the
            // tables of one particular database.
            Func<string, bool> existe = _ => true;

            // All names are collected across modules so that rule 2 can find any table declared
            // more than once.
            var todas = Modulos.SelectMany(m => m.Tablas.Select(t => t.Tabla)).ToList();

            // 1. Un catálogo nunca se declara borrable.
            foreach (var m in Modulos)
                foreach (var t in m.Tablas)
                    if (EsCatalogo(t.Tabla))
                        errores.Add($"El catálogo '{t.Tabla}' aparece como borrable en el módulo '{m.Clave}'.");

            // 2. Ninguna tabla entra en dos módulos (si no, se ejecuta dos veces).
            foreach (var dup in todas.GroupBy(x => x, StringComparer.OrdinalIgnoreCase)
                                     .Where(g => g.Count() > 1).Select(g => g.Key))
                errores.Add($"La tabla '{dup}' está en más de un módulo (debe estar en uno solo).");

            // 3. Las hijas se borran antes que su padre; el padre está en el mismo módulo.
            foreach (var m in Modulos)
            {
                // Only tables bounded through a parent are checked. The parent must sit in the
                // same module because ConstruirWhere looks for it only there.
                foreach (var t in m.Tablas.Where(x => x.EsHija))
                {
                    var padre = m.Tablas.FirstOrDefault(x => string.Equals(x.Tabla, t.Padre,
                        StringComparison.OrdinalIgnoreCase));
                    if (padre == null)
                    {
                        errores.Add($"'{t.Tabla}' referencia padre '{t.Padre}' que no está en el módulo '{m.Clave}'.");
                        continue;
                    }
                    // An equal Orden passes this check. The plan then breaks the tie by name, so a
                    // child with the same number as its parent may run after it.
                    if (t.Orden > padre.Orden)
                        errores.Add($"'{t.Tabla}' (orden {t.Orden}) debe borrarse ANTES que su padre " +
                                    $"'{padre.Tabla}' (orden {padre.Orden}).");
                }
            }

            // 4. Toda tabla de un módulo es acotable por fecha (directa o por su padre).
            foreach (var m in Modulos)
                foreach (var t in m.Tablas)
                    if (ConstruirWhere(ModoDepuracion.CierrePorFecha, m, t, "@corte", existe) == "1=0")
                        errores.Add($"'{t.Tabla}' (módulo '{m.Clave}') no es acotable por fecha " +
                                    $"(no llega a una tabla con fecha).");

            // 5. No hay módulos vacíos.
            foreach (var m in Modulos.Where(m => m.Tablas.Count == 0))
                errores.Add("El módulo '" + m.Clave + "' no tiene tablas.");

            // 6. El CFDI está entre los módulos protegidos.
            if (!Modulos.Any(m => m.Fiscal))
                errores.Add("No hay ningún módulo marcado como Fiscal (CFDI protegido).");

            // 7. «Se conserva si la ocupan» exige fecha propia, llave, un nombre usable como
            // correlación y ocupantes del mismo módulo.
            foreach (var m in Modulos)
            {
                foreach (var t in m.Tablas.Where(x => x.ConservaSiLaOcupa.Count > 0))
                {
                    // NOT EXISTS correlates on the table's key, and occupants only apply under the
                    // date branch. Without either one, the declaration would be silently ignored.
                    if (t.ColFecha == null || string.IsNullOrWhiteSpace(t.Pk))
                        errores.Add("'" + t.Tabla + "' se conserva si la ocupan, pero " +
                                    "no tiene fecha propia o no declara su llave.");
                    // La tabla se usa sin corchetes como correlación.
                    if (t.Tabla.Any(ch => !(char.IsLetterOrDigit(ch) || ch == '_'))
                        || char.IsDigit(t.Tabla[0]))
                        errores.Add("'" + t.Tabla + "' se conserva si la ocupan y su nombre " +
                                    "no se puede usar como correlación sin corchetes.");
                    // In a reset the occupants would keep their rows while the occupied table is
                    // wiped. Keeping them in the same module means both are deleted together.
                    foreach (var (tabla, _) in t.ConservaSiLaOcupa)
                        if (!m.Tablas.Any(x => string.Equals(x.Tabla, tabla,
                            StringComparison.OrdinalIgnoreCase)))
                            errores.Add($"'{tabla}' conserva '{t.Tabla}' pero no está en el " +
                                        $"módulo '{m.Clave}': al reiniciar no se borraría.");
                }
            }
            // 7b. «Se va con» encadenado, fuera del módulo o en orden equivocado.
            foreach (var m in Modulos)
                foreach (var t in m.Tablas.Where(x => x.SeVaCon != null))
                {
                    var (destino, _, _) = t.SeVaCon.Value;
                    // «Se va con» is only applied in the date branch, so a table without its own
                    // date would ignore it.
                    if (t.ColFecha == null)
                        errores.Add($"'{t.Tabla}' se va con '{destino}' pero no tiene " +
                                    "fecha propia.");
                    if (t.Tabla.Any(ch => !(char.IsLetterOrDigit(ch) || ch == '_'))
                        || char.IsDigit(t.Tabla[0]))
                        errores.Add($"'{t.Tabla}' se va con '{destino}' y su nombre " +
                                    "no se puede usar como correlación sin corchetes.");
                    // SeVaConEn looks for the destination only inside the module, so a destination
                    // elsewhere would never be applied.
                    var dest = m.Tablas.FirstOrDefault(x => string.Equals(x.Tabla, destino,
                        StringComparison.OrdinalIgnoreCase));
                    if (dest == null)
                    {
                        errores.Add($"'{t.Tabla}' se va con '{destino}', que no está en el " +
                                    $"módulo '{m.Clave}'.");
                        continue;
                    }
                    // The destination must be deleted strictly earlier. Otherwise its rows would
                    // vanish first and the NOT EXISTS branch would decide instead of the
                    // destination's own condition.
                    if (dest.Orden >= t.Orden)
                        errores.Add($"'{t.Tabla}' (orden {t.Orden}) se va con '{destino}' " +
                                    $"(orden {dest.Orden}): aquella tiene que borrarse ANTES.");
                    // SeVaConEn returns null when the destination has its own «se va con», so a
                    // chain would silently drop the relation.
                    if (dest.SeVaCon != null)
                        errores.Add("'" + destino + "' se va a su vez con otra tabla: " +
                                    "«se va con» no se encadena.");
                }

            // 8. «Conserva renglones siempre» exige fecha propia, una columna y valores
            // válidos, y que ninguna hija cuelgue de la tabla: al reiniciar se borraría entera.
            foreach (var m in Modulos)
            {
                foreach (var t in m.Tablas.Where(x => x.ConservaSiempre != null))
                {
                    var (col, valores) = t.ConservaSiempre.Value;
                    // The preservation clause is paired with a date condition; a table without a
                    // date and without a resolvable parent is never deleted anyway.
                    if (t.ColFecha == null)
                        errores.Add($"'{t.Tabla}' conserva renglones siempre pero no " +
                                    "tiene fecha propia.");
                    // El WHERE escribe la columna entre corchetes: solo letras, dígitos y '_'.
                    if (string.IsNullOrWhiteSpace(col)
                        || col.Any(ch => !(char.IsLetterOrDigit(ch) || ch == '_')))
                        errores.Add($"'{t.Tabla}' conserva renglones por una columna que " +
                                    $"no se puede escribir entre corchetes: '{col}'.");
                    // An empty list would produce "NOT IN ()", which is not valid SQL.
                    if (valores == null || valores.Count == 0
                        || valores.Any(string.IsNullOrWhiteSpace))
                        errores.Add($"'{t.Tabla}' conserva renglones siempre pero no dice " +
                                    "cuáles (sin valores).");
                    // A child's reset condition is 1=1 and does not look at its parent. Its rows
                    // would therefore all be deleted while the parent keeps its preserved rows.
                    foreach (var h in m.Tablas.Where(x => string.Equals(x.Padre, t.Tabla,
                        StringComparison.OrdinalIgnoreCase)))
                        errores.Add($"'{h.Tabla}' cuelga de '{t.Tabla}', que conserva " +
                                    "renglones siempre: al reiniciar se borraría entera.");
                }
            }

            // An empty list means every rule above passed.
            return errores;
        }
    }
}
