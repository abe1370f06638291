namespace IxriZo.Core.Articulos;

/// <summary>
/// Lo que se recuerda de un artículo en memoria: cuándo se cotejó con la base por última vez (<paramref name="ValidadoAl"/>) y cuándo se
/// usó por última vez (<paramref name="UsadoAl"/>).
///
/// <para>
/// <see cref="FrescuraCatalogo.ElegirLote"/> ordena el lote con el usado más recientemente arriba.
/// </para>
/// </summary>
public readonly record struct EntradaCacheArticulo(int IdArticulo, System.DateTime ValidadoAl, System.DateTime UsadoAl);
