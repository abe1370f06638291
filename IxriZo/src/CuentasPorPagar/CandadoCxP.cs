using Microsoft.Data.SqlClient;
using IxriZo.Core.Compras;
using IxriZo.Consultas;
using System.Collections.Generic;

namespace IxriZo.CuentasPorPagar
{
    /// <summary>
    /// El candado de franquicia de las cuentas por pagar.
    /// La capa de acceso lo lee de la sucursal de sesion (ReporteFiltros.HayCandadoDeFranquicia) y
    /// arma, para cada fuente de CxP, la expresion de su columna IdTienda y el predicado de tienda.
    /// Una fuente cuya columna no existe en la BD queda sin renglones mientras el candado aplique.
    /// </summary>
    public sealed class CandadoCxP
    {
        /// <summary>El candado no aplica: la sucursal de sesion es la Matriz.</summary>
        public static readonly CandadoCxP SinRestriccion = new(false, "", new Dictionary<string, string>());

        // El candado de cada columna que la capa de acceso puede usar, ya armado con ReporteFiltros:
        // se arma una vez por sucursal y no una vez por corrida.
        private readonly string _compra;
        private readonly string _gasto;
        private readonly IReadOnlyDictionary<string, string> _porExpresion;

        /// <summary>
        /// El candado aplica en esta sesion. Lo usa la capa de acceso para no revisar la base cuando
        /// no hay nada que resolver.
        /// </summary>
        public bool Restringido { get; }

        private CandadoCxP(bool restringido, string compra, IReadOnlyDictionary<string, string> porExpresion, string gasto = "")
        {
            Restringido = restringido;
            _compra = compra;
            _gasto = gasto;
            _porExpresion = porExpresion;
        }

        /// <summary>El candado de la sucursal de sesion, o <see cref="SinRestriccion"/> en Matriz.</summary>
        public static CandadoCxP Armar()
        {
            if (!ReporteFiltros.HayCandadoDeFranquicia())
            {
                // Se preguntan antes de armar nada: la matriz regresa al instante, sin tocar la base.
                return SinRestriccion;
            }

            // El candado de cada expresion que la capa de acceso puede usar. Los alias son
            // constantes, no entrada del usuario.
            Dictionary<string, string> porExpresion = new Dictionary<string, string>();
            // Building every predicate here means Resolver only looks up strings and never calls
            // ReporteFiltros per query.
            foreach (string expresion in ExpresionesPosibles())
            {
                // Una expresion repetida se arma una sola vez.
                if (!porExpresion.ContainsKey(expresion)) porExpresion[expresion] = grl(expresion);
            }

            // The purchase and expense predicates use fixed aliases c and g; the queries that
            // append Compras and Gastos must use these aliases.
            return new CandadoCxP(true, grl("c.IdTienda"), porExpresion, grl("g.IdTienda"));
        }

        /// <summary>
        /// Todas las expresiones de tienda que la capa de acceso puede pedir: la del registro y la
        /// del renglon del libro, para cada juego de columnas posible.
        /// </summary>
        private static IEnumerable<string> ExpresionesPosibles()
        {
            // Covers every combination of the five flags (2^5 = 32 row expressions plus 4 record
            // ones); null results are skipped, and repeats collapse in the dictionary in Armar.
            foreach (bool propia in new[] { true, false })
            {
                foreach (bool deCompra in new[] { true, false })
                {
                    // The record expression depends only on propia and deCompra, so it is built
                    // outside the inner loops.
                    string propio = CandadoCuentasPagar.ExpresionTiendaRegistro(propia, deCompra, "mp");
                    if (propio != null) yield return propio;

                    foreach (bool liga in new[] { true, false })
                    {
                        foreach (bool apl in new[] { true, false })
                        {
                            foreach (bool lEnt in new[] { true, false })
                            {
                                string lib = CandadoCuentasPagar.ExpresionTiendaRenglon(propia, deCompra, "mp", liga, apl, lEnt);
                                if (lib != null) yield return lib;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>Las clausulas de SQL de una consulta de CxP, ya resueltas contra la BD.</summary>
        public ClausulasCxP Resolver(SqlConnection cnn)
        {
            // Without the lock no catalog is checked and the clauses add nothing.
            if (!Restringido) return ClausulasCxP.SinRestriccion;

            bool tieneCompras = ReporteFiltros.ColExiste(cnn, "Compras", "IdTienda");
            // Each flag is false when its columns are missing, so the expression falls back to the
            // means that do exist.
            var (tiendas, propias, deCompra, tieneRef, tieneApl, polizaProv) = ColumnasTiendaLibro(cnn);
            // The view clause also needs the view to still read MovimientosProveedores; with
            // tiendas false the dependency query is skipped.
            bool tieneLibro = tiendas && VistaLeeLibro(cnn);

            // Compras are tied to the store only when Compras.IdTienda exists; otherwise the null
            // makes Compras return " AND 1=0", so no purchase passes while the lock applies.
            string compras = tieneCompras ? _compra : null;
            // The lookup uses the same flags as ExpresionesPosibles, so the expression built here
            // is among the precomputed keys; an expression not built there gives null, and Libro
            // then blocks every row.
            string libro = tiendas ? CandadoDe(CandadoCuentasPagar.ExpresionTiendaRenglon(propias, deCompra, "mp", tieneRef, tieneApl, polizaProv)) : null;
            string registro = tiendas ? CandadoDe(CandadoCuentasPagar.ExpresionTiendaRegistro(propias, deCompra, "mp")) : null;
            // Without Gastos.IdTienda no expense can be tied to a store, so Gastos returns " AND
            // 1=0".
            string gastos = ReporteFiltros.ColExiste(cnn, "Gastos", "IdTienda") ? _gasto : null;

            return new ClausulasCxP(true, compras, libro, tieneLibro, registro, gastos);
        }

        /// <summary>El candado ya armado para la expresion, o null si no hay.</summary>
        private string CandadoDe(string expresion)
            => expresion != null && _porExpresion.TryGetValue(expresion, out string predicado) ? predicado : null;

        /// <summary>
        /// Si el libro de compras puede acotarse por la sucursal: que su tabla exista y alguna forma
        /// de sacar la tienda de cada movimiento.
        /// </summary>
        /// <returns>
        /// Si la tabla del libro existe, si el libro tiene su IdTienda, si la compra de la que sale
        /// cada entrada tiene su tienda, si la entrada se liga a un IdPagoProveedor, si ese pago trae
        /// sus aplicaciones y si el movimiento trae su Concepto. Cada medio solo se prende si sus
        /// columnas existen.
        /// </returns>
        public static (bool tiendas, bool propias, bool deCompra, bool tieneRef, bool tieneApl, bool polizaProv) ColumnasTiendaLibro(SqlConnection cnn)
        {
            bool tiendas = ReporteFiltros.TablaExiste(cnn, "MovimientosProveedores");
            bool propias = tiendas && ReporteFiltros.ColExiste(cnn, "MovimientosProveedores", "IdTienda");
            // Reaching the store through the purchase needs both ends of the join:
            // Compras.IdTienda and MovimientosProveedores.IdCompra.
            bool deCompra = tiendas && ReporteFiltros.ColExiste(cnn, "Compras", "IdTienda")
                                    && ReporteFiltros.ColExiste(cnn, "MovimientosProveedores", "IdCompra");
            bool tieneRef = tiendas && ReporteFiltros.ColExiste(cnn, "MovimientosProveedores", "IdPagoProveedor");

            // The applications table takes part only when IdPagoProveedor exists on the ledger and
            // all four columns exist here; one missing column turns the whole path off.
            bool tieneApl = tieneRef && ReporteFiltros.TablaExiste(cnn, "PagosProveedoresAplicaciones")
                         && ReporteFiltros.ColExiste(cnn, "PagosProveedoresAplicaciones", "IdPagoProveedor")
                         && ReporteFiltros.ColExiste(cnn, "PagosProveedoresAplicaciones", "IdDocumento")
                         && ReporteFiltros.ColExiste(cnn, "PagosProveedoresAplicaciones", "TipoDocumento")
                         && ReporteFiltros.ColExiste(cnn, "PagosProveedoresAplicaciones", "ImporteAplicado");

            bool polizaProv = tiendas && ReporteFiltros.ColExiste(cnn, "MovimientosProveedores", "Concepto");

            return (tiendas, propias, deCompra, tieneRef, tieneApl, polizaProv);
        }

        /// <summary>
        /// La expresion de tienda del libro para una consulta con alias, o null si no existe la tabla
        /// del libro. Con el mismo juego de columnas que el candado, asi el de una busqueda
        /// corresponde al del cuadro.
        /// </summary>
        public static string ExpresionTiendaLibro(SqlConnection cnn, string aliasLibro)
        {
            var (tiendas, propias, deCompra, tieneRef, tieneApl, polizaProv) = ColumnasTiendaLibro(cnn);
            // Uses the same ColumnasTiendaLibro flags as Resolver, so a search with another alias
            // filters the same way as the lock.
            return tiendas ? CandadoCuentasPagar.ExpresionTiendaRenglon(propias, deCompra, aliasLibro, tieneRef, tieneApl, polizaProv) : null;
        }

        /// <summary>
        /// Si VW_MovimientosProveedor sigue leyendo la tabla base (dependencia real de la vista,
        /// no una cadena).
        /// </summary>
        private static bool VistaLeeLibro(SqlConnection cnn)
        {
            const string sql = @"
                SELECT CASE WHEN EXISTS (
                    SELECT 1 FROM sys.sql_expression_dependencies d
                    WHERE d.referencing_id = OBJECT_ID(N'dbo.VW_MovimientosProveedor')
                      AND d.referenced_entity_name = N'MovimientosProveedores') THEN 1 ELSE 0 END";
            // The query takes no parameters; the object names are constants.
            using var cmd = new SqlCommand(sql, cnn);
            // A null scalar counts as 0, so a missing view is treated as not reading the table.
            return System.Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// Every predicate passes through NoVacio; the constructor and the Resolver lookups rely on
        /// non-empty strings.
        /// </summary>
        internal static string grl(string columna) => CandadoCuentasPagar.NoVacio(
            ReporteFiltros.CandadoFranquicia(columna));
    }

    /// <summary>
    /// Las clausulas de SQL del candado, ya resueltas. Cada propiedad trae su " AND ..." para
    /// pegarse al predicado de su consulta, o vacio cuando el candado no aplica.
    /// </summary>
    public sealed class ClausulasCxP
    {
        /// <summary>Sin candado: no agregan nada a ninguna consulta.</summary>
        public static readonly ClausulasCxP SinRestriccion = new(false, null, null, false, null, null);

        // La clausula de cada consulta, ya armada por CandadoCxP.Resolver; null cuando no hay de
        // donde sacar su tienda.
        private readonly string _compra;
        private readonly string _libro;
        private readonly string _registro;
        private readonly string _gasto;
        private readonly bool _vistaLeeLibro;

        public ClausulasCxP(bool restringido, string compra, string libro, bool vistaLeeLibro,
                            string registro = null, string gasto = null)
        {
            _gasto = gasto;
            Restringido = restringido;
            _compra = compra;
            _libro = libro;
            _registro = registro;
            _vistaLeeLibro = vistaLeeLibro;
        }

        /// <summary>El candado aplica: la capa de acceso rellena las clausulas de la sesion.</summary>
        public bool Restringido { get; }

        /// <summary>Clausula de las compras.</summary>
        public string Compras => Restringido ? _compra ?? " AND 1=0" : string.Empty;

        /// <summary>Clausula de los gastos.</summary>
        public string Gastos => Restringido ? _gasto ?? " AND 1=0" : string.Empty;

        /// <summary>
        /// Clausula del libro por renglon. Cuando no hay de donde sacar la tienda, la clausula no
        /// deja pasar ningun renglon.
        /// </summary>
        public string Libro => Restringido ? _libro ?? " AND 1=0" : string.Empty;

        /// <summary>Clausula del libro por registro.</summary>
        public string LibroRegistro => Restringido ? _registro ?? " AND 1=0" : string.Empty;

        /// <summary>Alias de MovimientosProveedores en la consulta, "" cuando no aplica candado.</summary>
        public string AliasLibro => Restringido ? " mp" : string.Empty;

        /// <summary>
        /// La clausula del renglon del libro para una consulta que lee la vista con el alias
        /// <paramref name="aliasVista"/>.
        /// </summary>
        public string RenglonVista(string aliasVista)
            => CandadoCuentasPagar.RenglonDeVista(Restringido, aliasVista, _libro, _vistaLeeLibro);

        /// <summary>
        /// EXISTS(...) por la columna <paramref name="colProveedor"/>: compras del proveedor, o libro,
        /// con el candado.
        /// </summary>
        public string ProveedoresConMovimiento(string colProveedor)
            => CandadoCuentasPagar.ProveedoresConMovimiento(Restringido, colProveedor, _compra, _libro);
    }
}
