/*
 * Checks the active branch database against two fixed lists of dbo tables and columns and, on
 * request, tries to repair what is missing. Verificar opens a connection from
 * ConexionRouter.CadenaActiva and reads the table names once. It then reads the columns of each
 * table it finds and gathers readable messages, one per missing item. Any exception becomes one
 * more message, so it never throws. VerificarYReparar runs up to three checks: before any repair,
 * after the restaurant migrations, and after the Core fallback of
 * DatabaseSetup.CrearTodasLasTablas. Its error message shows at most 15 of the missing items.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Sincronizacion;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Verifica que la base de la sucursal tenga TODAS las columnas y tablas que los
    /// módulos modo-restaurante y los catálogos Core de comandas usan en SELECT/INSERT/UPDATE.
    /// Devuelve la lista de problemas, o vacía.
    /// </summary>
    public static class RestauranteSchemaCheck
    {
        /// <summary>
        /// Columnas mínimas que IxriZo.Restaurante usa.
        /// </summary>
        private static readonly Dictionary<string, string[]> _requerido = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Mesas"] = new[] { "IdMesa", "Numero", "Zona", "Capacidad", "Status", "Activa", "PosX", "PosY", "Ancho", "Alto", "Forma", "IdGrupoMesa", "IdTienda", "IdZona" },
            ["Meseros"] = new[] { "IdMesero", "Nombre", "Activo" },
            ["MaestroComandas"] = new[] { "IdComanda", "Folio", "IdMesa", "IdMesero", "IdVenta", "Status", "Total", "NumLugares" },
            ["DetalleComandas"] = new[] { "IdDetalleComanda", "IdComanda", "IdArticulo", "Cantidad", "Status", "NumLugar" },
            ["Modificadores"] = new[] { "IdModificador", "Nombre", "Tipo", "AfectaInventario" },
            ["ArticulosModificadores"] = new[] { "IdArticulo", "IdModificador" },
            ["DetalleComandaModificadores"] = new[] { "IdDetalleComanda", "IdModificador", "Tipo" },
            ["PuntosImpresion"] = new[] { "IdPuntoImpresion", "Nombre", "Impresora" },
            ["PuntosImpresionCategorias"] = new[] { "IdPuntoImpresion", "IdCategoria" },
            ["KitSlots"] = new[] { "IdKitSlot", "IdArticuloKit", "IdCategoria" },
            ["DetalleComandaKitItems"] = new[] { "IdDetalleComanda", "IdArticulo" },
            ["Zonas"] = new[] { "IdZona", "Nombre", "IdTienda" },
            ["MesasGrupos"] = new[] { "IdGrupoMesa", "IdMesaMaestra" },
            ["Reservaciones"] = new[] { "IdReservacion", "IdMesa", "FechaHora", "Status" },
            ["CierresTurnoRestaurante"] = new[] { "IdCierre", "Folio", "FechaCierre" },
            ["PagosVenta"] = new[] { "IdPagoVenta", "IdVenta", "IdFormaPago", "Monto" },
        };

        /// <summary>
        /// Columnas de tablas Core que agrega la migración del restaurante. El
        /// check sólo las exige si la <b>tabla</b> ya existe.
        /// </summary>
        private static readonly Dictionary<string, string[]> _requeridoCore = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Articulos"] = new[] { "EsPlatillo", "EsKit", "IdPuntoImpresion" },
            ["Ventas"] = new[] { "IdComanda" }
        };

        /// <summary>
        /// The result is never null, and an empty list means the schema is complete. Each call
        /// opens its own connection, so the repeated calls in VerificarYReparar see changes that
        /// earlier steps committed.
        /// </summary>
        public static List<string> Verificar()
        {
            var faltantes = new List<string>();
            try
            {
                using var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
                cnn.Open();
                var tablas = ObtenerTablas(cnn);
                foreach (var kvp in _requerido)
                {
                    // A missing table adds one message, and its columns are skipped, so the list
                    // does not fill up with every column of that table.
                    if (!tablas.Contains(kvp.Key))
                    {
                        faltantes.Add($"Falta la tabla dbo.{kvp.Key}");
                        continue;
                    }
                    var cols = ObtenerColumnas(cnn, kvp.Key);
                    foreach (var col in kvp.Value)
                        if (!cols.Contains(col)) faltantes.Add($"Falta la columna {kvp.Key}.{col}");
                }
                // Core: chequear sólo columna por columna cuando la tabla existe.
                foreach (var kvp in _requeridoCore)
                {
                    // Unlike _requerido, an absent Articulos or Ventas table adds nothing here.
                    // Only columns missing from an existing table are reported.
                    if (!tablas.Contains(kvp.Key)) continue;
                    var cols = ObtenerColumnas(cnn, kvp.Key);
                    foreach (var col in kvp.Value)
                        if (!cols.Contains(col))
                            faltantes.Add($"Falta la columna {kvp.Key}.{col} (la crea la migración del restaurante)");
                }
            }
            catch (Exception ex)
            {
                // Messages found before the failure stay in the list. A connection error still
                // gives a non-empty result, so VerificarYReparar goes on to its repair steps.
                faltantes.Add($"No se pudo verificar el esquema: {ex.Message}");
            }
            return faltantes;
        }

        /// <summary>
        /// Verifica el esquema y, si falta algo, corre la migración del módulo restaurante.
        /// Si tras ella sigue faltando algo, intenta el fallback Core
        /// (<see cref="DatabaseSetup.CrearTodasLasTablas"/>) y, de nuevo,
        /// verifica. Devuelve true si tras la reparación el esquema queda
        /// completo, y false (con mensaje para el usuario) si no.
        /// </summary>
        public static bool VerificarYReparar(out string mensaje)
        {
            var faltantes = Verificar();
            // On success mensaje is empty and nothing is repaired.
            if (faltantes.Count == 0) { mensaje = ""; return true; }

            // ── Paso 1: migración de restaurante ──
            try
            {
                using var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
                cnn.Open();
                // The four migration steps run in the order shown and share one transaction. If
                // any of them throws, Commit is never reached, and disposing the transaction rolls
                // all of them back.
                using var t = cnn.BeginTransaction();
                RestauranteMigration.Ejecutar(cnn, t);
                RestauranteMigration.EjecutarV151(cnn, t);
                RestauranteMigration.EjecutarV152(cnn, t);
                RestauranteMigration.EjecutarV156(cnn, t);
                t.Commit();
            }
            catch (Exception ex)
            {
                // This message lists the items found by the first check, capped at 15 lines.
                mensaje = "El esquema del módulo restaurante está incompleto y la auto-reparación falló:\n\n"
                        + string.Join("\n", faltantes.Take(15))
                        + $"\n\nError: {ex.Message}";
                return false;
            }
            // Check again: the migration may have covered everything, and then the Core fallback
            // is skipped.
            var restantesR = Verificar();
            if (restantesR.Count == 0) { mensaje = ""; return true; }

            // ── Paso 2: Core ──
            try
            {
                // This step is reached only when the migration committed but items are still
                // missing.
                DatabaseSetup.CrearTodasLasTablas();
            }
            catch (Exception ex)
            {
                // This message lists restantesR, the items still missing after step 1, not the
                // first list.
                mensaje = "El esquema está incompleto y la reparación total falló:\n\n"
                        + string.Join("\n", restantesR.Take(15))
                        + $"\n\nError: {ex.Message}\n\n"
                        + "Use el botón 'Verificar/Crear tablas' en Configuración.";
                return false;
            }
            var restantes = Verificar();
            if (restantes.Count == 0) { mensaje = ""; return true; }
            // Both repair steps ran without throwing, yet items are still missing. The message
            // lists what the third check found.
            mensaje = "El esquema del módulo restaurante sigue incompleto tras la reparación:\n\n"
                    + string.Join("\n", restantes.Take(15))
                    + "\n\nAbra Configuración → 'Verificar/Crear tablas' y reinicie la aplicación.";
            return false;
        }

        /// <summary>
        /// The set ignores case, so the keys of _requerido and _requeridoCore match catalog names
        /// whatever their casing. Only the dbo schema is read, matching the "dbo." prefix used for
        /// columns.
        /// </summary>
        private static HashSet<string> ObtenerTablas(SqlConnection cnn)
        {
            var items = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = new SqlCommand(
                "SELECT name FROM sys.tables WHERE schema_id = SCHEMA_ID('dbo')", cnn))
            using (var rd = cmd.ExecuteReader())
                while (rd.Read()) items.Add(rd.GetString(0));
            return items;
        }

        private static HashSet<string> ObtenerColumnas(SqlConnection cnn, string tabla)
        {
            // Column names are matched without regard to case, so a catalog name "idmesa" counts
            // as "IdMesa".
            var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = new SqlCommand(
                "SELECT c.name FROM sys.columns c WHERE c.object_id = OBJECT_ID(@t)", cnn))
            {
                // The qualified name goes in as a parameter, for example "Mesas" becomes
                // "dbo.Mesas". Callers ask only for tables that ObtenerTablas has already found.
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                using var rd = cmd.ExecuteReader();
                while (rd.Read()) cols.Add(rd.GetString(0));
            }
            return cols;
        }
    }
}
