using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Una póliza lista para exportar.
/// </summary>
public sealed record PolizaExportable(
    string Folio,
    DateTime Fecha,
    string Concepto,
    TipoPoliza Tipo,
    IReadOnlyList<PartidaIngreso> Partidas);

public sealed record OpcionesExportacion(
    // El número de póliza.
    int NumeroPoliza = 1,
    // true: las cuentas van sin puntos ni guiones (1101000 en vez de 1101-000).
    bool CuentaSinFormato = true,
    string MarcaAbonoContpaqi = "1",
    string SistemaOrigen = "11");

/// <summary>
/// El archivo de exportación y, si no se pudo generar, el motivo.
/// </summary>
public sealed record ArchivoPoliza(string Contenido, string Extension, string Motivo)
{
    /// <summary>
    /// Every failure path returns empty content, so an empty Contenido is the only signal of
    /// failure. Motivo then holds the reason.
    /// </summary>
    public bool Generado => Contenido.Length > 0;
}

public static class ExportadorPolizas
{
    // Ancho del campo Cta. del renglón «M» del layout TXT de CONTPAQi.
    // NO se añade un solo espacio más de separador: un campo fuera de su
    // ancho corre TODOS los que vienen después.
    public const int AnchoCuentaContpaqi = 30;

    // Ancho del concepto en ambos formatos.
    public const int AnchoConceptoContpaqi = 100;

    /// <summary>
    /// Arma el archivo según el formato. Si no se puede generar —porque la
    /// póliza no cuadra, o porque una cuenta no cabe sin truncarse— NO genera
    /// nada y devuelve el motivo. Jamás se manda un archivo medio correcto.
    /// </summary>
    public static ArchivoPoliza Generar(
        PolizaExportable poliza,
        FormatoExportacion formato,
        OpcionesExportacion? opciones = null)
    {
        opciones ??= new OpcionesExportacion();

        if (poliza is null)
            return new ArchivoPoliza(string.Empty, string.Empty, "No se recibió la póliza.");

        if (poliza.Partidas is null || poliza.Partidas.Count == 0)
            return new ArchivoPoliza(string.Empty, string.Empty, "La póliza no tiene partidas.");

        // Rounding each line to cents before summing keeps the totals equal to what the file
        // prints. This builds a new list, and Cuadrar rewrites it in place, so the caller's
        // Partidas stay untouched. Null account and concept become empty, which the account check
        // below rejects.
        var partidas = poliza.Partidas.Select(p => new PartidaIngreso(
            p.Cuenta ?? string.Empty, p.Concepto ?? string.Empty,
            R2(p.Cargo), R2(p.Abono))).ToList();

        var cuadrada = Cuadrar(partidas);
        // Balancing runs before the account check, so an unbalanced entry reports the balance
        // problem even if accounts are also missing.
        if (cuadrada.Length > 0)
            return new ArchivoPoliza(string.Empty, string.Empty, cuadrada);

        // Ninguna partida puede ir sin cuenta.
        var sinCuenta = partidas.Where(p => string.IsNullOrWhiteSpace(p.Cuenta)).ToList();
        if (sinCuenta.Count > 0)
            return new ArchivoPoliza(string.Empty, string.Empty,
                $"{sinCuenta.Count} partida(s) sin cuenta contable. No se exporta.");

        return formato switch
        {
            FormatoExportacion.CoiCsv => Coi(poliza, partidas, opciones),
            FormatoExportacion.ContpaqiTxt => Contpaqi(poliza, partidas, opciones),
            _ => new ArchivoPoliza(string.Empty, string.Empty, $"Formato no reconocido: {formato}."),
        };
    }

    // ------------------------------------------------------------------
    // Cuadre
    // ------------------------------------------------------------------

    /// <summary>
    /// Punto único de redondeo: una diferencia pequeña entre cargos y abonos
    /// la absorbe la partida más grande de ese lado; una mayor que el tope
    /// rechaza la póliza.
    /// </summary>
    private static string Cuadrar(List<PartidaIngreso> partidas)
    {
        var cargos = R2(partidas.Sum(p => p.Cargo));
        var abonos = R2(partidas.Sum(p => p.Abono));
        var diferencia = R2(cargos - abonos);

        if (diferencia == 0m)
            return string.Empty;

        // El tope depende del número de partidas, no es un 0,05 fijo.
        var tope = Math.Max(0.05m, 0.01m * partidas.Count);

        // The tolerance grows with the entry size: one cent per line, with a floor of 0.05. For
        // example, 3 lines allow 0.05 and 8 lines allow 0.08.
        if (Math.Abs(diferencia) > tope)
            return $"La póliza no cuadra por {Money(diferencia)} después de redondear a dos decimales, " +
                   $"más de lo que el redondeo explica (tope {Money(tope)}). No se exporta.";

        // Hay diferencia y es de redondeo: se absorbe en la partida más grande
        // de ese lado. La póliza queda cuadrada a centavo exacto, y cargos y
        // abonos vuelven a coincidir.
        if (diferencia > 0m)
        {
            var i = IndiceMayor(partidas, cargo: true);
            if (i < 0) return "No hay ningún cargo donde absorber el redondeo. No se exporta.";
            var p = partidas[i];
            // A positive gap means cargos exceed abonos, so the largest cargo drops by the gap.
            // For example, cargos 100.02 against abonos 100.00 lowers that cargo by 0.02.
            partidas[i] = p with { Cargo = R2(p.Cargo - diferencia) };
        }
        else
        {
            var i = IndiceMayor(partidas, cargo: false);
            if (i < 0) return "No hay ningún abono donde absorber el redondeo. No se exporta.";
            var p = partidas[i];
            // Here the gap is negative, so adding it lowers the largest abono. For example, a gap
            // of -0.03 turns an abono of 50.00 into 49.97.
            partidas[i] = p with { Abono = R2(p.Abono + diferencia) };
        }

        // Verificación final: si tras absorber no queda en cero, algo va muy mal.
        var c2 = R2(partidas.Sum(p => p.Cargo));
        var a2 = R2(partidas.Sum(p => p.Abono));
        return R2(c2 - a2) != 0m
            ? $"No se pudo cuadrar la póliza tras redondear (quedan {Money(c2 - a2)}). No se exporta."
            : string.Empty;
    }

    private static int IndiceMayor(List<PartidaIngreso> p, bool cargo)
    {
        var idx = -1;
        decimal mejor = 0m;
        for (var i = 0; i < p.Count; i++)
        {
            var v = cargo ? p[i].Cargo : p[i].Abono;
            // The strict comparison keeps the first of several equal maxima. Zero or negative
            // amounts are never picked, so a side with no positive amount returns -1.
            if (v > mejor) { mejor = v; idx = i; }
        }
        return idx;
    }

    // ------------------------------------------------------------------
    // CSV del Importador COI
    // ------------------------------------------------------------------

    private static ArchivoPoliza Coi(PolizaExportable poliza, List<PartidaIngreso> partidas, OpcionesExportacion o)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Tipo,Numero,Fecha,Cuenta,Concepto,Cargo,Abono");

        foreach (var p in partidas)
        {
            sb.Append((int)poliza.Tipo).Append(',');
            sb.Append(o.NumeroPoliza.ToString(CultureInfo.InvariantCulture)).Append(',');
            // The invariant culture keeps '/' as the separator whatever the machine's regional
            // settings.
            sb.Append(poliza.Fecha.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)).Append(',');
            sb.Append(Csv(Cuenta(p.Cuenta, o))).Append(',');
            sb.Append(Csv(Texto(p.Concepto, AnchoConceptoContpaqi))).Append(',');
            sb.Append(Num(p.Cargo)).Append(',');
            sb.Append(Num(p.Abono));
            // Rows end with '\n' explicitly rather than the platform newline.
            sb.Append('\n');
        }

        return new ArchivoPoliza(sb.ToString(), ".csv", string.Empty);
    }

    /// <summary>
    /// Quotes inside the value are doubled, so a"b becomes "a""b".
    /// </summary>
    private static string Csv(string s)
    {
        // Sólo se encierra entre comillas si hace falta.
        if (s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0)
            return '"' + s.Replace("\"", "\"\"") + '"';
        return s;
    }

    // ------------------------------------------------------------------
    // TXT del Importador de CONTPAQi
    // ------------------------------------------------------------------

    private static ArchivoPoliza Contpaqi(PolizaExportable poliza, List<PartidaIngreso> partidas, OpcionesExportacion o)
    {
        // Length is measured after Cuenta() strips separators, the same form written to the file.
        // Distinct lists each offending account once.
        var largas = partidas.Select(p => Cuenta(p.Cuenta, o))
                             .Where(c => c.Length > AnchoCuentaContpaqi)
                             .Distinct()
                             .ToList();
        if (largas.Count > 0)
            return new ArchivoPoliza(string.Empty, string.Empty,
                $"Estas cuentas no caben en los {AnchoCuentaContpaqi} caracteres " +
                $"del layout de CONTPAQi y NO se recortan (una cuenta truncada es otra " +
                $"cuenta): {string.Join(", ", largas)}");

        // La marca del abono es un parámetro; el cargo lleva la contraria.
        var abono = string.IsNullOrWhiteSpace(o.MarcaAbonoContpaqi) ? "1" : o.MarcaAbonoContpaqi.Trim();
        // Any mark other than "1" gives cargos "1". For example, a mark of "2" writes abonos as
        // "2" and cargos as "1".
        var cargo = abono == "1" ? "0" : "1";

        var sb = new StringBuilder();

        // Una «P» por póliza y una «M» por cada movimiento.
        // Renglón «P» — la cabecera de la póliza:
        sb.Append("P ");
        sb.Append(poliza.Fecha.ToString("yyyyMMdd", CultureInfo.InvariantCulture)).Append(' ');
        // PadLeft right-aligns the type in 4 columns and the number in 9, fixed positions in the
        // «P» row.
        sb.Append(((int)poliza.Tipo).ToString(CultureInfo.InvariantCulture).PadLeft(4)).Append(' ');
        sb.Append(o.NumeroPoliza.ToString(CultureInfo.InvariantCulture).PadLeft(9)).Append(' ');
        sb.Append("1 ");
        sb.Append("0".PadRight(10)).Append(' ');
        sb.Append(Texto(poliza.Concepto, AnchoConceptoContpaqi).PadRight(AnchoConceptoContpaqi)).Append(' ');
        sb.Append(o.SistemaOrigen).Append(' ');
        sb.Append("0 ");
        sb.Append('0');
        sb.Append('\n');

        // Renglón «M» — un movimiento:
        foreach (var p in partidas)
        {
            var esAbono = p.Abono != 0m;
            var monto = esAbono ? p.Abono : p.Cargo;
            // Lines with no amount are left out of the TXT but still appear in the CSV.
            if (monto == 0m) continue; // una partida en cero no mueve nada.

            sb.Append("M ");
            // The account never exceeds the width here because longer ones were rejected above, so
            // PadRight keeps every later field in its column.
            sb.Append(Cuenta(p.Cuenta, o).PadRight(AnchoCuentaContpaqi)).Append(' ');
            // The folio is cut to 10 characters and padded, keeping the fixed layout aligned.
            sb.Append(Texto(poliza.Folio, 10).PadRight(10)).Append(' ');
            sb.Append(esAbono ? abono : cargo).Append(' ');
            sb.Append(Num(monto).PadRight(20)).Append(' ');
            sb.Append("0".PadRight(10)).Append(' ');
            sb.Append("0.0".PadRight(20)).Append(' ');
            sb.Append(Texto(p.Concepto, AnchoConceptoContpaqi).PadRight(AnchoConceptoContpaqi));
            sb.Append("\n");
        }

        return new ArchivoPoliza(sb.ToString(), ".txt", string.Empty);
    }

    // ------------------------------------------------------------------
    // Formato común
    // ------------------------------------------------------------------

    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// File amounts always use a dot and no thousands separator, such as 1234.50.
    /// </summary>
    private static string Num(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Money adds thousands separators, such as 1,234.50, and is used only in error messages, never
    /// in file fields.
    /// </summary>
    private static string Money(decimal v) => v.ToString("N2", CultureInfo.InvariantCulture);

    private static string Cuenta(string cuenta, OpcionesExportacion o)
    {
        var c = (cuenta ?? string.Empty).Trim();
        if (!o.CuentaSinFormato) return c;
        // Only dashes, dots and spaces are removed. For example, "1101-000" becomes "1101000".
        return c.Replace("-", "").Replace(".", "").Replace(" ", "");
    }

    /// <summary>
    /// Texto de un campo de ancho fijo o de columna CSV: sin saltos de línea
    /// —un salto parte el registro— y recortado al ancho.
    /// </summary>
    private static string Texto(string? s, int ancho)
    {
        // Tabs and line breaks become spaces so the text cannot split a record or shift a column.
        var t = (s ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
        // Text is trimmed first, then cut to the width, so leading blanks do not use up width.
        return t.Length > ancho ? t.Substring(0, ancho) : t;
    }
}
