using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.SqlClient;
using System.Text;
using IxriZo.Core.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// Operar la llave de secretos de despliegue (<c>SECRETOS_KEY</c> en <c>conexion.ini</c>) y el re-cifrado
    /// de los secretos que quedaron amarrados a esta máquina.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Los secretos pueden estar cifrados con DPAPI (prefijo <c>DPAPI:</c>, solo legibles en la máquina donde se
    /// cifraron) o con AES-GCM portable (prefijo <c>AESK1:</c>, legibles donde esté la llave de despliegue).
    /// </para>
    /// <para>
    /// <see cref="Revisar"/> cuenta cuántos secretos hay de cada tipo sin tocar nada y <see cref="AplicarLlave"/>
    /// guarda la llave en el ini y re-cifra con AES-GCM todo lo que esta máquina pueda descifrar.
    /// </para>
    /// </remarks>
    public static class SecretosDespliegue
    {
        /// <summary>Nombre de la llave en <c>conexion.ini</c> (sección General).</summary>
        public const string CLAVE_INI = "SECRETOS_KEY";

        private const string SEC_GENERAL = "General";

        private const string PREFIJO_DPAPI = "DPAPI:";
        private const string PREFIJO_AES = "AESK1:";

        /// <summary>¿Hay llave de despliegue disponible en esta máquina?</summary>
        public static bool HayLlave() => SecretProtector.HayLlaveDeDespliegue();

        /// <summary>La llave tal como quedó en el ini de esta máquina (vacía = no hay).</summary>
        public static string LlaveActual()
        {
            // Any error reading the ini is treated as no key, and the value is trimmed the same
            // way it is written.
            try { return (AppConfig.GetGeneral(CLAVE_INI, string.Empty) ?? string.Empty).Trim(); }
            catch { return string.Empty; }
        }

        /// <summary>Llave nueva y criptográficamente usable, para generársela al cliente y a cada tienda.</summary>
        public static string GenerarLlave() => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));

        /// <summary>
        /// Estado sin tocar nada: cuántos secretos están portables, cuántos siguen atados a esta máquina (DPAPI)
        /// y qué orígenes no se pudieron revisar.
        /// </summary>
        public static Estado Revisar()
        {
            var origenes = Localizar().ToList();
            // Only values with a prefix are counted; a value with any other prefix adds to neither
            // count, so Total is the sum of the two counts and not the number of rows found.
            int portables = origenes.Count(o => o.Cifrado.StartsWith(PREFIJO_AES, StringComparison.Ordinal));
            int amarrados = origenes.Count(o => o.Cifrado.StartsWith(PREFIJO_DPAPI, StringComparison.Ordinal));

            FallaInventarioSecretos[] fallas;
            // The failures are copied under the lock so the returned state does not share the
            // static list that the next inventory will clear.
            lock (_fallasInventario) { fallas = _fallasInventario.ToArray(); }

            return new Estado(portables, amarrados, portables + amarrados) { Fallas = fallas };
        }

        /// <summary>
        /// Aplica la llave y re-cifra todo lo que esta máquina SÍ pueda leer (hoy: los secretos amarrados con
        /// DPAPI). Es seguro correrlo varias veces: si la llave ya estaba, no cambia nada.
        /// </summary>
        public static Resultado AplicarLlave(string llaveNueva)
        {
            if (string.IsNullOrWhiteSpace(llaveNueva))
                throw new ArgumentException("La llave no puede ir vacía.", nameof(llaveNueva));

            var origenes = Localizar().ToList();
            var migrar = new List<(Localizado Origen, string Plano)>();
            var noLegibles = new List<string>();

            // The failures copied here belong to the inventory that ToList just ran, so sources
            // that could not be read show up next to the secrets that could not be decrypted.
            lock (_fallasInventario) noLegibles.AddRange(_fallasInventario.Select(f => f.Texto));

            // Desciframos ANTES de tocar nada: cambiar la llave a medias deja secretos imposibles de recuperar.
            int yaPortables = 0;
            foreach (var o in origenes)
            {
                // Every readable secret is decrypted here, under the key still in force, and kept
                // as plain text; an empty plain text counts as unreadable, so nothing is
                // re-encrypted from an empty value.
                if (SecretProtector.TryUnprotect(o.Cifrado, out var plano, out _) && plano.Length > 0)
                    migrar.Add((o, plano));
                else
                    // AES sin la llave o DPAPI de otra máquina: el texto plano no se puede obtener aquí.
                    noLegibles.Add(o.Etiqueta);
            }

            string respaldo = RespaldarIni();

            string llaveAnterior = LlaveActual();
            // The new key is written to the in-memory ini before anything is re-encrypted, so
            // Protect below already uses it; if Save fails, the old value is written back and an
            // exception stops the method before any secret is rewritten.
            AppConfig.Ini.Write(SEC_GENERAL, CLAVE_INI, llaveNueva.Trim());
            // Si la llave no se pudo persistir, los secretos siguen cifrados con la vieja: avisar, no asumir.
            GuardarLlaveOVolver(guardar: () => AppConfig.Ini.Save(), volverAnterior: () => AppConfig.Ini.Write(SEC_GENERAL, CLAVE_INI, llaveAnterior));

            int migrados = 0;
            foreach (var m in migrar)
            {
                var (origen, plano) = m;
                string nuevo = SecretProtector.Protect(plano);
                // If Protect gives nothing, or gives the same text already stored, the row is left
                // as it is and counted as already portable rather than migrated.
                if (string.IsNullOrEmpty(nuevo) || nuevo == origen.Cifrado)
                {
                    yaPortables++;
                    continue;
                }

                try
                {
                    origen.Escribir(nuevo);
                    migrados++;
                }
                catch (Exception ex)
                {
                    // A failed write does not stop the loop: the other secrets are still
                    // re-encrypted and this one is reported with its reason in the unreadable
                    // list.
                    noLegibles.Add(origen.Etiqueta + " (no se pudo guardar: " + ex.Message + ")");
                    AppLogger.Error("[SecretosDespliegue] no se pudo reescribir " + origen.Etiqueta, ex);
                }
            }

            // Runs even when nothing was migrated, so cached configuration values are dropped and
            // read again with the new key.
            ConfigCache.InvalidateAll();
            return new Resultado(migrados, yaPortables, noLegibles, respaldo);
        }

        /// <summary>
        /// Guarda la llave en el ini o, si la escritura falla, vuelve a la llave anterior y avisa.
        /// Quedó internal para poder probarlo sin tocar el ini real.
        /// </summary>
        internal static void GuardarLlaveOVolver(Action guardar, Action volverAnterior)
        {
            try
            {
                guardar();
            }
            catch (Exception ex)
            {
                // The rollback error is only logged, so the original save error is still the one
                // thrown and shown to the user.
                try { volverAnterior(); }
                catch (Exception exV) { AppLogger.Error("[SecretosDespliegue] no se pudo regresar la llave anterior en memoria", exV); }

                AppLogger.Error("[SecretosDespliegue] no se pudo guardar la llave en el conexion.ini; no se re-cifró ningún secreto", ex);
                throw new InvalidOperationException(
                    "No fue posible guardar la llave en el conexion.ini de esta caja (" + ex.Message + "). " +
                    "No se re-cifró ningún secreto y la llave anterior sigue vigente. Debe abrirse IxriZo con permiso para " +
                    "escribir en su carpeta e intentarlo de nuevo.", ex);
            }
        }

        // ------------------------------------------------------------------ origenes

        private static bool EsCifrado(string v) => !string.IsNullOrEmpty(v)
                                                && (v.StartsWith(PREFIJO_DPAPI, StringComparison.Ordinal) ||
                                                    v.StartsWith(PREFIJO_AES, StringComparison.Ordinal));

        /// <summary>
        /// Todos los secretos de despliegue que traen el prefijo: los de la configuración del sistema (global y por
        /// alcance), los de <c>ConfigCorreo</c> y los del propio <c>conexion.ini</c>.
        /// </summary>
        private static IEnumerable<Localizado> Localizar()
        {
            // The failure list is cleared on each new inventory; because this is an iterator, that
            // only happens when the caller starts enumerating, which is why callers call ToList
            // before reading the failures.
            lock (_fallasInventario) _fallasInventario.Clear();
            foreach (var o in DeConfiguracionSistema()) yield return o;
            foreach (var o in DeConfigCorreo()) yield return o;
            foreach (var o in DelIni()) yield return o;
        }

        /// <summary>Los secretos cifrados del <c>conexion.ini</c> que protege <see cref="AppConfig.CifrarSecretosEnPlano"/>.</summary>
        private static IEnumerable<Localizado> DelIni() =>
            from e in AppConfig.Ini.Entradas()
            where AppConfig.EsSecretoIni(e.Seccion, e.Clave)
            let valor = AppConfig.Ini.Read(e.Seccion, e.Clave, string.Empty)
            where EsCifrado(valor)
            select new Localizado("conexion.ini: [" + e.Seccion + "] " + e.Clave, valor,
                v => { AppConfig.Ini.Write(e.Seccion, e.Clave, v); AppConfig.Ini.Save(); });

        private static void Falla(string donde, Exception ex)
        {
            lock (_fallasInventario) _fallasInventario.Add(new FallaInventarioSecretos(donde, ex.Message));
            AppLogger.Error("[SecretosDespliegue] " + donde, ex);
        }

        /// <summary>
        /// Secretos cifrados guardados en <c>ConfiguracionSistema</c> y en la tabla por alcance. Cada origen se
        /// reescribe solo si la fila sigue teniendo el valor que se leyó.
        /// </summary>
        private static IEnumerable<Localizado> DeConfiguracionSistema()
        {
            var origenes = new List<Localizado>();

            try
            {
                List<SecretoDeConfiguracion> leidos;
                using (var cnn = SqlConnectionFactory.OpenNew("DeConfiguracionSistema"))
                    leidos = LeerSecretosDeConfiguracion(cnn, null);

                foreach (var s in leidos)
                    origenes.Add(new Localizado(
                        "Configuración: " + s.Clave + (s.IdCaja.HasValue ? $" (caja {s.IdCaja})" : s.IdTienda.HasValue ? $" (tienda {s.IdTienda})" : ""),
                        s.Valor,
                        v =>
                        {
                            // Each write opens its own connection, because the reading connection
                            // was already closed when the inventory ended.
                            using var cnn = SqlConnectionFactory.OpenNew("DeConfiguracionSistema");
                            // El WHERE lleva el alcance exacto y el valor leído: si ya no coincide, no se escribe y se avisa.
                            if (EscribirSecretoDeConfiguracion(cnn, null, s, v) == 0)
                                throw new InvalidOperationException("el valor cambió mientras se re-cifraba; se deja como está");
                        }));
            }
            catch (Exception ex) { Falla("Configuración del sistema", ex); }
            return origenes;
        }

        /// <summary>
        /// Lee los secretos cifrados de <c>ConfiguracionSistema</c> y, si existe, de <c>ConfiguracionSistemaScope</c>
        /// con su alcance (tienda/caja). Si la tabla por alcance no tiene las columnas esperadas lanza una excepción
        /// para que el llamador lo informe en vez de revisar solo la mitad de los datos.
        /// </summary>
        internal static List<SecretoDeConfiguracion> LeerSecretosDeConfiguracion(SqlConnection cnn, SqlTransaction? tx)
        {
            var encontrados = new List<SecretoDeConfiguracion>();

            using (var cm = new SqlCommand(@"
SELECT Clave, Valor
FROM   dbo.ConfiguracionSistema
WHERE  Valor LIKE 'DPAPI:%' OR Valor LIKE 'AESK1:%'", cnn, tx))
            using (var dr = cm.ExecuteReader())
                while (dr.Read())
                    encontrados.Add(new SecretoDeConfiguracion(
                        dr["Clave"]?.ToString() ?? "", false, null, null, dr["Valor"]?.ToString() ?? ""));

            int tipo;
            using (var cm = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID(N'dbo.ConfiguracionSistemaScope', N'U') IS NULL THEN 0
            WHEN COL_LENGTH('dbo.ConfiguracionSistemaScope','IdTienda') IS NULL
              OR COL_LENGTH('dbo.ConfiguracionSistemaScope','IdCaja') IS NULL THEN 2
            ELSE 1 END", cnn, tx))
                tipo = Convert.ToInt32(cm.ExecuteScalar() ?? 0);

            // Type 0 means there is no scope table, and the global rows alone are the full
            // inventory; type 2 means the table exists but lacks columns, and that is reported
            // instead of ignored.
            if (tipo == 0) return encontrados;
            if (tipo == 2)
                // No se revisa y el llamador lo muestra al usuario: un inventario que mira la mitad de
                // los datos tiene que decirlo.
                throw new InvalidOperationException(
                    "la tabla de configuración por alcance (dbo.ConfiguracionSistemaScope) no tiene las " +
                    "columnas IdTienda e IdCaja; aplique «Verificar/Reparar tablas» y vuelva a intentarlo");

            using (var cm = new SqlCommand(@"
SELECT Clave, IdTienda, IdCaja, Valor
FROM   dbo.ConfiguracionSistemaScope
WHERE  Valor LIKE 'DPAPI:%' OR Valor LIKE 'AESK1:%'", cnn, tx))
            using (var dr = cm.ExecuteReader())
                while (dr.Read())
                    encontrados.Add(new SecretoDeConfiguracion(
                        dr["Clave"]?.ToString() ?? "", true,
                        dr["IdTienda"] == DBNull.Value ? null : Convert.ToInt32(dr["IdTienda"]),
                        dr["IdCaja"]   == DBNull.Value ? null : Convert.ToInt32(dr["IdCaja"]),
                        dr["Valor"]?.ToString() ?? ""));
            return encontrados;
        }

        /// <summary>
        /// Escribe el valor re-cifrado SOLO si la fila sigue siendo la que se leyó (mismo alcance y mismo valor),
        /// para no pisar un cambio hecho mientras tanto ni tocar una fila distinta de la que se revisó. <c>0</c> =
        /// no se escribió (la fila cambió o ya no existe).
        /// </summary>
        internal static int EscribirSecretoDeConfiguracion(SqlConnection cnn, SqlTransaction? tx,
            SecretoDeConfiguracion s, string valorNuevo)
        {
            using var cm = new SqlCommand(s.ConAlcance
                ? @"
UPDATE dbo.ConfiguracionSistemaScope
SET    Valor = @Nuevo
WHERE  Clave = @Clave AND ISNULL(IdTienda,-1) = @T AND ISNULL(IdCaja,-1) = @C
  AND  Valor = @Viejo COLLATE Latin1_General_BIN2"
                : @"
UPDATE dbo.ConfiguracionSistema
SET    Valor = @Nuevo
WHERE  Clave = @Clave AND Valor = @Viejo COLLATE Latin1_General_BIN2",
                cnn, tx);
            cm.Parameters.AddWithValue("@Nuevo", valorNuevo);
            cm.Parameters.AddWithValue("@Viejo", s.Valor);
            cm.Parameters.AddWithValue("@Clave", s.Clave);
            if (s.ConAlcance)
            {
                // Must use the same -1 as the ISNULL in the WHERE clause, or rows with a null
                // scope would never be updated.
                cm.Parameters.AddWithValue("@T", s.IdTienda ?? -1);
                cm.Parameters.AddWithValue("@C", s.IdCaja ?? -1);
            }
            // COLLATE BIN2: la comparación de contenido es binaria, porque los secretos cifrados son case-sensitive.
            return cm.ExecuteNonQuery();
        }

        /// <summary>
        /// Fila de configuración con un secreto cifrado y su alcance (tienda/caja).
        /// </summary>
        internal readonly record struct SecretoDeConfiguracion(string Clave, bool ConAlcance, int? IdTienda, int? IdCaja, string Valor);

        internal static List<string> UltimasFallasDeInventario()
        {
            lock (_fallasInventario) return _fallasInventario.Select(f => f.Texto).ToList();
        }

        private static readonly List<FallaInventarioSecretos> _fallasInventario = new();

        private static IEnumerable<Localizado> DeConfigCorreo()
        {
            var origenes = new List<Localizado>();

            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("DeConfigCorreo");

                using (var cm = new SqlCommand(@"SELECT CASE WHEN OBJECT_ID('dbo.ConfigCorreo','U') IS NULL THEN 0 ELSE 1 END", cnn))
                    if (Convert.ToInt32(cm.ExecuteScalar() ?? 0) != 1) return origenes;

                foreach (var col in new[] { "Password", "ClientSecret", "RefreshToken" })
                {
                    using (var cm = new SqlCommand(@"SELECT CASE WHEN COL_LENGTH('dbo.ConfigCorreo', @c) IS NULL THEN 0 ELSE 1 END", cnn))
                    {
                        cm.Parameters.AddWithValue("@c", col);
                        if (Convert.ToInt32(cm.ExecuteScalar() ?? 0) != 1) continue;
                    }

                    // The column name comes only from the fixed array above, and its existence was
                    // already checked, so only those three names are put inside the brackets.
                    using var cm2 = new SqlCommand($"SELECT IdConfigCorreo, [{col}] AS V FROM dbo.ConfigCorreo", cnn);
                    using var dr = cm2.ExecuteReader();
                    var filas = new List<(int Id, string Valor)>();
                    while (dr.Read()) filas.Add((Convert.ToInt32(dr["IdConfigCorreo"]), dr["V"]?.ToString() ?? ""));
                    // The reader is closed before anything else runs on the same connection, since
                    // a SqlConnection allows only one open reader unless MARS is enabled.
                    dr.Close();

                    foreach (var (idFila, valor) in filas)
                    {
                        if (!EsCifrado(valor)) continue;
                        // Local copies so each write lambda keeps its own column and row id and
                        // not the last values of the loop.
                        var columna = col; var id = idFila;
                        // Etiqueta con prefijo "Correo: " para que el origen se identifique en la lista.
                        origenes.Add(new Localizado("Correo: " + columna, valor, v => EscribirConfigCorreo(columna, id, v)));
                    }
                }
            }
            catch (Exception ex) { Falla("Configuración de correo", ex); }
            return origenes;
        }

        private static void EscribirConfigCorreo(string columna, int id, string valor)
        {
            using var cnn = SqlConnectionFactory.OpenNew("EscribirConfigCorreo");
            // Unlike the system configuration, this UPDATE does not check the value that was read,
            // so a change made in the meantime would be overwritten.
            using var cm = new SqlCommand($"UPDATE dbo.ConfigCorreo SET [{columna}] = @V WHERE IdConfigCorreo = @Id", cnn);
            cm.Parameters.AddWithValue("@V", valor);
            cm.Parameters.AddWithValue("@Id", id);
            cm.ExecuteNonQuery();
        }

        // ------------------------------------------------------------------ ini

        private static string RespaldarIni()
        {
            try
            {
                string ini = AppConfig.GetIniPath();
                if (!File.Exists(ini)) return string.Empty;
                // The timestamp to the second in the name keeps earlier backups; two runs in the
                // same second overwrite the same file.
                string destino = ini + ".bak-secretos-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                File.Copy(ini, destino, overwrite: true);
                return destino;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[SecretosDespliegue.Respaldo] " + ex.Message);
                return string.Empty;
            }
        }

        // ------------------------------------------------------------------ tipos

        /// <summary>
        /// Resultado de la revisión: cuántos secretos son portables, cuántos siguen atados a la máquina y
        /// qué orígenes no se pudieron revisar.
        /// </summary>
        public sealed record Estado(int Portables, int PorMaquina, int Total)
        {
            /// <summary>Orígenes de secretos que el inventario no pudo leer.</summary>
            public IReadOnlyList<FallaInventarioSecretos> Fallas { get; init; } = Array.Empty<FallaInventarioSecretos>();
            /// <summary>
            /// An empty inventory is never reported as fully portable: it needs at least one
            /// secret, none tied to the machine and no source that failed.
            /// </summary>
            public bool TodoPortable => Total > 0 && PorMaquina == 0 && Fallas.Count == 0;
        }

        public sealed record Resultado(int Migrados, int YaPortables, List<string> NoLegibles, string Respaldo);

        /// <summary>Origen de un secreto: su etiqueta, su valor cifrado actual y cómo volver a escribirlo.</summary>
        private sealed record Localizado(string Etiqueta, string Cifrado, Action<string> Escribir);
    }
}
