using System;
using System.Collections.Generic;

using IxriZo.Core.Articulos;
using Microsoft.Data.SqlClient;

using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Articulos
{
    // Acceso a la base para el alta masiva de variantes de un artículo.
    public static class VariantesArticuloRepo
    {
        // Claves de artículo que ya existen en la base (sin distinguir mayúsculas).
        public static HashSet<string> ClavesExistentes()
        {
            // On any error the set comes back empty or partly filled, and the caller cannot tell
            // that from a database with no keys.
            var claves = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("ClavesExistentes");
                using var cmd = new SqlCommand("SELECT Clave FROM dbo.Articulos WHERE ISNULL(Clave,'') <> ''", cnn)
                {
                    CommandTimeout = 120
                };
                using var dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    // Keys are trimmed before adding, so " A1" and "a1" count as the same existing
                    // key.
                    claves.Add(dr[0]?.ToString()?.Trim() ?? string.Empty);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[VariantesArticuloRepo.ClavesExistentes] " + ex.Message);
            }
            return claves;
        }

        // Alta masiva de variantes en una transacción: todo o nada. Devuelve cuántas se crearon.
        // campoPorEje: nombre del eje (lo que va en las claves "Eje=Valor") → IdCampoArticulo.
        public static int Crear(int idArticuloBase, IReadOnlyList<VarianteArticulo> variantes,
            IReadOnlyDictionary<string, int> campoPorEje)
        {
            // No connection or transaction is opened for an invalid base id or an empty list.
            if (idArticuloBase <= 0 || variantes == null || variantes.Count == 0)
            {
                return 0;
            }

            using var cnn = SqlConnectionFactory.OpenNew("Crear");
            using var trx = cnn.BeginTransaction();
            try
            {
                int creadas = CrearEnTrx(cnn, trx, idArticuloBase, variantes, campoPorEje);
                trx.Commit();
                return creadas;
            }
            catch
            {
                // A Rollback that fails is swallowed so that throw rethrows the error that caused
                // it.
                try { trx.Rollback(); } catch { /* se conserva la excepción original */ }
                throw;
            }
        }

        // Crea cada variante copiando las columnas del artículo base con su propia Clave y Nombre; las fechas de
        // alta se ponen a la hora actual. Luego guarda los valores de los ejes en los campos del artículo.
        internal static int CrearEnTrx(SqlConnection cnn, SqlTransaction trx, int idArticuloBase,
            IReadOnlyList<VarianteArticulo> variantes, IReadOnlyDictionary<string, int> campoPorEje)
        {
            // Las columnas salen de sys.columns; se omiten la identidad, las calculadas y las de versión de fila.
            var columnas = new List<string>();
            var columnasAlta = new List<string>();
            string columnaId = "IdArticulo";
            // Runs inside the transaction so the column read uses the same connection as the
            // inserts.
            using (var cmdCols = new SqlCommand(
                "SELECT c.name, c.is_identity, c.is_computed, t.name AS Tipo "
                + "FROM sys.columns c JOIN sys.types t ON t.user_type_id = c.user_type_id "
                + "WHERE c.object_id = OBJECT_ID('dbo.Articulos') ORDER BY c.column_id", cnn, trx))
            using (var dr = cmdCols.ExecuteReader())
            {
                while (dr.Read())
                {
                    string nombre = dr.GetString(0);
                    bool identidad = dr.GetBoolean(1);
                    bool calculada = dr.GetBoolean(2);
                    string tipo = dr["Tipo"]?.ToString() ?? string.Empty;
                    if (identidad)
                    {
                        // The identity column is found here instead of assumed; it names the
                        // OUTPUT column and the base filter.
                        columnaId = nombre;
                        continue;
                    }
                    // Computed and rowversion columns cannot be inserted, so they are left out of
                    // the copy.
                    if (calculada
                        || string.Equals(tipo, "timestamp", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(tipo, "rowversion", StringComparison.OrdinalIgnoreCase)
                        // Clave y Nombre no se heredan del padre: cada variante trae los suyos.
                        || string.Equals(nombre, "Clave", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(nombre, "Nombre", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (EsFechaDeAlta(nombre))
                    {
                        columnasAlta.Add(nombre);
                    }
                    else
                    {
                        columnas.Add(nombre);
                    }
                }
            }
            // An empty list means dbo.Articulos was not found or has only skipped columns;
            // throwing here rolls back the whole batch.
            if (columnas.Count == 0)
            {
                throw new InvalidOperationException("No se pudieron leer las columnas de dbo.Articulos.");
            }

            // Column names are bracketed because they come from sys.columns and may hold spaces or
            // reserved words.
            string listaCols = string.Join(", ", columnas.ConvertAll(c => $"[{c}]"));
            string listaColsAlta = columnasAlta.Count == 0 ? string.Empty : ", " + string.Join(", ", columnasAlta.ConvertAll(c => $"[{c}]"));
            // Each creation and update date gets the value from HorarioSistema.SqlAhora() instead
            // of the base item's value.
            string listaApsAlta = columnasAlta.Count == 0 ? string.Empty : ", " + string.Join(", ", columnasAlta.ConvertAll(_ => HorarioSistema.SqlAhora()));
            // The INSERT ... SELECT copies the base row as it stands in the database; if the base
            // id does not exist nothing is inserted.
            string sql = $"INSERT INTO dbo.Articulos ([Clave], [Nombre]{listaColsAlta}, {listaCols}) " +
                         $"OUTPUT INSERTED.[{columnaId}] " +
                         $"SELECT @clave, @nombre{listaApsAlta}, {listaCols} " +
                         $"FROM dbo.Articulos WHERE [{columnaId}] = @base;";

            int creadas = 0;
            foreach (var varian in variantes)
            {
                using var cmd = new SqlCommand(sql, cnn, trx) { CommandTimeout = 120 };
                cmd.Parameters.AddWithValue("@clave", varian.Clave);
                cmd.Parameters.AddWithValue("@nombre", varian.Nombre);
                cmd.Parameters.AddWithValue("@base", idArticuloBase);
                // With no base row ExecuteScalar returns null, so nuevoId is 0 and the variant is
                // skipped without counting.
                var nuevoId = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                if (nuevoId <= 0)
                {
                    continue;
                }
                creadas++;

                // Los valores de los ejes se guardan en los campos del artículo nuevo.
                if (campoPorEje.Count == 0)
                {
                    continue;
                }
                var porCampo = new Dictionary<int, string>();
                foreach (var kv in varian.Valores)
                {
                    // Axes not in campoPorEje, or mapped to 0 or below, are ignored; if two axes
                    // map to one field the last value wins.
                    if (campoPorEje.TryGetValue(kv.Key, out int idCampo) && idCampo > 0)
                    {
                        porCampo[idCampo] = kv.Value;
                    }
                }
                if (porCampo.Count > 0)
                {
                    // Saved in the same transaction, so a failure here also undoes every variant
                    // inserted before it.
                    CamposArticuloRepo.Guardar(trx, nuevoId, porCampo);
                }
            }
            return creadas;
        }

        // Columnas de fecha de alta o actualización: en la copia llevan la hora actual en vez de la del padre.
        private static bool EsFechaDeAlta(string columna)
            => string.Equals(columna, "FechaCreacion", StringComparison.OrdinalIgnoreCase)
            || string.Equals(columna, "fecha_creacion", StringComparison.OrdinalIgnoreCase)
            || string.Equals(columna, "created_at", StringComparison.OrdinalIgnoreCase)
            || string.Equals(columna, "FechaActualizacion", StringComparison.OrdinalIgnoreCase)
            || string.Equals(columna, "fecha_actualizacion", StringComparison.OrdinalIgnoreCase)
            || string.Equals(columna, "updated_at", StringComparison.OrdinalIgnoreCase);
    }
}
