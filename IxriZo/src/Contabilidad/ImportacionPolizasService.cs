/*
 * Imports accounting policies from a file into the ledger, and keeps the records that stop the
 * same policy from entering twice. Leer reads the bytes, picks a format from the extension and the
 * first line, parses them through ImportacionPolizas and attaches a hash of the content. Planear
 * and ImportarEnTrx then cross the parsed policies with three inputs: the account catalog, the
 * account mappings saved by Asignar, and the origin keys already in the ledger. ImportarEnTrx
 * takes an application lock, writes one header row, then writes each policy through PolizaLibro
 * with its detail and voucher rows, and finally an audit entry, all in one transaction. Planear,
 * Asignar, Historial and the import path check EsquemaDisponible first, and tables are never
 * created here.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using IxriZo.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Contabilidad
{
    // ============================================================
    // Importacion masiva de polizas: lectura del archivo + alta
    // ============================================================

    public static class ImportacionPolizasService
    {
        // El origen que queda en la poliza, para que se vea de donde vino.
        public const string Origen = "Importacion";
        /// <summary>
        /// Name of the server-side application lock taken in ImportarEnTrx; every run that uses
        /// this same name waits for the others.
        /// </summary>
        private const string Recurso = "IxriZo.ImportacionPolizas";
        /// <summary>
        /// Message thrown by each entry point when any of the four import tables is missing.
        /// </summary>
        private const string SinEsquema = "Esta base todavía no tiene la importación de pólizas (falta la migración V695). Corra Verificar/Reparar tablas.";

        // Misma red de seguridad que el resto de los servicios de acceso viejo: las tablas las
        // crea o repara el catalogo de migraciones y el Verificar Tablas. NO se crean aqui.
        internal static bool EsquemaDisponible(SqlConnection cnn, SqlTransaction trx = null)
        {
            // Returns true only when all four tables exist, so one missing table disables the
            // whole feature. The optional trx lets it run on a connection that already has an open
            // transaction.
            using (var cmd = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID(N'dbo.ImportacionesPolizas', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.ImportacionPolizasDetalle', N'U') IS NOT NULL
             AND OBJECT_ID(N'dbo.ImportacionCuentasAsignadas', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.PolizaComprobantesImportados', N'U') IS NOT NULL
            THEN 1 ELSE 0 END", cnn, trx))
                return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        }

        internal static Helpers.ResultadoSonda SondearEsquema()
        {
            // The connection is supplied by SondaEsquema to the lambda; this method opens none
            // itself.
            return Helpers.SondaEsquema.Preguntar("ImportacionPolizasService",
                cnn => EsquemaDisponible(cnn), null);
        }
        /// <summary>
        /// Public shortcut that keeps only the Disponible flag of the probe result.
        /// </summary>
        public static bool EsquemaDisponible() => SondearEsquema().Disponible;

        // ------------------------------------------------------------
        // Lectura del archivo
        // ------------------------------------------------------------

        public static FormatoImportacionPolizas FormatoDe(string ruta, byte[] contenido)
        {
            // A null path becomes an empty extension, which falls through to Plantilla.
            var ext = Path.GetExtension(ruta ?? "").ToLowerInvariant();
            // XML is chosen from the extension alone, without looking at the content.
            if (ext == ".xml") return FormatoImportacionPolizas.Xml;
            // El TXT laminar de CONTPAQi: la primera poliza abre con una P.
            if (ext == ".txt")
            {
                // Trims a trailing '\r' from each line and skips blank lines. For example, "\r\nP
                // 1\r\n" yields "P 1" as the first line. Leading spaces are kept, so " P 1" would
                // not match below.
                var primera = Texto(contenido).Split('\n').Select(l => l.TrimEnd('\r')).FirstOrDefault(l => l.Trim().Length > 0);
                // Needs the literal "P " with a space, compared ordinally. A .txt file that is
                // empty or starts any other way is read as a template.
                if (primera != null && primera.StartsWith("P ", StringComparison.Ordinal)) return FormatoImportacionPolizas.Contpaqi;
            }
            // Every other extension, and any .txt file not recognized above, goes to the template
            // reader.
            return FormatoImportacionPolizas.Plantilla;
        }

        public static ArchivoPolizas Leer(string ruta)
        {
            // The bytes read here feed format detection, the text parsers and the hash. The
            // template branch reads the file again by path through LeerCeldas.
            var bytes = File.ReadAllBytes(ruta);
            var formato = FormatoDe(ruta, bytes);
            // XML gets the raw bytes. The TXT text is decoded by Texto and its CRLF or LF endings
            // are unified to \n before splitting, so each array element is one line.
            var lectura = formato switch
            {
                FormatoImportacionPolizas.Xml => ImportacionPolizas.LeerXmlSat(bytes),
                FormatoImportacionPolizas.Contpaqi => ImportacionPolizas.LeerContpaqi(
                        System.Text.RegularExpressions.Regex.Replace(Texto(bytes), @"\r\n|\n", "\n").Split('\n')),
                _ => ImportacionPolizas.LeerPlantilla(Inventario.ImportacionArchivo.LeerCeldas(ruta)),
            };
            // The hash is computed from the raw bytes read above; it is later stored as Char(64),
            // and its first 12 characters go into the audit text.
            return new ArchivoPolizas(ruta, formato, lectura, ImportacionPolizas.Huella(bytes));
        }

        // El XML y el TXT de CONTPAQi salen capturados por quien los intercambia: hay cuentas con acento y con eñe.
        private static string Texto(byte[] bytes)
        {
            // The strict decoder (throwOnInvalidBytes true) raises on invalid UTF-8 instead of
            // inserting replacement characters. A leading BOM character is removed.
            try { return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
            catch (DecoderFallbackException)
            {
                // The code-pages provider must be registered before code page 1252 can be obtained
                // on .NET Core and later.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                // Fallback for files that are not valid UTF-8: they are decoded with the
                // single-byte code page 1252, which keeps accents and ñ.
                return Encoding.GetEncoding(1252).GetString(bytes);
            }
        }

        // ------------------------------------------------------------
        // Plantilla descargable
        // ------------------------------------------------------------

        public static void EscribirPlantilla(string ruta)
        {
            // Quotes a field only when it contains a comma or a quote, doubling the inner quotes.
            // For example, ab"c becomes "ab""c".
            static string C(string s) => s.Contains(',') || s.Contains('"') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(",", ImportacionPolizas.EncabezadosPlantilla.Select(C)));
            foreach (var fila in ImportacionPolizas.EjemploPlantilla()) sb.AppendLine(string.Join(",", fila.Select(C)));
            // UTF8Encoding(true) writes a UTF-8 byte order mark at the start of the file.
            File.WriteAllText(ruta, sb.ToString(), new UTF8Encoding(true));
        }

        // ------------------------------------------------------------
        // Catalogo y asignaciones
        // ------------------------------------------------------------

        internal static List<CuentaCatalogoImportacion> Catalogo(SqlConnection cnn, SqlTransaction trx)
        {
            // DeTitulo may be absent from the table. In that case every account is read as a
            // non-title account.
            bool conTitulo = Columna(cnn, trx, "CuentasContables", "DeTitulo");
            var lista = new List<CuentaCatalogoImportacion>();
            // Inactive accounts are included with their flag. A NULL Activo counts as active, and
            // a NULL code or name becomes empty.
            using (var cmd = new SqlCommand($@"
SELECT IdCuenta, ISNULL(Codigo, N'') AS Codigo, ISNULL(Nombre, N'') AS Nombre,
       {(conTitulo ? "ISNULL(DeTitulo, 0)" : "CAST(0 AS BIT)")} AS DeTitulo, ISNULL(Activo, 1) AS Activo
  FROM dbo.CuentasContables", cnn, trx))
            using (var rd = cmd.ExecuteReader())
                while (rd.Read())
                    lista.Add(new CuentaCatalogoImportacion(rd.GetInt32(0), rd.GetString(1).Trim(), rd.GetString(2),
                        Convert.ToBoolean(rd["DeTitulo"]), Convert.ToBoolean(rd["Activo"])));
            return lista;
        }

        public static List<CuentaCatalogoImportacion> Catalogo()
        {
            // Opens its own connection and reads without a transaction.
            using (var cnn = SqlConnectionFactory.OpenNew())
                return Catalogo(cnn, null);
        }

        /// <summary>Lo que ya resolvio el administrador la vez pasada: la cuenta que manda el SAT apunta directo.</summary>
        internal static Dictionary<string, int> Asignadas(SqlConnection cnn, SqlTransaction trx, int? idRazonSocial)
        {
            // Keys are case-insensitive, so an origin account "abc" in the file finds a mapping
            // saved as "ABC".
            var dic = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = new SqlCommand("SELECT CuentaOrigen, IdCuenta FROM dbo.ImportacionCuentasAsignadas WHERE IdRazonSocial = @rz", cnn, trx))
            {
                // A null razón social is queried as 0 (GetValueOrDefault), the same value Asignar
                // stores for it.
                cmd.Parameters.Add("@rz", SqlDbType.Int).Value = idRazonSocial.GetValueOrDefault();
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read()) dic[rd.GetString(0).Trim()] = rd.GetInt32(1);
            }
            return dic;
        }

        public static void Asignar(int? idRazonSocial, string cuentaOrigen, int idCuenta)
        {
            // A null origin becomes empty and is rejected. The 60-character limit matches the
            // NVarChar(60) parameter below.
            var origen = (cuentaOrigen ?? "").Trim();
            if (origen.Length == 0) throw new InvalidOperationException("La partida no trae cuenta: corrija el archivo.");
            if (origen.Length > 60) throw new InvalidOperationException("La cuenta del archivo pasa de 60 caracteres: corrija el archivo.");

            using (var cnn = SqlConnectionFactory.OpenNew())
            using (var trx = cnn.BeginTransaction())
            {
                if (!EsquemaDisponible(cnn, trx)) throw new InvalidOperationException(SinEsquema);
                // The target account is revalidated against the catalog read inside this
                // transaction, so the account the user chose may already be gone.
                var cat = Catalogo(cnn, trx).FirstOrDefault(c => c.IdCuenta == idCuenta)
                          ?? throw new InvalidOperationException("Esa cuenta ya no está en el catálogo.");
                // Title accounts and inactive accounts cannot receive entries, so they are refused
                // as targets.
                if (cat.DeTitulo || !cat.Activa)
                    throw new InvalidOperationException($"La cuenta {cat.Codigo} {(cat.DeTitulo ? "es de título (no recibe partidas)" : "está inactiva")}: elija otra.");

                int? anterior = null;
                // UPDLOCK with HOLDLOCK keeps the row, or the gap where it would go, locked until
                // commit. Two concurrent Asignar calls for the same origin therefore cannot both
                // see no row and both insert.
                using (var cmd = new SqlCommand("SELECT IdCuenta FROM dbo.ImportacionCuentasAsignadas WITH (UPDLOCK, HOLDLOCK)\r\n WHERE IdRazonSocial = @rz AND CuentaOrigen = @o", cnn, trx))
                {
                    cmd.Parameters.Add("@rz", SqlDbType.Int).Value = idRazonSocial.GetValueOrDefault();
                    cmd.Parameters.Add("@o", SqlDbType.NVarChar, 60).Value = origen;
                    // ExecuteScalar returns null when no row exists, so anterior stays null and
                    // the INSERT branch is taken.
                    if (cmd.ExecuteScalar() is int prev) anterior = prev;
                }
                if (anterior == idCuenta) { trx.Commit(); return; }   // ya estaba: no se reescribe ni se anota

                // anterior chooses between INSERT and UPDATE. The timestamp is the SQL expression
                // from HorarioSistema, inlined into the statement.
                using (var cmd = new SqlCommand(anterior == null
                    ? "INSERT INTO dbo.ImportacionCuentasAsignadas (IdRazonSocial, CuentaOrigen, IdCuenta, IdUsuario, Fecha) VALUES (@rz, @o, @c, @u, " + HorarioSistema.SqlAhora() + ")"
                    : "UPDATE dbo.ImportacionCuentasAsignadas SET IdCuenta = @c, IdUsuario = @u, Fecha = " + HorarioSistema.SqlAhora() + " WHERE IdRazonSocial = @rz AND CuentaOrigen = @o", cnn, trx))
                {
                    cmd.Parameters.Add("@rz", SqlDbType.Int).Value = idRazonSocial.GetValueOrDefault();
                    cmd.Parameters.Add("@o", SqlDbType.NVarChar, 60).Value = origen;
                    cmd.Parameters.Add("@c", SqlDbType.Int).Value = idCuenta;
                    // With no current user, NULL is stored.
                    cmd.Parameters.Add("@u", SqlDbType.Int).Value = (object)Program.UsuarioActual?.IdUsuario ?? DBNull.Value;
                    cmd.ExecuteNonQuery();
                }
                // The audit entry is written in the same transaction, so a failed commit leaves
                // neither the mapping nor its log. The text includes the previous account Id when
                // one is replaced.
                AuditLogService.LogEnTrx(cnn, trx, "Contabilidad", "Cuenta asignada al importar pólizas",
                    $"La cuenta «{origen}» de los archivos importados va a {cat.Codigo} {cat.Nombre}" + (anterior != null ? $" (antes iba a la cuenta con Id {anterior})." : "."),
                    "RazonSocial", (idRazonSocial ?? 0).ToString(CultureInfo.InvariantCulture), "Info", "ImportacionPolizasService");
                trx.Commit();
            }
        }

        /// <summary>Qué pólizas del libro vienen de un XML/TXT/Excel: para no volver a importarlas.</summary>
        internal static HashSet<string> YaImportadas(SqlConnection cnn, SqlTransaction trx, int? idRazonSocial)
        {
            // The razón social filter is applied only when Polizas has that column.
            bool rz = Columna(cnn, trx, "Polizas", "IdRazonSocial");
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only detail rows whose policy passes the PolizaLibroSql filters are returned. A
            // detail row alone does not mark an origin key as imported.
            using (var cmd = new SqlCommand(@"
SELECT d.ClaveOrigen
  FROM dbo.ImportacionPolizasDetalle d
 INNER JOIN dbo.Polizas p ON p.IdPoliza = d.IdPoliza
 WHERE " + Core.Contabilidad.PolizaLibroSql.SinContraAsiento("p") + Core.Contabilidad.PolizaLibroSql.FiltroRazon("p", rz), cnn, trx))
            {
                // The parameter is added only when the razón social filter uses it.
                if (rz) cmd.Parameters.Add("@rz", SqlDbType.Int).Value = (object)idRazonSocial ?? DBNull.Value;
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read()) set.Add(rd.GetString(0));
            }
            return set;
        }

        // ------------------------------------------------------------
        // Planear (solo lee) e Importar (crea los borradores)
        // ------------------------------------------------------------

        /// <summary>Lo que pasaria con el archivo: el cruce con el catalogo y con lo ya importado.</summary>
        public static PlanImportacionPolizas Planear(ArchivoPolizas archivo, int? idRazonSocial, string rfcLibro)
        {
            using (var cnn = SqlConnectionFactory.OpenNew())
            {
                if (!EsquemaDisponible(cnn)) throw new InvalidOperationException(SinEsquema);
                // Read-only preview on a connection without a transaction and without the lock.
                // ImportarEnTrx builds its own plan again, so this result is not reused for the
                // import.
                return ImportacionPolizas.Planear(archivo.Formato, archivo.Lectura, Catalogo(cnn, null), Asignadas(cnn, null, idRazonSocial), YaImportadas(cnn, null, idRazonSocial), rfcLibro);
            }
        }

        /// <summary>
        /// Importa en UNA sola transaccion: o entran TODAS, o no entra ninguna. Una poliza que ya habia
        /// entrado no se vuelve a registrar.
        /// </summary>
        public static ResultadoImportacionPolizas Importar(ArchivoPolizas archivo, ModoImportacionPolizas modo, int? idRazonSocial, string rfcLibro)
        {
            using (var cnn = SqlConnectionFactory.OpenNew())
            using (var trx = cnn.BeginTransaction())
            {
                try
                {
                    // Every write happens through this one transaction. A throw anywhere inside
                    // leaves nothing committed.
                    var dto = ImportarEnTrx(cnn, trx, archivo, modo, idRazonSocial, rfcLibro, Program.UsuarioActual?.IdUsuario);
                    trx.Commit();
                    return dto;
                }
                catch
                {
                    // An error during rollback is swallowed so that the original exception is the
                    // one rethrown.
                    try { trx.Rollback(); } catch { }
                    throw;
                }
            }
        }

        // Misma logica que Importar, sin abrir ni confirmar la transaccion: para quien ya lleva la suya.
        internal static ResultadoImportacionPolizas ImportarEnTrx(SqlConnection cnn, SqlTransaction trx, ArchivoPolizas archivo, ModoImportacionPolizas modo, int? idRazonSocial, string rfcLibro, int? idUsuario)
        {
            // Checked inside the caller's transaction, before any lock or write.
            if (!EsquemaDisponible(cnn, trx)) throw new InvalidOperationException(SinEsquema);

            // Serializa el antimporte: sin candado, dos corridas a la vez
            // importarian la misma poliza dos veces.
            using (var cmd = new SqlCommand("DECLARE @s INT; EXEC @s = sp_getapplock @Resource = @r, @LockMode = 'Exclusive', @LockOwner = 'Transaction', @LockTimeout = 15000; SELECT @s;", cnn, trx))
            {
                // LockOwner Transaction releases the lock at commit or rollback. The timeout of
                // 15000 ms is 15 seconds, and a negative return means the lock was not granted.
                cmd.Parameters.AddWithValue("@r", Recurso);
                if (Convert.ToInt32(cmd.ExecuteScalar()) < 0)
                    throw new InvalidOperationException("No se importó nada: otra importación de pólizas está en curso. Intente de nuevo en un momento.");
            }

            // The plan is rebuilt under the lock and inside the transaction, so it sees keys
            // committed by any run that finished while this one waited.
            var plan = ImportacionPolizas.Planear(archivo.Formato, archivo.Lectura, Catalogo(cnn, trx), Asignadas(cnn, trx, idRazonSocial), YaImportadas(cnn, trx, idRazonSocial), rfcLibro);
            // Any blocker stops the whole import. At most 15 are listed; for example, 20 blockers
            // show 15 lines and then "… y 5 más."
            if (plan.Bloqueos.Count > 0)
                throw new InvalidOperationException("No se importó nada:\n• " + string.Join("\n• ", plan.Bloqueos.Take(15))
                    + (plan.Bloqueos.Count > 15 ? $"\n… y {plan.Bloqueos.Count - 15} más." : ""));
            // With nothing to enter, the message tells apart a file whose policies were all
            // imported already from a file that has no policies at all.
            if (plan.Entran.Count == 0)
                throw new InvalidOperationException(plan.Omitidas.Count > 0 ? $"Las {plan.Omitidas.Count} pólizas del archivo ya se habían importado y siguen en el libro: no hay nada nuevo." : "El archivo no trae pólizas que importar.");

            // Sum of the entering policies only; it is rounded to two decimals only where it is
            // stored.
            decimal cargos = plan.Entran.Sum(p => p.Cargos);
            string nombre = Path.GetFileName(archivo.Ruta);
            // Cut to 260 characters to fit the NVarChar(260) parameter.
            if (nombre.Length > 260) nombre = nombre.Substring(0, 260);

            int idImportacion;
            // The header goes in first, because its identity links every detail row.
            // SCOPE_IDENTITY returns the identity created in this batch.
            using (var cmd = new SqlCommand(@"
INSERT INTO dbo.ImportacionesPolizas (IdRazonSocial, Formato, Archivo, Huella, Modo, Polizas, Omitidas, Cargos, IdUsuario, Fecha)
VALUES (@rz, @f, @a, @h, @m, @n, @o, @c, @u, " + HorarioSistema.SqlAhora() + @");
SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn, trx))
            {
                cmd.Parameters.Add("@rz", SqlDbType.Int).Value = idRazonSocial ?? (object)DBNull.Value;
                // The format is stored as the enum's numeric value.
                cmd.Parameters.Add("@f", SqlDbType.TinyInt).Value = (byte)archivo.Formato;
                cmd.Parameters.Add("@a", SqlDbType.NVarChar, 260).Value = nombre;
                cmd.Parameters.Add("@h", SqlDbType.Char, 64).Value = archivo.Huella;
                cmd.Parameters.Add("@m", SqlDbType.NVarChar, 12).Value = modo == ModoImportacionPolizas.Registrada ? "Registrada" : "Preliminar";
                cmd.Parameters.Add("@n", SqlDbType.Int).Value = plan.Entran.Count;
                cmd.Parameters.Add("@o", SqlDbType.Int).Value = plan.Omitidas.Count;
                cmd.Parameters.Add("@c", SqlDbType.Decimal).Value = Math.Round(cargos, 2);
                cmd.Parameters.Add("@u", SqlDbType.Int).Value = idUsuario ?? (object)DBNull.Value;
                idImportacion = Convert.ToInt32(cmd.ExecuteScalar());
            }

            // Counts voucher UUIDs that were skipped for bad form. It goes back in the result and
            // never aborts the import.
            int aviso = 0;
            foreach (var pol in plan.Entran)
            {
                // Each origin account is looked up by its trimmed text in plan.Cuentas, and the
                // ledger receives the catalog code. A missing key throws and rolls everything
                // back.
                var partidas = pol.Partidas.Select(x => new PolizaLibro.Partida(
                    plan.Cuentas[x.Cuenta.Trim()].Codigo, Recortar(x.Concepto, 200), x.Cargo, x.Abono)).ToList();
                // Example: number " 17 " gives the key "IMP-17", cut to 40 characters.
                string clave = Recortar("IMP-" + pol.Numero.Trim(), 40);
                // An empty concept is replaced by a text built from the policy number.
                string concepto = Recortar(pol.Concepto.Length > 0 ? pol.Concepto : "Póliza " + pol.Numero + " importada", 200);

                // Registrada posts the policy to the ledger, while any other mode saves a draft.
                // Both write in this transaction and report failure as a null Id with text in err.
                int? id = modo == ModoImportacionPolizas.Registrada
                    ? PolizaLibro.RegistrarEnTrx(cnn, trx, "Manual", Origen, null, clave, concepto, partidas, out string err, null, pol.Fecha, pol.Tipo, false, false, idRazonSocial)
                    : PolizaLibro.RegistrarBorradorEnTrx(cnn, trx, "Manual", Origen, clave, concepto, partidas, out err, null, pol.Fecha, pol.Tipo, idRazonSocial);
                string que = "la póliza «" + pol.Numero + "» del " + pol.Fecha.ToString("dd/MM/yyyy", Mx);
                // One failed policy aborts the whole file; the caller's rollback undoes the header
                // and the earlier policies.
                if (id == null)
                    throw new InvalidOperationException("No se importó nada: " + que + " no se pudo escribir. " + err);

                if (modo == ModoImportacionPolizas.Registrada)
                {
                    // La fecha la decide el archivo y NUNCA la mueve el periodo contable: si cae en un
                    // periodo cerrado se detiene y avisa, para reabrir el periodo o traerla como preliminar.
                    using (var cmd = new SqlCommand("SELECT CAST(Fecha AS DATE) FROM dbo.Polizas WHERE IdPoliza = @id", cnn, trx))
                    {
                        cmd.Parameters.Add("@id", SqlDbType.Int).Value = id.Value;
                        if (cmd.ExecuteScalar() is DateTime paraFecha && paraFecha.Date != pol.Fecha.Date)
                            throw new InvalidOperationException("No se importó nada: " + que + $" cae en un periodo contable CERRADO, y registrarla la habría movido al {paraFecha.ToString("dd/MM/yyyy", Mx)}. "
                                + "Una póliza importada conserva su fecha: reabra ese periodo, o impórtelas como preliminares (se aprueban cuando el periodo admita asientos).");
                    }
                }

                // This row's ClaveOrigen is what YaImportadas reads on the next run to skip this
                // policy.
                using (var cmd = new SqlCommand(@"INSERT INTO dbo.ImportacionPolizasDetalle (IdImportacion, IdPoliza, ClaveOrigen, NumeroOrigen)
VALUES (@i, @p, @c, @n)", cnn, trx))
                {
                    cmd.Parameters.Add("@i", SqlDbType.Int).Value = idImportacion;
                    cmd.Parameters.Add("@p", SqlDbType.Int).Value = id.Value;
                    // The key comes from ImportacionPolizas for this format and is cut to 120
                    // characters.
                    cmd.Parameters.Add("@c", SqlDbType.NVarChar, 120).Value = Recortar(ImportacionPolizas.ClaveOrigen(archivo.Formato, pol), 120);
                    cmd.Parameters.Add("@n", SqlDbType.NVarChar, 60).Value = Recortar(pol.Numero.Trim(), 60);
                    cmd.ExecuteNonQuery();
                }

                // Los CFDI de la poliza se registran con su RFC y su monto cuando el archivo los trae,
                // incluso en preliminar.
                foreach (var c in pol.Partidas.Where(x => !string.IsNullOrWhiteSpace(x.Uuid))
                                              .GroupBy(x => x.Uuid.Trim().ToUpperInvariant()).ToList())
                {
                    var x = c.First();

                    // When the entry has no RFC, the comprobante uses a fixed default RFC, trimmed
                    // and upper-cased.
                    var comprobante = new ComprobanteNacional(
                        c.Key,
                        (x.Rfc ?? "XAXX010101000").Trim().ToUpperInvariant(),
                        x.MontoCfdi ?? 0m,
                        null,
                        null);

                    // Only the canonical 8-4-4-4-12 hexadecimal form passes; the key is already
                    // upper-cased. Anything else is counted in aviso and skipped.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(c.Key, @"^[A-F0-9]{8}-[A-F0-9]{4}-[A-F0-9]{4}-[A-F0-9]{4}-[A-F0-9]{12}$"))
                        { aviso++; continue; }
                    using (var cmd = new SqlCommand(@"INSERT INTO dbo.PolizaComprobantesImportados (IdPoliza, Uuid, Rfc, MontoTotal)
VALUES (@p, @u, @r, @m)", cnn, trx))
                    {
                        cmd.Parameters.Add("@p", SqlDbType.Int).Value = id.Value;
                        cmd.Parameters.Add("@u", SqlDbType.Char, 36).Value = c.Key;
                        // The RFC is stored only when the entry supplied one and it fits in 13
                        // characters, so the default never reaches the table.
                        cmd.Parameters.Add("@r", SqlDbType.NVarChar, 13).Value = !string.IsNullOrEmpty(x.Rfc) && comprobante.Rfc.Length <= 13 ? (object)comprobante.Rfc : DBNull.Value;
                        // A missing amount is stored as NULL instead of 0.
                        cmd.Parameters.Add("@m", SqlDbType.Decimal).Value = x.MontoCfdi != null ? (object)Math.Round(x.MontoCfdi.Value, 2) : DBNull.Value;
                        cmd.ExecuteNonQuery();
                    }
                }
            }

            // Readable label for the source, used only in the audit text.
            string fuente = archivo.Formato == FormatoImportacionPolizas.Xml ? "XML de pólizas del SAT"
                          : archivo.Formato == FormatoImportacionPolizas.Contpaqi ? "TXT de CONTPAQi" : "plantilla";
            // The summary is cut to 1000 characters. Amounts and dates use the es-MX culture.
            AuditLogService.LogEnTrx(cnn, trx, "Contabilidad", "Pólizas importadas",
                Recortar($"{plan.Entran.Count} póliza(s) " + (modo == ModoImportacionPolizas.Registrada ? "REGISTRADAS en el libro" : "como documentos preliminares")
                         + $" desde «{nombre}» ({fuente}, huella {archivo.Huella.Substring(0, 12)}…), cargos {cargos.ToString("C2", Mx)}; {plan.Omitidas.Count} omitida(s) por estar ya importadas.", 1000),
                "ImportacionPolizas", idImportacion.ToString(CultureInfo.InvariantCulture), "Info", "ImportacionPolizasService");
            // Returns the counts and the cargos unrounded, plus the number of skipped UUIDs.
            return new ResultadoImportacionPolizas(idImportacion, plan.Entran.Count, plan.Omitidas.Count, cargos, aviso);
        }

        // ------------------------------------------------------------
        // Historial (lo que ya entro, para saber que no se re-carga)
        // ------------------------------------------------------------

        public static DataTable Historial(int? idRazonSocial)
        {
            using (var cnn = SqlConnectionFactory.OpenNew())
            {
                if (!EsquemaDisponible(cnn)) throw new InvalidOperationException(SinEsquema);
                // The username join is added only when Usuarios.Usuario exists; otherwise the
                // column is empty text.
                bool tieneUsuario = Columna(cnn, null, "Usuarios", "Usuario");
                // Returns the 200 most recent imports, newest first. Formato holds the stored
                // numeric code turned into a label, with codes other than 1 and 3 shown as
                // template.
                using (var cmd = new SqlCommand($@"
SELECT TOP 200 i.IdImportacion, i.Fecha, i.Archivo,
       CASE i.Formato WHEN 1 THEN N'XML del SAT' WHEN 3 THEN N'CONTPAQi' ELSE N'Plantilla' END AS Formato,
       i.Modo, i.Polizas, i.Omitidas, i.Cargos, {(tieneUsuario ? "ISNULL(u.Usuario, N'')" : "N''")} AS Usuario
  FROM dbo.ImportacionesPolizas i
  {(tieneUsuario ? "LEFT JOIN dbo.Usuarios u ON u.IdUsuario = i.IdUsuario" : "")}
 WHERE ISNULL(i.IdRazonSocial, 0) = ISNULL(@rz, 0)
 ORDER BY i.IdImportacion DESC", cnn))
                {
                    // A null razón social is sent as NULL, which the ISNULL in the query treats as
                    // 0.
                    cmd.Parameters.Add("@rz", SqlDbType.Int).Value = idRazonSocial ?? (object)DBNull.Value;
                    var dt = new DataTable();
                    using (var da = new SqlDataAdapter(cmd)) da.Fill(dt);
                    return dt;
                }
            }
        }

        // ------------------------------------------------------------

        private static string Recortar(string s, int max)
        {
            // Null becomes empty. The cut counts UTF-16 characters; for example, ("abcdef", 4)
            // gives "abcd".
            s ??= "";
            return s.Length <= max ? s : s.Substring(0, max);
        }

        private static bool Columna(SqlConnection cnn, SqlTransaction trx, string tabla, string col)
        {
            // COL_LENGTH returns NULL when the table or the column does not exist, which this
            // method reports as false.
            using (var cmd = new SqlCommand("SELECT COL_LENGTH(@t, @c)", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@c", col);
                return !(cmd.ExecuteScalar() is null or DBNull);
            }
        }

        /// <summary>
        /// es-MX culture used for the dd/MM/yyyy dates and the C2 currency text in messages.
        /// </summary>
        private static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");
    }
}
