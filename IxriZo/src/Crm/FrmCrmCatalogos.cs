using System;
using IxriZo.Consultas;
using IxriZo.Reportes;
using DevExpress.XtraEditors;

namespace IxriZo.Crm;

/// <summary>
/// Los catálogos editables del embudo: las etapas y todo lo demás.
///
/// Son seis catálogos metidos en una sola forma, distintos pero con el mismo mecanismo: se elige cuál en la
/// lista de la izquierda y su tabla aparece a la derecha, con agregar y editar.
/// </summary>
public sealed partial class FrmCrmCatalogos : XtraForm
{
    /// <summary>
    /// Each position here matches the same position in lstCatalogos, because the load fills the
    /// list in this order; reordering one without the other opens the wrong catalogue.
    /// </summary>
    static readonly CatalogoCrm[] Orden =
        [CatalogoCrm.Etapas, CatalogoCrm.Origenes, CatalogoCrm.Giros, CatalogoCrm.MotivosPerdida, CatalogoCrm.TiposInteraccion, CatalogoCrm.Canales];

    /// <summary>
    /// Stays false while the load sets the first selection, so that selection does not query twice.
    /// </summary>
    bool _listo;

    public FrmCrmCatalogos()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    void ConfigurarUi()
    {
        ConsultaVistasLayoutHelper.Attach(this);
        CrmUi.Ayuda(lblAyuda);
        gridView1.OptionsView.ShowIndicator = false;
        GridDobleClic.Propio(gridView1);
    }

    CatalogoCrm? Actual
    {
        get
        {
            var i = lstCatalogos.SelectedIndex;
            // No selection (-1) or an index past the array gives null, and Consultar and Editar
            // then do nothing.
            return i < 0 || i >= Orden.Length ? null : Orden[i];
        }
    }

    void FrmCrmCatalogos_Load(object sender, EventArgs e)
    {
        // Item3 is the title, the same one Editar hands to the editor.
        foreach (var c in Orden) lstCatalogos.Items.Add(CrmService.DatosCatalogo(c).Item3);
        lstCatalogos.SelectedIndex = 0;
        _listo = true;
        Consultar();
    }

    void lstCatalogos_SelectedIndexChanged(object sender, EventArgs e)
    {
        // La selección inicial la fija la carga, que consulta ella misma al terminar.
        if (_listo) Consultar();
    }

    void Consultar()
    {
        if (Actual is not { } c) return;

        // El recordatorio de cómo funciona cada catálogo, porque no es el mismo de uno a otro.
        lblAyuda.Text = c == CatalogoCrm.Etapas
            ? "Las etapas por las que pasa una venta. Una sola puede ser «ganada», una sola «perdida» y una sola "
              + "«avanza al cotizar» (a la que pasa sola la oportunidad cuando se le hace su cotización). Las etapas "
              + "abiertas se enseñan en el orden capturado."
            : "Una fila que ya se usó no se borra: se desactiva, y deja de ofrecerse sin que el histórico pierda su nombre.";

        CrmUi.Intentar(this, "Catálogos del embudo", () =>
        {
            var tabla = CrmService.ListarCatalogo(c);
            gridControl1.DataSource = tabla;
            GridViewHelper.AplicarPresentacionColumnas(gridView1);
            // el id no se enseña, pero se queda en la primera columna, donde el doble clic lo encuentra.
            if (gridView1.Columns.Count > 0) gridView1.Columns[0].Visible = false;
            gridView1.BestFitColumns();
        });
    }

    int? IdSeleccionado()
    {
        if (gridView1.GetFocusedDataRow() is not { } row || row.Table.Columns.Count == 0) return null;
        var id = row[0];
        // Only an int in the first column counts as an id; any other type gives null and Editar is
        // not called.
        return id is int i ? i : null;
    }

    void Editar(int? id)
    {
        if (Actual is not { } c) return;
        var (tabla, _, titulo) = CrmService.DatosCatalogo(c);
        using var editor = new FrmCrmCatalogoEditor(tabla, titulo, id);
        editor.ShowDialog(this);
        // Reloads whether the dialog saved or was cancelled.
        Consultar();
    }

    void barBtnNuevo_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e) => Editar(null);

    void barBtnEditar_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
    {
        if (IdSeleccionado() is { } id) Editar(id);
    }

    void gridView1_DoubleClick(object sender, EventArgs e)
    {
        if (IdSeleccionado() is { } id) Editar(id);
    }

    void barBtnActualizar_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e) => Consultar();

    void barBtnCerrar_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e) => Close();
}
