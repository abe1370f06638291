using System;
using System.IO;
using IxriZo.Core.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// La configuración local de esta computadora: el <c>conexion.ini</c> de la carpeta de
    /// instalación. <c>[BaseDatos]</c> dice a qué servidor y base conectar; <c>[General]</c>
    /// guarda las claves sueltas de la caja; <c>[Licenciamiento]</c> el servicio de licencias.
    /// La caja y su tienda las resuelve <see cref="ContextoCaja"/>.
    /// </summary>
    public static class AppConfig
    {
        private const string SecBaseDatos = "BaseDatos";
        private const string SecGeneral = "General";
        private const string SecLicenciamiento = "Licenciamiento";

        private static readonly object _lock = new object();
        private static IniFile _ini;

        /// <summary>Ruta del conexion.ini: vive junto al ejecutable y el actualizador la respeta.</summary>
        public static string GetIniPath() => Path.Combine(AppContext.BaseDirectory, "conexion.ini");

        /// <summary>El conexion.ini cargado una sola vez; los cambios se escriben con <c>Save</c>.</summary>
        public static IniFile Ini
        {
            get
            {
                lock (_lock) return _ini ??= new IniFile(GetIniPath());
            }
        }

        // ─── [General] ──────────────────────────────────────────────────────────

        public static string GetGeneral(string clave, string valorPorOmision = "")
            => Ini.Read(SecGeneral, clave, valorPorOmision);

        /// <summary>Escribe la clave en [General] y guarda el archivo.</summary>
        public static void SetGeneral(string clave, string valor)
        {
            Ini.Write(SecGeneral, clave, valor ?? string.Empty);
            Ini.Save();
        }

        /// <summary>Intentos para abrir una conexión SQL (SQL_REINTENTOS, 3 por omisión).</summary>
        public static int SqlReintentos => Entero("SQL_REINTENTOS", 3);

        /// <summary>Espera base entre intentos, en ms (SQL_REINTENTO_BASE_MS, 200 por omisión).</summary>
        public static int SqlReintentoBaseMs => Entero("SQL_REINTENTO_BASE_MS", 200);

        private static int Entero(string clave, int valorPorOmision)
            => int.TryParse(GetGeneral(clave, string.Empty).Trim(), out var n) && n >= 0 ? n : valorPorOmision;

        // ─── [BaseDatos] ────────────────────────────────────────────────────────

        public static string Servidor => Ini.Read(SecBaseDatos, "Servidor", string.Empty).Trim();
        public static string BaseDatos => Ini.Read(SecBaseDatos, "BaseDatos", string.Empty).Trim();
        public static bool WindowsAuth => Ini.Read(SecBaseDatos, "WindowsAuth", "0").Trim() == "1";
        public static string UsuarioDB => Ini.Read(SecBaseDatos, "Usuario", string.Empty).Trim();

        /// <summary>La contraseña de SQL ya descifrada (se guarda protegida).</summary>
        public static string PasswordDB => SecretProtector.Unprotect(Ini.Read(SecBaseDatos, "Password", string.Empty)) ?? string.Empty;

        /// <summary>Guarda la conexión a la base; la contraseña va protegida.</summary>
        public static void SetBaseDatos(string servidor, string baseDatos, bool windowsAuth, string usuario, string password)
        {
            Ini.Write(SecBaseDatos, "Servidor", servidor ?? string.Empty);
            Ini.Write(SecBaseDatos, "BaseDatos", baseDatos ?? string.Empty);
            Ini.Write(SecBaseDatos, "WindowsAuth", windowsAuth ? "1" : "0");
            Ini.Write(SecBaseDatos, "Usuario", windowsAuth ? string.Empty : usuario ?? string.Empty);
            Ini.Write(SecBaseDatos, "Password",
                windowsAuth || string.IsNullOrEmpty(password) ? string.Empty : SecretProtector.Protect(password));
            Ini.Save();
        }

        /// <summary>Cadena de conexión de [BaseDatos], armada igual que la de un perfil de empresa.</summary>
        public static string GetConnectionString()
        {
            return new EmpresaProfile
            {
                Servidor = Servidor,
                BaseDatos = BaseDatos,
                WindowsAuth = WindowsAuth,
                Usuario = UsuarioDB,
                Password = PasswordDB,
            }.BuildConnectionString();
        }

        /// <summary>
        /// Si el conexion.ini dice a qué servidor y base conectar; si no, <paramref name="motivo"/>
        /// dice qué falta.
        /// </summary>
        public static bool HayConexionConfigurada(out string motivo)
        {
            string ruta = GetIniPath();
            if (!File.Exists(ruta))
                motivo = "No existe el archivo de configuración " + ruta + ".";
            else if (string.IsNullOrWhiteSpace(Servidor))
                motivo = "El archivo " + ruta + " no indica el servidor de SQL ([BaseDatos] Servidor).";
            else if (string.IsNullOrWhiteSpace(BaseDatos))
                motivo = "El archivo " + ruta + " no indica la base de datos ([BaseDatos] BaseDatos).";
            else if (!WindowsAuth && string.IsNullOrWhiteSpace(UsuarioDB))
                motivo = "El archivo " + ruta + " no indica el usuario de SQL ([BaseDatos] Usuario).";
            else
            {
                motivo = string.Empty;
                return true;
            }
            return false;
        }

        // ─── Caja de esta computadora ───────────────────────────────────────────

        /// <summary>
        /// Fija la caja de esta computadora al arrancar: con una empresa activa, su sección
        /// adopta la caja que aún esté en [General].
        /// </summary>
        public static void InicializarContextoCaja() => ContextoCaja.AdoptarCajaGeneralSiFalta(Ini);

        /// <summary>
        /// Caja, tienda y almacén de esta computadora (la caja del ini resuelta contra su ficha).
        /// Falso con el motivo cuando la caja no es utilizable.
        /// </summary>
        public static bool TryGetContextoCajaIni(out int idCaja, out int idTienda, out int? idAlmacen, out string error)
        {
            ResultadoContextoCaja r = ContextoCaja.Actual();
            idCaja = r.IdCaja ?? 0;
            idTienda = r.IdTienda ?? 0;
            idAlmacen = r.IdAlmacen;
            if (r.Estado == EstadoCaja.Usable)
            {
                error = string.Empty;
                return true;
            }
            error = r.Motivo;
            return false;
        }

        /// <summary>Caja que tiene asignada esta computadora en el ini.</summary>
        public static int? IdCajaDefault => ContextoCaja.IdCajaDelIni;

        /// <summary>Tienda de la caja de esta computadora; null si la caja no es utilizable.</summary>
        public static int? IdTiendaDefault => ContextoCaja.IdTienda;

        /// <summary>Almacén de la caja de esta computadora; null si la caja no es utilizable.</summary>
        public static int? IdAlmacenDefault => ContextoCaja.IdAlmacen;

        // ─── Secretos ───────────────────────────────────────────────────────────

        /// <summary>
        /// Protege los secretos que alguien dejó escritos a mano en texto plano: las contraseñas
        /// de [BaseDatos] y de cada [EmpresaN], y las claves secretas de [General] y
        /// [Licenciamiento]. Guarda sólo si algo cambió.
        /// </summary>
        public static void CifrarSecretosEnPlano()
        {
            try
            {
                bool cambio = false;
                foreach (var (seccion, clave) in Ini.Entradas())
                {
                    if (!EsSecretoIni(seccion, clave)) continue;
                    string valor = Ini.Read(seccion, clave, string.Empty);
                    if (valor.Length == 0 || valor.StartsWith("DPAPI:", StringComparison.Ordinal)
                        || valor.StartsWith("AESK1:", StringComparison.Ordinal)) continue;
                    string cifrado = SecretProtector.Protect(valor);
                    if (cifrado == valor) continue;
                    Ini.Write(seccion, clave, cifrado);
                    cambio = true;
                }
                if (cambio) Ini.Save();
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[AppConfig] no se pudieron cifrar los secretos del conexion.ini", ex);
            }
        }

        internal static bool EsSecretoIni(string seccion, string clave)
        {
            if (string.Equals(clave, "Password", StringComparison.OrdinalIgnoreCase))
                return string.Equals(seccion, SecBaseDatos, StringComparison.OrdinalIgnoreCase)
                    || seccion.StartsWith("Empresa", StringComparison.OrdinalIgnoreCase);
            if (string.Equals(seccion, SecLicenciamiento, StringComparison.OrdinalIgnoreCase))
                return clave.Equals("ApiKey", StringComparison.OrdinalIgnoreCase)
                    || clave.Equals("ConnectionString", StringComparison.OrdinalIgnoreCase);
            return string.Equals(seccion, SecGeneral, StringComparison.OrdinalIgnoreCase)
                && (clave.Equals("HIBRIDO_LOCAL_CS", StringComparison.OrdinalIgnoreCase)
                    || clave.Equals("SYNC_REMOTO_CS", StringComparison.OrdinalIgnoreCase)
                    || ClavesMovidas.Buscar(clave)?.EsSecreto == true);
        }

        // ─── [Licenciamiento] ───────────────────────────────────────────────────

        /// <summary>URL de la API de licencias; vacía = SQL directo a la base de licencias.</summary>
        public static string GetLicenciamientoApiUrl() => Ini.Read(SecLicenciamiento, "ApiUrl", string.Empty).Trim();

        public static string GetLicenciamientoApiKey()
            => (SecretProtector.Unprotect(Ini.Read(SecLicenciamiento, "ApiKey", string.Empty)) ?? string.Empty).Trim();

        public static string GetLicenciamientoConnectionString()
            => (SecretProtector.Unprotect(Ini.Read(SecLicenciamiento, "ConnectionString", string.Empty)) ?? string.Empty).Trim();

        /// <summary>Página donde se renueva la licencia en línea.</summary>
        public static string GetLicenciamientoUrlRenovacion() => Ini.Read(SecLicenciamiento, "UrlRenovacion", string.Empty).Trim();
    }
}
