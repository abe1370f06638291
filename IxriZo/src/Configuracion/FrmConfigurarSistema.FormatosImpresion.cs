/*
 * Builds three tabs of the system configuration form: print formats, per-document options and
 * catalogs. It also holds the helpers behind the ticket image controls. The print-format tab
 * creates one paper combo per printable document. It adds an "ask at print" check and a font-size
 * spinner only where the document qualifies, plus one shared pair of margin spinners, and stores
 * each control in a form field or a dictionary keyed by the document key for the form's load and
 * save code. Each image's treatment, level and height controls call a callback on change, and
 * previews run the image through LogoEmpresa.PrepararImagen at the 80 mm thermal width. Small
 * converters map stored values to combo labels and read invariant numbers, with 0 meaning
 * "default".
 */
using System.Globalization;
using DevExpress.XtraEditors;
using DevExpress.XtraLayout;
using DevExpress.XtraTab;
using IxriZo.Core.Impresion;
using IxriZo.Impresion;

namespace IxriZo.Configuracion;

public partial class FrmConfigurarSistema : XtraForm
{
    /// <summary>
    /// Every control created here is added both to layout.Controls and to a group item. The
    /// per-document controls are stored under doc.Clave, so building the tab twice replaces the
    /// earlier entries in the dictionaries.
    /// </summary>
    private DevExpress.XtraTab.XtraTabPage CrearTabFormatosImpresion()
    {
        var tab = new DevExpress.XtraTab.XtraTabPage { Text = "Formatos de impresión" };
        var layout = CrearLayoutTab(tab, out var root);

        var seccion = new DevExpress.XtraLayout.LayoutControlGroup { Text = "Papel por documento" };
        root.Add(seccion);

        var explicacion = new LabelControl
        {
            Text = "El papel se elige POR CAJA porque la impresora es de la caja, no del "
                 + "negocio: la misma tienda puede llevar el ticket en rollo del mostrador y la "
                 + "compra en hojas de la oficina.\r\n\r\n"
                 + "Carta y Media carta solo tienen sentido en impresora de HOJAS. Mandarlas a una "
                 + "térmica de rollo escupe papel en blanco hasta completar el alto de la hoja.\r\n\r\n"
                 + "«Como está configurado hoy» no cambia nada: el documento sigue saliendo como "
                 + "sale ahora. En Retiro e incremento, Apertura de caja, Compra y Movimiento de "
                 + "inventario eso quiere decir que manda el «Formato ticket» (Térmico o Carta) de la "
                 + "pestaña Documentos y precios, y solo si ése no dice Carta se usa el ancho de "
                 + "rollo de la pestaña Tickets y formatos. En los demás manda el ancho de rollo.",
            AutoSizeMode = LabelAutoSizeMode.Vertical,
        };
        explicacion.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        layout.Controls.Add(explicacion);
        // The label goes in with an empty caption and hidden text so it spans the whole row
        // instead of leaving room for a caption.
        var itemExplicacion = seccion.AddItem(string.Empty, explicacion);
        itemExplicacion.TextVisible = false;
        // Custom size constraints with a minimum height of 105 keep the layout from shrinking the
        // wrapped paragraphs to a single line.
        itemExplicacion.SizeConstraintsType = SizeConstraintsType.Custom;
        itemExplicacion.MinSize = new System.Drawing.Size(0, 105);

        // For each document in the catalog this builds a paper combo, then a check only when there
        // is a choice of paper, then a font-size spinner only when the document adjusts its
        // lettering.
        foreach (var doc in FormatosImpresionCatalogo.Todos)
        {
            var combo = new DevExpress.XtraEditors.ComboBoxEdit();
            // With the text editor disabled the user can only pick a listed item, so the combo's
            // text is always one of the labels added here, which ValorFormatoImpresion maps back
            // to a stored value.
            combo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            // The inherit entry goes first, so every combo has at least one item even when none of
            // the document's allowed formats match.
            combo.Properties.Items.Add(FORMATO_IMPRESION_HEREDA);
            // The items follow the order of FormatosImpresion, not of doc.Permitidos. For example,
            // a document whose Permitidos holds only one type gets the inherit entry plus that
            // type's label.
            foreach (var (tipo, _, etiqueta) in FormatosImpresion)
            {
                if (Array.IndexOf(doc.Permitidos, tipo) >= 0)
                    combo.Properties.Items.Add(etiqueta);
            }

            combo.ToolTip = doc.Descripcion;
            // The form finds this combo later by the document key.
            _cmbFormatoDocumento[doc.Clave] = combo;
            layout.Controls.Add(combo);
            seccion.AddItem(doc.Nombre, combo);

            // With a single allowed paper there is nothing to ask. Such documents get no entry in
            // _chkPreguntaAlImprimir, so code reading that dictionary has to allow for a missing
            // key.
            if (doc.Permitidos.Length > 1)
            {
                var chk = new DevExpress.XtraEditors.CheckEdit { Text = "Preguntar el papel al imprimir" };
                chk.ToolTip = TooltipPreguntaAlImprimir(doc);
                _chkPreguntaAlImprimir[doc.Clave] = chk;
                layout.Controls.Add(chk);
                // An empty caption with hidden text lets the check's own text serve as its label.
                var item = seccion.AddItem(string.Empty, chk);
                item.TextVisible = false;
            }

            /*
             * Solo los documentos que AJUSTAN la letra llevan el campo de puntos.
             */
            if (doc.AjustaLetra)
            {
                // Range 0 to 20 in half-point steps, shown with one decimal, where 0 stands for
                // the usual size. The spinner itself does not hold the value to the 5–14 pt band
                // the tooltip describes.
                var spn = new DevExpress.XtraEditors.SpinEdit();
                spn.Properties.MinValue = 0m;
                spn.Properties.MaxValue = 20m;
                spn.Properties.Increment = 0.5m;
                spn.Properties.IsFloatValue = true;
                spn.Properties.Mask.EditMask = "n1";
                spn.ToolTip = "Tamaño de la letra de este documento, en puntos. 0 = el de siempre (8 pt)."
                    + Environment.NewLine + Environment.NewLine
                    + "Se acepta entre 5 y 14 pt. Fuera de ese rango, o cuando el papel ya no da para un "
                    + "importe completo, se imprime con la letra de siempre y NO con lo capturado: lo que no "
                    + "cabe lo recorta la impresora sin avisar, y un importe recortado se lee como una cifra "
                    + "valida distinta.";
                // Only documents with AjustaLetra get an entry in _spnPuntosDocumento.
                _spnPuntosDocumento[doc.Clave] = spn;
                layout.Controls.Add(spn);
                seccion.AddItem("    Tamaño de letra (pt)", spn);
            }
        }

        /*
         * Márgenes en centésimas de pulgada. Campo APARTE del tamaño de letra: el
         * margen responde a un problema del PAPEL, no al contenido.
         */
        var grupoMargenes = new DevExpress.XtraLayout.LayoutControlGroup
        {
            Text = "Márgenes izquierdo y derecho",
        };
        // The margins are one pair of spinners for all documents, not one pair per document.
        root.Add(grupoMargenes);

        var notaMargenes = new LabelControl
        {
            Text = "En centésimas de pulgada, para TODOS los documentos: el margen resuelve "
                 + "un problema del papel y de la impresora —hasta dónde alcanza el cabezal, la "
                 + "perforación de la carpeta, una forma preimpresa—, no del contenido.\r\n\r\n"
                 + "0 = el de siempre. En ROLLO solo se puede AGRANDAR: el margen de fábrica "
                 + "ya deja el contenido dentro de lo que el cabezal alcanza, y por debajo la "
                 + "impresora recorta el borde derecho —donde va la columna de importes— sin avisar. "
                 + "En HOJA se puede reducir hasta 25 centésimas (un cuarto de pulgada).\r\n\r\n"
                 + "Un margen que deje el papel sin espacio para un importe completo se RECHAZA y "
                 + "el documento sale con el margen de siempre.",
            AutoSizeMode = LabelAutoSizeMode.Vertical,
        };
        notaMargenes.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        layout.Controls.Add(notaMargenes);
        // Same treatment as the explanation above: no caption, and a custom minimum height of 90
        // so the note shows in full.
        var itemNotaMargenes = grupoMargenes.AddItem(string.Empty, notaMargenes);
        itemNotaMargenes.TextVisible = false;
        itemNotaMargenes.SizeConstraintsType = SizeConstraintsType.Custom;
        itemNotaMargenes.MinSize = new System.Drawing.Size(0, 90);

        // Each spinner takes whole hundredths of an inch from 0 to 200, that is up to two inches.
        _spnMargenIzquierdo = NuevoSpinMargen();
        _spnMargenDerecho = NuevoSpinMargen();
        layout.Controls.Add(_spnMargenIzquierdo);
        layout.Controls.Add(_spnMargenDerecho);
        grupoMargenes.AddItem("Margen izquierdo", _spnMargenIzquierdo);
        grupoMargenes.AddItem("Margen derecho", _spnMargenDerecho);

        // Each group ends with an empty space item that takes up the room left over below its
        // rows.
        seccion.AddItem(new EmptySpaceItem());
        grupoMargenes.AddItem(new EmptySpaceItem());
        return tab;
    }

    /// <summary>
    /// Every document gets the common text, and two keys, compared case-insensitively, get an extra
    /// paragraph. For example, "formato_impresion_ticket_venta" still matches the ticket text.
    /// </summary>
    private static string TooltipPreguntaAlImprimir(DocumentoImprimible doc)
    {
        const string porCaja =
            "Al imprimir, pregunta en qué papel sale, con botones y el configurado ya marcado "
            + "(Enter lo confirma). La elección es solo de ESE documento: no cambia la configuración. "
            + "Cancelar NO imprime."
            + "\n\n"
            + "Si en Configurar impresoras el renglón del documento también pide preguntar la "
            + "impresora, sale UN solo diálogo: el papel y, debajo, la impresora de ese papel."
            + "\n\n"
            + "Va POR CAJA, igual que el papel: la del mostrador puede preguntar y la de la oficina no.";
        if (string.Equals(doc.Clave, "FORMATO_IMPRESION_TICKET_VENTA", StringComparison.OrdinalIgnoreCase))
            return porCaja + "\n\nPregunta al cobrar, al reimprimir y al cobrar una cuenta del restaurante o de la lavandería. También la usa el PEDIDO, que se imprime con el papel del ticket.";
        if (string.Equals(doc.Clave, "FORMATO_IMPRESION_COTIZACION", StringComparison.OrdinalIgnoreCase))
            return porCaja + "\n\nNo aplica a SUSPENDER venta: ese papel sale directo por la térmica.";
        return porCaja;
    }

    /// <summary>
    /// The editor to write into is obtained through propio only when a button is clicked. The
    /// caller can therefore pass a lambda over a field that is assigned after this method returns.
    /// </summary>
    private DevExpress.XtraEditors.ButtonEdit NuevoSelectorImagen(string titulo, Func<DevExpress.XtraEditors.ButtonEdit> propio)
    {
        var txt = new DevExpress.XtraEditors.ButtonEdit();
        txt.Properties.Buttons.Clear();
        txt.Properties.Buttons.Add(new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Ellipsis));
        txt.Properties.Buttons.Add(new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Delete));
        txt.ButtonClick += (_, e) =>
        {
            // Delete clears the path, and any other button opens the file dialog.
            if (e.Button.Kind == DevExpress.XtraEditors.Controls.ButtonPredefines.Delete)
            {
                propio().Text = string.Empty;
                return;
            }

            using var openFile = new System.Windows.Forms.OpenFileDialog
            {
                Title = titulo,
                Filter = "Imagenes (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|Todos (*.*)|*.*"
            };
            // A cancelled dialog leaves the current path untouched.
            if (openFile.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            propio().Text = openFile.FileName;
        };
        return txt;
    }

    /// <summary>
    /// Grupo «Tratamiento y oscuridad» de una imagen. Devuelve el tratamiento y los
    /// niveles para leerlos al guardar y para la vista previa.
    /// </summary>
    private (DevExpress.XtraEditors.ComboBoxEdit, DevExpress.XtraEditors.SpinEdit, DevExpress.XtraEditors.SpinEdit)
        NuevoAjusteImagen(string deQue, Action alCambiar)
    {
        // The item order is a contract: index 0, 1 and 2 map to Original, BlancoNegro and Grises
        // in LeerAjusteImagen. PonerAjusteImagen casts the enum straight to an index, so the enum
        // values must follow this same order.
        var cmb = new DevExpress.XtraEditors.ComboBoxEdit();
        cmb.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
        cmb.Properties.Items.AddRange(new object[]
        {
            "Original (sin ajuste)",
            "Blanco y negro",
            "Oscurecer conservando grises",
        });
        cmb.SelectedIndex = 0;
        cmb.ToolTip =
            "Cómo se manda la imagen " + deQue + " a la impresora de tickets (solo en rollo; en hoja va tal cual)."
            + Environment.NewLine + Environment.NewLine +
            "Original: tal cual, como sale hoy. El driver convierte los colores y grises en una trama "
            + "de puntos, y por eso en térmica puede verse tenue."
            + Environment.NewLine + Environment.NewLine +
            "Blanco y negro: cada punto sale negro o blanco según el nivel. Deja sólido un logo de color y "
            + "nítido un código QR; una fotografía pierde sus medios tonos y queda como silueta."
            + Environment.NewLine + Environment.NewLine +
            "Oscurecer conservando grises: oscurece sin quitar los degradados. Respeta una fotografía, "
            + "pero en un logo de color la mejora es menor.";

        // The level spinner is whole numbers 1–10, default 5. It starts disabled because the combo
        // starts on Original, where the level does not apply.
        var nivel = new DevExpress.XtraEditors.SpinEdit();
        nivel.Properties.IsFloatValue = false;
        nivel.Properties.MinValue = 1;
        nivel.Properties.MaxValue = 10;
        nivel.Properties.EditMask = "n0";
        nivel.EditValue = 5;
        nivel.Enabled = false;
        nivel.ToolTip =
            "Qué tan oscura sale: 1 = solo lo más oscuro se imprime, 10 = casi todo lo que no es blanco."
            + Environment.NewLine + Environment.NewLine +
            "Si sale tenue, súbalo; si los detalles se empastan, bájelo. El nivel adecuado depende de la "
            + "impresora y del papel: se calibra en la caja, con la vista previa como guía.";

        // The height spinner is whole millimetres from 8 to 60, starting at 14.
        var spnAlto = new DevExpress.XtraEditors.SpinEdit();
        spnAlto.Properties.IsFloatValue = false;
        spnAlto.Properties.MinValue = 8;
        spnAlto.Properties.MaxValue = 60;
        spnAlto.Properties.EditMask = "n0";
        spnAlto.EditValue = 14;
        spnAlto.ToolTip =
            "Alto de la imagen " + deQue + " en el ticket, en milímetros (14 = el tamaño de siempre)."
            + Environment.NewLine + Environment.NewLine +
            "El ancho nunca pasa del rollo y la imagen conserva su proporción: en una imagen muy ancha, "
            + "subir el alto deja de agrandarla cuando ya ocupa todo el ancho.";

        // Any of the three controls changing runs alCambiar so the caller can refresh its preview,
        // and the combo also enables the level only for a non-Original treatment.
        cmb.SelectedIndexChanged += (_, _) => { nivel.Enabled = cmb.SelectedIndex > 0; alCambiar(); };
        nivel.EditValueChanged += (_, _) => alCambiar();
        spnAlto.EditValueChanged += (_, _) => alCambiar();

        return (cmb, nivel, spnAlto);
    }

    /// <summary>
    /// Una imagen del ticket y las DOS cosas que se le hacen: su tratamiento
    /// (blanco y negro o conservar grises) y su oscuridad.
    /// </summary>
    private static void AgregarAjusteImagen(DevExpress.XtraLayout.LayoutControlGroup grupo,
        DevExpress.XtraEditors.ComboBoxEdit tratamiento, DevExpress.XtraEditors.SpinEdit nivel,
        DevExpress.XtraEditors.SpinEdit alto)
    {
        grupo.AddItem("Impresión", tratamiento);
        grupo.AddItem("Oscuridad (1 a 10)", nivel);
        grupo.AddItem("Alto (mm)", alto);
    }

    /// <summary>
    /// Builds the AjusteImagen for the three controls, used both for saving and for the previews.
    /// </summary>
    private static AjusteImagen LeerAjusteImagen(DevExpress.XtraEditors.ComboBoxEdit tratamiento,
        DevExpress.XtraEditors.SpinEdit nivel, DevExpress.XtraEditors.SpinEdit alto)
    {
        // An index of -1, meaning nothing selected, falls into the default arm and reads as
        // Original.
        var valor = tratamiento.SelectedIndex switch
        {
            1 => TratamientoImagen.BlancoNegro,
            2 => TratamientoImagen.Grises,
            _ => TratamientoImagen.Original,
        };
        // The spinner values become invariant-culture text before ImagenTermica parses them, so
        // the result does not depend on the machine's regional settings.
        return new AjusteImagen(
            valor,
            ImagenTermica.LeerNivel(Convert.ToString(nivel.EditValue, CultureInfo.InvariantCulture)),
            ImagenTermica.LeerAltoMm(Convert.ToString(alto.EditValue, CultureInfo.InvariantCulture)));
    }

    /// <summary>Pone un ajuste ya guardado en la pantalla —tratamiento, nivel y alto.</summary>
    private static void PonerAjusteImagen(AjusteImagen ajuste,
        DevExpress.XtraEditors.ComboBoxEdit tratamiento, DevExpress.XtraEditors.SpinEdit nivel,
        DevExpress.XtraEditors.SpinEdit alto)
    {
        // Level and height are set before the index. Changing the index raises
        // SelectedIndexChanged, which calls alCambiar, so the preview built then already sees the
        // new values.
        nivel.EditValue = ajuste.Nivel;
        alto.EditValue = ajuste.AltoMm;
        tratamiento.SelectedIndex = (int)ajuste.Tratamiento;
        // This is set explicitly because the combo handler does not run when the saved treatment
        // equals the index already shown.
        nivel.Enabled = ajuste.Tratamiento != TratamientoImagen.Original;
    }

    /// <summary>
    /// Lee el ajuste de una imagen de la pantalla y lo captura en sus tres claves:
    /// tratamiento, nivel y alto.
    /// </summary>
    private void CapturarAjusteImagen(string claveTratamiento, string claveNivel, string claveAlto,
        DevExpress.XtraEditors.ComboBoxEdit tratamiento, DevExpress.XtraEditors.SpinEdit nivel,
        DevExpress.XtraEditors.SpinEdit alto)
    {
        // ValoresParaGuardar turns the ajuste into the three values to store, and each one is
        // captured under its own key.
        var (tratamientoGuardado, nivelGuardado, alturaGuardada) =
            LeerAjusteImagen(tratamiento, nivel, alto).ValoresParaGuardar();
        Capturar(claveTratamiento, tratamientoGuardado);
        Capturar(claveNivel, nivelGuardado);
        Capturar(claveAlto, alturaGuardada);
    }

    /// <summary>
    /// Vista previa de lo que la impresora de tickets va a imprimir: la imagen
    /// pasa por el mismo tratamiento (blanco y negro u oscurecer) que el usado al
    /// imprimir.
    /// </summary>
    private void ActualizarVistaPreviaLogo()
    {
        // Does nothing until the logo controls exist, because this can be reached from change
        // handlers while the tab is still being built.
        if (_picTicketLogo == null || _cmbTicketLogoTratamiento == null) return;
        // The stored logo is shown only if one was loaded and the user has not marked it for
        // removal. Otherwise the preview comes from the file path in the text box.
        var mostrarHeredado = _logoHeredado != null && !_quitarLogoHeredado;
        var vis = mostrarHeredado ? DevExpress.XtraLayout.Utils.LayoutVisibility.Always
                                  : DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
        // The items for the stored logo and its remove button show and hide together with the
        // stored logo itself.
        if (_itemLogoHeredado != null) _itemLogoHeredado.Visibility = vis;
        if (_itemQuitarLogoHeredado != null) _itemQuitarLogoHeredado.Visibility = vis;

        var datos = mostrarHeredado ? _logoHeredado : LeerArchivoImagen(_txtTicketLogo?.Text);
        MostrarVistaPreviaTratada(_picTicketLogo, datos,
            LeerAjusteImagen(_cmbTicketLogoTratamiento, _spnTicketLogoNivel, _spnTicketLogoAlto));
    }

    /// <summary>
    /// Vista previa del PIE, tomada de la ruta capturada.
    /// </summary>
    private void ActualizarVistaPreviaPie()
    {
        // Unlike the logo, the footer image only comes from the typed path; there is no stored
        // version to show.
        if (_picTicketLogoPie == null || _cmbTicketPieTratamiento == null) return;
        MostrarVistaPreviaTratada(_picTicketLogoPie, LeerArchivoImagen(_txtTicketLogoPie?.Text),
            LeerAjusteImagen(_cmbTicketPieTratamiento, _spnTicketPieNivel, _spnTicketPieAlto));
    }

    /// <summary>
    /// Quita el logo que ya está en la empresa, sometido a confirmación: es el botón
    /// para dejar de imprimirlo, y un clic por error no puede borrarlo sin aviso.
    /// </summary>
    private void QuitarLogoHeredado()
    {
        // The default button is No (Button2), so pressing Enter in the dialog keeps the logo.
        var r = DevExpress.XtraEditors.XtraMessageBox.Show(this,
            "El logo guardado en la base de datos se quitará al presionar Guardar, en las cajas que indique «Aplicar a». "
            + "A partir de entonces se imprime el logo de la ruta capturada en esta pantalla, o el de Encabezados de "
            + "reportes si no hay ruta."
            + Environment.NewLine + Environment.NewLine +
            "Esa imagen solo existe en la base de datos: si no conserva el archivo, no podrá recuperarla."
            + Environment.NewLine + Environment.NewLine +
            "¿Desea quitarlo?",
            "Quitar el logo guardado en la base de datos",
            System.Windows.Forms.MessageBoxButtons.YesNo,
            System.Windows.Forms.MessageBoxIcon.Question,
            System.Windows.Forms.MessageBoxDefaultButton.Button2);
        if (r != System.Windows.Forms.DialogResult.Yes) return;

        // Only a flag is set here. The refresh then hides the stored-logo items and previews the
        // image from the path instead.
        _quitarLogoHeredado = true;
        ActualizarVistaPreviaLogo();
    }

    /// <summary>
    /// Returns null for a blank or whitespace path, for a file that does not exist, or when reading
    /// fails. A failure is only logged at debug level, so a bad path just shows an empty preview.
    /// </summary>
    private static byte[] LeerArchivoImagen(string ruta)
    {
        try
        {
            var path = (ruta ?? string.Empty).Trim();
            if (path.Length == 0 || !File.Exists(path)) return null;
            return File.ReadAllBytes(path);
        }
        catch (Exception ex)
        {
            Helpers.AppLogger.Debug("[FrmConfigurarSistema] imagen de la ruta: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Any image failure is logged and leaves the preview empty rather than raising an error in the
    /// form.
    /// </summary>
    private static void MostrarVistaPreviaTratada(DevExpress.XtraEditors.PictureEdit pic, byte[] datos, AjusteImagen ajuste)
    {
        try
        {
            // The previous bitmap is disposed before it is replaced, so repeated refreshes do not
            // pile up undisposed images.
            pic.Image?.Dispose();
            pic.Image = null;
            // With no bytes the picture stays empty and shows its null text.
            if (datos == null || datos.Length == 0) return;

            /*
             * La imagen se prepara al ancho útil del rollo térmico de 80 mm y al
             * alto del ajuste, igual que al imprimir.
             */
            var anchoUtil = FormatoImpresion.DeFabrica(TipoFormatoImpresion.Termico80).Util;
            pic.Image = LogoEmpresa.PrepararImagen(datos, ajuste, anchoUtil, ajuste.AltoCentesimas);
        }
        catch (Exception ex)
        {
            Helpers.AppLogger.Debug("[FrmConfigurarSistema] vista previa: " + ex.Message);
        }
    }

    private static DevExpress.XtraEditors.PictureEdit NuevaVistaPrevia()
    {
        // Squeeze shrinks a large image to fit without stretching a small one, and with the menu
        // hidden and read-only set, the user cannot paste or load an image here.
        var pic = new DevExpress.XtraEditors.PictureEdit
        {
            Properties = { SizeMode = DevExpress.XtraEditors.Controls.PictureSizeMode.Squeeze, ShowMenu = false }
        };
        pic.Properties.ReadOnly = true;
        pic.Properties.NullText = "(sin imagen)";
        return pic;
    }

    /// <summary>
    /// El logo heredado en base64 (el que ya está en la empresa), o null si no hay
    /// uno válido.
    /// </summary>
    private static byte[] LogoHeredado(string base64)
    {
        // A null or blank string gives null without attempting a decode.
        var b64 = (base64 ?? string.Empty).Trim();
        if (b64.Length == 0) return null;
        try
        {
            var bytes = Convert.FromBase64String(b64);
            // Text that decodes to zero bytes also counts as no logo.
            return bytes.Length == 0 ? null : bytes;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static DevExpress.XtraEditors.SpinEdit NuevoSpinMargen()
    {
        // Whole hundredths of an inch only, 0 to 200, in steps of one.
        var spn = new DevExpress.XtraEditors.SpinEdit { Properties = { MinValue = 0m, MaxValue = 200m, Increment = 1m, IsFloatValue = false } };
        spn.Properties.Mask.EditMask = "n0";
        return spn;
    }

    private DevExpress.XtraTab.XtraTabPage CrearTabOpcionesDocumento()
    {
        // The grid and its contents come from OpcionesDocumentoGrid; this method only hosts it and
        // adds the help text above.
        var tab = new DevExpress.XtraTab.XtraTabPage { Text = "Opciones por documento" };
        var ayuda = new DevExpress.XtraEditors.LabelControl
        {
            Dock = System.Windows.Forms.DockStyle.Top,
            Text = OpcionesDocumentoGrid.Ayuda,
            AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical,
            Height = 92,
            Padding = new System.Windows.Forms.Padding(8, 6, 8, 6),
        };
        ayuda.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;

        _gridOpcionesDocumento = new OpcionesDocumentoGrid();
        var grid = _gridOpcionesDocumento.Construir();

        // The help label is added after the grid, so WinForms docks it first and it takes the top
        // strip ahead of the grid.
        tab.Controls.Add(grid);
        tab.Controls.Add(ayuda);
        return tab;
    }

    /// <summary>Lee un decimal positivo en cultura invariante; cualquier otra cosa es 0.</summary>
    private static decimal LeerDecimalInvariante(string valor)
    {
        // Zero, negative, blank and unparsable input all give 0. For example, "1.5" gives 1.5,
        // "-2" gives 0, and "1,5" gives 0 because NumberStyles.Float allows no group separators.
        return decimal.TryParse((valor ?? string.Empty).Trim(),
                   NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d > 0m
            ? d
            : 0m;
    }

    /// <summary>
    /// Reads a positive whole number in invariant culture, and anything else gives 0. For example,
    /// "12" gives 12, while "0", "-3" and "3.0" all give 0 because NumberStyles.Integer rejects a
    /// decimal point.
    /// </summary>
    private static int LeerEnteroInvariante(string valor)
    {
        return int.TryParse((valor ?? string.Empty).Trim(),
                   NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > 0
            ? n
            : 0;
    }

    /// <summary>
    /// Lo que se guarda: el decimal en forma INVARIANTE y, con 0 = el de siempre,
    /// nada.
    /// </summary>
    private static string GuardarDecimalInvariante(decimal valor)
        => valor > 0m ? valor.ToString(CultureInfo.InvariantCulture) : string.Empty;

    /// <summary>
    /// Cualquier valor que no sea una de las tres opciones se muestra como
    /// «Como está configurado hoy».
    /// </summary>
    private static string EtiquetaFormatoImpresion(string valorGuardado)
    {
        // The match is trimmed and case-insensitive, and empty or unknown values fall back to the
        // inherit label, so a combo always has a label it can select.
        var v = (valorGuardado ?? string.Empty).Trim();
        foreach (var (_, valor, etiqueta) in FormatosImpresion)
        {
            if (string.Equals(valor, v, StringComparison.OrdinalIgnoreCase))
                return etiqueta;
        }
        return FORMATO_IMPRESION_HEREDA;
    }

    /// <summary>
    /// This is the reverse of EtiquetaFormatoImpresion. A label not found in FormatosImpresion
    /// gives the empty string, the same value that maps back to the inherit label.
    /// </summary>
    private static string ValorFormatoImpresion(string etiquetaElegida)
    {
        var e = (etiquetaElegida ?? string.Empty).Trim();
        foreach (var (_, valor, etiqueta) in FormatosImpresion)
        {
            if (string.Equals(etiqueta, e, StringComparison.OrdinalIgnoreCase))
                return valor;
        }
        return string.Empty;
    }

    private DevExpress.XtraTab.XtraTabPage CrearTabCatalogos()
    {
        var tab = new DevExpress.XtraTab.XtraTabPage { Text = "Catálogos" };
        var layout = CrearLayoutTab(tab, out var root);

        var grpCat = new DevExpress.XtraLayout.LayoutControlGroup { Text = "Catálogos del artículo" };
        root.Add(grpCat);
        // The check is kept in a field so the form's load and save code can read and set it.
        _chkCatalogosExtendidos = new DevExpress.XtraEditors.CheckEdit
        {
            Text = "Catálogos extendidos en artículos  (clasificaciones propias del negocio: marca, modelo, línea o las que se definan)"
        };
        var nota = new DevExpress.XtraEditors.LabelControl
        {
            Text = "Encendida, aparece “Catálogos extendidos” en el menú Catálogos y, con al menos "
                 + "un catálogo activo, la pestaña del mismo nombre en la ficha del artículo. "
                 + "Apagada, lo capturado se conserva.",
            AutoSizeMode = LabelAutoSizeMode.Vertical
        };
        nota.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        // The note uses the touch theme's dim text colour so it reads as secondary to the check
        // above it.
        nota.Appearance.ForeColor = IxriZo.Ventas.TemaTouch.TextoTenue;
        layout.Controls.AddRange(new System.Windows.Forms.Control[] { _chkCatalogosExtendidos, nota });
        var itemCatExt = grpCat.AddItem(string.Empty, _chkCatalogosExtendidos);
        itemCatExt.TextVisible = false;
        var itemNotaCat = grpCat.AddItem(string.Empty, nota);
        itemNotaCat.TextVisible = false;
        // A custom minimum height of 48 keeps the wrapped note fully visible.
        itemNotaCat.SizeConstraintsType = SizeConstraintsType.Custom;
        itemNotaCat.MinSize = new System.Drawing.Size(0, 48);

        return tab;
    }
}
