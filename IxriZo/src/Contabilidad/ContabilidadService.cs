using System.Data;
using System.Text;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad
{
    public static class ContabilidadService
    {
        /// <summary>Dato persistido del catálogo de cuentas (tabla CuentasContables).</summary>
        public sealed class CuentaEditable
        {
            public int IdCuenta { get; set; }
            public string Codigo { get; set; } = "";
            public string Nombre { get; set; } = "";
            /// <summary>Descripción libre del rubro de la cuenta.</summary>
            public string? Tipo { get; set; }
            /// <summary>Rol de póliza de la cuenta. null = sin marcar.</summary>
            public string? Rol { get; set; }
            public string? CodigoAgrupador { get; set; }
            public NaturalezaCuenta Naturaleza { get; set; } = NaturalezaCuenta.Deudora;
            /// <summary>"De título": se usa para estructurar el catálogo, pero no es afectable y no
            /// admite pólizas.</summary>
            public bool DeTitulo { get; set; }
            public bool Activo { get; set; } = true;
        }

        /// <summary>
        /// Sonda: ¿existe ya el esquema de contabilidad en esta base? Revisa que estén las tablas de
        /// pólizas, partidas, catálogo de cuentas y periodos contables.
        /// </summary>
        internal static IxriZo.Helpers.ResultadoSonda SondearEsquema() => IxriZo.Helpers.SondaEsquema.Preguntar(
            "ContabilidadService",
            """
            SELECT CASE WHEN OBJECT_ID('dbo.Polizas','U') IS NOT NULL
                                   AND OBJECT_ID('dbo.PolizaPartidas','U') IS NOT NULL
                                   AND OBJECT_ID('dbo.CuentasContables','U') IS NOT NULL
                                   AND OBJECT_ID('dbo.PeriodosContables','U') IS NOT NULL
                              THEN 1 ELSE 0 END
            """);

        public static bool EsquemaDisponible() => SondearEsquema().Disponible;

        /// <summary>
        /// Diagnóstico de salud de la contabilidad para mostrar al entrar a una pantalla: el texto de
        /// lo que está mal, o null si todo está en orden. Revisa el catálogo de cuentas (vacío, sin
        /// código agrupador o con problemas de jerarquía) y que haya un periodo contable abierto.
        /// Nunca tumba la página si esa consulta falla.
        /// </summary>
        public static string? AvisoDeSalud()
        {
            try
            {
                // The tree is built only from active accounts, so inactive ones are never reported
                // as missing a grouping code.
                var arbol = LeerArbol(soloActivas: true);
                if (arbol.Cuentas.Count == 0)
                {
                    return "El catálogo de cuentas está vacío. Captúrelo en Catálogos → Catálogo de " +
                           "cuentas antes de contabilizar: sin él ninguna póliza puede registrarse.";
                }

                var faltan = new List<string>();
                int sinAgrupador = arbol.Afectables.Count(c => string.IsNullOrWhiteSpace(c.CodigoAgrupador));
                if (sinAgrupador > 0)
                {
                    faltan.Add($"{sinAgrupador} cuenta(s) de detalle no tienen código agrupador del SAT: " +
                               "no entran a los estados financieros ni a la contabilidad electrónica.");
                }

                if (arbol.Problemas.Count > 0)
                {
                    faltan.Add($"{arbol.Problemas.Count} problema(s) en la jerarquía del catálogo " +
                               "(cuentas de mayor que faltan o naturaleza contraria a la de su padre).");
                }

                if (!HayPeriodoAbierto())
                {
                    faltan.Add("No hay ningún periodo contable ABIERTO: no se puede capturar una " +
                               "póliza. Ábralo en Catálogos → Periodos contables.");
                }

                return faltan.Count == 0 ? null : string.Join("\n", faltan);
            }
            catch (Exception ex)
            {
                // Any failure becomes a message rather than an exception, so the screen still
                // opens even if the check can't be done.
                AppLogger.Warn("[Contabilidad.AvisoDeSalud] " + ex.Message);
                return "No se pudo revisar si la contabilidad está lista para registrar pólizas " +
                       "(catálogo de cuentas y periodos): " + ex.Message;
            }
        }

        /// <summary>
        /// Explica por qué un reporte de pólizas salió sin filas, con una frase que se le puede
        /// mostrar a la persona: el libro está vacío o el rango no toca ninguna póliza. Cadena vacía
        /// cuando sí hay pólizas en el rango. Si el diagnóstico falla, el mensaje lo dice.
        /// </summary>
        public static string PorQueVacio(DateTime desde, DateTime hasta, int? idRazonSocial = null)
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("PorQueVacio");
                string rz = Razon(cnn, null, "p");
                int todas;
                using (var cmd = new SqlCommand("SELECT COUNT(*) FROM dbo.Polizas p WHERE 1 = 1" + rz, cnn))
                {
                    Rz(cmd, idRazonSocial);
                    // Total entries across the whole book, with no date filter. This decides
                    // between an empty book and a range that simply misses.
                    todas = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                }

                if (todas == 0)
                {
                    var ayuda = new List<string>();
                    int periodos;
                    using (var cmd = new SqlCommand(
                               "SELECT COUNT(*) FROM dbo.PeriodosContables WHERE 1 = 1" + Razon(cnn, null, "", "PeriodosContables"), cnn))
                    {
                        Rz(cmd, idRazonSocial);
                        periodos = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                    }
                    // Sin ejercicio creado no hay periodo abierto donde capturar la póliza.
                    if (periodos == 0)
                        ayuda.Add("1) Cree el ejercicio en Catálogos → Periodos contables.");
                    // Sin cuentas capturadas (solo las de muestra, o ninguna) no hay con qué contabilizar.
                    if (CuentasUsables(cnn) == 0)
                        ayuda.Add("2) Capture su catálogo de cuentas (Catálogos → Catálogo de cuentas). Las cuentas " +
                                  "de EJEMPLO que trae el sistema no se usan: no tienen código agrupador del SAT. " +
                                  "Ahí mismo puede sembrar el catálogo base.");
                    ayuda.Add("3) Genere la póliza del periodo en Pólizas → Pólizas contables, o capture " +
                              "una a mano en Pólizas → Captura de pólizas.");
                    return "El libro de pólizas está VACÍO: todavía no se ha registrado ninguna. Por eso este " +
                           "reporte no tiene nada que mostrar.\n\nPara empezar:\n    " + string.Join("\n    ", ayuda);
                }

                using (var cmd = new SqlCommand("SELECT MIN(CAST(p.Fecha AS DATE)), MAX(CAST(p.Fecha AS DATE)) " +
                                                "FROM dbo.Polizas p WHERE 1 = 1" + rz, cnn))
                {
                    Rz(cmd, idRazonSocial);
                    using var rdr = cmd.ExecuteReader();
                    if (rdr.Read() && rdr[0] != DBNull.Value)
                    {
                        DateTime primera = Convert.ToDateTime(rdr[0]);
                        DateTime ultima = Convert.ToDateTime(rdr[1]);
                        // Only ranges entirely outside the first and last entry are explained. If
                        // the range falls in a gap between entries, this returns an empty string.
                        if (desde > ultima || hasta < primera)
                        {
                            return $"No hay pólizas entre {desde:dd/MM/yyyy} y {hasta:dd/MM/yyyy}. " +
                                   $"El libro tiene {todas} póliza(s), del {primera:dd/MM/yyyy} al {ultima:dd/MM/yyyy}: " +
                                   "ajuste el rango de fechas.";
                        }
                    }
                }
                return "";
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[Contabilidad.PorQueVacio] " + ex.Message);
                return "El reporte salió vacío y no se pudo averiguar por qué (falla al leer el libro de " +
                       "pólizas): no significa que el periodo no tenga movimientos. Vuelva a consultar. " + ex.Message;
            }
        }

        /// <summary>Cuentas del catálogo capturado y usable: activas, con código y, cuando la columna
        /// existe, que no sean las de muestra ("EsSemilla").</summary>
        private static int CuentasUsables(SqlConnection cnn)
        {
            bool conSemilla = Col(cnn, "CuentasContables", "EsSemilla");
            // Sample accounts are only excluded when the EsSemilla column exists. Without it,
            // every active account that has a code counts.
            return Escalar(cnn, "SELECT COUNT(*) FROM dbo.CuentasContables WHERE ISNULL(Activo,1) = 1 AND ISNULL(Codigo,'') <> ''"
                                + (conSemilla ? " AND ISNULL(EsSemilla, 0) = 0" : ""));
        }

        private static int Escalar(SqlConnection cnn, string sql)
        {
            using var cmd = new SqlCommand(sql, cnn);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }

        public static List<CuentaEditable> LeerCuentas(bool soloActivas = false)
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("LeerCuentas");
                return LeerCuentas(cnn, null, soloActivas);
            }
            catch (Exception ex)
            {
                // No se oculta una falla tras una lista vacía: se señaliza para que la pantalla
                // distinga "no hay datos" de "no pudo leer".
                AppLogger.Warn("[Contabilidad.LeerCuentas] " + ex.Message);
                throw new InvalidOperationException("No se pudo leer el catálogo de cuentas: " + ex.Message, ex);
            }
        }

        internal static List<CuentaEditable> LeerCuentas(SqlConnection cnn, SqlTransaction? trx, bool soloActivas)
        {
            List<CuentaEditable> l = new();
            // Las columnas nuevas pueden no existir todavía: se toman solo si están.
            bool tieneNat = Col(cnn, trx, "CuentasContables", "Naturaleza");
            bool tieneAgr = Col(cnn, trx, "CuentasContables", "CodigoAgrupador");
            bool tieneTit = Col(cnn, trx, "CuentasContables", "DeTitulo");
            using var cmd = new SqlCommand($@"
SELECT IdCuenta, ISNULL(Codigo,'') AS Codigo, ISNULL(Nombre,'') AS Nombre, Tipo, Rol,
       {(tieneAgr ? "CodigoAgrupador" : "CAST(NULL AS NVARCHAR(10))")} AS CodigoAgrupador,
       {(tieneNat ? "ISNULL(Naturaleza, N'D')" : "N'D'")} AS Naturaleza,
       {(tieneTit ? "ISNULL(DeTitulo,0)" : "CAST(0 AS BIT)")} AS DeTitulo,
       ISNULL(Activo,1) AS Activo
  FROM dbo.CuentasContables
 {(soloActivas ? "WHERE ISNULL(Activo,1) = 1" : "")}
 ORDER BY Codigo", cnn, trx);
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
            {
                l.Add(new CuentaEditable
                {
                    IdCuenta = Convert.ToInt32(rdr["IdCuenta"]),
                    Codigo = rdr["Codigo"]?.ToString() ?? "",
                    Nombre = rdr["Nombre"]?.ToString() ?? "",
                    Tipo = Nulo(rdr["Tipo"]),
                    Rol = Nulo(rdr["Rol"]),
                    CodigoAgrupador = Nulo(rdr["CodigoAgrupador"]),
                    Naturaleza = (rdr["Naturaleza"]?.ToString() ?? "D").Trim().ToUpperInvariant() == "A"
                        ? NaturalezaCuenta.Acreedora : NaturalezaCuenta.Deudora,
                    DeTitulo = Convert.ToBoolean(rdr["DeTitulo"]),
                    Activo = Convert.ToBoolean(rdr["Activo"])
                });
            }
            return l;
        }

        /// <summary>Catálogo “jerarquizado”: árbol derivado del código.</summary>
        public static ArbolCuentas LeerArbol(bool soloActivas = true)
            => CuentaJerarquia.Construir(LeerCuentas(soloActivas).Select(Catalogo));

        /// <summary>Convierte el renglón editable del catálogo al valor que usan las reglas del árbol.</summary>
        public static CuentaCatalogo Catalogo(CuentaEditable c)
            => new(c.Codigo, c.Nombre, c.Naturaleza, c.CodigoAgrupador, c.Activo, c.DeTitulo);

        /// <summary>Inserta (IdCuenta sin asignar) o actualiza (por IdCuenta) y deja el cambio en la bitácora.</summary>
        public static int GuardarCuenta(CuentaEditable c)
        {
            if (c == null) throw new ArgumentNullException(nameof(c));
            if (string.IsNullOrWhiteSpace(c.Codigo))
                throw new InvalidOperationException("El código de la cuenta es obligatorio.");
            if (string.IsNullOrWhiteSpace(c.Nombre))
                throw new InvalidOperationException("El nombre de la cuenta es obligatorio.");
            using var cnn = SqlConnectionFactory.OpenNew("GuardarCuenta");
            bool nat = Col(cnn, "CuentasContables", "Naturaleza");
            bool agr = Col(cnn, "CuentasContables", "CodigoAgrupador");
            bool ses = Col(cnn, "CuentasContables", "EsSemilla");
            bool tit = Col(cnn, "CuentasContables", "DeTitulo");
            RevisarCuenta(cnn, c, tit);
            var columnas = new List<string> { "Codigo", "Nombre", "Tipo", "Rol", "Activo" };
            var valores = new List<string> { "@cod", "@nom", "@tip", "@rol", "@act" };
            if (nat) { columnas.Add("Naturaleza"); valores.Add("@nat"); }
            if (agr) { columnas.Add("CodigoAgrupador"); valores.Add("@agr"); }
            if (tit) { columnas.Add("DeTitulo"); valores.Add("@tit"); }
            // A value saved from the screen is always marked as not being a sample account, even
            // if it used to be one.
            if (ses) { columnas.Add("EsSemilla"); valores.Add("0"); }
            using var tx = cnn.BeginTransaction();
            try
            {
                int id;
                CuentaAuditada? antes = null;
                // IdCuenta zero or negative means insert, with the new id coming from OUTPUT.
                // Anything greater updates that row.
                if (c.IdCuenta <= 0)
                {
                    using var cmd = new SqlCommand(
                        $"INSERT INTO dbo.CuentasContables ({string.Join(",", columnas)}) " +
                        $"OUTPUT INSERTED.IdCuenta VALUES ({string.Join(",", valores)})", cnn, tx);
                    Params(cmd, c, nat, agr, tit);
                    id = Convert.ToInt32(cmd.ExecuteScalar());
                }
                else
                {
                    // Renglón existente: se lee ANTES y se le pone cerrojo de escritura dentro de la misma
                    // transacción, para que dos puestos editando la misma cuenta a la vez no mezclen el
                    // antes de uno con el después del otro en la bitácora.
                    antes = LeerCuentaAuditada(cnn, tx, c.IdCuenta, nat, agr, tit, bloquear: true);
                    string asigna = string.Join(", ", columnas.Zip(valores, (k, v) => k + "=" + v));
                    using var cmdUpd = new SqlCommand("UPDATE dbo.CuentasContables SET " + asigna +
                        " WHERE IdCuenta=@id", cnn, tx);
                    Params(cmdUpd, c, nat, agr, tit);
                    cmdUpd.Parameters.AddWithValue("@id", c.IdCuenta);
                    cmdUpd.ExecuteNonQuery();
                    id = c.IdCuenta;
                }
                // Se lee dentro de la misma transacción: lo que se audita es exactamente lo que
                // quedó escrito, y un guardado que no cambió nada no entra a la bitácora.
                var despues = LeerCuentaAuditada(cnn, tx, id, nat, agr, tit, bloquear: false);
                if (despues is not null)
                {
                    var cambio = BitacoraCuentaContable.Cambio(antes, despues);
                    if (cambio is not null)
                    {
                        AuditLogService.LogEnTrx(cnn, tx, "Contabilidad", cambio.Accion, cambio.Detalle,
                            "CuentasContables", despues.Codigo,
                            cambio.Delicado ? "Advertencia" : "Info", "FrmCatalogoCuentas");
                    }
                }
                tx.Commit();
                return id;
            }
            catch
            {
                try { tx.Rollback(); } catch { /* transacción ya cerrada */ }
                throw;
            }
        }

        /// <summary>
        /// Foto de lo que el catálogo guarda de una cuenta, para la bitácora. Las columnas
        /// opcionales se leen solo si existen; si falta la de naturaleza se toma como vacía.
        /// </summary>
        private static CuentaAuditada? LeerCuentaAuditada(
            SqlConnection cnn, SqlTransaction trx, int idCuenta,
            bool nat, bool agr, bool tit, bool bloquear)
        {
            using var cmd = new SqlCommand($@"
SELECT ISNULL(Codigo, N''), ISNULL(Nombre, N''), Rol,
       {(agr ? "CodigoAgrupador" : "CAST(NULL AS NVARCHAR(20))")},
       {(nat ? "ISNULL(Naturaleza, N'')" : "CAST(N'' AS NVARCHAR(1))")},
       {(tit ? "CAST(ISNULL(DeTitulo, 0) AS BIT)" : "CAST(0 AS BIT)")},
       CAST(ISNULL(Activo, 1) AS BIT)
  FROM dbo.CuentasContables{(bloquear ? " WITH (UPDLOCK, ROWLOCK)" : "")}
 WHERE IdCuenta = @id", cnn, trx);
            cmd.Parameters.AddWithValue("@id", idCuenta);
            using var rdr = cmd.ExecuteReader();
            if (!rdr.Read()) return null;
            // An unrecognised nature is recorded as an empty string rather than being assumed to
            // be debit-nature.
            var crudo = rdr.GetString(4).Trim();
            return new CuentaAuditada(
                rdr.GetString(0),
                rdr.GetString(1),
                rdr.IsDBNull(2) ? null : rdr.GetString(2),
                rdr.IsDBNull(3) ? null : Convert.ToString(rdr.GetValue(3)),
                crudo.Equals("A", StringComparison.OrdinalIgnoreCase) ? "Acreedora"
                    : crudo.Equals("D", StringComparison.OrdinalIgnoreCase) ? "Deudora" : "",
                rdr.GetBoolean(5),
                rdr.GetBoolean(6));
        }

        /// <summary>
        /// Revisa, por el código, que editar esta cuenta no rompa el catálogo del MAYOR.
        ///
        /// El código es la llave de todo: las partidas de las pólizas guardan el código como texto,
        /// el árbol enlaza cada cuenta con su padre por el prefijo del código, y la balanza y los
        /// estados financieros cuelgan de ahí. Por eso se impide:
        ///   • dos cuentas con el MISMO código;
        ///   • desactivar una cuenta con saldo;
        ///   • cambiarle el código, o marcarla «De título», a una cuenta que ya tiene movimientos o
        ///     saldos iniciales;
        ///   • ponerle un rol de póliza a una cuenta que no es afectable (de título o de mayor): el
        ///     importe que le cargaran no aparecería en los estados financieros.
        /// </summary>
        private static void RevisarCuenta(SqlConnection cnn, CuentaEditable c, bool hayDeTitulo)
        {
            string codigo = c.Codigo.Trim();

            // ── 1) Código repetido.
            using (var cmdDup = new SqlCommand(
                       "SELECT TOP 1 ISNULL(Nombre,'') FROM dbo.CuentasContables WHERE Codigo=@c AND IdCuenta<>@id", cnn))
            {
                cmdDup.Parameters.AddWithValue("@c", codigo);
                cmdDup.Parameters.AddWithValue("@id", c.IdCuenta);
                if (cmdDup.ExecuteScalar() is string otra)
                {
                    throw new InvalidOperationException(
                        $"Ya existe otra cuenta con el código «{codigo}» ({otra}). Dos cuentas con el mismo " +
                        "código impiden armar el catálogo: la balanza, los estados financieros y la captura de " +
                        "pólizas dejan de funcionar. Use un código distinto.");
                }
            }

            string codigoAnterior = "";
            bool eraActiva = false;
            if (c.IdCuenta > 0)
            {
                using var cmdAnt = new SqlCommand(
                    "SELECT ISNULL(Codigo,''), ISNULL(Activo,1) FROM dbo.CuentasContables WHERE IdCuenta=@id", cnn);
                cmdAnt.Parameters.AddWithValue("@id", c.IdCuenta);
                using var rdr = cmdAnt.ExecuteReader();
                if (rdr.Read()) { codigoAnterior = rdr.GetString(0); eraActiva = rdr.GetBoolean(1); }
            }
            // ── 1b) SALDO. Una cuenta con saldo diferente de cero no se puede desactivar: dejaría de
            //        existir para el estado de resultados, el balance, el cierre y la apertura sin
            //        haberse borrado del libro. El saldo es el que acumulan las pólizas registradas
            //        hasta el ejercicio más reciente de la cuenta.
            if (eraActiva && !c.Activo)
            {
                // The stored code is used because the screen may be changing the code at the same
                // time; the balance was recorded under the previous one.
                decimal? saldoVivo = SaldoVivoDeCuenta(cnn, codigoAnterior.Length > 0 ? codigoAnterior : codigo);
                // Anything under half a cent in absolute value counts as zero. For example, 0.004
                // still allows deactivation.
                if (saldoVivo is not null && Math.Abs(saldoVivo.Value) >= 0.005m)
                {
                    throw new InvalidOperationException(
                        $"La cuenta «{codigoAnterior}» tiene saldo ({saldoVivo.Value.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)}) y NO se puede " +
                        "desactivar: desaparecería del estado de resultados, del balance, del cierre y de la apertura " +
                        "del año siguiente, sin borrarse del libro. Pase su saldo a otra cuenta con una póliza —que " +
                        "sí deja rastro— y desactívela cuando quede en cero.");
                }
            }

            // The code comparison ignores case, so changing only capitalisation is not treated as
            // a code change.
            bool cambiaCodigo = codigoAnterior.Length > 0 &&
                                !string.Equals(codigoAnterior, codigo, StringComparison.OrdinalIgnoreCase);
            bool vuelveTitulo = hayDeTitulo && c.DeTitulo;
            if (cambiaCodigo || vuelveTitulo)
            {
                // Usage is looked up under the previous code, because that is the text the entry
                // lines and opening balances already store.
                var (movs, saldosIni) = UsosDeCuenta(cnn, codigoAnterior.Length > 0 ? codigoAnterior : codigo);
                int usos = movs + saldosIni;
                if (usos > 0)
                {
                    string desglose = movs > 0 && saldosIni > 0 ? $"{movs} partida(s) en el libro y {saldosIni} saldo(s) inicial(es)"
                                    : movs > 0 ? $"{movs} partida(s) en el libro" : $"{saldosIni} saldo(s) inicial(es)";
                    if (cambiaCodigo)
                        throw new InvalidOperationException(
                            $"La cuenta «{codigoAnterior}» tiene {desglose} y NO se le puede cambiar el código: lo que " +
                            "la nombra guarda el código como texto, así que quedaría huérfano y la balanza dejaría de " +
                            "cuadrar. Cree la cuenta nueva y traspase el saldo con una póliza, que sí deja rastro.");
                    throw new InvalidOperationException(
                        $"La cuenta «{codigo}» tiene {desglose} y NO se puede marcar «De título»: dejaría de ser " +
                        "afectable y ese importe desaparecería de los estados financieros sin borrarse del libro.");
                }
            }

            // ── 3) Rol de póliza sobre cuenta no afectable. Se evalúa sobre el catálogo RESULTANTE,
            //    con esta cuenta ya en su forma nueva.
            if (string.IsNullOrWhiteSpace(c.Rol)) return;
            // The rule runs on the catalogue as it would look after saving: the current row is
            // swapped for the edited version before the tree is built. That way a role on an
            // account that would end up with subaccounts, or become a header account, is rejected.
            var queda = LeerCuentas(cnn, null, false).Where(x => x.IdCuenta != c.IdCuenta).ToList();
            queda.Add(new CuentaEditable
            {
                IdCuenta = c.IdCuenta,
                Codigo = codigo,
                Nombre = c.Nombre,
                Naturaleza = c.Naturaleza,
                CodigoAgrupador = c.CodigoAgrupador,
                DeTitulo = hayDeTitulo && c.DeTitulo,
                Activo = c.Activo
            });
            var propia = CuentaJerarquia.Construir(queda.Select(Catalogo)).Cuentas
                .FirstOrDefault(a => string.Equals(a.Codigo, codigo, StringComparison.OrdinalIgnoreCase));
            if (propia is not null && !propia.Afectable)
                throw new InvalidOperationException(
                    $"«{codigo}» no puede llevar el rol «{c.Rol.Trim()}»: " +
                    $"{(propia.DeTitulo ? "está marcada como cuenta de título" : $"es cuenta de mayor ({propia.Hijas} subcuenta(s))")}, " +
                    "y las pólizas que usan ese rol le cargarían un importe que después no aparece en los " +
                    "estados financieros, porque se arman con las cuentas de detalle. Póngale el rol a la " +
                    "subcuenta de detalle que de verdad recibe el movimiento.");
        }

        /// <summary>
        /// Cuántas veces aparece este código en el libro y en los saldos iniciales (distintos de
        /// cero). Son las marcas que impiden cambiarle el código, marcarla de título o borrarla.
        /// </summary>
        private static (int movs, int saldosIni) UsosDeCuenta(SqlConnection cnn, string codigo)
        {
            int movs = 0, saldosIni = 0;
            using (var cmd = new SqlCommand(
                       "SELECT COUNT(*) FROM dbo.PolizaPartidas WHERE Cuenta=@c", cnn))
            {
                cmd.Parameters.AddWithValue("@c", codigo);
                movs = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            }
            if (Tabla(cnn, "SaldosInicialesCuenta"))
            {
                using var cmd = new SqlCommand(
                    "SELECT COUNT(*) FROM dbo.SaldosInicialesCuenta WHERE Cuenta=@c AND SaldoInicial <> 0", cnn);
                cmd.Parameters.AddWithValue("@c", codigo);
                saldosIni = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            }
            return (movs, saldosIni);
        }

        /// <summary>
        /// El saldo VIVO de una cuenta: el que tiene al cierre de su ejercicio más reciente (el del
        /// último saldo inicial capturado o el de su último movimiento registrado, el que sea
        /// posterior). null = la cuenta no tiene historia y no hay nada que cuidar.
        /// </summary>
        private static decimal? SaldoVivoDeCuenta(SqlConnection cnn, string codigo)
        {
            string cta = (codigo ?? "").Trim();
            if (cta.Length == 0) return null;

            int? ejercicio = null;

            // Ejercicio más reciente con saldo inicial capturado.
            if (Tabla(cnn, "SaldosInicialesCuenta"))
            {
                using var cmdIni = new SqlCommand(
                    "SELECT MAX(Ejercicio) FROM dbo.SaldosInicialesCuenta WHERE Cuenta=@c", cnn);
                cmdIni.Parameters.AddWithValue("@c", cta);
                var r = cmdIni.ExecuteScalar();
                if (r is not null && r != DBNull.Value) ejercicio = Convert.ToInt32(r);
            }

            // Y el de los movimientos registrados, si es posterior.
            using (var cmdMax = new SqlCommand(@"
SELECT MAX(YEAR(p.Fecha)) FROM dbo.PolizaPartidas d
 INNER JOIN dbo.Polizas p ON p.IdPoliza = d.IdPoliza
 WHERE d.Cuenta = @c AND ISNULL(p.Estatus, N'Registrada') = N'Registrada'", cnn))
            {
                cmdMax.Parameters.AddWithValue("@c", cta);
                var r = cmdMax.ExecuteScalar();
                if (r is not null && r != DBNull.Value)
                {
                    int y = Convert.ToInt32(r);
                    // The year used is the later of the last captured opening balance and the last
                    // posted movement. For example, an opening balance in 2023 and movements up to
                    // 2024 give fiscal year 2024.
                    if (ejercicio is null || y > ejercicio.Value) ejercicio = y;
                }
            }

            if (ejercicio is null) return null;

            // El saldo al 1 de enero del año siguiente: todo lo que el ejercicio le dice a la cuenta,
            // con el mismo cálculo que usan los reportes.
            return SaldoAlInicio(cnn, null, cta, ejercicio.Value, new DateTime(ejercicio.Value + 1, 1, 1));
        }

        private static bool Tabla(SqlConnection cnn, string nombre)
        {
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID('dbo.' + @t, 'U') IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@t", nombre);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// Siembra el catálogo base del SAT: da de alta las cuentas que no existen (comparando por
        /// código exacto) y completa el rol de póliza solo donde estaba vacío y ninguna otra cuenta
        /// activa lo tiene ya. Lo que el usuario capturó no se toca, y una siembra repetida no
        /// duplica nada.
        /// </summary>
        public static int SembrarCatalogoBase(out int rolesCompletados)
        {
            int creadas = 0;
            rolesCompletados = 0;
            using var cnn = SqlConnectionFactory.OpenNew("SembrarCatalogoBase");
            bool nat = Col(cnn, "CuentasContables", "Naturaleza");
            bool agr = Col(cnn, "CuentasContables", "CodigoAgrupador");
            bool ses = Col(cnn, "CuentasContables", "EsSemilla");
            bool tit = Col(cnn, "CuentasContables", "DeTitulo");
            var nuevas = new List<string>();
            var rolesPuestos = new List<(string Codigo, string Rol)>();
            using var tx = cnn.BeginTransaction();
            try
            {
                foreach (var cta in CatalogoBaseSat.Cuentas)
                {
                    // Nunca se graba en la cuenta nueva un rol que ya tiene otra cuenta activa.
                    string rolSinRepetir = "CASE WHEN @rol IS NOT NULL AND EXISTS (SELECT 1 FROM dbo.CuentasContables o WHERE o.Rol = @rol AND ISNULL(o.Activo, 1) = 1"
                                           + (ses ? " AND ISNULL(o.EsSemilla, 0) = 0" : "") + ") THEN NULL ELSE @rol END";
                    var columnas = new List<string> { "Codigo", "Nombre", "Tipo", "Rol", "Activo" };
                    var valores = new List<string> { "@cod", "@nom", "@tip", rolSinRepetir, "1" };
                    if (nat) { columnas.Add("Naturaleza"); valores.Add("@nat"); }
                    if (agr) { columnas.Add("CodigoAgrupador"); valores.Add("@agr"); }
                    if (tit) { columnas.Add("DeTitulo"); valores.Add(cta.DeTitulo ? "1" : "0"); }
                    if (ses) { columnas.Add("EsSemilla"); valores.Add("0"); }
                    using (var cmd = new SqlCommand($@"
IF NOT EXISTS (SELECT 1 FROM dbo.CuentasContables WHERE Codigo = @cod)
    INSERT INTO dbo.CuentasContables ({string.Join(",", columnas)})
    VALUES ({string.Join(",", valores)});", cnn, tx))
                    {
                        cmd.Parameters.AddWithValue("@cod", cta.Codigo);
                        cmd.Parameters.AddWithValue("@nom", cta.Nombre);
                        // En "Tipo" se guarda el NOMBRE del rubro.
                        cmd.Parameters.AddWithValue("@tip", EstadosFinancieros.NombreRubro(EstadosFinancieros.RubroDe(cta.Agrupador)));
                        cmd.Parameters.AddWithValue("@rol", string.IsNullOrWhiteSpace(cta.Rol) ? (object)DBNull.Value : cta.Rol);
                        if (nat) cmd.Parameters.AddWithValue("@nat", cta.Naturaleza == NaturalezaCuenta.Acreedora ? "A" : "D");
                        if (agr) cmd.Parameters.AddWithValue("@agr", cta.Agrupador);
                        // The statement only inserts when the exact code is missing, so running
                        // the seed twice creates nothing new.
                        int cre = cmd.ExecuteNonQuery();
                        if (cre > 0) { creadas += cre; nuevas.Add(cta.Codigo); }
                    }
                    // Si la cuenta ya existía sin rol, se le pone el del catálogo, salvo que otra cuenta
                    // activa ya lo tenga.
                    if (!string.IsNullOrWhiteSpace(cta.Rol))
                    {
                        // The role is filled only where it was blank or just spaces. Any role the
                        // user has already captured is left alone.
                        using var cmdRol = new SqlCommand(
                            "\r\nUPDATE dbo.CuentasContables SET Rol = @rol\r\n"
                            + " WHERE Codigo = @cod AND (Rol IS NULL OR LTRIM(RTRIM(Rol)) = '')\r\n"
                            + "   AND NOT EXISTS (SELECT 1 FROM dbo.CuentasContables o\r\n"
                            + "                    WHERE o.Rol = @rol AND o.Codigo <> @cod AND ISNULL(o.Activo, 1) = 1"
                            + (ses ? " AND ISNULL(o.EsSemilla, 0) = 0" : "") + ")", cnn, tx);
                        cmdRol.Parameters.AddWithValue("@rol", cta.Rol);
                        cmdRol.Parameters.AddWithValue("@cod", cta.Codigo);
                        int rol = cmdRol.ExecuteNonQuery();
                        if (rol > 0)
                        {
                            rolesCompletados += rol;
                            // Accounts created in this same pass are already counted among the new
                            // ones, so they are not listed again as completed roles.
                            if (!nuevas.Contains(cta.Codigo)) rolesPuestos.Add((cta.Codigo, cta.Rol!));
                        }
                    }
                }
                // Un solo renglón resumido en la bitácora por toda la siembra.
                var cambio = BitacoraCuentaContable.Siembra(nuevas, rolesPuestos, 40);
                if (cambio is not null)
                    AuditLogService.LogEnTrx(cnn, tx, "Contabilidad", cambio.Accion, cambio.Detalle, "CuentasContables", null,
                        cambio.Delicado ? "Advertencia" : "Info", "FrmCatalogoCuentas");
                tx.Commit();
            }
            catch
            {
                try { tx.Rollback(); } catch { /* transacción ya cerrada */ }
                throw;
            }
            return creadas;
        }

        public static bool BorrarCuenta(int idCuenta, out string motivo)
        {
            motivo = "";
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("BorrarCuenta");
                bool nat = Col(cnn, "CuentasContables", "Naturaleza");
                bool agr = Col(cnn, "CuentasContables", "CodigoAgrupador");
                bool tit = Col(cnn, "CuentasContables", "DeTitulo");
                string codigo;
                using (var cmd = new SqlCommand("SELECT ISNULL(Codigo,'') FROM dbo.CuentasContables WHERE IdCuenta=@id", cnn))
                {
                    cmd.Parameters.AddWithValue("@id", idCuenta);
                    codigo = cmd.ExecuteScalar()?.ToString() ?? "";
                }
                if (codigo.Length == 0) { motivo = "La cuenta ya no existe."; return false; }

                // An account with entry lines or non-zero opening balances is never deleted, and
                // the reason given depends on which of the two it has. A zero opening balance does
                // not block deletion.
                var (movs, saldosIni) = UsosDeCuenta(cnn, codigo);
                int usos = movs + saldosIni;
                if (usos > 0)
                {
                    motivo = "La cuenta «" + codigo + "» " + (movs > 0 && saldosIni > 0
                        ? $"tiene {movs} movimiento(s) en el libro y {saldosIni} saldo(s) inicial(es)"
                        : movs > 0 ? $"tiene {movs} movimiento(s) en el libro"
                                   : $"tiene {saldosIni} saldo(s) inicial(es) capturado(s)") +
                        " y NO se puede borrar: " + (movs > 0
                            ? "las partidas que la nombran quedarían huérfanas y los reportes de periodos pasados cambiarían. "
                            : "ese saldo desaparecería de la balanza del ejercicio sin dejar rastro. ") +
                        "Desactívela en su lugar.";
                    return false;
                }

                using var tx = cnn.BeginTransaction();
                try
                {
                    // Cerrojo y foto del antes DENTRO de la transacción, igual que en GuardarCuenta: la
                    // bitácora registra la cuenta tal como estaba al borrarla.
                    var antes = LeerCuentaAuditada(cnn, tx, idCuenta, nat, agr, tit, bloquear: true);
                    // The account may have been deleted between the first read and the lock. In
                    // that case it is reported as missing, without writing or logging anything.
                    if (antes is null) { tx.Rollback(); motivo = "La cuenta ya no existe."; return false; }
                    using (var cmd = new SqlCommand("DELETE FROM dbo.CuentasContables WHERE IdCuenta=@id", cnn, tx))
                    {
                        cmd.Parameters.AddWithValue("@id", idCuenta);
                        cmd.ExecuteNonQuery();
                    }
                    var cambio = BitacoraCuentaContable.Borrado(antes);
                    AuditLogService.LogEnTrx(cnn, tx, "Contabilidad", cambio.Accion, cambio.Detalle,
                        "CuentasContables", antes.Codigo,
                        cambio.Delicado ? "Advertencia" : "Info",
                        "FrmCatalogoCuentas");
                    tx.Commit();
                }
                catch
                {
                    try { tx.Rollback(); } catch { /* transacción ya cerrada */ }
                    throw;
                }
                return true;
            }
            catch (Exception ex)
            {
                motivo = "No se pudo borrar la cuenta: " + ex.Message;
                AppLogger.Error("[Contabilidad.BorrarCuenta] " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Lee los periodos contables (todos o los de un ejercicio) con su estado, abierto o cerrado.
        /// </summary>
        public static List<PeriodoContable> LeerPeriodos(
            int? ejercicio = null, int? idRazonSocial = null)
        {
            using var cnn = SqlConnectionFactory.OpenNew("LeerPeriodos");
            return LeerPeriodos(cnn, null, ejercicio, idRazonSocial);
        }

        public static List<PeriodoContable> LeerPeriodos(
            SqlConnection cnn, SqlTransaction? trx,
            int? ejercicio = null, int? idRazonSocial = null)
        {
            var l = new List<PeriodoContable>();
            try
            {
                // Si la tabla todavía no existe, no hay periodos que leer.
                using (var sonda = new SqlCommand(
                           "SELECT CASE WHEN OBJECT_ID('dbo.PeriodosContables','U') IS NULL THEN 0 ELSE 1 END", cnn, trx))
                    if (Convert.ToInt32(sonda.ExecuteScalar() ?? 0) == 0) return l;

                // Con razones sociales, cada empresa tiene sus propios periodos.
                using var cmd = new SqlCommand(
                    $@"SELECT Ejercicio, Mes, ISNULL(Estado, N'Abierto') AS Estado
                        FROM dbo.PeriodosContables
                       WHERE (@e IS NULL OR Ejercicio = @e){Razon(cnn, trx, "", "PeriodosContables")}
                    ORDER BY Ejercicio, Mes", cnn, trx);
                cmd.Parameters.AddWithValue("@e", (object?)ejercicio ?? DBNull.Value);
                Rz(cmd, idRazonSocial);
                using var rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    l.Add(new PeriodoContable(
                        Convert.ToInt32(rdr["Ejercicio"]),
                        Convert.ToInt32(rdr["Mes"]),
                        (rdr["Estado"]?.ToString() ?? "").Trim().Equals("Cerrado", StringComparison.OrdinalIgnoreCase)
                            ? EstadoPeriodo.Cerrado : EstadoPeriodo.Abierto));
                }
            }
            catch (Exception ex)
            {
                // Una falla no se disfraza de "no hay periodos": se registra y se relanza con contexto,
                // para que quien dependa de saber qué meses están cerrados no siga a ciegas.
                AppLogger.Warn("[Contabilidad.LeerPeriodos] " + ex.Message);
                throw new InvalidOperationException(
                    "No se pudieron leer los periodos contables, así que no se sabe qué meses están cerrados: " + ex.Message, ex);
            }
            return l;
        }

        /// <summary>¿Hay algún periodo ABIERTO? Sin él no se puede registrar ninguna póliza.</summary>
        public static bool HayPeriodoAbierto()
            => LeerPeriodos().Any(p => p.Estado == EstadoPeriodo.Abierto);

        /// <summary>
        /// Da de alta los 13 periodos del ejercicio como ABIERTOS. Los que ya existen no se duplican
        /// ni se alteran. Con razones sociales, los periodos son de la razón indicada (o de la principal).
        /// </summary>
        /// <returns>Cuántos periodos se generaron.</returns>
        public static int CrearEjercicio(int ejercicio, int? idRazonSocial = null)
        {
            using var cnn = SqlConnectionFactory.OpenNew("CrearEjercicio");
            using var tx = cnn.BeginTransaction();
            try
            {
                int g = CrearEjercicio(cnn, tx, ejercicio, idRazonSocial);
                tx.Commit();
                return g;
            }
            catch
            {
                try { tx.Rollback(); } catch { /* transacción ya cerrada */ }
                throw;
            }
        }

        /// <summary>Versión con transacción externa, para que quien la llame pueda crear el ejercicio
        /// junto con otras escrituras en una sola transacción.</summary>
        internal static int CrearEjercicio(SqlConnection cnn, SqlTransaction trx, int ejercicio,
            int? idRazonSocial = null)
        {
            int generados = 0;
            // Sin la columna de razón social se usa la forma original, sin ella.
            bool porRazon = Col(cnn, trx, "PeriodosContables", "IdRazonSocial");
            // Thirteen periods are created per fiscal year, months 1 to 13. Existing periods are
            // left untouched, and only actual inserts are counted.
            for (int m = 1; m <= 13; m++)
            {
                using var cmd = new SqlCommand(porRazon
                    ? @"
IF NOT EXISTS (SELECT 1 FROM dbo.PeriodosContables WHERE Ejercicio=@e AND Mes=@m AND IdRazonSocial = ISNULL(@rz, dbo.fn_RazonSocialPrincipal()))
    INSERT INTO dbo.PeriodosContables (Ejercicio, Mes, Estado, IdRazonSocial) VALUES (@e, @m, N'Abierto', ISNULL(@rz, dbo.fn_RazonSocialPrincipal()))"
                    : @"
IF NOT EXISTS (SELECT 1 FROM dbo.PeriodosContables WHERE Ejercicio=@e AND Mes=@m)
    INSERT INTO dbo.PeriodosContables (Ejercicio, Mes, Estado) VALUES (@e, @m, N'Abierto')", cnn, trx);
                cmd.Parameters.AddWithValue("@e", ejercicio);
                cmd.Parameters.AddWithValue("@m", m);
                Rz(cmd, idRazonSocial);
                // Solo cuenta el periodo que de verdad se agregó.
                int c = cmd.ExecuteNonQuery();
                if (c > 0) generados += c;
            }
            // The audit log is only written when at least one period was actually added.
            if (generados > 0 && trx is not null)
            {
                string rzNombre = "";
                if (porRazon && idRazonSocial is not null)
                {
                    using var cmdR = new SqlCommand(
                        "SELECT Nombre FROM dbo.RazonesSociales WHERE IdRazonSocial = ISNULL(@rz, dbo.fn_RazonSocialPrincipal())", cnn, trx);
                    Rz(cmdR, idRazonSocial);
                    if (cmdR.ExecuteScalar() is string n && n.Length > 0) rzNombre = " de " + n;
                }
                AuditLogService.LogEnTrx(cnn, trx, "Contabilidad", "CrearEjercicio",
                    $"Se dio de alta el ejercicio {ejercicio}{rzNombre}: {generados} periodo(s) nuevo(s), abiertos.",
                    "PeriodosContables", ejercicio.ToString(System.Globalization.CultureInfo.InvariantCulture), "Info", "FrmPeriodosContables");
            }
            return generados;
        }

        /// <summary>
        /// Cierra o reabre un periodo contable, dejando en la bitácora de auditoría qué se cambió.
        /// </summary>
        public static void CambiarEstadoPeriodo(int ejercicio, int mes, EstadoPeriodo estado, int? idRazonSocial = null)
        {
            using var cnn = SqlConnectionFactory.OpenNew("CambiarEstadoPeriodo");
            using var tx = cnn.BeginTransaction();
            try
            {
                CambiarEstadoPeriodoEnTx(cnn, tx, ejercicio, mes, estado, idRazonSocial);
                tx.Commit();
            }
            catch
            {
                try { tx.Rollback(); } catch { /* transacción ya cerrada */ }
                throw;
            }
        }

        /// <summary>Cambio de estado dentro de una transacción ajena.</summary>
        internal static void CambiarEstadoPeriodoEnTx(SqlConnection cnn, SqlTransaction trx,
            int ejercicio, int mes, EstadoPeriodo estado, int? idRazonSocial = null)
        {
            // Filtro por razón social; vacío si la columna no existe.
            string rz = Razon(cnn, trx, "", "PeriodosContables");

            string estadoActual = "";
            DateTime? cierreActual = null;
            // UPDLOCK with HOLDLOCK keeps the period locked until commit, so two simultaneous
            // close or reopen requests cannot both read the same state.
            using (var cmd = new SqlCommand($@"
SELECT ISNULL(Estado, N'Abierto'), FechaCierre
  FROM dbo.PeriodosContables WITH (UPDLOCK, HOLDLOCK)
 WHERE Ejercicio = @e AND Mes = @m{rz}", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@e", ejercicio);
                cmd.Parameters.AddWithValue("@m", mes);
                Rz(cmd, idRazonSocial);
                using var rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    estadoActual = rdr.GetString(0);
                    cierreActual = rdr.IsDBNull(1) ? null : rdr.GetDateTime(1);
                }
            }
            // An empty state means the row does not exist, because ISNULL turns a null state into
            // Abierto.
            if (estadoActual.Length == 0)
                throw new InvalidOperationException(
                    $"El periodo {ejercicio}-{mes:00} no está dado de alta" + (rz.Length > 0 ? " en esta razón social" : "") + ". Cree el ejercicio antes de cerrarlo o reabrirlo.");
            bool cerrado = estado == EstadoPeriodo.Cerrado;
            string nuevo = cerrado ? "Cerrado" : "Abierto";
            // Ya está en el estado pedido: no se escribe nada ni se anota en la bitácora.
            if (string.Equals(estadoActual, nuevo, StringComparison.OrdinalIgnoreCase)) return;

            using (var cmd = new SqlCommand($@"
UPDATE dbo.PeriodosContables
   SET Estado = @s,
       FechaCierre = CASE WHEN @s = N'Cerrado' THEN {HorarioSistema.SqlAhora()} ELSE FechaCierre END,
       IdUsuarioCierre = CASE WHEN @s = N'Cerrado' THEN @u ELSE IdUsuarioCierre END
 WHERE Ejercicio = @e AND Mes = @m{rz}", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@s", nuevo);
                cmd.Parameters.AddWithValue("@e", ejercicio);
                cmd.Parameters.AddWithValue("@m", mes);
                cmd.Parameters.AddWithValue("@u", Program.UsuarioActual?.IdUsuario ?? (object)DBNull.Value);
                Rz(cmd, idRazonSocial);
                cmd.ExecuteNonQuery();
            }

            string razon = "";
            if (rz.Length > 0)
            {
                using var cmdNom = new SqlCommand(
                    "SELECT Nombre FROM dbo.RazonesSociales WHERE IdRazonSocial = ISNULL(@rz, dbo.fn_RazonSocialPrincipal())", cnn, trx);
                Rz(cmdNom, idRazonSocial);
                if (cmdNom.ExecuteScalar() is string n && n.Length > 0) razon = " de " + n;
            }
            string detalle = cerrado
                ? $"Se CERRÓ el periodo {ejercicio}-{mes:00}{razon}. Desde ahora no acepta pólizas."
                : $"Se REABRIÓ el periodo {ejercicio}-{mes:00}{razon}" +
                  (cierreActual.HasValue ? $", cerrado el {cierreActual.Value:dd/MM/yyyy HH:mm}" : "") +
                  ". Vuelve a aceptar pólizas, así que su balanza puede dejar de corresponder con la ya declarada.";
            AuditLogService.LogEnTrx(cnn, trx, "Contabilidad",
                cerrado ? "CerrarPeriodo" : "ReabrirPeriodo", detalle,
                "PeriodosContables", $"{ejercicio}-{mes:00}",
                cerrado ? "Info" : "Advertencia", "FrmPeriodosContables");
        }

        /// <summary>
        /// Lee los saldos iniciales (al 1 de enero del ejercicio) capturados de una sola vez,
        /// para que la balanza y el auxiliar los muestren sin tocar la base por cada renglón.
        /// </summary>
        public static Dictionary<string, decimal> LeerSaldosIniciales(int ejercicio, int? idRazonSocial = null)
        {
            using var cnn = SqlConnectionFactory.OpenNew("LeerSaldosIniciales");
            return LeerSaldosIniciales(cnn, null, ejercicio, idRazonSocial);
        }

        internal static Dictionary<string, decimal> LeerSaldosIniciales(
            SqlConnection cnn, SqlTransaction? trx, int ejercicio, int? idRazonSocial = null)
        {
            // The dictionary ignores case, matching how codes are compared in the catalogue. Rows
            // with an empty account are skipped, and a repeated account keeps the last value read.
            var d = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            using var cmd = new SqlCommand(
                "SELECT Cuenta, SaldoInicial FROM dbo.SaldosInicialesCuenta WHERE Ejercicio=@e" + Razon(cnn, trx, "", "SaldosInicialesCuenta"), cnn, trx);
            cmd.Parameters.AddWithValue("@e", ejercicio);
            Rz(cmd, idRazonSocial);
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
            {
                string k = rdr["Cuenta"]?.ToString()?.Trim() ?? "";
                if (k.Length == 0) continue;
                d[k] = Convert.ToDecimal(rdr["SaldoInicial"]);
            }
            return d;
        }

        /// <summary>
        /// Guarda varios saldos iniciales del ejercicio en una sola transacción. Si alguno cambia y
        /// el candado de saldos iniciales lo impide, no se guarda nada. Cada saldo que de verdad
        /// cambió queda en la bitácora.
        /// </summary>
        /// <returns>Cuántos saldos cambiaron.</returns>
        public static int GuardarSaldosIniciales(int ejercicio, IReadOnlyList<(string Cuenta, decimal Saldo)> saldos,
            int? idRazonSocial = null)
        {
            using var cnn = SqlConnectionFactory.OpenNew("GuardarSaldosIniciales");
            using var tx = cnn.BeginTransaction();
            try
            {
                var antes = LeerSaldosIniciales(cnn, tx, ejercicio, idRazonSocial);
                // The lock on opening balances is only consulted if something changes. A save that
                // rewrites the same amounts goes through even when the fiscal year is locked.
                bool cambiaAlgo = saldos.Any(x =>
                    (antes.TryGetValue((x.Cuenta ?? "").Trim(), out var previo) ? previo : 0m)
                    != decimal.Round(x.Saldo, 4, MidpointRounding.AwayFromZero));
                if (cambiaAlgo)
                {
                    var candado = CandadoSaldosIniciales.Motivo(ejercicio,
                        LeerPeriodos(cnn, tx, ejercicio, idRazonSocial), "guardar los saldos iniciales");
                    if (candado is not null)
                        throw new SaldosInicialesCerradosException(candado);
                }

                int cambiados = 0;
                foreach (var (cuenta, saldo) in saldos)
                {
                    string cta = (cuenta ?? "").Trim();
                    // Every balance is written, even unchanged ones, but only the ones that differ
                    // after rounding to 4 decimals are logged and counted.
                    GuardarSaldoInicial(cnn, tx, ejercicio, cta, saldo, idRazonSocial);
                    decimal anterior = antes.TryGetValue(cta, out var s) ? s : 0m;
                    decimal nuevo = decimal.Round(saldo, 4, MidpointRounding.AwayFromZero);
                    if (anterior != nuevo)
                    {
                        AuditLogService.LogEnTrx(cnn, tx, "Contabilidad", "SaldoInicial",
                            $"Saldo inicial {ejercicio} de {cta}: {anterior:N2} → {nuevo:N2}" +
                            (idRazonSocial is { } rz ? $" (razón social #{rz})." : "."),
                            "SaldosInicialesCuenta", $"{ejercicio}:{cta}", "Info", "FrmSaldosIniciales");
                        cambiados++;
                    }
                }
                tx.Commit();
                return cambiados;
            }
            catch
            {
                try { tx.Rollback(); } catch { /* transacción ya cerrada */ }
                throw;
            }
        }

        /// <summary>Guarda un saldo inicial, uno por ejercicio + cuenta, por la misma ruta que
        /// <see cref="GuardarSaldosIniciales"/> (candado y bitácora).</summary>
        public static void GuardarSaldoInicial(int ejercicio, string cuenta, decimal saldo, int? idRazonSocial = null)
            => GuardarSaldosIniciales(ejercicio, [(cuenta, saldo)], idRazonSocial);

        /// <summary>GuardarSaldoInicial con transacción ajena: el cierre siembra los saldos del
        /// ejercicio siguiente dentro de la MISMA transacción que registra la póliza de cierre.</summary>
        internal static void GuardarSaldoInicial(SqlConnection cnn, SqlTransaction trx,
            int ejercicio, string cuenta, decimal saldo, int? idRazonSocial = null)
        {
            using var cmd = new SqlCommand(Col(cnn, trx, "SaldosInicialesCuenta", "IdRazonSocial")
                ? @"
MERGE dbo.SaldosInicialesCuenta AS d
USING (SELECT @e AS Ejercicio, @c AS Cuenta, ISNULL(@rz, dbo.fn_RazonSocialPrincipal()) AS IdRazonSocial) AS s
   ON d.Ejercicio = s.Ejercicio AND d.Cuenta = s.Cuenta AND d.IdRazonSocial = s.IdRazonSocial
 WHEN MATCHED THEN UPDATE SET SaldoInicial = @v
 WHEN NOT MATCHED THEN INSERT (Ejercicio, Cuenta, SaldoInicial, IdRazonSocial) VALUES (@e, @c, @v, s.IdRazonSocial);"
                : @"
MERGE dbo.SaldosInicialesCuenta AS d
USING (SELECT @e AS Ejercicio, @c AS Cuenta) AS s
   ON d.Ejercicio = s.Ejercicio AND d.Cuenta = s.Cuenta
 WHEN MATCHED THEN UPDATE SET SaldoInicial = @v
 WHEN NOT MATCHED THEN INSERT (Ejercicio, Cuenta, SaldoInicial) VALUES (@e, @c, @v);", cnn, trx);
            Rz(cmd, idRazonSocial);
            cmd.Parameters.AddWithValue("@e", ejercicio);
            cmd.Parameters.AddWithValue("@c", (cuenta ?? "").Trim());
            cmd.Parameters.AddWithValue("@v", saldo);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Arma la balanza a partir de las pólizas registradas. Con razones sociales, cada saldo se
        /// acota a la empresa indicada.
        /// </summary>
        public static Balanza ArmarBalanza(int ejercicio, DateTime desde, DateTime hasta,
            CierreEnBalanza cierre = CierreEnBalanza.Incluir, int? idRazonSocial = null)
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("ArmarBalanza");
                return ArmarBalanza(cnn, null, ejercicio, desde, hasta, cierre, idRazonSocial);
            }
            catch (Exception ex)
            {
                AppLogger.Error("[Contabilidad.ArmarBalanza] " + ex.Message, ex);
                return BalanzaSinDatos("No se pudo leer el libro de pólizas: " + ex.Message);
            }
        }

        /// <summary>
        /// La misma balanza con transacción ajena, para quien necesite leer el libro dentro de su
        /// propia transacción.
        /// </summary>
        internal static Balanza ArmarBalanza(SqlConnection cnn, SqlTransaction? trx,
            int ejercicio, DateTime desde, DateTime hasta,
            CierreEnBalanza cierre, int? idRazonSocial = null)
        {
            // Un rango fuera del ejercicio no arma balanza: se devuelve vacía con el motivo.
            string fueraDelEjercicio = RangoFueraDelEjercicio(ejercicio, desde, hasta);
            // Only dates inside a single fiscal year are accepted. For example, 15/12/2024 to
            // 10/01/2025 for fiscal year 2024 returns an empty balance with the reason attached.
            if (fueraDelEjercicio.Length > 0) return BalanzaSinDatos(fueraDelEjercicio);

            DateTime inicio = new(ejercicio, 1, 1);
            DateTime desdeD = desde.Date, hastaD = hasta.Date;

            string cond = Col(cnn, trx, "Polizas", "Modulo")
                ? "ISNULL(p.Modulo, N'') = N'Cierre'"
                : "1 = 0";   // sin la columna no hay modo de distinguir la póliza de cierre
            string rz = Razon(cnn, trx, "p");

            List<MovimientoBalanza> inicial, periodo;
            switch (cierre)
            {
                case CierreEnBalanza.Excluir:
                    // Opening movements run from January 1 to the day before the range. If the
                    // range starts on January 1 there are none, and only the captured opening
                    // balances are used.
                    inicial = desdeD > inicio
                        ? LeerMovimientos(cnn, trx, inicio, desdeD.AddDays(-1), $"AND NOT ({cond})" + rz, idRazonSocial)
                        : new List<MovimientoBalanza>();
                    periodo = LeerMovimientos(cnn, trx, desdeD, hastaD, $"AND NOT ({cond})" + rz, idRazonSocial);
                    break;

                case CierreEnBalanza.SoloCierre:
                    // Del 1 de enero al corte: todo lo demás como saldo de arranque y solo la póliza
                    // de cierre como movimiento.
                    inicial = LeerMovimientos(cnn, trx, inicio, hastaD, $"AND NOT ({cond})" + rz, idRazonSocial);
                    periodo = LeerMovimientos(cnn, trx, inicio, hastaD, $"AND ({cond})" + rz, idRazonSocial);
                    break;

                default:
                    inicial = desdeD > inicio
                        ? LeerMovimientos(cnn, trx, inicio, desdeD.AddDays(-1), rz, idRazonSocial)
                        : new List<MovimientoBalanza>();
                    periodo = LeerMovimientos(cnn, trx, desdeD, hastaD, rz, idRazonSocial);
                    break;
            }

            var iniciales = LeerSaldosIniciales(cnn, trx, ejercicio, idRazonSocial);
            // All accounts are read, active and inactive alike, so movements on a deactivated
            // account still show up in the trial balance.
            return BalanzaCalculo.Construir(LeerCuentas(cnn, trx, false).Select(c => new CuentaBalanza(
                c.Codigo, c.Nombre, c.Naturaleza,
                iniciales.TryGetValue(c.Codigo, out var s) ? s : 0m,
                c.CodigoAgrupador)), inicial, periodo);
        }

        /// <summary>
        /// Los cargos y abonos del periodo, agrupados por centro de costos efectivo, cuenta y mes.
        /// Excluye la póliza de cierre, que es un traslado y no un gasto.
        /// </summary>
        internal static List<MovimientoCentro> MovimientosPorCentro(
            SqlConnection cnn, SqlTransaction? trx, int ejercicio, DateTime desde, DateTime hasta,
            int? idRazonSocial)
        {
            string fueraDelEjercicio = RangoFueraDelEjercicio(ejercicio, desde, hasta);
            // Unlike the trial balance, a range outside the fiscal year throws an exception
            // instead of returning empty data.
            if (fueraDelEjercicio.Length > 0) throw new InvalidOperationException(fueraDelEjercicio);

            bool tieneCC = Col(cnn, trx, "PolizaPartidas", "IdCentroCosto")
                           && Tabla(cnn, trx, "CentrosCosto");
            bool tienePolModulo = Col(cnn, trx, "Polizas", "Modulo");
            bool tieneTienda = Col(cnn, trx, "Polizas", "IdTienda");

            // El centro efectivo sale de la regla compartida cuando existen las columnas necesarias;
            // si solo existe la de la partida, se usa esa.
            string centroEfectivo = tieneCC && tieneTienda
                ? PolizaLibroSql.CentroEfectivo("d", "p")
                : (tieneCC ? "d.IdCentroCosto" : "CAST(NULL AS INT)");
            string condModulo = tienePolModulo ? "AND ISNULL(p.Modulo, N'') <> N'Cierre'" : "";

            var movs = new List<MovimientoCentro>();
            using var cmd = new SqlCommand(
                $@"
SELECT x.Centro, x.Cuenta, x.Mes, SUM(x.Debe) AS Debe, SUM(x.Haber) AS Haber
  FROM (SELECT {centroEfectivo} AS Centro, d.Cuenta AS Cuenta, MONTH(p.Fecha) AS Mes,
               ISNULL(d.Cargo, 0) AS Debe, ISNULL(d.Abono, 0) AS Haber
          FROM dbo.PolizaPartidas d
         INNER JOIN dbo.Polizas p ON p.IdPoliza = d.IdPoliza
         WHERE CAST(p.Fecha AS DATE) BETWEEN @desde AND @hasta
           AND ISNULL(p.Estatus, N'Registrada') = N'Registrada'
           {condModulo}{Razon(cnn, trx, "p")}) x
 GROUP BY x.Centro, x.Cuenta, x.Mes", cnn, trx);
            cmd.Parameters.Add("@desde", SqlDbType.Date).Value = desde.Date;
            cmd.Parameters.Add("@hasta", SqlDbType.Date).Value = hasta.Date;
            Rz(cmd, idRazonSocial);
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
                movs.Add(new MovimientoCentro(
                    rdr.IsDBNull(0) ? (int?)null : rdr.GetInt32(0),
                    rdr["Cuenta"]?.ToString() ?? "",
                    Convert.ToInt32(rdr["Mes"]),
                    Convert.ToDecimal(rdr["Debe"]),
                    Convert.ToDecimal(rdr["Haber"])));
            return movs;
        }

        private static bool Tabla(SqlConnection cnn, SqlTransaction? trx, string tabla)
        {
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID('dbo." + tabla + "','U') IS NULL THEN 0 ELSE 1 END", cnn, trx);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// Revisa que el rango pedido caiga dentro del ejercicio. Devuelve el recado para quien lo
        /// pidió, o cadena vacía si todo está en orden.
        /// <para>
        /// Un reporte contable se arma SIEMPRE dentro de un ejercicio: el saldo inicial de una
        /// cuenta es el que tenía el 1 de enero más lo que se movió después.
        /// </para>
        /// </summary>
        public static string RangoFueraDelEjercicio(int ejercicio, DateTime desde, DateTime hasta)
        {
            if (hasta.Date < desde.Date)
                return "La fecha final es anterior a la inicial.";

            if (desde.Year != ejercicio || hasta.Year != ejercicio)
                return $"El rango del {desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy} no está dentro del ejercicio {ejercicio}. " +
                       "Los reportes contables se arman dentro de UN ejercicio: el saldo inicial es el del 1 de enero más lo movido " +
                       "hasta el día anterior, y un rango que cruza el 31 de diciembre mezclaría el cierre de un año con la " +
                       "apertura del otro. Elija fechas del mismo año que el ejercicio.";

            return "";
        }

        private static List<MovimientoBalanza> LeerMovimientos(SqlConnection cnn, SqlTransaction? trx,
            DateTime desde, DateTime hasta, string condicion, int? idRazonSocial = null)
        {
            var l = new List<MovimientoBalanza>();
            // An inverted range returns nothing, without querying the database.
            if (hasta.Date < desde.Date) return l;
            using var cmd = new SqlCommand(@"
SELECT d.Cuenta            AS Cuenta,
       SUM(ISNULL(d.Cargo, 0)) AS Debe,
       SUM(ISNULL(d.Abono, 0)) AS Haber
  FROM dbo.PolizaPartidas d
 INNER JOIN dbo.Polizas p ON p.IdPoliza = d.IdPoliza
 WHERE CAST(p.Fecha AS DATE) BETWEEN @desde AND @hasta
   AND ISNULL(p.Estatus, N'Registrada') = N'Registrada'
   " + condicion + @"
 GROUP BY d.Cuenta", cnn, trx);
            cmd.Parameters.Add("@desde", SqlDbType.Date).Value = desde.Date;
            cmd.Parameters.Add("@hasta", SqlDbType.Date).Value = hasta.Date;
            Rz(cmd, idRazonSocial);
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
                l.Add(new MovimientoBalanza(rdr["Cuenta"]?.ToString() ?? "",
                    Convert.ToDecimal(rdr["Debe"]), Convert.ToDecimal(rdr["Haber"])));
            return l;
        }

        private static Balanza BalanzaSinDatos(string motivo) => new(
            Array.Empty<RenglonBalanza>(), 0, 0, 0, 0, Array.Empty<DescarteBalanza>(), motivo);

        /// <summary>
        /// Saldo con el que una cuenta empieza un periodo: el saldo inicial del ejercicio más todo
        /// lo movido en el ejercicio hasta el día anterior al corte.
        /// </summary>
        public static decimal SaldoAlInicio(string cuenta, int ejercicio, DateTime desde, int? idRazonSocial = null)
        {
            using var cnn = SqlConnectionFactory.OpenNew("SaldoAlInicio");
            return SaldoAlInicio(cnn, null, cuenta, ejercicio, desde, idRazonSocial);
        }

        internal static decimal SaldoAlInicio(SqlConnection cnn, SqlTransaction? trx,
            string cuenta, int ejercicio, DateTime desde, int? idRazonSocial = null)
        {
            string cta = (cuenta ?? "").Trim();
            decimal saldo = LeerSaldosIniciales(cnn, trx, ejercicio, idRazonSocial)
                .TryGetValue(cta, out var s) ? s : 0m;

            DateTime iniAno = new(ejercicio, 1, 1);
            // A cutoff on or before January 1 returns only the captured opening balance, without
            // reading any entries.
            if (desde.Date <= iniAno) return saldo;

            // La naturaleza sale del catálogo, igual que en la balanza.
            var naturaleza = LeerCuentas(cnn, trx, false).FirstOrDefault(c =>
                string.Equals(c.Codigo, cta, StringComparison.OrdinalIgnoreCase))?.Naturaleza ?? NaturalezaCuenta.Deudora;

            // Se suman todas las pólizas registradas, también las de cierre.
            using var cmd = new SqlCommand($@"
SELECT SUM(ISNULL(d.Cargo, 0)) AS Debe, SUM(ISNULL(d.Abono, 0)) AS Haber
  FROM dbo.PolizaPartidas d
 INNER JOIN dbo.Polizas p ON p.IdPoliza = d.IdPoliza
 WHERE d.Cuenta = @cta
   AND CAST(p.Fecha AS DATE) BETWEEN @desde AND @hasta
   AND ISNULL(p.Estatus, N'Registrada') = N'Registrada'" + Razon(cnn, trx, "p"), cnn, trx);
            Rz(cmd, idRazonSocial);
            cmd.Parameters.AddWithValue("@cta", cta);
            cmd.Parameters.Add("@desde", SqlDbType.Date).Value = iniAno;
            // The cutoff day itself is not included. A cutoff of 01/03 adds everything from 01/01
            // to 28/02 or 29/02.
            cmd.Parameters.Add("@hasta", SqlDbType.Date).Value = desde.Date.AddDays(-1);
            using var rdr = cmd.ExecuteReader();
            if (rdr.Read())
            {
                decimal deb = rdr["Debe"] == DBNull.Value ? 0m : Convert.ToDecimal(rdr["Debe"]);
                decimal hab = rdr["Haber"] == DBNull.Value ? 0m : Convert.ToDecimal(rdr["Haber"]);
                // The account's nature sets the sign. For example, a debit-nature account with 500
                // in debits and 200 in credits adds 300, while a credit-nature account with the
                // same figures adds -300. An account missing from the catalogue is treated as
                // debit-nature.
                saldo += naturaleza == NaturalezaCuenta.Deudora ? deb - hab : hab - deb;
            }
            // The result is rounded to cents with midpoint away from zero, so 10.005 becomes
            // 10.01.
            return Math.Round(saldo, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Aplica el cierre del ejercicio: registra la póliza de cierre y siembra los saldos
        /// iniciales del ejercicio siguiente, todo en UNA transacción. Si el cierre no se aplica,
        /// no queda nada escrito.
        /// </summary>
        public static ResultadoCierre AplicarCierre(int ejercicio, string cuentaResultado, PlanCierre? planPrevio,
            int? idRazonSocial = null)
        {
            using var cnn = SqlConnectionFactory.OpenNew("AplicarCierre");
            using var tx = cnn.BeginTransaction();
            try
            {
                var r = AplicarCierreEnTx(cnn, tx, ejercicio, cuentaResultado, planPrevio, idRazonSocial);
                // A closing that was not applied still rolls back explicitly, so a half-done step
                // inside the transaction is never committed.
                if (!r.Aplico) { tx.Rollback(); return r; }
                tx.Commit();
                return r;
            }
            catch
            {
                try { tx.Rollback(); } catch { /* ya cerrada */ }
                throw;
            }
        }

        /// <summary>El cierre del ejercicio con transacción ajena.</summary>
        internal static ResultadoCierre AplicarCierreEnTx(SqlConnection cnn, SqlTransaction trx,
            int ejercicio, string cuentaResultado, PlanCierre? planPrevio, int? idRazonSocial = null)
        {
            // Cerrojo por ejercicio y por empresa: dos cierres simultáneos no pueden cruzarse.
            TomarCandadoCierre(cnn, trx, ejercicio, idRazonSocial);

            // La utilidad se recalcula DENTRO de la transacción: de aquí sale el asiento.
            var balanza = ArmarBalanza(cnn, trx, ejercicio, new DateTime(ejercicio, 1, 1), new DateTime(ejercicio, 12, 31), CierreEnBalanza.Incluir, idRazonSocial);
            var arbol = CuentaJerarquia.Construir(LeerCuentas(cnn, trx, true).Select(Catalogo));

            var plan = CierreEjercicioPlan.Construir(balanza, arbol, new CuentasCierre(cuentaResultado));
            if (!plan.Emite) return new ResultadoCierre(null, "", 0, 0, 0, plan.Motivo);
            if (!plan.Cuadra)
                return new ResultadoCierre(null, "", 0, plan.Utilidad, 0,
                    $"La póliza de cierre no cuadra por {plan.Descuadre:N2}. No se registra.");

            // La utilidad que se le enseñó al usuario en la revisión previa debe seguir siendo la
            // misma; si el libro cambió entretanto, no se registra nada.
            if (planPrevio is not null && planPrevio.Firma != plan.Firma)
                return new ResultadoCierre(null, "", 0, plan.Utilidad, 0,
                    "La contabilidad del ejercicio cambió entre el cálculo y el Aceptar —otra caja registró " +
                    "una póliza, o entró un movimiento con fecha de ese año—, así que la utilidad ya no es la " +
                    "que se enseñó. No se registró nada: vuelva a Calcular y revísela.");

            var saldos = CierreEjercicioPlan.SaldosDeApertura(balanza, arbol, plan);

            // El candado de saldos iniciales solo se consulta si de verdad hay algo distinto que sembrar.
            var yaSembrados = LeerSaldosIniciales(cnn, trx, ejercicio + 1, idRazonSocial);
            // The comparison rounds to 4 decimals, the same as GuardarSaldosIniciales. For
            // example, 100.00004 against a stored 100.0000 counts as no change.
            bool propondrsiembra = saldos.Any(s =>
                (yaSembrados.TryGetValue(s.Cuenta, out var actual) ? actual : 0m)
                != decimal.Round(s.Importe, 4, MidpointRounding.AwayFromZero));
            if (propondrsiembra)
            {
                var candado = CandadoSaldosIniciales.Motivo(ejercicio + 1,
                    LeerPeriodos(cnn, trx, ejercicio + 1, idRazonSocial), "sembrar los saldos iniciales");
                if (candado is not null)
                    return new ResultadoCierre(null, "", 0, plan.Utilidad, 0, candado);
            }

            // Un segundo cierre del mismo ejercicio es una póliza complementaria con folio propio.
            int complementarias = CierresDelEjercicio(cnn, trx, ejercicio, idRazonSocial) + 1;
            string folio = complementarias == 1
                ? $"CIERRE-{ejercicio}"
                : $"CIERRE-{ejercicio}-{complementarias}";
            string concepto = complementarias == 1
                ? $"Cierre del ejercicio {ejercicio}"
                : $"Cierre del ejercicio {ejercicio} — complementaria {complementarias} (movimientos posteriores al cierre)";
            var pol = PolizaLibro.RegistrarEnTrx(cnn, trx, "Cierre", "CierreEjercicio",
                ejercicio, folio, concepto,
                plan.Partidas.Select(p => new PolizaLibro.Partida(p.Cuenta, p.Concepto, p.Cargo, p.Abono)).ToList(),
                out var razonPoliza, null, new DateTime(ejercicio, 12, 31), null,
                true, true, idRazonSocial);
            // If posting the entry fails, the method returns before seeding any balances.
            // AplicarCierre sees Aplico false and rolls everything back.
            if (pol is null) return new ResultadoCierre(null, folio, complementarias, plan.Utilidad, 0, razonPoliza);

            foreach (var (cuenta, saldo) in saldos)
                // Por MERGE: re-aplicar el cierre no duplica filas del ejercicio siguiente.
                GuardarSaldoInicial(cnn, trx, ejercicio + 1, cuenta, saldo, idRazonSocial);
            AuditLogService.LogEnTrx(cnn, trx, "Contabilidad", "CierreEjercicio",
                $"Cierre del ejercicio {ejercicio} ({folio}): póliza #{pol}, utilidad {plan.Utilidad:N2}, " +
                $"{saldos.Count} saldo(s) inicial(es) sembrado(s) en {ejercicio + 1}.",
                "Polizas", pol.Value.ToString(System.Globalization.CultureInfo.InvariantCulture), "Info", "FrmCierreEjercicio");
            return new ResultadoCierre(pol, folio, complementarias, plan.Utilidad, saldos.Count, razonPoliza);
        }

        /// <summary>
        /// Cuántas pólizas de cierre registradas lleva este ejercicio; de ahí sale el folio de la
        /// siguiente.
        /// </summary>
        private static int CierresDelEjercicio(SqlConnection cnn, SqlTransaction? trx, int ejercicio, int? idRazonSocial = null)
        {
            using var cmd = new SqlCommand(@"
SELECT COUNT(*) FROM dbo.Polizas
 WHERE ISNULL(Modulo, N'') = @m AND ISNULL(Origen, N'') = N'CierreEjercicio'
   AND IdDocumento = @e AND ISNULL(Estatus, N'Registrada') = N'Registrada'" + Razon(cnn, trx, ""), cnn, trx);
            Rz(cmd, idRazonSocial);
            cmd.Parameters.AddWithValue("@m", "Cierre");
            cmd.Parameters.AddWithValue("@e", ejercicio);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }

        /// <summary>
        /// Cerrojo del cierre del ejercicio en el motor (sp_getapplock, ligado a la transacción), por
        /// ejercicio y, si se indica, por razón social. Si no se obtiene en 5 segundos, falla.
        /// </summary>
        private static void TomarCandadoCierre(SqlConnection cnn, SqlTransaction? trx, int ejercicio, int? idRazonSocial = null)
        {
            using var cmd = new SqlCommand("sp_getapplock", cnn, trx)
            {
                CommandType = CommandType.StoredProcedure
            };
            // The lock name includes the company only when one is given. With no company, the lock
            // does not conflict with a closing for a specific company.
            cmd.Parameters.AddWithValue("@Resource", $"IxriZo:CierreEjercicio:{ejercicio}"
                                                     + (idRazonSocial is { } rz ? $":{rz}" : ""));
            cmd.Parameters.AddWithValue("@LockMode", "Exclusive");
            cmd.Parameters.AddWithValue("@LockOwner", "Transaction");
            cmd.Parameters.AddWithValue("@LockTimeout", 5000);
            var ret = cmd.Parameters.Add("@ret", SqlDbType.Int);
            ret.Direction = ParameterDirection.ReturnValue;
            cmd.ExecuteNonQuery();
            // sp_getapplock returns a negative value on timeout, cancellation or deadlock. Zero or
            // one means the lock was obtained.
            if (Convert.ToInt32(ret.Value) < 0)
                throw new InvalidOperationException(
                    $"Otra caja está cerrando el ejercicio {ejercicio} en este momento. Espere a que termine.");
        }

        /// <summary>
        /// Compara los saldos iniciales sembrados en <c>Ejercicio+1</c> con los que calcula el cierre
        /// del ejercicio. <b>No escribe nada.</b> Devuelve la revisión y el plan de saldos calculado.
        /// </summary>
        public static (RevisionApertura Revision, IReadOnlyList<(string Cuenta, decimal Saldo)> Plan) RevisarApertura(int ejercicio, int? idRazonSocial = null)
        {
            using var cnn = SqlConnectionFactory.OpenNew("RevisarApertura");
            return RevisarApertura(cnn, null, ejercicio, idRazonSocial);
        }

        internal static (RevisionApertura Revision, IReadOnlyList<(string Cuenta, decimal Saldo)> Plan)
            RevisarApertura(SqlConnection cnn, SqlTransaction? trx, int ejercicio, int? idRazonSocial = null)
        {
            // Without a posted closing entry there is no plan. An empty plan is returned with the
            // reason, and CorregirApertura then writes nothing.
            if (!HayCierreRegistrado(cnn, trx, ejercicio, idRazonSocial))
                return (new RevisionApertura(Array.Empty<DiferenciaApertura>(),
                    $"El ejercicio {ejercicio} no tiene póliza de cierre registrada: primero se aplica el cierre, " +
                    $"y la apertura del año siguiente sale de él."),
                    Array.Empty<(string, decimal)>());

            var balanza = ArmarBalanza(cnn, trx, ejercicio, new DateTime(ejercicio, 1, 1), new DateTime(ejercicio, 12, 31), CierreEnBalanza.Incluir, idRazonSocial);
            // The header-account flag is forced to false when building this tree, unlike in
            // AplicarCierreEnTx, so the calculated plan may not match the one the closing seeded.
            var arbol = CuentaJerarquia.Construir(LeerCuentas(cnn, trx, true).Select(c => new CuentaCatalogo(
                c.Codigo, c.Nombre, c.Naturaleza, c.CodigoAgrupador, c.Activo, false)));
            var plan = CierreEjercicioPlan.SaldosDeApertura(balanza, arbol, null);
            var sembrados = LeerSaldosIniciales(cnn, trx, ejercicio + 1, idRazonSocial);
            return (CierreEjercicioPlan.RevisarApertura(sembrados, plan), plan);
        }

        /// <summary>
        /// Corrige los saldos de apertura del ejercicio <b>siguiente</b> para que coincidan con lo
        /// que calcula el cierre del actual, salvo que el candado de saldos iniciales lo impida.
        /// </summary>
        public static int CorregirApertura(int ejercicio, out string motivo, int? idRazonSocial = null)
        {
            using var cnn = SqlConnectionFactory.OpenNew("CorregirApertura");
            using var tx = cnn.BeginTransaction();
            try
            {
                int n = CorregirAperturaEnTx(cnn, tx, ejercicio, out motivo, idRazonSocial);
                tx.Commit();
                return n;
            }
            catch
            {
                try { tx.Rollback(); } catch { /* ya cerrada */ }
                throw;
            }
        }

        /// <summary>La corrección de la apertura con transacción ajena.</summary>
        internal static int CorregirAperturaEnTx(SqlConnection cnn, SqlTransaction trx, int ejercicio, out string motivo,
            int? idRazonSocial = null)
        {
            var (rev, plan) = RevisarApertura(cnn, trx, ejercicio, idRazonSocial);
            motivo = rev.Motivo;
            // El candado solo se consulta si hay algo que corregir.
            if (rev.Diferencias.Count > 0)
            {
                var candado = CandadoSaldosIniciales.Motivo(ejercicio + 1,
                    LeerPeriodos(cnn, trx, ejercicio + 1, idRazonSocial), "corregir los saldos iniciales");
                // A lock on next year's opening stops the whole correction. It returns 0 with the
                // reason and writes nothing.
                if (candado is not null) { motivo = candado; return 0; }
            }
            int n = 0;
            foreach (var d in rev.Diferencias)
            {
                GuardarSaldoInicial(cnn, trx, ejercicio + 1, d.Cuenta, d.Calculado, idRazonSocial);
                AuditLogService.LogEnTrx(cnn, trx, "Contabilidad", "CorregirApertura",
                    $"Saldo inicial {ejercicio + 1} de {d.Cuenta}: {d.Guardado:N2} → {d.Calculado:N2} " +
                    $"(diferencia {d.Diferencia:N2}), según el cierre de {ejercicio}.",
                    "SaldosInicialesCuenta", $"{ejercicio + 1}:{d.Cuenta}", "Info", "FrmCierreEjercicio");
                n++;
            }
            return n;
        }

        /// <summary>¿Está aplicado el cierre de este ejercicio?</summary>
        public static bool EjercicioTieneCierre(int ejercicio, int? idRazonSocial = null)
        {
            using var cnn = SqlConnectionFactory.OpenNew("EjercicioTieneCierre");
            return HayCierreRegistrado(cnn, null, ejercicio, idRazonSocial);
        }

        private static bool HayCierreRegistrado(SqlConnection cnn, SqlTransaction? trx,
            int ejercicio, int? idRazonSocial = null)
        {
            // Sin la columna Modulo no hay forma de reconocer la póliza de cierre.
            if (!Col(cnn, trx, "Polizas", "Modulo")) return false;
            // The closing is detected by a posted entry from the Cierre module dated within the
            // year. Unlike CierresDelEjercicio, Origen and IdDocumento are not checked.
            using var cmd = new SqlCommand(@"
SELECT COUNT(*) FROM dbo.Polizas p
 WHERE ISNULL(p.Modulo, N'') = @m
   AND ISNULL(p.Estatus, N'Registrada') = N'Registrada'
   AND CAST(p.Fecha AS DATE) BETWEEN @d AND @h" + Razon(cnn, trx, "p"), cnn, trx);
            Rz(cmd, idRazonSocial);
            cmd.Parameters.AddWithValue("@m", "Cierre");
            cmd.Parameters.Add("@d", SqlDbType.Date).Value = new DateTime(ejercicio, 1, 1);
            cmd.Parameters.Add("@h", SqlDbType.Date).Value = new DateTime(ejercicio, 12, 31);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
        }

        /// <summary>
        /// Auxiliar de una cuenta: cada partida con sus cargos, abonos y el saldo corrido a partir
        /// del saldo inicial. Misma regla de naturaleza que la balanza, para que el saldo final
        /// del auxiliar y el de la balanza coincidan.
        /// </summary>
        public static DataTable Auxiliar(string cuenta, DateTime desde, DateTime hasta, decimal saldoInicial, int? idRazonSocial = null)
        {
            var dt = new DataTable();
            dt.Columns.Add("Fecha", typeof(DateTime));
            dt.Columns.Add("Poliza", typeof(string));
            dt.Columns.Add("Modulo", typeof(string));
            dt.Columns.Add("Concepto", typeof(string));
            dt.Columns.Add("Cargo", typeof(decimal));
            dt.Columns.Add("Abono", typeof(decimal));
            dt.Columns.Add("Saldo", typeof(decimal));

            using var cnn = SqlConnectionFactory.OpenNew("Auxiliar");
            using var cmd = new SqlCommand(@"
SELECT p.Fecha, ISNULL(p.Folio,'') AS Folio, ISNULL(p.Modulo,'') AS Modulo,
   ISNULL(d.Concepto, ISNULL(p.Concepto,'')) AS Concepto,
   ISNULL(d.Cargo,0) AS Cargo, ISNULL(d.Abono,0) AS Abono
  FROM dbo.PolizaPartidas d
 INNER JOIN dbo.Polizas p ON p.IdPoliza = d.IdPoliza
 WHERE d.Cuenta = @c
   AND CAST(p.Fecha AS DATE) BETWEEN @desde AND @hasta
   AND ISNULL(p.Estatus, N'Registrada') = N'Registrada'" + Razon(cnn, null, "p") + @"
 ORDER BY p.Fecha, p.IdPoliza, d.IdPartida", cnn);
            Rz(cmd, idRazonSocial);
            cmd.Parameters.AddWithValue("@c", (cuenta ?? "").Trim());
            cmd.Parameters.Add("@desde", SqlDbType.Date).Value = desde.Date;
            cmd.Parameters.Add("@hasta", SqlDbType.Date).Value = hasta.Date;

            // Naturaleza del catálogo, con el mismo lector que usa la balanza.
            var naturaleza = LeerCuentas(cnn, null, false).FirstOrDefault(c =>
                string.Equals(c.Codigo, cuenta, StringComparison.OrdinalIgnoreCase))?.Naturaleza ?? NaturalezaCuenta.Deudora;
            decimal saldo = saldoInicial;
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
            {
                decimal cargo = Convert.ToDecimal(rdr["Cargo"]);
                decimal abono = Convert.ToDecimal(rdr["Abono"]);
                // The running balance starts from the amount the caller passes in, and the nature
                // sign is applied as in SaldoAlInicio. Each row shows the balance rounded to
                // cents, while the accumulation keeps full precision.
                saldo += naturaleza == NaturalezaCuenta.Deudora ? (cargo - abono) : (abono - cargo);
                dt.Rows.Add(Convert.ToDateTime(rdr["Fecha"]), rdr["Folio"], rdr["Modulo"], rdr["Concepto"],
                    cargo, abono, Math.Round(saldo, 2));
            }
            return dt;
        }

        private static bool Col(SqlConnection cnn, string tabla, string columna) => Col(cnn, null, tabla, columna);

        /// <summary>Condición por razón social para las consultas de contabilidad, con el alias de la
        /// tabla indicada. Vacía si la tabla no tiene la columna IdRazonSocial.</summary>
        private static string Razon(SqlConnection cnn, SqlTransaction? trx, string alias, string tabla = "Polizas")
            => PolizaLibroSql.FiltroRazon(alias, Col(cnn, trx, tabla, "IdRazonSocial"));

        /// <summary>Agrega el parámetro @rz solo si la consulta lo usa y todavía no lo tiene.</summary>
        private static void Rz(SqlCommand cmd, int? idRazonSocial)
        {
            // The parameter is only added if the text uses @rz and doesn't already have it, so
            // calling this twice on the same command is harmless.
            if (cmd.CommandText.Contains("@rz", StringComparison.Ordinal) && !cmd.Parameters.Contains("@rz"))
                cmd.Parameters.Add("@rz", SqlDbType.Int).Value = (object?)idRazonSocial ?? DBNull.Value;
        }

        /// <summary>¿Existe la columna? Se consulta en la misma transacción, si la hay.</summary>
        private static bool Col(SqlConnection cnn, SqlTransaction? trx, string tabla, string columna)
        {
            // The table and column are put straight into the text, so this only takes fixed names
            // from this class.
            using var cmd = new SqlCommand($"SELECT CASE WHEN COL_LENGTH('dbo.{tabla}','{columna}') IS NULL THEN 0 ELSE 1 END", cnn, trx);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>Texto del campo, o null si viene nulo.</summary>
        private static string? Nulo(object? o)
        {
            if (o == null || o == DBNull.Value) return null;
            return o.ToString();
        }

        private static void Params(SqlCommand cmd, CuentaEditable c, bool nat, bool agr, bool tit = false)
        {
            cmd.Parameters.AddWithValue("@cod", c.Codigo.Trim());
            cmd.Parameters.AddWithValue("@nom", c.Nombre.Trim());
            cmd.Parameters.AddWithValue("@tip", (object?)c.Tipo?.Trim() ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@rol", string.IsNullOrWhiteSpace(c.Rol) ? (object)DBNull.Value : c.Rol.Trim());
            cmd.Parameters.AddWithValue("@act", c.Activo);
            if (nat) cmd.Parameters.AddWithValue("@nat", c.Naturaleza == NaturalezaCuenta.Acreedora ? "A" : "D");
            if (agr) cmd.Parameters.AddWithValue("@agr",
                string.IsNullOrWhiteSpace(c.CodigoAgrupador) ? (object)DBNull.Value : c.CodigoAgrupador.Trim());
            // La columna va enmascarada por su existencia.
            if (tit) cmd.Parameters.AddWithValue("@tit", c.DeTitulo);
        }

        /// <summary>Cargos y abonos de una cuenta en un mes, por centro de costos.</summary>
        internal readonly record struct MovimientoCentro(int? IdCentroCosto, string Cuenta, int Mes, decimal Debe, decimal Haber);

        /// <summary>Resultado de aplicar el cierre del ejercicio.</summary>
        public sealed record ResultadoCierre(int? IdPoliza, string Folio, int Numero, decimal Utilidad, int SaldosSembrados, string Motivo)
        {
            /// <summary>
            /// The closing counts as applied only when there is a posted entry id. Every refusal
            /// comes back with IdPoliza null.
            /// </summary>
            public bool Aplico => IdPoliza.HasValue;
            public bool EsComplementaria => Numero > 1;
        }
    }
}
