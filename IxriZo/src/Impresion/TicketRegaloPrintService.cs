/*
 * Reads a sale's folio, date and detail rows from SQL Server, plus the store name, and turns them
 * into a gift ticket with no prices. `Leer` does all the reading and returns null with a reason
 * when the sale is missing, has no rows or the read throws. `Armar` only builds the paper lines.
 * `Imprimir` refuses any ticket whose lines show an amount, then prints it as a graphic report or
 * as text. If OPOS text printing fails, it falls back to the graphic design or to Windows text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using DevExpress.XtraReports.UI;
using IxriZo.Core.Impresion;
using IxriZo.Diagnostico;
using IxriZo.Dispositivos.Opos;
using IxriZo.Helpers;

namespace IxriZo.Impresion;

/// <summary>
/// Imprime el ticket de regalo de una venta leyendo sus renglones desde
/// la base de datos, mediante la misma cadena con recuperación de salida
/// que el ticket de venta.
/// </summary>
/// <remarks>
/// La vigencia viene de <see cref="ClaveVigencia"/>.
/// </remarks>
public sealed class TicketRegaloPrintService
{
    /// <summary>
    /// Read by `VigenciaDias`; a missing, non-numeric or non-positive value gives 0 days.
    /// </summary>
    public const string ClaveVigencia = "TICKET_REGALO_VIGENCIA_DIAS";

    /// <summary>Deja el ticket como líneas de papel, sin imprimirlo.</summary>
    public IReadOnlyList<string> Armar(int idVenta, out string motivo)
    {
        DatosTicketRegalo? datos = Leer(idVenta, out motivo);
        // A null result means `Leer` already put the reason in `motivo`, so callers get an empty
        // list rather than null.
        return datos == null ? Array.Empty<string>() : TicketRegalo.Armar(datos);
    }

    /// <summary>Lee la venta y la deja lista para armar.</summary>
    private static DatosTicketRegalo? Leer(int idVenta, out string motivo)
    {
        // Starts empty so a successful read reports no reason.
        motivo = string.Empty;
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            // Read before any query; a configuration failure yields 0 instead of aborting the
            // ticket.
            var datos = new DatosTicketRegalo { VigenciaDias = VigenciaDias() };

            using (var cmd = new SqlCommand(
                "SELECT TOP 1 ISNULL(v.Folio,''), v.Fecha FROM dbo.Ventas v WHERE v.IdVenta = @id", cnn))
            {
                cmd.Parameters.AddWithValue("@id", idVenta);
                using var r = cmd.ExecuteReader();
                // The reader is closed by the end of this block before the next command runs on
                // the same connection, which a `SqlConnection` needs unless multiple active result
                // sets are enabled.
                if (!r.Read()) { motivo = "No se encontró la venta."; return null; }
                datos.Folio = r.GetString(0);
                // A NULL date leaves `DateTime.MinValue`.
                datos.Fecha = r.IsDBNull(1) ? default(DateTime) : r.GetDateTime(1);
            }

            // `NombreTienda` swallows its own errors and returns an empty name, so a missing store
            // does not stop the ticket.
            datos.Tienda = NombreTienda(cnn);

            var lineas = new List<LineaRegalo>();
            using (var cmd = new SqlCommand(
                "SELECT d.Cantidad, ISNULL(d.Descripcion,'') FROM dbo.DetalleVentas d WHERE d.IdVenta = @id", cnn))
            {
                cmd.Parameters.AddWithValue("@id", idVenta);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // The price slot is always null here, and a NULL quantity becomes 0.
                    lineas.Add(new LineaRegalo(
                        r.IsDBNull(0) ? 0m : r.GetDecimal(0),
                        null,
                        r.IsDBNull(1) ? string.Empty : r.GetString(1)));
                }
            }

            // A sale whose header exists but has no detail rows is treated like a failure, with
            // its own reason.
            if (lineas.Count == 0)
            {
                motivo = "Esta venta no tiene renglones que imprimir.";
                return null;
            }
            datos.Lineas = lineas;
            return datos;
        }
        catch (Exception ex)
        {
            // Any exception, including failing to open the connection, is logged and its message
            // goes to the caller in `motivo`.
            AppLogger.Warn("[TicketRegaloPrintService.Armar] " + ex.Message);
            motivo = "No se pudo leer la venta: " + ex.Message;
            return null;
        }
    }

    /// <summary>El reporte ya con sus datos, listo para imprimir o para revisar.</summary>
    internal static XtraReport ReporteGrafico(
        DatosTicketRegalo d, FormatoImpresion formato, PapelEstructuradoReport.Estilo estilo)
        => PapelEstructuradoReport.Crear(TicketRegalo.Estructurado(d), formato, estilo,
            "Ticket de regalo " + d.Folio);

    /// <returns>Si el ticket se imprimió (o se canceló la previa).</returns>
    public bool Imprimir(int idVenta, out string motivo)
    {
        DatosTicketRegalo? datos = Leer(idVenta, out motivo);
        if (datos == null) return false;

        IReadOnlyList<string> lineas = TicketRegalo.Armar(datos);
        // Stops here when `TicketRegalo.Armar` produced nothing, reporting false with an empty
        // `motivo`.
        if (lineas.Count == 0) return false;

        // Nada de precios en el papel, aunque el dato venga en la venta
        // (puede traer un importe en la descripción). Si una línea trae uno,
        // no se imprime; el aviso lo explica y lo deja en la bitácora.
        List<string> conImporte = lineas.Where(TicketRegalo.TraeImporte).ToList();
        // Only the first offending line is quoted to the user; the check runs before the product
        // signature is appended, so those lines are never checked.
        if (conImporte.Count > 0)
        {
            motivo = "No se imprimió: el ticket de regalo traía un importe en «"
                + conImporte[0].Trim() + "». Revise la descripción del artículo.";
            AppLogger.Warn("[TicketRegalo] importe en el papel: " + conImporte[0]);
            return false;
        }

        // Copied into a new list because `TicketRegalo.Armar` returns a read-only list; the
        // signature uses the sale ticket's column width.
        var imprimir = new List<string>(lineas);
        foreach (string l in FirmaProducto.Lineas(
            VersionImpresa.Actual, FormatoImpresion.Para("FORMATO_IMPRESION_TICKET_VENTA").Columnas, ascii: true))
            imprimir.Add(l);
        lineas = imprimir;

        var formato = FormatoImpresion.Para("FORMATO_IMPRESION_TICKET_VENTA");
        ModoImpresora modo = OposDispositivos.ImpresoraModo(new Configuracion.ConfigService());
        bool previa = SalidaImpresionUi.PreviaDeCaja("TICKET_VENTA");
        // When the printer works through OPOS, the output is allowed to proceed without a Windows
        // printer.
        SalidaImpresion? salida = SalidaImpresionUi.Resolver(null, "TICKET_VENTA",
            formato, formato, previa, saleSinImpresoraDeWindows: modo == ModoImpresora.Opos);
        // A null output means the preview was cancelled; that counts as success with no reason.
        if (salida == null) { motivo = string.Empty; return true; }

        // For example, with no printer chosen and a thermal format, the roll printer for tickets
        // is used; otherwise null.
        string? impresora = salida.Hay ? salida.Impresora
            : salida.Formato.EsTermico ? ImpresoraPorDocumento.DelTicketEnRollo() : null;
        if (SalidaGrafica.EsGrafico(salida.Formato, impresora))
            return ImprimirGrafico(datos, salida, impresora, previa, out motivo);

        var opciones = OpcionesDocumento.ParaTexto("TICKET_VENTA") with { Aviso = null };
        (ModoImpresora modoFinal, bool forzar, string? puerto) = SalidaGrafica.CaminoTexto(impresora);
        // `CaminoTexto` may replace the configured mode, so the fallback check below sees the mode
        // actually used.
        modo = modoFinal;
        ResultadoTexto r = SalidaTexto.Imprimir(null, modo, lineas, opciones,
            formato.Columnas, puerto, salida.Copias, previa, "Ticket de regalo",
            out motivo, respaldoPorDriver: forzar);

        // Only an OPOS failure gets a second attempt: the graphic design unless the driver is
        // text-only, otherwise Windows text through the driver, both without preview.
        if (r == ResultadoTexto.Fallo && modo == ModoImpresora.Opos)
        {
            AppLogger.Warn("[TicketRegalo] OPOS: " + motivo);
            if (!SalidaGrafica.DriverSoloTexto(impresora))
                return ImprimirGrafico(datos, salida, impresora, false, out motivo);
            r = SalidaTexto.Imprimir(null, ModoImpresora.Windows, lineas, opciones,
                formato.Columnas, SalidaGrafica.ImpresoraDeWindows(impresora), salida.Copias, false,
                "Ticket de regalo", out motivo, respaldoPorDriver: true);
        }
        // A cancelled preview is reported as success with an empty reason.
        if (r == ResultadoTexto.Cancelado) motivo = string.Empty;   // no es un error
        return r != ResultadoTexto.Fallo;
    }

    /// <summary>
    /// Ticket de regalo en el diseño gráfico de la tienda, sin importes.
    /// </summary>
    private static bool ImprimirGrafico(
        DatosTicketRegalo datos, SalidaImpresion salida, string? impresora, bool previa, out string motivo)
    {
        // Reached both directly and as the OPOS fallback, so it repeats the amount check on the
        // structured document's texts.
        motivo = string.Empty;
        PapelEstructurado doc = TicketRegalo.Estructurado(datos);

        // Nada de importes en el papel.
        string? conImporte = doc.Textos().FirstOrDefault(TicketRegalo.TraeImporte);
        if (conImporte != null)
        {
            motivo = "No se imprimió: el ticket de regalo traía un importe en «"
                + conImporte.Trim() + "». Revise la descripción del artículo.";
            AppLogger.Warn("[TicketRegalo] importe en el papel con diseño: " + conImporte);
            return false;
        }

        try
        {
            SalidaGrafica.Imprimir(
                PapelEstructuradoReport.Crear(doc, salida.Formato,
                    PapelEstructuradoReport.Estilo.DeLaCaja(salida.Formato),
                    "Ticket de regalo " + datos.Folio),
                salida, impresora, "TICKET_VENTA", null, new ContextoImpresion(),
                previa: previa);
            return true;
        }
        catch (Exception ex)
        {
            // The error is registered and its incident identifier is shown to the user instead of
            // the exception text.
            string incidente = ErroresUi.Registrar(
                "TicketRegaloPrintService.ConDiseno", ex, "Folio=" + datos.Folio + "; Impresora=" + impresora);
            motivo = "No se pudo imprimir el ticket de regalo (incidente " + incidente + ").";
            return false;
        }
    }

    private static int VigenciaDias()
    {
        try
        {
            // For example "15" gives 15, while "0", "-3" or "abc" give 0; an exception from the
            // configuration service also gives 0.
            return int.TryParse(new Configuracion.ConfigService().Get(ClaveVigencia), out int d)
                && d > 0 ? d : 0;
        }
        catch { return 0; }
    }

    private static string NombreTienda(SqlConnection cnn)
    {
        try
        {
            using var cmd = new SqlCommand("SELECT TOP 1 ISNULL(Nombre,'') FROM dbo.Tiendas WHERE IdTienda = @t", cnn);
            // The store comes from `Program.IdTienda`, not from the sale row.
            cmd.Parameters.AddWithValue("@t", Program.IdTienda);
            // No row, a NULL name or a non-string value all end as an empty string.
            return cmd.ExecuteScalar() as string ?? string.Empty;
        }
        catch { return string.Empty; }
    }
}
