using IxriZo.Ventas;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Si la caja recibe las órdenes de las plataformas. La casilla se lee con
    /// <see cref="ModoTouch"/> y el resultado se guarda hasta que se refresque.
    /// </summary>
    public static class OrdenesPlataformaConfig
    {
        public const string Clave = "REST_RECIBE_ORDENES_PLATAFORMA";

        /// <summary>
        /// Nothing in this class reads this value; the cache only ends when Refrescar is called.
        /// </summary>
        public const int SegundosEntreConsultas = 10;

        /// <summary>
        /// La última lectura de la casilla; nula mientras no se haya leído o
        /// tras refrescarla.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Null means not yet read or just refreshed; the next Encendida read queries the till.
        /// </summary>
        private static bool? _encendida;

        /// <summary>
        /// Consulta a la caja si tiene que recibir las órdenes, y reutiliza el
        /// resultado mientras no se refresque.
        /// </summary>
        public static bool Encendida
        {
            get
            {
                // The read happens inside the lock, so concurrent callers wait instead of each
                // querying the till on a cold cache.
                lock (_lock)
                {
                    if (_encendida.HasValue)
                        return _encendida.Value;

                    // A failed read throws and leaves the cache null, so the next access tries
                    // again.
                    bool valor = ModoTouch.LeerBanderaDeLaCaja(Clave);
                    _encendida = valor;
                    return valor;
                }
            }
        }

        /// <summary>
        /// Olvida la lectura guardada, para que la siguiente vuelva a consultar.
        /// </summary>
        public static void Refrescar()
        {
            lock (_lock)
            {
                _encendida = null;
            }
        }
    }
}
