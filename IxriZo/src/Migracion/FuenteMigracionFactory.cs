namespace IxriZo.Migracion;

/// <summary>
/// Punto único para discernir el parser a usar según la extensión del archivo.
/// Si en el futuro se agrega un parser nuevo (JSON, XML, firebird, etc.), solo se le suma
/// una clase que implemente IFuenteMigracion y se registra aquí, sin tocar a los consumidores.
/// </summary>
public static class FuenteMigracionFactory
{
    /// <summary>
    /// Order matters: Resolver returns the first parser that accepts the path, so extensions must
    /// not overlap or the one listed first wins.
    /// </summary>
    private static readonly IFuenteMigracion[] _fuentes = new IFuenteMigracion[]
    {
        new ExcelFuente(),
        new CsvFuente(),
    };

    /// <summary>Filtro para cuadros de diálogo. Concentra todas las extensiones soportadas.</summary>
    public const string FiltroDialogo =
        "Archivos soportados (*.xlsx;*.xls;*.csv;*.txt)|*.xlsx;*.xls;*.csv;*.txt|" +
        "Excel (*.xlsx;*.xls)|*.xlsx;*.xls|" +
        "CSV/Texto (*.csv;*.txt)|*.csv;*.txt|" +
        "Todos (*.*)|*.*";

    /// <summary>
    /// Devuelve el parser apropiado para la ruta dada, o null si no hay ninguno que la acepte.
    /// </summary>
    public static IFuenteMigracion? Resolver(string rutaArchivo)
        => _fuentes.FirstOrDefault(f => f.Soporta(rutaArchivo));
}
