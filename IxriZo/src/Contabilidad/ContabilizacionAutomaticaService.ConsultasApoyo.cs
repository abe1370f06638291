using System.Globalization;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Contabilidad;

using static IxriZo.Core.Contabilidad.ContabilizacionAutomaticaSql;

namespace IxriZo.Contabilidad
{
    /// <summary>
    /// Contabilización Automática: consultas de apoyo en lotes para no ir documento por documento.
    /// </summary>
    public static partial class ContabilizacionAutomaticaService
    {
        /// <summary>
        /// Qué conviene de las devoluciones, sondeado en vez de adivinado: revisa qué tablas y
        /// columnas opcionales existen en la base. Sin resultado devuelve las opciones por defecto.
        /// </summary>
        private static OpcionesDevoluciones SondearDevoluciones(SqlConnection cnn)
        {
            // A flag built from several checks is 1 only when the table and all its listed columns
            // exist. MD and CK each need both of their columns.
            using var cmd = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID('dbo.movimientos_inventario','U') IS NOT NULL
             AND COL_LENGTH('dbo.movimientos_inventario','origen_documento') IS NOT NULL
             AND COL_LENGTH('dbo.movimientos_inventario','id_documento') IS NOT NULL
             AND COL_LENGTH('dbo.movimientos_inventario','folio') IS NOT NULL
             AND OBJECT_ID('dbo.DetalleVentas','U') IS NOT NULL THEN 1 ELSE 0 END AS K,
       CASE WHEN COL_LENGTH('dbo.movimientos_inventario','id_articulo_compuesto') IS NULL THEN 0 ELSE 1 END AS C,
       CASE WHEN COL_LENGTH('dbo.movimientos_inventario','id_caja') IS NULL THEN 0 ELSE 1 END AS KC,
       CASE WHEN COL_LENGTH('dbo.movimientos_inventario','id_tienda') IS NULL THEN 0 ELSE 1 END AS KT,
       CASE WHEN OBJECT_ID('dbo.movimientos_caja','U') IS NOT NULL
             AND COL_LENGTH('dbo.movimientos_caja','origen_documento') IS NOT NULL
             AND COL_LENGTH('dbo.movimientos_caja','id_documento') IS NOT NULL
             AND COL_LENGTH('dbo.movimientos_caja','id_forma_pago') IS NOT NULL THEN 1 ELSE 0 END AS MC,
       CASE WHEN OBJECT_ID('dbo.MovimientosClientes','U') IS NOT NULL
             AND COL_LENGTH('dbo.MovimientosClientes','IdVenta') IS NOT NULL
             AND COL_LENGTH('dbo.MovimientosClientes','Concepto') IS NOT NULL THEN 1 ELSE 0 END AS CU,
       CASE WHEN OBJECT_ID('dbo.MovimientosMonedero','U') IS NOT NULL
             AND COL_LENGTH('dbo.MovimientosMonedero','IdVenta') IS NOT NULL THEN 1 ELSE 0 END AS MO,
       CASE WHEN COL_LENGTH('dbo.DetalleVentas','CostoUnitario') IS NULL THEN 0 ELSE 1 END AS CO,
       CASE WHEN COL_LENGTH('dbo.DetalleVentas','IEPS') IS NULL THEN 0 ELSE 1 END AS IE,
       CASE WHEN COL_LENGTH('dbo.MovimientosClientes','Activo') IS NULL THEN 0 ELSE 1 END AS CA,
       CASE WHEN COL_LENGTH('dbo.Ventas','IdTienda') IS NULL THEN 0 ELSE 1 END AS VT,
       CASE WHEN COL_LENGTH('dbo.Ventas','IdCaja') IS NULL THEN 0 ELSE 1 END AS VC,
       CASE WHEN COL_LENGTH('dbo.MovimientosClientes','IdDevolucion') IS NULL THEN 0 ELSE 1 END AS CD,
       CASE WHEN COL_LENGTH('dbo.MovimientosMonedero','IdDevolucion') IS NULL
              OR COL_LENGTH('dbo.MovimientosMonedero','Concepto') IS NULL THEN 0 ELSE 1 END AS MD,
       CASE WHEN COL_LENGTH('dbo.movimientos_inventario','precio_venta') IS NULL THEN 0 ELSE 1 END AS PK,
       CASE WHEN COL_LENGTH('dbo.movimientos_inventario','CostoPromedioSnap') IS NULL
              OR COL_LENGTH('dbo.movimientos_inventario','CostoUltimoSnap') IS NULL THEN 0 ELSE 1 END AS CK", cnn);
            using var rd = cmd.ExecuteReader();
            // Each CASE returns int 1 or 0. Ordinal i must keep the same column order as the
            // constructor arguments, because swapping two columns would silently swap two flags.
            bool B(int i) => rd.GetInt32(i) == 1;
            // A SELECT with no FROM always returns one row. If no row comes back, default leaves
            // every flag false.
            return rd.Read()
                ? new(B(0), B(1), B(2), B(3), B(4), B(5), B(6), B(7), B(8), B(9), B(10), B(11), B(12),
                      B(13), B(14), B(15))
                : default;
        }

        /// <summary>
        /// Both null and DBNull map to null. Any other value goes through Convert.ToInt32.
        /// </summary>
        private static int? Int(object v) => v is null or DBNull ? null : Convert.ToInt32(v);

        /// <summary>
        /// Recorre una lista de identificadores sin repetidos en lotes de 1000 y corre la
        /// consulta de cada lote, leyendo cada fila con la acción dada.
        /// </summary>
        private static void PorLotes(SqlConnection cnn, IReadOnlyCollection<int> ids,
            Func<string, string> sql, Action<SqlDataReader> fila,
            Action<SqlCommand>? parametros = null)
        {
            // Distinct runs before Chunk, so an id never appears twice in one batch or across
            // batches. For example, 2500 distinct ids give batches of 1000, 1000 and 500. An empty
            // collection runs no query at all.
            foreach (var lote in ids.Distinct().Chunk(1000))
            {
                // The ids go into the SQL text rather than into parameters. Invariant culture
                // keeps the list to digits, minus signs and commas, for example "12,-3,40".
                string lista = string.Join(",", lote.Select(i => i.ToString(CultureInfo.InvariantCulture)));
                // The sql callback must place the list where an IN (...) style list is valid. It
                // gets the whole comma-joined string.
                using var cmd = new SqlCommand(sql(lista), cnn) { CommandTimeout = 120 };
                // Each batch gets a new command, so the parameter callback runs again for every
                // batch.
                parametros?.Invoke(cmd);
                using var rd = cmd.ExecuteReader();
                while (rd.Read()) fila(rd);
            }
        }

        /// <summary>
        /// Impuesto trasladado de una línea: resuelve la tasa efectiva entre la base y el
        /// impuesto con el catálogo y la pista. Si no se resuelve, marca la línea sin tasa y
        /// la deja sin impuesto.
        /// </summary>
        private static IReadOnlyList<ImpuestoTrasladado> ImpuestoDelRenglon(decimal bas, decimal impuesto,
            IReadOnlyList<decimal> catalogo, decimal? pista, ref bool sinTasa)
        {
            // A zero tax returns no entries and leaves sinTasa as it was, so lines without tax are
            // never flagged.
            if (impuesto == 0) return Array.Empty<ImpuestoTrasladado>();
            var r = TasaEfectivaLinea.ResolverConPista(bas, impuesto, catalogo, pista, out var tasa, out var eleccion, 2);
            // Only the PistaAplica result yields a tax entry. Every other result sets sinTasa and
            // drops the tax, even if a rate came back in tasa.
            if (r != TasaEfectivaLinea.Resultado.Resuelta)
            {
                sinTasa = true;
                return Array.Empty<ImpuestoTrasladado>();
            }
            // The entry keeps the original tax amount and pairs it with the resolved rate.
            return new[] { new ImpuestoTrasladado(tasa, impuesto) };
        }
    }
}
