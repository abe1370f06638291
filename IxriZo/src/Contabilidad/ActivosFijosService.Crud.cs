using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad
{
    /// <summary>
    /// El MANTENIMIENTO de activos fijos: las tablas con las que el usuario ALTA, guarda y da de
    /// baja el catálogo y los bienes. Vive separado de <see cref="ActivosFijosService"/> (el que
    /// CORRE la depreciación mes a mes) porque es un asunto distinto —catalogar— y porque mezclarlo
    /// ahí lo haría largo y revuelto.
    ///
    /// Los borrados solo proceden cuando nada depende del registro: un tipo que ningún bien usa, un
    /// bien que nunca depreció. Borrar el tipo de un bien que ya depreció, o un bien que ya depreció,
    /// dejaría la historia contable sin su origen y el anexo de ejercicios anteriores cambiaría solo.
    /// Se DA DE BAJA / se DESACTIVA: el bien deja de depreciar desde ese mes y su historia queda.
    /// </summary>
    public static partial class ActivosFijosService
    {
        // =====================================================================================
        //   LOS TIPOS DE BIEN: la tasa de la ley, la vida útil de la empresa, las tres cuentas.
        // =====================================================================================

        /// <summary>
        /// Los tipos de bien, como tabla para capturar —TODOS: los desactivados se ven también,
        /// para poder reactivarlos— Y cuántos bienes usa cada uno, que es lo que decide si se da de
        /// baja o se desactiva. Orden por <c>Orden</c>: el del propio catálogo.
        /// </summary>
        public static DataTable TiposParaCaptura()
        {
            // Every type comes back, including deactivated ones, so one can be switched back on.
            // The Bienes column counts all assets of each type, in use or not, because any one of
            // them blocks BorrarTipo.
            var dt = new DataTable();
            using (var cnn = SqlConnectionFactory.OpenNew())
            using (var cmd = new SqlCommand(@"
SELECT t.IdTipo,
       ISNULL(t.Nombre, N'')                      AS Nombre,
       ISNULL(t.TasaFiscalAnual, 0)               AS TasaFiscalAnual,
       ISNULL(t.MesesVidaUtil, 0)                 AS MesesVidaUtil,
       ISNULL(t.CuentaActivo, N'')                AS CuentaActivo,
       ISNULL(t.CuentaDepreciacionAcumulada, N'') AS CuentaDepreciacionAcumulada,
       ISNULL(t.CuentaGasto, N'')                 AS CuentaGasto,
       CAST(CASE WHEN ISNULL(t.Deprecia, 1) = 0 THEN 0 ELSE 1 END AS BIT) AS Deprecia,
       ISNULL(t.Orden, 0)                         AS Orden,
       CAST(CASE WHEN ISNULL(t.Activo, 1) = 0 THEN 0 ELSE 1 END AS BIT)   AS Activo,
       (SELECT COUNT(*) FROM dbo.ActivosFijos a WHERE a.IdTipo = t.IdTipo) AS Bienes
  FROM dbo.TiposBienActivo t
 ORDER BY ISNULL(t.Orden, 0), t.IdTipo", cnn))
            using (var da = new SqlDataAdapter(cmd))
            {
                // An empty catalog gives a table with its columns and no rows, not null.
                da.Fill(dt);
                return dt;
            }
        }

        /// <summary>
        /// Guarda (alta si <paramref name="idTipo"/> es null, edición si trae id). Regla dura en el
        /// <see cref="TipoBien"/>: la tasa fiscal en %, 0 a 100, NO un factor. Una tasa mal capturada
        /// (0,10 por 10%) haría aceptar una deducción equivocada en la declaración sin que nada avisara.
        /// </summary>
        public static int? GuardarTipo(int? idTipo, string nombre, decimal tasaFiscalAnual, int mesesVidaUtil,
            string cuentaActivo, string cuentaDepreciacionAcumulada, string cuentaGasto,
            bool deprecia, int orden, bool activo, out string motivo)
        {
            // motivo is always set, so the caller can show it whatever the result.
            motivo = "";
            if (string.IsNullOrWhiteSpace(nombre))
            {
                motivo = "El tipo de bien necesita un nombre: es con lo que se elige al capturar un activo y con lo que sale desglosado en la póliza de depreciación.";
                return null;
            }
            // The rate is a percentage, so 10 means 10 %. A factor such as 0.10 also passes this
            // range check, which is why the message spells out the unit.
            if (tasaFiscalAnual < 0m || tasaFiscalAnual > 100m)
            {
                motivo = $"La tasa fiscal anual ({tasaFiscalAnual:N2} %) tiene que estar entre 0 y 100. " +
                         "Es el por ciento MÁXIMO que la Ley del ISR permite deducir al año (arts. 33 a 35), no un factor.";
                return null;
            }
            if (mesesVidaUtil < 0)
            {
                motivo = "La vida útil no puede ser negativa. Va en MESES y es la que la EMPRESA le reconoce al bien, no la que se deriva de la tasa fiscal.";
                return null;
            }
            // Zero months is only allowed when the type does not depreciate. A depreciating type
            // with zero months would never spread its cost, and nothing would report it.
            if (deprecia && mesesVidaUtil == 0)
            {
                motivo = "Un tipo que SÍ se deprecia necesita vida útil en meses: sin ella no hay cómo repartir el costo en el tiempo, y sus bienes no depreciarían nunca sin que nada fallara. Si lo que quiere es que no se deprecie —como un terreno—, desmarque «Se deprecia».";
                return null;
            }

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew())
                {
                    if (idTipo == null)
                    {
                        // INSERT and SCOPE_IDENTITY run in one batch, so the new id belongs to
                        // this insert and not to a trigger's or another session's.
                        using (var cmd = new SqlCommand(@"
INSERT INTO dbo.TiposBienActivo
    (Nombre, TasaFiscalAnual, MesesVidaUtil, CuentaActivo, CuentaDepreciacionAcumulada,
     CuentaGasto, Deprecia, Orden, Activo)
VALUES (@n, @tasa, @vida, @cta, @ctaD, @ctaG, @dep, @orden, @act);
SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn))
                        {
                            cmd.Parameters.AddWithValue("@n", nombre.Trim());
                            cmd.Parameters.AddWithValue("@tasa", tasaFiscalAnual);
                            cmd.Parameters.AddWithValue("@vida", mesesVidaUtil);
                            // A blank account is stored as an empty string, not NULL. The readers
                            // later turn it into null through gts.
                            cmd.Parameters.AddWithValue("@cta", (cuentaActivo ?? "").Trim());
                            cmd.Parameters.AddWithValue("@ctaD", (cuentaDepreciacionAcumulada ?? "").Trim());
                            cmd.Parameters.AddWithValue("@ctaG", (cuentaGasto ?? "").Trim());
                            cmd.Parameters.AddWithValue("@dep", deprecia);
                            cmd.Parameters.AddWithValue("@orden", orden);
                            cmd.Parameters.AddWithValue("@act", activo);
                            int nuevo = Convert.ToInt32(cmd.ExecuteScalar());
                            motivo = $"Tipo de bien «{nombre.Trim()}» dado de alta (#{nuevo}).";
                            return nuevo;
                        }
                    }
                    else
                    {
                        using (var cmd = new SqlCommand(@"
UPDATE dbo.TiposBienActivo
   SET Nombre = @n, TasaFiscalAnual = @tasa, MesesVidaUtil = @vida,
       CuentaActivo = @cta, CuentaDepreciacionAcumulada = @ctaD, CuentaGasto = @ctaG,
       Deprecia = @dep, Orden = @orden, Activo = @act
 WHERE IdTipo = @id", cnn))
                        {
                            cmd.Parameters.AddWithValue("@id", idTipo.Value);
                            cmd.Parameters.AddWithValue("@n", nombre.Trim());
                            cmd.Parameters.AddWithValue("@tasa", tasaFiscalAnual);
                            cmd.Parameters.AddWithValue("@vida", mesesVidaUtil);
                            cmd.Parameters.AddWithValue("@cta", (cuentaActivo ?? "").Trim());
                            cmd.Parameters.AddWithValue("@ctaD", (cuentaDepreciacionAcumulada ?? "").Trim());
                            cmd.Parameters.AddWithValue("@ctaG", (cuentaGasto ?? "").Trim());
                            cmd.Parameters.AddWithValue("@dep", deprecia);
                            cmd.Parameters.AddWithValue("@orden", orden);
                            cmd.Parameters.AddWithValue("@act", activo);
                            // Zero rows means the id no longer exists. This is reported as a
                            // failure, not as a silent save.
                            if (cmd.ExecuteNonQuery() != 1)
                            {
                                motivo = $"No se encontró el tipo de bien #{idTipo}: alguien más lo borró.";
                                return null;
                            }
                            motivo = "Tipo de bien «" + nombre.Trim() + "» guardado.";
                            return idTipo;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                motivo = "No se pudo guardar el tipo de bien.\n" + ex.Message;
                AppLogger.Error("[ActivosFijosService] guardar tipo: " + ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// Borra un tipo SOLO si ningún bien lo usa ya. Si hay bienes, se rehúsa y sugiere desactivarlo:
        /// borrarlo dejaría a esos bienes apuntando a un tipo inexistente y el anexo de ejercicios
        /// anteriores cambiaría solo. Desactivar lo conserva para ellos y deja de ofrecerlo arriba.
        /// </summary>
        public static bool BorrarTipo(int idTipo, out string motivo)
        {
            motivo = "";
            try
            {
                // The dependency check lives inside the DELETE itself. A separate SELECT followed
                // by DELETE would let an asset take this type between the two statements.
                using (var cnn = SqlConnectionFactory.OpenNew())
                using (var cmd = new SqlCommand(@"
DELETE FROM dbo.TiposBienActivo
 WHERE IdTipo = @id
   AND NOT EXISTS (SELECT 1 FROM dbo.ActivosFijos a WHERE a.IdTipo = @id)", cnn))
                {
                    cmd.Parameters.AddWithValue("@id", idTipo);
                    // Zero rows has two possible causes: the type is in use, or the id does not
                    // exist. The message assumes the first.
                    if (cmd.ExecuteNonQuery() == 1)
                    {
                        motivo = "Tipo de bien borrado. No deja hueco: ningún activo lo usaba.";
                        return true;
                    }
                    motivo = "NO se borró: hay activos fijos capturados con este tipo de bien. Borrarlo los dejaría " +
                             "huérfanos y el anexo de ejercicios anteriores cambiaría solo. DESACTÍVELO en su " +
                             "lugar: deja de ofrecerse al capturar y los bienes que ya lo usan siguen depreciando igual.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                motivo = "No se pudo borrar el tipo de bien.\n" + ex.Message;
                AppLogger.Error("[ActivosFijosService] borrar tipo: " + ex.Message, ex);
                return false;
            }
        }

        // =====================================================================================
        //   LOS ACTIVOS: alta, edición, baja, borrado.
        // =====================================================================================

        /// <summary>
        /// El padrón de bienes como tabla —TODOS: los dados de baja se ven también, para poder deshacer
        /// su baja— Y sus meses ya depreciados, que es lo que decide si se da de baja o se borra.
        /// </summary>
        public static DataTable ActivosParaCaptura()
        {
            // Disposed assets are listed too, so their disposal can be undone. MesesCorridos
            // counts settled months, and any non-zero value blocks BorrarActivo.
            var dt = new DataTable();
            using (var cnn = SqlConnectionFactory.OpenNew())
            using (var cmd = new SqlCommand(@"
SELECT a.IdActivo,
       ISNULL(a.Descripcion, N'')       AS Descripcion,
       a.IdTipo,
       ISNULL(t.Nombre, N'(tipo desactivado o borrado)') AS Tipo,
       ISNULL(a.Moi, 0)                 AS Moi,
       a.FechaAdquisicion,
       ISNULL(a.Estado, 0)              AS Estado,
       a.FechaBaja,
       ISNULL(a.MotivoBaja, N'')        AS MotivoBaja,
       ISNULL(a.DepreciacionAcumulada, 0) AS DepreciacionAcumulada,
       ISNULL(a.Moi, 0) - ISNULL(a.DepreciacionAcumulada, 0) AS ValorNeto,
       ISNULL(a.Referencia, N'')        AS Referencia,
       ISNULL(a.NumeroSerie, N'')       AS NumeroSerie,
       ISNULL(a.Ubicacion, N'')         AS Ubicacion,
       a.IdTienda,
       CAST(CASE WHEN ISNULL(a.Activo, 1) = 0 THEN 0 ELSE 1 END AS BIT) AS Activo,
       (SELECT COUNT(*) FROM dbo.DepreciacionActivo d WHERE d.IdActivo = a.IdActivo) AS MesesCorridos
  FROM dbo.ActivosFijos a
  LEFT JOIN dbo.TiposBienActivo t ON t.IdTipo = a.IdTipo
 ORDER BY a.IdTipo, a.Descripcion", cnn))
            using (var da = new SqlDataAdapter(cmd))
            {
                da.Fill(dt);
                return dt;
            }
        }

        /// <summary>
        /// Guarda un bien. Reglas:
        /// <list type="bullet">
        /// <item>El MOI va <b>SIN IVA</b>: se valida > 0 y se advierte lo obvio; el IVA de la compra
        ///       es acreditable y no es parte del costo del bien.</item>
        /// <item>La fecha de adquisición no puede ser futura: un bien que se compró el mes que viene
        ///       no depreció y no va a depreciar hasta entonces, y capturado así se quedaría sin
        ///       moverse sin que nada lo dijera.</item>
        /// <item>Si el bien ya tiene meses corridos, cambiar el MOI o la fecha NO recalcula lo
        ///       anterior: su gasto ya está asentado en la balanza. Se avisa, no se inventa una
        ///       reexpresión retroactiva. La corrección va por su propio camino contable.</item>
        /// </list>
        /// </summary>
        public static int? GuardarActivo(int? idActivo, string descripcion, int idTipo, decimal moi,
            DateTime fechaAdquisicion, string referencia, string numeroSerie, string ubicacion,
            int? idTienda, bool activo, out string motivo, int? idRazonSocial = null)
        {
            motivo = "";
            if (string.IsNullOrWhiteSpace(descripcion))
            {
                motivo = "El bien necesita una descripción: es con lo que se reconoce en el anexo y en el inventario físico de activos.";
                return null;
            }
            if (idTipo <= 0)
            {
                motivo = "Elija el TIPO de bien: de ahí salen la tasa fiscal, la vida útil y las tres cuentas con las que se asienta su depreciación.";
                return null;
            }
            // A zero or negative cost is rejected, because there would be nothing to depreciate.
            if (moi <= 0m)
            {
                motivo = "El Monto Original de la Inversión tiene que ser mayor que cero. Se captura SIN IVA: el IVA de la compra es acreditable y no es parte del costo del bien, así que capturarlo con IVA infla el activo y la depreciación de todos sus meses.";
                return null;
            }

            // "Today" comes from the system clock helper, not DateTime.Now, so this check matches
            // the date the rest of the application uses.
            var hoy = IxriZo.Configuracion.HorarioSistema.Ahora().Date;
            if (fechaAdquisicion.Date > hoy)
            {
                motivo = $"La fecha de adquisición ({fechaAdquisicion:dd/MM/yyyy}) es posterior a hoy " +
                         $"({hoy:dd/MM/yyyy}). Un bien que todavía no se compró no deprecia, así que el " +
                         "activo quedaría capturado y sin moverse hasta esa fecha sin que nada lo dijera.";
                return null;
            }

            try
            {
                // The entity check, the row write and the entity assignment share one transaction.
                // If anything fails, they are all rolled back together.
                using (var cnn = SqlConnectionFactory.OpenNew())
                using (var trx = cnn.BeginTransaction())
                using (var cmd = new SqlCommand(@"
SELECT CASE WHEN COL_LENGTH('dbo.ActivosFijos','IdRazonSocial') IS NULL THEN 0 ELSE 1 END", cnn, trx))
                {
                    // The entity is only written when the column exists and the caller passes one.
                    // Without the column, calling Razon would fail.
                    bool porRazon = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1 && idRazonSocial.HasValue;

                    // Fija la razón social del bien guardado, dentro de la misma transacción.
                    void Razon(int id)
                    {
                        using var upd = new SqlCommand("UPDATE dbo.ActivosFijos SET IdRazonSocial = @rz WHERE IdActivo = @id", cnn, trx);
                        upd.Parameters.AddWithValue("@rz", idRazonSocial!.Value);
                        upd.Parameters.AddWithValue("@id", id);
                        upd.ExecuteNonQuery();
                    }

                    // Un activo con meses ya depreciados NO se cambia de razón social: su gasto se
                    // asentó en el libro de una y cambiarlo a la otra partiría en dos la balanza de
                    // cada una. Cambiar de razón a la mitad de su vida es una VENTA entre las dos,
                    // con su propio asiento.
                    if (porRazon && idActivo.HasValue)
                    {
                        // The query returns 1 only when the entity actually changes AND the asset
                        // already has settled months. Changing the entity of an asset that never
                        // depreciated is allowed.
                        using (var rz = new SqlCommand(@"
SELECT CASE WHEN a.IdRazonSocial <> @rz
             AND EXISTS (SELECT 1 FROM dbo.DepreciacionActivo d WHERE d.IdActivo = a.IdActivo) THEN 1 ELSE 0 END
  FROM dbo.ActivosFijos a WHERE a.IdActivo = @id", cnn, trx))
                        {
                            rz.Parameters.AddWithValue("@rz", idRazonSocial!.Value);
                            rz.Parameters.AddWithValue("@id", idActivo.Value);
                            // Returning here without Commit leaves the transaction to roll back
                            // when it is disposed.
                            if (Convert.ToInt32(rz.ExecuteScalar() ?? 0) == 1)
                            {
                                motivo = "Este bien ya depreció en el libro de otra razón social: no se cambia de RFC. Pasarlo a otra razón social es una VENTA entre las dos, con su asiento (Captura de pólizas): darlo de baja en una y de alta en la otra.";
                                return null;
                            }
                        }
                    }
                    // A new asset always starts in state 0 (in use). State is only changed by
                    // DarDeBaja and Reactivar, never by this edit.
                    using var cmd2 = new SqlCommand(idActivo == null ? @"
INSERT INTO dbo.ActivosFijos
    (Descripcion, IdTipo, Moi, FechaAdquisicion, Estado, Referencia, NumeroSerie, Ubicacion,
     IdTienda, Activo)
VALUES (@d, @t, @moi, @fa, 0, @ref, @serie, @ubi, @tienda, @act);
SELECT CAST(SCOPE_IDENTITY() AS INT);" : @"
UPDATE dbo.ActivosFijos
   SET Descripcion = @d, IdTipo = @t, Moi = @moi, FechaAdquisicion = @fa,
       Referencia = @ref, NumeroSerie = @serie, Ubicacion = @ubi, IdTienda = @tienda, Activo = @act
 WHERE IdActivo = @id", cnn, trx);
                    {
                        if (idActivo != null)
                            cmd2.Parameters.AddWithValue("@id", idActivo.Value);

                        cmd2.Parameters.AddWithValue("@d", descripcion.Trim());
                        cmd2.Parameters.AddWithValue("@t", idTipo);
                        cmd2.Parameters.AddWithValue("@moi", moi);
                        // The parameter is typed as Date so the time of day never reaches the
                        // column.
                        cmd2.Parameters.Add("@fa", SqlDbType.Date).Value = fechaAdquisicion.Date;
                        // Blank text becomes NULL, not an empty string, through Nulo.
                        cmd2.Parameters.AddWithValue("@ref", (object?)Nulo(referencia) ?? DBNull.Value);
                        cmd2.Parameters.AddWithValue("@serie", (object?)Nulo(numeroSerie) ?? DBNull.Value);
                        cmd2.Parameters.AddWithValue("@ubi", (object?)Nulo(ubicacion) ?? DBNull.Value);
                        cmd2.Parameters.AddWithValue("@tienda", (object?)idTienda ?? DBNull.Value);
                        cmd2.Parameters.AddWithValue("@act", activo);

                        if (idActivo == null)
                        {
                            int nuevo = Convert.ToInt32(cmd2.ExecuteScalar());
                            // The entity is set by a second UPDATE after the insert, because the
                            // INSERT column list does not name IdRazonSocial. Both happen before
                            // the commit.
                            if (porRazon) Razon(nuevo);
                            trx.Commit();
                            motivo = $"Activo «{descripcion.Trim()}» dado de alta (#{nuevo}). Empieza a " +
                                     "depreciar el mes SIGUIENTE al de su adquisición: la ley cuenta meses " +
                                     "COMPLETOS de uso.";
                            return nuevo;
                        }
                        // A missing row exits without Commit, and the disposed transaction undoes
                        // nothing, since nothing was written.
                        if (cmd2.ExecuteNonQuery() != 1)
                        {
                            motivo = $"No se encontró el activo #{idActivo}: alguien más lo borró.";
                            return null;
                        }
                        if (porRazon) Razon(idActivo.Value);
                        trx.Commit();
                        motivo = "Activo «" + descripcion.Trim() + "» guardado. Si le cambió el MOI o la " +
                                 "fecha, los meses YA corridos no se recalculan —su gasto está asentado " +
                                 "en la balanza—: la corrección va por el camino contable, con un contra-asiento.";
                        return idActivo;
                    }
                }
            }
            catch (Exception ex)
            {
                motivo = "No se pudo guardar el activo.\n" + ex.Message;
                AppLogger.Error("[ActivosFijosService] guardar activo: " + ex.Message, ex);
                return null;
            }
        }

        /// <summary>La razón social de cada activo (id → razón). Vacío si no está migrado o no hay activos.</summary>
        public static Dictionary<int, int> RazonSocialDeActivos()
        {
            // Assets whose entity is NULL are left out. Callers must treat a missing key as "no
            // entity", not as an error.
            var d = new Dictionary<int, int>();
            using (var cnn = SqlConnectionFactory.OpenNew())
            {
                // Before migration the column does not exist. An empty dictionary is returned
                // instead of letting the SELECT fail.
                using (var chk = new SqlCommand(@"
SELECT CASE WHEN COL_LENGTH('dbo.ActivosFijos','IdRazonSocial') IS NULL THEN 0 ELSE 1 END", cnn))
                    if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 0) return d;

                using (var cmd = new SqlCommand("SELECT IdActivo, IdRazonSocial FROM dbo.ActivosFijos", cnn))
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                        if (!rd.IsDBNull(1)) d[rd.GetInt32(0)] = rd.GetInt32(1);
            }
            return d;
        }

        /// <summary>
        /// Turns blank text into null, so optional fields are stored as NULL. Non-blank text is
        /// trimmed.
        /// </summary>
        private static string? Nulo(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        // =====================================================================================
        //   BAJA por venta / baja y borrado.
        // =====================================================================================

        /// <summary>
        /// Da de baja un bien: <see cref="EstadoActivo.Vendido"/> es la VENTA, con su
        /// <paramref name="precio"/>; cualquier otro estado es la baja sin venta (robo, siniestro,
        /// desecho).
        /// </summary>
        /// <remarks>
        /// SIN borrar nada: el bien se queda en la base con su historia intacta.
        /// No retroactivo: los meses YA asentados no se tocan —su gasto ya está en la balanza— y el
        /// bien deja de depreciar desde <paramref name="fechaBaja"/>. El asiento de cada caso lo
        /// construye <see cref="PolizaBajaActivoPlan"/> y se registra en la misma transacción que el
        /// cambio de estado.
        /// </remarks>
        public static bool DarDeBaja(int idActivo, EstadoActivo estado, DateTime fechaBaja, string motivoBaja,
            out string motivo, decimal precio = 0m, decimal tasaIva = 0m, int? idFormaPago = null)
        {
            motivo = "";
            // EnUso is not a disposal. Each of the other states drives a different journal entry.
            if (estado == EstadoActivo.EnUso)
            {
                motivo = "Para dar de baja hay que decir si el bien se VENDIÓ o se dio de BAJA (robo, " +
                         "siniestro, desecho): el asiento contable de cada caso es distinto.";
                return false;
            }
            // The reason needs at least 5 characters after trimming. null is treated as empty and
            // rejected.
            if ((motivoBaja ?? "").Trim().Length < 5)
            {
                motivo = "Falta el motivo de la baja. Es lo que explica, dentro de un año, por qué un " +
                         "bien dejó de depreciar a mitad de su vida útil.";
                return false;
            }

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew())
                {
                    // ----- El bien y su tipo, para saber qué cuentas se cancelan ------------
                    ActivoFijo? activo = null;
                    // These are filled only if the row exists. A missing asset leaves activo and
                    // tipo null and is caught after the block.
                    TipoBien? tipo = null;
                    int? idTienda = null;
                    int? idRazonSocial = null;
                    {
                        bool porRazon;
                        // The entity column is read only if it exists. Otherwise a typed NULL
                        // takes its place, so the reader always has the IdRazonSocial column.
                        using (var chk = new SqlCommand(@"
SELECT CASE WHEN COL_LENGTH('dbo.ActivosFijos','IdRazonSocial') IS NULL THEN 0 ELSE 1 END", cnn))
                            porRazon = Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 1;

                        using var cmd = new SqlCommand(@"
SELECT a.IdActivo, ISNULL(a.Descripcion, N'') AS Descripcion, a.IdTipo, ISNULL(a.Moi, 0) AS Moi, a.FechaAdquisicion,
       ISNULL(a.Estado, 0) AS Estado, a.IdTienda, " + (porRazon ? "a.IdRazonSocial" : "CAST(NULL AS INT)") + @" AS IdRazonSocial,
       ISNULL(t.Nombre, N'') AS Tipo, ISNULL(t.TasaFiscalAnual, 0) AS Tasa, ISNULL(t.MesesVidaUtil, 0) AS Vida,
       ISNULL(t.CuentaActivo, N'') AS CuentaActivo, ISNULL(t.CuentaDepreciacionAcumulada, N'') AS CuentaDep,
       ISNULL(t.CuentaGasto, N'') AS CuentaGasto, CAST(CASE WHEN ISNULL(t.Deprecia, 1) = 0 THEN 0 ELSE 1 END AS BIT) AS Deprecia
  FROM dbo.ActivosFijos a LEFT JOIN dbo.TiposBienActivo t ON t.IdTipo = a.IdTipo
 WHERE a.IdActivo = @id", cnn);
                        cmd.Parameters.AddWithValue("@id", idActivo);
                        using var rd = cmd.ExecuteReader();
                        if (rd.Read())
                        {
                            // The state is forced to EnUso and the prior accumulated amount to 0.
                            // The real state is checked just below, and the prior amount is set
                            // later with `with`.
                            activo = new ActivoFijo(idActivo, rd["Descripcion"].ToString() ?? "", Convert.ToInt32(rd["IdTipo"]),
                                Convert.ToDecimal(rd["Moi"]), Convert.ToDateTime(rd["FechaAdquisicion"]),
                                EstadoActivo.EnUso, null, 0m);
                            // With the LEFT JOIN, a missing type still builds a TipoBien with
                            // empty name, zero rate and empty accounts, rather than failing here.
                            tipo = new TipoBien(activo.IdTipo, rd["Tipo"].ToString() ?? "", Convert.ToDecimal(rd["Tasa"]),
                                Convert.ToInt32(rd["Vida"]), rd["CuentaActivo"].ToString() ?? "",
                                rd["CuentaDep"].ToString() ?? "", rd["CuentaGasto"].ToString() ?? "",
                                Convert.ToBoolean(rd["Deprecia"]));
                            idTienda = rd["IdTienda"] == DBNull.Value ? null : Convert.ToInt32(rd["IdTienda"]);
                            idRazonSocial = rd["IdRazonSocial"] == DBNull.Value ? null : Convert.ToInt32(rd["IdRazonSocial"]);
                            // This is a first check with no lock. The UPDATE inside the
                            // transaction repeats it, and that repeat is what counts.
                            if (Convert.ToInt32(rd["Estado"]) != (int)EstadoActivo.EnUso)
                            {
                                motivo = "NO se dio de baja: el bien ya no estaba en uso. Vuelva a consultar la lista.";
                                return false;
                            }
                        }
                    }
                    if (activo == null || tipo == null)
                    {
                        motivo = "No se encontró el bien.";
                        return false;
                    }

                    var fecha = fechaBaja.Date;
                    if (fecha < activo.FechaAdquisicion.Date)
                    {
                        motivo = "La fecha de la baja es anterior a la de adquisición: el bien no pudo salir " +
                                 "antes de entrar.";
                        return false;
                    }

                    // ----- El acumulado YA ASENTADO y los meses por depreciar del plan ------
                    int mesCaptura = fechaBaja.Year * 12 + fechaBaja.Month;
                    var asentados = new HashSet<int>();
                    decimal acum = 0m, acumPrevia = 0m;
                    // The same year*12+month encoding is computed in SQL, so p can be compared
                    // directly with mesCaptura.
                    using (var cmd = new SqlCommand(@"
SELECT Ejercicio * 12 + Mes AS P, ISNULL(Importe, 0) AS Importe FROM dbo.DepreciacionActivo WHERE IdActivo = @id", cnn))
                    {
                        cmd.Parameters.AddWithValue("@id", idActivo);
                        using var rd = cmd.ExecuteReader();
                        while (rd.Read())
                        {
                            int p = Convert.ToInt32(rd["P"]);
                            decimal imp = Convert.ToDecimal(rd["Importe"]);
                            asentados.Add(p);
                            // acum adds up every settled month, including any after the disposal
                            // date. It is the amount the entry cancels against the cost.
                            acum += imp;
                            // Only months before the month prior to the disposal count here. For a
                            // disposal on 15/03/2024 (24291), rows up to 24289 (January) are
                            // included, and February and March are left out.
                            if (p < mesCaptura - 1) acumPrevia += imp;
                        }
                    }

                    // Si al bien le faltan meses por depreciar antes de la baja, se rehúsa: el asiento
                    // cancelaría el MOI contra un acumulado incompleto.
                    decimal acumPrevBase = acumPrevia;
                    // An empty string means nothing is missing. Any other text is the explanation
                    // shown to the user.
                    string faltaCalcular = PolizaBajaActivoPlan.FaltaDepreciar(
                        activo with { DepreciacionAcumuladaPrevia = acumPrevBase }, tipo, fechaBaja, asentados);
                    if (faltaCalcular.Length > 0)
                    {
                        motivo = "NO se dio de baja. " + faltaCalcular;
                        return false;
                    }

                    // ----- El asiento, con las cuentas de la TIENDA del bien ------------------
                    var catalogo = PolizaPeriodoService.LeerCuentasDeTienda(cnn, null, idTienda, out _);
                    var sac = new List<string>();
                    // The VAT rate is passed only when it is above zero. With a rate of 0, no VAT
                    // income account is requested.
                    var ingresos = PolizaPeriodoService.CuentasIngresosDesde(catalogo,
                        tasaIva > 0m ? new[] { tasaIva } : Array.Empty<decimal>(), Array.Empty<decimal>(), sac);

                    // Las cuentas del activo y de su depreciación salen del TIPO del bien; las de
                    // utilidad, pérdida y cobro, del catálogo de la tienda.
                    var cuentasBaja = new CuentasBajaActivo(
                        gts(tipo.CuentaActivo), gts(tipo.CuentaDepreciacionAcumulada),
                        gts(PolizaPeriodoService.Cuenta(catalogo, "UTILIDAD_ACTIVO_FIJO")),
                        gts(PolizaPeriodoService.Cuenta(catalogo, "PERDIDA_ACTIVO_FIJO")),
                        ingresos,
                        gts(PolizaPeriodoService.Cuenta(catalogo, "DEUDORES_ACTIVO_FIJO")));

                    // El cobro de una VENTA: su cuenta contable, su clave y quién lo recibió, según
                    // la forma de pago. La baja sin precio no entra.
                    Cobro? cobro = null;
                    // A sale with no payment method, or one whose destination resolves to null,
                    // goes ahead with cobro null. Construir then decides what to debit.
                    if (estado == EstadoActivo.Vendido && idFormaPago != null)
                    {
                        var flags = FormasPagoFlags.Catalogo().ToDictionary(x => x.Id, x => x);
                        var bancos = PolizaPeriodoService.CuentasBancariasContables(cnn);
                        var (destino, _, cuenta, clave, quien) = ContabilizacionAutomaticaService.DestinoDe(
                            idFormaPago.Value, flags, bancos, ContabilidadPuntosConfig.Metodo(fechaBaja.Year));
                        if (destino != null)
                            cobro = new Cobro(destino.Value, 0m, cuenta, clave, quien);
                    }

                    // The entry is built and validated before the transaction opens. A plan error
                    // leaves the asset in use with nothing written.
                    var (partidas, error) = PolizaBajaActivoPlan.Construir(new BajaActivoContable(
                        IdActivo: idActivo, Descripcion: activo.Descripcion, Fecha: fechaBaja.Date,
                        Estado: estado, Moi: activo.Moi, Acumulada: acum, Precio: precio, TasaIva: tasaIva,
                        Cobro: cobro, IdTienda: idTienda), cuentasBaja);
                    if (error.Length > 0)
                    {
                        motivo = "NO se dio de baja: " + error;
                        return false;
                    }

                    // The state change and the journal entry are committed together. If the entry
                    // cannot be registered, the asset stays in use.
                    using (var trx = cnn.BeginTransaction())
                    {
                        try
                        {
                            // Solo cambia un bien que SIGUE en uso: si alguien más lo dio de baja
                            // mientras tanto, no se registra una segunda póliza.
                            using (var cmd = new SqlCommand(@"
UPDATE dbo.ActivosFijos
   SET Estado = @estado, FechaBaja = @fb, MotivoBaja = @motivo
 WHERE IdActivo = @id AND ISNULL(Estado, 0) = 0", cnn, trx))
                            {
                                cmd.Parameters.AddWithValue("@id", idActivo);
                                // The state is stored as a byte, the same way the readers cast it
                                // back to EstadoActivo.
                                cmd.Parameters.AddWithValue("@estado", (byte)estado);
                                cmd.Parameters.Add("@fb", SqlDbType.Date).Value = fechaBaja.Date;
                                cmd.Parameters.AddWithValue("@motivo", motivoBaja.Trim());
                                if (cmd.ExecuteNonQuery() != 1)
                                {
                                    trx.Rollback();
                                    motivo = "NO se dio de baja: el bien ya no estaba en uso cuando se fue " +
                                             "a guardar (alguien más lo dio de baja). Vuelva a consultar la lista.";
                                    return false;
                                }
                            }

                            var etiq = estado == EstadoActivo.Vendido ? "Venta" : "Baja";
                            // The anchor is module "ActivosFijos", origin "BajaActivo", document
                            // idActivo. Reactivar searches by exactly these three values, so they
                            // must not change.
                            var poliza = PolizaLibro.RegistrarEnTrx(cnn, trx, "ActivosFijos", "BajaActivo",
                                idActivo, PolizaBajaActivoPlan.Folio(idActivo),
                                $"{etiq} del activo fijo «{activo.Descripcion}»: {motivoBaja.Trim()}",
                                partidas.Select(x => new PolizaLibro.Partida(x.Cuenta, x.Concepto, x.Cargo, x.Abono)).ToList(),
                                out string detMsg, idTienda: idTienda, fecha: fechaBaja.Date,
                                tipo: TipoPoliza.Diario,
                                idRazonSocial: idRazonSocial);

                            // A null id means the ledger refused the entry. The state change is
                            // undone with it.
                            if (poliza == null)
                            {
                                trx.Rollback();
                                motivo = "NO se dio de baja: su póliza no se pudo registrar. " + detMsg;
                                return false;
                            }

                            trx.Commit();
                            motivo = $"Bien {(estado == EstadoActivo.Vendido ? "marcado como VENDIDO" : "dado de BAJA")} el {fechaBaja:dd/MM/yyyy}: deja de " +
                                     $"depreciar DESDE ese mes.\n\n" +
                                     $"Se registró su póliza #{poliza} ({PolizaBajaActivoPlan.Folio(idActivo)}): se cancelan su MOI " +
                                     $"({activo.Moi:N2}) y su depreciación acumulada ({acum:N2})" +
                                     (estado == EstadoActivo.Vendido
                                         ? " contra lo cobrado, con su utilidad o pérdida."
                                         : ", y su valor en libros es pérdida.");
                            return true;
                        }
                        catch
                        {
                            // If the rollback itself fails, that is swallowed so the original
                            // exception is the one rethrown.
                            try { trx.Rollback(); } catch { /* si la conexión ya se cayó, el servidor la revierte */ }
                            throw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                motivo = "No se pudo dar de baja el bien.\n" + ex.Message;
                AppLogger.Error($"[ActivosFijosService] baja {idActivo}: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Deshace la baja de un bien: anula su póliza de baja con su contra-asiento y lo regresa a
        /// EN USO. NO recupera solos los meses que no corrió estando dado de baja: su gasto nunca se
        /// asentó, y si hay que reconocerlos se capturan a mano.
        /// </summary>
        public static bool Reactivar(int idActivo, out string motivo)
        {
            motivo = "";
            try
            {
                // The latest disposal entry that has no reversal is the one to annul. Earlier
                // reversed ones are skipped by SinContraAsiento.
                int? idPoliza = null;
                using (var cnn = SqlConnectionFactory.OpenNew())
                using (var cmd = new SqlCommand(@"
SELECT TOP 1 p.IdPoliza FROM dbo.Polizas p
 WHERE p.Modulo = @m AND p.Origen = @o AND p.IdDocumento = @id AND " + PolizaLibroSql.SinContraAsiento("p") + @"
 ORDER BY p.IdPoliza DESC", cnn))
                {
                    cmd.Parameters.AddWithValue("@m", "ActivosFijos");
                    cmd.Parameters.AddWithValue("@o", "BajaActivo");
                    cmd.Parameters.AddWithValue("@id", idActivo);
                    var o = cmd.ExecuteScalar();
                    // An asset disposed without an entry, or with one already reversed, reaches
                    // the state reset with idPoliza null.
                    if (o != null && o != DBNull.Value) idPoliza = Convert.ToInt32(o);
                }

                string avisoPoliza = "";
                if (idPoliza is int pol)
                {
                    // Annulling runs on its own connection and transaction, before the state
                    // reset. It is not atomic with the UPDATE below.
                    var an = PolizaLibro.Anular(pol, "Baja de activo fijo deshecha", out string errAnular);
                    if (an == null)
                    {
                        motivo = $"No se deshizo la baja: su póliza #{pol} no se pudo anular. {errAnular}";
                        return false;
                    }
                    avisoPoliza = $" Su póliza #{pol} quedó anulada con su contra-asiento.";
                }

                // Any non-zero state (sold or other disposal) goes back to 0, and the date and
                // reason are cleared.
                using (var cnn = SqlConnectionFactory.OpenNew())
                using (var cmd = new SqlCommand(@"
UPDATE dbo.ActivosFijos
   SET Estado = 0, FechaBaja = NULL, MotivoBaja = NULL
 WHERE IdActivo = @id AND ISNULL(Estado, 0) <> 0", cnn))
                {
                    cmd.Parameters.AddWithValue("@id", idActivo);
                    // Zero rows means the asset was already in use. The annulment notice is still
                    // appended so the user knows about it.
                    if (cmd.ExecuteNonQuery() != 1)
                    {
                        motivo = "El bien ya estaba EN USO: no había baja que deshacer." + avisoPoliza;
                        return false;
                    }
                    motivo = "Baja deshecha: el bien vuelve a depreciar." + avisoPoliza +
                             " Los meses que NO corrió mientras estuvo dado de baja NO se recuperan solos " +
                             "—su gasto nunca se asentó—; si hay que reconocerlos, se capturan a mano.";
                    return true;
                }
            }
            catch (Exception ex)
            {
                motivo = "No se pudo deshacer la baja.\n" + ex.Message;
                AppLogger.Error($"[ActivosFijosService] reactivar {idActivo}: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Borra un bien SOLO si no depreció ningún mes —no está en ninguna balanza—. Uno que ya
        /// depreció NO se borra: su historia contable está asentada y los ejercicios anteriores
        /// dependen de ella, así que lo correcto es darlo de baja, con fecha y motivo.
        /// </summary>
        public static bool BorrarActivo(int idActivo, out string motivo)
        {
            motivo = "";
            try
            {
                // As with types, the check that the asset never depreciated is inside the DELETE,
                // so nothing can slip in between a check and the delete.
                using (var cnn = SqlConnectionFactory.OpenNew())
                using (var cmd = new SqlCommand(@"
DELETE FROM dbo.ActivosFijos
 WHERE IdActivo = @id
   AND NOT EXISTS (SELECT 1 FROM dbo.DepreciacionActivo d WHERE d.IdActivo = @id)", cnn))
                {
                    cmd.Parameters.AddWithValue("@id", idActivo);
                    // Zero rows means either settled months exist or the id does not exist. The
                    // message assumes the first.
                    if (cmd.ExecuteNonQuery() == 1)
                    {
                        motivo = "Activo borrado. No deja hueco: nunca depreció, así que no hay ningún asiento que lo mencione.";
                        return true;
                    }
                    motivo = "NO se borró: este bien YA DEPRECIÓ, así que su gasto está asentado en la balanza " +
                             "y borrarlo dejaría el asiento sin el bien que lo explica. Lo que corresponde es " +
                             "DARLO DE BAJA (vendido, robo, siniestro o desecho), que deja su historia y " +
                             "detiene la depreciación desde ese mes.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                motivo = "No se pudo borrar el activo.\n" + ex.Message;
                AppLogger.Error("[ActivosFijosService] borrar activo: " + ex.Message, ex);
                return false;
            }
        }

        // =====================================================================================
        //   EL INPC: el índice que actualiza el MOI para la declaración del ISR.
        // =====================================================================================

        /// <summary>El INPC capturado, del más reciente al más viejo.</summary>
        public static DataTable InpcParaCaptura()
        {
            var dt = new DataTable();
            using (var cnn = SqlConnectionFactory.OpenNew())
            using (var cmd = new SqlCommand(@"
SELECT i.Ejercicio, i.Mes, i.Valor FROM dbo.Inpc i ORDER BY i.Ejercicio DESC, i.Mes DESC", cnn))
            using (var da = new SqlDataAdapter(cmd))
            {
                da.Fill(dt);
                return dt;
            }
        }

        /// <summary>
        /// Guarda (o actualiza) el INPC de un mes: el índice que publica el INEGI, que se captura una
        /// vez por mes.
        /// </summary>
        public static bool GuardarInpc(int ejercicio, int mes, decimal valor, out string motivo)
        {
            motivo = "";
            // Months run 1 to 12. Periods use 13 elsewhere, but that value is never stored.
            if (mes < 1 || mes > 12)
            {
                motivo = $"El mes ({mes}) tiene que estar entre 1 y 12.";
                return false;
            }
            if (ejercicio < 1950 || ejercicio > 2200)
            {
                motivo = $"El ejercicio ({ejercicio}) no parece un año.";
                return false;
            }
            // The index is used as a divisor in the adjustment factor, so zero and negative values
            // are rejected here.
            if (valor <= 0m)
            {
                motivo = "El INPC tiene que ser mayor que cero: es un índice, y con cero el factor de " +
                         "actualización saldría infinito o indefinido.";
                return false;
            }

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew())
                using (var cmd = new SqlCommand(@"
UPDATE dbo.Inpc SET Valor = @v WHERE Ejercicio = @e AND Mes = @m;
IF @@ROWCOUNT = 0
    INSERT INTO dbo.Inpc (Ejercicio, Mes, Valor) VALUES (@e, @m, @v);", cnn))
                {
                    cmd.Parameters.AddWithValue("@e", ejercicio);
                    cmd.Parameters.AddWithValue("@m", mes);
                    cmd.Parameters.AddWithValue("@v", valor);
                    cmd.ExecuteNonQuery();

                    motivo = $"INPC de {mes:00}/{ejercicio} guardado en {valor:N6}.";
                    return true;
                }
            }
            catch (Exception ex)
            {
                motivo = "No se pudo guardar el INPC.\n" + ex.Message;
                AppLogger.Error($"[ActivosFijosService] inpc {mes:00}/{ejercicio}: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Borra un INPC capturado. Solo corrige el error de captura: si un bien ya se deducía y falta
        /// el índice de su mes, el cálculo lo dice y sale sin actualizar —no se inventa nada.
        /// </summary>
        public static bool BorrarInpc(int ejercicio, int mes, out string motivo)
        {
            motivo = "";
            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew())
                using (var cmd = new SqlCommand("DELETE FROM dbo.Inpc WHERE Ejercicio = @e AND Mes = @m", cnn))
                {
                    cmd.Parameters.AddWithValue("@e", ejercicio);
                    cmd.Parameters.AddWithValue("@m", mes);
                    // One row deleted means it existed. Zero means there was nothing to delete,
                    // which is reported but not treated as an error.
                    if (cmd.ExecuteNonQuery() == 1)
                    {
                        motivo = $"INPC de {mes:00}/{ejercicio} borrado. La deducción fiscal de los bienes " +
                                 "que lo usaban volverá a salir SIN ACTUALIZAR, y lo dirá.";
                        return true;
                    }
                    motivo = $"No había INPC capturado para {mes:00}/{ejercicio}.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                motivo = "No se pudo borrar el INPC.\n" + ex.Message;
                AppLogger.Error("[ActivosFijosService] borrar inpc: " + ex.Message, ex);
                return false;
            }
        }
    }
}
