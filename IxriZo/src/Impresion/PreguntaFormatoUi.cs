/*
 * Asks the user, in a modal DevExpress dialog, which paper format to use for a single print of a
 * document, offering only the formats the catalog allows for that document key. Preguntar gets the
 * allowed list from Permitidos. With none it returns the configured format unchanged, and with
 * exactly one it returns that one without asking. Otherwise it builds one OK button per format
 * plus a Cancel button. The configured type, or Carta when none is configured, is shown in bold
 * and answers the Enter key; cancelling returns null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace IxriZo.Impresion
{
    public static class PreguntaFormatoUi
    {
        public static FormatoImpresion Preguntar(
            IWin32Window owner, string claveDocumento, FormatoImpresion configurado,
            string titulo = null)
        {
            IReadOnlyList<TipoFormatoImpresion> permitidos = Permitidos(claveDocumento);
            // A blank or unknown document key yields an empty list, so the caller's configured
            // format (possibly null) comes back untouched.
            if (permitidos.Count == 0) return configurado;
            if (permitidos.Count == 1) return FormatoImpresion.De(permitidos[0]);

            // base0 only marks, bolds and makes default the matching button; if it is not among
            // the allowed types, no button becomes the AcceptButton.
            TipoFormatoImpresion base0 = configurado?.Tipo ?? TipoFormatoImpresion.Carta;
            using (var forma = new XtraForm
            {
                Text = "¿En qué papel?", FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent, MinimizeBox = false,
                MaximizeBox = false, ShowInTaskbar = false, AutoScaleMode = AutoScaleMode.Dpi,
                ClientSize = new Size(430, 96 + permitidos.Count * 52),
            })
            {
                var etiqueta = new LabelControl
                {
                    Text = (string.IsNullOrWhiteSpace(titulo)
                            ? "Elija el papel de este documento."
                            : titulo.Trim()) + "\r\nLa elección es solo para este documento: no cambia la configuración.",
                    Location = new Point(16, 14), AutoSizeMode = LabelAutoSizeMode.Vertical,
                    Size = new Size(398, 40)
                };
                etiqueta.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
                forma.Controls.Add(etiqueta);

                TipoFormatoImpresion? elegido = null;
                int y = 62;
                foreach (TipoFormatoImpresion tipo in permitidos)
                {
                    bool esBase = tipo == base0;
                    TipoFormatoImpresion capturado = tipo;
                    var boton = new SimpleButton
                    {
                        Text = FormatoImpresion.Etiqueta(tipo) + (esBase ? "   (configurado)" : string.Empty),
                        Location = new Point(16, y), Size = new Size(398, 42),
                        DialogResult = DialogResult.OK
                    };
                    // Every format button carries DialogResult.OK, so a click closes the dialog;
                    // this handler records which type was clicked.
                    boton.Click += (_, _2) => elegido = capturado;
                    forma.Controls.Add(boton);
                    if (esBase) { forma.AcceptButton = boton; boton.Appearance.Font = new Font(boton.Appearance.GetFont(), FontStyle.Bold); }
                    y += 52;
                }
                var cancelar = new SimpleButton
                {
                    Text = "Cancelar", Location = new Point(16, y), Size = new Size(398, 28),
                    DialogResult = DialogResult.Cancel
                };
                forma.Controls.Add(cancelar);
                forma.CancelButton = cancelar;
                // The height is recomputed from the final y: with 3 formats, y ends at 62 + 3·52 =
                // 218, Cancel sits at 218 and the client height becomes 258.
                forma.ClientSize = new Size(430, y + 40);

                // Closing with Cancel, Escape or the window's close box gives null, which callers
                // can tell apart from a chosen format.
                return (owner == null ? forma.ShowDialog() : forma.ShowDialog(owner)) == DialogResult.OK
                       && elegido.HasValue
                    ? FormatoImpresion.De(elegido.Value)
                    : null;
            }
        }

        /// <summary>
        /// Matches the catalog key case-insensitively and returns the first match's list; a blank
        /// or unmatched key gives an empty array.
        /// </summary>
        public static IReadOnlyList<TipoFormatoImpresion> Permitidos(string claveDocumento)
        {
            if (string.IsNullOrWhiteSpace(claveDocumento)) return Array.Empty<TipoFormatoImpresion>();
            foreach (DocumentoImprimible d in FormatosImpresionCatalogo.Todos)
                if (string.Equals(d.Clave, claveDocumento, StringComparison.OrdinalIgnoreCase)) return d.Permitidos;
            return Array.Empty<TipoFormatoImpresion>();
        }
    }
}
