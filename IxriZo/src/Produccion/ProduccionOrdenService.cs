using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Produccion;
using IxriZo.Inventario;
using IxriZo.Trazabilidad;
using IxriZo.Core.Inventario;   // TipoSalidaLote, MetodoCosteoHelper
using IxriZo.Core.Compras;      // MargenBase (márgenes a precio y sobre costo)
using IxriZo.Consultas;         // PrecioNetoSqlHelper (precio/IVA vigentes)
using IxriZo.Helpers;              // SqlConnectionFactory, AppLogger

namespace IxriZo.Produccion
{
    /// <summary>
    /// Órdenes de producción: alta con la explosión de la receta, aplicación contra
    /// inventario (consumo de insumos, entrada del producto terminado y de los
    /// subproductos, lotes y caducidad), paso del material a WIP, cancelación con
    /// reverso y reporte de costos y márgenes.
    /// </summary>
    public static class ProduccionOrdenService
    {
        /// <summary>Columnas internas que <see cref="ObtenerReporteProduccion"/>
        /// agrega para calcular margen y luego quita.</summary>
        private const string ColPrecioGuardado = "__PrecioGuardado";
        private const string ColIdArticuloPT = "__IdArticuloPT";

        /// <summary>Columna del precio base (sin impuestos) que agrega
        /// <see cref="AplicarPrecioYMargen"/>.</summary>
        internal const string ColPrecio = "Precio s/impuestos";

        /// <summary>Claves de configuración del almacén de proceso (WIP).</summary>
        public const string CfgWipHabilitado = "PROD_USAR_WIP";
        public const string CfgWipAlmacen = "PROD_ALMACEN_WIP";

        /// <summary>Sonda del esquema de producción: existen las tablas de órdenes y de recetas.</summary>
        internal static Helpers.ResultadoSonda SondearEsquema() =>
            Helpers.SondaEsquema.Preguntar(
                "ProduccionOrdenService",
                "SELECT CASE WHEN OBJECT_ID(N'dbo.OrdenesProduccion', N'U') IS NOT NULL " +
                "AND OBJECT_ID(N'dbo.RecetasProduccion', N'U') IS NOT NULL THEN 1 ELSE 0 END");

        public static bool EsquemaDisponible() => SondearEsquema().Disponible;

        // ----------------------------------------------------- modelo expuesto

        /// <summary>Detalle de una orden para el reporte estándar: encabezado con
        /// folio/estado/fechas/costos, insumos y los subproductos que generó.</summary>
        public sealed class OrdenDetalle
        {
            public int IdOrden { get; set; }
            public string Folio { get; set; } = "";
            public string ClavePT { get; set; } = "";
            public string NombrePT { get; set; } = "";
            public string Estado { get; set; } = "";
            public decimal CantidadPlaneada { get; set; }
            public decimal CantidadProducida { get; set; }
            public string AlmacenInsumos { get; set; } = "";
            public string AlmacenPT { get; set; } = "";
            public DateTime? FechaPlan { get; set; }
            public DateTime? FechaInicio { get; set; }
            public DateTime? FechaFin { get; set; }
            public string Fecha { get; set; } = "";
            public decimal CostoMaterial { get; set; }
            public decimal CostoManoObra { get; set; }
            public decimal CostoIndirecto { get; set; }
            public decimal CostoTotal { get; set; }
            public decimal CostoUnitarioPT { get; set; }
            public decimal ValorSubproductos { get; set; }
            public string Observaciones { get; set; } = "";
            public DataTable Insumos { get; set; } = new DataTable();
            public string Elaboro { get; set; } = "";
            public DataTable Subproductos { get; set; } = new DataTable();

            public bool Aplicada => string.Equals(Estado, "Terminada", StringComparison.OrdinalIgnoreCase);
            public bool Cancelada => string.Equals(Estado, "Cancelada", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Datos del detalle de una orden: encabezado, insumos y subproductos.</summary>
        public static OrdenDetalle ObtenerDetalle(int idOrden)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            return ObtenerDetalle(cnn, null, idOrden);
        }

        public static OrdenDetalle ObtenerDetalle(SqlConnection cnn, SqlTransaction? trx, int idOrden)
        {
            var d = new OrdenDetalle { IdOrden = idOrden };
            int idAlmIns, idAlmPT;
            using (var cmd = new SqlCommand(@"
                SELECT o.Folio, o.Estado, ISNULL(o.CantidadPlaneada,0) AS Planeado, ISNULL(o.CantidadProducida,0) AS Prod,
                       o.IdAlmacenInsumos, o.IdAlmacenPT, o.FechaPlan, o.FechaInicio, o.FechaFin,
                       ISNULL(o.CostoMaterialReal,0) AS Mat, ISNULL(o.CostoMOReal,0) AS MO,
                       ISNULL(o.CostoIndirectoReal,0) AS Ind, ISNULL(o.CostoTotalReal,0) AS Tot,
                       ISNULL(o.Observaciones,'') AS Obs,
                       ISNULL(a.Clave,'') AS ClavePT, ISNULL(NULLIF(a.Nombre,''),ISNULL(a.Descripcion,'')) AS NombrePT,
                       ISNULL(NULLIF(LTRIM(RTRIM(u.Nombre)),''), ISNULL(u.Usuario,'')) AS Elaboro
                FROM dbo.OrdenesProduccion o
                LEFT JOIN dbo.Articulos a ON a.IdArticulo = o.IdArticuloPT
                LEFT JOIN dbo.Usuarios u ON u.IdUsuario = o.IdUsuario
                WHERE o.IdOrden = @id", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@id", idOrden);
                using var rd = cmd.ExecuteReader();
                if (!rd.Read()) throw new InvalidOperationException("La orden no existe.");
                d.Folio = rd["Folio"]?.ToString() ?? "";
                d.Estado = rd["Estado"]?.ToString() ?? "";
                d.CantidadPlaneada = Convert.ToDecimal(rd["Planeado"]);
                d.CantidadProducida = Convert.ToDecimal(rd["Prod"]);
                idAlmIns = Convert.ToInt32(rd["IdAlmacenInsumos"]);
                idAlmPT = Convert.ToInt32(rd["IdAlmacenPT"]);
                d.FechaPlan = rd["FechaPlan"] != DBNull.Value ? (DateTime?)Convert.ToDateTime(rd["FechaPlan"]) : null;
                d.FechaInicio = rd["FechaInicio"] != DBNull.Value ? (DateTime?)Convert.ToDateTime(rd["FechaInicio"]) : null;
                d.FechaFin = rd["FechaFin"] != DBNull.Value ? (DateTime?)Convert.ToDateTime(rd["FechaFin"]) : null;
                d.Fecha = d.FechaPlan?.ToString("dd/MM/yyyy HH:mm") ?? "";
                d.CostoMaterial = Convert.ToDecimal(rd["Mat"]);
                d.CostoManoObra = Convert.ToDecimal(rd["MO"]);
                d.CostoIndirecto = Convert.ToDecimal(rd["Ind"]);
                d.CostoTotal = Convert.ToDecimal(rd["Tot"]);
                d.Observaciones = rd["Obs"]?.ToString() ?? "";
                d.ClavePT = rd["ClavePT"]?.ToString() ?? "";
                d.NombrePT = rd["NombrePT"]?.ToString() ?? "";
                d.Elaboro = rd["Elaboro"]?.ToString() ?? "";
            }
            try
            {
                // Warehouse names are only for display; any failure falls back to showing the id.
                var mapAlmacenes = System.Linq.Enumerable.ToDictionary(Inventario.InventarioService.ObtenerAlmacenes(), x => x.IdAlmacen, x => x.Clave + " · " + x.Descripcion);
                d.AlmacenInsumos = mapAlmacenes.TryGetValue(idAlmIns, out var clve1) ? clve1 : $"ID {idAlmIns}";
                d.AlmacenPT = mapAlmacenes.TryGetValue(idAlmPT, out var clve2) ? clve2 : $"ID {idAlmPT}";
            }
            catch { d.AlmacenInsumos = $"ID {idAlmIns}"; d.AlmacenPT = $"ID {idAlmPT}"; }
            using (var cmd = new SqlCommand(@"
                SELECT ISNULL(a.Clave,'') AS Clave,
                       ISNULL(NULLIF(a.Nombre,''),ISNULL(a.Descripcion,'')) AS Insumo,
                       ISNULL(i.CantidadPlaneada,0)  AS [Cantidad a ocupar],
                       ISNULL(i.CantidadConsumida,0) AS Consumido,
                       ISNULL(i.CostoUnitario,0)     AS [Costo unitario],
                       ISNULL(i.CostoTotal,0)        AS [Costo total]
                FROM dbo.OrdenProduccionInsumos i
                LEFT JOIN dbo.Articulos a ON a.IdArticulo = i.IdArticuloInsumo
                WHERE i.IdOrden = @id
                ORDER BY a.Clave", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@id", idOrden);
                new SqlDataAdapter(cmd).Fill(d.Insumos);
            }
            using (var cmd = new SqlCommand(@"
                SELECT ISNULL(r.Tipo, N'PT') AS Tipo,
                       ISNULL(a.Clave,'') AS Clave,
                       ISNULL(NULLIF(a.Nombre,''),ISNULL(a.Descripcion,'')) AS Articulo,
                       ISNULL(r.Cantidad,0) AS Cantidad,
                       ISNULL(r.CostoUnitario,0) AS CostoUnitario
                FROM dbo.OrdenProduccionResultados r
                LEFT JOIN dbo.Articulos a ON a.IdArticulo = r.IdArticulo
                WHERE r.IdOrden = @id
                ORDER BY CASE WHEN ISNULL(r.Tipo, N'PT') = N'PT' THEN 0 ELSE 1 END, a.Clave", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@id", idOrden);
                var t = new DataTable();
                new SqlDataAdapter(cmd).Fill(t);
                d.Subproductos.Columns.Add("Clave", typeof(string));
                d.Subproductos.Columns.Add("Artículo", typeof(string));
                d.Subproductos.Columns.Add("Cantidad", typeof(decimal));
                d.Subproductos.Columns.Add("Costo unitario", typeof(decimal));
                foreach (DataRow row in t.Rows)
                {
                    var cant = Convert.ToDecimal(row["Cantidad"]);
                    var cu = Convert.ToDecimal(row["CostoUnitario"]);
                    // The PT row only supplies the unit cost. The other rows are listed as
                    // by-products and their value is summed per row at 2 decimals.
                    if (string.Equals(row["Tipo"]?.ToString(), "PT", StringComparison.OrdinalIgnoreCase))
                        d.CostoUnitarioPT = cu;
                    else
                    {
                        d.Subproductos.Rows.Add(row["Clave"]?.ToString() ?? "", row["Articulo"]?.ToString() ?? "", cant, cu);
                        d.ValorSubproductos += decimal.Round(cant * cu, 2, MidpointRounding.AwayFromZero);
                    }
                }
            }
            return d;
        }

        /// <summary>Reporte de órdenes terminadas en un rango de fechas (fecha de cierre):
        /// planeado vs producido, merma, costos, la variación del costo estándar contra el
        /// real, precio vigente del PT y márgenes. Sin <paramref name="verCostos"/> se
        /// quitan las columnas de costo y margen.</summary>
        public static DataTable ObtenerReporteProduccion(
            DateTime desde, DateTime hasta, string candadoTienda = "", bool verCostos = true)
        {
            var dt = new DataTable();
            using var cnn = SqlConnectionFactory.OpenNew();

            // Precio vigente del PT en la misma sentencia, con la lista de la tienda.
            var listaPrecio = Consultas.PrecioNetoSqlHelper.Construir(
                cnn, Program.IdTienda, "a", "IdArticulo", "PrecioVenta").IdLista;
            var exprPrecio = Precios.PrecioVigenteSql.ConListaForzada(cnn, "a", listaPrecio, null, Program.IdTienda);
            var fromPrecio = "\nOUTER APPLY (SELECT CAST(" + exprPrecio + " AS DECIMAL(18,4)) AS Precio) prPT";

            bool colCostoEst = ColLen(cnn, "OrdenesProduccion", "CostoEstandar");
            string sqlCostoEst = colCostoEst ? "ISNULL(o.CostoEstandar,0)" : "0";
            using var cmd = new SqlCommand($@"
SELECT o.Folio,
       ISNULL(a.Clave,'')                                  AS [Clave PT],
       ISNULL(NULLIF(a.Nombre,''),ISNULL(a.Descripcion,'')) AS Producto,
       o.CantidadPlaneada                                  AS Planeada,
       o.CantidadProducida                                 AS Producida,
       CASE WHEN o.CantidadPlaneada > 0
            THEN CONVERT(decimal(18,2), (o.CantidadPlaneada - o.CantidadProducida)/o.CantidadPlaneada*100)
            ELSE 0 END                                     AS [% Merma],
       ISNULL(o.CostoMaterialReal,0)                       AS [Costo material],
       {sqlCostoEst}                                       AS [Costo estándar],
       {sqlCostoEst} - ISNULL(o.CostoMaterialReal,0)       AS [Var. material],
       ISNULL(o.CostoMOReal,0)                             AS [Mano de obra],
       ISNULL(o.CostoIndirectoReal,0)                      AS Indirectos,
       ISNULL(o.CostoTotalReal,0)                          AS [Costo total],
       CASE WHEN o.CantidadProducida > 0
            THEN CONVERT(decimal(18,4), ISNULL(o.CostoTotalReal,0)/o.CantidadProducida)
            ELSE 0 END                                     AS [Costo unitario],
       prPT.Precio                                         AS [{ColPrecioGuardado}],
       o.IdArticuloPT                                      AS [{ColIdArticuloPT}],
       o.FechaFin                                          AS [Fecha]
FROM dbo.OrdenesProduccion o
LEFT JOIN dbo.Articulos a ON a.IdArticulo = o.IdArticuloPT{fromPrecio}
WHERE {ProduccionPeriodoSql.TerminadasEnPeriodo("o")}{candadoTienda}
ORDER BY o.FechaFin DESC", cnn);
            ProduccionPeriodoSql.Parametros(cmd, desde, hasta);

            new SqlDataAdapter(cmd).Fill(dt);

            // Precio guardado → precio base + márgenes a precio y sobre costo.
            // El costo unitario del PT viene de la orden.
            AplicarPrecioYMargen(cnn, dt);
            // Cost and margin columns are dropped after the margins are computed, since the
            // margins need them.
            if (!verCostos)
                foreach (var c in new[] { "Costo material", "Costo estándar", "Var. material",
                    "Mano de obra", "Indirectos", "Costo total", "Costo unitario",
                    MargenBase.Rotulo(BaseMargen.SobreVenta), MargenBase.Rotulo(BaseMargen.SobreCosto) })
                    if (dt.Columns.Contains(c))
                        dt.Columns.Remove(c);
            return dt;
        }

        /// <summary>Reconstruye el precio base a partir del precio guardado (con o sin
        /// impuestos, según el artículo) y calcula los márgenes a precio y sobre costo.
        /// Los datos fiscales de todos los artículos se leen en una sola consulta.</summary>
        internal static void AplicarPrecioYMargen(SqlConnection cnn, DataTable dt)
        {
            // Runs only when both helper columns are present. Both are removed at the end, so a
            // second call does nothing.
            if (!dt.Columns.Contains(ColPrecioGuardado) || !dt.Columns.Contains(ColIdArticuloPT)) return;

            // Fiscal de todos los artículos en una consulta.
            var ids = dt.AsEnumerable()
                .Where(r => r[ColIdArticuloPT] != DBNull.Value)
                .Select(r => Convert.ToInt32(r[ColIdArticuloPT]))
                .Distinct().ToList();

            var fisc = ids.Count > 0
                ? PrecioNetoSqlHelper.ObtenerFiscalArticulosDetalle(cnn, ids)
                : new Dictionary<int, (decimal Iva, decimal Ieps1, decimal Ieps2, bool IncluirImp)>();

            string rb = MargenBase.Rotulo(BaseMargen.SobreVenta);
            string rc = MargenBase.Rotulo(BaseMargen.SobreCosto);

            // El precio y los márgenes van junto al costo unitario (o al final si no está).
            var colCostoUnit = dt.Columns["Costo unitario"];
            // Without a unit cost column the new columns go at the end.
            int posCosto = colCostoUnit == null ? dt.Columns.Count : colCostoUnit.Ordinal + 1;
            var colPrecio = new DataColumn(ColPrecio, typeof(decimal)) { AllowDBNull = true };
            var colM1 = new DataColumn(rb, typeof(decimal)) { AllowDBNull = true };
            var colM2 = new DataColumn(rc, typeof(decimal)) { AllowDBNull = true };
            dt.Columns.Add(colPrecio);
            colPrecio.SetOrdinal(posCosto);
            // La base de margen preferida queda junto al precio.
            bool primeroPreferido =
                IxriZo.Articulos.MetodoUtilidadConfig.ParaReporte(BaseMargen.SobreVenta) == BaseMargen.SobreCosto;
            // Whichever margin basis is configured as preferred goes right after the price.
            dt.Columns.Add(primeroPreferido ? (DataColumn)colM2 : colM1);
            (primeroPreferido ? colM2 : colM1).SetOrdinal(posCosto + 1);
            dt.Columns.Add(primeroPreferido ? (DataColumn)colM1 : colM2);
            (primeroPreferido ? colM1 : colM2).SetOrdinal(posCosto + 2);

            foreach (DataRow row in dt.Rows)
            {
                if (row[ColPrecioGuardado] == DBNull.Value || row[ColIdArticuloPT] == DBNull.Value) continue;

                var guardado = Convert.ToDecimal(row[ColPrecioGuardado]);
                // Rows with no positive stored price get no price or margins.
                if (guardado <= 0) continue;

                var (iva, ieps1, ieps2, incluirImp) = fisc.TryGetValue(Convert.ToInt32(row[ColIdArticuloPT]), out var f)
                    ? f : (0m, 0m, 0m, false);
                // The stored price may include taxes depending on the article. Margins use the
                // untaxed base rounded to 2 decimals.
                var precioBase = decimal.Round(
                    Articulos.PrecioGuardado.BaseDeLoGuardado(guardado, incluirImp, iva, ieps1, ieps2),
                    2, MidpointRounding.AwayFromZero);
                row[colPrecio] = precioBase;

                decimal producida = row["Producida"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Producida"]);
                // No production means no meaningful unit cost, so the price is shown without
                // margins.
                if (producida <= 0) continue;
                decimal costoUnit = row["Costo unitario"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Costo unitario"]);
                // Los márgenes se calculan sobre el precio BASE.
                var margenBase = MargenBase.Porcentaje(precioBase, costoUnit, BaseMargen.SobreVenta);
                var margenCosto = MargenBase.Porcentaje(precioBase, costoUnit, BaseMargen.SobreCosto);
                row[colM1] = margenBase.HasValue ? (object)decimal.Round(margenBase.Value, 2, MidpointRounding.AwayFromZero) : DBNull.Value;
                row[colM2] = margenCosto.HasValue ? (object)decimal.Round(margenCosto.Value, 2, MidpointRounding.AwayFromZero) : DBNull.Value;
            }

            // Las auxiliares ya cumplieron.
            dt.Columns.Remove(ColPrecioGuardado);
            dt.Columns.Remove(ColIdArticuloPT);
        }

        /// <summary>¿Existe la columna en la tabla? (para las migraciones opcionales).
        /// Falso si la consulta falla.</summary>
        private static bool ColLen(SqlConnection cnn, string tabla, string columna)
        {
            try { return EsquemaSabido.Columna(cnn, null, tabla, columna); }
            catch { return false; }
        }

        // ----------------------------------------------------------- requeridos

        /// <summary>
        /// Insumos totales que necesita producir la cantidad planeada según un árbol ya
        /// armado, con la explosión de la receta de cada insumo. Útil para
        /// previsualizar la explosión antes de crear la orden.
        /// </summary>
        public static IReadOnlyList<InsumoRequerido> RequeridosDeLaOrden(RecetaNodo arbol, decimal cantidad)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            return RequeridosDeLaOrden(cnn, null, arbol, cantidad);
        }

        public static IReadOnlyList<InsumoRequerido> RequeridosDeLaOrden(SqlConnection cnn, SqlTransaction? trx, RecetaNodo arbol, decimal cantidad)
        {
            var planos = ProduccionCalculo.ExplotarArbol(arbol, cantidad);

            // Un insumo con receta propia se sustituye por sus consumos; se acumula
            // por artículo.
            var acc = new Dictionary<int, decimal>();
            // Merges duplicate articles across branches. Example: 2 kg from one sub-recipe and 3
            // kg from another give 5 kg.
            void Agrega(int idArticulo, decimal cant)
            { acc[idArticulo] = acc.TryGetValue(idArticulo, out var x) ? x + cant : cant; }

            foreach (var p in planos)
            {
                var exp = Inventario.InventarioService.PlanearExplosionReceta(
                    cnn, trx, p.IdArticulo, p.CantidadRequerida);
                // An input with its own recipe is replaced by that recipe's consumptions, one
                // level down. An explosion with no consumptions keeps the input itself.
                if (exp.Exploto && exp.Consumos.Count > 0)
                {
                    foreach (var c in exp.Consumos) Agrega(c.IdArticulo, c.Cantidad);
                    continue;
                }
                Agrega(p.IdArticulo, p.CantidadRequerida);
            }

            // Orden por artículo (ascendente).
            var lista = acc.Select(kv => new InsumoRequerido(kv.Key, kv.Value)).ToList();
            lista.Sort((x, y) => x.IdArticulo.CompareTo(y.IdArticulo));
            return lista;
        }

        // ------------------------------------------------------------- crear

        public sealed class OrdenCreada { public int IdOrden { get; set; } public string Folio { get; set; } = ""; public int Insumos { get; set; } }

        /// <summary>Crea una orden planeada explotando la receta activa del producto
        /// terminado. La explosión se hace antes de abrir la transacción.</summary>
        public static OrdenCreada CrearOrden(int idArticuloPT, decimal cantidadPlaneada,
            int idAlmacenInsumos, int idAlmacenPT, int? idTienda, int idUsuario)
        {
            if (idArticuloPT <= 0) throw new InvalidOperationException("Seleccione el producto terminado.");
            if (cantidadPlaneada <= 0) throw new InvalidOperationException("La cantidad a producir debe ser mayor que cero.");
            if (idAlmacenInsumos <= 0) throw new InvalidOperationException("Seleccione el almacén de insumos.");
            if (idAlmacenPT <= 0) throw new InvalidOperationException("Seleccione el almacén de producto terminado.");

            // Explosion and recipe reads run on their own connections before the write transaction
            // opens, keeping the transaction short.
            var arbol = RecetasProduccionService.ObtenerArbolActivo(idArticuloPT)
                ?? throw new InvalidOperationException("El producto terminado no tiene una receta activa. Cree su receta/escandallo primero.");
            var requeridos = RequeridosDeLaOrden(arbol, cantidadPlaneada);
            if (requeridos.Count == 0)
                throw new InvalidOperationException("La receta activa no produce insumos (revise sus renglones).");

            int idReceta = RecetasProduccionService.ObtenerIdRecetaActiva(idArticuloPT);
            int caja = Configuracion.ContextoCaja.IdCajaRequerida;

            using var cnn = SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();
            try
            {
                var creada = CrearOrdenEnTx(cnn, trx, idArticuloPT, cantidadPlaneada, idAlmacenInsumos, idAlmacenPT, idTienda, idUsuario, caja, idReceta, requeridos, null);
                trx.Commit();
                return creada;
            }
            catch { try { trx.Rollback(); } catch {} throw; }
        }

        /// <summary>Alta de una orden dentro de una transacción ya abierta. <paramref name="requeridos"/>
        /// son los insumos explotados por el llamador; <paramref name="idDocumentoProduccion"/>,
        /// la cabecera a la que pertenece (null en una orden suelta).</summary>
        internal static OrdenCreada CrearOrdenEnTx(
            SqlConnection cnn, SqlTransaction trx, int idArticuloPT, decimal cantidadPlaneada,
            int idAlmacenInsumos, int idAlmacenPT, int? idTienda, int idUsuario, int idCaja,
            int idReceta, IReadOnlyList<InsumoRequerido> requeridos, int? idDocumentoProduccion)
        {
            if (idArticuloPT <= 0) throw new InvalidOperationException("Seleccione el producto terminado.");
            if (cantidadPlaneada <= 0) throw new InvalidOperationException("La cantidad a producir debe ser mayor que cero.");
            if (idAlmacenInsumos <= 0) throw new InvalidOperationException("Seleccione el almacén de insumos.");
            if (idAlmacenPT <= 0) throw new InvalidOperationException("Seleccione el almacén de producto terminado.");
            if (requeridos == null || requeridos.Count == 0) throw new InvalidOperationException("La orden no tiene insumos que consumir.");
            {

                // The folio is generated inside the transaction, so a rollback happens together
                // with the inserted order.
                var folio = GenerarFolioOrden(cnn, trx, idCaja); // consecutivo con prefijo por caja
                int idOrden;
                using (var cmd = new SqlCommand(@"
                    INSERT INTO dbo.OrdenesProduccion
                        (Folio, IdArticuloPT, IdReceta, CantidadPlaneada, CantidadProducida,
                         IdAlmacenInsumos, IdAlmacenPT, IdTienda, Estado, FechaPlan, IdUsuario)
                    OUTPUT INSERTED.IdOrden
                    VALUES (@folio, @pt, @rec, @plan, 0, @almIns, @almPT, @tienda, N'Planeada', " + IxriZo.Configuracion.HorarioSistema.SqlAhora() + ", @usr)", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@folio", folio);
                    cmd.Parameters.AddWithValue("@pt", idArticuloPT);
                    cmd.Parameters.AddWithValue("@rec", idReceta > 0 ? idReceta : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@plan", cantidadPlaneada);
                    cmd.Parameters.AddWithValue("@almIns", idAlmacenInsumos);
                    cmd.Parameters.AddWithValue("@almPT", idAlmacenPT);
                    cmd.Parameters.AddWithValue("@tienda", idTienda.HasValue && idTienda.Value > 0 ? idTienda.Value : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@usr", idUsuario > 0 ? idUsuario : (object)DBNull.Value);
                    idOrden = Convert.ToInt32(cmd.ExecuteScalar());
                }

                // Detalle de insumos + costo estándar, en la misma transacción.
                // Cada renglón se guarda con su artículo, cantidad explotada y costo vigente.
                decimal costoStd = 0m;
                foreach (var rq in requeridos)
                {
                    // The planned quantity is stored to 4 decimals, and the standard cost is built
                    // from that same rounded quantity.
                    var cant = decimal.Round(rq.CantidadRequerida, 4, MidpointRounding.AwayFromZero);
                    var costo = LeerCostoInsumo(cnn, trx, rq.IdArticulo, idAlmacenInsumos);
                    costoStd += cant * costo;
                    using var cmd = new SqlCommand(@"
                        INSERT INTO dbo.OrdenProduccionInsumos
                            (IdOrden, IdArticuloInsumo, CantidadPlaneada, CantidadConsumida, CostoUnitario, CostoTotal)
                        VALUES (@ord, @ins, @plan, 0, @cu, 0)", cnn, trx);
                    cmd.Parameters.AddWithValue("@ord", idOrden);
                    cmd.Parameters.AddWithValue("@ins", rq.IdArticulo);
                    cmd.Parameters.AddWithValue("@plan", cant);
                    cmd.Parameters.AddWithValue("@cu", costo);
                    cmd.ExecuteNonQuery();
                }

                // Sembrar la etapa en cada insumo cruzando su renglón original de la
                // receta (mismo artículo).
                if (idReceta > 0 && ColumnaExiste(cnn, trx, "OrdenProduccionInsumos", "IdEtapa") && ColumnaExiste(cnn, trx, "RecetaProduccionDetalle", "IdEtapa"))
                {
                    using var cmdE = new SqlCommand(@"
                        UPDATE i SET i.IdEtapa = d.IdEtapa
                        FROM dbo.OrdenProduccionInsumos i
                        CROSS APPLY (
                            SELECT TOP 1 rd.IdEtapa FROM dbo.RecetaProduccionDetalle rd
                            WHERE rd.IdReceta = @r AND rd.IdArticuloInsumo = i.IdArticuloInsumo AND rd.IdEtapa IS NOT NULL
                            ORDER BY rd.Orden, rd.IdDetalle
                        ) d
                        WHERE i.IdOrden = @ord;", cnn, trx);
                    cmdE.Parameters.AddWithValue("@r", idReceta);
                    cmdE.Parameters.AddWithValue("@ord", idOrden);
                    cmdE.ExecuteNonQuery();
                }

                // Costo estándar de material de la orden (explosión × costo vigente).
                if (ColumnaExiste(cnn, trx, "OrdenesProduccion", "CostoEstandar"))
                {
                    using var cmdStd = new SqlCommand("UPDATE dbo.OrdenesProduccion SET CostoEstandar=@ce WHERE IdOrden=@id", cnn, trx);
                    cmdStd.Parameters.AddWithValue("@ce", decimal.Round(costoStd, 4, MidpointRounding.AwayFromZero));
                    cmdStd.Parameters.AddWithValue("@id", idOrden);
                    cmdStd.ExecuteNonQuery();
                }

                // Caja que se le asignó a esta orden, para mostrarla en la lista de órdenes.
                if (ColumnaExiste(cnn, trx, "OrdenesProduccion", "IdCaja"))
                {
                    using var cmdCaja = new SqlCommand("UPDATE dbo.OrdenesProduccion SET IdCaja=@c WHERE IdOrden=@id", cnn, trx);
                    cmdCaja.Parameters.AddWithValue("@c", idCaja);
                    cmdCaja.Parameters.AddWithValue("@id", idOrden);
                    cmdCaja.ExecuteNonQuery();
                }

                // Orders inside a document require the migrated column and throw without it.
                // Standalone orders instead get a copy of the recipe's routing.
                if (idDocumentoProduccion.HasValue)
                {
                    if (!ColumnaExiste(cnn, trx, "OrdenesProduccion", "IdDocumentoProduccion"))
                        throw new InvalidOperationException("Esta base todavía no tiene la columna del documento de producción en las órdenes: aplique las migraciones (Administración → Verificar y reparar tablas) y vuelva a intentarlo.");
                    using var cmdDoc = new SqlCommand("UPDATE dbo.OrdenesProduccion SET IdDocumentoProduccion=@d WHERE IdOrden=@id", cnn, trx);
                    cmdDoc.Parameters.AddWithValue("@d", idDocumentoProduccion.Value);
                    cmdDoc.Parameters.AddWithValue("@id", idOrden);
                    cmdDoc.ExecuteNonQuery();
                }
                else
                {
                    // Orden suelta: arranca con la ruta (tiempos estándar) que la
                    // receta vigente trae hoy como plantilla. La ruta es propiedad
                    // de la orden: editarla o borrarla no toca la receta.
                    CopiarOperacionesRuta(cnn, trx, idOrden, idArticuloPT);
                }
                return new OrdenCreada { IdOrden = idOrden, Folio = folio, Insumos = requeridos.Count };
            }
        }

        /// <summary>Copia las operaciones de la receta activa del artículo a la orden,
        /// para el tablero de la ruta. Solo si existen las tablas; falla en silencio
        /// (no bloquea crear).</summary>
        private static void CopiarOperacionesRuta(SqlConnection cnn, SqlTransaction trx, int idOrden, int idArticuloPT)
        {
            // Si se llamara sobre una orden que ya tiene operaciones, las duplicaría:
            // el único llamador (CrearOrdenEnTx) corre justo después de crear la orden.
            try
            {
                if (!(ObjetoExiste(cnn, trx, "OrdenProduccionOperaciones") && ObjetoExiste(cnn, trx, "RecetaOperaciones")))
                    return;

                // receta vigente: la última versión activa del artículo.
                int idReceta;
                // This picks the highest active version, which may differ from the idReceta stored
                // on the order.
                using (var curR = new SqlCommand("SELECT TOP 1 IdReceta FROM dbo.RecetasProduccion WHERE IdArticuloPT=@pt AND ISNULL(Activa,1)=1 ORDER BY Version DESC, IdReceta DESC", cnn, trx))
                {
                    curR.Parameters.AddWithValue("@pt", idArticuloPT);
                    var recObj = curR.ExecuteScalar();
                    if (recObj == null || recObj == DBNull.Value) return;
                    idReceta = Convert.ToInt32(recObj);
                }

                using var cur = new SqlCommand(@"
                    INSERT INTO dbo.OrdenProduccionOperaciones (IdOrden, Secuencia, Nombre, IdCentroTrabajo, TiempoEstandarMin, IdEtapa, Estado)
                    SELECT @ord, Secuencia, ISNULL(Nombre,''), IdCentroTrabajo, ISNULL(TiempoEstandarMin,0), IdEtapa, N'Pendiente'
                    FROM dbo.RecetaOperaciones
                    WHERE IdReceta=@r AND ISNULL(Activo,1)=1
                    ORDER BY Secuencia, IdOperacion", cnn, trx);
                cur.Parameters.AddWithValue("@ord", idOrden);
                cur.Parameters.AddWithValue("@r", idReceta);
                cur.ExecuteNonQuery();
            }
            catch (Exception ex) { Helpers.AppLogger.Debug("[ProduccionOrden] CopiarOperacionesRuta: " + ex.Message); }
        }

        private static bool ObjetoExiste(SqlConnection cnn, SqlTransaction? trx, string tabla)
            => EsquemaSabido.Tabla(cnn, trx, tabla);

        // ------------------------------------------------------------ aplicar (simple)

        /// <summary>Resultado de aplicar una orden: costos reales, costo estándar de
        /// material, variaciones, valor de subproductos y avisos de lotes.</summary>
        public sealed class ResultadoAplicacion
        {
            public int IdOrden { get; set; }
            public string Folio { get; set; } = "";
            public decimal CantidadProducida { get; set; }
            public decimal CostoMaterial { get; set; }
            public decimal CostoManoObra { get; set; }
            public decimal CostoIndirecto { get; set; }
            public decimal CostoTotal { get; set; }
            public decimal CostoUnitario { get; set; }
            public decimal CostoEstandarMaterial { get; set; }
            public decimal VariacionMaterial { get; set; }
            public decimal VariacionMO { get; set; }
            public decimal ValorSubproductos { get; set; }
            public int Insumos { get; set; }
            public List<string> AvisosLotes { get; set; } = new();

            /// <summary>Mensaje no vacío si el registro de la póliza contable falló
            /// (la orden ya quedó aplicada). Vacío = póliza registrada o sin aviso.
            /// La UI lo muestra aparte del éxito.</summary>
            public string AvisoPoliza { get; set; } = "";
            /// <summary>Cantidad de cada insumo que se tomó de lotes caducados,
            /// por artículo.</summary>
            public IReadOnlyDictionary<int, decimal> TomadoDeCaducados { get; set; } = new Dictionary<int, decimal>();
        }

        /// <summary>
        /// Registro contable de la póliza de una orden recién aplicada. Si falla, el
        /// detalle técnico va a la bitácora y al usuario se le da el folio de incidente
        /// y el motivo legible; la orden sigue aplicada.
        /// </summary>
        internal static string PolizaTrasAplicar(int idOrden, string folio,
            IxriZo.Core.Produccion.CostoProduccion costo, decimal valorSubproductos)
        {
            try
            {
                var idPoliza = ProduccionContabilidadService.RegistrarPoliza(
                    idOrden, folio, costo, valorSubproductos, out var avisoPolizaDet);
                // Empty means the voucher was registered, or there was no detail to report. A
                // message is returned only when no voucher id came back and a reason was given.
                return idPoliza == null && !string.IsNullOrWhiteSpace(avisoPolizaDet)
                    ? avisoPolizaDet : "";
            }
            catch (Exception exPol)
            {
                var codigoPol = IxriZo.Diagnostico.ErroresUi.Registrar(
                    "ProduccionOrdenService.PolizaTrasAplicar", exPol,
                    $"IdOrden={idOrden} Folio={folio}: la orden se aplicó y su póliza no");
                return $"No se pudo registrar la póliza contable de la orden {folio} " +
                    $"(folio de incidente {codigoPol}). " +
                    IxriZo.Diagnostico.ErroresUi.MotivoLegible(exPol);
            }
        }

        /// <summary>Concepto del kardex de una orden, con el documento de producción
        /// al que pertenece si lo hay.</summary>
        private static string ObservacionKardex(string prefijo, string folio, string? folioDocumento, string detalle) =>
            string.IsNullOrWhiteSpace(folioDocumento)
                ? $"{prefijo} {folio} ({detalle})"
                : $"{prefijo} {folio} · documento {folioDocumento!.Trim()} ({detalle})";

        /// <summary>
        /// Aplica una orden en su propia transacción (<see cref="AplicarOrdenEnTx"/>) y,
        /// tras el commit, registra la póliza contable en una transacción aparte.
        /// </summary>
        /// <param name="cantidadProducida">Cantidad realmente producida (puede
        /// diferir de la planeada).</param>
        /// <param name="caducidadPTManual">Caducidad del lote del producto terminado
        /// capturada por el usuario; si viene null se calcula de sus días de vida.</param>
        /// <param name="caducadosAutorizados">Por artículo, el lote caducado y la cantidad
        /// que se autorizó tomar de él.</param>
        public static ResultadoAplicacion AplicarOrden(int idOrden, decimal cantidadProducida, int idUsuario,
            DateTime? caducidadPTManual = null,
            IReadOnlyDictionary<int, (int IdLote, decimal Cantidad)>? caducadosAutorizados = null)
        {
            if (idOrden <= 0) throw new InvalidOperationException("Orden inválida.");
            if (cantidadProducida <= 0) throw new InvalidOperationException("La cantidad producida debe ser mayor que cero.");

            using var cnn = SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();
            try
            {
                var (res, costo) = AplicarOrdenEnTx(cnn, trx, idOrden, cantidadProducida, idUsuario,
                    caducidadPTManual, caducadosAutorizados);
                trx.Commit();
                // Póliza en su propia transacción tras el commit de inventario.
                res.AvisoPoliza = PolizaTrasAplicar(idOrden, res.Folio, costo, res.ValorSubproductos);
                return res;
            }
            catch { try { trx.Rollback(); } catch {} throw; }
        }

        /// <summary>
        /// Cuerpo en-tx de la aplicación: consume los insumos (real capturado o planeado
        /// escalado a lo producido) a su costo vigente, desde el WIP si el material ya
        /// se liberó a proceso (con excedente y sobrante contra el almacén de insumos),
        /// da entrada al producto terminado y a los subproductos, guarda costos reales
        /// y marca la orden como Terminada; al final, la trazabilidad por lotes.
        /// </summary>
        public static (ResultadoAplicacion, CostoProduccion) AplicarOrdenEnTx(
            SqlConnection cnn, SqlTransaction trx, int idOrden, decimal cantidadProducida, int idUsuario,
            DateTime? caducidadPTManual = null,
            IReadOnlyDictionary<int, (int IdLote, decimal Cantidad)>? caducadosAutorizados = null,
            string? folioDocumento = null)
        {
            if (idOrden <= 0) throw new InvalidOperationException("Orden inválida.");
            if (cantidadProducida <= 0) throw new InvalidOperationException("La cantidad producida debe ser mayor que cero.");

            int idPT, idAlmIns, idAlmPT;
            decimal cantPlaneada;
            string folio, estado;
            // UPDLOCK on the header row serialises concurrent apply, cancel and state changes on
            // the same order. Without it, two sessions could both see Planeada and consume twice.
            using (var cmd = new SqlCommand(@"
                    SELECT IdArticuloPT, IdAlmacenInsumos, IdAlmacenPT, CantidadPlaneada, Folio, Estado
                    FROM dbo.OrdenesProduccion WITH (UPDLOCK, ROWLOCK)
                    WHERE IdOrden = @id", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@id", idOrden);
                using var rd = cmd.ExecuteReader();
                if (!rd.Read()) throw new InvalidOperationException("La orden no existe.");
                idPT = Convert.ToInt32(rd["IdArticuloPT"]);
                idAlmIns = Convert.ToInt32(rd["IdAlmacenInsumos"]);
                idAlmPT = Convert.ToInt32(rd["IdAlmacenPT"]);
                cantPlaneada = Convert.ToDecimal(rd["CantidadPlaneada"]);
                folio = rd["Folio"]?.ToString() ?? "";
                estado = rd["Estado"]?.ToString() ?? "";
            }
            // An order is applied at most once. Reapplying would post inventory a second time and
            // add a second PT result row.
            if (string.Equals(estado, "Terminada", StringComparison.OrdinalIgnoreCase)
                || string.Equals(estado, "Cancelada", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("La orden ya está " + estado + "; no se puede aplicar de nuevo.");

            // ¿El material ya se liberó a proceso (WIP)?
            bool enWip = false;
            int almWip = 0;
            if (ColumnaExiste(cnn, trx, "OrdenesProduccion", "MaterialEnWip"))
            {
                using var cmd = new SqlCommand("SELECT ISNULL(MaterialEnWip,0) FROM dbo.OrdenesProduccion WHERE IdOrden=@id", cnn, trx);
                cmd.Parameters.AddWithValue("@id", idOrden);
                enWip = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            // If WIP was switched off after release, or its warehouse is no longer valid,
            // consumption falls back to the inputs warehouse even though MaterialEnWip is still
            // set.
            if (enWip && !UsarWip(out almWip)) enWip = false;

            var planeadoPorArt = new Dictionary<int, decimal>();
            // Also fills planeadoPorArt with each input's planned quantity, which the WIP split
            // below needs. The consumption is the captured real quantity when there is one,
            // otherwise the planned quantity scaled by produced/planned.
            var insumos = LeerConsumoInsumos(cnn, trx, idOrden, cantPlaneada, cantidadProducida, planeadoPorArt)
                .Select(x => (x.IdArticulo, x.Cantidad, Costo: 0m)).ToList();
            if (insumos.Count == 0) throw new InvalidOperationException("La orden no tiene insumos que consumir.");

            var salidas = new List<InventarioService.LineaMovimiento>();
            var consumos = new List<ConsumoInsumo>();
            for (int i = 0; i < insumos.Count; i++)
            {
                var (art, cant, _) = insumos[i];
                if (cant <= 0) continue;
                // Passes the quantity so that layered (FIFO) costing prices exactly this
                // consumption. Costing happens before any inventory movement, so the layers are
                // still unconsumed when read.
                decimal cu = LeerCostoInsumo(cnn, trx, art, idAlmIns, cant);
                insumos[i] = (art, cant, cu);
                consumos.Add(new ConsumoInsumo(art, cant, cu));
                salidas.Add(new InventarioService.LineaMovimiento { IdArticulo = art, Cantidad = cant, CostoUnitario = cu });
            }

            // Subproductos registrados en la orden (todo lo que no es PT).
            var subproductos = new List<(int IdArticulo, decimal Cantidad, decimal CostoUnitario)>();
            using (var cmd = new SqlCommand(@"
                    SELECT IdArticulo, ISNULL(Cantidad,0) AS Cantidad, ISNULL(CostoUnitario,0) AS Cu
                    FROM dbo.OrdenProduccionResultados
                    WHERE IdOrden=@id AND ISNULL(Tipo,N'PT') <> N'PT'", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@id", idOrden);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    decimal cant = Convert.ToDecimal(rd["Cantidad"]);
                    if (cant > 0m)
                        subproductos.Add((Convert.ToInt32(rd["IdArticulo"]), cant, Convert.ToDecimal(rd["Cu"])));
                }
            }

            decimal valorSubproductos = ProduccionCalculo.CostoMaterial(
                subproductos.Select(s => new ConsumoInsumo(s.IdArticulo, s.Cantidad, s.CostoUnitario)));
            decimal costoMaterial = ProduccionCalculo.CostoMaterial(consumos);
            var (moCapturada, indirectos) = LeerCostosMOeIndirectos(cnn, trx, idOrden);
            decimal moOperaciones = LeerManoObraOperaciones(cnn, trx, idOrden);
            // Operation-based labour takes precedence whenever it is positive; captured labour is
            // used only when operations give zero. Mixing the two would count labour twice.
            decimal manoObra = moOperaciones > 0m ? moOperaciones : moCapturada;
            var costo = ProduccionCalculo.CalcularCosto(costoMaterial, manoObra, indirectos, cantidadProducida, valorSubproductos);
            decimal moEstandar = LeerManoObraEstandarOperaciones(cnn, trx, idOrden);
            // The labour variance is only meaningful when operations drive labour, so it is zero
            // otherwise. Positive means the real time cost less than the standard time.
            decimal variacionMO = moOperaciones > 0m
                ? decimal.Round(moEstandar - moOperaciones, 4, MidpointRounding.AwayFromZero) : 0m;

            // Costo estándar de material, escalado a lo producido.
            decimal costoEstandar = 0m;
            if (ColumnaExiste(cnn, trx, "OrdenesProduccion", "CostoEstandar"))
            {
                using var cmd = new SqlCommand("SELECT ISNULL(CostoEstandar,0) FROM dbo.OrdenesProduccion WHERE IdOrden=@id", cnn, trx);
                cmd.Parameters.AddWithValue("@id", idOrden);
                var obj = cmd.ExecuteScalar();
                decimal std = obj == null || obj == DBNull.Value ? 0m : Convert.ToDecimal(obj);
                // The stored standard was computed for the planned quantity. Example: standard 500
                // for 100 planned and 80 produced → 500 × 0.8 = 400. With a zero planned quantity
                // the stored value is used unscaled.
                costoEstandar = cantPlaneada > 0m
                    ? decimal.Round(std * (cantidadProducida / cantPlaneada), 4, MidpointRounding.AwayFromZero)
                    : std;
            }
            // A positive value means the real material cost came in below the scaled standard.
            decimal variacionMaterial = decimal.Round(costoEstandar - costoMaterial, 4, MidpointRounding.AwayFromZero);

            if (!enWip)
            {
                InventarioService.RegistrarMovimiento("Ajuste Salida", idAlmIns, Nombrados(cnn, trx, salidas),
                    ObservacionKardex("Producción", folio, folioDocumento, "consumo de insumos"),
                    trx, idOrden, null, null, false, folio, "OrdenProduccion", false);
            }
            else
            {
                // Lo liberado sale del WIP; lo que exceda sale de insumos y lo que sobre
                // en proceso regresa a insumos.
                var desdeWip = new List<InventarioService.LineaMovimiento>();
                var excedente = new List<InventarioService.LineaMovimiento>();
                var sobrante = new List<InventarioService.LineaMovimiento>();
                foreach (var c in consumos)
                {
                    decimal enProceso = planeadoPorArt.TryGetValue(c.IdArticulo, out var p) ? p : c.Cantidad;
                    // In WIP mode the consumption is split three ways against what was released
                    // (the planned quantity). Example: 10 released, 12 consumed → 10 leave WIP and
                    // 2 extra leave the inputs warehouse. With 10 released and 7 consumed, 7 leave
                    // WIP and 3 return to inputs. Articles with no planned entry count the
                    // consumption itself as released, so nothing is extra or returned.
                    decimal deWip = Math.Min(c.Cantidad, enProceso);
                    decimal extra = c.Cantidad - deWip;
                    decimal sobra = enProceso - deWip;
                    if (deWip > 0m)
                        desdeWip.Add(new InventarioService.LineaMovimiento { IdArticulo = c.IdArticulo, Cantidad = deWip, CostoUnitario = c.CostoUnitario });
                    if (extra > 0m)
                        excedente.Add(new InventarioService.LineaMovimiento { IdArticulo = c.IdArticulo, Cantidad = extra, CostoUnitario = c.CostoUnitario });
                    if (sobra > 0m)
                        sobrante.Add(new InventarioService.LineaMovimiento { IdArticulo = c.IdArticulo, Cantidad = sobra, CostoUnitario = c.CostoUnitario });
                }
                if (desdeWip.Count > 0)
                    InventarioService.RegistrarMovimiento("Ajuste Salida", almWip, Nombrados(cnn, trx, desdeWip),
                        ObservacionKardex("Producción", folio, folioDocumento, "consumo desde proceso/WIP"),
                        trx, idOrden, null, null, false, folio, "OrdenProduccion", false);
                if (excedente.Count > 0)
                    InventarioService.RegistrarMovimiento("Ajuste Salida", idAlmIns, Nombrados(cnn, trx, excedente),
                        ObservacionKardex("Producción", folio, folioDocumento, "consumo excedente de insumos"),
                        trx, idOrden, null, null, false, folio, "OrdenProduccion", false);
                if (sobrante.Count > 0)
                {
                    InventarioService.RegistrarMovimiento("Ajuste Salida", almWip,
                        Nombrados(cnn, trx, sobrante.Select(l => new InventarioService.LineaMovimiento { IdArticulo = l.IdArticulo, Cantidad = l.Cantidad, CostoUnitario = l.CostoUnitario }).ToList()),
                        ObservacionKardex("Producción", folio, folioDocumento, "salida de sobrante de proceso/WIP"),
                        trx, idOrden, null, null, false, folio, "OrdenProduccion", false);
                    InventarioService.RegistrarMovimiento("Ajuste Entrada", idAlmIns, Nombrados(cnn, trx, sobrante),
                        ObservacionKardex("Producción", folio, folioDocumento, "retorno de sobrante de proceso/WIP"),
                        trx, idOrden, null, null, false, folio, "OrdenProduccion", false);
                }
            }

            // Entrada del producto terminado y de los subproductos.
            var entradas = new List<InventarioService.LineaMovimiento>
            {
                new InventarioService.LineaMovimiento { IdArticulo = idPT, Cantidad = cantidadProducida, CostoUnitario = costo.CostoUnitario }
            };
            foreach (var s in subproductos)
                entradas.Add(new InventarioService.LineaMovimiento { IdArticulo = s.IdArticulo, Cantidad = s.Cantidad, CostoUnitario = s.CostoUnitario });
            InventarioService.RegistrarMovimiento("Ajuste Entrada", idAlmPT, Nombrados(cnn, trx, entradas),
                ObservacionKardex("Producción", folio, folioDocumento, "entrada de producto terminado"),
                trx, idOrden, null, null, false, folio, "OrdenProduccion", false);

            foreach (var (art, cant, cu) in insumos)
            {
                using var cmd = new SqlCommand(@"
                        UPDATE dbo.OrdenProduccionInsumos
                        SET CantidadConsumida=@cons, CostoUnitario=@cu, CostoTotal=@tot
                        WHERE IdOrden=@ord AND IdArticuloInsumo=@ins", cnn, trx);
                cmd.Parameters.AddWithValue("@cons", cant);
                cmd.Parameters.AddWithValue("@cu", cu);
                cmd.Parameters.AddWithValue("@tot", decimal.Round(cant * cu, 4, MidpointRounding.AwayFromZero));
                cmd.Parameters.AddWithValue("@ord", idOrden);
                cmd.Parameters.AddWithValue("@ins", art);
                cmd.ExecuteNonQuery();
            }

            // The PT result row is inserted only here, at application time. Cancellation later
            // reverses every result row, PT and by-products alike.
            using (var cmd = new SqlCommand(@"
                    INSERT INTO dbo.OrdenProduccionResultados (IdOrden, IdArticulo, Tipo, Cantidad, CostoUnitario)
                    VALUES (@ord, @pt, N'PT', @cant, @cu)", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@ord", idOrden);
                cmd.Parameters.AddWithValue("@pt", idPT);
                cmd.Parameters.AddWithValue("@cant", cantidadProducida);
                cmd.Parameters.AddWithValue("@cu", costo.CostoUnitario);
                cmd.ExecuteNonQuery();
            }

            // FechaInicio keeps a value already set by an earlier step and is only filled when
            // still empty. FechaFin is the closing date that the period report filters on.
            using (var cmd = new SqlCommand($@"
                    UPDATE dbo.OrdenesProduccion
                    SET Estado=N'Terminada', CantidadProducida=@prod,
                        CostoMaterialReal=@mat, CostoMOReal=@mo, CostoIndirectoReal=@ind, CostoTotalReal=@tot,
                        FechaInicio=ISNULL(FechaInicio, {Configuracion.HorarioSistema.SqlAhora()}), FechaFin={Configuracion.HorarioSistema.SqlAhora()}
                    WHERE IdOrden=@id", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@prod", cantidadProducida);
                cmd.Parameters.AddWithValue("@mat", costo.Material);
                cmd.Parameters.AddWithValue("@mo", costo.ManoObra);
                cmd.Parameters.AddWithValue("@ind", costo.Indirectos);
                cmd.Parameters.AddWithValue("@tot", costo.Total);
                cmd.Parameters.AddWithValue("@id", idOrden);
                cmd.ExecuteNonQuery();
            }

            var avisosLotes = new List<string>();
            var tomadoDeCaducados = new Dictionary<int, decimal>();
            // Lot traceability runs after the inventory movements and inside the same transaction.
            // A failure here, such as an unreadable warehouse name, rolls back the whole
            // application.
            AplicarTrazabilidadLotes(cnn, trx, idOrden, idPT, idAlmIns, idAlmPT, folio, insumos,
                cantidadProducida, caducidadPTManual, avisosLotes, caducadosAutorizados, tomadoDeCaducados);

            return (new ResultadoAplicacion
            {
                IdOrden = idOrden,
                Folio = folio,
                CantidadProducida = cantidadProducida,
                CostoMaterial = costo.Material,
                CostoManoObra = costo.ManoObra,
                CostoIndirecto = costo.Indirectos,
                CostoTotal = costo.Total,
                CostoUnitario = costo.CostoUnitario,
                CostoEstandarMaterial = costoEstandar,
                VariacionMaterial = variacionMaterial,
                VariacionMO = variacionMO,
                ValorSubproductos = valorSubproductos,
                Insumos = salidas.Count,
                AvisosLotes = avisosLotes,
                TomadoDeCaducados = tomadoDeCaducados
            }, costo);
        }

        // ------------------------------------------------------------- ejecución

        /// <summary>Insumos de la orden con su cantidad planeada y el consumo real
        /// capturado (null si no hay o si la columna no existe).</summary>
        public static DataTable ObtenerInsumosParaConsumo(int idOrden)
        {
            var dt = new DataTable();
            using var cnn = SqlConnectionFactory.OpenNew();
            bool colReal;
            using (var trx = cnn.BeginTransaction())
            {
                colReal = ColumnaExiste(cnn, trx, "OrdenProduccionInsumos", "CantidadReal");
                // The transaction only scopes the schema check and is rolled back.
                trx.Rollback();
            }
            string colRealNul = colReal ? "i.CantidadReal" : "CAST(NULL AS DECIMAL(18,4))";
            using var cmd = new SqlCommand($@"
                SELECT i.IdArticuloInsumo AS IdArticulo,
                       ISNULL(NULLIF(a.Clave,''),'') AS Clave,
                       ISNULL(NULLIF(a.Nombre,''),ISNULL(a.Descripcion,'')) AS Nombre,
                       ISNULL(i.CantidadPlaneada,0) AS Planeada,
                       {colRealNul} AS Real
                FROM dbo.OrdenProduccionInsumos i
                LEFT JOIN dbo.Articulos a ON a.IdArticulo = i.IdArticuloInsumo
                WHERE i.IdOrden = @id
                ORDER BY Nombre", cnn);
            cmd.Parameters.AddWithValue("@id", idOrden);
            new SqlDataAdapter(cmd).Fill(dt);
            return dt;
        }

        /// <summary>Guarda el consumo REAL por insumo, antes de aplicar.
        /// null/cero borra el real de ese renglón, que vuelve al planeado.</summary>
        public static void GuardarConsumoReal(int idOrden, IDictionary<int, decimal?> reales)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();
            try
            {
                GuardarConsumoRealEnTx(cnn, trx, idOrden, reales);
                trx.Commit();
            }
            catch { try { trx.Rollback(); } catch { } throw; }
        }

        /// <summary>Parte en-tx de <see cref="GuardarConsumoReal"/>, con la transacción
        /// ya abierta por el llamador.</summary>
        internal static void GuardarConsumoRealEnTx(
            SqlConnection cnn, SqlTransaction trx, int idOrden, IDictionary<int, decimal?> reales)
        {
            if (!ColumnaExiste(cnn, trx, "OrdenProduccionInsumos", "CantidadReal"))
                throw new InvalidOperationException("La columna CantidadReal no existe (aplique las migraciones).");
            string? folio, estado;
            // UPDLOCK blocks a concurrent application while real quantities are being written.
            using (var cmd = new SqlCommand("SELECT Folio, Estado FROM dbo.OrdenesProduccion WITH (UPDLOCK, ROWLOCK) WHERE IdOrden=@id", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@id", idOrden);
                using var r = cmd.ExecuteReader();
                if (!r.Read()) throw new InvalidOperationException("La orden no existe.");
                folio = r["Folio"]?.ToString() ?? ""; estado = r["Estado"]?.ToString() ?? "";
            }
            if (string.Equals(estado, "Terminada", StringComparison.OrdinalIgnoreCase)
                || string.Equals(estado, "Cancelada", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"La orden {folio} ya está {estado}; su consumo real ya no se captura.");
            foreach (var kv in reales)
            {
                using var cmd = new SqlCommand(
                    "UPDATE dbo.OrdenProduccionInsumos SET CantidadReal=@r WHERE IdOrden=@o AND IdArticuloInsumo=@a", cnn, trx);
                // Null, zero or negative values clear the real quantity, so that line returns to
                // the scaled planned quantity.
                cmd.Parameters.AddWithValue("@r", kv.Value is > 0m ? (object)kv.Value.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@o", idOrden);
                cmd.Parameters.AddWithValue("@a", kv.Key);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Artículo PT y cantidad planeada de la orden (para capturar el consumo real).</summary>
        public static (int IdPT, decimal Cantidad) ObtenerPTyCantidad(int idOrden)
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand("SELECT IdArticuloPT, ISNULL(CantidadPlaneada,0) AS C FROM dbo.OrdenesProduccion WHERE IdOrden=@id", cnn);
                cmd.Parameters.AddWithValue("@id", idOrden);
                using var r = cmd.ExecuteReader();
                if (r.Read()) return (Convert.ToInt32(r["IdArticuloPT"]), Convert.ToDecimal(r["C"]));
            }
            catch (Exception ex) { Helpers.AppLogger.Debug("[ProduccionOrden] ObtenerPTyCantidad: " + ex.Message); }
            return (0, 0m);
        }

        /// <summary>Catálogo de causas de merma activas (vacío si la tabla no existe).</summary>
        public static DataTable ObtenerCausasMerma()
        {
            var dt = new DataTable();
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                using (var chk = new SqlCommand("SELECT CASE WHEN OBJECT_ID('dbo.CausasMerma','U') IS NULL THEN 0 ELSE 1 END", cnn))
                    if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 0) return dt;
                using var cmd = new SqlCommand("SELECT IdCausa, Nombre FROM dbo.CausasMerma WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", cnn);
                new SqlDataAdapter(cmd).Fill(dt);
            }
            catch (Exception ex) { Helpers.AppLogger.Debug("[ProduccionOrden] causas merma: " + ex.Message); }
            return dt;
        }

        /// <summary>Guarda la causa y la justificación de la merma de la orden
        /// (solo las columnas que existan).</summary>
        public static void GuardarMermaOrden(int idOrden, int? idCausa, string? observaciones)
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                using var trx = cnn.BeginTransaction();
                bool colCausa = ColumnaExiste(cnn, trx, "OrdenesProduccion", "IdCausaMerma");
                bool colObs   = ColumnaExiste(cnn, trx, "OrdenesProduccion", "MermaObservaciones");
                // With neither column present, nothing is saved and no error is raised.
                if (!colCausa && !colObs) { trx.Rollback(); return; }
                var sets = new System.Collections.Generic.List<string>();
                if (colCausa) sets.Add("IdCausaMerma=@c");
                if (colObs)   sets.Add("MermaObservaciones=@o");
                using var cmd = new SqlCommand("UPDATE dbo.OrdenesProduccion SET " + string.Join(",", sets) + " WHERE IdOrden=@id", cnn, trx);
                if (colCausa) cmd.Parameters.AddWithValue("@c", idCausa is > 0 ? (object)idCausa.Value : (object)DBNull.Value);
                if (colObs)   cmd.Parameters.AddWithValue("@o", string.IsNullOrWhiteSpace(observaciones) ? (object)DBNull.Value : observaciones.Trim());
                cmd.Parameters.AddWithValue("@id", idOrden);
                cmd.ExecuteNonQuery();
                trx.Commit();
            }
            catch (Exception ex) { Helpers.AppLogger.Debug("[ProduccionOrden] guardar merma: " + ex.Message); }
        }

        /// <summary>¿El producto terminado de la orden maneja lote o caducidad? (para
        /// pedir la fecha al terminar). Falso ante cualquier error.</summary>
        public static bool OrdenPTManejaCaducidad(int idOrden)
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                using var trx = cnn.BeginTransaction();
                using var cmd = new SqlCommand("SELECT IdArticuloPT FROM dbo.OrdenesProduccion WHERE IdOrden=@id", cnn, trx);
                cmd.Parameters.AddWithValue("@id", idOrden);
                var obj = cmd.ExecuteScalar();
                if (obj == null || obj == DBNull.Value) { trx.Rollback(); return false; }
                int idPT = Convert.ToInt32(obj);
                bool empacada = PTRequiereLote(cnn, trx, idPT);
                // Read only: rolling back releases anything taken.
                trx.Rollback(); // solo lectura
                return empacada;
            }
            catch { return false; }
        }

        /// <summary>
        /// Trazabilidad al aplicar la orden: consume cada insumo por lotes (PEPS por
        /// caducidad, con los caducados autorizados) y deja avisos cuando quedan
        /// caducados sin tomar o los lotes no cubren; si el PT maneja lote/caducidad,
        /// crea su lote y su entrada.
        /// </summary>
        private static void AplicarTrazabilidadLotes(
            SqlConnection cnn, SqlTransaction trx, int idOrden, int idPT, int idAlmIns, int idAlmPT,
            string folio, List<(int IdArticulo, decimal Cantidad, decimal Costo)> insumos,
            decimal cantidadProducida, DateTime? caducidadPTManual,
            List<string>? avisosLotes = null,
            IReadOnlyDictionary<int, (int IdLote, decimal Cantidad)>? caducadosAutorizados = null,
            Dictionary<int, decimal>? tomadoDeCaducados = null)
        {
            var trz = new TrazabilidadService();
            string usuario = Program.UsuarioActual?.Usuario ?? "";
            // Los lotes se buscan por el NOMBRE del almacén.
            string nombreAlmacenPT  = NombreAlmacen(cnn, trx, idAlmPT);
            // Lots are matched by warehouse name, so the name is looked up once when both
            // warehouses are the same.
            string nombreAlmacenIns = idAlmIns == idAlmPT ? nombreAlmacenPT : NombreAlmacen(cnn, trx, idAlmIns);

            // Consumo por lote de cada insumo.
            foreach (var (idArt, cant, _) in insumos)
            {
                if (cant <= 0) continue;
                var lotesIns = trz.ObtenerLotesActivos(cnn, trx, idArt, nombreAlmacenIns);
                // Inputs with no active lots in this warehouse skip lot traceability; the
                // inventory movement already happened anyway.
                if (lotesIns == null || lotesIns.Count == 0) continue;
                // Cantidad autorizada de lote caducado para este insumo (si la hay).
                var autorizado = caducadosAutorizados != null && caducadosAutorizados.TryGetValue(idArt, out var autorizacion) ? autorizacion : (IdLote: 0, Cantidad: 0m);
                var resultadoConsumo = trz.RegistrarSalidaPeps(
                    cnn, trx, idArt, cant,
                    "ProduccionOrden", idOrden, usuario,
                    nombreAlmacenIns,
                    TipoSalidaLote.Produccion,
                    autorizado.Cantidad, autorizado.IdLote > 0 ? autorizado.IdLote : (int?)null);

                decimal tomadoCaducado = resultadoConsumo.DeCaducados;
                if (tomadoCaducado > 0m && tomadoDeCaducados != null)
                    tomadoDeCaducados[idArt] = (tomadoDeCaducados.TryGetValue(idArt, out var prevT) ? prevT : 0m) + tomadoCaducado;

                decimal cubierto = resultadoConsumo.Cubierto;
                // When the FIFO engine reports no first lot, the first active lot is recorded
                // instead. Only one lot per input is stored even if several were consumed.
                int idLoteUsado = resultadoConsumo.PrimerLote ?? lotesIns[0].IdLote;
                string? avisoCaducado = null, avisoInsuf = null;
                // The tolerance 0.00005 ignores remainders below the 4-decimal precision. An
                // expired-lot warning takes priority over an insufficient-lot warning, so only one
                // is reported per input.
                if (resultadoConsumo.CaducadoSinTomar > 0.00005m)
                    avisoCaducado = IxriZo.Core.Inventario.LoteCaducado.AvisoCaducadoSinTomar(
                        idArt, IxriZo.Inventario.ExistenciaSalidaService.Nombre(cnn, trx, idArt, null),
                        cant, cubierto, resultadoConsumo.CaducadoSinTomar, TipoSalidaLote.Produccion);
                else if (IxriZo.Core.Inventario.ExistenciaSalida.LoteNoCubre(cant, cubierto))
                    avisoInsuf = IxriZo.Core.Inventario.ExistenciaSalida.AvisoLoteNoCubre(
                        idArt, IxriZo.Inventario.ExistenciaSalidaService.Nombre(cnn, trx, idArt, null),
                        cant, cubierto);
                string? aviso = avisoCaducado ?? avisoInsuf;
                if (aviso is not null)
                {
                    avisosLotes?.Add(aviso);
                    AppLogger.Warn($"[Produccion] orden {folio}: {aviso}");
                }

                // Si la columna existe (migración opcional), dejar el lote que se usó.
                if (ColumnaExiste(cnn, trx, "OrdenProduccionInsumos", "IdLoteConsumido"))
                {
                    using var cmd = new SqlCommand(
                        "UPDATE dbo.OrdenProduccionInsumos SET IdLoteConsumido=@l WHERE IdOrden=@o AND IdArticuloInsumo=@a", cnn, trx);
                    cmd.Parameters.AddWithValue("@l", idLoteUsado);
                    cmd.Parameters.AddWithValue("@o", idOrden);
                    cmd.Parameters.AddWithValue("@a", idArt);
                    cmd.ExecuteNonQuery();
                }
            }

            // Si el PT maneja lote/caducidad, su lote y su entrada.
            if (PTRequiereLoteOLanza(cnn, trx, idPT))
            {
                var entrada = new EntradaLoteDto
                {
                    IdArticulo = idPT, NumeroLote = "PT-" + folio,
                    FechaEntrada = Configuracion.HorarioSistema.Ahora().Date,
                    FechaCaducidad = caducidadPTManual ?? CalcularCaducidadPT(cnn, trx, idPT),
                    Cantidad = cantidadProducida, Almacen = nombreAlmacenPT,
                    TipoDocumento = "ProduccionOrden", IdDocumento = idOrden, Usuario = usuario,
                    Observaciones = "Producción " + folio
                };
                int idLotePT = trz.RegistrarEntradaLote(cnn, trx, entrada);

                if (ColumnaExiste(cnn, trx, "OrdenProduccionResultados", "IdLoteGenerado"))
                {
                    using var cmd = new SqlCommand(
                        "UPDATE dbo.OrdenProduccionResultados SET IdLoteGenerado=@l WHERE IdOrden=@o AND ISNULL(Tipo,N'PT')=N'PT'", cnn, trx);
                    cmd.Parameters.AddWithValue("@l", idLotePT);
                    cmd.Parameters.AddWithValue("@o", idOrden);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Nombre (texto) del almacén, leído del catálogo: los lotes se buscan por ese
        /// nombre (<see cref="TrazabilidadService.ObtenerLotesActivos"/>). Sin texto se
        /// usa la clave.
        /// </summary>
        /// <remarks>
        /// Si el almacén no se puede leer o no existe, se lanza excepción en vez de caer
        /// al ID numérico, para que la transacción de la aplicación aborte limpia.
        /// </remarks>
        private static string NombreAlmacen(SqlConnection cnn, SqlTransaction? trx, int idAlmacen)
        {
            string? nombre;
            try
            {
                // Column names vary by schema; this falls back to id and DESCRIPCION when
                // IdAlmacen and Nombre are absent.
                string colId = ColumnaExiste(cnn, trx, "Almacenes", "IdAlmacen") ? "IdAlmacen" : "id";
                string colNombre = ColumnaExiste(cnn, trx, "Almacenes", "Nombre") ? "Nombre" : "DESCRIPCION";
                using var cmd = new SqlCommand(
                    $"SELECT ISNULL(Clave, N'') AS Clave, ISNULL({colNombre}, N'') AS Texto FROM dbo.Almacenes WHERE {colId} = @id", cnn, trx);
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = idAlmacen;
                using var rd = cmd.ExecuteReader();
                if (!rd.Read())
                    nombre = null;
                else
                {
                    var texto = rd["Texto"]?.ToString() ?? "";
                    // El texto se usa tal cual: los lotes se filtran por igualdad exacta.
                    nombre = !string.IsNullOrWhiteSpace(texto) ? texto
                             : (rd["Clave"]?.ToString() ?? "");
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"[ProduccionOrden] no se pudo leer el nombre del almacén {idAlmacen}: {ex.Message}");
                throw new InvalidOperationException(
                    $"No se pudo leer el almacén {idAlmacen}, y sus lotes se buscan por su nombre: no se registró nada. {Diagnostico.ErroresUi.MotivoLegible(ex)}", ex);
            }
            // Not found is an error, not a fallback. Matching lots against a wrong name would
            // consume the wrong stock.
            return nombre ?? throw new InvalidOperationException(
                $"El almacén {idAlmacen} no existe: sus lotes se buscan por su nombre, y sin él no se sabe cuáles tomar. No se registró nada.");
        }

        /// <summary>
        /// ¿El producto maneja lote y caducidad? Consulta TrazabilidadConfig directo en
        /// la misma conexión. Falso ante cualquier error.
        /// </summary>
        private static bool PTRequiereLote(SqlConnection cnn, SqlTransaction? trx, int idPT)
        {
            // Un artículo con lote se conoce por su configuración de trazabilidad con
            // control de lote o caducidad.
            try { return PTRequiereLoteOLanza(cnn, trx, idPT); } catch { return false; }
        }

        /// <summary>
        /// Igual que <see cref="PTRequiereLote"/>, pero deja pasar los errores de la consulta.
        /// </summary>
        private static bool PTRequiereLoteOLanza(SqlConnection cnn, SqlTransaction? trx, int idPT)
        {
            if (!ColumnaExiste(cnn, trx, "TrazabilidadConfig", "TipoControl")) return false;
            using var cmd = new SqlCommand(@"
                    SELECT TOP 1 1 FROM dbo.TrazabilidadConfig
                    WHERE IdArticulo=@id AND ISNULL(Activo,1)=1
                      AND UPPER(LTRIM(RTRIM(ISNULL(TipoControl,'')))) IN ('LOTE','CADUCIDAD')", cnn, trx);
            cmd.Parameters.AddWithValue("@id", idPT);
            return cmd.ExecuteScalar() != null;
        }
        /// <summary>Columnas tentativas de días de vida útil en Articulos.</summary>
        private static readonly string[] ColumnasDiasVida =
            { "DiasVida", "DiasCaducidad", "VidaUtilDias", "DiasVidaUtil", "DiasVencimiento" };

        /// <summary>
        /// Fecha de caducidad del PT desde sus días de vida útil (Articulos), si existe una
        /// columna con ese valor; null si no hay ninguna (el llamador conserva la
        /// caducidad por defecto del motor de trazabilidad).
        /// </summary>
        private static DateTime? CalcularCaducidadPT(SqlConnection cnn, SqlTransaction? trx, int idPT)
        {
            // The first listed column that exists and holds a positive value wins; the rest are
            // not read.
            foreach (var col in ColumnasDiasVida)
            {
                if (!ColumnaExiste(cnn, trx, "Articulos", col)) continue;
                using var cmd = new SqlCommand($"SELECT [{col}] FROM dbo.Articulos WHERE IdArticulo=@id", cnn, trx);
                cmd.Parameters.AddWithValue("@id", idPT);
                var obj = cmd.ExecuteScalar();
                // The days column may have any numeric type. Non-integral, non-positive or
                // out-of-range values are treated as absent. Example: 30.0 gives 30, while 30.5
                // gives null.
                int? dias = obj is int i ? i
                    : obj is short s ? (int?)s
                    : obj is long l ? (l > 0 && l <= int.MaxValue ? (int?)l : null)
                    : obj is decimal dec ? (dec > 0 && dec <= int.MaxValue && decimal.Truncate(dec) == dec ? (int?)dec : null)
                    : obj is double dbl ? (dbl > 0 && dbl <= int.MaxValue && Math.Truncate(dbl) == dbl ? (int?)dbl : null)
                    : (int.TryParse(Convert.ToString(obj, System.Globalization.CultureInfo.InvariantCulture)?.Trim(),
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int parsed) ? (int?)parsed : null);
                if (dias.HasValue && dias.Value > 0)
                    return Configuracion.HorarioSistema.Ahora().Date.AddDays(dias.Value);
            }
            return null;
        }

        // ------------------------------------------------------------ WIP

        /// <summary>¿Está habilitado el almacén de proceso (WIP)? Devuelve su id si la
        /// configuración lo habilita y trae un almacén válido. Falso ante cualquier error.</summary>
        public static bool UsarWip(out int idAlmacenWip)
        {
            idAlmacenWip = 0;
            try
            {
                var cfg = new Configuracion.ConfigService();
                string habilitado = cfg.GetGlobal(CfgWipHabilitado).Trim();
                if (!(string.Equals(habilitado, "TRUE", StringComparison.OrdinalIgnoreCase) || habilitado == "1"))
                    return false;
                // An enabled flag needs a positive integer warehouse id; anything else counts as
                // disabled.
                return int.TryParse(cfg.GetGlobal(CfgWipAlmacen).Trim(), out idAlmacenWip) && idAlmacenWip > 0;
            }
            catch { return false; }
        }

        /// <summary>Guarda la configuración del almacén de proceso (WIP).</summary>
        public static void GuardarConfigWip(bool habilitado, int idAlmacenWip)
        {
            var cfg = new Configuracion.ConfigService();
            cfg.SetGlobal(CfgWipHabilitado, habilitado ? "TRUE" : "FALSE");
            cfg.SetGlobal(CfgWipAlmacen, idAlmacenWip > 0 ? idAlmacenWip.ToString() : "");
        }

        // ------------------------------------------------------------ estado

        /// <summary>Estados en que una orden sigue viva para avanzar (Planeada → Liberada → En proceso);
        /// las terminadas y canceladas ya no cambian de estado.</summary>
        private static readonly string[] EstadosAvance = { "Planeada", "Liberada", "En proceso" };

        /// <summary>
        /// Cambia el avance de una orden sin aplicarla (aplicar y cancelar tienen su
        /// propio flujo). Al pasar a Liberada con WIP habilitado, el material pasa del
        /// almacén de insumos al WIP con un Ajuste Salida y un Ajuste Entrada, y la
        /// bandera MaterialEnWip evita duplicar el movimiento si se retrocede y se retoma.
        /// Regresar a Planeada no reversa el WIP.
        /// </summary>
        public static void CambiarEstado(int idOrden, string nuevoEstado)
        {
            if (idOrden <= 0) throw new InvalidOperationException("Orden inválida.");
            if (Array.FindIndex(EstadosAvance, e => string.Equals(e, nuevoEstado, StringComparison.OrdinalIgnoreCase)) < 0)
                throw new InvalidOperationException("Estado no válido: " + nuevoEstado + ".");

            using var cnn = SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();
            try
            {
                int idAlmInsumos = 0;
                string estadoActual, folio = "";
                bool wipYaLigado = false;

                // Estado, almacén y folio actuales, con candado de renglón.
                using (var cmd = new SqlCommand(
                    "SELECT Estado, IdAlmacenInsumos, Folio FROM dbo.OrdenesProduccion WITH (UPDLOCK, ROWLOCK) WHERE IdOrden=@id", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@id", idOrden);
                    using var rd = cmd.ExecuteReader();
                    if (!rd.Read()) throw new InvalidOperationException("La orden no existe.");
                    estadoActual = rd["Estado"]?.ToString() ?? "";
                    idAlmInsumos = Convert.ToInt32(rd["IdAlmacenInsumos"]);
                    folio = rd["Folio"]?.ToString() ?? "";
                }
                if (string.Equals(estadoActual, "Terminada", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(estadoActual, "Cancelada", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("La orden está " + estadoActual + "; no se puede cambiar de estado.");

                // Liberar a producción = el material pasa a WIP, una sola vez (MaterialEnWip).
                bool tieneColMat = ColumnaExiste(cnn, trx, "OrdenesProduccion", "MaterialEnWip");
                if (tieneColMat)
                {
                    using var cmd = new SqlCommand(
                        "SELECT ISNULL(MaterialEnWip,0) FROM dbo.OrdenesProduccion WHERE IdOrden=@id", cnn, trx);
                    cmd.Parameters.AddWithValue("@id", idOrden);
                    wipYaLigado = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                }

                // The transfer to WIP happens once, guarded by MaterialEnWip. It is skipped when
                // WIP is disabled or is the same warehouse as the inputs, because moving stock in
                // and out of one warehouse would be meaningless.
                if (string.Equals(nuevoEstado, "Liberada", StringComparison.OrdinalIgnoreCase)
                    && tieneColMat && !wipYaLigado && UsarWip(out int almWip) && almWip != idAlmInsumos)
                {
                    var insumos = LeerInsumosPlaneados(cnn, trx, idOrden);
                    // With no input rows the flag stays 0, so a later release can still perform
                    // the transfer.
                    if (insumos.Count > 0)
                    {
                        var sale = new List<InventarioService.LineaMovimiento>();
                        var entra = new List<InventarioService.LineaMovimiento>();
                        foreach (var (art, cant) in insumos)
                        {
                            if (cant <= 0) continue;
                            // Both legs use the same unit cost read from the inputs warehouse, so
                            // the transfer neither creates nor destroys inventory value.
                            decimal cu = LeerCostoInsumo(cnn, trx, art, idAlmInsumos);
                            sale.Add(new InventarioService.LineaMovimiento { IdArticulo = art, Cantidad = cant, CostoUnitario = cu });
                            entra.Add(new InventarioService.LineaMovimiento { IdArticulo = art, Cantidad = cant, CostoUnitario = cu });
                        }
                        if (sale.Count > 0)
                        {
                            // Salida del almacén de insumos y entrada en el WIP, al mismo costo.
                            InventarioService.RegistrarMovimiento("Ajuste Salida", idAlmInsumos, Nombrados(cnn, trx, sale),
                                "Producción " + folio + " (liberación a proceso/WIP)", trx, idOrden, null,
                                null, false, folio, "OrdenProduccion", false);
                            InventarioService.RegistrarMovimiento("Ajuste Entrada", almWip, Nombrados(cnn, trx, entra),
                                "Producción " + folio + " (entrada a proceso/WIP)", trx, idOrden, null,
                                null, false, folio, "OrdenProduccion", false);
                        }
                        using var cmd = new SqlCommand(
                            "UPDATE dbo.OrdenesProduccion SET MaterialEnWip=1 WHERE IdOrden=@id", cnn, trx);
                        cmd.Parameters.AddWithValue("@id", idOrden);
                        cmd.ExecuteNonQuery();
                    }
                }

                // Any of the three live states may follow any other; backward moves are allowed.
                // Going back to Planeada leaves the material in WIP.
                using (var cmd = new SqlCommand("UPDATE dbo.OrdenesProduccion SET Estado=@e WHERE IdOrden=@id", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@e", nuevoEstado);
                    cmd.Parameters.AddWithValue("@id", idOrden);
                    cmd.ExecuteNonQuery();
                }

                trx.Commit();
            }
            catch { try { trx.Rollback(); } catch { } throw; }
        }

        /// <summary>Insumos de la orden con su cantidad planeada.</summary>
        private static List<(int IdArticulo, decimal Cantidad)> LeerInsumosPlaneados(SqlConnection cnn, SqlTransaction? trx, int idOrden)
        {
            var lista = new List<(int, decimal)>();
            using var cmd = new SqlCommand(
                "SELECT IdArticuloInsumo, ISNULL(CantidadPlaneada,0) AS C FROM dbo.OrdenProduccionInsumos WHERE IdOrden=@id", cnn, trx);
            cmd.Parameters.AddWithValue("@id", idOrden);
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) lista.Add((Convert.ToInt32(rd["IdArticuloInsumo"]), Convert.ToDecimal(rd["C"])));
            return lista;
        }

        // ------------------------------------------------------------- cancelar

        /// <summary>
        /// Cancela una orden. Si ya se había aplicado (Terminada) hace el reverso:
        /// re-entra los insumos consumidos y retira el producto terminado y los
        /// subproductos. Si el material estaba en WIP, regresa a insumos. Tras el
        /// commit, se reversa la póliza contable y su aviso se anexa al mensaje.
        /// </summary>
        public static string CancelarOrden(int idOrden, int idUsuario)
        {
            if (idOrden <= 0) throw new InvalidOperationException("Orden inválida.");
            string mensaje;
            using (var cnn = SqlConnectionFactory.OpenNew())
            {
                using (var trx = cnn.BeginTransaction())
                {
                    try
                    {
                        mensaje = CancelarOrdenDelModuloEnTx(cnn, trx, idOrden, idUsuario);
                        trx.Commit();
                    }
                    catch { try { trx.Rollback(); } catch { } throw; }
                }
            }
            // Reverso contable tras el commit; su aviso se anexa al mensaje.
            var avisoRev = ProduccionContabilidadService.ReversarTrasCancelar(idOrden);
            return string.IsNullOrWhiteSpace(avisoRev) ? mensaje : $"{mensaje}\n\n{avisoRev}";
        }

        /// <summary>
        /// Cancelación desde el módulo de producción: una orden que pertenece a un
        /// documento de producción no se cancela por separado (ver
        /// <see cref="MotivoNoCancelable(int)"/>).
        /// </summary>
        internal static string CancelarOrdenDelModuloEnTx(SqlConnection cnn, SqlTransaction trx, int idOrden, int idUsuario)
        {
            // Orders that belong to a production document are rejected here; the document cancels
            // them through CancelarOrdenEnTx directly.
            var motivo = MotivoNoCancelable(cnn, trx, idOrden);
            if (motivo is not null) throw new InvalidOperationException(motivo);
            return CancelarOrdenEnTx(cnn, trx, idOrden, idUsuario);
        }

        /// <summary>Motivo por el que la orden no se cancela por separado: pertenece a
        /// un documento de producción, que se cancela completo.
        /// null → se cancela normal.</summary>
        public static string? MotivoNoCancelable(int idOrden)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            return MotivoNoCancelable(cnn, null, idOrden);
        }

        internal static string? MotivoNoCancelable(SqlConnection cnn, SqlTransaction? trx, int idOrden)
        {
            if (!ColumnaExiste(cnn, trx, "OrdenesProduccion", "IdDocumentoProduccion")) return null;
            using var cmd = new SqlCommand(@"
                SELECT o.Folio, o.IdDocumentoProduccion, d.Folio AS FolioDocumento
                FROM dbo.OrdenesProduccion o
                LEFT JOIN dbo.DocumentosProduccion d ON d.IdDocumentoProduccion = o.IdDocumentoProduccion
                WHERE o.IdOrden = @id", cnn, trx);
            cmd.Parameters.AddWithValue("@id", idOrden);
            using var rd = cmd.ExecuteReader();
            // No document column value, or an order that does not exist, means the order cancels
            // normally.
            if (!rd.Read() || rd["IdDocumentoProduccion"] == DBNull.Value) return null;
            string folioOrden = rd["Folio"]?.ToString() ?? "";
            // When the document header is missing, the document id is shown instead of its folio.
            string folioDoc = rd["FolioDocumento"] != DBNull.Value
                ? rd["FolioDocumento"]?.ToString() ?? ""
                : $"#{Convert.ToInt32(rd["IdDocumentoProduccion"])}";
            return $"La orden {folioOrden} es parte del documento de producción {folioDoc}: " +
                "se cancela completo desde Inventarios › Producción › Producción por documento.";
        }

        /// <summary>Cuerpo en-tx de la cancelación de una orden: regresa el material del
        /// WIP a insumos si aplica, reversa inventario si estaba Terminada y la marca
        /// Cancelada. <paramref name="folioDocumento"/> firma los movimientos del kardex.</summary>
        public static string CancelarOrdenEnTx(SqlConnection cnn, SqlTransaction trx, int idOrden, int idUsuario, string? folioDocumento = null)
        {
            if (idOrden <= 0) throw new InvalidOperationException("Orden inválida.");

            int idAlmacenInsumos, idAlmacenPT;
            string folio, estadoActual;
            // Candado de renglón sobre la cabecera durante la operación de inventario.
            using (var cmd = new SqlCommand(@"
                    SELECT IdAlmacenInsumos, IdAlmacenPT, Folio, Estado
                    FROM dbo.OrdenesProduccion WITH (UPDLOCK, ROWLOCK) WHERE IdOrden=@id", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@id", idOrden);
                using var rd = cmd.ExecuteReader();
                if (!rd.Read()) throw new InvalidOperationException("La orden no existe.");
                idAlmacenInsumos = Convert.ToInt32(rd["IdAlmacenInsumos"]);
                idAlmacenPT = Convert.ToInt32(rd["IdAlmacenPT"]);
                folio = rd["Folio"]?.ToString() ?? "";
                estadoActual = rd["Estado"]?.ToString() ?? "";
            }

            if (string.Equals(estadoActual, "Cancelada", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("La orden ya está cancelada.");

            bool yaAplicada = string.Equals(estadoActual, "Terminada", StringComparison.OrdinalIgnoreCase);

            // Material en WIP: si se liberó a producción y no se aplicó, regresa del
            // almacén WIP al de insumos.
            bool enWip = false; int idAlmWip = 0;
            // Only an order that was not applied can still have material sitting in WIP. An
            // applied order already consumed it from WIP during application.
            if (!yaAplicada && ColumnaExiste(cnn, trx, "OrdenesProduccion", "MaterialEnWip"))
            {
                using var cmd = new SqlCommand("SELECT ISNULL(MaterialEnWip,0) FROM dbo.OrdenesProduccion WHERE IdOrden=@id", cnn, trx);
                cmd.Parameters.AddWithValue("@id", idOrden);
                enWip = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            // The WIP return uses the planned quantities, the same ones the release moved out.
            if (enWip && UsarWip(out idAlmWip) && idAlmWip != idAlmacenInsumos)
            {
                var insumos = LeerInsumosPlaneados(cnn, trx, idOrden);
                var sale = new List<InventarioService.LineaMovimiento>();
                var entra = new List<InventarioService.LineaMovimiento>();
                foreach (var (art, cant) in insumos)
                {
                    if (cant <= 0) continue;
                    decimal cu = LeerCostoInsumo(cnn, trx, art, idAlmacenInsumos);
                    sale.Add(new InventarioService.LineaMovimiento { IdArticulo = art, Cantidad = cant, CostoUnitario = cu });
                    entra.Add(new InventarioService.LineaMovimiento { IdArticulo = art, Cantidad = cant, CostoUnitario = cu });
                }
                if (sale.Count > 0)
                {
                    // Sale del WIP y entra en el almacén de insumos, al mismo costo.
                    InventarioService.RegistrarMovimiento("Ajuste Salida", idAlmWip, Nombrados(cnn, trx, sale),
                        ObservacionKardex("Cancelación", folio, folioDocumento, "salida de proceso/WIP"), trx, idOrden, null,
                        null, false, folio, "OrdenProduccion", false);
                    InventarioService.RegistrarMovimiento("Ajuste Entrada", idAlmacenInsumos, Nombrados(cnn, trx, entra),
                        ObservacionKardex("Cancelación", folio, folioDocumento, "retorno de proceso/WIP a insumos"), trx, idOrden, null,
                        null, false, folio, "OrdenProduccion", false);
                }
                // The flag is cleared so that a later flow does not treat the material as still in
                // process.
                using var cmdWip = new SqlCommand("UPDATE dbo.OrdenesProduccion SET MaterialEnWip=0 WHERE IdOrden=@id", cnn, trx);
                cmdWip.Parameters.AddWithValue("@id", idOrden);
                cmdWip.ExecuteNonQuery();
            }

            if (yaAplicada)
            {
                // Insumos que efectivamente se consumieron → re-entran al almacén.
                var entRegresa = new List<InventarioService.LineaMovimiento>();
                // Reverses CantidadConsumida, which application filled in. In WIP mode consumption
                // came partly from WIP and partly from inputs, but everything re-enters the inputs
                // warehouse.
                using (var cmd = new SqlCommand(
                    "SELECT IdArticuloInsumo, ISNULL(CantidadConsumida,0) AS C FROM dbo.OrdenProduccionInsumos WHERE IdOrden=@id", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@id", idOrden);
                    using var rd = cmd.ExecuteReader();
                    while (rd.Read())
                    {
                        decimal cant = Convert.ToDecimal(rd["C"]);
                        if (cant <= 0) continue;
                        // Cost is sent as 0 here; the reversal relies on the quantities recorded
                        // at application time, not on the unit costs.
                        entRegresa.Add(new InventarioService.LineaMovimiento { IdArticulo = Convert.ToInt32(rd["IdArticuloInsumo"]), Cantidad = cant, CostoUnitario = 0m });
                    }
                }
                if (entRegresa.Count > 0)
                {
                    InventarioService.RegistrarMovimiento("Ajuste Entrada", idAlmacenInsumos, Nombrados(cnn, trx, entRegresa),
                        ObservacionKardex("Cancelación", folio, folioDocumento, "reverso de insumos"), trx, idOrden, null,
                        null, false, folio, "OrdenProduccion", false);
                }

                // Producto terminado y subproductos → se retiran del almacén.
                var salPT = new List<InventarioService.LineaMovimiento>();
                using (var cmd = new SqlCommand(
                    "SELECT IdArticulo, ISNULL(Cantidad,0) AS C FROM dbo.OrdenProduccionResultados WHERE IdOrden=@id", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@id", idOrden);
                    using var rd = cmd.ExecuteReader();
                    while (rd.Read())
                    {
                        decimal cant = Convert.ToDecimal(rd["C"]);
                        if (cant <= 0) continue;
                        salPT.Add(new InventarioService.LineaMovimiento { IdArticulo = Convert.ToInt32(rd["IdArticulo"]), Cantidad = cant, CostoUnitario = 0m });
                    }
                }
                if (salPT.Count > 0)
                {
                    InventarioService.RegistrarMovimiento("Ajuste Salida", idAlmacenPT, Nombrados(cnn, trx, salPT),
                        ObservacionKardex("Cancelación", folio, folioDocumento, "reverso de producto terminado"), trx, idOrden, null,
                        null, false, folio, "OrdenProduccion", false);
                }
            }

            // Marca la orden cancelada.
            using (var cmd = new SqlCommand(
                $"UPDATE dbo.OrdenesProduccion SET Estado=N'Cancelada', FechaFin={Configuracion.HorarioSistema.SqlAhora()} WHERE IdOrden=@id", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@id", idOrden);
                cmd.ExecuteNonQuery();
            }

            return yaAplicada
                ? "Orden " + folio + " cancelada con reverso de inventario (insumos re-entrados, PT retirado)."
                : "Orden " + folio + " cancelada.";
        }

        // ============================================================= utilerías

        /// <summary>Completa clave y nombre de las líneas que no los traen, con una
        /// sola consulta por lote.</summary>
        private static List<InventarioService.LineaMovimiento> Nombrados(
            SqlConnection cnn, SqlTransaction? trx, List<InventarioService.LineaMovimiento> lineas)
        {
            // Lines that already carry a key or a name are kept as they are. Only one query is run
            // per call.
            var ids = lineas.Where(l => l.IdArticulo > 0
                    && string.IsNullOrWhiteSpace(l.Clave) && string.IsNullOrWhiteSpace(l.Nombre))
                .Select(l => l.IdArticulo).Distinct().ToList();
            if (ids.Count == 0) return lineas;
            var info = new Dictionary<int, (string Clave, string Nombre)>();
            using (var cmd = new SqlCommand(
                "SELECT IdArticulo, ISNULL(Clave, N'') AS Clave, ISNULL(NULLIF(Nombre, N''), ISNULL(Descripcion, N'')) AS Nombre " +
                "FROM dbo.Articulos WHERE IdArticulo IN (" +
                string.Join(", ", ids.Select((_, i) => "@a" + i)) + ")", cnn, trx))
            {
                for (int i = 0; i < ids.Count; i++) cmd.Parameters.Add("@a" + i, SqlDbType.Int).Value = ids[i];
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                    info[Convert.ToInt32(rd["IdArticulo"])] =
                        (rd["Clave"]?.ToString() ?? "", rd["Nombre"]?.ToString() ?? "");
            }
            foreach (var l in lineas)
                if (string.IsNullOrWhiteSpace(l.Clave) && string.IsNullOrWhiteSpace(l.Nombre)
                    && info.TryGetValue(l.IdArticulo, out var d)) { l.Clave = d.Clave; l.Nombre = d.Nombre; }
            return lineas;
        }

        private static bool ColumnaExiste(SqlConnection cnn, SqlTransaction? trx, string tabla, string columna)
            => EsquemaSabido.Columna(cnn, trx, tabla, columna);

        // ------------------------------------------------------------- costos

        /// <summary>
        /// Costo unitario vigente de un insumo en el almacén dado, según el método de
        /// costeo configurado: por capas, el de la cantidad a consumir; si no, el de la
        /// existencia en ese almacén, el último costo o el del catálogo.
        /// </summary>
        private static decimal LeerCostoInsumo(SqlConnection cnn, SqlTransaction? trx, int idArticulo, int idAlmacen, decimal cantidad = 0m)
        {
            var metodo = MetodoConfigurado();
            // Por capas (PEPS): el costo de la CANTIDAD que se va a consumir.
            if (metodo == MetodoCosteo.Peps && cantidad > 0m)
            {
                var porCapas = CapasCostoService.CostoUnitarioConsumoPeps(cnn, trx, idArticulo, idAlmacen, cantidad);
                if (porCapas > 0m) return porCapas;
            }
            var campo = MetodoCosteoHelper.ColumnaCosto(metodo);
            using var cmd = new SqlCommand(
                "SELECT TOP 1 ISNULL(NULLIF(e.[" + campo + "],0), ISNULL(NULLIF(e.CostoUltimo,0), ISNULL(a.Costo,0))) " +
                "FROM dbo.Articulos a " +
                "LEFT JOIN dbo.Existencias e ON e.IdArticulo = a.IdArticulo AND e.IdAlmacen = @alm " +
                "WHERE a.IdArticulo = @art", cnn, trx);
            cmd.Parameters.AddWithValue("@art", idArticulo);
            cmd.Parameters.AddWithValue("@alm", idAlmacen);
            var v = cmd.ExecuteScalar();
            return v == null || v == DBNull.Value ? 0m : Convert.ToDecimal(v);
        }

        /// <summary>
        /// Método de costeo configurado (Configuración → Movimientos). No toma un valor por
        /// defecto: si falla, la producción no se registra.
        /// </summary>
        private static MetodoCosteo MetodoConfigurado()
        {
            string raw;
            try
            {
                raw = LeerMetodoCosteo();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("No se pudo leer el método de costeo (Configuración → Movimientos). La producción no se registró para no costearla con otro método.", ex);
            }
            // A read failure stops the operation rather than costing with a default method. Only
            // the read is guarded here, not the parse.
            return MetodoCosteoHelper.Parse(raw);
        }

        /// <summary>
        /// A replaceable delegate, so the costing method source can be substituted.
        /// </summary>
        internal static Func<string> LeerMetodoCosteo = () =>
            new Configuracion.ConfigService().Get("MOV_METODO_COSTO");

        /// <summary>
        /// Mano de obra e indirectos capturados en OrdenProduccionCostos: el tipo MO (o
        /// sin tipo) suma a mano de obra; cualquier otro, a indirectos.
        /// </summary>
        private static (decimal ManoObra, decimal Indirectos) LeerCostosMOeIndirectos(SqlConnection cnn, SqlTransaction? trx, int idOrden)
        {
            decimal mo = 0m, ind = 0m;
            using var cmd = new SqlCommand(
                "SELECT ISNULL(Tipo,N'MO') AS Tipo, ISNULL(SUM(Monto),0) AS Monto " +
                "FROM dbo.OrdenProduccionCostos WHERE IdOrden=@id GROUP BY ISNULL(Tipo,N'MO')", cnn, trx);
            cmd.Parameters.AddWithValue("@id", idOrden);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var tipo = rd["Tipo"]?.ToString() ?? "MO";
                decimal monto = Convert.ToDecimal(rd["Monto"]);
                if (string.Equals(tipo, "MO", StringComparison.OrdinalIgnoreCase)) mo += monto;
                else ind += monto;
            }
            return (mo, ind);
        }

        /// <summary>Mano de obra de las operaciones de la orden: tiempo (real, o estándar
        /// si no hay real) × costo por hora del centro de trabajo. Cero si la orden no
        /// tiene operaciones o la tabla no existe.</summary>
        private static decimal LeerManoObraOperaciones(SqlConnection cnn, SqlTransaction? trx, int idOrden)
        {
            if (!ObjetoExiste(cnn, trx, "OrdenProduccionOperaciones")) return 0m;
            using var cmd = new SqlCommand(@"
                SELECT ISNULL(SUM(
                    (CASE WHEN ISNULL(o.TiempoRealMin,0) > 0 THEN o.TiempoRealMin ELSE ISNULL(o.TiempoEstandarMin,0) END) / 60.0
                    * ISNULL(ct.CostoHora,0)), 0)
                FROM dbo.OrdenProduccionOperaciones o
                LEFT JOIN dbo.CentrosTrabajo ct ON ct.IdCentroTrabajo = o.IdCentroTrabajo
                WHERE o.IdOrden = @id", cnn, trx);
            cmd.Parameters.AddWithValue("@id", idOrden);
            var v = cmd.ExecuteScalar();
            return v == null || v == DBNull.Value ? 0m : decimal.Round(Convert.ToDecimal(v), 4, MidpointRounding.AwayFromZero);
        }

        /// <summary>Mano de obra estándar de la orden: misma fórmula que
        /// <see cref="LeerManoObraOperaciones"/>, pero solo con tiempo estándar. Cero si
        /// no hay operaciones.</summary>
        private static decimal LeerManoObraEstandarOperaciones(SqlConnection cnn, SqlTransaction? trx, int idOrden)
        {
            if (!ObjetoExiste(cnn, trx, "OrdenProduccionOperaciones")) return 0m;
            using var cmd = new SqlCommand(@"
                SELECT ISNULL(SUM(ISNULL(o.TiempoEstandarMin,0) / 60.0 * ISNULL(ct.CostoHora,0)), 0)
                FROM dbo.OrdenProduccionOperaciones o
                LEFT JOIN dbo.CentrosTrabajo ct ON ct.IdCentroTrabajo = o.IdCentroTrabajo
                WHERE o.IdOrden = @id", cnn, trx);
            cmd.Parameters.AddWithValue("@id", idOrden);
            var v = cmd.ExecuteScalar();
            return v == null || v == DBNull.Value ? 0m : decimal.Round(Convert.ToDecimal(v), 4, MidpointRounding.AwayFromZero);
        }

        /// <summary>Mano de obra prevista de una orden: la de sus operaciones o, si es
        /// cero, la capturada en OrdenProduccionCostos. Cero ante cualquier error.</summary>
        public static decimal ManoObraPrevista(int idOrden)
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                using var trx = cnn.BeginTransaction();
                try
                {
                    var d = LeerManoObraOperaciones(cnn, trx, idOrden);
                    return d > 0m ? d : LeerCostosMOeIndirectos(cnn, trx, idOrden).ManoObra;
                }
                finally { try { trx.Rollback(); } catch { } }
            }
            catch { return 0m; }
        }

        // --------------------------------------------------------------- folio

        /// <summary>
        /// Folio consecutivo de la orden, con prefijo P y el número de caja.
        /// </summary>
        private static string GenerarFolioOrden(SqlConnection cnn, SqlTransaction? trx, int numeroCaja) =>
            new Servicios.FolioService().GenerarFolioEnTx(cnn, trx, "P", numeroCaja);

        // ----------------------------------------- lectura (sin escrituras)

        /// <summary>Receta derivada de la ficha del artículo, con avisos.</summary>
        public sealed record RecetaFicha(RecetaNodo? Arbol, IReadOnlyList<string> Avisos);

        /// <summary>Receta de una unidad del producto a partir de sus componentes
        /// (ArticulosCompuestos). Se ignoran el propio artículo y los renglones con
        /// cantidad no positiva, con un aviso; sin componentes usables el árbol es null.</summary>
        internal static RecetaFicha RecetaDeFicha(SqlConnection cnn, SqlTransaction? trx, int idArticuloPT)
        {
            if (idArticuloPT <= 0)
                throw new InvalidOperationException("Seleccione el producto terminado.");

            string pt = $"Artículo {idArticuloPT}";
            using (var cmd = new SqlCommand(@"
                SELECT ISNULL(Clave, '') AS Clave, ISNULL(NULLIF(Nombre, ''), ISNULL(Descripcion, '')) AS Nombre
                FROM dbo.Articulos WHERE IdArticulo = @id", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@id", idArticuloPT);
                using var rd = cmd.ExecuteReader();
                if (rd.Read()) pt = RotuloOId(rd["Clave"]?.ToString(), rd["Nombre"]?.ToString(), idArticuloPT);
            }

            var filas = new List<(int Id, decimal Cantidad, string Rotulo)>();
            using (var cmd = new SqlCommand(@"
                SELECT ac.IdArticuloComponente, ISNULL(ac.Cantidad, 1) AS Cantidad,
                       ISNULL(a.Clave, '') AS Clave, ISNULL(NULLIF(a.Nombre, ''), ISNULL(a.Descripcion, '')) AS Nombre
                FROM dbo.ArticulosCompuestos ac
                LEFT JOIN dbo.Articulos a ON a.IdArticulo = ac.IdArticuloComponente
                WHERE ac.IdArticuloCompuesto = @id
                ORDER BY ac.IdArticuloComponente", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@id", idArticuloPT);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    var id = Convert.ToInt32(rd[0]);
                    filas.Add((id, Convert.ToDecimal(rd[1]),
                        RotuloOId(rd["Clave"]?.ToString(), rd["Nombre"]?.ToString(), id)));
                }
            }

            var insumos = new List<InsumoReceta>();
            var avisos = new List<string>();
            foreach (var (id, cantidad, rotulo) in filas)
            {
                if (id == idArticuloPT)
                    avisos.Add($"La ficha de {pt} se incluye a sí misma como componente; ese renglón no se toma en cuenta.");
                else if (cantidad <= 0)
                    avisos.Add($"El componente {rotulo} tiene cantidad " +
                               $"{cantidad.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)} " +
                               $"en la ficha de {pt}; ese renglón no se toma en cuenta.");
                else
                    insumos.Add(new InsumoReceta(id, cantidad, 0m));
            }

            if (insumos.Count == 0)
            {
                avisos.Add(filas.Count == 0
                    ? pt + " no tiene componentes en su ficha (pestaña Componentes): " +
                      "sin ellos no se sabe qué insumos consume su producción."
                    : pt + " no tiene componentes en su ficha (pestaña Componentes) " +
                      "que se puedan usar: corrija los renglones señalados.");
                return new RecetaFicha(null, avisos);
            }

            // El artículo produce UNA unidad con estos componentes; el despiece
            // escala a la cantidad pedida.
            return new RecetaFicha(new RecetaNodo(
                1m, insumos, Array.Empty<SubReceta>()), avisos);
        }

        internal static string Rotulo(string? clave, string? nombre, string separador = " - ")
        {
            string cl = (clave ?? "").Trim();
            string no = (nombre ?? "").Trim();
            if (cl.Length > 0 && no.Length > 0) return cl + separador + no;
            return no.Length > 0 ? no : cl;
        }

        private static string RotuloOId(string? clave, string? nombre, int id)
        {
            string rotulo = Rotulo(clave, nombre);
            return rotulo.Length > 0 ? rotulo : $"Artículo {id}";
        }

        // ============================================================== CADUCIDAD PT

        /// <summary>El producto terminado maneja caducidad si su configuración de trazabilidad tiene control LOTE o CADUCIDAD.</summary>
        public static bool PTManejaCaducidad(int idArticuloPT)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            return PTManejaCaducidad(cnn, null, idArticuloPT);
        }

        internal static bool PTManejaCaducidad(SqlConnection cnn, SqlTransaction? trx, int idArticuloPT)
            => PTRequiereLoteOLanza(cnn, trx, idArticuloPT);

        /// <summary>Caducidad propuesta para el lote del PT: hoy + sus días de vida.
        /// Null si el PT no maneja caducidad o no tiene días de vida.</summary>
        public static DateTime? CaducidadPropuestaPT(int idArticuloPT)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            return CaducidadPropuestaPT(cnn, null, idArticuloPT);
        }

        internal static DateTime? CaducidadPropuestaPT(SqlConnection cnn, SqlTransaction? trx, int idArticuloPT)
        {
            if (!PTManejaCaducidad(cnn, trx, idArticuloPT)) return null;
            return CalcularCaducidadPT(cnn, trx, idArticuloPT);
        }

        // ======================================================= consumo

        /// <summary>Insumos de la orden con su CONSUMO: el real capturado, o el planeado escalado a lo producido si todavía no se captura.</summary>
        internal static List<(int IdArticulo, decimal Cantidad, string Nombre)> LeerConsumoInsumos(
            SqlConnection cnn, SqlTransaction? trx, int idOrden, decimal cantPlaneada, decimal cantidadProducida,
            Dictionary<int, decimal>? planeadoPorArt = null)
        {
            // With a zero planned quantity the factor is 1, so planned quantities are used
            // unscaled. Example: 100 planned, 80 produced → factor 0.8, and 5 kg planned becomes 4
            // kg.
            decimal factor = cantPlaneada > 0m ? cantidadProducida / cantPlaneada : 1m;
            string colReal = ColumnaExiste(cnn, trx, "OrdenProduccionInsumos", "CantidadReal")
                ? "i.CantidadReal" : "CAST(NULL AS DECIMAL(18,4))";
            var res = new List<(int, decimal, string)>();
            using var cmd = new SqlCommand($@"
                    SELECT i.IdArticuloInsumo, ISNULL(i.CantidadPlaneada,0) AS Planeado,
                           {colReal} AS Real_,
                           ISNULL(NULLIF(a.Clave,''),'') AS Clave, ISNULL(NULLIF(a.Nombre,''),ISNULL(a.Descripcion,'')) AS Nombre
                    FROM dbo.OrdenProduccionInsumos i
                    LEFT JOIN dbo.Articulos a ON a.IdArticulo = i.IdArticuloInsumo
                    WHERE i.IdOrden = @id", cnn, trx);
            cmd.Parameters.AddWithValue("@id", idOrden);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                int art = Convert.ToInt32(rd["IdArticuloInsumo"]);
                decimal planeado = Convert.ToDecimal(rd["Planeado"]);
                decimal cons = rd["Real_"] != DBNull.Value
                    ? decimal.Round(Convert.ToDecimal(rd["Real_"]), 4, MidpointRounding.AwayFromZero)
                    : decimal.Round(planeado * factor, 4, MidpointRounding.AwayFromZero);
                res.Add((art, cons, rd["Nombre"]?.ToString() ?? ""));
                // Records the unscaled planned quantity, which is what was released to WIP.
                if (planeadoPorArt != null) planeadoPorArt[art] = planeado;
            }
            return res;
        }

        /// <summary>
        /// Insumo de la orden que trae menos unidades con caducidad vigente de lo que el consumo
        /// necesita: tomar el resto de lotes caducados requiere autorización.
        /// </summary>
        public sealed record InsumoLoteCaducado(int IdArticulo, string Nombre, decimal Consumida,
            decimal DeVigentes, decimal PorAutorizar, IReadOnlyList<LoteParaSalida> Vencidos);

        /// <summary>
        /// Revisión previa de los insumos que no traen suficiente vigente para la cantidad
        /// producida, para pedir autorización antes de aplicar la orden.
        /// </summary>
        public static List<InsumoLoteCaducado> RevisarLotesCaducados(int idOrden, decimal cantidadProducida)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            return RevisarLotesCaducados(cnn, null, idOrden, cantidadProducida);
        }

        internal static List<InsumoLoteCaducado> RevisarLotesCaducados(
            SqlConnection cnn, SqlTransaction? trx, int idOrden, decimal cantidadProducida)
        {
            var revision = new List<InsumoLoteCaducado>();
            if (idOrden <= 0 || cantidadProducida <= 0m) return revision;

            int idAlmIns;
            decimal cantPlaneada;
            using (var cmd = new SqlCommand(
                "SELECT IdAlmacenInsumos, CantidadPlaneada FROM dbo.OrdenesProduccion WHERE IdOrden = @id", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@id", idOrden);
                using var rd = cmd.ExecuteReader();
                if (!rd.Read()) return revision;
                idAlmIns = Convert.ToInt32(rd["IdAlmacenInsumos"]);
                cantPlaneada = Convert.ToDecimal(rd["CantidadPlaneada"]);
            }
            var consumo = LeerConsumoInsumos(cnn, trx, idOrden, cantPlaneada, cantidadProducida);
            return RevisarLotesCaducados(cnn, trx, idAlmIns, consumo);
        }

        internal static List<InsumoLoteCaducado> RevisarLotesCaducados(
            SqlConnection cnn, SqlTransaction? trx, int idAlmacenInsumos,
            IEnumerable<(int IdArticulo, decimal Cantidad, string Nombre)>? consumo)
        {
            var revision = new List<InsumoLoteCaducado>();
            var lineas = (consumo ?? new List<(int IdArticulo, decimal Cantidad, string Nombre)>()).ToList();
            if (lineas.Count == 0) return revision;

            string nombreAlm = NombreAlmacen(cnn, trx, idAlmacenInsumos);
            var trz = new TrazabilidadService();
            var hoy = Configuracion.HorarioSistema.Ahora();
            foreach (var (idArt, cant, nombreArt) in lineas)
            {
                if (cant <= 0) continue;
                var lotes = trz.ObtenerLotesActivos(cnn, trx, idArt, nombreAlm)
                    .Select(l => new LoteParaSalida(l.IdLote, l.NumeroLote, l.FechaCaducidad, l.Estado, l.CantidadActual))
                    .ToList();
                // Inputs without lots have nothing to authorise.
                if (lotes.Count == 0) continue;   // sin lote: no hay nada que autorizar

                var plan = LoteCaducado.Planear(lotes, cant, hoy, TipoSalidaLote.Produccion);
                // Only inputs whose valid stock falls short and that have expired lots available
                // appear in the review.
                if (!plan.RequiereAutorizacion) continue;
                revision.Add(new InsumoLoteCaducado(idArt, nombreArt, cant, plan.DeVigentes, plan.CaducadoSinTomar,
                    lotes.Where(l => LoteCaducado.EstaCaducado(l.FechaCaducidad, l.Estado, hoy)).ToList()));
            }
            return revision;
        }
    }
}
