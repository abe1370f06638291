/*
 * Attaches saved-layout handling to a query screen's main grid: the grid is registered in the
 * helper's shared tables, view buttons and menus are added to the form's BarManager or to a panel
 * band, F5 is wired, and the saved layout is applied the first time the grid has columns. The
 * layout shown is chosen between the user's personal one and the one for everyone, from a package
 * read once per form and key and cached until it is invalidated. The view selector and the "Vista"
 * submenu switch the window between its base view and its named views, reapplying the layout each
 * time. Deleting a named view needs a confirmation and a permission check, then clears the cache
 * and returns to the base view. Failures while attaching are only logged, while failures from user
 * actions are shown through ConAviso.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Vistas;
using IxriZo.Helpers;

namespace IxriZo.Consultas;

public static partial class ConsultaVistasLayoutHelper
{
    /// <summary>Pantalla con más de una rejilla propia: la vista del formulario se guarda sólo para
    /// el usuario y no se publica.</summary>
    public interface IRejillasPropias { }

    private const string RefreshButtonName = "barVistaHelper_Refresh";
    private const string SaveButtonName = "barVistaHelper_Guardar";
    private const string SelectorVistaName = "barVistaHelper_Selector";
    private const string ColumnasButtonName = "barVistaHelper_Columnas";
    private const string ResetViewButtonName = "barVistaHelper_Restablecer";
    private const string ExportExcelButtonName = "barVistaHelper_Excel";
    private const string PrintPreviewButtonName = "barVistaHelper_Preview";
    private const string EmailButtonName = "barVistaHelper_Email";
    private const string GraficaButtonName = "barVistaHelper_Grafica";
    private const string CounterItemName = "barVistaHelper_Registros";
    private const string FallbackPanelName = "pnlGuardarVistaHelper";
    private const string NombreBandaAcciones = "bandaVistaHelper";
    private const string PrefijoNombreOriginal = "Nombre original: ";
    private const long MsEntreRefrescos = 500;

    /// <summary>
    /// These fields are static, so every attached form shares this one form reference and this one
    /// tick value.
    /// </summary>
    private static Form? _ultimoRefrescado;
    private static long _ultimoRefrescoTick;

    /// <summary>
    /// Engancha a la pantalla de consulta los botones de vista (barra propia o banda), el menú de la
    /// rejilla, F5 y la vista guardada que le toca al usuario.
    /// </summary>
    public static void Attach(this Form? form, string? formularioOverride = null)
    {
        // Add returning false means the form is already attached, so a second call does nothing;
        // the form leaves the set only on FormClosed.
        if (form is null || !AttachedForms.Add(form)) return;
        GridView? gv = ResolveGridView(form);
        // A form without a grid stays in the set, so later calls on it also return here.
        if (gv is null) return;
        try
        {
            // With no current user, the layouts are read and saved under id 0.
            int usuarioId = Program.UsuarioActual?.IdUsuario ?? 0;
            var service = new VistasService();
            // When VistaActiva gives no key, the form's type name is used as the layout key.
            string formulario = VistaActiva.Clave(form, formularioOverride) ?? form.GetType().Name;
            // Removing first means a grid that was already registered is remapped to this form
            // instead of being added twice.
            Administradas.Remove(gv);
            Administradas.Add(gv, form);
            OcultarColumnasSecretas(gv);
            AdjuntarDisplayTextDeClaves(gv);

            BarManager? barManager = ResolveBarManager(form);
            // With a BarManager every tool goes on the bar; without one, the buttons go into a
            // band and a WinForms context menu takes the place of the popup menu.
            if (barManager is not null)
            {
                AddRefreshButton(form, barManager);
                AddSelectorVista(form, barManager, formularioOverride);
                AddColumnasButton(form, gv, barManager);
                AddSaveViewButton(form, gv, barManager, service, usuarioId, formulario);
                AddResetViewButton(form, gv, barManager, service, usuarioId, formulario);
                AddExportExcelButton(form, gv, barManager);
                AddPrintPreviewButton(form, gv, barManager);
                AddEmailButton(form, gv, barManager);
                AddGraficaButton(form, gv, barManager);
                AddCounterItem(gv, barManager);
                // This runs after all the buttons are added, so it sees the complete item list.
                MoverCerrarAlFinal(barManager);
                AddPopupMenu(gv, barManager, service, usuarioId, formulario);
                RejillasConBarra.Remove(gv);
                RejillasConBarra.Add(gv, form);
            }
            else
            {
                // An existing toolbar panel that has an action band receives the buttons;
                // otherwise a new band is added and the fixed controls are pushed down below it.
                Control? propio = BuscarPanelToolbarPropio(form);
                FlowLayoutPanel? banda = propio is null ? null : BandaDeAcciones(propio);
                if (propio is not null && banda is not null)
                    InsertarBotonesExportEnBanda(form, propio, banda, gv, service, usuarioId, formulario);
                else
                    AgregarBandaPropia(form, gv, service, usuarioId, formulario, bajarMaqueta: true);
                AddContextMenuFallback(gv, service, usuarioId, formulario);
            }
            CablearF5(form, gv);

            // La vista guardada se aplica la primera vez que la rejilla tiene columnas.
            bool aplicada = false;
            // Runs on every DataSourceChanged, but the flag limits the work to the first time the
            // grid has columns, once per Attach.
            void AlTenerColumnas()
            {
                if (aplicada || gv.Columns.Count == 0) return;
                aplicada = true;
                EnriquecerDataSourceConClaves(gv);
                // The layout is captured before any saved layout is restored, so OriginalLayouts
                // keeps the grid's own layout; CambiarDeVista falls back to it when no saved view
                // applies.
                if (!OriginalLayouts.ContainsKey(gv)) OriginalLayouts[gv] = LayoutParaGuardar(gv);
                // The key is read again here because the active view may have changed between
                // Attach and the arrival of the columns.
                string clave = VistaActiva.Clave(form, formularioOverride) ?? formulario;
                PaqueteVista paquete = PaqueteDe(form, clave, usuarioId, service);
                string? ganador = LayoutQueGana(paquete, clave);
                // hayVista is true only when a personal or shared layout won, and it decides how
                // key columns are shown.
                AplicarSobreRejilla(gv, ganador, ColumnasRejilla.ConPendientes(gv, paquete.EncabezadosDe(clave)), ganador is not null, true);
            }
            gv.DataSourceChanged += (_, _) => AlTenerColumnas();
            AlTenerColumnas();

            // Removes the entries keyed on this form and grid, so the form can be attached again
            // if it is reopened.
            form.FormClosed += (_, _) =>
            {
                AttachedForms.Remove(form);
                AttachedPopupMenu.Remove(gv);
                AttachedGridViewDisplayText.Remove(gv);
                OriginalLayouts.Remove(gv);
            };
        }
        catch (Exception ex) { AppLogger.Debug($"[ConsultaVistasLayoutHelper] attach {form.Name}: {ex.Message}"); }
    }

    /// <summary>¿La rejilla tiene su layout administrado por este helper?</summary>
    internal static bool Administra(object? rejilla) => rejilla is GridView gv && Administradas.TryGetValue(gv, out _);

    /// <summary>Aplica sobre la rejilla un layout guardado (si lo hay) y los encabezados de la vista;
    /// con <paramref name="preferencias"/> también oculta ids y columnas ilegibles cuando no hay vista.</summary>
    internal static void AplicarSobreRejilla(GridView gv, string? layout, IReadOnlyDictionary<string, string?>? encabezados,
        bool hayVista, bool preferencias)
    {
        // AddNewColumns keeps grid columns that the saved layout lacks, and RemoveOldColumns=false
        // keeps layout columns the data no longer has, so the restore works on an older layout.
        if (!string.IsNullOrWhiteSpace(layout))
        {
            gv.OptionsLayout.Columns.AddNewColumns = true;
            gv.OptionsLayout.Columns.RemoveOldColumns = false;
            using var ms = new MemoryStream(Encoding.UTF8.GetBytes(layout));
            gv.RestoreLayoutFromStream(ms);
        }
        // The preferences run after the restore, so hidden secret columns stay hidden even if the
        // saved layout shows them.
        if (preferencias)
        {
            OcultarColumnasSecretas(gv);
            AplicarPreferenciaClaves(gv, hayVista);
        }
        // Headers with a null value are dropped, and keys are compared ordinally; a null
        // dictionary passes null through.
        AplicarEncabezados(gv, encabezados?.Where(e => e.Value is not null)
            .ToDictionary(e => e.Key, e => e.Value!, StringComparer.Ordinal));
    }

    /// <summary>El paquete de vistas de la clave, leído una vez por ventana.</summary>
    private static PaqueteVista PaqueteDe(Form form, string clave, int usuarioId, VistasService vistasService)
    {
        // Each form has its own ordinal dictionary of packages by key. A read that fails returns
        // Vacio without caching it, so the next call tries again.
        var porClave = Paquetes.GetValue(form, _ => new Dictionary<string, PaqueteVista>(StringComparer.Ordinal));
        if (porClave.TryGetValue(clave, out var paquete)) return paquete;
        try { paquete = LectorPaqueteVistas(clave, usuarioId); }
        catch (Exception ex)
        {
            AppLogger.Debug($"[ConsultaVistasLayoutHelper] {clave}: paquete: {ex.Message}");
            return PaqueteVista.Vacio;
        }
        porClave[clave] = paquete;
        return paquete;
    }

    /// <summary>El layout que se muestra: el personal manda sobre el de todos; sin ninguno, null.</summary>
    private static string? LayoutQueGana(PaqueteVista paquete, string clave)
    {
        // A missing or whitespace layout counts as absent. For example, personal "" with a shared
        // layout present gives the shared one, and neither present gives null.
        paquete.Personales.TryGetValue(clave, out var personal);
        paquete.Todos.TryGetValue(clave, out var todos);
        return PrecedenciaVista.Elegir(!string.IsNullOrWhiteSpace(personal), !string.IsNullOrWhiteSpace(todos)) switch
        {
            PrecedenciaVista.OrigenLayout.Personal => personal,
            PrecedenciaVista.OrigenLayout.Todos => todos,
            _ => null,
        };
    }

    /// <summary>Olvida los paquetes leídos de la ventana para que la próxima lectura vea lo guardado.</summary>
    private static void InvalidarPaquetes(Form form)
    {
        // Drops both per-form caches, so the next PaqueteDe call reads from the store again.
        Paquetes.Remove(form);
        ColumnasRejilla.OlvidarPublicados(form);
    }

    /// <summary>La rejilla principal con la clave del formulario y cada otra rejilla de la ventana
    /// con su subclave.</summary>
    private static List<(GridView gv, string clave)> ClavesDeRejillas(Form form, string clave)
    {
        // The main grid keeps the plain key. Every other GridView, or the main view of each
        // GridControl, found in the form's fields gets a subkey built from its grid name. Grids
        // already in the list are skipped.
        var lista = new List<(GridView gv, string clave)>();
        GridView? principal = ResolveGridView(form);
        if (principal is not null) lista.Add((principal, clave));
        foreach (var campo in CamposDeLaVentana(form))
        {
            GridView? gv = campo.GetValue(form) switch
            {
                GridView v => v,
                GridControl g => g.MainView as GridView,
                _ => null,
            };
            if (gv is null || lista.Any(r => r.gv == gv)) continue;
            lista.Add((gv, ClaveVista.DeRejilla(clave, ColumnasRejilla.NombreDeRejilla(form, gv))));
        }
        return lista;
    }

    /// <summary>Baja los controles de posición fija lo que mide la banda, y los sigue al cambiar ésta.</summary>
    private static void BajarMaquetaFija(Form form, Control banda, List<Control> fijos)
    {
        // The offset is applied once now and again each time the band changes size.
        var sync = new BandaLayoutSync { form = form, banda = banda, fijos = fijos };
        sync.ApplyBandaOffset();
        banda.SizeChanged += sync.OnLayoutChanged;
    }

    /// <summary>El botón Buscar/Consultar de la ventana (o de su barra), o null.</summary>
    private static Action? BotonConsulta(Form form)
    {
        // Visible button controls are checked first and the first match wins. Only after that are
        // bar items checked, and their visibility is not checked. With no match the result is
        // null.
        foreach (Control c in RecorrerControles(form))
        {
            if (c is IButtonControl boton && c.Visible && EsBotonDeConsulta(c.Text, c.Name))
                return boton.PerformClick;
        }
        BarButtonItem? item = ResolveBarManager(form)?.Items.OfType<BarButtonItem>()
            .FirstOrDefault(i => EsBotonDeConsulta(i.Caption, i.Name));
        return item is null ? null : () => item.PerformClick();
    }

    /// <summary>Corre la acción; si falla, avisa con el texto dado.</summary>
    private static void ConAviso(IWin32Window? owner, string queFallo, Action accion)
    {
        // Any exception is caught and shown to the user instead of being thrown further.
        try { accion(); }
        catch (Exception ex) { AvisarFalla(owner, queFallo, ex); }
    }

    /// <summary>
    /// A VistaRechazadaException shows only its own message. Any other exception shows the given
    /// text, a blank line, the message, and the reference when there is one.
    /// </summary>
    private static string TextoFalla(string queFallo, Exception ex, string referencia)
        => ex is VistaRechazadaException
            ? ex.Message
            : queFallo + "\n\n" + ex.Message + (string.IsNullOrWhiteSpace(referencia) ? string.Empty : "\n\nReferencia: " + referencia);

    /// <summary>Confirmación de guardar para todos, con sus propios botones.</summary>
    private static XtraMessageBoxArgs ArgsGuardarParaTodos(Form form, string aviso)
    {
        // Default button index 1 makes Cancel the default. The button captions are replaced when
        // the box is showing.
        var args = new XtraMessageBoxArgs(form, aviso, "Guardar Vista",
            new[] { DialogResult.OK, DialogResult.Cancel }, null!, 1);
        args.Showing += (_, e) =>
        {
            if (e.Buttons.TryGetValue(DialogResult.OK, out var ok)) ok.Text = TextosVistas.BotonGuardarParaTodos;
            if (e.Buttons.TryGetValue(DialogResult.Cancel, out var cancelar)) cancelar.Text = TextosVistas.BotonCancelar;
        };
        return args;
    }

    // ── Selector de vista ────────────────────────────────────────────────

    /// <summary>Las vistas que se pueden elegir en la ventana (la de base, con id null) y la activa.</summary>
    private static (List<(int? Id, string Nombre)> vistas, int? idActivo) OpcionesDeVista(Form form, string formulario)
    {
        // The first entry is always the base view with id null, titled with the original title or
        // the form text. If the provider fails, only the base view is offered. The active id is
        // set only when the current key is a named view.
        string baseClave = ClaveVista.BaseDe(VistaActiva.ClaveOriginal(form, formulario) ?? formulario);
        var vistas = new List<(int? Id, string Nombre)> { (null, VistaActiva.TituloOriginal(form) ?? form.Text) };
        try { vistas.AddRange(ProveedorVistas(baseClave).Select(v => ((int?)v.Item1, v.Item2))); }
        catch (Exception ex) { AppLogger.Debug($"[ConsultaVistasLayoutHelper] vistas de {baseClave}: {ex.Message}"); }
        int? activo = ClaveVista.EsNombrada(VistaActiva.Clave(form, formulario) ?? formulario, out int id) ? id : null;
        return (vistas, activo);
    }

    /// <summary>Pasa la ventana a la vista elegida (null: la de base) y le aplica su layout.</summary>
    private static void CambiarDeVista(Form form, string formulario, int? idVista, string? nombre)
    {
        // RecordarTitulo runs before the form text changes, so the base title can be restored
        // later. If no saved view applies, the layout captured on first load is restored instead.
        string baseClave = ClaveVista.BaseDe(VistaActiva.ClaveOriginal(form, formulario) ?? formulario);
        VistaActiva.RecordarTitulo(form);
        VistaActiva.Registrar(form, idVista is int id ? ClaveVista.DeNombrada(baseClave, id) : baseClave);
        form.Text = idVista is null ? VistaActiva.TituloOriginal(form) ?? form.Text : nombre ?? form.Text;
        GridView? gv = ResolveGridView(form);
        if (gv is null) return;
        if (!AplicarVistaGuardada(form, gv) && OriginalLayouts.TryGetValue(gv, out var original) && !string.IsNullOrWhiteSpace(original))
        {
            using var ms = new MemoryStream(Encoding.UTF8.GetBytes(original));
            gv.RestoreLayoutFromStream(ms);
        }
    }

    /// <summary>Elimina (desactiva) la vista nombrada que se está viendo y regresa a la de base.</summary>
    private static void EliminarVistaActual(Form form, string formulario)
    {
        // Applies only to named views. It asks for confirmation and checks the permission before
        // deactivating the view, then invalidates the cache so the base view is read fresh.
        if (!ClaveVista.EsNombrada(VistaActiva.Clave(form, formulario) ?? formulario, out int id)) return;
        if (XtraMessageBox.Show(form, $"¿Eliminar la vista «{form.Text}» para todos los usuarios?", "Vista",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        if (!IxriZo.Security.RoleGuard.RequirePermissionEstricto(form, "FUNC_CFG_VISTAS", "Eliminar una vista para todos los usuarios"))
            return;
        ConAviso(form, "No fue posible eliminar la vista.", () =>
        {
            new VistasNombradasService().Desactivar(id, Program.UsuarioActual?.IdUsuario ?? 0, Program.IdCaja);
            InvalidarPaquetes(form);
            CambiarDeVista(form, formulario, null, null);
            (form.MdiParent as AccordionShellForm)?.RefrescarMenu();
        });
    }

    /// <summary>Combo de vistas sobre un RepositoryItemComboBox: se llena con las vistas de la ventana
    /// y al elegir una la ventana cambia a ella.</summary>
    private static void CablearSelector(RepositoryItemComboBox props, Func<object?> leer, Action<object?> fijar,
        Form form, string? formularioOverride)
    {
        // While llenando is true, EditValueChanged is ignored, so filling the list does not switch
        // views. When no option matches the active id, FirstOrDefault yields a default tuple and
        // the value is set to null. The choice is looked up by name, so with duplicate names the
        // first match is used. The list is filled on Shown and again whenever the active view
        // changes.
        string formulario = VistaActiva.ClaveOriginal(form, formularioOverride) ?? form.GetType().Name;
        props.TextEditStyle = TextEditStyles.DisableTextEditor;
        List<(int? Id, string Nombre)> vistas = new();
        bool llenando = false;
        void Llenar()
        {
            llenando = true;
            try
            {
                var (opciones, activo) = OpcionesDeVista(form, formulario);
                vistas = opciones;
                props.Items.Clear();
                foreach (var v in vistas) props.Items.Add(v.Nombre);
                fijar(vistas.FirstOrDefault(v => v.Id == activo).Nombre);
            }
            finally { llenando = false; }
        }
        props.EditValueChanged += (s, _) =>
        {
            if (llenando) return;
            string? elegido = (s as BaseEdit)?.EditValue as string ?? leer() as string;
            int i = vistas.FindIndex(v => v.Nombre == elegido);
            if (i >= 0) ConAviso(form, "No fue posible cambiar de vista.", () => CambiarDeVista(form, formulario, vistas[i].Id, vistas[i].Nombre));
        };
        form.Shown += (_, _) => Llenar();
        VistaActiva.AlCambiar(form, _ => Llenar());
    }

    /// <summary>Submenú «Vista» del menú contextual: cambiar de vista y eliminar la activa.</summary>
    private static ToolStripMenuItem SubmenuVista(Form form, string formulario)
    {
        // A menu item without items opens no drop-down, so this placeholder is what lets
        // DropDownOpening fire. The items are rebuilt on every opening.
        var sub = new ToolStripMenuItem("Vista");
        sub.DropDownItems.Add(new ToolStripMenuItem("…"));
        sub.DropDownOpening += (_, _) =>
        {
            sub.DropDownItems.Clear();
            var (vistas, activo) = OpcionesDeVista(form, formulario);
            foreach (var (id, nombre) in vistas)
            {
                // The base view (id null) is checked when no named view is active. Each click
                // handler captures its own id and name from that iteration.
                var opcion = new ToolStripMenuItem(nombre) { Checked = id == activo };
                opcion.Click += (_, _) => ConAviso(form, "No fue posible cambiar de vista.", () => CambiarDeVista(form, formulario, id, nombre));
                sub.DropDownItems.Add(opcion);
            }
            // "Eliminar" is offered only while a named view is active.
            if (activo.HasValue)
            {
                sub.DropDownItems.Add(new ToolStripSeparator());
                var eliminar = new ToolStripMenuItem("Eliminar esta vista");
                eliminar.Click += (_, _) => EliminarVistaActual(form, formulario);
                sub.DropDownItems.Add(eliminar);
            }
        };
        return sub;
    }
}
