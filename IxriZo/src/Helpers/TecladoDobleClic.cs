using System;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using IxriZo.Core.Ventas;
using IxriZo.Restaurante;
using IxriZo.Ventas;

namespace IxriZo.Helpers;

/// <summary>
/// Message filter that turns a left double-click on a free-text field of the restaurant screens
/// into the on-screen keyboard; every other message passes through untouched.
/// </summary>
public sealed class TecladoDobleClic : IMessageFilter
{
    // 0x0203 — WM_LBUTTONDBLCLK.
    private const int WM_LBUTTONDBLCLK = 0x0203;

    private static bool _instalado;
    /// <summary>
    /// Set while a keyboard is open so that double-clicks inside the keyboard itself, or on another
    /// field meanwhile, do not open a second one.
    /// </summary>
    private static bool _abierto;

    public static void Instalar()
    {
        // Installing twice would add two filters and open two keyboards per double-click.
        if (_instalado) return;
        _instalado = true;
        Application.AddMessageFilter(new TecladoDobleClic());
    }

    public bool PreFilterMessage(ref Message m)
    {
        // Returning false lets the message reach the control as usual.
        if (m.Msg != WM_LBUTTONDBLCLK || _abierto) return false;
        try
        {
            var tocado = Control.FromChildHandle(m.HWnd);
            if (tocado == null) return false;

            var campo = ResolverCampo(tocado);
            if (campo == null || !EnRestaurante(campo)) return false;  // el resto del sistema no se toca

            // Va diferido: el TextEdit todavía no sabía que lo tocaban cuando le llega el mensaje.
            campo.BeginInvoke(new Action(() => Abrir(campo)));
            // Returning true consumes the message, so the editor's own double-click behaviour
            // never runs for these fields.
            return true;   // se come el doble clic para que el campo no abra el suyo
        }
        catch (Exception ex) { AppLogger.Debug("[TecladoDobleClic] " + ex.Message); return false; }
    }

    /// <summary>El control que se tocó, o su BaseEdit contenedor.</summary>
    private static Control ResolverCampo(Control tocado)
    {
        // Walks up from the touched child handle, because inside a BaseEdit the handle hit is
        // usually its inner text box; the walk stops at the form so nothing outside it is
        // considered.
        for (var c = tocado; c != null; c = c.Parent)
        {
            if (c is BaseEdit be)
                return Acepta(be) ? be : null;

            if (c is Form)
                break;
        }
        // Only a plain, enabled, writable text box qualifies when no BaseEdit was found above it.
        return tocado is TextBoxBase tb && !tb.ReadOnly && tb.Enabled ? tb : null;
    }

    /// <summary>Solo editores de texto libre. LookUp/ImageCombo/Date/Color/Check/Picture quedan fuera.</summary>
    private static bool Acepta(BaseEdit be)
    {
        if (!be.Enabled || be.Properties.ReadOnly) return false;

        // ButtonEdit derivatives count only when their text can be typed (Standard style);
        // otherwise the editor must be a TextEdit.
        return be is not (DateEdit or LookUpEditBase or ImageComboBoxEdit or CheckedComboBoxEdit
                                    or ColorEdit or TimeEdit or PictureEdit or CheckEdit or ToggleSwitch)
               && (be is ButtonEdit bb
                   ? bb.Properties.TextEditStyle == DevExpress.XtraEditors.Controls.TextEditStyles.Standard
                   : be is TextEdit);
    }

    /// Solo aplica al sistema nuevo (IxriZo.Restaurante); el resto no se toca.
    private static bool EnRestaurante(Control campo)
    {
        var form = campo.FindForm();
        if (form == null) return false;
        // Without this the keyboard's own fields would open another keyboard.
        if (form is FrmTecladoAlfanumerico or FrmTecladoNumerico) return false;   // no se autoabre sobre sí mismo

        // Climbs parent forms and owners until one belongs to the restaurant namespace; a login
        // form decides by whether the restaurant mode is on.
        for (var f = form; f != null; f = Siguiente(f))
        {
            if (EsDelRestaurante(f)) return true;
            if (f is IxriZoLogin) return IxriZoLogin.RestauranteEncendido();
        }
        // Un diálogo modal sin dueño cuenta si hay una ventana del restaurante visible.
        return form.Modal && form.Owner == null
            && Application.OpenForms.Cast<Form>().Any(f => f != form && f.Visible && EsDelRestaurante(f));
    }

    /// Subir por el Parent y, si no tiene, por su Owner.
    private static Form Siguiente(Form f) => f.Parent?.FindForm() ?? f.Owner;

    /// <summary>
    /// Ordinal prefix match on the namespace, so any sub-namespace of the restaurant counts too.
    /// </summary>
    private static bool EsDelRestaurante(Form f) =>
        f.GetType().Namespace?.StartsWith("IxriZo.Restaurante", StringComparison.Ordinal) == true;

    /// <summary>El mismo teclado que ya abren los botones, con lo que el campo guarda en sí mismo.</summary>
    private static void Abrir(Control campo)
    {
        // The deferred call can run after the field was closed or hidden.
        if (campo.IsDisposed || !campo.Visible) return;
        _abierto = true;
        try
        {
            var padre = campo.FindForm();
            var mascara = EsContrasena(campo);

            // Dentro de un grid se guardan la vista, la fila y la columna AHORA: si durante el diálogo
            // ActiveEditor cambia se rellenaría la columna equivocada.
            ColumnView vista = null;
            var fila = 0;
            GridColumn columna = null;
            // Only when the editor is hosted directly by a grid; the cell is captured before the
            // modal dialog.
            if (campo.Parent is GridControl padreGrid && padreGrid.FocusedView is ColumnView vg && vg.FocusedColumn != null)
            {
                vista = vg;
                fila = vg.FocusedRowHandle;
                columna = vg.FocusedColumn;
            }

            var accion = TecladoEnPantalla.Decidir(LeerCampo(campo, columna, mascara,
                mascara && padre is IxriZoLogin && ClaveNumericaConfig.Encendida));
            // Spin and calc editors are treated as numeric even if the decision picked another
            // keyboard, so their text is parsed rather than copied.
            var soloNumeros = accion is TipoTeclado.Numerico or TipoTeclado.Entero
                              || campo is BaseSpinEdit || campo is CalcEdit;
            var titulo = Titulo(campo, mascara, soloNumeros);

            // La clave numérica resuelve su propio teclado.
            string texto;
            decimal? directo = null;
            if (accion == TipoTeclado.ClaveNumerica)
            {
                texto = FrmTecladoNumerico.PedirClave(padre, titulo, ClaveNumericaConfig.Digitos);
            }
            else if (accion is TipoTeclado.Numerico or TipoTeclado.Entero)
            {
                // Negative current values start the keyboard at 0.
                var numerico = new FrmTecladoNumerico(Math.Max(0m, ValorNumerico(campo) ?? 0m), titulo);
                try
                {
                    if (accion == TipoTeclado.Entero) numerico.SoloEnteros();
                    // Returning inside try still runs finally, which clears the open flag.
                    if (numerico.ShowDialog(padre) != DialogResult.OK) return;
                    directo = TecladoEnPantalla.Ajustar(accion, numerico.Valor);
                    texto = directo.Value.ToString(System.Globalization.CultureInfo.CurrentCulture);
                }
                finally { numerico?.Dispose(); }
            }
            else
            {
                // Password fields start empty so the stored secret is never shown in the keyboard.
                using var frm = new FrmTecladoAlfanumerico(mascara ? "" : campo.Text, titulo, mascara);
                if (frm.ShowDialog(padre) != DialogResult.OK) return;
                texto = frm.Texto;
            }
            if (texto == null) return;       // Cancelar / Esc
            // The field may have been disposed while the modal keyboard was open.
            if (campo.IsDisposed) return;

            // Numeric values are not trimmed to MaxLength, since cutting digits would change the
            // number.
            if (!soloNumeros) texto = Recortar(campo, texto);

            // El decimal crudo del teclado numérico: si pasara por el texto, la máscara del campo
            // podría comerse el separador.
            object resultado = texto;
            if (directo != null) resultado = directo.Value;
            else if (soloNumeros)
            {
                if (!LeerNumero(texto, out var n))
                {
                    // An unparsable entry leaves the field unchanged instead of writing invalid
                    // text.
                    XtraMessageBox.Show(padre, $"«{texto}» no es un número. El campo se queda como estaba.",
                        titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                resultado = n;
            }

            // Celda de grid: por la vista, al tipo de la columna.
            if (vista != null && columna != null && vista.ActiveEditor != campo)
            {
                // For a nullable column the value is converted to its underlying type, e.g. int?
                // becomes int.
                var tipo = columna.ColumnType == null ? null : Nullable.GetUnderlyingType(columna.ColumnType) ?? columna.ColumnType;
                if (resultado is decimal d && tipo != null && EsTipoNumerico(tipo) && tipo != typeof(decimal))
                    // Convert.ChangeType al tipo de la columna.
                    resultado = Convert.ChangeType(d, tipo, System.Globalization.CultureInfo.InvariantCulture);
                // Writing through the view with the saved row handle targets the original cell
                // even if focus moved during the dialog.
                try { vista.SetRowCellValue(fila, columna, resultado); }
                catch (Exception ex) { AppLogger.Debug("[TecladoDobleClic] celda: " + ex.Message); }
                return;
            }

            if (campo is BaseSpinEdit spinE)
                spinE.EditValue = resultado;
            else if (campo is BaseEdit eBase && soloNumeros)
                eBase.EditValue = resultado;
            else
                campo.Text = texto;

            // Foco al campo y el cursor al final, como cuando se escribe a mano.
            campo.Focus();
            // Numeric editors keep their own caret handling; only text fields get the cursor
            // placed at the end.
            if (campo is TextEdit te2 && !soloNumeros)
                te2.SelectionStart = te2.Text?.Length ?? 0;
            else if (campo is TextBoxBase tbb)
                tbb.SelectionStart = tbb.TextLength;
        }
        catch (Exception ex) { AppLogger.Debug("[TecladoDobleClic] abrir: " + ex.Message); }
        finally { _abierto = false; }
    }

    /// <summary>Datos del campo que deciden el teclado: máscara numérica, si es número o entero, y su valor actual.</summary>
    public static CampoTeclado LeerCampo(Control campo, GridColumn columna, bool esContrasena, bool claveNumericaEnLogin)
    {
        // Máscara numérica del editor: la clásica o la de MaskSettings; "n" si no trae expresión.
        string mascara = null;
        if (campo is TextEdit tExport)
        {
            if (tExport.Properties.Mask.MaskType == DevExpress.XtraEditors.Mask.MaskType.Numeric)
                mascara = string.IsNullOrWhiteSpace(tExport.Properties.Mask.EditMask) ? "n" : tExport.Properties.Mask.EditMask;
            // Covers editors configured through MaskSettings rather than the classic Mask
            // property.
            if (mascara == null
                && ((DevExpress.Data.Mask.Internal.MaskSettings<DevExpress.XtraEditors.Mask.MaskType>)tExport.Properties.MaskSettings).MaskManagerType ==
                   typeof(DevExpress.Data.Mask.NumericMaskManager))
            {
                var expresion = ((DevExpress.Data.Mask.Internal.MaskSettings<DevExpress.XtraEditors.Mask.MaskType>)tExport.Properties.MaskSettings).MaskExpression;
                mascara = expresion is { Length: > 0 } ? expresion : "n";
            }
        }
        var numerico = campo is BaseSpinEdit or CalcEdit;
        var entero = campo is SpinEdit se && !se.Properties.IsFloatValue;
        // Tipo de la columna del grid.
        if (columna != null && EsTipoNumerico(columna.ColumnType))
        {
            numerico = true;
            // Integer columns force the integer keyboard even when the editor itself allows
            // decimals.
            entero |= columna.ColumnType == typeof(int) || columna.ColumnType == typeof(long)
                      || columna.ColumnType == typeof(short) || columna.ColumnType == typeof(int?)
                      || columna.ColumnType == typeof(long?) || columna.ColumnType == typeof(short?);
        }
        return new CampoTeclado(esContrasena, claveNumericaEnLogin, numerico, mascara, entero,
                                ValorNumerico(campo));
    }

    private static bool EsTipoNumerico(Type t)
    {
        t = t == null ? null : (Nullable.GetUnderlyingType(t) ?? t);
        return t == typeof(decimal) || t == typeof(double) || t == typeof(float)
               || t == typeof(int) || t == typeof(long) || t == typeof(short);
    }

    /// <summary>
    /// Valor actual del campo en decimal: el decimal crudo si lo tiene, el número convertido si es otro tipo
    /// numérico, o el texto parseado.
    /// </summary>
    private static decimal? ValorNumerico(Control campo)
    {
        var valor = campo is BaseEdit bEdit ? bEdit.EditValue : campo.Text;
        // No value or DBNull yields null, which the keyboard treats as 0.
        if (valor == null || valor == System.DBNull.Value) return null;

        if (valor is decimal dz) return dz;
        if (valor is int || valor is long || valor is short || valor is double || valor is float)
            return Convert.ToDecimal(valor, System.Globalization.CultureInfo.InvariantCulture);

        // Strings and other types go through LeerNumero, so both local and invariant separators
        // are accepted.
        return LeerNumero(Convert.ToString(valor, System.Globalization.CultureInfo.CurrentCulture) ?? "", out var v)
            ? v : (decimal?)null;
    }

    /// <summary>Contraseña = PasswordChar o UseSystemPasswordChar.</summary>
    private static bool EsContrasena(Control campo)
    {
        var passChar = campo is TextEdit tx   ? tx.Properties.PasswordChar != '\0' || tx.Properties.UseSystemPasswordChar
                     : campo is TextBox tb     ? tb.PasswordChar != '\0' || tb.UseSystemPasswordChar
                     : false;
        return passChar;
    }

    /// MaxLength de la caja — el teclado no deja que el texto se escape.
    private static string Recortar(Control campo, string texto)
    {
        var max = campo is TextEdit te ? te.Properties.MaxLength : (campo is TextBoxBase tbb ? tbb.MaxLength : 0);
        // MaxLength 0 means no limit; e.g. max 4 turns "123456" into "1234".
        return max > 0 && texto.Length > max ? texto[..max] : texto;
    }

    /// <summary>
    /// Tries the current culture first and falls back to invariant, so "1.5" is still read on a
    /// comma-decimal system.
    /// </summary>
    private static bool LeerNumero(string texto, out decimal n) =>
        decimal.TryParse(texto.Trim(), System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out n)
        || decimal.TryParse(texto.Trim(), System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out n)
        || decimal.TryParse(texto.Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out n)
        || decimal.TryParse(texto.Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out n);

    private static string Titulo(Control campo, bool mascara, bool numerico)
        => RotuloDe(campo) ?? (mascara ? "Contraseña" : (numerico ? "Cantidad" : "Escribir"));

    // ── El rótulo: NullValuePrompt > AccessibleName > LabelControl de al lado. ──────────────────────

    internal static string RotuloDe(Control campo)
    {
        if (campo is TextEdit te && !string.IsNullOrWhiteSpace(te.Properties.NullValuePrompt))
            return te.Properties.NullValuePrompt.Trim();

        if (!string.IsNullOrWhiteSpace(campo.AccessibleName))
            return campo.AccessibleName.Trim();

        // Falls back to the nearest visible label left of or above the field (4 px tolerance),
        // ranked by Manhattan distance; a trailing colon is stripped, e.g. "Mesa:" becomes "Mesa".
        return campo.Parent?.Controls.Cast<Control>()
            .Where(c => (c is LabelControl || c is Label) && c.Visible && !string.IsNullOrWhiteSpace(c.Text))
            .Select(c => new
            {
                Text = c.Text,
                Izq = c.Right <= campo.Left + 4 && c.Bottom > campo.Top && c.Top < campo.Bottom,
                Arriba = c.Bottom <= campo.Top + 4 && c.Right > campo.Left && c.Left < campo.Right,
                Dist = Math.Abs(campo.Left - c.Right) + Math.Abs(campo.Top - c.Bottom)
            })
            .Where(x => x.Izq || x.Arriba)
            .OrderBy(x => x.Dist)
            .FirstOrDefault()?.Text.Trim().TrimEnd(':').Trim();
    }
}
