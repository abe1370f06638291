/*
 * Builds the action controls of a query screen: toolbar buttons, a «Vista» selector, a right-click
 * menu, an F5 hotkey and a row counter. It also turns a column filter choice into a DevExpress
 * criterion. Each Add* method looks in the BarManager for an item with its fixed name and returns
 * early if it finds one, then places the new item on MainMenu or, failing that, the first bar.
 * Buttons, menu items and F5 all call RefrescarConAviso to re-run the query. Save failures go to
 * the AvisarFalla handler. ConstruirCriterioColumna maps an operation key and up to two typed
 * strings to a CriteriaOperator, or to null with a message.
 */
using System.Data;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using DevExpress.Data.Filtering;
using DevExpress.Utils;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas;

public static partial class ConsultaVistasLayoutHelper
{
    /// <summary>Cuelga de una banda suelta los botones de la consulta (Actualizar, Vista, Columnas,
    /// Exportar Excel, Vista Previa, Guardar Vista) y el contador de renglones.</summary>
    /// <param name="panel">El control raíz que recibe el ancla de los botones.</param>
    /// <param name="banda">La banda donde se agregan los botones.</param>
    private static void InsertarBotonesExportEnBanda(Form form, Control panel, FlowLayoutPanel banda, GridView gridView, VistasService? vistasService, int usuarioId, string formulario)
    {
        // Ancla oculta al comienzo del panel.
        var ancla = new SimpleButton { Name = "pnlGuardarVistaHelper_ins", Visible = false, Size = new Size(0, 0) };
        // When the anchor sits in the same flow as the buttons, its margin is cleared so the
        // hidden control adds no spacing before them.
        if (panel == banda) ancla.Margin = Padding.Empty;
        panel.Controls.Add(ancla);

        // Local helper so every button gets the same 135x26 size and margins. Buttons are added to
        // the band in call order, so the order of the calls below is the order the user sees.
        void Agregar(string name, string caption, Action clic)
        {
            var btn = new SimpleButton { Name = name, Text = caption, Size = new Size(135, 26), Margin = new Padding(1, 3, 1, 1) };
            btn.Click += (_, _) => clic();
            banda.Controls.Add(btn);
        }

        Agregar("pnlGuardarVistaHelper_Refresh", "Actualizar (F5)", () => RefrescarConAviso(form));
        {
        // Combo «Vista» dentro de la banda.
            var cmb = new ComboBoxEdit { Name = "pnlGuardarVistaHelper_Vista", Size = new Size(160, 22) };
            // The selector is wired through getter and setter closures over EditValue, so the same
            // CablearSelector logic serves this loose ComboBoxEdit and the BarEditItem built in
            // AddSelectorVista.
            CablearSelector(
                cmb.Properties,
                () => cmb.EditValue,
                v => cmb.EditValue = v,
                form,
                formularioOverride: null);
            // The combo and the row label are handed to UiReflujo.CampoSuelto with a height of 26,
            // the same height as the buttons.
            banda.Controls.Add(UiReflujo.CampoSuelto(cmb, 160, 26));
        }
        Agregar("pnlGuardarVistaHelper_Columnas", "Columnas", () => gridView.OpenColumnChanger());
        Agregar("pnlGuardarVistaHelper_Xlsx", "Exportar Excel", () => ExportarExcel(form, gridView));
        Agregar("pnlGuardarVistaHelper_Preview", "Vista Previa", () => MostrarVistaPrevia(form, gridView));

        // Any exception from saving is caught here and passed to AvisarFalla with a null first
        // argument. If no handler is attached, the failure is dropped silently.
        Agregar("pnlGuardarVistaHelper_GVista", "Guardar Vista",
            () => { try { GuardarVistaUsuario(gridView, vistasService!, usuarioId, formulario); } catch (Exception ex) { AvisarFalla?.Invoke(null, "No fue posible guardar la vista.", ex); } });

        // Contador de renglones de la grid.
        var lblRegistros = new LabelControl
        {
            Name = "pnlGuardarVistaHelper_Registros",
            Size = new Size(150, 20), AutoSizeMode = LabelAutoSizeMode.Horizontal
        };
        lblRegistros.Appearance.TextOptions.VAlignment = VertAlignment.Center;
        banda.Controls.Add(UiReflujo.CampoSuelto(lblRegistros, 150, 26));
        // CablearConteo receives a setter that only writes the label text. Horizontal autosize
        // lets the label grow past 150 when the text is longer.
        CablearConteo(gridView, texto => lblRegistros.Text = texto);
    }

    /// <summary>
    /// Clic derecho en la cuadrícula resultado de una consulta: Actualizar, Columnas, Guardar Vista,
    /// Restablecer Vista, Exportar Excel, Vista Previa, Enviar por Email y Graficar. Solo se agrega si la
    /// grid no trae menú propio, para no pisar uno escrito a mano.
    /// </summary>
    private static void AddContextMenuFallback(GridView gridView, VistasService? vistasService, int usuarioId, string formulario)
    {
        // Without a GridControl there is nothing to hang a context menu on.
        if (gridView.GridControl is null) return;
        // A menu already assigned to the grid is left untouched, and none of these items are added
        // to it.
        if (gridView.GridControl.ContextMenuStrip is not null) return;

        var menu = new ContextMenuStrip();
        var refresh = new ToolStripMenuItem("Actualizar (F5)");
        // The form is looked up with FindForm on every click rather than captured now, so the
        // handler still works if the grid is placed on a form later. A null form is passed through
        // as is.
        refresh.Click += (_, _) => RefrescarConAviso(gridView.GridControl?.FindForm());
        menu.Items.Add(refresh);
        menu.Items.Add(new ToolStripSeparator());
        var colsItem = new ToolStripMenuItem("Columnas…");
        // This menu opens ColumnasRejilla, while the band's «Columnas» button uses the grid's
        // built-in OpenColumnChanger.
        colsItem.Click += (_, _) => ColumnasRejilla.Abrir(gridView, gridView.GridControl?.FindForm());
        menu.Items.Add(colsItem);

        var save = new ToolStripMenuItem("Guardar Vista");
        save.Click += (_, _) => { try { GuardarVistaUsuario(gridView, vistasService!, usuarioId, formulario); } catch (Exception ex) { ConsultaVistasLayoutHelper.AvisarFalla?.Invoke(null, "No fue posible guardar la vista.", ex); } };
        var reset = new ToolStripMenuItem("Restablecer Vista");
        reset.Click += (_, _) => RestablecerVistaOriginal(gridView.GridControl?.FindForm(), gridView, vistasService!, usuarioId, formulario);
        var excel = new ToolStripMenuItem("Exportar Excel");
        excel.Click += (_, _) => ExportarExcel(gridView.GridControl?.FindForm(), gridView);
        var prev = new ToolStripMenuItem("Vista Previa");
        prev.Click += (_, _) => MostrarVistaPrevia(gridView.GridControl?.FindForm(), gridView);
        var mail = new ToolStripMenuItem("Enviar por Email");
        mail.Click += (_, _) => EnviarPorEmail(gridView.GridControl?.FindForm(), gridView);
        var graficaItem = new ToolStripMenuItem("Graficar…");
        graficaItem.Click += (_, _) => GraficaConsultaUi.Alternar(gridView.GridControl?.FindForm(), gridView);
        // Items are created first and added afterwards. The Add calls fix the final order:
        // refresh, columns, save, reset, the optional Vista submenu, the export group, and then
        // the chart item.
        menu.Items.Add(save);
        menu.Items.Add(reset);
        // Submenú «Vista» cuando la grid ya está dentro de un formulario.
        var vistaForm = gridView.GridControl?.FindForm();
        if (vistaForm is not null)
            menu.Items.Add(SubmenuVista(vistaForm, formulario));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(excel);
        menu.Items.Add(prev);
        menu.Items.Add(mail);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(graficaItem);
        // Copiar al portapapeles — bloque compartido para que todas las grids del sistema tengan
        // el mismo comportamiento del Ctrl+C sin re-implementarlo.
        Reportes.GridAccionesHelper.AgregarCopiarAlMenu(menu, gridView);
        // The menu is assigned only after it is fully built. From then on the check above makes
        // any later call return early.
        gridView.GridControl.ContextMenuStrip = menu;
    }

    /// <summary>Marca un BarItem para que se mueva al final de su barra.</summary>
    public static void MarcarCerrarVentana(BarItem? item)
    {
        if (item is null) return;
        // Only the key's presence matters, because MoverCerrarAlFinal checks it with TryGetValue.
        // Marking the same item twice just overwrites its value.
        BotonesCerrarVentana.AddOrUpdate(item, MarcaCerrarVentana);
    }

    /// <summary>Reordena los links marcados: los saca y los vuelve a agregar (van al final de su barra).</summary>
    private static void MoverCerrarAlFinal(BarManager barManager)
    {
        try
        {
            foreach (Bar bar in barManager.Bars)
            {
                // ToList takes a snapshot of the marked links before any are removed, so the loop
                // below does not change ItemLinks while it is enumerating it.
                var marcados = bar.ItemLinks.Cast<BarItemLink>()
                    .Where(l => l.Item is not null && BotonesCerrarVentana.TryGetValue(l.Item, out _)).ToList();
                foreach (var link in marcados)
                {
                    var item = link.Item!;
                    // Removing the link and adding the item again appends it at the end of the
                    // bar. For example, [A, Cerrar, B] becomes [A, B, Cerrar]. Several marked
                    // links keep their relative order.
                    bar.RemoveLink(link);
                    bar.AddItem(item).BeginGroup = true; // separador visual
                }
            }
        }
        catch (Exception ex)
        {
            // A failure is only logged at debug level. Any links already moved stay at the end.
            AppLogger.Debug($"[ConsultaVistasLayoutHelper] mover «Cerrar» al final: {ex.Message}", null);
        }
    }

    /// <summary>
    /// Agrega el botón "Actualizar (F5)" en toda consulta. Re-ejecuta la consulta vigente.
    /// Se cuelga en la barra principal del BarManager (o en la primera barra que tenga).
    /// </summary>
    private static void AddRefreshButton(Form form, BarManager barManager)
    {
        // The name check keeps this idempotent, so a second call on the same BarManager adds no
        // duplicate button.
        if (barManager.Items.OfType<BarButtonItem>().Any(i => i.Name == RefreshButtonName)) return;
        var refreshItem = new BarButtonItem(barManager, "Actualizar (F5)") { Name = RefreshButtonName };
        refreshItem.ItemClick += (_, _) => RefrescarConAviso(form);

        // MainMenu is preferred. If the manager has no bars at all, the button is created but
        // placed on no bar.
        var bar = barManager.MainMenu ?? barManager.Bars.FirstOrDefault();
        if (bar is null) return;
        bar.AddItem(refreshItem);
    }

    /// <summary>
    /// Refresca la pantalla que esté en primer plano y, si no hay nada que refrescar, dice por qué
    /// en vez de callar.
    /// </summary>
    public static void RefrescarConAviso(Form? form)
    {
        // RefrescarVistaActiva returns true once it has refreshed something. Otherwise motivo
        // carries the reason, and only then is a message shown.
        if (RefrescarVistaActiva(form, out var motivo)) return;

        string mensaje;
        // "captura" is the only reason with its own text. Any other value, including null, gives
        // the generic message, which shows «» when form is null.
        if (motivo == "captura")
            mensaje = "Esta pantalla es de CAPTURA: actualizar volvería a traer los datos y se perdería lo que lleva tecleado.\n\nGuarde el documento y vuelva a consultarlo si necesita verlo al día.";
        else
            mensaje = $"«{form?.Text}» no tiene una consulta que se pueda volver a ejecutar.\n\nActualizar (F5) vuelve a traer los datos en las consultas y los reportes, con los filtros que ya estén capturados.";
        XtraMessageBox.Show(mensaje, "Nada que actualizar", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Engancha F5 para toda consulta a nivel del form (KeyPreview): re-ejecuta la consulta igual
    /// que el botón "Actualizar (F5)". Se consume el evento (Handled) para que el editor del
    /// buscador no lo procese.
    /// </summary>
    private static void CablearF5(Form form, GridView gridView)
    {
        // KeyPreview lets the form see F5 before the focused editor does.
        form.KeyPreview = true;
        form.KeyDown += (_, e) =>
        {
            // Only plain F5 triggers a refresh. Alt, Ctrl or Shift combinations pass through
            // unchanged.
            if (e.KeyCode != Keys.F5 || e.Alt || e.Control || e.Shift) return;
            e.Handled = true;
            // SuppressKeyPress also stops the matching KeyPress, so the focused editor never sees
            // the key at all.
            e.SuppressKeyPress = true;
            RefrescarConAviso(form);
        };
    }

    /// <summary>
    /// Adds «Guardar Vista» using the same guard-and-place pattern as the other buttons. Save
    /// exceptions are routed to AvisarFalla as in the band and the menu.
    /// </summary>
    private static void AddSaveViewButton(Form form, GridView gridView, BarManager barManager, VistasService? vistasService, int usuarioId, string formulario)
    {
        if (barManager.Items.OfType<BarButtonItem>().Any(i => i.Name == SaveButtonName)) return;
        var saveItem = new BarButtonItem(barManager, "Guardar Vista") { Name = SaveButtonName };
        saveItem.ItemClick += (_, _) =>
        {
            try { GuardarVistaUsuario(gridView, vistasService!, usuarioId, formulario); }
            catch (Exception ex) { AvisarFalla?.Invoke(null, "No fue posible guardar la vista.", ex); }
        };

        var bar = barManager.MainMenu ?? barManager.Bars.FirstOrDefault();
        if (bar is null) return;
        bar.AddItem(saveItem);
    }

    /// <summary>
    /// Combo «Vista» como entry de la barra de botones PROPIA del formulario. Así cada formulario
    /// con GridView muestra su selector en su MainMenu.
    /// </summary>
    private static void AddSelectorVista(Form form, BarManager barManager, string? formularioOverride)
    {
        // The duplicate check looks for a BarEditItem here, not a BarButtonItem, because the
        // selector is an editor item.
        if (barManager.Items.OfType<BarEditItem>().Any(i => i.Name == SelectorVistaName)) return;

        var cmb = new RepositoryItemComboBox();
        // The combo's repository item is registered with the manager before the BarEditItem that
        // uses it is created.
        barManager.RepositoryItems.Add(cmb);
        var combo = new BarEditItem(barManager, cmb) { Name = SelectorVistaName, Caption = "Vista:", EditWidth = 160, PaintStyle = DevExpress.XtraBars.BarItemPaintStyle.CaptionInMenu };
        // El texto "Vista:" se muestra junto al combo.
        combo.PaintStyle = DevExpress.XtraBars.BarItemPaintStyle.Caption;
        // Same wiring as the band combo, except that formularioOverride is passed through instead
        // of null.
        CablearSelector(cmb,
            () => combo.EditValue,
            v => combo.EditValue = v,
            form, formularioOverride);

        var bar = barManager.MainMenu ?? barManager.Bars.FirstOrDefault();
        if (bar is null) return;
        bar.AddItem(combo);
    }

    /// <summary>
    /// Adds «Columnas», which opens the ColumnasRejilla dialog for the given form.
    /// </summary>
    private static void AddColumnasButton(Form form, GridView gridView, BarManager barManager)
    {
        if (barManager.Items.OfType<BarButtonItem>().Any(i => i.Name == ColumnasButtonName)) return;

        var item = new BarButtonItem(barManager, "Columnas") { Name = ColumnasButtonName };
        item.ItemClick += (_, _) => ColumnasRejilla.Abrir(gridView, form);

        var bar = barManager.MainMenu ?? barManager.Bars.FirstOrDefault();
        if (bar is null) return;
        bar.AddItem(item);
    }

    /// <summary>
    /// Adds «Restablecer Vista». The click calls RestablecerVistaOriginal with the same service,
    /// user and form key used for saving.
    /// </summary>
    private static void AddResetViewButton(Form form, GridView gridView, BarManager barManager, VistasService? vistasService, int usuarioId, string formulario)
    {
        if (barManager.Items.OfType<BarButtonItem>().Any(i => i.Name == ResetViewButtonName)) return;

        var resetItem = new BarButtonItem(barManager, "Restablecer Vista") { Name = ResetViewButtonName };
        resetItem.ItemClick += (_, _) => RestablecerVistaOriginal(form, gridView, vistasService!, usuarioId, formulario);

        var bar = barManager.MainMenu ?? barManager.Bars.FirstOrDefault();
        if (bar is null) return;
        bar.AddItem(resetItem);
    }

    /// <summary>
    /// Adds «Exportar Excel», which exports the grid through ExportarExcel.
    /// </summary>
    private static void AddExportExcelButton(Form form, GridView gridView, BarManager barManager)
    {
        if (barManager.Items.OfType<BarButtonItem>().Any(i => i.Name == ExportExcelButtonName)) return;

        var exportItem = new BarButtonItem(barManager, "Exportar Excel") { Name = ExportExcelButtonName };
        exportItem.ItemClick += (_, _) => ExportarExcel(form, gridView);

        var bar = barManager.MainMenu ?? barManager.Bars.FirstOrDefault();
        if (bar is null) return;
        bar.AddItem(exportItem);
    }

    /// <summary>
    /// Adds «Vista Previa», which calls MostrarVistaPrevia for the grid.
    /// </summary>
    private static void AddPrintPreviewButton(Form form, GridView gridView, BarManager barManager)
    {
        if (barManager.Items.OfType<BarButtonItem>().Any(i => i.Name == PrintPreviewButtonName)) return;

        var previewItem = new BarButtonItem(barManager, "Vista Previa") { Name = PrintPreviewButtonName };
        previewItem.ItemClick += (_, _) => MostrarVistaPrevia(form, gridView);

        var bar = barManager.MainMenu ?? barManager.Bars.FirstOrDefault();
        if (bar is null) return;
        bar.AddItem(previewItem);
    }

    /// <summary>
    /// Adds «Enviar por Email», which calls EnviarPorEmail for the grid.
    /// </summary>
    private static void AddEmailButton(Form form, GridView gridView, BarManager barManager)
    {
        if (barManager.Items.OfType<BarButtonItem>().Any(i => i.Name == EmailButtonName)) return;

        var mailItem = new BarButtonItem(barManager, "Enviar por Email") { Name = EmailButtonName };
        mailItem.ItemClick += (_, _) => EnviarPorEmail(form, gridView);

        var bar = barManager.MainMenu ?? barManager.Bars.FirstOrDefault();
        if (bar is null) return;
        bar.AddItem(mailItem);
    }

    /// <summary>
    /// Adds «Graficar». The click calls GraficaConsultaUi.Alternar with the form and grid.
    /// </summary>
    private static void AddGraficaButton(Form form, GridView gridView, BarManager barManager)
    {
        if (barManager.Items.OfType<BarButtonItem>().Any(i => i.Name == GraficaButtonName)) return;

        var item = new BarButtonItem(barManager, "Graficar") { Name = GraficaButtonName };
        item.ItemClick += (_, _) => GraficaConsultaUi.Alternar(form, gridView);

        var bar = barManager.MainMenu ?? barManager.Bars.FirstOrDefault();
        if (bar is null) return;
        bar.AddItem(item);
    }

    /// <summary>
    /// Returns a criterion on success. On invalid input it returns null and sets error to a
    /// message. For an unrecognised key it returns null and error stays null.
    /// </summary>
    private static CriteriaOperator? ConstruirCriterioColumna(GridColumn col, string clave, string v1, string v2, out string? error)
    {
        error = null;
        var fn = col.FieldName;
        // Wrapping the field in ToStr lets the text operators work on any column type. For
        // example, «contiene» "12" matches the number 1234.
        var fEscalar = new FunctionOperator(FunctionOperatorType.ToStr, new OperandProperty(fn));

        switch (clave)
        {
            case "contiene":
                // Text searches need a non-empty value. The «vacio» case ignores v1 and v2.
                if (string.IsNullOrEmpty(v1)) { error = "Escriba un valor a buscar."; return null; }
                return new FunctionOperator(FunctionOperatorType.Contains, fEscalar, new OperandValue(v1));
            case "empieza":
                if (string.IsNullOrEmpty(v1)) { error = "Escriba un valor a buscar."; return null; }
                return new FunctionOperator(FunctionOperatorType.StartsWith, fEscalar, new OperandValue(v1));
            // «vacio» matches rows whose field is null or whose text form is an empty string.
            case "vacio":
                return CriteriaOperator.Or(
                    new UnaryOperator(UnaryOperatorType.IsNull, new OperandProperty(fn)),
                    new BinaryOperator(fEscalar, new OperandValue(string.Empty), BinaryOperatorType.Equal));
        }

        // The remaining operators compare typed values, so v1 is converted to the column's type,
        // and a null result is reported as an invalid value.
        var val1 = ConvertirValorColumna(col.ColumnType, v1);
        if (val1 is null) { error = $"Valor inválido para la columna «{col.GetCaption()}»."; return null; }

        switch (clave)
        {
            case "igual":    return new BinaryOperator(fn, val1, BinaryOperatorType.Equal);
            case "distinto": return new BinaryOperator(fn, val1, BinaryOperatorType.NotEqual);
            case "mayor":    return new BinaryOperator(fn, val1, BinaryOperatorType.Greater);
            case "menor":    return new BinaryOperator(fn, val1, BinaryOperatorType.Less);
            // The range is inclusive at both ends: v1 10 and v2 20 give field >= 10 AND field <=
            // 20. Reversed bounds, such as 20 and 10, match no value.
            case "entre":
                var val2 = ConvertirValorColumna(col.ColumnType, v2);
                if (val2 is null) { error = "Escriba ambos valores del rango."; return null; }
                return CriteriaOperator.And(
                    new BinaryOperator(fn, val1, BinaryOperatorType.GreaterOrEqual),
                    new BinaryOperator(fn, val2, BinaryOperatorType.LessOrEqual));
        }
        // Reached only for keys that neither switch handles, with error still null.
        return null;
    }
}
