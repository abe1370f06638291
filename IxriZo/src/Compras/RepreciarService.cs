using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Compras;
using IxriZo.Helpers;

namespace IxriZo.Compras
{
    /// <summary>Un renglón de la tabla, con todo para mostrarlo y aplicarlo.</summary>
    public sealed class RenglonRepreciar
    {
        public int    IdArticulo { get; set; }
        public string Clave      { get; set; } = string.Empty;
        public string Descripcion { get; set; } = string.Empty;
        public int    IdLista    { get; set; }
        public int    Nivel      { get; set; }
        public string Lista      { get; set; } = string.Empty;
        public decimal CostoAnterior { get; set; }
        public decimal CostoNuevo    { get; set; }
        public decimal PrecioVigente { get; set; }

        /// <summary>La compuesta viene sacada de los componentes, no de lo pagado. Es otra historia.</summary>
        public bool PorReceta { get; set; }

        /// <summary>
        /// Propuesta is a value returned by RepreciarPorCompra.Calcular, set once per row while
        /// planning.
        /// </summary>
        public PropuestaPrecio Propuesta { get; set; }
        public bool Aplicar { get; set; }

        /// <summary>Si lo teclea el usuario, manda sobre la propuesta.</summary>
        public decimal? PrecioManual { get; set; }

        /// <summary>
        /// Lo que se usa al plantear y al aplicar: si la tecleó, lo escrito; si no, lo propuesto.
        /// Por eso solo se toca este punto y todo lo demás reacciona solo.
        /// </summary>
        public decimal PrecioAAplicar => PrecioManual ?? (Propuesta.HayQueProponer ? Propuesta.PrecioPropuesto : 0m);

        /// <summary>
        /// El margen que saldría con el precio a aplicar no cabe en la columna de precios.
        /// </summary>
        public bool MargenNoCabe =>
            CostoNuevo > 0 && PrecioAAplicar > 0
            && !MargenBase.CabeEnPrecios(RepreciarPorCompra.Margen(PrecioAAplicar, CostoNuevo));

        /// <summary>Distinto a lo que ya tiene. Sin precio capturado no es "cambio", es falta.</summary>
        public bool HayCambio =>
            PrecioAAplicar > 0 && Math.Round(PrecioAAplicar, 2, MidpointRounding.AwayFromZero)
                               != Math.Round(PrecioVigente, 2, MidpointRounding.AwayFromZero);

        /// <summary>Si los precios se muestran con impuestos.</summary>
        public bool MostrarConImpuestos { get; set; } = true;

        public decimal Iva { get; set; }
        public decimal IepsTasa { get; set; }
        public decimal IepsCuota { get; set; }

        public bool PrecioIncluyeImpuesto { get; set; }

        /// <summary>Existencia en el almacén, si se pidió.</summary>
        public decimal? Existencia { get; set; }
        public decimal? MargenAlta { get; set; }

        /// <summary>
        /// Zero or negative prices skip the tax conversion and come back unchanged.
        /// </summary>
        public decimal Neto(decimal precioBase)
            => precioBase <= 0 ? precioBase : Conversion.Neto(precioBase);

        /// <summary>
        /// Convierte entre precio base y neto con los impuestos del artículo.
        /// </summary>
        public ConversionNeto Conversion => ConversionNeto.De(
            MostrarConImpuestos,
            base1 => IxriZo.Articulos.CalculosPrecio.NetoDesdeBase(base1, Iva, IepsTasa, IepsCuota),
            neto  => IxriZo.Articulos.CalculosPrecio.BaseDesdeNeto(neto,  Iva, IepsTasa, IepsCuota));

        /// <summary>Y por cuánto se va a grabar, que depende de cómo lo guarda su dueño hoy.</summary>
        public decimal Guardado(decimal precioBase)
            => IxriZo.Articulos.PrecioGuardado.GuardadoDesdeBase(
                precioBase, PrecioIncluyeImpuesto, Iva, IepsTasa, IepsCuota);
    }

    /// <summary>Busca qué cambiar y vuelve a poner las reglas que ya se usan para guardar.</summary>
    public static class RepreciarService
    {
        /// <param name="movidos">(idArticulo, costoAnterior, costoNuevo) de lo recibido.</param>
        public static List<RenglonRepreciar> Planear(
            IEnumerable<(int IdArticulo, decimal Anterior, decimal Nuevo)> movidos,
            int? idTienda = null, int? idAlmacen = null,
            ISet<int>? porReceta = null)
            => Planear(movidos, out _, idTienda, idAlmacen, porReceta);

        /// <summary>
        /// Igual que Planear, pero avisa si la consulta a la base falló, para no
        /// confundirlo con "no hay nada que repreciar".
        /// </summary>
        public static List<RenglonRepreciar> Planear(
            IEnumerable<(int IdArticulo, decimal Anterior, decimal Nuevo)> movidos,
            out bool falloConsulta, bool incluirSinCambio,
            int? idTienda = null, int? idAlmacen = null,
            ISet<int>? porReceta = null)
            => PlanearCore(movidos, out falloConsulta, incluirSinCambio, idTienda, idAlmacen, porReceta);

        public static List<RenglonRepreciar> Planear(
            IEnumerable<(int IdArticulo, decimal Anterior, decimal Nuevo)> movidos,
            out bool falloConsulta,
            int? idTienda = null, int? idAlmacen = null,
            ISet<int>? porReceta = null)
            => PlanearCore(movidos, out falloConsulta, false, idTienda, idAlmacen, porReceta);

        private static List<RenglonRepreciar> PlanearCore(
            IEnumerable<(int IdArticulo, decimal Anterior, decimal Nuevo)> movidos,
            out bool falloConsulta, bool incluirSinCambio,
            int? idTienda, int? idAlmacen,
            ISet<int>? porReceta)
        {
            falloConsulta = false;
            var res = new List<RenglonRepreciar>();
            try
            {
                // Si entra el mismo artículo dos veces, manda el último.
                var porArt = new Dictionary<int, (decimal anterior, decimal nuevo)>();
                foreach (var m in movidos)
                {
                    // Items with no id or no positive new cost are dropped before any query runs.
                    if (m.IdArticulo <= 0 || m.Nuevo <= 0) continue;
                    if (porArt.TryGetValue(m.IdArticulo, out var pv))
                        porArt[m.IdArticulo] = (pv.anterior, m.Nuevo);
                    else
                        porArt[m.IdArticulo] = (m.Anterior, m.Nuevo);
                }
                // With nothing valid to reprice, no connection is opened and the failure flag
                // stays false.
                if (porArt.Count == 0) return res;

                // El margen con el que se calcula sale del MISMO sitio de siempre.
                decimal margenMin = Ventas.MargenMinimoConfig.MargenMinimoPct;
                Func<decimal, decimal> redondear = IxriZo.Articulos.PreciosRepo.RedondearSegunConfig;

                using var cnn = SqlConnectionFactory.OpenNew("PlanearCore");
                // The price table's column names vary by database; Resolver says which ones exist.
                var esq = Articulos.PreciosRepo.Resolver(cnn);

                // Datos fiscales de cada artículo, para convertir a neto y determinar si el
                // precio guardado ya viene con impuesto.
                var fiscales = IxriZo.Consultas.PrecioNetoSqlHelper.ObtenerFiscalArticulosDetalle(
                    cnn, porArt.Keys);
                bool habilitados = IxriZo.Consultas.PrecioNetoSqlHelper.ImpuestosHabilitados();

                // The id list is built into the SQL text because it holds only formatted ints.
                string ids = string.Join(",", ListaIds(porArt.Keys));   // son ints: no hay nada que inyectar
                string cArt    = esq.ColsArt[0];
                string cLista  = esq.ColsLista[0];
                // Without a level column, every price row is treated as level 1.
                string cNivel  = esq.TieneNivel ? $"ISNULL([{esq.ColNivel}],1)" : "1";
                string cMargen = esq.ColMargen.Length > 0 ? $"p.[{esq.ColMargen}]" : "CAST(NULL AS DECIMAL(9,4))";
                string soloAct = esq.HayActivo ? "AND ISNULL(p.Activo,1) = 1" : "";
                // Empty unless the store has active list assignments, in which case only those
                // lists are read.
                string aLista  = RepreciarAlcance.Clausula(cnn, cLista, idTienda);

                using (var cmd = new SqlCommand($@"
SELECT p.[{cArt}]   AS IdArt,
       p.[{cLista}] AS IdLista,
       {cNivel}     AS Nivel,
       ISNULL(p.Precio,0) AS Precio,
       {cMargen}    AS MargenAlta,
       ISNULL(a.Clave,'')  AS Clave,
       ISNULL(a.Nombre,'') AS Nombre,
       ISNULL(lp.Nombre,'') AS Lista
FROM dbo.Precios p
LEFT JOIN dbo.Articulos a ON a.IdArticulo = p.[{cArt}]
LEFT JOIN dbo.ListasPrecios lp ON lp.IdListaPrecio = p.[{cLista}]
WHERE p.[{cArt}] IN ({ids}) {soloAct} {aLista}", cnn))
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        int idArt = Convert.ToInt32(rd["IdArt"]);
                        // Price rows for items not in the input are skipped.
                        if (!porArt.TryGetValue(idArt, out var cosAgo)) continue;

                        decimal precioGuardado = rd["Precio"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Precio"]);

                        // Sin datos fiscales, todo en cero.
                        fiscales.TryGetValue(idArt, out var fiscal);
                        // An item with no fiscal data gets the default tuple: zero taxes and a
                        // price that does not include tax.
                        var (iva, iepsTasa, iepsCuota, incluyeImpuesto) = fiscal;

                        // Se compara en base, sin importar cómo guarde el precio el artículo.
                        decimal precioBase = IxriZo.Articulos.PrecioGuardado.BaseDeLoGuardado(
                            precioGuardado, incluyeImpuesto,
                            iva, iepsTasa, iepsCuota);

                        // The proposal is computed on the base price, tax-free, so items stored
                        // with and without tax compare alike.
                        var p = RepreciarPorCompra.Calcular(
                            cosAgo.anterior, cosAgo.nuevo, precioBase, margenMin, redondear);

                        // Sin incluirSinCambio solo salen los renglones que hay que cambiar
                        // o a los que les falta precio.
                        if (!incluirSinCambio
                            && p.Veredicto != VeredictoRepreciar.Proponer
                            && p.Veredicto != VeredictoRepreciar.SinMargenPrevio) continue;

                        // One row per item and price list/level; an item on three lists yields
                        // three rows.
                        res.Add(new RenglonRepreciar
                        {
                            IdArticulo = idArt,
                            Clave      = rd["Clave"]?.ToString() ?? string.Empty,
                            Descripcion= rd["Nombre"]?.ToString() ?? string.Empty,
                            IdLista    = rd["IdLista"] == DBNull.Value ? 0 : Convert.ToInt32(rd["IdLista"]),
                            Nivel      = rd["Nivel"] == DBNull.Value ? 1 : Convert.ToInt32(rd["Nivel"]),
                            CostoAnterior = cosAgo.anterior,
                            CostoNuevo    = cosAgo.nuevo,
                            PrecioVigente = precioBase,
                            Lista      = rd["Lista"]?.ToString() ?? string.Empty,
                            PorReceta  = porReceta != null && porReceta.Contains(idArt),
                            Propuesta  = p,
                            Aplicar    = p.HayQueProponer,
                            // Datos fiscales del artículo, para convertir al neto.
                            Iva            = iva,
                            IepsTasa       = iepsTasa,
                            IepsCuota      = iepsCuota,
                            PrecioIncluyeImpuesto = incluyeImpuesto,
                            MostrarConImpuestos   = habilitados,
                            MargenAlta = rd["MargenAlta"] != DBNull.Value ? Convert.ToDecimal(rd["MargenAlta"]) : (decimal?)null
                        });
                    }
                    // The reader is closed before CompletarDatos reuses the same connection for
                    // another command.
                    rd.Close();

                    // Missing stock data does not mark the plan as failed; CompletarDatos logs and
                    // returns on its own.
                    if (res.Count > 0) CompletarDatos(cnn, res, idAlmacen);
                }
            }
            catch (Exception ex)
            {
                // On failure, rows already collected are still returned; callers must check the
                // flag to tell a failure from an empty plan.
                falloConsulta = true;
                AppLogger.Warn("[RepreciarService.Planear] " + ex.Message);
            }
            return res;
        }

        /// <summary>
        /// Por separado, nomás para no abrir la conexión de nuevo: un fallo aquí solo
        /// deja la columna de existencias por llenar, no echa a perder la propuesta.
        /// </summary>
        private static void CompletarDatos(SqlConnection cnn, List<RenglonRepreciar> res, int? idAlmacen)
        {
            var ids = new HashSet<int>();
            foreach (var r in res) ids.Add(r.IdArticulo);

            // With no warehouse given, Existencia stays null instead of being set to 0.
            if (idAlmacen is null || idAlmacen <= 0) return;
            try
            {
                using var cmd = new SqlCommand(
                    "\r\nSELECT IdArticulo, SUM(ISNULL(Existencia,0)) AS Exis\r\nFROM dbo.Existencias\r\nWHERE IdAlmacen = @alm AND IdArticulo IN (" + string.Join(",", ListaIds(ids)) + ")\r\nGROUP BY IdArticulo", cnn);
                cmd.Parameters.AddWithValue("@alm", idAlmacen.Value);

                var exis = new Dictionary<int, decimal>();
                using var r = cmd.ExecuteReader();
                while (r.Read()) exis[Convert.ToInt32(r["IdArticulo"])]
                    = r["Exis"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Exis"]);

                foreach (var rr in res)
                    rr.Existencia = exis.TryGetValue(rr.IdArticulo, out var v) ? v : 0m;
            }
            catch (Exception ex) { AppLogger.Debug("[RepreciarService] existencia: " + ex.Message); }
        }

        // Son ints y nada más, así que no hay inyección que valga: solo se arma la lista.
        private static List<string> ListaIds(IEnumerable<int> ids)
        {
            var l = new List<string>();
            // Invariant culture keeps the ids as plain digits whatever the regional settings.
            foreach (int i in ids) l.Add(i.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return l;
        }

        /// <summary>
        /// Graba los renglones marcados que cambian, con la misma regla con que guarda
        /// cada artículo su precio.
        /// </summary>
        public static int Aplicar(IEnumerable<RenglonRepreciar> renglones)
        {
            int n = 0;
            using var cnn = SqlConnectionFactory.OpenNew("Aplicar");
            var esq = Articulos.PreciosRepo.Resolver(cnn);
            // All rows are written in one transaction: one failed upsert leaves no price changed.
            using var trx = cnn.BeginTransaction();
            try
            {
                foreach (var r in renglones)
                {
                    // Unchecked rows and rows whose price would stay the same are not written and
                    // not counted.
                    if (!r.Aplicar || !r.HayCambio) continue;

                    decimal guardar = r.PrecioAAplicar;

                    // Se marca cuando el margen no cabe en la columna de precios.
                    decimal? margenOrigen = guardar > 0 && r.CostoNuevo > 0
                        ? IxriZo.Core.Compras.RepreciarPorCompra.Margen(guardar, r.CostoNuevo)
                        : (decimal?)null;

                    // The row is still saved when the margin does not fit; it is flagged instead
                    // of rejected.
                    bool aqueado = margenOrigen.HasValue
                        && !IxriZo.Core.Compras.MargenBase.CabeEnPrecios(margenOrigen.Value);

                    IxriZo.Articulos.PreciosRepo.Upsert(
                        cnn, trx, esq, r.IdArticulo, r.IdLista, r.Nivel,
                        r.Guardado(guardar),                          // como lo guarda el artículo
                        IxriZo.Core.Compras.MargenBase.ParaGuardar(margenOrigen),
                        aqueado);
                    n++;
                }
                // The count returned is the number of rows written, and is valid only after this
                // commit succeeds.
                trx.Commit();
            }
            catch
            {
                try { trx.Rollback(); } catch { }
                // The original exception is rethrown after the rollback; a failure in the rollback
                // itself is discarded.
                throw;
            }
            return n;
        }
    }

    /// <summary>Si está prendido, al dar "Guardar" en la orden ofrece repreciar lo que cambió de costo.</summary>
    public static class RepreciarConfig
    {
        public const string ClaveOfrecer    = "COMPRAS_REPRECIA_AL_GUARDAR";
        public const string ClaveCompuestos = "COMPRAS_REPRECIA_COMPUESTOS";
        public const string ClaveSiempre    = "COMPRAS_REPRECIA_SIEMPRE";
        public const string ClaveResumen    = "COMPRAS_PRECIO_RESUMEN";

        /// <summary>
        /// Cached values are read once per process; call Refrescar after changing the settings.
        /// </summary>
        private static bool? _ofrecer, _compuestos, _siempre, _resumen;
        private static readonly object _lock = new();

        public static bool Ofrecer          => Leer(ClaveOfrecer,    ref _ofrecer);
        public static bool IncluyeCompuestos=> Leer(ClaveCompuestos, ref _compuestos);
        /// <summary>
        /// An empty setting reads as false here and in MostrarResumen, but as true for Ofrecer and
        /// IncluyeCompuestos.
        /// </summary>
        public static bool Siempre          => Leer(ClaveSiempre,    ref _siempre, vacioEs: false);

        /// <summary>
        /// Si esta base es de una tienda que siempre trabaja local.
        /// </summary>
        public static bool LoDecideLaCentral => Sincronizacion.SiempreLocalTienda.EstaBaseLoEs();

        /// <summary>
        /// Con qué margen se proponen los precios: el método de utilidad elegido.
        /// </summary>
        public static IxriZo.Core.Compras.BaseMargen BaseMargen
            => IxriZo.Articulos.MetodoUtilidadConfig.Elegido.GetValueOrDefault();

        /// <summary>Si se muestra el resumen de precios.</summary>
        public static bool MostrarResumen   => Leer(ClaveResumen,    ref _resumen, vacioEs: false);

        public static void Refrescar()
        {
            lock (_lock) { _ofrecer = _compuestos = _siempre = _resumen = null; }
        }

        private static bool Leer(string clave, ref bool? cache, bool vacioEs = true)
        {
            lock (_lock)
            {
                if (cache.HasValue) return cache.Value;
                bool v = false;
                try
                {
                    string s = (new Configuracion.ConfigService().Get(clave) ?? string.Empty).Trim();
                    v = s.Length == 0 ? vacioEs
                        : s.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || s == "1"
                          || s.Equals("SI", StringComparison.OrdinalIgnoreCase) || s.Equals("SÍ", StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception ex) { AppLogger.Debug("[RepreciarConfig] " + ex.Message); }
                // A read error is also cached as false, so it is not retried until Refrescar.
                cache = v;
                return v;
            }
        }
    }

    /// <summary>A qué listas les toca el repreciado, según cómo se maneja cada tienda.</summary>
    public static class RepreciarAlcance
    {
        /// <summary>
        /// Si la tienda tiene listas asignadas, solo reprecia las suyas; sin asignaciones
        /// sigue como estaba, con todas las listas.
        /// Devuelve la cláusula AND de la consulta de repreciado (vacía si no aplica).
        /// </summary>
        public static string Clausula(SqlConnection cnn, string colLista, int? idTienda,
                                      SqlTransaction? trx = null)
        {
            if (idTienda is null || idTienda <= 0) return string.Empty;
            try
            {
                using (var chk = new SqlCommand(
                    "SELECT CASE WHEN OBJECT_ID(N'dbo.AsignacionListaTienda','U') IS NULL THEN 0 ELSE 1 END", cnn, trx))
                {
                    // Databases without the assignment table keep repricing every list.
                    if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 0) return string.Empty;
                }
                using var q = new SqlCommand(
                    "SELECT COUNT(*) FROM dbo.AsignacionListaTienda WHERE IdTienda = @t AND ISNULL(Activo,1) = 1",
                    cnn, trx);
                q.Parameters.AddWithValue("@t", idTienda.Value);
                // A store with no active assignments also reprices every list.
                if (Convert.ToInt32(q.ExecuteScalar() ?? 0) == 0) return string.Empty;  // sin regla: todas
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[RepreciarAlcance] " + ex.Message);
                // Any error widens the scope to all lists rather than blocking the repricing.
                return string.Empty;
            }
            // The store id is an int, so putting it straight into the SQL text adds only digits.
            return $"AND p.[{colLista}] IN (SELECT IdListaPrecio FROM dbo.AsignacionListaTienda " +
                   $"WHERE IdTienda = {idTienda.Value} AND ISNULL(Activo,1) = 1)";
        }
    }
}
