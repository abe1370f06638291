using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Produccion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;

namespace IxriZo.Produccion;

/// <summary>
/// Lectura e importación MASIVA de recetas existentes en
/// <c>ArticulosCompuestos</c>, vinculando cada receta con el artículo marcado
/// «Es producto terminado» cuya lista de insumos coincida.
/// REUTILIZA el servicio de recetas: NO escribe SQL propio de recetas ni
/// toca el Inventario en ninguna circunstancia.
/// </summary>
public static class ImportacionRecetasPTService
{
    /// <summary>Resultado de leer una base: las propuestas y un aviso si no se pudo leer (tablas ausentes al vuelo).</summary>
    public sealed record Lectura(IReadOnlyList<IxriZo.Core.Produccion.ImportacionRecetasPT.Propuesta> Propuestas, string? Aviso);

    /// <summary>Lee las recetas por componentes de TODOS los PT activos y las clasifica.</summary>
    public static Lectura Leer()
    {
        using var cnn = SqlConnectionFactory.OpenNew(nameof(Leer));
        return Leer(cnn, null);
    }

    /// <summary>Lectura sobre una conexión/transacción dada.</summary>
    internal static Lectura Leer(SqlConnection cnn, SqlTransaction trx)
    {
        // The schema is probed first so that a database not yet migrated returns a notice instead
        // of failing on missing tables or columns. The probe runs inside the given transaction, so
        // it sees the same state as the reads that follow.
        bool hasEsPT, hasRecetas, hasDet, hasCompuestos, hasEtapa;
        using (var cmd = new SqlCommand(@"
                SELECT CASE WHEN COL_LENGTH('dbo.Articulos','EsProductoTerminado') IS NULL THEN 0 ELSE 1 END,
                       CASE WHEN OBJECT_ID(N'dbo.RecetasProduccion', N'U') IS NULL THEN 0 ELSE 1 END,
                       CASE WHEN OBJECT_ID(N'dbo.RecetaProduccionDetalle', N'U') IS NULL THEN 0 ELSE 1 END,
                       CASE WHEN OBJECT_ID(N'dbo.ArticulosCompuestos', N'U') IS NULL THEN 0 ELSE 1 END,
                       CASE WHEN COL_LENGTH('dbo.RecetaProduccionDetalle','IdEtapa') IS NULL THEN 0 ELSE 1 END", cnn, trx))
        using (var r = cmd.ExecuteReader())
        {
            r.Read();
            hasEsPT = r.GetInt32(0) == 1;
            hasRecetas = r.GetInt32(1) == 1;
            hasDet = r.GetInt32(2) == 1;
            hasCompuestos = r.GetInt32(3) == 1;
            hasEtapa = r.GetInt32(4) == 1;
        }
        // Without the EsProductoTerminado column, neither query below can filter PTs, so reading
        // stops with an empty list and a notice.
        if (!hasEsPT)
            return new Lectura(Array.Empty<IxriZo.Core.Produccion.ImportacionRecetasPT.Propuesta>(),
                "Esta base no tiene la casilla «Es producto terminado» en los artículos: la crea la migración de Producción al iniciar la aplicación, o Administración → Verificar y reparar tablas.");
        if (!hasRecetas || !hasDet)
            return new Lectura(Array.Empty<IxriZo.Core.Produccion.ImportacionRecetasPT.Propuesta>(),
                "Esta base todavía no tiene las tablas de recetas de producción: las crea la migración de Producción al iniciar la aplicación, o Administración → Verificar y reparar tablas.");

        // Todos los PT activos, con sus insumos (hijos directos de cada PT) o ninguno.
        var pts = new Dictionary<int, (string Clave, string Nombre, List<IxriZo.Core.Produccion.ImportacionRecetasPT.Componente> Comps)>();
        // When ArticulosCompuestos is missing, the second query returns the same column shape with
        // neutral values. The reader loop below then works unchanged and every PT ends up with no
        // components.
        using (var cmd = new SqlCommand(hasCompuestos ? @"
                SELECT a.IdArticulo, ISNULL(a.Clave,'') AS Clave, ISNULL(NULLIF(a.Nombre,''),ISNULL(a.Descripcion,'')) AS Nombre,
                       ac.IdArticuloComponente, ISNULL(c.Clave,'') AS ClaveC,
                       ISNULL(NULLIF(c.Nombre,''),ISNULL(c.Descripcion,'')) AS NombreC,
                       ISNULL(ac.Cantidad,0) AS Cantidad,
                       CAST(ISNULL(c.Activo,1) AS BIT) AS ActivoC,
                       CAST(ISNULL(c.EsProductoTerminado,0) AS BIT) AS PtC
                FROM dbo.Articulos a
                LEFT JOIN dbo.ArticulosCompuestos ac ON ac.IdArticuloCompuesto = a.IdArticulo
                LEFT JOIN dbo.Articulos c ON c.IdArticulo = ac.IdArticuloComponente
                WHERE ISNULL(a.EsProductoTerminado,0) = 1 AND ISNULL(a.Activo,1) = 1
                ORDER BY a.IdArticulo" : @"
                SELECT a.IdArticulo, ISNULL(a.Clave,'') AS Clave, ISNULL(NULLIF(a.Nombre,''),ISNULL(a.Descripcion,'')) AS Nombre,
                       CAST(NULL AS INT) AS IdArticuloComponente, CAST('' AS NVARCHAR(1)) AS ClaveC, CAST('' AS NVARCHAR(1)) AS NombreC,
                       CAST(0 AS DECIMAL(18,4)) AS Cantidad, CAST(1 AS BIT) AS ActivoC, CAST(0 AS BIT) AS PtC
                FROM dbo.Articulos a
                WHERE ISNULL(a.EsProductoTerminado,0) = 1 AND ISNULL(a.Activo,1) = 1
                ORDER BY a.IdArticulo", cnn, trx))
        {
            cmd.CommandTimeout = 120;
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var idPT = Convert.ToInt32(r["IdArticulo"]);
                if (!pts.TryGetValue(idPT, out var cur))
                {
                    cur = (r["Clave"]?.ToString() ?? "", r["Nombre"]?.ToString() ?? "",
                        new List<IxriZo.Core.Produccion.ImportacionRecetasPT.Componente>());
                    pts[idPT] = cur;
                }
                // A PT with no components still yields one row with a NULL component id, because
                // of the LEFT JOIN or the fallback query. The PT is still registered, with an
                // empty component list, so it gets a proposal.
                if (r["IdArticuloComponente"] != DBNull.Value)
                    cur.Comps.Add(new IxriZo.Core.Produccion.ImportacionRecetasPT.Componente(
                        Convert.ToInt32(r["IdArticuloComponente"]),
                        r["ClaveC"]?.ToString() ?? "", r["NombreC"]?.ToString() ?? "",
                        Convert.ToDecimal(r["Cantidad"]), Convert.ToBoolean(r["ActivoC"]), Convert.ToBoolean(r["PtC"])));
            }
        }
        // With no active PTs there is nothing to classify. This returns an empty list with no
        // notice, which is different from the missing-schema cases above.
        if (pts.Count == 0)
            return new Lectura(Array.Empty<IxriZo.Core.Produccion.ImportacionRecetasPT.Propuesta>(), null);

        // Recetas activas cuyo PT sigue activo y SIGUE marcado «Es producto terminado»,
        // con sus hijos directos: insumos y, por LEFT JOIN sobre RecetasProduccion
        // (IdRecetaSub), las sub-recetas, con mermas. Se ordenan por versión
        // descendente: la primera receta de cada PT es la vigente.
        var recetas = new Dictionary<int, (int IdReceta, int Version, string Nombre, decimal Rend, List<IxriZo.Core.Produccion.ImportacionRecetasPT.Linea> Lineas)>();
        using (var cmd = new SqlCommand(@"
                SELECT r.IdArticuloPT, r.IdReceta, r.Version, ISNULL(r.Nombre,'') AS Nombre, ISNULL(r.RendimientoBase,1) AS Rend,
                       d.IdArticuloInsumo, d.IdRecetaSub, ISNULL(rs.IdArticuloPT,0) AS PtSub,
                       " + (hasEtapa ? "ISNULL(d.IdEtapa,0)" : "0") + @" AS IdEtapa,
                       ISNULL(d.Cantidad,0) AS Cantidad, ISNULL(d.MermaPct,0) AS MermaPct,
                       CASE WHEN d.IdArticuloInsumo IS NULL THEN ISNULL(ap.Clave,'') ELSE ISNULL(a.Clave,'') END AS ClaveL,
                       CASE WHEN d.IdArticuloInsumo IS NULL THEN ISNULL(NULLIF(ap.Nombre,''),ISNULL(ap.Descripcion,''))
                            ELSE ISNULL(NULLIF(a.Nombre,''),ISNULL(a.Descripcion,'')) END AS NombreL
                FROM dbo.RecetasProduccion r
                JOIN dbo.Articulos pt ON pt.IdArticulo = r.IdArticuloPT
                LEFT JOIN dbo.RecetaProduccionDetalle d ON d.IdReceta = r.IdReceta
                     AND (d.IdArticuloInsumo IS NOT NULL OR d.IdRecetaSub IS NOT NULL)
                LEFT JOIN dbo.RecetasProduccion rs ON rs.IdReceta = d.IdRecetaSub
                LEFT JOIN dbo.Articulos a  ON a.IdArticulo  = d.IdArticuloInsumo
                LEFT JOIN dbo.Articulos ap ON ap.IdArticulo = rs.IdArticuloPT
                WHERE ISNULL(r.Activa,1) = 1
                  AND ISNULL(pt.EsProductoTerminado,0) = 1 AND ISNULL(pt.Activo,1) = 1
                ORDER BY r.IdArticuloPT, r.Version DESC, r.IdReceta DESC, d.Orden, d.IdDetalle", cnn, trx))
        {
            // This is the same extended timeout as the PT read, since both queries scan every
            // active finished product.
            cmd.CommandTimeout = 120;
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var idPT = Convert.ToInt32(r["IdArticuloPT"]);
                var idReceta = Convert.ToInt32(r["IdReceta"]);
                if (!recetas.TryGetValue(idPT, out var cur))
                {
                    // Pueden aparecer VARIAS filas por receta (una por insumo/sub-receta):
                    // solo se conservan los hijos de la primera receta de cada PT
                    // y se descarta cualquier fila posterior con un IdReceta distinto.
                    cur = (idReceta, Convert.ToInt32(r["Version"]), r["Nombre"]?.ToString() ?? "", Convert.ToDecimal(r["Rend"]),
                        new List<IxriZo.Core.Produccion.ImportacionRecetasPT.Linea>());
                    recetas[idPT] = cur;
                }
                // Rows arrive ordered by version and then IdReceta, both descending, so the first
                // IdReceta seen for a PT is the current recipe. Rows from older or duplicate
                // recipes of the same PT are skipped here and never mixed into its lines.
                if (cur.IdReceta != idReceta) continue;
                // A detail row is a sub-recipe only when it has no ingredient and does have
                // IdRecetaSub. If both are set, it is treated as an ingredient and the sub-recipe
                // id is dropped.
                var esSub = r["IdArticuloInsumo"] == DBNull.Value && r["IdRecetaSub"] != DBNull.Value;
                // Una receta sin hijos trae una sola fila sin insumo ni sub-receta (LEFT JOIN).
                if (r["IdArticuloInsumo"] == DBNull.Value && r["IdRecetaSub"] == DBNull.Value)
                    continue;
                cur.Lineas.Add(new IxriZo.Core.Produccion.ImportacionRecetasPT.Linea(
                    esSub ? 0 : Convert.ToInt32(r["IdArticuloInsumo"]),
                    esSub ? Convert.ToInt32(r["IdRecetaSub"]) : 0,
                    esSub ? Convert.ToInt32(r["PtSub"]) : 0,
                    Convert.ToInt32(r["IdEtapa"]),
                    Convert.ToDecimal(r["Cantidad"]), Convert.ToDecimal(r["MermaPct"]),
                    r["ClaveL"]?.ToString() ?? "", r["NombreL"]?.ToString() ?? ""));
            }
        }

        // Each PT produces exactly one proposal, whether or not it has a recipe or components.
        var propuestas = pts.Select(kv =>
        {
            // A PT with no active recipe is classified with a null current recipe. It is not
            // skipped.
            IxriZo.Core.Produccion.ImportacionRecetasPT.Receta? vigente = recetas.TryGetValue(kv.Key, out var rec)
                ? new IxriZo.Core.Produccion.ImportacionRecetasPT.Receta(rec.IdReceta, rec.Version, rec.Nombre, rec.Rend, rec.Lineas)
                : null;
            return IxriZo.Core.Produccion.ImportacionRecetasPT.Clasificar(new IxriZo.Core.Produccion.ImportacionRecetasPT.Candidato(
                kv.Key, kv.Value.Clave, kv.Value.Nombre, kv.Value.Comps, vigente));
        })
        // Orden DETERMINISTA: nombre y luego clave, con la cultura actual.
        .OrderBy(p => p.Origen.Nombre, StringComparer.CurrentCulture)
        .ThenBy(p => p.Origen.Clave, StringComparer.CurrentCulture)
        .ToList();
        return new Lectura(propuestas, null);
    }

    /// <summary>Resultado por artículo de una importación: se alimenta de la respuesta REAL del guardado.</summary>
    public sealed record Resultado(int IdArticuloPT, bool Escribio, IxriZo.Core.Produccion.RecetaVersion.Accion? Accion, int Version, string Mensaje, bool Fallo);

    /// <summary>
    /// Aplica una propuesta creando una versión limpia por receta. Errores de
    /// negocio o excepciones NUNCA escapan: se devuelven en el resultado del
    /// artículo para que el lote continúe.
    /// </summary>
    public static Resultado Importar(IxriZo.Core.Produccion.ImportacionRecetasPT.Propuesta p)
    {
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew(nameof(Importar));
            // Each call opens its own connection and transaction, so one item's failure rolls back
            // only that item's write and the batch goes on.
            using var trx = cnn.BeginTransaction();
            try
            {
                var res = ImportarEnTx(cnn, trx, p);
                trx.Commit();
                return res;
            }
            catch
            {
                // A failing Rollback is swallowed so the original exception is the one rethrown
                // and classified below.
                try { trx.Rollback(); } catch { }
                throw;
            }
        }
        catch (Exception ex) when (ex is RecetasProduccionService.RecetaCambioException
                                      or RecetasProduccionService.RecetaInvalidaException)
        {
            // Recipe business errors are expected outcomes. They return their message directly and
            // are not recorded in the error log.
            return new Resultado(p.Origen.IdArticuloPT, false, null, 0, "No se importó: " + ex.Message, true);
        }
        catch (Exception ex) // DB/SQL/cancelación de commit/entrada inválida detectada por el guardado
        {
            // Any other exception is recorded, and its reference number is appended to the message
            // only when Registrar returns one.
            var folio = ErroresUi.Registrar("ImportacionRecetasPT.Importar", ex, $"IdArticuloPT={p.Origen.IdArticuloPT}");
            return new Resultado(p.Origen.IdArticuloPT, false, null, 0,
                "No se importó: " + ErroresUi.MotivoLegible(ex) + (string.IsNullOrEmpty(folio) ? "" : " (folio " + folio + ")"), true);
        }
    }

    /// <summary>
    /// Cuerpo transaccional de la importación sobre una conexión/transacción
    /// DADAS (el llamador es dueño del ciclo begin/commit/rollback). REUTILIZA
    /// <see cref="RecetasProduccionService.GuardarRecetaEnTx"/>.
    /// </summary>
    internal static Resultado ImportarEnTx(SqlConnection cnn, SqlTransaction trx, IxriZo.Core.Produccion.ImportacionRecetasPT.Propuesta p)
    {
        // A proposal that cannot be imported is returned with Fallo=false. It counts as skipped,
        // not failed, in the batch summary.
        if (!p.SePuedeImportar)
            return new Resultado(p.Origen.IdArticuloPT, false, null, 0, p.Explicacion, false);

        var cab = new RecetasProduccionService.RecetaCabecera
        {
            IdArticuloPT = p.Origen.IdArticuloPT,
            ClavePT = p.Origen.Clave,
            NombrePT = p.Origen.Nombre,
            Nombre = p.NombreReceta,
            RendimientoBase = p.Rendimiento,
            Activa = true
        };
        // Orden is reassigned as 0, 1, 2… in the order of p.Lineas, so the saved order follows the
        // proposal and not the source's Orden values.
        var orden = 0;
        foreach (var l in p.Lineas)
        {
            // A line counts as a sub-recipe when IdRecetaSub > 0. The field that does not apply is
            // forced to 0 so that only one of the two ids is ever set.
            var esSub = l.IdRecetaSub > 0;
            cab.Lineas.Add(new RecetasProduccionService.RecetaLinea
            {
                EsSubReceta = esSub,
                IdRecetaSub = esSub ? l.IdRecetaSub : 0,
                IdArticuloInsumo = esSub ? 0 : l.IdArticuloInsumo,
                Clave = l.Clave,
                Nombre = l.Nombre,
                Cantidad = l.Cantidad,
                MermaPct = l.MermaPct,
                IdEtapa = l.IdEtapa,
                Orden = orden++
            });
        }
        // El guardado se hace dentro de la transacción dada, tomando como origen
        // la receta vigente (0 si no hay).
        var guardado = RecetasProduccionService.GuardarRecetaEnTx(cnn, trx, cab,
            idVigenteEsperada: (int?)p.Origen.Vigente?.IdReceta ?? 0,
            notaBitacora: "Importada de la ficha del artículo («Importar recetas de productos terminados»).");
        // Only SinCambios counts as not written. Any other action, including a null one, is
        // reported as a write.
        var escribio = guardado.Accion != IxriZo.Core.Produccion.RecetaVersion.Accion.SinCambios;
        return new Resultado(p.Origen.IdArticuloPT, escribio, guardado.Accion, guardado.Version, guardado.Mensaje, false);
    }

    /// <summary>
    /// Registra en la bitácora el resumen del lote: recetas creadas, con versión
    /// nueva, sin cambios y fallidas.
    /// </summary>
    public static void RegistrarResumen(IReadOnlyCollection<Resultado> resultados)
    {
        // An empty batch writes no audit entry.
        if (resultados.Count == 0) return;
        var creadas = resultados.Count(r => r.Accion == IxriZo.Core.Produccion.RecetaVersion.Accion.Alta);
        var cambiadas = resultados.Count(r => r.Accion == IxriZo.Core.Produccion.RecetaVersion.Accion.NuevaVersion);
        var sinCambios = resultados.Count(r => r.Accion == IxriZo.Core.Produccion.RecetaVersion.Accion.SinCambios);
        // Failures are counted by Fallo and not by Accion, because failed results carry a null
        // Accion. For example, 3 created and 1 failed out of 4 gives 3/0/0/1 and severity Warning.
        var fallidas = resultados.Count(r => r.Fallo);
        AuditLogService.Log("Inventario", "RecetaProduccionImportacion",
            IxriZo.Core.Produccion.ImportacionRecetasPT.DetalleBitacora(creadas, cambiadas, sinCambios, fallidas),
            "RecetaProduccion",
            severidad: fallidas > 0 ? "Warning" : "Info", origen: nameof(ImportacionRecetasPTService));
    }
}
