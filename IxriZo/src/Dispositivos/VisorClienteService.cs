using System;
using System.Globalization;
using System.Collections.Generic;
using IxriZo.Configuracion;
using IxriZo.Core.Dispositivos;
using IxriZo.Dispositivos.Opos;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Dispositivos
{
    /// <summary>
    /// Actualiza el visor del cliente desde los puntos de venta y de cobro.
    /// </summary>
    public static class VisorClienteService
    {
        // ---------------------------------------------------------------------
        // Claves de configuración del visor
        // ---------------------------------------------------------------------

        /// <summary>Qué visor usa este equipo: OPOS, PANTALLA o ninguno.</summary>
        public const string ClaveModo = "DEV_VISOR_MODO";

        /// <summary>Nombre lógico del visor OPOS.</summary>
        public const string ClaveNombre = "DEV_VISOR_OPOS_NOMBRE";

        /// <summary>ProgId del control OPOS del visor.</summary>
        public const string ClaveProgId = "DEV_VISOR_OPOS_PROGID";

        /// <summary>Ancho de la pantalla, cuando el aparato no lo informa.</summary>
        public const string ClaveColumnas = "DEV_VISOR_COLUMNAS";

        /// <summary>Texto del renglón 1 en reposo.</summary>
        public const string ClaveReposo1 = "DEV_VISOR_REPOSO1";

        /// <summary>Texto del renglón 2 en reposo.</summary>
        public const string ClaveReposo2 = "DEV_VISOR_REPOSO2";

        /// <summary>Monitor del visor de pantalla (1 es la pantalla 1).</summary>
        public const string ClaveMonitor = "DEV_VISOR_MONITOR";

        /// <summary>Imagen del reposo, en ese mismo visor.</summary>
        public const string ClaveImagen = "DEV_VISOR_IMAGEN";

        /// <summary>Título del visor de pantalla.</summary>
        public const string ClaveTitulo = "DEV_VISOR_TITULO";

        /// <summary>Cada cuántos segundos cambia la imagen, cuando hay más de una.</summary>
        public const string ClaveImagenSegundos = "DEV_VISOR_IMAGEN_SEGUNDOS";

        /// <summary>Cuál de los dos visores del cliente usa este equipo.</summary>
        public enum ModoVisor
        {
            /// <summary>
            /// Zero is also the fallback whenever the mode key is missing, unrecognised or the
            /// configuration cannot be read.
            /// </summary>
            Apagado = 0,
            /// <summary>Display de línea OPOS (el aparato al lado de la caja).</summary>
            Opos = 1,
            /// <summary>Pantalla del cliente en otro monitor (visor de venta).</summary>
            Pantalla = 2
        }

        /// <summary>
        /// Guards every static field below; each public entry point takes it before reading the
        /// configuration or touching a device.
        /// </summary>
        private static readonly object _candado = new object();

        /// <summary>El control OPOS del display vive mientras dure la venta.</summary>
        private static OposLineDisplayDevice _dev;

        /// <summary>
        /// Si el aparato se cayó en esta sesión, no volvemos a molestarlo: un
        /// visor apagado en plena venta se arregla reiniciando, no peleando.
        /// </summary>
        private static bool _apagadoPorFalla;

        /// <summary>
        /// Configuration is read once, on first use, and read again only after Refrescar clears
        /// this flag.
        /// </summary>
        private static bool _leido;

        /// <summary>Texto en reposo para el visor.</summary>
        private static string _reposo1 = string.Empty;
        private static string _reposo2 = string.Empty;

        /// <summary>
        /// True only in OPOS mode; the screen viewer is governed by _modo instead.
        /// </summary>
        private static bool _habilitado;
        private static string _progId;
        private static string _nombre = "LineDisplay";
        private static int _columnasCfg;
        private static ModoVisor _modo = ModoVisor.Apagado;

        /// <summary>
        /// Volver a leer la configuración y olvidar el aparato: al cerrar sesión,
        /// para que el visor de la próxima caja sea el que diga su configuración.
        /// </summary>
        public static void Refrescar()
        {
            // The device is released before the flags are reset, so the next read never finds an
            // open device that belongs to the old configuration.
            lock (_candado)
            {
                Soltar();
                _leido = false;
                _apagadoPorFalla = false;
                _avisoMonitorDado = false;
            }
        }

        /// <summary>
        /// ¿Hay un visor OPOS que atender? Sirve para no abrir una conexión
        /// en cada tecla del punto de venta cuando el cliente no tiene uno.
        /// </summary>
        public static bool Habilitado
        {
            get
            {
                lock (_candado)
                {
                    LeerConfig();
                    return _habilitado && !_apagadoPorFalla;
                }
            }
        }

        public static void Articulo(string descripcion, decimal importe)
            => Mostrar(c => VisorCliente.Articulo(descripcion, importe, c));

        public static void Total(decimal total)
            => Mostrar(c => VisorCliente.Total(total, c));

        public static void Recibido(decimal recibido)
            => Mostrar(c => VisorCliente.Recibido(recibido, c));

        public static void Cambio(decimal cambio)
            => Mostrar(c => VisorCliente.Cambio(cambio, c));

        public static void Reposo()
            => Mostrar(c => VisorCliente.Reposo(_reposo1, _reposo2, c));

        /// <summary>Cerrar el puerto: al salir de la venta o del punto de venta.</summary>
        public static void Cerrar()
        {
            lock (_candado)
                Soltar();
        }

        /// <summary>
        /// Any failure while opening, sizing or writing turns the viewer off for the rest of the
        /// session instead of retrying on every key press.
        /// </summary>
        private static void Mostrar(Func<int, PantallaVisor> componer)
        {
            lock (_candado)
            {
                try
                {
                    LeerConfig();

                    if (!_habilitado || _apagadoPorFalla)
                        return;

                    Asegurar();

                    var pantalla = componer(ColumnasEfectivas());
                    // Too wide an amount is only logged; the text is still written and the device
                    // trims it.
                    if (pantalla.NoCabe)
                        AppLogger.Debug(
                            "[VISOR] El importe no cabe en el ancho del visor; el aparato lo va " +
                            "a recortar. Revise DEV_VISOR_COLUMNAS o el visor.");

                    // The display is cleared first so that an empty row does not keep the previous
                    // sale's text.
                    _dev.Limpiar();
                    if (pantalla.Renglon1.Length > 0)
                        _dev.Escribir(0, pantalla.Renglon1);
                    if (pantalla.Renglon2.Length > 0)
                        _dev.Escribir(1, pantalla.Renglon2);
                }
                catch (Exception ex)
                {
                    _apagadoPorFalla = true;
                    Soltar();
                    AppLogger.Debug("[VISOR] Se apaga el visor del cliente por esta sesión: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Opens the device only once; later calls reuse it until Soltar disposes it.
        /// </summary>
        private static void Asegurar()
        {
            if (_dev != null)
                return;

            var dev = new OposLineDisplayDevice(_progId);
            dev.Iniciar(_nombre);
            _dev = dev;
        }

        /// <summary>
        /// El ancho útil: el que informa el aparato y, si no lo informa, el que
        /// dejó configurado quien lo instaló.
        /// </summary>
        private static int ColumnasEfectivas()
        {
            int ancho = 0;
            // A device that cannot report its width counts as 0, which falls back to the
            // configured value.
            try { ancho = _dev?.Columnas ?? 0; } catch { }
            return VisorCliente.Ancho(ancho > 0 ? ancho : _columnasCfg);
        }

        // ---------------------------------------------------------------------

        private static void LeerConfig()
        {
            if (_leido)
                return;

            // The flag is set before reading, so a failed read is not retried on every call; the
            // mode stays off until Refrescar.
            _leido = true;
            try
            {
                var cfg = new ConfigService();
                var modo = (cfg.Get(ClaveModo) ?? string.Empty).Trim();
                _modo = string.Equals(modo, "OPOS", StringComparison.OrdinalIgnoreCase) ? ModoVisor.Opos
                      : string.Equals(modo, "PANTALLA", StringComparison.OrdinalIgnoreCase) ? ModoVisor.Pantalla
                      : ModoVisor.Apagado;
                _habilitado = _modo == ModoVisor.Opos;
                _nombre     = Texto(cfg, ClaveNombre, "LineDisplay");
                var progId  = Texto(cfg, ClaveProgId, string.Empty);
                _progId     = string.IsNullOrWhiteSpace(progId) ? null : progId;
                _columnasCfg = Entero(cfg, ClaveColumnas);
                _reposo1    = Texto(cfg, ClaveReposo1, string.Empty);
                _reposo2    = Texto(cfg, ClaveReposo2, string.Empty);

                // The setting counts from 1 and the field from 0: a value of 2 gives index 1, and
                // 0 or a non-number gives -1, meaning no monitor chosen.
                _monitorCfg = Entero(cfg, ClaveMonitor) - 1;   // 1 es la pantalla 1; 0 queda sin elegir
                _imagen            = Texto(cfg, ClaveImagen, string.Empty);
                _imagenSegundos    = Entero(cfg, ClaveImagenSegundos);
                _rotacion          = RotacionImagenes.Revisar(_imagen, _imagenSegundos);
                // MinValue marks the rotation as not started, and -1 forces the next heartbeat to
                // load an image.
                _rotacionDesde     = DateTime.MinValue;
                _rotacionIndice    = -1;
                _titulo            = Texto(cfg, ClaveTitulo, string.Empty);
            }
            catch
            {
                // Only the mode is reset here; fields already read before the failure keep their
                // new values.
                _modo       = ModoVisor.Apagado;
                _habilitado = false;
            }
        }

        private static string Texto(ConfigService cfg, string clave, string defecto)
        {
            try
            {
                var valor = (cfg.Get(clave) ?? string.Empty).Trim();
                return string.IsNullOrWhiteSpace(valor) ? defecto : valor;
            }
            catch { return defecto; }
        }

        private static int Entero(ConfigService cfg, string clave)
        {
            try
            {
                // Parsed with the invariant culture, so a value such as "3" reads the same on any
                // regional setting; anything unparsable becomes 0.
                return int.TryParse((cfg.Get(clave) ?? string.Empty).Trim(),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
            }
            catch { return 0; }
        }

        // =====================================================================
        // Visor de pantalla en otro monitor
        // =====================================================================

        private static string _imagen = string.Empty;
        private static PlanRotacion _rotacion;
        private static DateTime _rotacionDesde = DateTime.MinValue;
        private static int _rotacionIndice = -1;
        private static string _titulo = string.Empty;
        /// <summary>
        /// Holds the configured monitor minus one.
        /// </summary>
        private static int _monitorCfg = -1;            // -1 sin elegir, 0+ el elegido
        /// <summary>
        /// Makes sure the reason for not opening is logged once per stretch without a monitor, not
        /// on every sale change.
        /// </summary>
        private static bool _avisoMonitorDado;
        private static FrmVisorPantalla _pantalla;

        private static int _imagenSegundos;

        /// <summary>Cuál visor del cliente usa este equipo, o Apagado si se cayó en esta sesión.</summary>
        public static ModoVisor Modo
        {
            get
            {
                lock (_candado)
                {
                    LeerConfig();
                    return _apagadoPorFalla ? ModoVisor.Apagado : _modo;
                }
            }
        }

        /// <summary>
        /// ¿Cómo quedaría el visor de pantalla con esta configuración, en este
        /// equipo, en este momento? Lo usa el diagnóstico para que el dueño lo
        /// vea en vez de imaginárselo.
        /// </summary>
        public static EleccionMonitor DiagnosticoMonitor(int monitorDelPos)
        {
            lock (_candado)
            {
                LeerConfig();
                return VisorPantalla.ElegirMonitor(
                    System.Windows.Forms.Screen.AllScreens.Length, monitorDelPos, _monitorCfg);
            }
        }

        /// <summary>
        /// Para el visor de pantalla: el estado actual de la venta.
        /// Se llama cada vez que la venta cambia.
        /// </summary>
        public static void MostrarVenta(IEnumerable<LineaVisor> lineas, decimal total,
            string etiqueta, System.Windows.Forms.IWin32Window ventanaDelPos)
        {
            lock (_candado)
            {
                try
                {
                    LeerConfig();
                    if (_modo != ModoVisor.Pantalla || _apagadoPorFalla)
                        return;

                    if (!AsegurarPantalla(ventanaDelPos))
                        return;

                    var renglones = VisorPantalla.Renglones(lineas);
                    // When there are no lines to show, the idle screen replaces an empty sale.
                    if (VisorPantalla.EnReposo(renglones.Count))
                    {
                        _pantalla.Reposo();
                        return;
                    }

                    _pantalla.Mostrar(renglones, VisorPantalla.Money(total), etiqueta, string.Empty);
                }
                catch (Exception ex)
                {
                    Apagar(ex);
                }
            }
        }

        /// <summary>Reposo (idle) del visor de pantalla: mostrar la imagen/leyenda en vez de un mensaje en blanco.</summary>
        public static void PantallaEnReposo(System.Windows.Forms.IWin32Window ventanaDelPos)
        {
            lock (_candado)
            {
                try
                {
                    LeerConfig();
                    if (_modo != ModoVisor.Pantalla || _apagadoPorFalla)
                        return;

                    if (!AsegurarPantalla(ventanaDelPos))
                        return;

                    _pantalla.Reposo();
                }
                catch (Exception ex)
                {
                    Apagar(ex);
                }
            }
        }

        /// <summary>
        /// Abre la ventana del visor —o la mueve— en el monitor elegido.
        /// </summary>
        private static bool AsegurarPantalla(System.Windows.Forms.IWin32Window ventanaDelPos)
        {
            var pantallas = System.Windows.Forms.Screen.AllScreens;
            var delPos    = MonitorDe(ventanaDelPos, pantallas);
            var eleccion  = VisorPantalla.ElegirMonitor(pantallas.Length, delPos, _monitorCfg);

            // Without a usable monitor any open window is closed, so it does not stay on the wrong
            // screen.
            if (!eleccion.Hay)
            {
                if (_pantalla != null)
                    CerrarPantalla();

                if (!_avisoMonitorDado)
                {
                    _avisoMonitorDado = true;
                    AppLogger.Debug("[VISOR] No se abre el visor del cliente: " + eleccion.Motivo);
                }
                return false;
            }

            var area = pantallas[eleccion.Indice].Bounds;

            if (_pantalla == null || _pantalla.IsDisposed)
            {
                _pantalla = new FrmVisorPantalla();
                // The heartbeat comes from the form, so it takes the same lock before touching the
                // rotation fields.
                _pantalla.AlLatido = () => { lock (_candado) AplicarImagenDeReposo(); };
                _pantalla.FijarTitulo(_titulo);
                // Rotation time is counted from the moment the window opens.
                _rotacionDesde  = DateTime.UtcNow;
                _rotacionIndice = -1;
                AplicarImagenDeReposo();
                // Bounds are set before Show so the window appears straight on the chosen monitor.
                _pantalla.Bounds = area;
                _pantalla.Show();
            }
            else if (_pantalla.Bounds != area)
            {
                _pantalla.Bounds = area;
            }

            // Once a monitor is available again, the next time none is found is logged anew.
            _avisoMonitorDado = false;
            return true;
        }

        /// <summary>Carga en el reposo la imagen que toque ahora, y solo si ya cambió.</summary>
        /// <remarks>
        /// La ruta se evalúa dentro del latido y no antes: si la imagen aparece,
        /// cambia o se borra después de prender la caja, se nota igual, sin
        /// tener que reiniciar nada.
        /// </remarks>
        private static void AplicarImagenDeReposo()
        {
            if (_pantalla == null || _pantalla.IsDisposed)
                return;

            var plan = _rotacion;
            if (plan.Imagenes == null || plan.Imagenes.Count == 0)
            {
                // With nothing to rotate, the image is cleared only once, not on every heartbeat.
                if (_rotacionIndice != -1)
                {
                    _rotacionIndice = -1;
                    _pantalla.FijarImagenReposo(null);
                }
                return;
            }

            // A rotation that never started counts as zero elapsed time, which gives the first
            // image.
            var lleva = _rotacionDesde == DateTime.MinValue
                ? TimeSpan.Zero
                : DateTime.UtcNow - _rotacionDesde;

            var indice = RotacionImagenes.IndiceActual(plan.Imagenes.Count, plan.Segundos, lleva);

            // Si la que toca no se puede mostrar, se muestra la siguiente que
            // sí; la rotación sigue contando desde el tiempo, no desde el salto.
            var pinta = RotacionImagenes.SiguienteQueCarga(
                plan.Imagenes, indice,
                r => !string.IsNullOrWhiteSpace(r) && System.IO.File.Exists(r));

            // Reloading is skipped when the image to paint has not changed, so the file is not
            // read every heartbeat.
            if (pinta == _rotacionIndice)
                return;

            _rotacionIndice = pinta;
            _pantalla.FijarImagenReposo(pinta < 0 ? null : CargarImagen(plan.Imagenes[pinta]));
        }

        /// <summary>Monitor del equipo donde está la ventana, por su índice.</summary>
        private static int MonitorDe(System.Windows.Forms.IWin32Window v,
            System.Windows.Forms.Screen[] pantallas)
        {
            try
            {
                // With no window, the primary screen is used for the position.
                var actual = v != null
                    ? System.Windows.Forms.Screen.FromHandle(v.Handle)
                    : System.Windows.Forms.Screen.PrimaryScreen;

                for (int i = 0; i < pantallas.Length; i++)
                    if (pantallas[i].DeviceName == actual.DeviceName)
                        return i;
            }
            catch { /* sin ventana no hay monitor que resolver */ }
            // 0 is also returned when the window's screen is not in the list.
            return 0;
        }

        /// <summary>
        /// La imagen del reposo, en memoria: el archivo queda libre al leerlo
        /// y se puede sustituir mientras el visor está abierto.
        /// </summary>
        private static System.Drawing.Image CargarImagen(string ruta)
        {
            if (string.IsNullOrWhiteSpace(ruta))
                return null;

            try
            {
                if (!System.IO.File.Exists(ruta))
                {
                    AppLogger.Debug("[VISOR] La imagen de reposo no existe: " + ruta);
                    return null;
                }

                using var archivo = System.Drawing.Image.FromFile(ruta);
                // Copying into a Bitmap and disposing the original releases the file lock that
                // Image.FromFile keeps.
                return new System.Drawing.Bitmap(archivo);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[VISOR] No se pudo cargar la imagen de reposo: " + ex.Message);
                return null;
            }
        }

        /// <summary>Sin visor no se sigue pidiéndolo en cada movimiento.</summary>
        private static void Apagar(Exception ex)
        {
            _apagadoPorFalla = true;
            Soltar();
            AppLogger.Debug("[VISOR] Se apaga el visor del cliente por esta sesion: " + ex.Message);
        }

        private static void CerrarPantalla()
        {
            // Close and Dispose are guarded separately, so a failing Close still leads to Dispose
            // and the field is always cleared.
            try { if (_pantalla != null && !_pantalla.IsDisposed) _pantalla.Close(); } catch { }
            try { _pantalla?.Dispose(); } catch { }
            _pantalla = null;
        }

        /// <remarks>
        /// Sin esto el aparato se queda con el último mensaje aunque se cierre
        /// la app: al cliente le parece que la computadora se quedó encendida.
        /// </remarks>
        private static void Soltar()
        {
            // Disposing the OPOS device leaves the line display in the same state as closing the
            // app.
            try { _dev?.Dispose(); } catch { }
            _dev = null;
            CerrarPantalla();
        }
    }
}
