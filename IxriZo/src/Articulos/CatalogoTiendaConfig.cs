using System;
using System.Collections.Generic;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Sincronizacion;
using Microsoft.Data.SqlClient;

namespace IxriZo.Articulos
{
    /// <summary>
    /// Fachada del <c>Core.CatalogoTienda</c>: lee <c>dbo.ArticulosTienda</c>
    /// contra la BD de ESTA sucursal con un Connection corto del
    /// <see cref="ConexionRouter"/> mas un cache en memoria.
    ///
    /// Diseno fail-open: si la tabla no existe (version vieja del repo) o la
    /// consulta falla, no se aplica filtro -> comportamiento identico a antes
    /// del cambio. Asi los puntos de venta pueden actualizarse de a uno.
    ///
    /// La tienda se toma de <c>AppConfig.IdTiendaDefault</c>. Si no esta
    /// definida o es invalida, el filtro se apaga.
    /// </summary>
    public static class CatalogoTiendaConfig
    {
        private static readonly object _lock = new object();

        private static bool _cargado;
        private static int? _tiendaCache;
        private static HashSet<int> _vetados = new HashSet<int>();
        private static bool _tablaExiste;


        /// <summary>Fuerza la recarga al proximo acceso.</summary>
        public static void Invalidar()
        {
            // A new empty set is assigned instead of clearing the old one, so a caller that is
            // still going through the previous set is not affected.
            lock (_lock) { _cargado = false; _vetados = new HashSet<int>(); }
        }

        /// <summary>Tienda activa de este POS; null = sin filtro.</summary>
        public static int? TiendaActual()
        {
            // Any error while reading the configuration is treated as having no store, which turns
            // the filter off.
            try { return AppConfig.IdTiendaDefault; }
            catch { return null; }
        }

        /// <summary>
        /// " AND {alias}IdArticulo NOT IN (...)" o string.Empty.
        /// </summary>
        public static string ClausulaSql(string alias = "")
        {
            int? t = TiendaActual();
            // A missing, zero or negative store id means no filter.
            if (!t.HasValue || t.Value <= 0) return string.Empty;
            // If there are no blocked items, or the table is missing, an empty string is returned
            // so the caller's SQL is left unchanged.
            if (!HayExcepciones(t.Value)) return string.Empty;
            return " AND " + Core.Articulos.CatalogoTienda.PredicadoSql(alias, t.Value.ToString());
        }

        /// <summary>Veredicto para el articulo ya elegido (PuedeVender).</summary>
        public static Core.Articulos.CatalogoTienda.Veredicto Resolver(int idArticulo)
        {
            int? t = TiendaActual();
            if (!t.HasValue || t.Value <= 0)
                return Core.Articulos.CatalogoTienda.Resolver(idArticulo, t, null);

            Cargar(t.Value);

            // Cada articulo vetado se pasa como excepcion de la tienda activa.
            List<Core.Articulos.CatalogoTienda.Excepcion> lista;
            // The set is copied under the lock because Cargar or Invalidar may swap it while this
            // loop runs.
            lock (_lock)
            {
                lista = new List<Core.Articulos.CatalogoTienda.Excepcion>(_vetados.Count);
                foreach (int id in _vetados)
                    lista.Add(new Core.Articulos.CatalogoTienda.Excepcion(id, t.Value)); // IdTienda == tienda activa
            }
            return Core.Articulos.CatalogoTienda.Resolver(idArticulo, t, lista);
        }

        public static bool Disponible(int idArticulo)
        {
            return Resolver(idArticulo).Disponible;
        }

        /// <summary>
        /// Quita los IdArticulo no disponibles. Si no aplica filtro devuelve
        /// una copia de los ids recibidos.
        /// </summary>
        public static List<int> Filtrar(IEnumerable<int> ids)
        {
            int? t = TiendaActual();
            if (!t.HasValue || t.Value <= 0)
                return new List<int>(ids ?? Array.Empty<int>());

            Cargar(t.Value);
            lock (_lock)
            {
                var lista = new List<Core.Articulos.CatalogoTienda.Excepcion>(_vetados.Count);
                foreach (int id in _vetados)
                    lista.Add(new Core.Articulos.CatalogoTienda.Excepcion(id, t.Value));
                return Core.Articulos.CatalogoTienda.Filtrar(ids, t, lista);
            }
        }

        private static bool HayExcepciones(int idTienda)
        {
            Cargar(idTienda);
            lock (_lock) { return _tablaExiste && _vetados.Count > 0; }
        }

        /// <summary>
        /// Lee dbo.ArticulosTienda (vetos de la tienda) con un SqlConnection de
        /// vida corta. Cualquier fallo deja vetados vacio + tablaExiste=false:
        /// el filtro queda apagado y los puntos devuelven resultados sin
        /// filtrar, exactamente como antes de este cambio.
        /// </summary>
        private static void Cargar(int idTienda)
        {
            lock (_lock)
            {
                // The cache is reused only when it was loaded for this same store; a change of
                // store forces a new read.
                if (_cargado && _tiendaCache == idTienda) return;
            }

            // The query runs outside the lock, so two threads may both load at once; the last one
            // to finish wins, and both hold the same kind of data.
            bool tablaExiste = false;
            var vetadosTemp = new HashSet<int>();

            // La consulta va a la BD activa via ConexionRouter. Fail-open: si
            // falla, _tablaExiste queda false y el filtro se apaga.
            try
            {
                using (var cnn = new SqlConnection(ConexionRouter.CadenaActiva()))
                {
                    cnn.Open();

                    // This checks that the table exists first, so a database without it turns the
                    // filter off instead of raising an error on every call.
                    using (var cmd = new SqlCommand(
                        "SELECT CASE WHEN OBJECT_ID(N'dbo.ArticulosTienda', N'U') IS NULL " +
                        "THEN 0 ELSE 1 END", cnn))
                    {
                        tablaExiste = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                    }

                    if (tablaExiste)
                    {
                        using (var cmd = new SqlCommand(
                            "SELECT IdArticulo FROM dbo.ArticulosTienda " +
                            "WHERE IdTienda = @t AND Disponible = 0", cnn))
                        {
                            cmd.Parameters.AddWithValue("@t", idTienda);
                            using (var rdr = cmd.ExecuteReader())
                            {
                                while (rdr.Read()) vetadosTemp.Add(rdr.GetInt32(0));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[CatalogoTienda] no se pudo leer: " + ex.Message);
                // On any failure the store counts as having no blocked items, so every item stays
                // sellable.
                tablaExiste = false;
                vetadosTemp.Clear();
            }

            // The new set and flags replace the old ones together under the lock, so a reader
            // never sees a half-loaded cache. A failed load is still marked as loaded, so it is
            // not retried until Invalidar is called or the store changes.
            lock (_lock)
            {
                _tablaExiste = tablaExiste;
                _vetados = vetadosTemp;
                _tiendaCache = idTienda;
                _cargado = true;
            }
        }
    }
}
