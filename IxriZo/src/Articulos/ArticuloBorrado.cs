/*
 * Permanently deletes an article only after three gates pass in order: a permission check, a scan
 * for references in historical or shared tables, and a Yes/No confirmation. MotivosQueImpiden
 * builds a "; "-separated list of blocking reasons, and Borrar refuses while that list is
 * non-empty. The delete runs on one connection and one transaction. It removes dependent rows
 * table by table and the Articulos row last. Every table and column is first probed through
 * ColBorrado, so one that does not exist is skipped instead of raising an error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Security;

namespace IxriZo.Articulos
{
    // Borrado definitivo de un artículo y de TODA su configuración específica (precios, existencias,
    // imágenes, códigos/claves, equivalentes, componentes, tallas, modificadores, alertas y
    // configuración de trazabilidad). NO toca el catálogo compartido (marcas, categorías, tasas). Bloquea el borrado si el
    // artículo aparece en comprobantes o documentos históricos (ventas, compras, movimientos,
    // producción, traspasos, combos...): en ese caso se orienta a desactivar el artículo.
    internal static class ArticuloBorrado
    {
        private const string Titulo = "Borrar artículo";

        // Dueña única del flujo de borrado de artículos: tanto el botón del formulario como el de la
        // grilla usan este mismo método.
        internal static bool Borrar(Form owner, int idArticulo, string? nombre = null, string? clave = null)
        {
            // An id of zero or below means nothing is selected, so the method stops before any
            // permission check or database work.
            if (idArticulo <= 0)
            {
                XtraMessageBox.Show(owner, "Seleccione un artículo.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            // The permission check runs before any query, so a user without FUNC_ART_ELIMINAR
            // triggers no lookups at all.
            if (!RoleGuard.RequirePermission(owner, "FUNC_ART_ELIMINAR")) return false;

            // The database is read only when the caller supplied neither a name nor a key. If
            // either is given, existence is not rechecked here and the confirmation shows what was
            // passed, possibly with the other part blank.
            if (string.IsNullOrWhiteSpace(nombre) && string.IsNullOrWhiteSpace(clave)
                && !LeerNombre(idArticulo, out nombre, out clave))
            {
                XtraMessageBox.Show(owner, "El artículo ya no existe: alguien más lo borró. Actualice la lista.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            // An empty string means no blocking reference was found. A failure inside the check
            // comes back as a non-empty reason, so an unverifiable state also blocks the delete.
            string motivos = MotivosQueImpiden(idArticulo);
            if (motivos.Length > 0)
            {
                // Reasons arrive joined by "; " and are turned into bullets: "ventas; compras"
                // becomes "• ventas" and "• compras" on separate lines.
                XtraMessageBox.Show(owner,
                    "No se puede borrar el artículo porque está referenciado en:\n\n• " + motivos.Replace("; ", "\n• ") +
                    "\n\nSi ya no lo usa, desactívelo (quite \"Activo\") en lugar de borrarlo.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // Any answer other than Yes, including closing the dialog, cancels without changes.
            if (XtraMessageBox.Show(owner,
                $"¿Borrar definitivamente el artículo '{nombre}' (Clave {clave})?\n\n" +
                "Se eliminarán TODOS sus datos propios: precios (todos los niveles/listas), existencias de todos los almacenes, imagen, códigos/equivalentes, componentes, tallas, modificadores, alertas de stock y configuración de trazabilidad.\n\n" +
                "Esta acción no se puede deshacer.",
                Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return false;

            try
            {
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(quien: "Borrar", archivo: @"C:\ixrizo-inst\IxriZo\Articulos\ArticuloBorrado.cs");
                // All deletes share this transaction. If any statement throws, control jumps to
                // the catch without Commit, and disposing the transaction rolls back every earlier
                // delete.
                using var trx = cnn.BeginTransaction();

                // Dependent rows go first. A table with several candidates is matched on the first
                // column that exists: for Precios, if ArticuloId is absent but IdArticulo exists,
                // rows with IdArticulo = id are deleted.
                Del("Precios", new[] { "ArticuloId", "IdArticulo", "id_articulo" });
                Del("PreciosArticulo", new[] { "IdArticulo", "ArticuloId" });
                Del("PreciosVolumen", new[] { "IdArticulo" });
                Del("Existencias", new[] { "IdArticulo" });
                Del("ArticulosProveedor", new[] { "IdArticulo" });
                Del("ArticulosImagenes", new[] { "IdArticulo" });
                Del("ArticulosCodigosEquivalentes", new[] { "IdArticulo" });
                Del("ArticulosEquivalentes", new[] { "IdArticulo", "ArticuloId" });
                // The article is removed here in its role as the composite. Rows where it is a
                // component have already blocked the delete in MotivosQueImpiden.
                Del("ArticulosCompuestos", new[] { "IdArticuloCompuesto", "id_articulo_compuesto", "ArticuloCompuestoId", "IdArticulo" });
                Del("ArticulosModificadores", new[] { "IdArticulo" });
                // KitSlots rows belonging to this article as the kit are deleted. Rows naming it
                // as the fixed component (IdArticuloFijo) block the delete earlier.
                Del("KitSlots", new[] { "IdArticuloKit" });
                Del("TrazabilidadConfig", new[] { "IdArticulo" });
                Del("AlertasStock", new[] { "IdArticulo" });
                Del("ArticuloCatalogoExtendido", new[] { "IdArticulo" });
                Del("ArticulosTalla", new[] { "IdArticulo" });

                // The local function captures cnn, trx and idArticulo and probes inside the same
                // transaction. The table name comes only from the literals above and the column
                // only from the candidate list, so the id is the single parameter.
                void Del(string tabla, string[] colsCandidatas)
                {
                    string? col = ColBorrado(cnn, trx, tabla, colsCandidatas);
                    // No matching column, or no table, means there is nothing to delete there; it
                    // is not an error.
                    if (col == null) return;
                    using var del = new SqlCommand($"DELETE FROM dbo.[{tabla}] WHERE [{col}]=@id", cnn, trx);
                    del.Parameters.AddWithValue("@id", idArticulo);
                    del.ExecuteNonQuery();
                }

                // Removed last, after every dependent table above has been cleared.
                using (var cmd = new SqlCommand("DELETE FROM dbo.Articulos WHERE IdArticulo=@id", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@id", idArticulo);
                    cmd.ExecuteNonQuery();
                }

                trx.Commit();
                // Caches are invalidated only after Commit, so a rolled-back delete leaves them
                // untouched.
                ArticuloCache.Invalidar(idArticulo);
                UnidadesArticulo.Invalidar(idArticulo);
                XtraMessageBox.Show(owner, "Artículo borrado correctamente.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            }
            catch (Exception ex)
            {
                // Any database error, including one that forced the rollback, ends here with
                // false, and the message shows the exception text.
                XtraMessageBox.Show(owner, "No se pudo borrar el artículo: " + ex.Message, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        // Lee Clave y Nombre del artículo. false sólo si ya no existe en Articulos: el llamador lo
        // trata como "ya no existe" y recarga la lista.
        private static bool LeerNombre(int idArticulo, out string? nombre, out string? clave)
        {
            // Outputs are cleared first so they hold a definite value on every path.
            nombre = null;
            clave = null;
            try
            {
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(quien: "LeerNombre", archivo: @"C:\ixrizo-inst\IxriZo\Articulos\ArticuloBorrado.cs");
                // ISNULL turns NULL columns into '', so GetString below never reads a DBNull.
                using var cmd = new SqlCommand("SELECT TOP 1 ISNULL(Clave,''), ISNULL(Nombre,'') FROM dbo.Articulos WHERE IdArticulo = @id", cnn);
                cmd.Parameters.AddWithValue("@id", idArticulo);
                using var dr = cmd.ExecuteReader();
                // No row means the article disappeared after the list was loaded; this is the only
                // path that returns false.
                if (!dr.Read()) return false;
                clave = dr.GetString(0);
                nombre = dr.GetString(1);
                return true;
            }
            catch (Exception ex)
            {
                // A read failure is not treated as "not found". It returns true with a placeholder
                // such as "#42" and an empty key, so the delete flow continues.
                IxriZo.Helpers.AppLogger.Debug("[ArticuloBorrado.LeerNombre] " + ex.Message);
                nombre = $"#{idArticulo}";
                clave = string.Empty;
                return true;
            }
        }

        // Primera columna candidata que exista realmente en la tabla.
        private static string? ColBorrado(SqlConnection cnn, SqlTransaction? trx, string tabla, params string[] candidatos)
        {
            // Candidates are tried in order and the first existing one wins. COL_LENGTH returns
            // NULL when either the table or the column is missing, so one query answers both
            // questions.
            foreach (string c in candidatos)
            {
                try
                {
                    // The transaction must be passed while the connection has one open.
                    // MotivosQueImpiden passes null because its connection has none.
                    using var cmd = new SqlCommand("SELECT COL_LENGTH(@t, @col)", cnn, trx);
                    cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                    cmd.Parameters.AddWithValue("@col", c);
                    object? r = cmd.ExecuteScalar();
                    if (r != null && r != DBNull.Value) return c;
                }
                catch { throw; }
            }
            // null tells callers to skip the table altogether.
            return null;
        }

        /// <summary>
        /// Returns "" when the article may be deleted, otherwise readable reasons joined by "; ".
        /// It uses its own connection, separate from the delete transaction.
        /// </summary>
        internal static string MotivosQueImpiden(int idArticulo)
        {
            try
            {
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(quien: "MotivosQueImpiden", archivo: @"C:\ixrizo-inst\IxriZo\Articulos\ArticuloBorrado.cs");
                // Referencias en tablas que no se pueden eliminar sin perder historia (ventas, compras, movimientos...).
                var comprobaciones = new[]
                {
                    ("movimientos_inventario", new[] { "id_articulo", "IdArticulo" }, "movimientos de inventario"),
                    ("MovimientosAlmacen", new[] { "IdArticulo", "id_articulo" }, "movimientos de almacén"),
                    ("DetalleVentas", new[] { "IdArticulo" }, "ventas"),
                    ("DetalleCompras", new[] { "IdArticulo" }, "compras"),
                    ("DetailCotizaciones", new[] { "IdArticulo", "id_articulo" }, "cotizaciones"),
                    ("DetalleCotizaciones", new[] { "IdArticulo", "id_articulo" }, "cotizaciones"),
                    ("CotizacionesDetalle", new[] { "IdArticulo", "id_articulo" }, "cotizaciones"),
                    ("DetailPedidos", new[] { "IdArticulo" }, "pedidos"),
                    ("DetallePedidos", new[] { "IdArticulo" }, "pedidos"),
                    ("PedidosDetalle", new[] { "IdArticulo" }, "pedidos"),
                    ("OrdenesCompraDetalle", new[] { "IdArticulo" }, "órdenes de compra"),
                    ("DetalleComandas", new[] { "IdArticulo" }, "comandas de restaurante"),
                    ("DetalleComandaKitItems", new[] { "IdArticulo" }, "kits de comanda"),
                    ("KitSlots", new[] { "IdArticuloFijo" }, "componente fijo de un kit"),
                    ("BitacoraComandaAcciones", new[] { "IdArticulo" }, "bitácora de comandas"),
                    ("TrazabilidadLotes", new[] { "IdArticulo" }, "trazabilidad de lotes"),
                    ("Lotes", new[] { "IdArticulo" }, "lotes"),
                    ("MovimientosLote", new[] { "IdArticulo" }, "movimientos de lote"),
                    ("NumerosSerie", new[] { "IdArticulo" }, "números de serie"),
                    ("OrdenesProduccion", new[] { "IdArticuloPT", "IdArticulo" }, "producción (producto terminado)"),
                    ("OrdenProduccionInsumos", new[] { "IdArticuloInsumo", "IdArticulo" }, "producción (insumos)"),
                    ("OrdenProduccionResultados", new[] { "IdArticulo" }, "producción (resultados)"),
                    ("TraspasoFranquiciaDetalle", new[] { "IdArticulo" }, "traspasos de franquicia"),
                    ("SaldoConsignacion", new[] { "IdArticulo" }, "consignación"),
                    ("LiquidacionConsignacionDetalle", new[] { "IdArticulo" }, "liquidación de consignación"),
                    ("RecetasVenta", new[] { "IdArticulo" }, "recetas de venta"),
                    ("CapasCosto", new[] { "IdArticulo", "id_articulo" }, "capas de costo (valuación de inventario)"),
                };
                // Several table names share one description (three for cotizaciones, three for
                // pedidos). Once a description is listed, Contains short-circuits and its
                // remaining tables are not queried.
                var motivos = new List<string>();
                foreach (var (tabla, cols, desc) in comprobaciones)
                    if (!motivos.Contains(desc) && ReferenciaExiste(cnn, tabla, cols, idArticulo))
                        motivos.Add(desc);

                // Existencia con número distinto de cero en cualquier almacén.
                string? cant = ColBorrado(cnn, null, "Existencias", "Existencia", "Cantidad", "Stock");
                // Stock blocks only when some warehouse row holds a non-zero amount, read from the
                // first of Existencia, Cantidad or Stock that exists. Rows at zero are deleted by
                // Borrar instead.
                string? artCol = ColBorrado(cnn, null, "Existencias", "IdArticulo");
                if (cant != null && artCol != null)
                {
                    try
                    {
                        // ISNULL counts a NULL amount as 0, so such rows do not block. If this
                        // query fails, the reason "existencias (no se pudo verificar)" is added
                        // instead.
                        using var cmd = new SqlCommand($"SELECT CASE WHEN EXISTS(SELECT 1 FROM dbo.Existencias WHERE [{artCol}]=@id AND ISNULL([{cant}],0)<>0) THEN 1 ELSE 0 END", cnn);
                        cmd.Parameters.AddWithValue("@id", idArticulo);
                        if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1) motivos.Add("existencia distinta de cero");
                    }
                    catch { motivos.Add("existencias (no se pudo verificar)"); }
                }

                // El artículo es componente de un artículo compuesto o forma parte de un combo: borrarlo
                // dejaría esas configuraciones apuntando a la nada.
                if (ReferenciaExiste(cnn, "ArticulosCompuestos", new[] { "IdArticuloComponente", "id_articulo_componente", "ArticuloComponenteId", "IdComponente" }, idArticulo))
                    motivos.Add("es componente de otro artículo compuesto");
                // A match on either the combo trigger column or a combo detail row is enough; both
                // produce the same reason.
                if (ReferenciaExiste(cnn, "Combos", new[] { "IdArticuloDisparador" }, idArticulo)
                    || ReferenciaExiste(cnn, "CombosDetalle", new[] { "IdArticulo" }, idArticulo))
                    motivos.Add("forma parte de un combo");

                // The "; " separator is the one Borrar splits into bullets.
                return motivos.Count == 0 ? string.Empty : string.Join("; ", motivos);
            }
            catch { return "movimientos (no se pudo verificar)"; }
        }

        // La primera columna candidata que exista en la tabla decide si se puede consultar.
        private static bool ReferenciaExiste(SqlConnection cnn, string tabla, string[] colsArticulo, int idArticulo)
        {
            // The first existing candidate column is the one queried.
            string? col = ColBorrado(cnn, null, tabla, colsArticulo);
            if (col == null) return false; // tabla aún no creada o sin esa columna: no hay referencia posible
            try
            {
                // A query error here propagates to MotivosQueImpiden, whose catch replaces the
                // whole list with the single reason "movimientos (no se pudo verificar)".
                using var cmd = new SqlCommand($"SELECT CASE WHEN EXISTS(SELECT 1 FROM dbo.[{tabla}] WHERE [{col}]=@id) THEN 1 ELSE 0 END", cnn);
                cmd.Parameters.AddWithValue("@id", idArticulo);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { throw; }
        }
    }
}
