namespace IxriZo.Configuracion
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Text.RegularExpressions;

    using IxriZo.Helpers;
    using Microsoft.Data.SqlClient;

    /// <summary>
    /// Motor de migraciones: arma la lista ordenada de <see cref="Migrations"/> (los métodos
    /// <c>V###_Nombre(SqlConnection, SqlTransaction)</c> por su número, más las entradas que sólo
    /// tienen su <c>Version…</c> y su <c>Sql…</c>), corre las que faltan en <c>dbo.DbVersion</c> y
    /// registra cada una ahí al terminarla, dentro de su misma transacción.
    /// </summary>
    public static partial class MigrationRunner
    {
        #region Campos
        /// <summary>
        /// Las que deciden su momento con la ventana de mantenimiento (<c>VentanaMantenimiento</c>)
        /// y pueden lanzar <see cref="MigracionPospuestaException"/>: corren en segundo plano.
        /// </summary>
        private static readonly HashSet<string> NombresDiferibles = new(StringComparer.Ordinal)
        {
            nameof(Migrations.V557_IndiceVentasFechaCubreBusqueda),
            nameof(Migrations.V565_IndiceAuditLogPorEntidad),
            nameof(Migrations.V608_IndiceArticulosCodigoBarras),
            nameof(Migrations.V687_PrecioUnitarioCompra),
        };

        private static readonly Lazy<List<MigrationEntry>> _lista = new(ArmarLista);

        [ThreadStatic]
        private static bool _eligioElTecnico;

        private static List<Pospuesta> _ultimasPospuestas = new();
        #endregion

        #region Propiedades
        /// <summary>Versión del programa que corre (la del ensamblado).</summary>
        public static Version AppVersion =>
            typeof(MigrationRunner).Assembly.GetName().Version ?? new Version(1, 0, 0);

        /// <summary>
        /// True mientras corre <see cref="AplicarTodasIdempotente"/> (Verificar/Reparar tablas): lo
        /// pidió el técnico, así que lo pesado se construye ya, sin esperar la ventana nocturna.
        /// </summary>
        internal static bool ElTecnicoEligioElMomento => _eligioElTecnico;
        #endregion

        #region Métodos
        /// <summary>
        /// Corre, en orden, las migraciones del alcance pedido que aún no figuran en
        /// <c>dbo.DbVersion</c>. Una que falla se deshace y se anota en la bitácora; las demás siguen.
        /// </summary>
        internal static void EjecutarPendientes(SqlConnection cn, bool verbose, AlcanceMigracion alcance)
        {
            AsegurarTablaVersiones(cn);
            var aplicadas = LeerAplicadas(cn);
            var pospuestas = new List<Pospuesta>();
            bool diferibles = alcance == AlcanceMigracion.SoloDiferibles;
            foreach (var m in _lista.Value)
            {
                if (m.Diferible != diferibles || aplicadas.Contains(m.Version)) continue;
                try
                {
                    Aplicar(cn, m);
                    if (verbose) AppLogger.Info($"[MigrationRunner] {m.Version} {m.Descripcion} aplicada.");
                }
                catch (MigracionPospuestaException px)
                {
                    pospuestas.Add(new Pospuesta(m.Version, px.ProximaOportunidad, px.Message));
                    AppLogger.Info($"[MigrationRunner] {m.Version} {m.Descripcion} pospuesta: {px.Message}");
                }
                catch (Exception ex)
                {
                    AppLogger.Error($"[MigrationRunner] {m.Version} {m.Descripcion} falló", ex);
                }
            }
            if (diferibles) _ultimasPospuestas = pospuestas;
        }

        /// <summary>
        /// Verificación completa: corre TODAS las migraciones (son idempotentes), registra las que
        /// faltaban y devuelve una línea por cada una; las fallidas empiezan con «FALLO».
        /// </summary>
        internal static List<string> AplicarTodasIdempotente(SqlConnection cn)
        {
            var lineas = new List<string>();
            AsegurarTablaVersiones(cn);
            _eligioElTecnico = true;
            try
            {
                foreach (var m in _lista.Value)
                {
                    try
                    {
                        Aplicar(cn, m);
                        lineas.Add($"OK    {m.Version} {m.Descripcion}");
                    }
                    catch (Exception ex)
                    {
                        lineas.Add($"FALLO {m.Version} {m.Descripcion}: {ex.Message}");
                    }
                }
            }
            finally
            {
                _eligioElTecnico = false;
            }
            return lineas;
        }

        /// <summary>Versiones diferibles que aún no figuran en <c>dbo.DbVersion</c>.</summary>
        internal static List<string> DiferiblesPendientes(SqlConnection cn)
        {
            AsegurarTablaVersiones(cn);
            var aplicadas = LeerAplicadas(cn);
            return _lista.Value.Where(m => m.Diferible && !aplicadas.Contains(m.Version))
                .Select(m => m.Version).ToList();
        }

        /// <summary>Las pospuestas por su ventana en la última pasada de las diferibles.</summary>
        internal static List<Pospuesta> UltimasPospuestas() => new(_ultimasPospuestas);

        /// <summary>Corre una migración y la registra, en una sola transacción.</summary>
        private static void Aplicar(SqlConnection cn, MigrationEntry m)
        {
            using var tx = cn.BeginTransaction();
            try
            {
                m.Ejecutar(cn, tx);
                using (var cmd = new SqlCommand(
                    "IF NOT EXISTS (SELECT 1 FROM dbo.DbVersion WHERE Version = @v) " +
                    "INSERT INTO dbo.DbVersion (Version, Descripcion) VALUES (@v, @d);", cn, tx))
                {
                    cmd.Parameters.AddWithValue("@v", m.Version);
                    cmd.Parameters.AddWithValue("@d", m.Descripcion);
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
            catch
            {
                // A batch error may already have rolled the transaction back on the server.
                if (tx.Connection != null) tx.Rollback();
                throw;
            }
        }

        private static void AsegurarTablaVersiones(SqlConnection cn)
        {
            using var cmd = new SqlCommand(@"
IF OBJECT_ID(N'dbo.DbVersion', N'U') IS NULL
CREATE TABLE dbo.DbVersion (
    Version       NVARCHAR(100) NOT NULL CONSTRAINT PK_DbVersion PRIMARY KEY,
    Descripcion   NVARCHAR(300) NULL,
    FechaAplicada DATETIME      NOT NULL CONSTRAINT DF_DbVersion_FechaAplicada DEFAULT (GETDATE())
);", cn);
            cmd.ExecuteNonQuery();
        }

        private static HashSet<string> LeerAplicadas(SqlConnection cn)
        {
            var r = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var cmd = new SqlCommand("SELECT Version FROM dbo.DbVersion;", cn);
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) r.Add(rd.GetString(0));
            return r;
        }

        /// <summary>
        /// La lista en orden. La versión de cada método es la de la constante <c>Version…</c> que lo
        /// nombra (V582_PreguntaAlImprimirSinHerencia → VersionPreguntaAlImprimir); sin constante,
        /// V100–V189 dan «1.d.u» (V175 → 1.7.5, <see cref="Migrations.VersionRbacCompleto"/>) y las
        /// demás se registran con su propio nombre. Las entradas de sólo SQL (<c>Version…</c> con sus
        /// <c>Sql…</c>/<c>Ddl…</c>/<c>Lotes…</c>, o <c>SqlV###</c> sin método) entran en su lugar: en la serie 1.9.320.x la V
        /// lleva 504 más que la versión (V746_Consolidador es la 1.9.320.242).
        /// </summary>
        private static List<MigrationEntry> ArmarLista()
        {
            const BindingFlags todos = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            var campos = typeof(Migrations).GetFields(todos)
                .Where(f => f.IsLiteral && f.FieldType == typeof(string))
                .OrderBy(f => f.MetadataToken).ToList();
            var versiones = campos.Where(f => f.Name.StartsWith("Version", StringComparison.Ordinal))
                .ToDictionary(f => f.Name.Substring("Version".Length), f => (string)f.GetRawConstantValue());
            var patron = new Regex(@"^V(\d+)_(\w+)$");
            var metodos = typeof(Migrations).GetMethods(todos)
                .Where(mi => !mi.IsPrivate && mi.ReturnType == typeof(void) && patron.IsMatch(mi.Name)
                    && mi.GetParameters().Select(p => p.ParameterType)
                        .SequenceEqual(new[] { typeof(SqlConnection), typeof(SqlTransaction) }))
                .ToList();
            var nombres = new HashSet<string>(metodos.Select(mi => patron.Match(mi.Name).Groups[2].Value));

            var lista = new List<(int Orden, string Nombre, MigrationEntry Entrada)>();
            foreach (var mi in metodos)
            {
                var g = patron.Match(mi.Name).Groups;
                int n = int.Parse(g[1].Value);
                string nombre = g[2].Value;
                string version = versiones.TryGetValue(nombre, out var v) ? v
                    : versiones.Where(kv => !nombres.Contains(kv.Key) && nombre.StartsWith(kv.Key, StringComparison.Ordinal))
                        .OrderByDescending(kv => kv.Key.Length).Select(kv => kv.Value).FirstOrDefault()
                    ?? (n >= 100 && n < 190 ? $"1.{n / 10 % 10}.{n % 10}" : mi.Name);
                var accion = (Action<SqlConnection, SqlTransaction>)Delegate.CreateDelegate(
                    typeof(Action<SqlConnection, SqlTransaction>), mi);
                lista.Add((n, mi.Name, new MigrationEntry(version, nombre, accion, NombresDiferibles.Contains(mi.Name))));
            }

            // Entradas de sólo SQL: sus Sql…/Ddl… (Sql…Nombre también), sus Lotes… y sus parejas
            // (acción, pantalla), constantes o static readonly; cada acción se ancla a su pantalla.
            var anclar = (Action<SqlConnection, SqlTransaction, string, string, string>)Delegate.CreateDelegate(
                typeof(Action<SqlConnection, SqlTransaction, string, string, string>), typeof(Migrations).GetMethod("SembrarPermisoAnclado", todos));
            foreach (var kv in versiones.Where(kv => !nombres.Contains(kv.Key)))
            {
                var valores = typeof(Migrations).GetFields(todos).OrderBy(f => f.MetadataToken)
                    .Where(f => Regex.IsMatch(f.Name, $@"^((Sql|Ddl)({kv.Key}\w*|\w*{kv.Key})|(Lotes)?{kv.Key})$"))
                    .Select(f => f.GetValue(null)).ToList();
                var sqls = valores.SelectMany(v => v as string[] ?? (v is string s ? new[] { s } : new string[0])).ToList();
                var parejas = valores.OfType<(string Accion, string Pantalla)[]>().SelectMany(p => p).ToList();
                var partes = kv.Value.Split('.');
                if (sqls.Count + parejas.Count == 0 || partes.Length != 4 || partes[2] != "320") continue;
                lista.Add((int.Parse(partes[3]) + 504, kv.Key, new MigrationEntry(kv.Value, kv.Key, (c, t) =>
                {
                    sqls.ForEach(s => Ejecutar(c, t, s));
                    parejas.ForEach(p => anclar(c, t, p.Accion, p.Pantalla,
                        IxriZo.Security.Permisos.Catalogo.First(d => d.Clave == p.Accion).Modulo));
                })));
            }
            foreach (var f in campos)
            {
                var m = Regex.Match(f.Name, @"^SqlV(\d+)$");
                if (!m.Success || metodos.Any(mi => mi.Name.StartsWith("V" + m.Groups[1].Value + "_", StringComparison.Ordinal)))
                    continue;
                string sql = (string)f.GetRawConstantValue();
                lista.Add((int.Parse(m.Groups[1].Value), f.Name, new MigrationEntry("V" + m.Groups[1].Value, f.Name,
                    (c, t) => Ejecutar(c, t, sql))));
            }

            return lista.OrderBy(x => x.Orden).ThenBy(x => x.Nombre, StringComparer.Ordinal)
                .Select(x => x.Entrada).ToList();
        }

        private static void Ejecutar(SqlConnection c, SqlTransaction t, string sql)
        {
            using var cmd = new SqlCommand(sql, c, t) { CommandTimeout = Math.Max(120, c.ConnectionTimeout) };
            cmd.ExecuteNonQuery();
        }
        #endregion
    }
}
