/*
 * Stores a list of company connection profiles in the application INI file and switches the active
 * one. Each profile lives in its own 1-based section, while a summary section holds the count and
 * the active index. Reads parse these back into EmpresaProfile objects and decrypt the password.
 * Saving rewrites all sections, can move a legacy cash-register id to one company, and invalidates
 * the cash-register context. Selecting a company saves the index, then points the database
 * settings and central connection at that profile.
 */
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// Perfil de conexión de una empresa: nombre, servidor, base, cómo se autentica
    /// y el RFC con que se identifica.
    /// </summary>
    public sealed class EmpresaProfile
    {
        /// <summary>Nombre visible en el catálogo.</summary>
        public string Nombre { get; set; } = string.Empty;
        /// <summary>RFC del emisor, para mostrarlo en el catálogo.</summary>
        public string Rfc { get; set; } = string.Empty;

        public string Servidor { get; set; } = ".";
        public string BaseDatos { get; set; } = "IxriZo";
        public bool WindowsAuth { get; set; }
        public string Usuario { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;

        /// <summary>Identificador de la caja de <em>esta</em> empresa.</summary>
        public string IdCaja { get; set; } = string.Empty;

        public string BuildConnectionString()
        {
            SqlConnectionStringBuilder scsb = new();
            // A blank server or database falls back to the same defaults as the properties, "."
            // and "IxriZo", so a profile read with empty values still yields a usable connection
            // string.
            scsb.DataSource = string.IsNullOrWhiteSpace(Servidor) ? "." : Servidor.Trim();
            scsb.InitialCatalog = string.IsNullOrWhiteSpace(BaseDatos) ? "IxriZo" : BaseDatos.Trim();
            scsb.IntegratedSecurity = WindowsAuth;
            scsb.TrustServerCertificate = true;
            scsb.ConnectTimeout = 30;
            // SQL credentials are set only for SQL authentication; with Windows authentication the
            // builder carries no user or password.
            if (!WindowsAuth) { scsb.UserID = Usuario; scsb.Password = Password; }
            return scsb.ConnectionString;
        }

        /// <summary>Lo que se muestra en el catálogo: el nombre y, donde lo hay, el RFC.</summary>
        public string DisplayName => string.IsNullOrWhiteSpace(Rfc)
            ? Nombre
            : $"{Nombre}  ·  {Rfc}";
    }

    /// <summary>
    /// Conjunto de empresas configuradas en esta estación. El perfil activo se aplica a la
    /// conexión; la contraseña se guarda protegida.
    /// </summary>
    public static class EmpresasConfig
    {
        private const string SecEmpresas = "Empresas";
        private const string KeyCount = "Count";
        private const string KeyActiva = "Activa";

        private static string Sec(int i) => $"Empresa{i}";

        /// <summary>
        /// A missing, non-numeric or negative count reads as 0, so an empty or damaged file behaves
        /// as having no companies.
        /// </summary>
        public static int Count =>
            int.TryParse(AppConfig.Ini.Read(SecEmpresas, KeyCount, "0").Trim(), out var n) && n >= 0 ? n : 0;

        public static bool HayEmpresas => Count > 0;

        /// <summary>Índice 1-based del perfil activo. 0 = sin empresa elegida.</summary>
        public static int ActivaIndex =>
            int.TryParse(AppConfig.Ini.Read(SecEmpresas, KeyActiva, "0").Trim(), out var n) && n >= 1 && n <= Count ? n : 0;

        public static List<EmpresaProfile> Listar()
        {
            var r = new List<EmpresaProfile>();
            for (int i = 1, n = Count; i <= n; i++) r.Add(Leer(i));
            return r;
        }

        /// <summary>Perfil actualmente seleccionado, o <c>null</c> si no hay ninguno.</summary>
        public static EmpresaProfile ObtenerActiva()
        {
            int idx = ActivaIndex;
            return idx >= 1 && idx <= Count ? Leer(idx) : null;
        }

        /// <summary>
        /// Each field falls back to its default when the key is absent; WindowsAuth is true only
        /// for the exact text "1", and the stored password is decrypted before use.
        /// </summary>
        private static EmpresaProfile Leer(int i)
        {
            var sec = Sec(i);
            var s = AppConfig.Ini;
            return new EmpresaProfile
            {
                Nombre = s.Read(sec, "Nombre", ""),
                Rfc = s.Read(sec, "RFC", ""),
                Servidor = s.Read(sec, "Servidor", "."),
                BaseDatos = s.Read(sec, "BaseDatos", "IxriZo"),
                WindowsAuth = s.Read(sec, "WindowsAuth", "0") == "1",
                Usuario = s.Read(sec, "Usuario", ""),
                Password = SecretProtector.Unprotect(s.Read(sec, "Password", "")),
                IdCaja = s.Read(sec, "IdCaja", ""),
            };
        }

        public static void Guardar(List<EmpresaProfile> lista, int activaIndex)
        {
            var s = AppConfig.Ini;
            var antes = Count;

            // La caja de [General] pasa a la empresa cuya conexión es la base vigente de esta
            // computadora, sólo cuando ninguna empresa de la lista tiene caja todavía.
            var cajaLegacy = s.Read("General", "IdCaja", "").Trim();
            // The migration runs only when a legacy id exists and every incoming profile has an
            // empty caja; the returned owner index is treated as 1-based, and 0 or less leaves
            // [General] untouched.
            if (cajaLegacy.Length > 0 && lista.TrueForAll(e => string.IsNullOrWhiteSpace(e.IdCaja)))
            {
                var indiceDueño = IxriZo.Core.Configuracion.CajaPorEmpresa.DuenaDeLaCajaGeneral(
                    lista.ConvertAll(e => (Servidor: e.Servidor, BaseDatos: e.BaseDatos)),
                    s.Read("BaseDatos", "Servidor", ""),
                    s.Read("BaseDatos", "BaseDatos", ""));
                if (indiceDueño > 0)
                {
                    lista[indiceDueño - 1].IdCaja = cajaLegacy;
                    s.Remove("General", "IdCaja");
                    AppLogger.Info($"[EmpresasConfig] una caja por empresa: la caja {cajaLegacy} pasó de [General] a la empresa «{lista[indiceDueño - 1].Nombre}» (su conexión es la base con la que trabajaba la computadora).");
                }
            }

            for (int i = 0; i < lista.Count; i++)
            {
                var e = lista[i];
                var sec = Sec(i + 1);
                s.Write(sec, "Nombre", e.Nombre ?? "");
                s.Write(sec, "RFC", e.Rfc ?? "");
                s.Write(sec, "Servidor", string.IsNullOrWhiteSpace(e.Servidor) ? "." : e.Servidor);
                s.Write(sec, "BaseDatos", string.IsNullOrWhiteSpace(e.BaseDatos) ? "IxriZo" : e.BaseDatos);
                s.Write(sec, "WindowsAuth", e.WindowsAuth ? "1" : "0");
                // With Windows authentication the user and password are stored empty, so switching
                // a profile to it discards its saved credentials.
                s.Write(sec, "Usuario", e.WindowsAuth ? "" : (e.Usuario ?? ""));
                s.Write(sec, "Password", e.WindowsAuth ? "" : SecretProtector.Protect(e.Password ?? ""));

                if (string.IsNullOrWhiteSpace(e.IdCaja))
                    s.Remove(sec, "IdCaja");
                else
                    s.Write(sec, "IdCaja", e.IdCaja.Trim());
            }

            // Sections past the new length are blanked rather than deleted: shrinking from 5
            // profiles to 3 empties Empresa4 and Empresa5, which Listar no longer reads once Count
            // is rewritten to 3.
            for (int i = lista.Count + 1; i <= antes; i++)
            {
                var sec = Sec(i);
                s.Write(sec, "Nombre", "");
                s.Write(sec, "RFC", "");
                s.Write(sec, "BaseDatos", "");
                s.Write(sec, "Usuario", "");
                s.Write(sec, "Password", "");
                s.Remove(sec, "IdCaja");
            }

            // An active index outside the new list is saved as 0, meaning no company chosen.
            var act = (activaIndex >= 1 && activaIndex <= lista.Count) ? activaIndex : 0;
            s.Write(SecEmpresas, KeyCount, lista.Count.ToString());
            s.Write(SecEmpresas, KeyActiva, act.ToString());
            s.Save();
            // The cash-register context is invalidated only after Save, once the new profile
            // values are in the file.
            ContextoCaja.Invalidar();
        }

        /// <summary>Marca la empresa activa y aplica su conexión (también a ConexionCentral).</summary>
        public static EmpresaProfile EstablecerActiva(int index)
        {
            // An out-of-range index returns null without touching the file or the connection.
            if (index < 1 || index > Count) return null;
            AppConfig.Ini.Write(SecEmpresas, KeyActiva, index.ToString());
            AppConfig.Ini.Save();
            // The profile is read back after the index is saved, so the connection applied matches
            // what the file now holds.
            var emp = Leer(index);
            AplicarABaseDatos(emp);
            ContextoCaja.Invalidar();
            return emp;
        }

        public static void AplicarABaseDatos(EmpresaProfile e)
        {
            AppConfig.SetBaseDatos(e.Servidor, e.BaseDatos, e.WindowsAuth, e.Usuario, e.Password);
            try
            {
                // A failure to reload the central connection string is logged at debug level and
                // swallowed, so the settings written by SetBaseDatos stay in place even when this
                // reload fails.
                ConexionCentral.RecargarCadenaConexion();
            }
            catch (Exception ex) { AppLogger.Debug($"[EmpresasConfig] {ex.Message}"); }
        }
    }
}
