using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Inventario
{
    /// <summary>
    /// Servicio de costeo al recibir compras y traspasos.
    ///
    /// Este archivo es la fachada: obtiene la cnn/trx, lee la existencia y persiste los costos
    /// en dbo.Existencias. La regla de negocio del promedio está en
    /// IxriZo.Core.Inventario.CostoPromedioEntrada.
    /// </summary>
    public static class CostosService
    {
        /// <summary>
        /// Caches only a positive check: once the column is found the flag stays true for the life
        /// of the process, while a missing column is checked again on every call.
        /// </summary>
        private static volatile bool _hayColumnaProductoTerminado;

        /// <summary>
        /// Actualiza los costos del artículo en el almacén al recibir una compra y los propaga
        /// a los otros almacenes y a los productos terminados que lo usan como insumo.
        /// </summary>
        public static void ActualizarCostoPorCompra(
            int idArticulo, int idAlmacen, decimal cantidadCompra, decimal costoUnitario,
            SqlTransaction trx = null,
            List<(int IdArticulo, decimal Anterior, decimal Nuevo)> compuestosMovidos = null)
        {
            // Invalid input returns silently: nothing is written and no error is raised.
            if (idArticulo <= 0 || idAlmacen <= 0 || costoUnitario <= 0m) return;

            // Runs inside the caller's transaction when one is given; otherwise it opens its own
            // and commits it.
            EjecutarEnTransaccion(trx, (cnn, t) =>
            {
                // Lee costo promedio previo, NumCostos y existencia del almacén.
                var (anterior, numCostos, existPrevia) = LeerPromedioNumYExistencia(cnn, t, idArticulo, idAlmacen);

                // The prior average, count and stock must be read before the upsert, because the
                // upsert replaces them.
                var plan = IxriZo.Core.Inventario.CostoPromedioEntrada.Calcular(
                    CostoPromedioConfig.Metodo, anterior, numCostos, existPrevia, cantidadCompra, costoUnitario);

                // The last cost is always the purchase price. The average and count come from the
                // core plan.
                UpsertCostosExistencia(cnn, t, idArticulo, idAlmacen,
                    costoUltimo: costoUnitario,
                    costoPromedio: plan.Promedio,
                    numCostos: plan.NumCostos);

                // Capa FIFO: registra el costo de la entrada.
                CapasCostoService.AgregarCapa(idArticulo, idAlmacen, cantidadCompra, costoUnitario,
                    t, "Compra");

                // Sincronizar también en dbo.Articulos
                InventarioService.ActualizarCostoArticulo(idArticulo, costoUnitario, t);

                // Propagar el costo de compra a los OTROS almacenes del artículo.
                PropagarAOtrosAlmacenes(cnn, t, idArticulo, idAlmacen, costoUnitario);

                // Si este artículo es insumo de un producto terminado, su costo se recalcula río arriba.
                var proxy = new System.Collections.Generic.HashSet<int> { idArticulo };
                // The set starts with the purchased item itself, so a recipe that leads back to it
                // stops the walk instead of recursing forever.
                PropagarCostoACompuestos(cnn, t, idArticulo, idAlmacen, proxy, compuestosMovidos);
            });
        }

        /// <summary>
        /// Actualiza el costo de forma directa y manual, sin depender de las existencias ni
        /// del método de promedio (para edición manual del catálogo).
        /// Fórmula: actualiza Articulos.Costo y si existe la columna, Existencias.CostoUltimo/Promedio puntualmente.
        /// </summary>
        public static void ActualizarCostoManual(
            int idArticulo, decimal costoUnitario, SqlTransaction trx = null)
        {
            // Same silent return as the purchase path when the id or cost is not positive.
            if (idArticulo <= 0 || costoUnitario <= 0m) return;

            EjecutarEnTransaccion(trx, (cnn, t) =>
            {
                InventarioService.ActualizarCostoArticulo(idArticulo, costoUnitario, t);

                // Si el artículo ya existe en Existencias, actualizar sus costos de forma directa
                string sql = $@"
IF COL_LENGTH('dbo.Existencias','CostoUltimo') IS NOT NULL
BEGIN
    UPDATE dbo.Existencias
    SET CostoUltimo       = @Costo,
        CostoPromedio     = CASE
                              WHEN CostoPromedio = 0 OR Existencia <= 0 THEN @Costo
                              ELSE CostoPromedio
                            END,
        FechaUltimoCosto  = {Configuracion.HorarioSistema.SqlAhora()}
    WHERE IdArticulo = @IdArticulo;
END";
                // Touches every warehouse row of the item. The average is replaced only where it
                // is 0 or where there is no stock; otherwise the accumulated average is kept.
                using (var cmd = new SqlCommand(sql, cnn, t))
                {
                    cmd.Parameters.AddWithValue("@Costo",       costoUnitario);
                    cmd.Parameters.AddWithValue("@IdArticulo",  idArticulo);
                    cmd.ExecuteNonQuery();
                }

                // Propagar a compuestos que usen este insumo
                var almacenes = ObtenerAlmacenesConRegistro(cnn, t, idArticulo);
                // Each warehouse gets a fresh visited set. A compound already reached in one
                // warehouse must still be recalculated in the others, because recipe costs are
                // read per warehouse.
                foreach (int alm in almacenes)
                {
                    var proxy = new System.Collections.Generic.HashSet<int> { idArticulo };
                    PropagarCostoACompuestos(cnn, t, idArticulo, alm, proxy);
                }
            });
        }

        /// <summary>
        /// Fija el costo de un artículo en un almacén por valor absoluto (botón Editar costo).
        /// No recalcula por promedio ni mezcla con existencias de otro almacén.
        ///
        /// Si el artículo todavía no tiene fila de existencias en ese almacén se crea una con
        /// existencia 0 (queda lista para entradas posteriores). El cambio se propaga al
        /// compuesto si el artículo es insumo de uno.
        /// </summary>
        public static void ActualizarCostoManualAlmacen(
            int idArticulo, int idAlmacen, decimal costoUnitario,
            SqlTransaction trx = null)
        {
            if (idArticulo <= 0 || idAlmacen <= 0 || costoUnitario <= 0m) return;

            EjecutarEnTransaccion(trx, (cnn, t) =>
            {
                InventarioService.ActualizarCostoArticulo(idArticulo, costoUnitario, t);

                bool existeFila;
                // COUNT(1) always returns a row, so the null fallback is never the deciding path
                // here.
                using (var chk = new SqlCommand(
                    "SELECT COUNT(1) FROM dbo.Existencias WHERE IdArticulo = @IdArticulo AND IdAlmacen = @IdAlmacen",
                    cnn, t))
                {
                    chk.Parameters.AddWithValue("@IdArticulo", idArticulo);
                    chk.Parameters.AddWithValue("@IdAlmacen",  idAlmacen);
                    existeFila = Convert.ToInt32(chk.ExecuteScalar() ?? 0) > 0;
                }

                if (existeFila)
                {
                    // Same rule as the catalogue-wide edit, limited to one warehouse: the average
                    // changes only if it is 0 or the stock is not positive.
                    string sql = $@"
IF COL_LENGTH('dbo.Existencias','CostoUltimo') IS NOT NULL
    UPDATE dbo.Existencias
    SET CostoUltimo      = @Costo,
        CostoPromedio    = CASE WHEN CostoPromedio = 0 OR Existencia <= 0 THEN @Costo ELSE CostoPromedio END,
        FechaUltimoCosto = {Configuracion.HorarioSistema.SqlAhora()}
    WHERE IdArticulo = @IdArticulo AND IdAlmacen = @IdAlmacen;";
                    using (var cmd = new SqlCommand(sql, cnn, t))
                    {
                        cmd.Parameters.AddWithValue("@Costo",       costoUnitario);
                        cmd.Parameters.AddWithValue("@IdArticulo",  idArticulo);
                        cmd.Parameters.AddWithValue("@IdAlmacen",   idAlmacen);
                        cmd.ExecuteNonQuery();
                    }
                }
                else
                {
                    // A new row starts with stock 0 and both costs equal to the given cost, with
                    // NumCostos 1.
                    UpsertCostosExistencia(cnn, t, idArticulo, idAlmacen,
                                           costoUnitario, costoUnitario, numCostos: 1);
                }

                var proxy = new System.Collections.Generic.HashSet<int> { idArticulo };
                PropagarCostoACompuestos(cnn, t, idArticulo, idAlmacen, proxy);
            });
        }

        /// <summary>
        /// El costo de un artículo COMPUESTO se DERIVA de su receta
        /// — Σ (cantidad del insumo × costo del insumo), en el almacén indicado.
        /// Idempotente: recalcula y persiste.
        /// Devuelve el costo calculado.
        /// </summary>
        public static decimal RecalcularCostoCompuesto(int idArticuloCompuesto, int idAlmacen,
                                                       SqlTransaction trx = null)
        {
            // Invalid ids return 0 without opening a connection.
            if (idArticuloCompuesto <= 0 || idAlmacen <= 0) return 0m;

            decimal resultado = 0m;
            EjecutarEnTransaccion(trx, (cnn, t) =>
            {
                // Si el artículo NO es producto terminado, salir.
                if (!IxriZo.Core.Inventario.CostoCompuesto.SeDerivaDeLaReceta(
                        EsProductoTerminado(cnn, t, idArticuloCompuesto)))
                    return;

                resultado = RecalcularCostoCompuestoInterno(cnn, t, idArticuloCompuesto, idAlmacen);
            });

            // Stays 0 when the item is not a finished product or has no costed components.
            return resultado;
        }

        /// <summary>
        /// Verifica si un artículo es producto terminado (columna EsProductoTerminado de
        /// dbo.Articulos). Cachea el chequeo de existencia de la columna para minimizar queries.
        /// </summary>
        private static bool EsProductoTerminado(SqlConnection cnn, SqlTransaction t, int idArticulo)
        {
            // Cache del chequeo de existencia de la columna (evita ir al catálogo a cada rato).
            if (!_hayColumnaProductoTerminado)
            {
                using var chk = new SqlCommand(
                    @"SELECT CASE WHEN COL_LENGTH('dbo.Articulos','EsProductoTerminado') IS NULL THEN 0 ELSE 1 END",
                    cnn, t);
                // Returns false without setting the flag, so a column added later is picked up on
                // the next call.
                if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) != 1) return false;
                _hayColumnaProductoTerminado = true;
            }
            using var cmd = new SqlCommand(
                @"SELECT ISNULL(CONVERT(INT, EsProductoTerminado), 0) FROM dbo.Articulos WHERE IdArticulo = @IdArticulo",
                cnn, t);
            cmd.Parameters.AddWithValue("@IdArticulo", idArticulo);
            var obj = cmd.ExecuteScalar();
            return obj != null && obj != DBNull.Value && Convert.ToInt32(obj) == 1;
        }

        /// <summary>
        /// Recalcula el costo de un artículo compuesto asumiendo ya abierta la transacción.
        /// Uso interno para propagación.
        /// El cálculo del costo de cada insumo es la regla del core.
        /// </summary>
        private static decimal RecalcularCostoCompuestoInterno(SqlConnection cnn, SqlTransaction t,
            int idCompuesto, int idAlmacen,
            List<(int IdArticulo, decimal Anterior, decimal Nuevo)>? movidos = null)
        {
            decimal costoPromedio = 0m, costoUltimo = 0m;

            // MAX(NULLIF(..., 0)) skips zero costs, so a component with no costed row in this
            // warehouse contributes 0 through the ISNULL. A component without a row in
            // dbo.Articulos is dropped entirely by the INNER JOIN. A NULL quantity counts as 1.
            using (var cmd = new SqlCommand(@"
SELECT ac.IdArticuloComponente,
       ISNULL(ac.Cantidad, 1)    AS Cantidad,
       ISNULL(e.CostoUltimo, 0)   AS CostoUltimoAlm,
       ISNULL(e.CostoPromedio, 0) AS CostoPromedioAlm
FROM dbo.ArticulosCompuestos ac
INNER JOIN dbo.Articulos a ON a.IdArticulo = ac.IdArticuloComponente
LEFT JOIN (SELECT IdArticulo,
                  MAX(NULLIF(CostoUltimo, 0))   AS CostoUltimo,
                  MAX(NULLIF(CostoPromedio, 0)) AS CostoPromedio
           FROM dbo.Existencias
           WHERE IdAlmacen = @IdAlmacen
           GROUP BY IdArticulo) e ON e.IdArticulo = ac.IdArticuloComponente
WHERE ac.IdArticuloCompuesto = @IdCompuesto", cnn, t))
            {
                cmd.Parameters.AddWithValue("@IdCompuesto", idCompuesto);
                cmd.Parameters.AddWithValue("@IdAlmacen",   idAlmacen);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var cant            = r["Cantidad"]           == DBNull.Value ? 1m : Convert.ToDecimal(r["Cantidad"]);
                    var insumoCostoUlt  = Convert.ToDecimal(r["CostoUltimoAlm"]);
                    var insumoCostoProm = Convert.ToDecimal(r["CostoPromedioAlm"]);
                    // Producto terminado: se deriva de la SUMA del costo de su receta (qty × costo del insumo).
                    var insumoCosto = IxriZo.Core.Inventario.CostoCompuesto.Insumo(
                        IxriZo.Core.Inventario.MetodoCosteo.Ultimo,
                        insumoCostoUlt, insumoCostoProm, 0m);
                    // Both sums walk the same recipe and differ only in which cost the core picks
                    // for each component. For example, 2 × 10.00 + 0.5 × 4.00 = 22.00.
                    costoUltimo   += cant * insumoCosto.Unitario;
                    costoPromedio += cant * IxriZo.Core.Inventario.CostoCompuesto.Insumo(
                        IxriZo.Core.Inventario.MetodoCosteo.Promedio,
                        insumoCostoUlt, insumoCostoProm, 0m).Unitario;
                }
            }

            // Rounds to 4 decimals, with halves going away from zero: 1.23455 becomes 1.2346.
            costoPromedio = decimal.Round(costoPromedio, 4, MidpointRounding.AwayFromZero);
            costoUltimo   = decimal.Round(costoUltimo, 4, MidpointRounding.AwayFromZero);
            // With no costed components, nothing is written and the stored costs of the compound
            // stay as they were.
            if (costoPromedio <= 0m && costoUltimo <= 0m) return 0m; // sin componentes con costo

            // The previous average must be read before the upsert below overwrites it. Only a real
            // change to a positive average is recorded.
            if (movidos != null)
            {
                // Se lee el costo promedio anterior antes del UPSERT para registrar el cambio.
                decimal costoPromedioAnterior = LeerCostoPromedioYNum(cnn, t, idCompuesto, idAlmacen).Promedio;
                if (costoPromedio > 0m && costoPromedioAnterior != costoPromedio)
                    movidos.Add((idCompuesto, costoPromedioAnterior, costoPromedio));
            }

            // NumCostos is reset to 1 because a derived cost is not an accumulated average of
            // entries.
            UpsertCostosExistencia(cnn, t, idCompuesto, idAlmacen, costoUltimo, costoPromedio, 1);
            // dbo.Articulos receives the last cost, which is also the value returned.
            InventarioService.ActualizarCostoArticulo(idCompuesto, costoUltimo, t);
            return costoUltimo;
        }

        /// <summary>
        /// Propagación río arriba: si algún compuesto usa
        /// <paramref name="idComponente"/> como insumo, recalcula su costo y repropaga hacia arriba.
        /// <paramref name="visitados"/> evita ciclos; el recálculo es idempotente.
        /// </summary>
        private static void PropagarCostoACompuestos(SqlConnection cnn, SqlTransaction t,
            int idComponente, int idAlmacen, HashSet<int> visitados,
            List<(int IdArticulo, decimal Anterior, decimal Nuevo)>? movidos = null)
        {
            var padres = new List<int>();
            using (var cmd = new SqlCommand(@"
SELECT DISTINCT IdArticuloCompuesto
FROM dbo.ArticulosCompuestos
WHERE IdArticuloComponente = @IdComponente", cnn, t))
            {
                cmd.Parameters.AddWithValue("@IdComponente", idComponente);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    int id = Convert.ToInt32(r["IdArticuloCompuesto"]);
                    // Parents already on the current path are filtered here, so a cycle stops the
                    // walk. A parent reachable by two paths is processed once per path, so it ends
                    // with the latest cost of every input.
                    if (id > 0 && !visitados.Contains(id)) padres.Add(id);
                }
            }
            // Solo se recalcula el padre si es producto terminado: uno que NO es producto terminado
            // se compra a costo y NO se deriva de su receta.
            foreach (int padre in padres)
            {
                // The parent stays on the current path while its own parents are walked, and
                // leaves it afterwards so another path can recalculate it again.
                visitados.Add(padre);
                if (IxriZo.Core.Inventario.CostoCompuesto.SeDerivaDeLaReceta(EsProductoTerminado(cnn, t, padre)))
                {
                    // The parent is recalculated before its own parents are walked, because they
                    // read its freshly stored cost.
                    RecalcularCostoCompuestoInterno(cnn, t, padre, idAlmacen, movidos);
                    PropagarCostoACompuestos(cnn, t, padre, idAlmacen, visitados, movidos);
                }
                visitados.Remove(padre);
            }
        }


        /// <summary>
        /// Lee CostoPromedio y NumCostos juntos de la misma fila del almacén, prefiriendo la
        /// fila con costo.
        /// </summary>
        private static (decimal Promedio, int NumCostos) LeerCostoPromedioYNum(
            SqlConnection cnn, SqlTransaction t, int idArticulo, int idAlmacen)
        {
            // UPDLOCK with HOLDLOCK keeps the row, or the empty range, locked until the
            // transaction ends, so concurrent entries cannot both read the same prior average. If
            // several rows match, the one with a non-zero average wins, then the one with the
            // highest NumCostos. If either column is missing, the ELSE branch returns no rows and
            // the result is (0, 0).
            const string sqlNueva = @"
IF COL_LENGTH('dbo.Existencias','CostoPromedio') IS NOT NULL
   AND COL_LENGTH('dbo.Existencias','NumCostos') IS NOT NULL
    SELECT TOP 1 ISNULL(CostoPromedio,0) AS CostoPromedio, ISNULL(NumCostos,0) AS NumCostos
    FROM dbo.Existencias WITH (UPDLOCK, HOLDLOCK) WHERE IdArticulo = @IdArticulo AND IdAlmacen = @IdAlmacen
    ORDER BY CASE WHEN ISNULL(CostoPromedio,0) > 0 THEN 0 ELSE 1 END, ISNULL(NumCostos,0) DESC
ELSE
    SELECT CAST(0 AS DECIMAL(18,4)) AS CostoPromedio, 0 AS NumCostos
    WHERE 1 = 0";

            using var cmd = new SqlCommand(sqlNueva, cnn, t);
            cmd.Parameters.AddWithValue("@IdArticulo", idArticulo);
            cmd.Parameters.AddWithValue("@IdAlmacen",  idAlmacen);
            using var r = cmd.ExecuteReader();
            // Covers both a missing row and the ELSE branch above, which never yields a row.
            if (!r.Read()) return (0m, 0);
            decimal p = r["CostoPromedio"] == DBNull.Value ? 0m : Convert.ToDecimal(r["CostoPromedio"]);
            int n = r["NumCostos"] == DBNull.Value ? 0 : Convert.ToInt32(r["NumCostos"]);
            return (p, n);
        }

        /// <summary>
        /// Costo promedio vigente de un artículo en un almacén, leído dentro de la trx
        /// indicada (o en una propia). Si la columna no existe, el artículo no tiene fila o
        /// hay un error, devuelve 0.
        /// </summary>
        public static decimal CostoPromedioActual(int idArticulo, int idAlmacen, SqlTransaction? trx = null)
        {
            decimal costo = 0m;
            try
            {
                EjecutarEnTransaccion(trx, (cnn, t) =>
                {
                    var (promedio, _) = LeerCostoPromedioYNum(cnn, t, idArticulo, idAlmacen);
                    costo = promedio;
                });
            }
            catch (Exception ex) { AppLogger.Debug("[CostosService.CostoPromedioActual] " + ex.Message); }
            return costo;
        }

        /// <summary>
        /// Lee costo promedio, NumCostos y existencia del artículo en el almacén.
        /// Si la lectura de la existencia falla, se toma 0.
        /// </summary>
        private static (decimal Promedio, int NumCostos, decimal Existencia) LeerPromedioNumYExistencia(
            SqlConnection cnn, SqlTransaction t, int idArticulo, int idAlmacen)
        {
            var (promedio, num) = LeerCostoPromedioYNum(cnn, t, idArticulo, idAlmacen);
            decimal existencia = 0m;
            try
            {
                // SUM folds duplicate rows for the same warehouse into one quantity. A missing row
                // gives 0. The same locks as the average read are taken.
                using var cmd = new SqlCommand(
                    "SELECT ISNULL(SUM(Existencia),0) FROM dbo.Existencias WITH (UPDLOCK, HOLDLOCK) WHERE IdArticulo = @IdArticulo AND IdAlmacen = @IdAlmacen",
                    cnn, t);
                cmd.Parameters.AddWithValue("@IdArticulo", idArticulo);
                cmd.Parameters.AddWithValue("@IdAlmacen",  idAlmacen);
                var obj = cmd.ExecuteScalar();
                existencia = obj == null || obj == DBNull.Value ? 0m : Convert.ToDecimal(obj);
            }
            catch { existencia = 0m; }
            return (promedio, num, existencia);
        }

        /// <summary>
        /// Lectura de existencia + costo promedio en una sola query.
        /// </summary>
        private static (decimal Existencia, decimal CostoPromedio) LeerExistenciaYCostoPromedio(
            SqlConnection cnn, SqlTransaction t, int idArticulo, int idAlmacen)
        {
            const string sqlNueva = @"
IF COL_LENGTH('dbo.Existencias','CostoPromedio') IS NOT NULL
    SELECT ISNULL(Existencia, 0)   AS Existencia,
           ISNULL(CostoPromedio,0) AS CostoPromedio
    FROM dbo.Existencias
    WHERE IdArticulo = @IdArticulo AND IdAlmacen = @IdAlmacen
ELSE
    SELECT ISNULL(Existencia, 0) AS Existencia,
           CAST(0 AS DECIMAL(18,4)) AS CostoPromedio
    FROM dbo.Existencias
    WHERE IdArticulo = @IdArticulo AND IdAlmacen = @IdAlmacen";

            using var cmd = new SqlCommand(sqlNueva, cnn, t);
            cmd.Parameters.AddWithValue("@IdArticulo", idArticulo);
            cmd.Parameters.AddWithValue("@IdAlmacen",  idAlmacen);
            using var r = cmd.ExecuteReader();
            // A missing row is reported as 0 stock and a 0 average.
            if (!r.Read()) return (0m, 0m);

            decimal existencia = r["Existencia"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Existencia"]);
            decimal promedio   = r["CostoPromedio"] == DBNull.Value ? 0m : Convert.ToDecimal(r["CostoPromedio"]);
            return (existencia, promedio);
        }

        /// <summary>
        /// UPSERT a dbo.Existencias con CostoUltimo y CostoPromedio.
        /// Primero consulta las columnas existentes (por seguridad ante esquemas viejos).
        /// Columna NumCostos se incluye si existe.
        /// </summary>
        private static void UpsertCostosExistencia(
            SqlConnection cnn, SqlTransaction t,
            int idArticulo, int idAlmacen,
            decimal costoUltimo, decimal costoPromedio,
            int numCostos = 1)
        {
            // Chequeo dinámico de columna para mantener compatibilidad con esquemas más viejos
            bool hayNumCostos = ColumnaExisteExist(cnn, t, "NumCostos");
            // Both variants end with RETURN when CostoUltimo or CostoPromedio is missing, so on
            // such a schema no row is written or created.
            string sql = hayNumCostos
                ? $@"
IF COL_LENGTH('dbo.Existencias','CostoUltimo')   IS NULL
   OR COL_LENGTH('dbo.Existencias','CostoPromedio') IS NULL
    RETURN;

IF EXISTS (SELECT 1 FROM dbo.Existencias
           WHERE IdArticulo = @IdArticulo AND IdAlmacen = @IdAlmacen)
    UPDATE dbo.Existencias
       SET CostoUltimo      = @CostoUltimo,
           CostoPromedio    = @CostoPromedio,
           NumCostos        = @NumCostos,
           FechaUltimoCosto = {Configuracion.HorarioSistema.SqlAhora()}
     WHERE IdArticulo = @IdArticulo AND IdAlmacen = @IdAlmacen;
ELSE
    INSERT INTO dbo.Existencias
        (IdArticulo, IdAlmacen, Existencia, ExistenciaMinima, ExistenciaMaxima,
         CostoUltimo, CostoPromedio, NumCostos, FechaUltimoCosto, FechaUltimoMovimiento)
    VALUES
        (@IdArticulo, @IdAlmacen, 0, 0, 0,
         @CostoUltimo, @CostoPromedio, @NumCostos, {Configuracion.HorarioSistema.SqlAhora()}, {Configuracion.HorarioSistema.SqlAhora()});"
                : $@"
IF COL_LENGTH('dbo.Existencias','CostoUltimo')   IS NULL
   OR COL_LENGTH('dbo.Existencias','CostoPromedio') IS NULL
    RETURN;

IF EXISTS (SELECT 1 FROM dbo.Existencias
           WHERE IdArticulo = @IdArticulo AND IdAlmacen = @IdAlmacen)
    UPDATE dbo.Existencias
       SET CostoUltimo = @CostoUltimo, CostoPromedio = @CostoPromedio, FechaUltimoCosto = {Configuracion.HorarioSistema.SqlAhora()}
     WHERE IdArticulo = @IdArticulo AND IdAlmacen = @IdAlmacen;
ELSE
    INSERT INTO dbo.Existencias
        (IdArticulo, IdAlmacen, Existencia, ExistenciaMinima, ExistenciaMaxima,
         CostoUltimo, CostoPromedio, FechaUltimoCosto, FechaUltimoMovimiento)
    VALUES
        (@IdArticulo, @IdAlmacen, 0, 0, 0, @CostoUltimo, @CostoPromedio, {Configuracion.HorarioSistema.SqlAhora()}, {Configuracion.HorarioSistema.SqlAhora()});";

            using var cmd = new SqlCommand(sql, cnn, t);
            cmd.Parameters.AddWithValue("@IdArticulo",     idArticulo);
            cmd.Parameters.AddWithValue("@IdAlmacen",      idAlmacen);
            cmd.Parameters.AddWithValue("@CostoUltimo",    costoUltimo);
            cmd.Parameters.AddWithValue("@CostoPromedio",  costoPromedio);
            // A count of 0 or below is stored as 1, so a written row never has NumCostos 0.
            if (hayNumCostos) cmd.Parameters.AddWithValue("@NumCostos", Math.Max(1, numCostos));
            cmd.ExecuteNonQuery();
        }

        private static bool ColumnaExisteExist(SqlConnection cnn, SqlTransaction t, string columna)
        {
            try
            {
                return IxriZo.Helpers.EsquemaSabido.Columna(cnn, t, "Existencias", columna);
            }
            catch { return false; }
        }

        /// <summary>
        /// Lista los IdAlmacen donde un artículo tiene registro de Existencias.
        /// </summary>
        private static List<int> ObtenerAlmacenesConRegistro(SqlConnection cnn, SqlTransaction t, int idArticulo)
        {
            var ids = new List<int>();
            const string sql = @"
SELECT IdAlmacen FROM dbo.Existencias WHERE IdArticulo = @IdArticulo";
            using var cmd = new SqlCommand(sql, cnn, t);
            cmd.Parameters.AddWithValue("@IdArticulo", idArticulo);
            using var r = cmd.ExecuteReader();
            while (r.Read()) ids.Add(Convert.ToInt32(r["IdAlmacen"]));
            return ids;
        }

        /// <summary>
        /// Ejecuta la lógica en una transacción. Si ya se nos pasa una trx, se reutiliza.
        /// </summary>
        private static void EjecutarEnTransaccion(SqlTransaction? trx, Action<SqlConnection, SqlTransaction> accion)
        {
            // With a caller's transaction, this method never commits or rolls back; that stays
            // with the caller.
            if (trx != null)
            {
                accion(trx.Connection!, trx);
                return;
            }
            using var cnn = SqlConnectionFactory.OpenNew(
                "EjecutarEnTransaccion",
                "C:\\ixrizo-inst\\IxriZo\\Inventario\\CostosService.cs");
            using var t = cnn.BeginTransaction();
            try
            {
                accion(cnn, t);
                t.Commit();
            }
            catch
            {
                // Rollback errors are swallowed so that the original exception is the one
                // rethrown.
                try { t.Rollback(); } catch { /* ignorado */ }
                throw;
            }
        }

        // ───── Propagación del costo de compra a otros almacenes ─────

        /// <summary>
        /// Propaga el costo de compra a los otros almacenes del artículo según el plan de
        /// IxriZo.Core.Inventario.CostoPropagacion. Se usa la misma conexión/transacción del
        /// llamador; los errores se registran y no interrumpen la compra.
        /// </summary>
        private static void PropagarAOtrosAlmacenes(SqlConnection cnn, SqlTransaction t,
                                                    int idArticulo, int idAlmacenCompra,
                                                    decimal costoNuevo)
        {
            try
            {
                // When propagation is turned off in configuration, the other warehouses are left
                // untouched.
                if (!CostoPropagacionConfig.Propaga) return;

                var estados = new List<IxriZo.Core.Inventario.EstadoAlmacen>();
                // Reads every warehouse of the item, including the one that made the purchase; the
                // core plan decides which ones to write.
                using (var cmd = new SqlCommand(@"
SELECT IdAlmacen, ISNULL(Existencia,0), ISNULL(CostoPromedio,0)
FROM dbo.Existencias WITH (UPDLOCK, HOLDLOCK) WHERE IdArticulo = @a", cnn, t))
                {
                    cmd.Parameters.AddWithValue("@a", idArticulo);
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                        estados.Add(new IxriZo.Core.Inventario.EstadoAlmacen(
                            r.GetInt32(0), true,
                            r.IsDBNull(1) ? 0m : r.GetDecimal(1),
                            r.IsDBNull(2) ? 0m : r.GetDecimal(2)));
                }

                foreach (var plan in IxriZo.Core.Inventario.CostoPropagacion.Planear(
                             idAlmacenCompra, costoNuevo, estados, true))
                {
                    // Warehouses the plan marks as unchanged get no UPDATE and keep their
                    // FechaUltimoCosto.
                    if (!plan.HayQueEscribir) continue;
                    // The average column is added to the SET only when the plan changes it;
                    // otherwise only the last cost moves.
                    string sqlP = plan.TocaPromedio ? ", CostoPromedio = @cp" : string.Empty;
                    using var up = new SqlCommand($@"
IF COL_LENGTH('dbo.Existencias','CostoUltimo') IS NOT NULL
    UPDATE dbo.Existencias
       SET CostoUltimo = @cu{sqlP}, FechaUltimoCosto = {Configuracion.HorarioSistema.SqlAhora()}
     WHERE IdArticulo = @a AND IdAlmacen = @alm;", cnn, t);
                    up.Parameters.AddWithValue("@cu",  plan.CostoUltimo);
                    if (plan.TocaPromedio) up.Parameters.AddWithValue("@cp", plan.CostoPromedio);
                    up.Parameters.AddWithValue("@a",   idArticulo);
                    up.Parameters.AddWithValue("@alm", plan.IdAlmacen);
                    up.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged as warnings and not rethrown, so the purchase goes on with its
                // own warehouse already updated.
                AppLogger.Warn("[CostosService.PropagarAOtrosAlmacenes] " + ex.Message);
            }
        }

        // ───── Costo en el traspaso ─────

        /// <summary>
        /// Plan del costo con que entra un traspaso al almacén destino.
        /// </summary>
        public readonly struct CostoAlDestino
        {
            internal CostoAlDestino(int idArticulo, int idAlmacenDestino, decimal cantidad,
                decimal costo, decimal promedio, int numCostos)
            {
                IdArticulo = idArticulo;
                IdAlmacenDestino = idAlmacenDestino;
                Cantidad = cantidad;
                Costo = costo;
                Promedio = promedio;
                NumCostos = numCostos;
            }

            public int IdArticulo { get; }
            public int IdAlmacenDestino { get; }
            public decimal Cantidad { get; }
            public decimal Costo { get; }
            public decimal Promedio { get; }
            public int NumCostos { get; }
            /// <summary>
            /// A default-constructed plan has every field 0 and so never writes. This is how every
            /// early return from planning turns into a no-op.
            /// </summary>
            public bool HayQueEscribir =>
                IdArticulo > 0 && IdAlmacenDestino > 0 && Cantidad > 0m && Costo > 0m;
        }

        /// <summary>
        /// Planea y aplica en un solo paso el costo del origen al almacén destino de un traspaso.
        /// </summary>
        public static void LlevarCostoAlDestino(
            SqlConnection cnn, SqlTransaction t,
            int idArticulo, int idAlmacenOrigen, int idAlmacenDestino, decimal cantidad)
        {
            // Planning and applying share the caller's connection and transaction; neither one
            // opens its own.
            AplicarCostoAlDestino(cnn, t,
                PlanearCostoAlDestino(cnn, t, idArticulo, idAlmacenOrigen, idAlmacenDestino, cantidad));
        }

        /// <summary>
        /// Resuelve el costo del origen (CostoPromedio, CostoUltimo o Articulos.Costo, según
        /// la regla de Core.Inventario.CostoTraspaso) y calcula el promedio resultante en el
        /// destino. Solo aplica si la config CostoTraspaso LlevaCosto está activa.
        /// </summary>
        public static CostoAlDestino PlanearCostoAlDestino(
            SqlConnection cnn, SqlTransaction t,
            int idArticulo, int idAlmacenOrigen, int idAlmacenDestino, decimal cantidad)
        {
            try
            {
                // Returning default rather than throwing lets the transfer continue without moving
                // any cost.
                if (idArticulo <= 0 || idAlmacenDestino <= 0 || cantidad <= 0m)
                    return default;
                // Moving stock within one warehouse has no effect on cost.
                if (idAlmacenOrigen == idAlmacenDestino) return default;
                if (!CostoTraspasoConfig.LlevaCosto) return default;

                decimal origenCostoPromedio = 0m, origenCostoUltimo = 0m, costoArt = 0m;
                // Prefers a row with a non-zero average, then one with a non-zero last cost. If no
                // row exists, both stay 0 and the choice falls to Articulos.Costo through the core
                // rule.
                using (var st = new SqlCommand(
                    @"SELECT TOP 1 ISNULL(CostoPromedio,0), ISNULL(CostoUltimo,0) FROM dbo.Existencias WHERE IdArticulo = @a AND IdAlmacen = @alm
                      ORDER BY CASE WHEN ISNULL(CostoPromedio,0) > 0 THEN 0 WHEN ISNULL(CostoUltimo,0) > 0 THEN 1 ELSE 2 END", cnn, t))
                {
                    st.Parameters.AddWithValue("@a", idArticulo);
                    st.Parameters.AddWithValue("@alm", idAlmacenOrigen);
                    using var r = st.ExecuteReader();
                    if (r.Read())
                    {
                        origenCostoPromedio = r.IsDBNull(0) ? 0m : r.GetDecimal(0);
                        origenCostoUltimo   = r.IsDBNull(1) ? 0m : r.GetDecimal(1);
                    }
                }
                using (var sa = new SqlCommand("SELECT ISNULL(Costo,0) FROM dbo.Articulos WHERE IdArticulo = @a", cnn, t))
                {
                    sa.Parameters.AddWithValue("@a", idArticulo);
                    object? o = sa.ExecuteScalar();
                    costoArt = o == null || o == DBNull.Value ? 0m : Convert.ToDecimal(o);
                }
                var resuelto = IxriZo.Core.Inventario.CostoTraspaso.Resolver(
                    origenCostoPromedio, origenCostoUltimo, costoArt);
                // With no usable cost anywhere at the source, the destination is left as it is.
                if (!resuelto.HayCosto) return default;

                // The destination is read with update locks before its average is recomputed, just
                // like a purchase.
                var (promedioPrevio, numCostos, existPrevia) = LeerPromedioNumYExistencia(
                    cnn, t, idArticulo, idAlmacenDestino);
                var plan = IxriZo.Core.Inventario.CostoTraspaso.EntradaEnDestino(
                    CostoPromedioConfig.Metodo, promedioPrevio, numCostos, existPrevia,
                    cantidad, resuelto.Costo);
                return new CostoAlDestino(idArticulo, idAlmacenDestino, cantidad, resuelto.Costo,
                    plan.Promedio, plan.NumCostos);
            }
            catch (Exception ex)
            {
                // Any failure in planning is logged and yields an empty plan, so the transfer is
                // never aborted by costing.
                AppLogger.Warn("[CostosService.PlanearCostoAlDestino] " + ex.Message);
                return default;
            }
        }

        /// <summary>
        /// Aplica el plan al destino: persiste los costos en dbo.Existencias y agrega la capa
        /// de costo del traspaso. Los errores se registran y no interrumpen el traspaso.
        /// </summary>
        public static void AplicarCostoAlDestino(
            SqlConnection cnn, SqlTransaction t, CostoAlDestino plan)
        {
            if (!plan.HayQueEscribir) return;
            try
            {
                // The cost row is written before the layer is added. If the upsert fails, no layer
                // is added.
                UpsertCostosExistencia(cnn, t, plan.IdArticulo, plan.IdAlmacenDestino,
                    plan.Costo, plan.Promedio, plan.NumCostos);
                CapasCostoService.AgregarCapa(plan.IdArticulo, plan.IdAlmacenDestino,
                    plan.Cantidad, plan.Costo, t, "Traspaso");
            }
            catch (Exception ex)
            {
                // Errors are logged as warnings and not rethrown, so the transfer itself goes on.
                AppLogger.Warn("[CostosService.AplicarCostoAlDestino] " + ex.Message);
            }
        }
    }
}
