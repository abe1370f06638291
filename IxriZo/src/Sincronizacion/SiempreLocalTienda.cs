using System;
using System.Collections.Concurrent;
using System.Threading;
using IxriZo.Core.Sincronizacion;

namespace IxriZo.Sincronizacion
{
    /// <summary>
    /// Pregunta si la base con la que trabaja la caja es de una tienda Siempre-Local, con un viaje único
    /// por cadena de conexión.
    /// </summary>
    internal static class SiempreLocalTienda
    {
        /// <summary>Caché del resultado por cadena de conexión.</summary>
        private static readonly ConcurrentDictionary<string, bool> _porCadena =
            new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);

        // Aviso único del fallo de esta consulta.
        private static int _avisado;

        /// <summary>True si la base de ConexionRouter.CadenaActiva es de una tienda Siempre-Local.</summary>
        public static bool EstaBaseLoEs()
        {
            string cs;
            try { cs = ConexionRouter.CadenaActiva(); }
            catch (Exception) { return false; }      // sin configuración de conexión: trabajar como hasta hoy
            if (string.IsNullOrWhiteSpace(cs)) return false;

            // A cached value is never refreshed until Olvidar. A failed query is not cached, so it
            // is retried on the next call.
            if (_porCadena.TryGetValue(cs, out var cached)) return cached;
            try
            {
                bool resultado = SyncModoTienda.Actual(cs) == ModoSync.LocalSiempre;
                _porCadena[cs] = resultado;
                return resultado;
            }
            catch (Exception ex)
            {
                if (Interlocked.Exchange(ref _avisado, 1) == 0)
                    Helpers.AppLogger.Warn($"[{nameof(SiempreLocalTienda)}] no se pudo leer el modo de sincronización de esta base; se opera como siempre y se vuelve a preguntar en el siguiente movimiento: {ex.Message}");
                // A failure reports "not Siempre-Local", which leaves catalog editing allowed.
                return false;                        // por defecto la tienda trabaja, igual que antes de existir el modo
            }
        }

        /// <summary>Qué se puede editar de la tabla en esta tienda.</summary>
        public static EdicionEnTienda EdicionDe(string tabla) => CatalogoDeLaCentral.Edicion(tabla, EstaBaseLoEs());

        /// <summary>Lo que la pantalla de catálogo debe advertirle al usuario en una tienda Siempre-Local.</summary>
        public static string? MotivoCatalogo()
        {
            if (!EstaBaseLoEs()) return null;
            return "Los precios y el catálogo de esta tienda los administra la oficina central.";
        }

        /// <summary>Olvida lo memorizado. La siguiente consulta vuelve a preguntar.</summary>
        internal static void Olvidar() => _porCadena.Clear();

        /// <summary>Prueba: fija el resultado para una cadena.</summary>
        internal static void FijarParaPruebas(string cadena, bool esSiempreLocal) => _porCadena[cadena] = esSiempreLocal;
    }
}
