/*
 * Reads the first worksheet that has a used range from an .xlsx or .xlsm file into a DatosArchivo.
 * The first row of that range becomes the headers, and each later row with any non-blank cell
 * becomes a data row. Values are taken as each cell's displayed text, trimmed.
 */
using OfficeOpenXml;

namespace IxriZo.Migracion;

/// <summary>
/// Parser para Excel (.xlsx y .xlsm). Reutiliza EPPlus.
/// La primera hoja con contenido se usa como datos. La primera fila = encabezados.
/// </summary>
public sealed class ExcelFuente : IFuenteMigracion
{
    public bool Soporta(string ruta)
    {
        var ext = Path.GetExtension(ruta).ToLowerInvariant();
        return ext == ".xlsx" || ext == ".xlsm";
    }

    public DatosArchivo Leer(string ruta)
    {
        // EPPlus needs a license context set before an ExcelPackage is created, and it is set on
        // every call.
        ExcelPackage.LicenseContext = LicenseContext.Commercial;
        var datos = new DatosArchivo { Fuente = Path.GetFileName(ruta) };

        using var package = new ExcelPackage(new FileInfo(ruta));
        // Empty sheets have a null Dimension. If every sheet is empty, the first sheet is picked
        // and the check below returns datos with nothing read.
        var ws = package.Workbook.Worksheets.FirstOrDefault(w => w.Dimension != null)
                 ?? package.Workbook.Worksheets.FirstOrDefault();
        if (ws?.Dimension == null) return datos;

        var primeraFila = ws.Dimension.Start.Row;
        var ultimaFila  = ws.Dimension.End.Row;
        var primeraCol  = ws.Dimension.Start.Column;
        var ultimaCol   = ws.Dimension.End.Column;

        // Encabezados: primera fila del sheet
        for (int c = primeraCol; c <= ultimaCol; c++)
            datos.Encabezados.Add((ws.Cells[primeraFila, c].Text?.Trim()) ?? $"Col{c}");

        // Cuerpo: filas siguientes
        for (int r = primeraFila + 1; r <= ultimaFila; r++)
        {
            var fila = new string[datos.Encabezados.Count];
            var todaVacia = true;
            for (int c = primeraCol; c <= ultimaCol; c++)
            {
                var valor = (ws.Cells[r, c].Text?.Trim()) ?? "";
                // Values are stored at c - primeraCol, so a range starting at column C puts that
                // column at index 0, in line with the headers.
                fila[c - primeraCol] = valor;
                if (!string.IsNullOrWhiteSpace(valor)) todaVacia = false;
            }
            if (!todaVacia) datos.Filas.Add(fila);
        }

        return datos;
    }
}
