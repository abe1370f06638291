using System;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas;

/// <summary>
/// Sondeo del detalle de ventas y del catálogo de artículos.
/// </summary>
internal static partial class VentasClienteSql
{
    /// <summary>
    /// Qué columnas del detalle de ventas y del catálogo de artículos tiene
    /// esta base.
    /// </summary>
    internal static EsquemaArticulos LeerArticulos(SqlConnection cnn, SqlTransaction? trx = null)
    {
        // DetalleVentas o el catálogo pueden no estar en la base.
        // Un SELECT literal: cada bandera es una columna de un único SELECT.
        const string Sondeo = @"
SELECT
  CASE WHEN OBJECT_ID('dbo.DetalleVentas','U') IS NOT NULL AND COL_LENGTH('dbo.DetalleVentas','IdVenta') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.DetalleVentas','Cantidad') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.DetalleVentas','PrecioUnitario') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.DetalleVentas','Descuento') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.DetalleVentas','Subtotal') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.DetalleVentas','Total') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.DetalleVentas','IVA') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.DetalleVentas','IEPS') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.DetalleVentas','Linea') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.DetalleVentas','Descripcion') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.DetalleVentas','IdArticulo') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN OBJECT_ID('dbo.Articulos','U') IS NOT NULL AND COL_LENGTH('dbo.Articulos','IdArticulo') IS NOT NULL
        AND COL_LENGTH('dbo.Articulos','Clave') IS NOT NULL AND COL_LENGTH('dbo.Articulos','Nombre') IS NOT NULL THEN 1 ELSE 0 END";

        // The length must equal the probe's column count; a new flag needs its CASE column, this
        // size and the index mapping below to change together.
        var p = new bool[12]; // una columna por bandera, en el mismo orden en que se leen abajo
        using (var cmd = new SqlCommand(Sondeo, cnn, trx))
        using (var rd = cmd.ExecuteReader())
        {
            // A count mismatch means the probe and the mapping are out of step, so the method
            // fails instead of assigning shifted flags.
            if (rd.FieldCount != p.Length)
            {
                throw new InvalidOperationException(
                    $"VentasClienteSql.LeerArticulos: el sondeo devolvió {rd.FieldCount} columnas y se asignan {p.Length}.");
            }
            // El SELECT devuelve exactamente una fila.
            if (rd.Read())
            {
                for (int i = 0; i < p.Length; i++)
                {
                    // Without a returned row every flag stays false, and Disponible then becomes
                    // false as well.
                    p[i] = Convert.ToInt32(rd.GetValue(i)) == 1;
                }
            }
        }

        // p[0] already requires IdVenta, and p[11] requires the catalog with its IdArticulo, Clave
        // and Nombre columns.
        return new EsquemaArticulos
        {
            Tabla = p[0],
            Cantidad = p[1],
            Precio = p[2],
            Descuento = p[3],
            Subtotal = p[4],
            Total = p[5],
            Iva = p[6],
            Ieps = p[7],
            Linea = p[8],
            Descripcion = p[9],
            IdArticulo = p[10],
            Catalogo = p[11],
        };
    }

    /// <summary>Qué columnas del detalle de ventas y del catálogo tiene la base.</summary>
    internal sealed class EsquemaArticulos
    {
        public bool Tabla { get; init; }
        public bool Cantidad { get; init; }
        public bool Precio { get; init; }
        public bool Descuento { get; init; }
        public bool Subtotal { get; init; }
        public bool Total { get; init; }
        public bool Iva { get; init; }
        public bool Ieps { get; init; }
        public bool Linea { get; init; }
        public bool Descripcion { get; init; }
        public bool IdArticulo { get; init; }
        public bool Catalogo { get; init; }

        /// <summary>El detalle se puede listar cuando existe la tabla con cantidad.</summary>
        public bool Disponible => Tabla && Cantidad;

        /// <summary>Importe del renglón: el total de la línea; si no, el
        /// subtotal más los impuestos guardados; si no, cantidad × precio
        /// menos descuento; si no, cero.</summary>
        public string ImporteSql
        {
            get
            {
                if (Total)
                    return "ISNULL(dv.Total, 0)";
                // Missing taxes add nothing. For example, a subtotal of 100 with IVA 16 and no
                // IEPS column gives 116.
                if (Subtotal)
                    return "ISNULL(dv.Subtotal, 0)" + (Iva ? " + ISNULL(dv.IVA, 0)" : "") + (Ieps ? " + ISNULL(dv.IEPS, 0)" : "");
                // This fallback adds no taxes. For example, 3 × 10 − 5 gives 25, with the discount
                // taken as the line's total amount, not per unit.
                if (Precio)
                    return "ISNULL(dv.Cantidad, 0) * ISNULL(dv.PrecioUnitario, 0)" + (Descuento ? " - ISNULL(dv.Descuento, 0)" : "");
                return "CAST(0 AS DECIMAL(18,2))";
            }
        }

        /// <summary>Aviso para el usuario cuando el importe no sale del total
        /// de la línea; nulo cuando sí.</summary>
        public string? AvisoImporte
        {
            get
            {
                // The checks follow the same order as ImporteSql, so the notice always describes
                // the formula that was actually used.
                if (Total)
                    return null;
                if (Subtotal)
                    return "El importe del artículo se compone del subtotal del renglón más sus impuestos: esta base no guarda el total de la línea.";
                if (Precio)
                    return "El importe del artículo se calcula cantidad × precio − descuento, SIN impuestos: esta base no guarda el total ni el subtotal del renglón.";
                return "Esta base no guarda con qué valuar el renglón del ticket: los artículos se listan sin importe.";
            }
        }
    }
}
