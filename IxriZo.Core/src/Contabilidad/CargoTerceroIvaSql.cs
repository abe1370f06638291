namespace IxriZo.Core.Contabilidad;

/// <summary>
/// SQL de los cargos con IVA a terceros (clientes o proveedores) guardados en <c>dbo.CargosTerceroIva</c>, cruzados con
/// sus movimientos y con las pólizas que los contabilizaron.
/// </summary>
public static class CargoTerceroIvaSql
{
    /// <summary>La sonda de la tabla; <c>= 1</c> cuando ya existe.</summary>
    public const string Sonda = "SELECT CASE WHEN OBJECT_ID(N'dbo.CargosTerceroIva', N'U') IS NULL THEN 0 ELSE 1 END";

    /// <summary>
    /// Los cargos activos del cliente <c>@cli</c> hasta <c>@hasta</c> que tienen póliza vigente del tipo <c>@tg</c>:
    /// <c>IdDoc</c> es el cargo y <c>Asiento</c> la póliza donde quedó.
    /// </summary>
    public const string CargosDelCliente = """
        SELECT m.IdMovimientoCliente AS IdDoc, m.Fecha AS Fecha, pd.Asiento AS Asiento
          FROM dbo.CargosTerceroIva ci
         INNER JOIN dbo.MovimientosClientes m ON m.IdMovimientoCliente = ci.IdMovimiento
         INNER JOIN dbo.PolizaDocumentos pd ON pd.TipoDocumento = @tg AND pd.IdDocumento = m.IdMovimientoCliente AND pd.Vigente = 1
         WHERE ci.Libro = 'C' AND m.IdCliente = @cli AND ISNULL(m.Activo, 1) = 1 AND CAST(m.Fecha AS DATE) <= @hasta
         ORDER BY m.Fecha, m.IdMovimientoCliente
        """;

    /// <summary>Los mapeos de <c>Libro</c> a tablas del que se trate: el cliente o el proveedor.</summary>
    private static (string Tabla, string Mov, string Cuenta, string TablaCuenta, string Libro) De(LibroTercero libro)
        => libro == LibroTercero.Cliente
            ? ("MovimientosClientes", "IdMovimientoCliente", "IdCliente", "Clientes", "C")
            : ("MovimientosProveedores", "IdMovimientoProveedor", "IdProveedor", "Proveedores", "P");

    /// <summary>
    /// Los cargos del libro cuya FECHA de movimiento cae de <c>@desde</c> a <c>@hasta</c>, con su base, tasa e IVA, el
    /// nombre del tercero y si ya tienen póliza vigente del tipo <c>@t</c>.
    /// </summary>
    public static string Cargos(LibroTercero libro)
    {
        // Table and column names are inserted into the SQL text, not passed as parameters; they
        // only come from the fixed pairs in De.
        var (tabla, mov, cuenta, tablaCuenta, libroChar) = De(libro);
        // Double dollar signs make single braces literal, so only {{…}} interpolates.
        return $$"""
            SELECT m.{{mov}} AS IdMov, m.Fecha AS Fecha, ISNULL(m.Monto, 0) AS Monto, ci.Tasa AS Tasa, ci.Base AS Base, ci.Iva AS Iva,
                   CAST(ISNULL(m.Activo, 1) AS BIT) AS Activo, m.IdTienda AS IdTienda, m.IdCaja AS IdCaja, ISNULL(m.Referencia, N'') AS Referencia,
                   ISNULL(t.Nombre, N'') AS Tercero,
                   CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.PolizaDocumentos pd
                                           WHERE pd.TipoDocumento = @t AND pd.IdDocumento = m.{{mov}} AND pd.Vigente = 1) THEN 1 ELSE 0 END AS BIT) AS Ya
              FROM dbo.CargosTerceroIva ci
             INNER JOIN dbo.{{tabla}} m ON m.{{mov}} = ci.IdMovimiento
              LEFT JOIN dbo.{{tablaCuenta}} t ON t.{{cuenta}} = m.{{cuenta}}
             WHERE ci.Libro = '{{libroChar}}' AND CAST(m.Fecha AS DATE) BETWEEN @desde AND @hasta
             ORDER BY m.Fecha, m.{{mov}}
            """;
    }

    /// <summary>
    /// Los cargos CANCELADOS del libro que tienen una póliza vigente del tipo <c>@t</c> sin su contraasiento (pólizas del
    /// módulo <c>@m</c> y origen <c>@o</c>): los que falta revertir.
    /// </summary>
    public static string CanceladosPorRevertir(LibroTercero libro)
    {
        // Only the table names and the book letter are used here; the account columns are not
        // needed.
        var (tabla, mov, cuenta, tablaCuenta, libroChar) = De(libro);
        // A charge is listed while its movement is inactive, its entry is still active, and no
        // entry of module @m and origin @o for the same document lacks a counter-entry.
        return $$"""
            SELECT pd.IdDocumento AS IdMov, ISNULL(pd.Folio, N'') AS Folio, pd.Asiento AS Asiento, pd.Importe AS Importe,
                   m.Fecha AS Fecha, p0.IdTienda AS IdTienda, p0.IdRazonSocial AS IdRazonSocial
              FROM dbo.PolizaDocumentos pd
             INNER JOIN dbo.CargosTerceroIva ci ON ci.Libro = '{{libroChar}}' AND ci.IdMovimiento = pd.IdDocumento
             INNER JOIN dbo.{{tabla}} m ON m.{{mov}} = pd.IdDocumento
             INNER JOIN dbo.Polizas p0 ON p0.IdPoliza = pd.IdPoliza
             WHERE pd.TipoDocumento = @t AND pd.Vigente = 1 AND ISNULL(m.Activo, 1) = 0
               AND NOT EXISTS (SELECT 1 FROM dbo.Polizas p
                                WHERE p.Modulo = @m AND p.Origen = @o AND p.IdDocumento = pd.IdDocumento
                                  AND {{PolizaLibroSql.SinContraAsiento("p")}})
            """;
    }
}
