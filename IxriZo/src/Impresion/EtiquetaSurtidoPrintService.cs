/*
 * Prints kitchen product labels and restaurant pick tickets as plain text. Each entry point builds
 * pages as lists of lines and wraps each page with the document's header and footer legends
 * through ConLeyendas. It then resolves a printer for the document id and sends every page, in one
 * print job per copy, through Imprimir using a fixed-pitch font. Failures are logged and returned
 * as a message string instead of thrown. An empty string means there was nothing to print or, for
 * the pick ticket, that printing succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraReports.UI;
using IxriZo.Configuracion;
using IxriZo.Core.Impresion;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;
using IxriZo.Restaurante;
using Microsoft.Data.SqlClient;

namespace IxriZo.Impresion;

/// <summary>
/// Etiquetas de producto (Cocina) y ticket de surtido (Caja Restaurante).
/// Si la impresión falla devuelven un mensaje que el llamador muestra, y se
/// registra con <see cref="AppLogger"/>.
/// </summary>
public static class EtiquetaSurtidoPrintService
{
    /// <summary>Etiquetas para cocina (una por pieza del platillo).</summary>
    public static string ImprimirEtiquetas(string destino, string folio,
        IEnumerable<PiezaEtiqueta> piezas)
    {
        // The try wraps the whole flow, so an error in building, resolving or printing becomes the
        // ✗ message instead of reaching the caller.
        try
        {
            // Each inner list is one printed page, and every label gets its own page.
            var paginas = new List<List<string>>();
            int truncados = 0;

            foreach (PiezaEtiqueta pieza in piezas)
            {
                // EtiquetasDe decides how many labels a dish gets. The check below only counts
                // rows with a quantity above 50 so the result message can report the cap.
                int piezasPlatillo = ImpresionCocinaExtra.EtiquetasDe(pieza.Cantidad);
                if (pieza.Cantidad > 50) truncados++;
                // The index runs from 1 to piezasPlatillo, and each call receives both the
                // position and the total, so each label of a dish is numbered within that dish.
                for (int i = 1; i <= piezasPlatillo; i++)
                    paginas.Add(ConLeyendas(DocumentosImpresion.IdEtiquetaProducto, ImpresionCocinaExtra.Etiqueta(
                        destino, folio, pieza.Producto, i, piezasPlatillo,
                        pieza.Modificadores, pieza.Notas, 32)));
            }
            // When there are no pieces, or every piece yields zero labels, this returns an empty
            // string without looking up a printer.
            if (paginas.Count == 0) return "";

            ImpresoraResuelta impresora = Resolver(DocumentosImpresion.IdEtiquetaProducto);
            // Without an assigned printer, nothing prints, and the message reports how many labels
            // were dropped.
            if (!impresora.Hay)
                return $"✗ Etiquetas: no hay impresora asignada al documento «Etiqueta de producto» "
                     + $"(Configurar impresoras). No salieron {paginas.Count}.";
            // Each copy reprints the whole batch in order, so with 2 copies and labels A and B the
            // output is A, B, A, B.
            for (int i = 0; i < impresora.Copias; i++)
                Imprimir(impresora.Impresora, paginas, 9f);
            return $"✓ {paginas.Count} etiqueta(s) en {impresora.Impresora}"
                + (truncados > 0 ? $" (tope de {50} por platillo en {truncados} renglón(es))" : "");
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[Etiquetas] " + ex.Message, null);
            return "✗ Etiquetas: no se pudieron imprimir (" + ex.Message + ")";
        }
    }

    /// <summary>Ticket de surtido de una o varias comandas (mesero o "preparado").</summary>
    public static string ImprimirSurtido(IReadOnlyCollection<int> idsDetalle)
    {
        // A null or empty list returns an empty string without opening a connection.
        if (idsDetalle == null || idsDetalle.Count == 0) return "";
        try
        {
            var comandas = new List<(string Destino, string Folio, string Mesero,
                List<(decimal Cantidad, string Clave, string Nombre)> Renglones)>();
            // Only detail rows with Status 4 are read. Ordering by comanda and then by line keeps
            // each comanda's rows together, and the grouping loop below depends on that.
            using (SqlConnection con = SqlConnectionFactory.OpenNew("ImprimirSurtido"))
            using (SqlCommand cmd = new SqlCommand(@"
                    SELECT mc.IdComanda, mc.Folio,
                           CASE WHEN mc.IdMesa IS NULL THEN
                                CASE ISNULL(mc.TipoServicio, 2) WHEN 3 THEN N'DOMICILIO' WHEN 4 THEN N'PLATAFORMA' ELSE N'PARA LLEVAR' END
                           ELSE N'Mesa ' + ISNULL(CAST(m.Numero AS NVARCHAR(20)), N'?') END AS Destino,
                           ISNULL(RTRIM(ms.Nombre + ' ' + ISNULL(ms.Apellidos,'')), N'') AS Mesero,
                           dc.Cantidad, ISNULL(a.Clave, N'') AS Clave, ISNULL(a.Nombre, N'') AS Nombre
                    FROM dbo.DetalleComandas dc
                    INNER JOIN dbo.MaestroComandas mc ON mc.IdComanda = dc.IdComanda
                    INNER JOIN dbo.Articulos a        ON a.IdArticulo = dc.IdArticulo
                    LEFT JOIN dbo.Mesas m             ON m.IdMesa     = mc.IdMesa
                    LEFT JOIN dbo.Meseros ms          ON ms.IdMesero  = mc.IdMesero
                    WHERE dc.IdDetalleComanda IN (" + string.Join(",", idsDetalle)
                   + @") AND dc.Status = 4
                    ORDER BY mc.IdComanda, dc.Linea", con))
            using (SqlDataReader r = cmd.ExecuteReader())
            {
                // The value -1 is a sentinel that forces a new group on the first row. A new
                // ticket starts whenever IdComanda changes, so rows for comandas 7, 7 and 9 yield
                // two tickets with two lines and one line.
                int idActual = -1;
                while (r.Read())
                {
                    int idComanda = Convert.ToInt32(r["IdComanda"]);
                    if (idComanda != idActual)
                    {
                        idActual = idComanda;
                        comandas.Add((Convert.ToString(r["Destino"]) ?? "",
                                      Convert.ToString(r["Folio"]) ?? "",
                                      Convert.ToString(r["Mesero"]) ?? "",
                                      new List<(decimal, string, string)>()));
                    }
                    // Rows are appended to the last group added, which is the current comanda.
                    comandas[^1].Renglones.Add((
                        Convert.ToDecimal(r["Cantidad"]),
                        Convert.ToString(r["Clave"]) ?? "",
                        Convert.ToString(r["Nombre"]) ?? ""));
                }
            }
            // If none of the requested rows matched, for example because none had Status 4,
            // nothing is printed.
            if (comandas.Count == 0) return "";

            bool conDescripcion = OpcionesRestauranteConfig.Casilla("REST_TICKET_SURTIDO_DESCRIPCION");
            var paginas = new List<List<string>>();
            foreach (var c in comandas)
                paginas.Add(ConLeyendas(DocumentosImpresion.IdSurtidoComanda,
                    ImpresionCocinaExtra.TicketSurtido(c.Destino, c.Folio, c.Mesero,
                        HorarioSistema.Ahora(), c.Renglones, conDescripcion, 40)));

            ImpresoraResuelta impresora = Resolver(DocumentosImpresion.IdSurtidoComanda);
            // Printer selection falls back in order: the printer assigned to the document, then
            // the register's roll ticket printer, then the OPOS printer name. If all three are
            // empty, the explanatory message is returned.
            string nombre = impresora.Hay
                ? impresora.Impresora
                : (ImpresoraPorDocumento.DelTicketEnRollo() ?? "");
            if (nombre.Length == 0)
                nombre = Dispositivos.Opos.OposDispositivos.ImpresoraNombre(new ConfigService()) ?? "";
            if (nombre.Length == 0)
                return "El ticket de surtido no salió: esta caja no tiene impresora de tickets ni una "
                     + "asignada al documento «Ticket de surtido».";

            // Con impresora asignada al documento se usan sus copias; sin asignar
            // sale una vez en el ticket de la caja.
            int copias = impresora.Hay ? impresora.Copias : 1;
            for (int i = 0; i < copias; i++)
                Imprimir(nombre, paginas, 8f);
            // Success returns an empty string, unlike ImprimirEtiquetas, which reports success
            // with a ✓ message.
            return "";
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[TicketSurtido] " + ex.Message, null);
            return "El ticket de surtido no salió: " + ex.Message;
        }
    }

    // ── Piezas compartidas ────────────────────────────────────────────────

    private static ImpresoraResuelta Resolver(string idDocumento) =>
        DestinoImpresora.Resolver(idDocumento, null, null,
            DestinoImpresora.ComoAntes(idDocumento, true), ImpresoraPorDocumento.LeerTabla());

    /// <summary>
    /// Agrega las leyendas de encabezado y pie del documento al ticket de
    /// surtido y a las etiquetas de cocina.
    /// </summary>
    private static List<string> ConLeyendas(string idDocumento, List<string> cuerpo)
    {
        // Legends are trimmed, so blank ones add no lines. Removing \r before splitting makes CRLF
        // and LF text split alike, so "Gracias\r\nVuelva" becomes two lines.
        var salida = new List<string>();
        string enc = OpcionesDocumento.Texto(idDocumento, "LEYENDA_ENC").Trim();
        string pie = OpcionesDocumento.Texto(idDocumento, "LEYENDA_PIE").Trim();
        if (enc.Length > 0) salida.AddRange(enc.Replace("\r", "").Split('\n'));
        salida.AddRange(cuerpo);
        if (pie.Length > 0) salida.AddRange(pie.Replace("\r", "").Split('\n'));
        return salida;
    }

    /// <summary>
    /// Each call is a separate print job. The pagina counter is captured by the PrintPage handler,
    /// which draws paginas[pagina] line by line from the top margin at the font's line height. The
    /// handler then sets HasMorePages until the last page is printed, so the list must not be
    /// empty.
    /// </summary>
    private static void Imprimir(string impresora, List<List<string>> paginas, float puntos)
    {
        using var doc = new System.Drawing.Printing.PrintDocument();
        doc.PrinterSettings.PrinterName = impresora;
        doc.DocumentName = "IxriZo";
        int pagina = 0;
        doc.PrintPage += (_, args) =>
        {
            using var font = new System.Drawing.Font("Consolas", puntos);
            float y = args.MarginBounds.Top;
            float alto = font.GetHeight(args.Graphics);
            foreach (string linea in paginas[pagina])
            {
                args.Graphics.DrawString(linea, font, System.Drawing.Brushes.Black,
                    args.MarginBounds.Left, y);
                y += alto;
            }
            args.HasMorePages = ++pagina < paginas.Count;
        };
        doc.Print();
    }

    /// <summary>
    /// This holds the data for one dish row. Cantidad drives how many labels are printed, and the
    /// other fields are passed to each label as they are.
    /// </summary>
    public sealed class PiezaEtiqueta
    {
        public decimal Cantidad;
        public string Producto = "";
        public List<string> Modificadores = new();
        public string Notas = "";
    }
}
