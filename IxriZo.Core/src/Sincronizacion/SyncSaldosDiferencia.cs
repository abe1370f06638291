using System;
using System.Collections.Generic;
using System.Linq;
using IxriZo.Core.Cobranza;
using IxriZo.Core.Compras;

namespace IxriZo.Core.Sincronizacion;

/// <summary>
/// Ajuste por diferencia del saldo de un maestro durante la sincronización.
///
/// Cuando las filas de un libro de movimientos cambian, el saldo guardado en el maestro no se
/// recalcula desde cero. Se le suma la diferencia entre el efecto de esas filas después del
/// cambio y el que tenían antes. Así se conserva lo que el saldo lleva encima y el libro no
/// explica: saldos iniciales, ajustes a mano y movimientos podados.
///
/// Este módulo solo arma el SQL de SQL Server. No guarda nada.
/// </summary>
public static class SyncSaldosDiferencia
{
    /// <summary>La tabla del libro, la columna del dueño, el maestro y la columna donde se guarda el saldo.</summary>
    public sealed record LibroConSaldo(
        string Libro,
        string ColDueno,
        string Maestro,
        string ColSaldo);

    /// <summary>Todos los libros con saldo.</summary>
    public static IReadOnlyList<LibroConSaldo> Libros { get; } = new[]
    {
        new LibroConSaldo("PuntosClientes", "IdCliente", "Clientes", "PuntosAcumulados"),
        new LibroConSaldo("MovimientosMonedero", "IdMonedero", "Monederos", "Saldo"),
        new LibroConSaldo("MovimientosProveedores", "IdProveedor", "Proveedores", "SaldoActual"),
    };

    /// <summary>El libro de una tabla, o null si esa tabla no es un libro con saldo.</summary>
    public static LibroConSaldo? DelLibro(string? tabla)
        => string.IsNullOrWhiteSpace(tabla)
            ? null
            : Libros.FirstOrDefault(l => string.Equals(l.Libro, tabla.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Los libros cuyo saldo se guarda en el maestro indicado (Clientes, Monederos o
    /// Proveedores). Lista vacía si la tabla no es un maestro con saldo.
    /// </summary>
    public static IReadOnlyList<LibroConSaldo> DelMaestro(string? tabla)
        => string.IsNullOrWhiteSpace(tabla)
            ? Array.Empty<LibroConSaldo>()
            : Libros
                .Where(l => string.Equals(l.Maestro, tabla.Trim(), StringComparison.OrdinalIgnoreCase))
                .ToList();

    /// <summary>La tabla temporal de las llaves del libro afectadas.</summary>
    public const string TemporalLlaves = "#sd_llaves";

    /// <summary>
    /// La expresión SQL del efecto de una fila del libro sobre el saldo, con el alias dado.
    /// null si el libro no tiene saldo o si le faltan las columnas necesarias.
    /// En proveedores, una fila inactiva no tiene efecto.
    /// </summary>
    public static string? Efecto(LibroConSaldo libro, string alias,
        IReadOnlyCollection<string> columnasDelLibro)
    {
        // Column names are matched without regard to case, so a schema that reports "puntosnuevo"
        // still counts as having PuntosNuevo.
        bool Tiene(string d) => columnasDelLibro.Contains(d, StringComparer.OrdinalIgnoreCase);
        // The column goes in brackets after the alias, so the same expression works against any
        // alias, such as "l" in the ledger queries.
        string Col(string e) => $"{alias}.[{e}]";

        // The switch compares the ledger name exactly, while DelLibro ignores case. A record built
        // by hand with different casing falls through to null, which means no effect.
        return libro == null ? throw new ArgumentNullException(nameof(libro))
            : libro.Libro switch
        {
            "PuntosClientes" =>
                Tiene("PuntosNuevo") && Tiene("PuntosAnterior")
                    ? "(ISNULL(" + Col("PuntosNuevo") + ", 0) - ISNULL(" + Col("PuntosAnterior") + ", 0))"
                    : null,
            "MovimientosMonedero" =>
                Tiene("SaldoNuevo") && Tiene("SaldoAnterior")
                    ? "(ISNULL(" + Col("SaldoNuevo") + ", 0) - ISNULL(" + Col("SaldoAnterior") + ", 0))"
                    : null,
            "MovimientosProveedores" =>
                Tiene("Monto") && Tiene("TipoMovimiento")
                    ? "(CASE WHEN " + (Tiene("Activo") ? "ISNULL(" + Col("Activo") + ", 1) = 1" : "1 = 1") + " THEN "
                      + CuentasPagarSaldoCalculo.ExpresionSaldoSql(Tiene("Concepto") ? Col("Concepto") : "NULL",
                            Col("TipoMovimiento"), Col("Monto")) + " ELSE 0 END)"
                    : null,
            _ => null,
        };
    }

    /// <summary>La tabla temporal con el efecto anterior de cada dueño.</summary>
    public const string TemporalAntes = "#sd_antes";

    /// <summary>Crea la tabla temporal de las llaves, con el tipo entero de la llave.</summary>
    public static string CrearTemporalLlaves(string tipoSql)
        => $"CREATE TABLE {TemporalLlaves} (Id {TipoEntero(tipoSql)} NOT NULL PRIMARY KEY);";

    /// <summary>La tabla temporal de los maestros nuevos y el saldo base que se les pone.</summary>
    public const string TemporalNuevos = "#sd_nuevos";

    /// <summary>Crea la tabla temporal de los maestros nuevos con su saldo base.</summary>
    public static string CrearTemporalNuevos(string tipoSql)
        => $"CREATE TABLE {TemporalNuevos} (Id {TipoEntero(tipoSql)} NOT NULL PRIMARY KEY, Base DECIMAL(38, 6) NULL);";

    /// <summary>
    /// Quita de la temporal de nuevos los que ya existían en el maestro, para que su saldo no
    /// se pise.
    /// </summary>
    public static string QuitarLosQueYaEstan(LibroConSaldo libro, string pkMaestro)
        => $"DELETE n FROM {TemporalNuevos} n WHERE EXISTS (SELECT 1 FROM dbo.[{libro.Maestro}] m WHERE m.[{pkMaestro}] = n.Id);";

    /// <summary>Pone el saldo base a los maestros nuevos y borra la temporal de nuevos.</summary>
    public static string PonerBase(LibroConSaldo libro, string pkMaestro)
        => "UPDATE m SET m.[" + libro.ColSaldo + "] = n.Base " +
           "FROM dbo.[" + libro.Maestro + "] m JOIN " + TemporalNuevos + " n ON n.Id = m.[" + pkMaestro + "]; " +
           "DROP TABLE " + TemporalNuevos + ";";

    /// <summary>
    /// El saldo base de los maestros cuyas llaves están en la temporal. Es el saldo del maestro
    /// menos el efecto de todas sus filas del libro, o sea lo que el libro no explica.
    /// </summary>
    public static string BaseDelMaestro(LibroConSaldo libro, string pkMaestro, string efecto)
        => "SELECT m.[" + pkMaestro + "] AS Id, " +
           "ISNULL(m.[" + libro.ColSaldo + "], 0) - ISNULL((SELECT SUM(" + efecto + ") FROM dbo.[" + libro.Libro + "] l " +
           "WHERE l.[" + libro.ColDueno + "] = m.[" + pkMaestro + "]), 0) AS Base " +
           "FROM dbo.[" + libro.Maestro + "] m JOIN " + TemporalLlaves + " k ON k.Id = m.[" + pkMaestro + "];";

    /// <summary>
    /// Guarda en la temporal de antes el efecto de las filas afectadas del libro, sumado por
    /// dueño, antes de aplicar el cambio.
    /// </summary>
    public static string SumarAntes(LibroConSaldo libro, string pkLibro, string efecto)
        => "SELECT l.[" + libro.ColDueno + "] AS Dueno, SUM(" + efecto + ") AS Antes INTO " + TemporalAntes + " " +
           "FROM dbo.[" + libro.Libro + "] l JOIN " + TemporalLlaves + " k ON k.Id = l.[" + pkLibro + "] " +
           "WHERE l.[" + libro.ColDueno + "] IS NOT NULL GROUP BY l.[" + libro.ColDueno + "];";

    /// <summary>
    /// Suma a cada saldo la diferencia entre el efecto actual de las filas afectadas y el
    /// guardado antes. Solo toca los dueños cuya diferencia no es cero. Borra las temporales de
    /// antes y de llaves y devuelve cuántos saldos se actualizaron.
    /// </summary>
    public static string AplicarDiferencia(LibroConSaldo libro, string pkLibro, string pkMaestro, string efecto)
        => ";WITH d AS (\r\n" +
           "    SELECT l.[" + libro.ColDueno + "] AS Dueno, SUM(" + efecto + ") AS Despues\r\n" +
           "    FROM dbo.[" + libro.Libro + "] l JOIN " + TemporalLlaves + " k ON k.Id = l.[" + pkLibro + "]\r\n" +
           "    WHERE l.[" + libro.ColDueno + "] IS NOT NULL\r\n" +
           "    GROUP BY l.[" + libro.ColDueno + "]),\r\n" +
           "x AS (\r\n" +
           // FULL JOIN: también cuenta el dueño que solo aparece antes o solo después.
           "    SELECT COALESCE(d.Dueno, a.Dueno) AS Dueno, ISNULL(d.Despues, 0) - ISNULL(a.Antes, 0) AS Delta\r\n" +
           "    FROM d FULL JOIN " + TemporalAntes + " a ON a.Dueno = d.Dueno)\r\n" +
           "UPDATE m SET m.[" + libro.ColSaldo + "] = ISNULL(m.[" + libro.ColSaldo + "], 0) + x.Delta\r\n" +
           "FROM dbo.[" + libro.Maestro + "] m JOIN x ON x.Dueno = m.[" + pkMaestro + "]\r\n" +
           "WHERE x.Delta <> 0;\r\n" +
           // Justo después del UPDATE, para que @@ROWCOUNT cuente los saldos actualizados.
           "DECLARE @sd_n INT = @@ROWCOUNT;\r\n" +
           "DROP TABLE " + TemporalAntes + ";\r\n" +
           "DROP TABLE " + TemporalLlaves + ";\r\n" +
           "SELECT @sd_n;";

    /// <summary>El tipo SQL de la llave. Solo se aceptan INT y BIGINT.</summary>
    private static string TipoEntero(string tipoSql)
    {
        // A null type becomes an empty string, so it reaches the ArgumentException below instead
        // of failing on Trim. For example, " BigInt " turns into "BIGINT" and "smallint" is
        // rejected.
        var t = (tipoSql ?? "").Trim().ToLowerInvariant();
        // Only the two integer types pass. The result is pasted straight into CREATE TABLE, so
        // nothing else from the caller ever reaches the SQL.
        return t == "int" || t == "bigint"
            ? t.ToUpperInvariant()
            : throw new ArgumentException("La llave tiene que ser un entero (es " + tipoSql + ").", nameof(tipoSql));
    }
}
