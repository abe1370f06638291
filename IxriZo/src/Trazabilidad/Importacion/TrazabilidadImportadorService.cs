/*
 * Builds Excel templates for importing inventory lots and serial numbers, reads filled-in
 * workbooks into DTO lists, checks each row against the catalog and the database, and writes the
 * accepted rows to SQL Server. The calls go in order: Leer…, then Validar…, then Importar….
 * Validation sets each DTO's Estado, MensajeEstado, IdArticulo and IdProveedor, and the import
 * methods act only on those values. Columns are found by their header text, so users may reorder
 * them. Each async method runs its work inside Task.Run, and each database helper opens its own
 * connection.
 */
using System.Data;
using System.Globalization;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using OfficeOpenXml.Style;

namespace IxriZo.Trazabilidad.Importacion;

/// <summary>
/// Holds no instance state. Every cache, key set and result object is created inside one call, so
/// separate calls share nothing but the database.
/// </summary>
public sealed class TrazabilidadImportadorService
{
    // ══════════════════════════════════════════════════════════
    // PLANTILLAS EXCEL
    // ══════════════════════════════════════════════════════════

    public async Task GenerarPlantillaLotesAsync(string rutaDestino)
    {
        // The workbook is built and saved on a thread-pool thread, so a UI caller is not blocked
        // while the file is written.
        await Task.Run(() =>
        {
            // EPPlus will not create or open a package until this static license setting is made.
            // It is repeated before every package in this class.
            OfficeOpenXml.ExcelPackage.LicenseContext =
                OfficeOpenXml.LicenseContext.Commercial;

            using var pkg = new OfficeOpenXml.ExcelPackage();

            // ── Hoja principal ──────────────────────────────────
            var ws = pkg.Workbook.Worksheets.Add("ImportarLotes");

            // The "(*)" suffix marks required fields for the user. MapearColumnas strips spaces,
            // parentheses and asterisks, so "ClaveArticulo (*)" still maps to "clavearticulo" when
            // the file is read back.
            string[] headers =
            [
                "ClaveArticulo (*)", "NumeroLote (*)", "FechaEntrada (*)",
                "FechaCaducidad", "CantidadInicial (*)", "Almacen (*)",
                "ClaveProveedor", "Observaciones"
            ];

            for (int i = 0; i < headers.Length; i++)
            {
                var cell = ws.Cells[1, i + 1];
                cell.Value = headers[i];
                cell.Style.Font.Bold = true;
                cell.Style.Font.Color.SetColor(System.Drawing.Color.White);
                cell.Style.Fill.PatternType =
                    OfficeOpenXml.Style.ExcelFillStyle.Solid;
                cell.Style.Fill.BackgroundColor
                    .SetColor(System.Drawing.Color.FromArgb(31, 73, 125));
            }

            // Sample row for row 2. The dates are text and the quantity is a double, so the cells
            // show exactly these values.
            object[] ejemplo =
            [
                "ART001", "LOTE-2025-01", "01/01/2025", "31/12/2025",
                100d, "ALMACEN CENTRAL", "PROV001", "Primer lote del año"
            ];

            for (int i = 0; i < ejemplo.Length; i++)
            {
                var cell = ws.Cells[2, i + 1];
                cell.Value = ejemplo[i];
                cell.Style.Fill.PatternType =
                    OfficeOpenXml.Style.ExcelFillStyle.Solid;
                cell.Style.Fill.BackgroundColor
                    .SetColor(System.Drawing.Color.FromArgb(217, 217, 217));
                cell.Style.Font.Italic = true;
            }

            // Only the first two applies are needed for the sample cells. The column-wide format
            // on columns 3 and 4 is what makes dates typed later display as day/month/year.
            ws.Cells[2, 3].Style.Numberformat.Format = "dd/mm/yyyy";
            ws.Cells[2, 4].Style.Numberformat.Format = "dd/mm/yyyy";
            ws.Column(3).Style.Numberformat.Format = "dd/mm/yyyy";
            ws.Column(4).Style.Numberformat.Format = "dd/mm/yyyy";
            // AutoFitColumns runs after both rows are filled, because the width is measured from
            // the content that is already there.
            ws.Cells[ws.Dimension.Address].AutoFitColumns();

            // ── Hoja instrucciones ──────────────────────────────
            var wsIns = pkg.Workbook.Worksheets.Add("Instrucciones");

            (string campo, string desc)[] instrucciones =
            [
                ("ClaveArticulo (*)",   "Clave del artículo tal como aparece en el catálogo zaltanex. Requerido."),
                ("NumeroLote (*)",      "Número o clave del lote. Se convierte a mayúsculas automáticamente. Requerido."),
                ("FechaEntrada (*)",    "Fecha de entrada al almacén. Formato DD/MM/YYYY o YYYY-MM-DD. Requerido."),
                ("FechaCaducidad",      "Fecha de caducidad. Formato DD/MM/YYYY. Obligatorio si el artículo tiene control de caducidad."),
                ("CantidadInicial (*)", "Cantidad que entra al almacén. Debe ser mayor a 0. Requerido."),
                ("Almacen (*)",         "Nombre del almacén de destino. Requerido."),
                ("ClaveProveedor",      "Clave del proveedor en zaltanex. Opcional."),
                ("Observaciones",       "Texto libre de observaciones. Opcional. Máx 500 caracteres.")
            ];

            // The instructions sheet has a two-column layout: the field name in A and its
            // description in B, with data from row 2 down.
            wsIns.Cells[1, 1].Value = "Campo";
            wsIns.Cells[1, 2].Value = "Descripción";
            wsIns.Cells[1, 1].Style.Font.Bold = true;
            wsIns.Cells[1, 2].Style.Font.Bold = true;
            for (int i = 0; i < instrucciones.Length; i++)
            {
                wsIns.Cells[i + 2, 1].Value = instrucciones[i].campo;
                wsIns.Cells[i + 2, 2].Value = instrucciones[i].desc;
            }
            wsIns.Cells[wsIns.Dimension.Address].AutoFitColumns();
            wsIns.Cells["A1:B1"].Style.Fill.PatternType =
                OfficeOpenXml.Style.ExcelFillStyle.Solid;
            wsIns.Cells["A1:B1"].Style.Fill.BackgroundColor
                .SetColor(System.Drawing.Color.FromArgb(31, 73, 125));
            wsIns.Cells["A1:B1"].Style.Font.Color
                .SetColor(System.Drawing.Color.White);

            // Overwrites any file already at rutaDestino. The package is disposed when the lambda
            // ends.
            pkg.SaveAs(new FileInfo(rutaDestino));
        });
    }

    // ══════════════════════════════════════════════════════════
    // PLANTILLA EXCEL — SERIES
    // ══════════════════════════════════════════════════════════

    public async Task GenerarPlantillaSeriesAsync(string rutaDestino)
    {
        // Same build-and-save pattern as the lots template, with a different header color and set
        // of columns.
        await Task.Run(() =>
        {
            OfficeOpenXml.ExcelPackage.LicenseContext =
                OfficeOpenXml.LicenseContext.Commercial;

            using var pkg = new OfficeOpenXml.ExcelPackage();
            var ws = pkg.Workbook.Worksheets.Add("ImportarSeries");

            // Column order here matches the fallback indexes used by LeerSeriesExcelAsync:
            // FechaEntrada is column 3, FechaInicioGarantia 6 and FechaFinGarantia 7.
            string[] headers =
            [
                "ClaveArticulo (*)", "NumeroSerie (*)", "FechaEntrada (*)",
                "ClaveProveedor", "NumeroCompra",
                "FechaInicioGarantia", "FechaFinGarantia", "Observaciones"
            ];

            for (int i = 0; i < headers.Length; i++)
            {
                var cell = ws.Cells[1, i + 1];
                cell.Value = headers[i];
                cell.Style.Font.Bold = true;
                cell.Style.Font.Color.SetColor(System.Drawing.Color.White);
                cell.Style.Fill.PatternType =
                    OfficeOpenXml.Style.ExcelFillStyle.Solid;
                cell.Style.Fill.BackgroundColor
                    .SetColor(System.Drawing.Color.FromArgb(0, 97, 0));
            }

            // Every sample value is a string, so the sample dates are stored as text and no date
            // format is set on this sheet.
            string[] ejemplo =
            [
                "ART001", "SN-001-2025", "01/01/2025", "PROV001",
                "OC-2025-001", "01/01/2025", "31/12/2026", "Serie de ejemplo"
            ];

            for (int i = 0; i < ejemplo.Length; i++)
            {
                var cell = ws.Cells[2, i + 1];
                cell.Value = ejemplo[i];
                cell.Style.Fill.PatternType =
                    OfficeOpenXml.Style.ExcelFillStyle.Solid;
                cell.Style.Fill.BackgroundColor
                    .SetColor(System.Drawing.Color.FromArgb(217, 217, 217));
                cell.Style.Font.Italic = true;
            }

            ws.Cells[ws.Dimension.Address].AutoFitColumns();

            // Documents the rules that ValidarSeriesAsync enforces, such as no duplicates and
            // inicio <= fin.
            var wsIns = pkg.Workbook.Worksheets.Add("Instrucciones");
            (string campo, string desc)[] instrucciones =
            [
                ("ClaveArticulo (*)",     "Clave del artículo. El artículo debe tener configuración de trazabilidad tipo SERIE."),
                ("NumeroSerie (*)",       "Número de serie único por artículo. No se permite duplicar. Se hace TRIM automático."),
                ("FechaEntrada (*)",      "Fecha de entrada. Formato DD/MM/YYYY o YYYY-MM-DD."),
                ("ClaveProveedor",        "Clave del proveedor. Opcional."),
                ("NumeroCompra",          "Referencia de la orden de compra. Opcional."),
                ("FechaInicioGarantia",   "Inicio de garantía. Debe ser <= FechaFinGarantia."),
                ("FechaFinGarantia",      "Fin de garantía. Si es menor a hoy, se importa con advertencia."),
                ("Observaciones",         "Texto libre. Opcional.")
            ];

            wsIns.Cells[1, 1].Value = "Campo";
            wsIns.Cells[1, 2].Value = "Descripción";
            wsIns.Cells[1, 1].Style.Font.Bold = true;
            wsIns.Cells[1, 2].Style.Font.Bold = true;
            for (int i = 0; i < instrucciones.Length; i++)
            {
                wsIns.Cells[i + 2, 1].Value = instrucciones[i].campo;
                wsIns.Cells[i + 2, 2].Value = instrucciones[i].desc;
            }
            wsIns.Cells[wsIns.Dimension.Address].AutoFitColumns();

            pkg.SaveAs(new System.IO.FileInfo(rutaDestino));
        });
    }

    // ══════════════════════════════════════════════════════════
    // LECTURA DE EXCEL
    // ══════════════════════════════════════════════════════════

    public async Task<(
        ImportResult resultado,
        List<LoteImportDto> lotes)>
        LeerLotesExcelAsync(string rutaArchivo)
    {
        // Only TotalFilas is filled in the returned ImportResult. Per-row errors appear later, in
        // ValidarLotesAsync.
        return await Task.Run(() =>
        {
            OfficeOpenXml.ExcelPackage.LicenseContext =
                OfficeOpenXml.LicenseContext.Commercial;

            var resultado = new ImportResult();
            var lotes     = new List<LoteImportDto>();

            // Opening a file that is missing or not a valid workbook throws out of the task to the
            // caller. Only the first worksheet is read.
            using var pkg = new OfficeOpenXml.ExcelPackage(new FileInfo(rutaArchivo));
            // An empty sheet has a null Dimension. In that case an empty list and TotalFilas 0 are
            // returned.
            var ws = pkg.Workbook.Worksheets[0];
            if (ws == null || ws.Dimension == null)
                return (resultado, lotes);

            // Maps each known field to the column where its header sits. A field whose header is
            // absent reads as an empty string for every row.
            var mapa = MapearColumnas(ws,
                "clavearticulo","numerolote","fechaentrada","fechacaducidad",
                "cantidadinicial","almacen","claveproveedor","observaciones");

            // Counts every row below the header, blank ones included. If the used range ends at
            // row 11, TotalFilas is 10.
            int totalFilas = ws.Dimension.End.Row;
            resultado.TotalFilas = Math.Max(0, totalFilas - 1);

            // Row 1 is the header, so data starts at row 2. The DTO keeps the sheet row number in
            // Fila so that messages can point back to the sheet.
            for (int r = 2; r <= totalFilas; r++)
            {
                // Only the mapped columns are checked. If no header was recognized the array is
                // empty, every row counts as blank, and nothing is read.
                if (FilaVacia(ws, r, mapa.Values.ToArray())) continue;

                var dto = new LoteImportDto { Fila = r };
                // Keys are uppercased here to match the article and supplier caches, which store
                // their keys trimmed and in upper case.
                dto.ClaveArticulo  = CeldaStr(ws, r, mapa, "clavearticulo").Trim().ToUpper();
                dto.NumeroLote     = CeldaStr(ws, r, mapa, "numerolote").Trim().ToUpper();
                // When the header is missing, the fallback column 3 is still checked for a native
                // date or a serial number. A cell that cannot be read as a date becomes today's
                // date, not null.
                dto.FechaEntrada   = ParsearFecha(CeldaStr(ws, r, mapa,
                    "fechaentrada"), ws.Cells[r, mapa.GetValueOrDefault(
                    "fechaentrada", 3)]) ?? HorarioSistema.Ahora().Date;

                var fechaCadTexto = CeldaStr(ws, r, mapa, "fechacaducidad");
                dto.FechaCaducidad = ParsearFecha(fechaCadTexto, ws.Cells[r, mapa.GetValueOrDefault(
                    "fechacaducidad", 4)]);
                // Celda con contenido pero que no se pudo leer como fecha: el validador debe
                // rechazar la fila en vez de importarla sin caducidad. Se guarda el texto que
                // tenía la celda, para citarlo.
                if (dto.FechaCaducidad == null && !string.IsNullOrWhiteSpace(fechaCadTexto))
                    dto.FechaCaducidadIlegible = fechaCadTexto.Trim();
                // The quantity is read from the cell's displayed text. Text that does not parse
                // becomes 0, which ValidarLotesAsync then rejects as not greater than zero.
                dto.CantidadInicial = ParsearDecimal(CeldaStr(ws, r, mapa, "cantidadinicial"));
                dto.Almacen        = CeldaStr(ws, r, mapa, "almacen").Trim();
                dto.ClaveProveedor = CeldaStr(ws, r, mapa, "claveproveedor").Trim().ToUpper();
                dto.Observaciones  = CeldaStr(ws, r, mapa, "observaciones").Trim();

                lotes.Add(dto);
            }

            return (resultado, lotes);
        });
    }

    public async Task<(
        ImportResult resultado,
        List<SerieImportDto> series)>
        LeerSeriesExcelAsync(string rutaArchivo)
    {
        // Mirrors LeerLotesExcelAsync for series, with its own column set and without the
        // unreadable-date capture.
        return await Task.Run(() =>
        {
            OfficeOpenXml.ExcelPackage.LicenseContext =
                OfficeOpenXml.LicenseContext.Commercial;

            var resultado = new ImportResult();
            var series    = new List<SerieImportDto>();

            using var pkg = new OfficeOpenXml.ExcelPackage(new FileInfo(rutaArchivo));
            var ws = pkg.Workbook.Worksheets[0];
            // After this check the method returns an empty list for a one-column sheet without a
            // recognizable header (see EsFormatoSimpleSeries), so no row is read in that case.
            if (ws == null || ws.Dimension == null)
                return (resultado, series);

            // Detectar formato simple (1 columna sin encabezado)
            if (EsFormatoSimpleSeries(ws))
                return (resultado, series);

            var mapa = MapearColumnas(ws,
                "clavearticulo","numeroserie","fechaentrada","claveproveedor",
                "numerocompra","fechainiciogarantia","fechafingarantia","observaciones");

            int totalFilas = ws.Dimension.End.Row;
            resultado.TotalFilas = Math.Max(0, totalFilas - 1);

            for (int r = 2; r <= totalFilas; r++)
            {
                if (FilaVacia(ws, r, mapa.Values.ToArray())) continue;

                var dto = new SerieImportDto { Fila = r };
                dto.ClaveArticulo     = CeldaStr(ws, r, mapa, "clavearticulo").Trim().ToUpper();
                // The serial number is trimmed but, unlike the article and supplier keys, keeps
                // its case.
                dto.NumeroSerie       = CeldaStr(ws, r, mapa, "numeroserie").Trim();
                // As with lots, a missing or unreadable entry date falls back to today's date.
                dto.FechaEntrada      = ParsearFecha(CeldaStr(ws, r, mapa, "fechaentrada"),
                    ws.Cells[r, mapa.GetValueOrDefault("fechaentrada", 3)]) ?? HorarioSistema.Ahora().Date;
                dto.ClaveProveedor    = CeldaStr(ws, r, mapa, "claveproveedor").Trim().ToUpper();
                dto.NumeroCompra      = CeldaStr(ws, r, mapa, "numerocompra").Trim();
                // Warranty dates stay null when they are empty or unreadable. Fallback columns 6
                // and 7 match the template layout.
                dto.FechaInicioGarantia = ParsearFecha(CeldaStr(ws, r, mapa, "fechainiciogarantia"),
                    ws.Cells[r, mapa.GetValueOrDefault("fechainiciogarantia", 6)]);
                dto.FechaFinGarantia    = ParsearFecha(CeldaStr(ws, r, mapa, "fechafingarantia"),
                    ws.Cells[r, mapa.GetValueOrDefault("fechafingarantia", 7)]);
                dto.Observaciones     = CeldaStr(ws, r, mapa, "observaciones").Trim();

                series.Add(dto);
            }

            return (resultado, series);
        });
    }

    /// <summary>
    /// Returns true only when the used range is exactly one column wide and A1 contains neither
    /// "articulo" nor "serie" after lowercasing. For example, A1 "SN-1" in a one-column sheet gives
    /// true, while A1 "NumeroSerie" gives false.
    /// </summary>
    public bool EsFormatoSimpleSeries(OfficeOpenXml.ExcelWorksheet ws)
    {
        if (ws.Dimension == null) return false;
        // Text is the value as Excel displays it, so a numeric A1 is compared through its
        // displayed form.
        string primera = ws.Cells[1, 1].Text.Trim().ToLower();
        return ws.Dimension.End.Column == 1 &&
               !primera.Contains("articulo") && !primera.Contains("serie");
    }

    /// <summary>
    /// Tried in this order. "03/04/2025" matches dd/MM/yyyy first and becomes 3 April. "4/13/2025"
    /// fails the two-digit and d/M patterns because 13 is no month, and falls through to M/d/yyyy
    /// as 13 April.
    /// </summary>
    private static readonly string[] FormatosFecha =
        ["dd/MM/yyyy", "yyyy-MM-dd", "d/M/yyyy", "M/d/yyyy"];

    /// <summary>
    /// A typed cell value takes priority over the text, so real Excel dates work whatever their
    /// display format. The text patterns are used only for dates entered as strings.
    /// </summary>
    private static DateTime? ParsearFecha(string texto, OfficeOpenXml.ExcelRange celda)
    {
        // Excel stores dates as OLE Automation serial numbers. For example, 45658.0 converts to
        // 2025-01-01 and the time part is dropped.
        switch (celda.Value)
        {
            case double d:
                // Serials outside the range DateTime can hold make FromOADate throw
                // ArgumentException, which becomes null here instead of failing the whole read.
                try { return DateTime.FromOADate(d).Date; }
                catch (ArgumentException) { return null; }
            case DateTime dt:
                return dt.Date;
        }

        // Blank text with no typed value yields null, which callers treat as "not given".
        if (string.IsNullOrWhiteSpace(texto)) return null;

        // Exact parsing with the invariant culture keeps the result independent of the machine's
        // regional settings.
        foreach (var fmt in FormatosFecha)
        {
            if (DateTime.TryParseExact(texto, fmt,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                return d.Date;
        }

        return null;
    }

    /// <summary>
    /// Any parse failure, an empty string included, gives 0m rather than an exception. For example,
    /// "12.5" gives 12.5 and "abc" gives 0.
    /// </summary>
    private static decimal ParsearDecimal(string texto)
    {
        if (decimal.TryParse(texto,
            NumberStyles.Any, CultureInfo.InvariantCulture, out var v))
            return v;
        return 0m;
    }

    /// <summary>
    /// Returns false as soon as one listed column shows text. Whitespace-only cells count as empty.
    /// </summary>
    private static bool FilaVacia(
        OfficeOpenXml.ExcelWorksheet ws, int fila, int[] cols)
    {
        foreach (int c in cols)
            if (!string.IsNullOrWhiteSpace(ws.Cells[fila, c].Text))
                return false;
        return true;
    }

    // ══════════════════════════════════════════════════════════
    // VALIDACIÓN
    // ══════════════════════════════════════════════════════════

    public async Task<ImportResult> ValidarLotesAsync(List<LoteImportDto> lotes)
    {
        return await Task.Run(() =>
        {
            // TotalFilas here is the number of DTOs passed in, so rows skipped as blank while
            // reading are not counted.
            var resultado = new ImportResult { TotalFilas = lotes.Count };

            // Both catalogs are loaded once per validation run, so each row looks up articles and
            // suppliers in memory. Trazabilidad config and lot existence are still queried row by
            // row.
            var cacheArticulos   = CargarCacheArticulos();
            var cacheProveedores = CargarCacheProveedores();
            // Keys are uppercased before they are added, so this default case-sensitive set still
            // finds duplicates that differ only in case.
            var vistos           = new HashSet<string>();

            foreach (var dto in lotes)
            {
                // Resets state from any earlier validation, so the same list can be validated
                // again after it is edited.
                dto.Estado        = "VALIDO";
                dto.MensajeEstado = "";
                var errores       = new List<string>();
                var advertencias  = new List<string>();

                if (string.IsNullOrWhiteSpace(dto.ClaveArticulo))
                    errores.Add("ClaveArticulo es requerida.");
                else if (!cacheArticulos.TryGetValue(dto.ClaveArticulo, out int idArt))
                    errores.Add($"Artículo '{dto.ClaveArticulo}' no encontrado en catálogo.");
                else
                {
                    dto.IdArticulo = idArt;
                    // Either LOTE or CADUCIDAD configuration is enough. An article with only SERIE
                    // configuration fails here.
                    if (!TieneConfigTrazabilidad(idArt, "LOTE", "CADUCIDAD"))
                        errores.Add(
                            $"El artículo '{dto.ClaveArticulo}' no tiene " +
                            "configuración de Lote o Caducidad.");
                }

                if (string.IsNullOrWhiteSpace(dto.NumeroLote))
                    errores.Add("NumeroLote es requerido.");

                if (dto.FechaEntrada == DateTime.MinValue)
                    errores.Add("FechaEntrada inválida o no proporcionada.");

                // Also catches quantities that did not parse, because ParsearDecimal turned them
                // into 0.
                if (dto.CantidadInicial <= 0)
                    errores.Add("CantidadInicial debe ser mayor a cero.");

                if (string.IsNullOrWhiteSpace(dto.Almacen))
                    errores.Add("Almacen es requerido.");

                // Checked before FechaCaducidad because an unreadable cell leaves FechaCaducidad
                // null. Without this check such a row would pass with no expiry date at all.
                if (dto.FechaCaducidadIlegible.Length > 0)
                    errores.Add("FechaCaducidad «" + dto.FechaCaducidadIlegible +
                                "» no es una fecha: escríbala como DD/MM/AAAA, con el año de cuatro dígitos.");
                else if (dto.FechaCaducidad.HasValue)
                {
                    // One "now" is used for every expiry check in this row, so they all compare
                    // against the same instant.
                    var ahora = HorarioSistema.Ahora();
                    var revision = IxriZo.Core.Inventario.CaducidadCapturada.Revisar(
                        dto.FechaCaducidad.Value, ahora);

                    if (revision.Veredicto ==
                        IxriZo.Core.Inventario.VeredictoCaducidad.Imposible)
                    {
                        // Error, no advertencia: un lote caducado de origen no puede crearse sin
                        // marcar el rechazo, y en importación no hay marca.
                        errores.Add(revision.Mensaje.Replace("\n\n", " "));
                    }
                    else if (IxriZo.Core.Inventario.LoteCaducado.EstaCaducado(
                                 dto.FechaCaducidad, null, ahora))
                        advertencias.Add(
                            "El lote ya está caducado (su fecha de caducidad ya pasó): la venta " +
                            "y la producción no lo tomarán sin autorización.");
                    else
                    {
                        // DiasRestantes returns a nullable int. If it is null, the lifted
                        // comparison with 7 is false and no warning is added.
                        int? dias = IxriZo.Core.Inventario.LoteCaducado.DiasRestantes(
                            dto.FechaCaducidad, ahora);
                        if (dias < 7)
                            advertencias.Add("El lote caduca en menos de 7 días.");
                    }
                }

                // An unknown supplier is only a warning. IdProveedor then stays unset, and the lot
                // is inserted with a NULL supplier.
                if (!string.IsNullOrWhiteSpace(dto.ClaveProveedor))
                {
                    if (cacheProveedores.TryGetValue(dto.ClaveProveedor, out int idProv))
                        dto.IdProveedor = idProv;
                    else
                        advertencias.Add(
                            $"Proveedor '{dto.ClaveProveedor}' no encontrado; " +
                            "se importará sin proveedor.");
                }

                // Article, lot and warehouse together identify a lot. For example,
                // "ART001|L1|Central" and "art001|l1|CENTRAL" produce the same key, so the second
                // row is flagged.
                string claveKey = $"{dto.ClaveArticulo}|{dto.NumeroLote}|{dto.Almacen}".ToUpper();
                if (!vistos.Add(claveKey))
                    advertencias.Add("Fila duplicada en el mismo archivo.");

                // Runs only when the article resolved and the key fields are present. The wording
                // "será actualizado" is matched later by ImportarLotesAsync to let this warning
                // through.
                if (dto.IdArticulo > 0 &&
                    !string.IsNullOrEmpty(dto.NumeroLote) &&
                    !string.IsNullOrEmpty(dto.Almacen))
                {
                    if (LoteExisteEnBD(dto.IdArticulo, dto.NumeroLote, dto.Almacen))
                        advertencias.Add("Este lote ya existe en la BD y será actualizado.");
                }

                // Errors override warnings: a row with both is marked ERROR and its warnings are
                // not recorded. FilasConError and FilasConAdvertencia count rows, while the
                // Errores and Advertencias lists get one entry per message.
                if (errores.Count > 0)
                {
                    dto.Estado        = "ERROR";
                    dto.MensajeEstado = string.Join("; ", errores);
                    foreach (var e in errores)
                        resultado.Errores.Add(new ErrorImportacion
                        { Fila = dto.Fila, Descripcion = e, Tipo = "Error" });
                    resultado.FilasConError++;
                }
                else if (advertencias.Count > 0)
                {
                    dto.Estado        = "ADVERTENCIA";
                    dto.MensajeEstado = string.Join("; ", advertencias);
                    foreach (var a in advertencias)
                        resultado.Advertencias.Add(new ErrorImportacion
                        { Fila = dto.Fila, Descripcion = a, Tipo = "Advertencia" });
                    resultado.FilasConAdvertencia++;
                }
            }

            return resultado;
        });
    }

    public async Task<ImportResult> ValidarSeriesAsync(List<SerieImportDto> series)
    {
        return await Task.Run(() =>
        {
            // Same flow as ValidarLotesAsync, but a duplicate serial in the file is an error,
            // whereas a duplicate lot is only a warning.
            var resultado = new ImportResult { TotalFilas = series.Count };

            var cacheArticulos   = CargarCacheArticulos();
            var cacheProveedores = CargarCacheProveedores();
            // Keys are also uppercased, so matching ignores case twice over: "ART001|sn-1" and
            // "ART001|SN-1" collide.
            var vistos           = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var dto in series)
            {
                dto.Estado        = "VALIDO";
                dto.MensajeEstado = "";
                var errores       = new List<string>();
                var advertencias  = new List<string>();

                if (string.IsNullOrWhiteSpace(dto.ClaveArticulo))
                    errores.Add("ClaveArticulo es requerida.");
                else if (!cacheArticulos.TryGetValue(dto.ClaveArticulo, out int idArt))
                    errores.Add($"Artículo '{dto.ClaveArticulo}' no encontrado.");
                else
                {
                    dto.IdArticulo = idArt;
                    if (!TieneConfigTrazabilidad(idArt, "SERIE"))
                        errores.Add(
                            $"El artículo '{dto.ClaveArticulo}' no tiene " +
                            "configuración de Serie.");
                }

                // The three branches are exclusive. The duplicate and existence checks run only
                // when the serial is present and has no surrounding spaces.
                if (string.IsNullOrWhiteSpace(dto.NumeroSerie))
                    errores.Add("NumeroSerie es requerido.");
                else if (dto.NumeroSerie != dto.NumeroSerie.Trim())
                    advertencias.Add("NumeroSerie tiene espacios al inicio o final; se harán TRIM.");
                else
                {
                    // The first occurrence of a serial is accepted, and each later row with the
                    // same article and serial gets the duplicate error.
                    string serieKey = $"{dto.ClaveArticulo}|{dto.NumeroSerie.Trim()}".ToUpper();
                    // A serial already in the database is a warning, and ImportarSeriesAsync skips
                    // it again at insert time.
                    if (!vistos.Add(serieKey))
                        errores.Add("Serie duplicada en el mismo archivo.");
                    else if (dto.IdArticulo > 0 && SerieExisteEnBD(dto.IdArticulo, dto.NumeroSerie.Trim()))
                        advertencias.Add("Esta serie ya existe en BD y será ignorada.");
                }

                // Compares against today's date only, so a warranty ending today is not treated as
                // expired.
                if (dto.FechaFinGarantia.HasValue && dto.FechaFinGarantia.Value < HorarioSistema.Ahora().Date)
                    advertencias.Add("La garantía ya venció (FechaFinGarantia < hoy).");

                // The order check needs both dates. With only one given, no error is raised.
                if (dto.FechaInicioGarantia.HasValue && dto.FechaFinGarantia.HasValue &&
                    dto.FechaInicioGarantia.Value > dto.FechaFinGarantia.Value)
                    errores.Add("FechaInicioGarantia > FechaFinGarantia.");

                if (!string.IsNullOrWhiteSpace(dto.ClaveProveedor))
                {
                    if (cacheProveedores.TryGetValue(dto.ClaveProveedor, out int idProv))
                        dto.IdProveedor = idProv;
                    else
                        advertencias.Add($"Proveedor '{dto.ClaveProveedor}' no encontrado.");
                }

                if (errores.Count > 0)
                {
                    dto.Estado        = "ERROR";
                    dto.MensajeEstado = string.Join("; ", errores);
                    foreach (var e in errores)
                        resultado.Errores.Add(new ErrorImportacion
                        { Fila = dto.Fila, Descripcion = e, Tipo = "Error" });
                    resultado.FilasConError++;
                }
                else if (advertencias.Count > 0)
                {
                    dto.Estado        = "ADVERTENCIA";
                    dto.MensajeEstado = string.Join("; ", advertencias);
                    foreach (var a in advertencias)
                        resultado.Advertencias.Add(new ErrorImportacion
                        { Fila = dto.Fila, Descripcion = a, Tipo = "Advertencia" });
                    resultado.FilasConAdvertencia++;
                }
            }

            return resultado;
        });
    }

    // ══════════════════════════════════════════════════════════
    // IMPORTACIÓN
    // ══════════════════════════════════════════════════════════

    public async Task<ImportResult> ImportarLotesAsync(
        List<LoteImportDto> lotes,
        bool incluirAdvertencias,
        bool actualizarDuplicados,
        IProgress<(int actual, int total, string mensaje)>? progreso = null)
    {
        return await Task.Run(() =>
        {
            // Counters are rebuilt from each DTO's Estado and from the outcome of each write, so
            // this result is separate from the one ValidarLotesAsync returned.
            var resultado = new ImportResult { TotalFilas = lotes.Count };
            // Rows are stamped with the signed-in user, or "IMPORT" when no user is set.
            string usuario = Program.UsuarioActual?.Usuario ?? "IMPORT";
            int total = lotes.Count;

            for (int i = 0; i < total; i++)
            {
                var dto = lotes[i];
                // Reported before any skip, so actual reaches total even when the last rows are
                // ignored.
                progreso?.Report((i + 1, total, $"Importando lotes... {i + 1} de {total}"));

                // The import trusts the Estado set by ValidarLotesAsync. A list that was never
                // validated carries whatever Estado the DTO started with.
                if (dto.Estado == "ERROR")
                {
                    resultado.FilasConError++;
                    continue;
                }

                // Warning rows are skipped unless the caller asks to include them. The one
                // exception is a message containing "actualizado", the existing-lot warning, so
                // that decision is left to actualizarDuplicados.
                if (dto.Estado == "ADVERTENCIA" && !incluirAdvertencias &&
                    !dto.MensajeEstado.Contains("actualizado"))
                {
                    resultado.FilasIgnoradas++;
                    continue;
                }

                try
                {
                    // Existence is checked again at write time, because the database may have
                    // changed since validation.
                    bool existe = LoteExisteEnBD(dto.IdArticulo, dto.NumeroLote, dto.Almacen);

                    // With actualizarDuplicados false, an existing lot is counted as ignored and
                    // left untouched.
                    if (existe && !actualizarDuplicados)
                    {
                        resultado.FilasIgnoradas++;
                        continue;
                    }

                    if (existe)
                    {
                        ActualizarLote(dto, usuario);
                        resultado.FilasActualizadas++;
                    }
                    else
                    {
                        InsertarLote(dto, usuario);
                        resultado.FilasInsertadas++;
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one row is recorded with its Fila and the loop goes on, so one
                    // bad row does not stop the rest of the file.
                    resultado.FilasConError++;
                    resultado.Errores.Add(new ErrorImportacion
                    { Fila = dto.Fila, Descripcion = ex.Message, Tipo = "Error" });
                }
            }

            // The summary is written after all rows. A logging failure is swallowed inside
            // RegistrarLog, so the result is still returned.
            RegistrarLog("LOTES", resultado, usuario);
            return resultado;
        });
    }

    public async Task<ImportResult> ImportarSeriesAsync(
        List<SerieImportDto> series,
        bool incluirAdvertencias,
        IProgress<(int actual, int total, string mensaje)>? progreso = null)
    {
        return await Task.Run(() =>
        {
            // Same loop as ImportarLotesAsync, but it never updates: existing serials are always
            // skipped.
            var resultado = new ImportResult { TotalFilas = series.Count };
            string usuario = Program.UsuarioActual?.Usuario ?? "IMPORT";
            int total = series.Count;

            for (int i = 0; i < total; i++)
            {
                var dto = series[i];
                progreso?.Report((i + 1, total, $"Importando series... {i + 1} de {total}"));

                // Warning rows, existing-serial warnings included, are imported only when
                // incluirAdvertencias is true.
                if (dto.Estado == "ERROR")    { resultado.FilasConError++; continue; }
                if (dto.Estado == "ADVERTENCIA" && !incluirAdvertencias)
                    { resultado.FilasIgnoradas++; continue; }

                // Trims again, so the existence check and the insert use the same value.
                string numSerie = dto.NumeroSerie.Trim();

                // This check runs outside the try block, so a database error here leaves the task
                // rather than being recorded against the row.
                if (SerieExisteEnBD(dto.IdArticulo, numSerie))
                {
                    resultado.FilasIgnoradas++;
                    continue;
                }

                try
                {
                    // A failed insert, for example one rejected by a database constraint, is
                    // counted as an error for this row.
                    InsertarSerie(dto, numSerie, usuario);
                    resultado.FilasInsertadas++;
                }
                catch (Exception ex)
                {
                    resultado.FilasConError++;
                    resultado.Errores.Add(new ErrorImportacion
                    { Fila = dto.Fila, Descripcion = ex.Message, Tipo = "Error" });
                }
            }

            // Logs under type "SERIES" with the same counters as the lots import.
            RegistrarLog("SERIES", resultado, usuario);
            return resultado;
        });
    }

    // ══════════════════════════════════════════════════════════
    // HELPERS PRIVADOS
    // ══════════════════════════════════════════════════════════

    private static Dictionary<string, int> CargarCacheArticulos()
    {
        // Only active articles, with a NULL Activo counted as active. Keys are trimmed and
        // uppercased, and a later row with the same key overwrites an earlier one.
        var cache = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        using var cn = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand(
            "SELECT Clave, IdArticulo FROM Articulos WHERE ISNULL(Activo,1)=1", cn);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            cache[r.GetString(0).Trim().ToUpper()] = r.GetInt32(1);
        return cache;
    }

    private static Dictionary<string, int> CargarCacheProveedores()
    {
        var cache = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Any database failure leaves the cache empty instead of throwing. Validation then reports
        // every given supplier as not found, as a warning.
        try
        {
            using var cn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(
                "SELECT Clave, IdProveedor FROM Proveedores WHERE ISNULL(Activo,1)=1", cn);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                cache[r.GetString(0).Trim().ToUpper()] = r.GetInt32(1);
        }
        catch (Exception ex) { AppLogger.Debug($"[TrazabilidadImportadorService] {ex.Message}"); }
        return cache;
    }

    private static bool TieneConfigTrazabilidad(int idArticulo, params string[] tipos)
    {
        // Builds one parameter name per type. For ("LOTE", "CADUCIDAD") the clause becomes "IN
        // (@T0,@T1)", and the values are bound separately as parameters.
        var nombresParam = tipos.Select((t, i) => "@T" + i).ToArray();
        string tiposSql = string.Join(",", nombresParam);

        using var cn = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand($@"
                SELECT COUNT(1) FROM TrazabilidadConfig
                WHERE IdArticulo=@Id AND Activo=1 AND TipoControl IN ({tiposSql})", cn);
        cmd.Parameters.AddWithValue("@Id", idArticulo);
        for (int i = 0; i < tipos.Length; i++)
            cmd.Parameters.AddWithValue(nombresParam[i], tipos[i].ToUpperInvariant());
        // True when at least one active configuration row of any listed type exists.
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    private static bool LoteExisteEnBD(int idArticulo, string numLote, string almacen)
    {
        using var cn = SqlConnectionFactory.OpenNew();
        // Trims and uppercases both sides in SQL, so stored values with stray spaces or different
        // case still match what was imported.
        using var cmd = new SqlCommand(@"
                SELECT COUNT(1) FROM Lotes
                WHERE IdArticulo=@Art
                  AND UPPER(LTRIM(RTRIM(NumeroLote)))=UPPER(LTRIM(RTRIM(@Lote)))
                  AND UPPER(LTRIM(RTRIM(Almacen)))=UPPER(LTRIM(RTRIM(@Alm)))", cn);
        cmd.Parameters.AddWithValue("@Art", idArticulo);
        cmd.Parameters.AddWithValue("@Lote", numLote);
        cmd.Parameters.AddWithValue("@Alm", almacen);
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    private static bool SerieExisteEnBD(int idArticulo, string numSerie)
    {
        using var cn = SqlConnectionFactory.OpenNew();
        // Unlike the lot lookup, the serial is compared as given, without TRIM or UPPER in SQL.
        // Callers pass an already trimmed serial.
        using var cmd = new SqlCommand(@"
                SELECT COUNT(1) FROM NumerosSerie
                WHERE IdArticulo=@Art AND NumeroSerie=@NS", cn);
        cmd.Parameters.AddWithValue("@Art", idArticulo);
        cmd.Parameters.AddWithValue("@NS", numSerie);
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    private static void InsertarLote(LoteImportDto dto, string usuario)
    {
        using var cn = SqlConnectionFactory.OpenNew();
        // The lot row and its opening movement are written in one transaction, so neither exists
        // without the other.
        using var tx = cn.BeginTransaction();
        try
        {
            // OUTPUT INSERTED.IdLote returns the new key as the single scalar result. A lot whose
            // expiry is before today's database date is stored as CADUCADO, otherwise as ACTIVO.
            using var cmd = new SqlCommand(@"
                    INSERT INTO Lotes
                        (IdArticulo, NumeroLote, FechaEntrada, FechaCaducidad,
                         CantidadInicial, CantidadActual, Almacen, IdProveedor,
                         Estado, Observaciones, UsuarioAlta)
                    OUTPUT INSERTED.IdLote
                    VALUES (@Art,@Lote,@FEnt,@FCad,@Cant,@Cant,@Alm,@Prov,
                            CASE WHEN @FCad IS NOT NULL AND @FCad < CAST(" + HorarioSistema.SqlAhora() + @" AS DATE) THEN 'CADUCADO' ELSE 'ACTIVO' END,
                            @Obs,@Usr)", cn, tx);
            cmd.Parameters.AddWithValue("@Art",  dto.IdArticulo);
            cmd.Parameters.AddWithValue("@Lote", dto.NumeroLote);
            cmd.Parameters.AddWithValue("@FEnt", dto.FechaEntrada);
            // A null C# value must be sent as DBNull.Value, because a parameter whose value is
            // null is not sent as SQL NULL.
            cmd.Parameters.AddWithValue("@FCad", (object?)dto.FechaCaducidad ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Cant", dto.CantidadInicial);
            cmd.Parameters.AddWithValue("@Alm",  dto.Almacen);
            cmd.Parameters.AddWithValue("@Prov", (object?)dto.IdProveedor ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Obs",  (object?)dto.Observaciones ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Usr",  usuario);

            // The key read here links the movement row to the lot just inserted.
            int idLote = Convert.ToInt32(cmd.ExecuteScalar());

            // Opening movement: SaldoAnterior is 0 and SaldoActual equals the quantity. For
            // example, importing 100 gives 0 → 100, marked with TipoDocumento IMPORTACION.
            using var cmdMov = new SqlCommand(@"
                    INSERT INTO MovimientosLote
                        (IdLote,IdArticulo,TipoMovimiento,Cantidad,SaldoAnterior,SaldoActual,
                         TipoDocumento,Fecha,Usuario,Observaciones)
                    VALUES (@L,@A,'ENTRADA',@Cant,0,@Cant,'IMPORTACION'," + HorarioSistema.SqlAhora() + @",@Usr,@Obs)", cn, tx);
            cmdMov.Parameters.AddWithValue("@L",    idLote);
            cmdMov.Parameters.AddWithValue("@A",    dto.IdArticulo);
            cmdMov.Parameters.AddWithValue("@Cant", dto.CantidadInicial);
            cmdMov.Parameters.AddWithValue("@Usr",  usuario);
            cmdMov.Parameters.AddWithValue("@Obs",  (object?)dto.Observaciones ?? DBNull.Value);
            cmdMov.ExecuteNonQuery();

            // On any failure the catch rolls back both inserts and rethrows, so ImportarLotesAsync
            // records the row as an error.
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Adds the imported quantity to an existing lot instead of replacing it. For example, a lot at
    /// Inicial 100 and Actual 60 becomes 150 and 110 after importing 50.
    /// </summary>
    private static void ActualizarLote(LoteImportDto dto, string usuario)
    {
        using var cn = SqlConnectionFactory.OpenNew();
        // A null expiry keeps the stored date, and an empty Observaciones keeps the stored text
        // through NULLIF. The match uses the same trimmed, case-insensitive rule as
        // LoteExisteEnBD.
        using var cmd = new SqlCommand(@"
                UPDATE Lotes SET
                    CantidadActual = CantidadActual + @Cant,
                    CantidadInicial = CantidadInicial + @Cant,
                    FechaCaducidad = ISNULL(@FCad, FechaCaducidad),
                    Observaciones = ISNULL(NULLIF(@Obs, ''), Observaciones)
                WHERE IdArticulo=@Art
                  AND UPPER(LTRIM(RTRIM(NumeroLote)))=UPPER(LTRIM(RTRIM(@Lote)))
                  AND UPPER(LTRIM(RTRIM(Almacen)))=UPPER(LTRIM(RTRIM(@Alm)))", cn);
        cmd.Parameters.AddWithValue("@Art",  dto.IdArticulo);
        cmd.Parameters.AddWithValue("@Lote", dto.NumeroLote);
        cmd.Parameters.AddWithValue("@Alm",  dto.Almacen);
        cmd.Parameters.AddWithValue("@Cant", dto.CantidadInicial);
        cmd.Parameters.AddWithValue("@FCad", (object?)dto.FechaCaducidad ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@Obs",  (object?)dto.Observaciones ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Every new serial starts in the DISPONIBLE state. The trimmed serial comes in as numSerie.
    /// </summary>
    private static void InsertarSerie(SerieImportDto dto, string numSerie, string usuario)
    {
        using var cn = SqlConnectionFactory.OpenNew();
        // Single insert with no transaction, because each serial is one row.
        using var cmd = new SqlCommand(@"
                INSERT INTO NumerosSerie
                    (IdArticulo, NumeroSerie, Estado, FechaEntrada,
                     IdProveedor, FechaInicioGarantia, FechaFinGarantia,
                     Observaciones, UsuarioAlta)
                VALUES (@Art,@NS,'DISPONIBLE',@FEnt,@Prov,@FIGar,@FFGar,@Obs,@Usr)", cn);
        cmd.Parameters.AddWithValue("@Art",  dto.IdArticulo);
        cmd.Parameters.AddWithValue("@NS",   numSerie);
        cmd.Parameters.AddWithValue("@FEnt", dto.FechaEntrada);
        cmd.Parameters.AddWithValue("@Prov", (object?)dto.IdProveedor ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@FIGar",(object?)dto.FechaInicioGarantia ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@FFGar",(object?)dto.FechaFinGarantia ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@Obs",  (object?)dto.Observaciones ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@Usr",  usuario);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Writes one summary row per import run, with the counters from ImportResult.
    /// </summary>
    private static void RegistrarLog(string tipo, ImportResult r, string usuario)
    {
        // Failures are logged at debug level and not rethrown, so a logging problem never hides an
        // import that already finished.
        try
        {
            using var cn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(@"
                    INSERT INTO ImportacionesLog
                        (Usuario, TipoImportacion, TotalFilas, Insertadas,
                         Actualizadas, Errores, Ignoradas)
                    VALUES (@Usr,@Tipo,@Total,@Ins,@Upd,@Err,@Ign)", cn);
            cmd.Parameters.AddWithValue("@Usr",   usuario);
            cmd.Parameters.AddWithValue("@Tipo",  tipo);
            cmd.Parameters.AddWithValue("@Total", r.TotalFilas);
            cmd.Parameters.AddWithValue("@Ins",   r.FilasInsertadas);
            cmd.Parameters.AddWithValue("@Upd",   r.FilasActualizadas);
            cmd.Parameters.AddWithValue("@Err",   r.FilasConError);
            cmd.Parameters.AddWithValue("@Ign",   r.FilasIgnoradas);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { AppLogger.Debug($"[TrazabilidadImportadorService] {ex.Message}"); }
    }

    /// <summary>
    /// For each column, the header in row 1 is normalized and compared with the requested names.
    /// Only the first column with a given header is kept.
    /// </summary>
    private static Dictionary<string, int> MapearColumnas(
        OfficeOpenXml.ExcelWorksheet ws, params string[] nombres)
    {
        var mapa = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        int colCount = ws.Dimension.End.Column;
        for (int c = 1; c <= colCount; c++)
        {
            // Normalizes the header: for example, "Fecha Entrada (*)" becomes "fechaentrada".
            // Other characters, such as accents, are kept as they are and will not match.
            string header = ws.Cells[1, c].Text.Trim()
                .ToLower().Replace(" ", "").Replace("(", "").Replace(")", "").Replace("*", "");
            foreach (var nombre in nombres)
            {
                // The ContainsKey check makes the leftmost matching column win when a header is
                // repeated.
                if (header == nombre.ToLower() && !mapa.ContainsKey(nombre))
                    mapa[nombre] = c;
            }
        }
        return mapa;
    }

    /// <summary>
    /// Returns the displayed text of the field's cell, trimmed. It is the empty string when the
    /// field has no mapped column or the cell is blank, never null.
    /// </summary>
    private static string CeldaStr(
        OfficeOpenXml.ExcelWorksheet ws, int fila,
        Dictionary<string, int> mapa, string campo)
    {
        // Unmapped fields read as "", which leaves required fields for validation to reject rather
        // than throwing here.
        if (!mapa.TryGetValue(campo, out int col)) return "";
        return ws.Cells[fila, col].Text.Trim();
    }
}
