/*
 * Keeps the fixed controls of a query form lined up under an action band whose height can change,
 * and builds that band's buttons and a saved-filter editor list. BandaLayoutSync listens for
 * layout changes and moves the undocked fixed controls by the growth or shrinkage of the band. It
 * defers the move through BeginInvoke so that a burst of events is handled in one pass.
 * ViewToolbarActions binds each toolbar button to a routine of the enclosing partial class.
 * FixedFilterEditor keeps a list box and a FiltroFijo list in step by position.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using IxriZo.Helpers;

namespace IxriZo.Consultas;

/// <summary>
/// Helper base para pantallas de Consulta con vistas por usuario.
/// </summary>
public static partial class ConsultaVistasLayoutHelper
{
    /// <summary>Contrato mínimo: el formulario sabe re-ejecutar su consulta con la misma clave.</summary>
    public interface IVistaRefrescable { void RefrescarVista(); }

    // ─── Banda y controles fijos ─────────────────────────────────────────

    private sealed class BandaLayoutSync
    {
        public Form form = null!;
        public Control banda = null!;
        /// <summary>
        /// Band height the fixed controls already reflect, so only the difference from the current
        /// height still has to be applied.
        /// </summary>
        public int aplicado;
        public List<Control> fijos = null!;
        /// <summary>
        /// Set while a deferred pass is queued, so further layout events are dropped until that
        /// pass runs.
        /// </summary>
        public bool pendiente;
        public Action? pendingRefresh;

        internal void ApplyBandaOffset()
        {
            if (form.IsDisposed) return;
            int delta = banda.Height - aplicado;
            if (delta == 0) return;
            // Stored before moving anything, so a layout event raised by the moves sees a delta of
            // 0. Example: a band that grows from 30 to 54 gives a delta of 24.
            aplicado = banda.Height;
            form.SuspendLayout();
            try
            {
                foreach (Control c in fijos)
                {
                    // Docked controls are placed by their container, so only undocked ones are
                    // shifted.
                    if (c.IsDisposed || c.Dock != DockStyle.None) continue;
                    bool arriba = (c.Anchor & AnchorStyles.Top) != 0;
                    bool abajo = (c.Anchor & AnchorStyles.Bottom) != 0;
                    // Controls anchored to both top and bottom keep their bottom edge, and their
                    // height shrinks by the delta with a floor of 1. For example, top 40 and
                    // height 100 with delta 24 gives top 64 and height 76. Controls anchored only
                    // to the bottom stay put, and every other control just moves down.
                    if (arriba && abajo)
                        c.SetBounds(c.Left, c.Top + delta, c.Width, Math.Max(1, c.Height - delta));
                    else if (!abajo)
                        c.Top += delta;
                }
            }
            finally
            {
                form.ResumeLayout();
            }
        }

        internal void OnLayoutChanged(object? sender, EventArgs e)
        {
            if (pendiente || form.IsDisposed) return;
            // BeginInvoke needs a window handle, so before the handle exists the offset is applied
            // at once.
            if (!form.IsHandleCreated) { ApplyBandaOffset(); return; }
            pendiente = true;
            // The delegate is created once and reused for every later deferral.
            form.BeginInvoke(pendingRefresh ??= RunDeferredRefresh);
        }

        internal void RunDeferredRefresh()
        {
            // Cleared before applying, so a change during the pass can queue another pass.
            pendiente = false;
            ApplyBandaOffset();
        }
    }

    // ─── Barra de acciones ───────────────────────────────────────────────

    private sealed class ViewToolbarActions
    {
        public FlowLayoutPanel banda = null!;
        public Form form = null!;
        public GridView gridView = null!;
        public VistasService vistasService = null!;
        public int usuarioId;
        public string formulario = null!;
        public LabelControl lblRegistros = null!;

        internal void AddButton(string nombre, string texto, Action click)
        {
            var b = new SimpleButton { Name = nombre, Text = texto, Size = new Size(110, 22) };
            b.Click += (_, _) => click();
            // The button has a fixed width of 110 and goes into the flow panel, so the order of
            // calls sets the order of the buttons.
            banda.Controls.Add(UiReflujo.CampoSuelto(b, 110, 26));
        }

        internal void RefreshWithWarning() => RefrescarConAviso(form);

        internal void OpenColumnChooser() => IxriZo.Helpers.ColumnasRejilla.Abrir(gridView, form);

        internal void ExportExcel() => ExportarExcel(form, gridView);

        internal void PreviewView() => MostrarVistaPrevia(form, gridView);

        internal void SaveUserView()
        {
            try
            {
                GuardarVistaUsuario(gridView, vistasService, usuarioId, formulario);
            }
            catch (Exception ex)
            {
                // A failed save is reported to the user and not allowed to escape the click
                // handler.
                AvisarFalla(null, "No fue posible guardar la vista.", ex);
            }
        }

        internal void SetRecordCount(string texto) => lblRegistros.Text = texto;
    }

    // ─── Filtros Guardados ───────────────────────────────────────────────

    private sealed class FixedFilterEditor
    {
        public ListBoxControl filterListBox = null!;
        public List<FiltroFijo> lista = null!;
        public XtraForm filterDialog = null!;
        public IReadOnlyList<string> columnas = null!;
        internal void RefreshFilterList()
        {
            filterListBox.Items.Clear();
            // Items are added in the same order as lista, and RemoveSelectedFilter depends on that
            // to map the list-box index to the list.
            foreach (FiltroFijo f in lista) filterListBox.Items.Add(DescribirFiltro(f));
        }
        internal void AddFilter(object sender, EventArgs e)
        {
            FiltroFijo? f = ConsultaVistasLayoutHelper.CapturarFiltroFijo(filterDialog, columnas);
            // A null result leaves both the list and the list box unchanged.
            if (f != null) { lista.Add(f); RefreshFilterList(); }
        }
        internal void RemoveSelectedFilter(object sender, EventArgs e)
        {
            int i = filterListBox.SelectedIndex;
            // The bounds check covers the case with no selection, where the index is -1.
            if (i >= 0 && i < lista.Count) { lista.RemoveAt(i); RefreshFilterList(); }
        }
    }
}
