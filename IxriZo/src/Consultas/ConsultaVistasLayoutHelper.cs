using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.BandedGrid;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace IxriZo.Consultas;

/// <summary>
/// Aporta Guardar Vista / Restablecer Vista / Exportar Excel / Vista Previa a las GridView de consulta.
/// </summary>
public static partial class ConsultaVistasLayoutHelper
{
    // ── Encabezados por vista (columnas configurables)
    // Cada vista puede rebautizar las columnas que muestra; cuando deja de hacerlo, la columna vuelve a
    // su caption original y a su Tip de siempre — ver ColumnasRejillaAdaptador.

    private static void AplicarEncabezados(GridView gv, IReadOnlyDictionary<string, string>? encabezados)
    {
        // 1) el original de cada columna que aún no lo tiene: su caption tal cual viene de la base
        foreach (GridColumn col in gv.Columns)
        {
            // Una columna ya rebautizada conserva el original guardado: el caption mostrado es el de la vista.
            if (AyudaDeLaPantalla.TryGetValue(col, out _))
                continue;
            // The caption shown now is taken as the original; columns already renamed were skipped
            // above, so a view caption is never saved as original.
            string original = ColumnasRejillaAdaptador.EncabezadoMostrado(col);
            string? deVista = encabezados?.GetValueOrDefault(ColumnasRejillaAdaptador.CampoDe(col));
            // When the view's heading equals the current caption, the original is not set here, so
            // a caption that already matches the view is not recorded as the original by this
            // pass.
            if (deVista is null || !string.Equals(original, deVista, StringComparison.Ordinal))
                ColumnasRejillaAdaptador.FijarOriginal(col, original);
        }

        // 2) lo que toca por la vista
        foreach (GridColumn col in gv.Columns)
        {
            // Read after the first pass, so every column that was not renamed before has its
            // original recorded by now.
            string original = ColumnasRejillaAdaptador.EncabezadoOriginal(col);
            string? deVista = encabezados?.GetValueOrDefault(ColumnasRejillaAdaptador.CampoDe(col));

            // A saved entry means the column is currently renamed by a view and its tooltip was
            // rewritten.
            bool tenia = AyudaDeLaPantalla.TryGetValue(col, out StrongBox<string>? ayudaGuardada);
            // Blank view headings, or ones equal to the original, count as no rename and fall
            // through to the restore branch.
            if (!string.IsNullOrWhiteSpace(deVista) && !string.Equals(deVista, original, StringComparison.Ordinal))
            {
                // El Tip original se guarda una sola vez: cada aplicación reescribe el Tip.
                if (!tenia)
                {
                    // A null tooltip is stored as empty so the restore branch always writes back a
                    // string.
                    ayudaGuardada = new StrongBox<string>(col.ToolTip ?? string.Empty);
                    AyudaDeLaPantalla.AddOrUpdate(col, ayudaGuardada);
                }
                // The caption is only assigned when it differs, avoiding a needless header refresh
                // on repeated applications.
                if (!string.Equals(col.Caption, deVista, StringComparison.Ordinal))
                    col.Caption = deVista;
                string ayuda = ayudaGuardada!.Value ?? string.Empty;
                // Example: original "Cliente" with tooltip "Código interno" gives the prefix, then
                // "Cliente", a newline, then "Código interno"; an empty tooltip adds no newline.
                col.ToolTip = PrefijoNombreOriginal + original
                            + (string.IsNullOrWhiteSpace(ayuda) ? string.Empty : Environment.NewLine + ayuda);
            }
            else if (tenia)
            {
                // The rename is undone: caption and tooltip go back and the entry is dropped, so a
                // later view saves the tooltip afresh.
                col.Caption = original;
                col.ToolTip = ayudaGuardada!.Value ?? string.Empty;
                AyudaDeLaPantalla.Remove(col);
            }
        }
    }

    /// <summary>
    /// Los encabezados de una vista se aplican después de enlazar la rejilla: se postean al hilo de la
    /// interfaz y se toman sólo si la rejilla ya tiene columnas.
    /// </summary>
    internal static void PostearEncabezados(GridView gv, Func<IReadOnlyDictionary<string, string>?> encabezados)
    {
        Control? grid = gv?.GridControl;
        // BeginInvoke needs a created handle; without one the headings are not applied at all.
        if (grid is null || grid.IsDisposed || !grid.IsHandleCreated) return;
        try
        {
            // Posted rather than run now so the headings land after the grid has finished binding
            // and built its columns.
            grid.BeginInvoke(new Action(() =>
            {
                // A grid that bound no columns is left alone; the headings delegate is evaluated
                // only at run time, so it sees the latest saved view.
                try { if (gv!.Columns.Count > 0) AplicarEncabezados(gv, encabezados()); }
                catch (Exception ex) { AppLogger.Debug($"[ConsultaVistasLayoutHelper] encabezados después de enlazar: {ex.Message}"); }
            }));
        }
        catch { }
    }

    // ── API pública ────────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// ¿La pantalla ya tiene una distribución guardada para el usuario actual?
    /// </summary>
    public static bool TieneVistaGuardada(Form? form, string? formularioOverride = null)
    {
        if (form is null) return false;
        try
        {
            // With no logged-in user the lookup uses user id 0.
            int usuarioId = Program.UsuarioActual?.IdUsuario ?? 0;
            string formulario = VistaActiva.Clave(form, formularioOverride);
            // Any failure while reading the saved views is reported as having no saved view.
            return LayoutQueGana(PaqueteDe(form, formulario, usuarioId, new VistasService()), formulario) is not null;
        }
        catch { return false; }
    }

    /// <summary>«Guardar Vista» de una pantalla cualquiera, contra la pareja usuario/formulario de la
    /// pantalla.</summary>
    public static void GuardarVista(Form? form, GridView? gridView, string? formularioOverride = null)
    {
        if (form is null || gridView is null) return;
        try
        {
            var service = new VistasService();
            int usuarioId = Program.UsuarioActual?.IdUsuario ?? 0;
            // Unlike the read paths, saving keys by the form type name or the override directly,
            // not through VistaActiva.Clave.
            string formulario = string.IsNullOrWhiteSpace(formularioOverride) ? form.GetType().Name : formularioOverride;
            GuardarVistaUsuario(gridView, service, usuarioId, formulario);
        }
        catch (Exception ex) { AvisarFalla?.Invoke(null, "No fue posible guardar la vista.", ex); }
    }

    /// <summary>«Restablecer Vista» de una pantalla cualquiera: le vuelve la vista original a la
    /// rejilla.</summary>
    public static void RestablecerVista(Form? form, GridView? gridView, string? formularioOverride = null)
    {
        if (form is null || gridView is null) return;
        try
        {
            var service = new VistasService();
            int usuarioId = Program.UsuarioActual?.IdUsuario ?? 0;
            string formulario = string.IsNullOrWhiteSpace(formularioOverride) ? form.GetType().Name : formularioOverride;
            RestablecerVistaOriginal(form, gridView, service, usuarioId, formulario);
        }
        catch (Exception ex) { AppLogger.Debug($"[ConsultaVistasLayoutHelper] restablecer: {ex.Message}"); }
    }

    /// <summary>
    /// Aplica a la rejilla la distribución guardada de la pantalla junto con sus encabezados. Devuelve si
    /// había una distribución guardada.
    /// </summary>
    public static bool AplicarVistaGuardada(Form? form, GridView? gridView, string? formularioOverride = null)
    {
        // A grid without columns yet has nothing to match a layout against, so it is reported as
        // having no view.
        if (form is null || gridView is null || gridView.Columns.Count == 0) return false;
        try
        {
            int usuarioId = Program.UsuarioActual?.IdUsuario ?? 0;
            string formulario = VistaActiva.Clave(form, formularioOverride);
            PaqueteVista paquete = PaqueteDe(form, formulario, usuarioId, new VistasService());
            string? ganador = LayoutQueGana(paquete, formulario);
            bool hay = !string.IsNullOrWhiteSpace(ganador);
            // The layout is applied even when none won, so the headings still reach the grid.
            AplicarSobreRejilla(gridView, ganador, ColumnasRejilla.ConPendientes(gridView, paquete.EncabezadosDe(formulario)), hay, true);
            return hay;
        }
        catch (Exception ex) { AppLogger.Debug($"[ConsultaVistasLayoutHelper] aplicar vista guardada: {ex.Message}"); return false; }
    }

    // ── Árbol (TreeList) ───────────────────────────────────────────────────────────────────────
    // Vista Default por usuario para las consultas cuyos resultados se ven en una TreeList, con
    // formulario#árbol como clave. La vista original del árbol se recuerda para poder restablecerla.

    private static string ClaveArbol(Form form, DevExpress.XtraTreeList.TreeList arbol, string? formularioOverride)
    {
        string formulario = string.IsNullOrWhiteSpace(formularioOverride) ? form.GetType().Name : formularioOverride;
        // An unnamed tree falls back to "arbol"; two unnamed trees on one form would share the
        // same key.
        string arbolId = string.IsNullOrWhiteSpace(arbol.Name) ? "arbol" : arbol.Name;
        return formulario + "#" + arbolId;
    }

    // Se toma una sola foto de la vista original del árbol, sin los mínimos propios de las columnas.
    private static void RecordarOriginalArbol(DevExpress.XtraTreeList.TreeList arbol)
    {
        // Only the first snapshot counts, so later calls after a saved view was applied do not
        // overwrite the original.
        if (OriginalLayoutsArbol.ContainsKey(arbol)) return;
        try
        {
            using var ms = new MemoryStream();
            // The layout is saved without the columns' own minimum widths, matching how saved
            // views are taken.
            DesplazamientoRejillas.SinMinimosPropios(arbol, () => arbol.SaveLayoutToStream(ms));
            OriginalLayoutsArbol[arbol] = Encoding.UTF8.GetString(ms.ToArray());
        }
        catch (Exception ex) { AppLogger.Debug($"[ConsultaVistasLayoutHelper] árbol original: {ex.Message}"); }
    }

    /// <summary>
    /// Aplica la vista guardada como «Default» del árbol; sin vista guardada no hace nada (el árbol carga
    /// con su layout de plantilla).
    /// </summary>
    public static bool AplicarVistaArbol(Form? form, DevExpress.XtraTreeList.TreeList? arbol, string? formularioOverride = null)
    {
        if (form is null || arbol is null || arbol.Columns.Count == 0) return false;
        try
        {
            // The original is captured before any saved view is restored over it, so reset has
            // something to go back to.
            RecordarOriginalArbol(arbol);

            int usuarioId = Program.UsuarioActual?.IdUsuario ?? 0;
            var service = new VistasService();
            string? json = service.ObtenerVistaDefault(usuarioId, ClaveArbol(form, arbol, formularioOverride));
            if (string.IsNullOrWhiteSpace(json)) return false;

            // New columns stay visible and columns missing from the saved layout are kept, so
            // schema changes do not drop columns.
            arbol.OptionsLayout.AddNewColumns = true;
            arbol.OptionsLayout.RemoveOldColumns = false;
            using var ms = new MemoryStream(Encoding.UTF8.GetBytes(json));
            arbol.RestoreLayoutFromStream(ms);
            return true;
        }
        catch (Exception ex) { AppLogger.Debug($"[ConsultaVistasLayoutHelper] aplicar vista del árbol: {ex}"); return false; }
    }

    /// <summary>
    /// «Guardar Vista» del árbol: la guarda como vista Default sólo para este usuario/pantalla/árbol.
    /// </summary>
    public static void GuardarVistaArbol(Form? form, DevExpress.XtraTreeList.TreeList? arbol, string? formularioOverride = null)
    {
        if (form is null || arbol is null) return;
        if (arbol.Columns.Count == 0)
        {
            XtraMessageBox.Show("No hay columnas que guardar.", "Guardar vista", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            // Captured before saving too, in case the tree was never opened through
            // AplicarVistaArbol.
            RecordarOriginalArbol(arbol);
            using var ms = new MemoryStream();
            DesplazamientoRejillas.SinMinimosPropios(arbol, () => arbol.SaveLayoutToStream(ms));
            string json = Encoding.UTF8.GetString(ms.ToArray());

            int usuarioId = Program.UsuarioActual?.IdUsuario ?? 0;
            new VistasService().GuardarVista(usuarioId, "Default", ClaveArbol(form, arbol, formularioOverride), json, true);
            XtraMessageBox.Show("Se guardaron las columnas de esta vista.\n\nAsí va a abrir de aquí en adelante para este usuario.",
                "Vista guardada", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { AvisarFalla?.Invoke(null, "No fue posible guardar la vista.", ex); }
    }

    /// <summary>
    /// «Restablecer Vista» del árbol: borra la vista guardada (este usuario/pantalla/árbol) y le vuelve
    /// la vista original.
    /// </summary>
    public static void RestablecerVistaArbol(Form? form, DevExpress.XtraTreeList.TreeList? arbol, string? formularioOverride = null)
    {
        if (form is null || arbol is null) return;
        try
        {
            int usuarioId = Program.UsuarioActual?.IdUsuario ?? 0;
            // The stored view is cleared even when no original snapshot exists; then the tree
            // keeps its current layout until reopened.
            new VistasService().LimpiarVistaDefault(usuarioId, ClaveArbol(form, arbol, formularioOverride));
            if (OriginalLayoutsArbol.TryGetValue(arbol, out string? original) && !string.IsNullOrWhiteSpace(original))
            {
                arbol.OptionsLayout.AddNewColumns = true;
                arbol.OptionsLayout.RemoveOldColumns = false;
                using var ms = new MemoryStream(Encoding.UTF8.GetBytes(original));
                arbol.RestoreLayoutFromStream(ms);
            }
        }
        catch (Exception ex) { AppLogger.Debug($"[ConsultaVistasLayoutHelper] restablecer vista del árbol: {ex.Message}"); }
    }

    // ── Barra de acciones ──────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Deja la barra justo encima de la tabla en el orden de acoplamiento del contenedor; si no hay un
    /// control que llene el contenedor, la barra pasa al frente.
    /// </summary>
    public static void AcomodarBarraEncimaDeLaTabla(Control contenedor, Control barra, Control tabla)
    {
        Control? queLlena = ControlQueLlena(contenedor, tabla);
        if (queLlena is null)
        {
            barra.BringToFront();
            return;
        }
        int indice = contenedor.Controls.GetChildIndex(queLlena);
        // Docking is processed from the highest child index down, so placing the bar just above
        // the fill control docks it before the fill and above the table.
        contenedor.Controls.SetChildIndex(barra, indice + 1);
    }

    private static Control? ControlQueLlena(Control contenedor, Control tabla)
    {
        // Walks up from the table to find its ancestor directly inside the container.
        for (Control? actual = tabla; actual is not null; actual = actual.Parent)
        {
            if (actual.Parent == contenedor)
            {
                // If that ancestor does not fill, the search falls back to any fill child of the
                // container.
                if (actual.Dock != DockStyle.Fill) break;
                return actual;
            }
        }
        return contenedor.Controls.OfType<Control>().FirstOrDefault(c => c.Dock == DockStyle.Fill);
    }

    private static Control? BuscarPanelToolbarPropio(Form form)
    {
        foreach (Control control in form.Controls)
        {
            // The generic panel and strips shorter than 26 pixels are never taken as the form's
            // own toolbar.
            if (control.Name == "panelVistaGenerica" || control.Height < 26) continue;
            bool tieneBotones = control is PanelControl panel && panel.Controls.OfType<SimpleButton>().Any();
            if (tieneBotones || BandaDeAcciones(control) is not null)
            {
                // Only a top-docked panel, or an undocked one near the top edge, counts as a
                // toolbar.
                if ((control.Dock == DockStyle.None && control.Top <= 20) || control.Dock == DockStyle.Top)
                    return control;
            }
        }
        return null;
    }

    private static void AgregarBandaPropia(Form form, GridView gridView, VistasService vistasService, int usuarioId, string formulario, bool bajarMaqueta = false)
    {
        // Undocked controls are captured before the panel is added, so only the form's existing
        // fixed layout gets moved down.
        List<Control> fijos = bajarMaqueta
            ? form.Controls.OfType<Control>().Where(c => c.Dock == DockStyle.None).ToList()
            : new List<Control>();
        var panel = new PanelControl { Name = FallbackPanelName, Dock = DockStyle.Top, Height = 36 };
        FlowLayoutPanel banda = UiReflujo.Banda(Array.Empty<Control>());
        banda.Name = NombreBandaAcciones;
        UiReflujo.EnContenedor(panel, banda);
        form.Controls.Add(panel);
        // Placed after the panel is added, since the child index only exists once it is in the
        // collection.
        AcomodarBarraEncimaDeLaTabla(form, panel, gridView.GridControl);
        InsertarBotonesExportEnBanda(form, panel, banda, gridView, vistasService, usuarioId, formulario);
        if (fijos.Count > 0)
            BajarMaquetaFija(form, panel, fijos);
    }

    private static FlowLayoutPanel? BandaDeAcciones(Control panel)
    {
        if (panel is FlowLayoutPanel propia && propia.Name == NombreBandaAcciones)
            return propia;
        return RecorrerControles(panel).OfType<FlowLayoutPanel>().FirstOrDefault(f => f.Name == NombreBandaAcciones);
    }
}
