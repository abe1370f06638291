    /*
     * Reads and writes franchisee rows in dbo.Franquiciatarios, opening a new connection from
     * SqlConnectionFactory on every call. All record reads go through LeerTodos, which loads every
     * row (or only active ones) ordered by Nombre; lookups by id then filter that list in memory.
     * Listar and Obtener turn read errors into an empty list or null with a debug log, while
     * ObtenerOFallar lets them propagate. Guardar validates a record and then inserts or updates
     * it depending on its id, with Params supplying the normalized values for both statements.
     * TablaExiste lets callers check that the table is present before using the rest.
     */
    using System;
    using System.Collections.Generic;
    using IxriZo.Helpers;

    namespace IxriZo.Franquicias
    {
        /// <summary>
        /// CRUD de Franquiciatarios + consulta de si existe la tabla (para que
        /// arrancar la app sobre una BD sin la migración no se caiga).
        /// </summary>
        public static class FranquiciatariosService
        {
            /// <summary>True si dbo.Franquiciatarios existe en la BD activa. Barato y sin excepciones.</summary>
            public static bool TablaExiste()
            {
                // Any failure, including being unable to connect, yields false, so false means
                // either the table is missing or the database could not be reached.
                try
                {
                    // OBJECT_ID with type 'U' matches only user tables, so the query returns 1 or
                    // 0; the ?? 0 treats a null scalar as absent.
                    using (var con = SqlConnectionFactory.OpenNew("TablaExiste"))
                    using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                        "SELECT CASE WHEN OBJECT_ID('dbo.Franquiciatarios','U') IS NULL THEN 0 ELSE 1 END", con))
                        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                }
                catch { return false; }
            }

            /// <summary>Franquiciatario por id (null si no existe). Lectura fresca cada vez — esto
            /// determina facturas y utilidades reales, no se cachea.</summary>
            public static Franquiciatario Obtener(int idFranquiciatario)
            {
                // Null here covers three cases: a non-positive id, no matching row, or a read
                // error swallowed by Listar.
                if (idFranquiciatario <= 0) return null;
                // Inactive rows are included, so a deactivated franchisee is still found by id.
                foreach (var f in Listar(soloActivos: false))
                    if (f.IdFranquiciatario == idFranquiciatario) return f;
                return null;
            }

            /// <summary>
            /// Igual que Obtener pero dejando subir la excepción de SQL. Para call-sites de dinero
            /// (ventas, detalle, costeo) donde obtener null se confunde con "dueño de la casa".
            /// Usa LeerTodos (lectura en vivo, sin caché) — esto determina facturas y utilidades reales.
            /// </summary>
            public static Franquiciatario ObtenerOFallar(int idFranquiciatario)
            {
                // A non-positive id still returns null without touching the database; only real
                // SQL failures throw.
                if (idFranquiciatario <= 0) return null;
                foreach (var f in LeerTodos(soloActivos: false))
                    if (f.IdFranquiciatario == idFranquiciatario) return f;
                return null;
            }

            /// <summary>
            /// Defaults to active rows only; callers that must also see inactive ones pass false,
            /// as Obtener does.
            /// </summary>
            public static List<Franquiciatario> Listar(bool soloActivos = true)
            {
                try
                {
                    return LeerTodos(soloActivos);
                }
                catch (Exception ex)
                {
                    // Only the message is logged, and the caller receives an empty list it cannot
                    // tell apart from a table with no rows.
                    AppLogger.Debug($"[Franquiciatarios.Listar] {ex.Message}");
                    return new List<Franquiciatario>();
                }
            }

            /// <summary>Lectura live sin caché ni excepciones tragadas.</summary>
            private static List<Franquiciatario> LeerTodos(bool soloActivos)
            {
                var res = new List<Franquiciatario>();
                // The WHERE text is a fixed string chosen by the flag, not built from input; a
                // NULL Activo counts as active both in this filter and in the mapped value.
                using (var con = SqlConnectionFactory.OpenNew("LeerTodos"))
                using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    @"SELECT IdFranquiciatario, ISNULL(Nombre,'') AS Nombre, Rfc, RegimenFiscal, CodigoPostal,
                                      ISNULL(Margen,0) AS Margen, ISNULL(MargenEsPorcentaje,1) AS MargenPct,
                                      ISNULL(ModoVentaDefault,'FIRME') AS Modo, IdCuentaCxC, IdClienteEspejo,
                                      ISNULL(Activo,1) AS Activo, ISNULL(PermiteReportesAgrupados,0) AS RepAgrup
                               FROM dbo.Franquiciatarios" + (soloActivos ? " WHERE ISNULL(Activo,1)=1" : "") + " ORDER BY Nombre", con))
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        // The ISNULL fallbacks in the query mean Nombre, Margen,
                        // MargenEsPorcentaje, ModoVentaDefault, Activo and
                        // PermiteReportesAgrupados never arrive as DBNull, so they are converted
                        // directly.
                        res.Add(new Franquiciatario
                        {
                            IdFranquiciatario = Convert.ToInt32(rd["IdFranquiciatario"]),
                            Nombre = rd["Nombre"]?.ToString() ?? "",
                            Rfc = rd["Rfc"] == DBNull.Value ? null : rd["Rfc"]?.ToString(),
                            RegimenFiscal = rd["RegimenFiscal"] == DBNull.Value ? null : rd["RegimenFiscal"]?.ToString(),
                            CodigoPostal = rd["CodigoPostal"] == DBNull.Value ? null : rd["CodigoPostal"]?.ToString(),
                            Margen = Convert.ToDecimal(rd["Margen"]),
                            MargenEsPorcentaje = Convert.ToBoolean(rd["MargenPct"]),
                            ModoVentaDefault = rd["Modo"]?.ToString() ?? "FIRME",
                            IdCuentaCxC = rd["IdCuentaCxC"] == DBNull.Value ? (int?)null : Convert.ToInt32(rd["IdCuentaCxC"]),
                            IdClienteEspejo = rd["IdClienteEspejo"] == DBNull.Value ? (int?)null : Convert.ToInt32(rd["IdClienteEspejo"]),
                            Activo = Convert.ToBoolean(rd["Activo"]),
                            PermiteReportesAgrupados = Convert.ToBoolean(rd["RepAgrup"])
                        });
                    }
                }
                return res;
            }

            /// <summary>Inserta o actualiza. Devuelve el id.</summary>
            public static int Guardar(Franquiciatario f)
            {
                // Validation runs before any connection opens; a margin of exactly 0 is accepted,
                // only negative values are rejected.
                if (f == null) throw new ArgumentNullException(nameof(f));
                if (string.IsNullOrWhiteSpace(f.Nombre))
                    throw new InvalidOperationException("El nombre del franquiciatario es obligatorio.");
                if (f.Margen < 0) throw new InvalidOperationException("El margen no puede ser negativo.");

                using (var con = SqlConnectionFactory.OpenNew("Guardar"))
                {
                    // A zero or negative id means a new record. The generated id is only returned;
                    // the IdFranquiciatario property of f is left unchanged.
                    if (f.IdFranquiciatario <= 0)
                    {
                        using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                            @"INSERT INTO dbo.Franquiciatarios
                    (Nombre, Rfc, RegimenFiscal, CodigoPostal, Margen, MargenEsPorcentaje, ModoVentaDefault, IdCuentaCxC, IdClienteEspejo, Activo, PermiteReportesAgrupados)
                    OUTPUT INSERTED.IdFranquiciatario
                    VALUES (@nom, @rfc, @reg, @cp, @mar, @marp, @modo, @cxc, @cli, @act, @repagr)", con))
                        {
                            Params(cmd, f);
                            // The OUTPUT INSERTED clause makes the new identity value the scalar
                            // result.
                            return Convert.ToInt32(cmd.ExecuteScalar());
                        }
                    }
                    else
                    {
                        using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                            @"UPDATE dbo.Franquiciatarios SET
                    Nombre=@nom, Rfc=@rfc, RegimenFiscal=@reg, CodigoPostal=@cp, Margen=@mar, MargenEsPorcentaje=@marp,
                    ModoVentaDefault=@modo, IdCuentaCxC=@cxc, IdClienteEspejo=@cli, Activo=@act, PermiteReportesAgrupados=@repagr
                WHERE IdFranquiciatario=@id", con))
                        {
                            Params(cmd, f);
                            // @id is added only here because the INSERT text has no @id
                            // placeholder.
                            cmd.Parameters.AddWithValue("@id", f.IdFranquiciatario);
                            cmd.ExecuteNonQuery();
                            // The affected-row count is not read, so the returned id is simply the
                            // one passed in.
                            return f.IdFranquiciatario;
                        }
                    }
                }
            }

            private static void Params(Microsoft.Data.SqlClient.SqlCommand cmd, Franquiciatario f)
            {
                // Trim is reached only after Guardar has rejected a null or blank name, so Nombre
                // is non-null here.
                cmd.Parameters.AddWithValue("@nom", f.Nombre.Trim());
                cmd.Parameters.AddWithValue("@rfc", (object)f.Rfc ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@reg", (object)f.RegimenFiscal ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@cp", (object)f.CodigoPostal ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@mar", f.Margen);
                cmd.Parameters.AddWithValue("@marp", f.MargenEsPorcentaje);
                // The mode is normalized before saving, e.g. " consigna " is stored as "CONSIGNA",
                // and a blank or null mode is stored as "FIRME".
                cmd.Parameters.AddWithValue("@modo", string.IsNullOrWhiteSpace(f.ModoVentaDefault) ? "FIRME" : f.ModoVentaDefault.Trim().ToUpperInvariant());
                // Only positive ids are kept: a value of 0 or -1 is written as NULL, the same as
                // having no value.
                cmd.Parameters.AddWithValue("@cxc", (object)(f.IdCuentaCxC.HasValue && f.IdCuentaCxC.Value > 0 ? (object)f.IdCuentaCxC.Value : DBNull.Value));
                cmd.Parameters.AddWithValue("@cli", (object)(f.IdClienteEspejo.HasValue && f.IdClienteEspejo.Value > 0 ? (object)f.IdClienteEspejo.Value : DBNull.Value));
                cmd.Parameters.AddWithValue("@act", f.Activo);
                cmd.Parameters.AddWithValue("@repagr", f.PermiteReportesAgrupados);
            }

            /// <summary>
            /// The defaults for MargenEsPorcentaje, ModoVentaDefault and Activo match the ISNULL
            /// fallbacks in LeerTodos, so a new instance looks like a row whose optional columns
            /// are NULL.
            /// </summary>
            public sealed class Franquiciatario
            {
                public int IdFranquiciatario { get; set; }
                public string Nombre { get; set; } = "";
                public string Rfc { get; set; }
                public string RegimenFiscal { get; set; }
                public string CodigoPostal { get; set; }
                public decimal Margen { get; set; }
                public bool MargenEsPorcentaje { get; set; } = true;
                public string ModoVentaDefault { get; set; } = "FIRME";
                public int? IdCuentaCxC { get; set; }
                public int? IdClienteEspejo { get; set; }
                public bool Activo { get; set; } = true;
                public bool PermiteReportesAgrupados { get; set; }
            }
        }
    }
