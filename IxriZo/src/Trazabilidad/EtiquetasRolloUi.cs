/*
 * Offers to print barcode labels for pieces that just arrived with a lot, and prints them if the
 * user agrees. Pieces with a non-blank lot and a positive quantity are counted and the user is
 * asked first; printing then requires the FUNC_ART_EDITAR permission. Each piece's lot id is
 * resolved through RolloService and turned into a code with CodigoRolloConfig.Formatear. The
 * labels are sent together, with the roll label settings, to EtiquetaPrintService. Pieces that get
 * no label are collected and reported at the end, and any exception is only written to the debug
 * log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Core.Etiquetas;
using IxriZo.Etiquetas;
using IxriZo.Helpers;
using IxriZo.Security;
using IxriZo.Ventas;

namespace IxriZo.Trazabilidad;

/// <summary>
/// Ofrece imprimir las etiquetas de las PIEZAS con lote que acaban de
/// entrar. La etiqueta lleva el artículo y la pieza.
/// </summary>
public static class EtiquetasRolloUi
{
    public static void OfrecerImprimir(IWin32Window? owner, IReadOnlyList<PiezaRecibida> piezas,
        string almacen)
    {
        // Exceptions never leave this method; whatever goes wrong ends in the debug log.
        try
        {
            // Nothing is asked when roll codes are disabled or no list was passed.
            if (!CodigoRolloConfig.Habilitado) return;
            if (piezas == null) return;
            // Pieces with a blank lot or a quantity of zero or less are dropped here, so they are
            // neither printed nor listed as missing.
            var conLote = piezas.Where(p => !string.IsNullOrWhiteSpace(p.Lote) && p.Cantidad > 0).ToList();
            if (conLote.Count == 0) return;

            var r = XtraMessageBox.Show(owner,
                $"Se recibieron {conLote.Count} pieza(s) con lote.\r\n\r\n" +
                "¿Imprimir sus etiquetas ahora?\r\n\r\n" +
                "La etiqueta lleva el artículo y la pieza, así que al escanearla en la caja " +
                "solo se pregunta la cantidad. Es el mejor momento para pegarlas: la mercancía " +
                "está aquí y las piezas siguen separadas.",
                "Etiquetas de lote", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return;

            if (!RoleGuard.RequirePermission(owner as Form ?? Form.ActiveForm,
                "FUNC_ART_EDITAR", "Imprimir las etiquetas de las piezas que acaban de entrar")) return;

            var etiquetas = new List<EtiquetaDatos>();
            var sinSello = new List<string>();
            foreach (var p in conLote)
            {
                // A null warehouse is searched as an empty string, and an id of zero or less means
                // the lot was not found.
                int idLote = RolloService.ResolverIdLote(p.IdArticulo, p.Lote, almacen ?? string.Empty);
                if (idLote <= 0) { sinSello.Add(p.Nombre + " · " + p.Lote); continue; }
                var lote = RolloService.ObtenerRollo(idLote);
                if (lote == null || lote.CantidadActual <= 0m)
                { sinSello.Add(p.Nombre + " · " + p.Lote + " (sin existencia)"); continue; }

                // The lot's own article key wins, and the piece's key is used only when it is
                // blank.
                string clave = string.IsNullOrWhiteSpace(lote.ClaveArticulo) ? p.Clave : lote.ClaveArticulo;
                string codigo = CodigoRolloConfig.Formatear(clave, idLote);
                if (codigo.Length == 0) { sinSello.Add(p.Nombre + " · " + p.Lote); continue; }

                // Existencia takes the quantity received for the piece, not the lot's current
                // stock.
                etiquetas.Add(new EtiquetaDatos
                {
                    Clave = clave,
                    Nombre = p.Nombre + "  ·  " + lote.EtiquetaRollo,
                    CodigoBarras = codigo,
                    Almacen = almacen ?? string.Empty,
                    Existencia = p.Cantidad
                });
            }

            if (etiquetas.Count > 0)
            {
                var cfg = EtiquetaConfig.Cargar().ParaRollo();
                // A failed print only shows the error, and the report of unlabeled pieces still
                // follows.
                if (!EtiquetaPrintService.Imprimir(cfg, etiquetas, cfg.Impresora, out string err))
                    XtraMessageBox.Show(owner, err, "No se pudieron imprimir las etiquetas",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // Any unlabeled piece replaces the success message. With 12 missing, the first 10 are
            // listed, followed by an ellipsis line.
            if (sinSello.Count > 0)
                XtraMessageBox.Show(owner,
                    $"{sinSello.Count} pieza(s) quedaron sin etiqueta:\r\n\r\n• " +
                    string.Join("\r\n• ", sinSello.Take(10)) + (sinSello.Count > 10 ? "\r\n• …" : "") +
                    "\r\n\r\nImprímalas desde Rollos / Telas.",
                    "Piezas sin etiqueta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else if (etiquetas.Count > 0)
                XtraMessageBox.Show(owner, $"Se enviaron {etiquetas.Count} etiqueta(s) a la impresora.",
                    "Etiquetas", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { AppLogger.Debug($"[EtiquetasRolloUi] {ex.Message}"); }
    }
}
