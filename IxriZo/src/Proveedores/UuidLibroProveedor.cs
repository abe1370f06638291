using System.Collections.Generic;
using IxriZo.Core.Compras;
using Microsoft.Data.SqlClient;

namespace IxriZo.Proveedores;

/// <summary>
/// UUID del CFDI que respalda cada movimiento del libro del proveedor: el de la compra ligada por
/// <c>IdCompra</c> (<c>Compras.UUID_CFDI</c>) o el del gasto ligado por <c>IdMovProveedor</c>
/// (<c>Gastos.Uuid</c>).
/// </summary>
/// <remarks>
/// El SELECT se arma con las columnas presentes en tiempo de ejecución, para que el módulo siga
/// funcionando en bases que no las tienen.
/// </remarks>
internal static class UuidLibroProveedor
{
    /// <summary>
    /// Cuáles de las dos fuentes de UUID existen en la base, según <c>COL_LENGTH</c> de las columnas
    /// que cada una necesita.
    /// </summary>
    internal static Sonda Sondear(SqlConnection cnn, SqlTransaction? trx = null)
    {
        // The purchase source needs both the link column and the UUID column. The expense source
        // needs all three columns, because it joins Gastos.IdMovProveedor to the movement id.
        using var cmd = new SqlCommand(@"
SELECT CASE WHEN COL_LENGTH('dbo.MovimientosProveedores','IdCompra') IS NOT NULL
             AND COL_LENGTH('dbo.Compras','UUID_CFDI') IS NOT NULL THEN 1 ELSE 0 END,
       CASE WHEN COL_LENGTH('dbo.Gastos','Uuid') IS NOT NULL
             AND COL_LENGTH('dbo.Gastos','IdMovProveedor') IS NOT NULL
             AND COL_LENGTH('dbo.MovimientosProveedores','IdMovimientoProveedor') IS NOT NULL THEN 1 ELSE 0 END",
                               cnn, trx);
        using var rd = cmd.ExecuteReader();
        // When no row is returned, the result is default, with both sources off.
        return rd.Read() ? new Sonda(rd.GetInt32(0) == 1, rd.GetInt32(1) == 1) : default;
    }

    /// <summary>
    /// Cláusulas <c>OUTER APPLY</c> que leen el UUID del movimiento con alias <paramref name="mp"/>:
    /// <c>uuidc</c> lee la compra ligada por <c>IdCompra</c>; <c>uuidg</c> lee el gasto ligado al
    /// movimiento por <c>Gastos.IdMovProveedor</c>.
    /// </summary>
    internal static string Aplicar(Sonda s, string mp)
    {
        string r = "";
        // mp is concatenated into the SQL as it stands, so it must be an alias from the calling
        // query. The names uuidc and uuidg must match those used in Sql. OUTER APPLY keeps
        // movements that have no linked document.
        if (s.Compra)
            r += "\n OUTER APPLY (SELECT TOP 1 NULLIF(LTRIM(RTRIM(cuu.UUID_CFDI)), N'') AS Uuid FROM dbo.Compras cuu WHERE cuu.IdCompra = " + mp + ".IdCompra) uuidc";
        // TOP 1 without ORDER BY takes an arbitrary expense when several expenses link to the same
        // movement.
        if (s.Gasto)
            r += "\n OUTER APPLY (SELECT TOP 1 NULLIF(LTRIM(RTRIM(guu.Uuid)), N'') AS Uuid FROM dbo.Gastos guu WHERE guu.IdMovProveedor = " + mp + ".IdMovimientoProveedor) uuidg";
        return r;
    }

    /// <summary>
    /// Expresión del UUID del movimiento según qué fuentes existen: texto vacío si no hay ninguna;
    /// con las dos, primero la compra y después el gasto. La lectura de cada UUID es de
    /// <see cref="Aplicar"/>.
    /// </summary>
    internal static string Sql(Sonda s)
    {
        var orden = new List<string>();
        if (s.Compra) orden.Add("uuidc.Uuid");
        if (s.Gasto) orden.Add("uuidg.Uuid");
        // COALESCE prefers the purchase UUID. Because Aplicar turns blank UUIDs into null, a blank
        // purchase UUID falls through to the expense. The result is never null.
        return orden.Count == 0
            ? "CAST(N'' AS NVARCHAR(36))"
            : "CAST(COALESCE(" + string.Join(", ", orden) + ", N'') AS NVARCHAR(36))";
    }

    /// <summary>
    /// Qué fuentes de UUID existen en la base: la compra y el gasto.
    /// </summary>
    internal readonly record struct Sonda(bool Compra, bool Gasto);
}
