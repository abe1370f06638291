using System.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using IxriZo.Core.Impresion;
using IxriZo.Core.Reportes;
using IxriZo.Helpers;
using IxriZo.Reportes;

namespace IxriZo.Consultas.Documento;

/// <summary>
/// Los documentos que se encontraron con un folio, para elegir cuál consultar: el folio no
/// identifica a un documento por sí solo.
/// </summary>
public sealed partial class FrmElegirDocumento : XtraForm
{
    private readonly IReadOnlyList<DocumentoEncontrado> _documentos;

    /// <summary>El documento elegido, o null si se canceló: lo lee quien abrió la ventana.</summary>
    internal DocumentoEncontrado? Elegido { get; private set; }

    internal FrmElegirDocumento(IReadOnlyList<DocumentoEncontrado> documentos)
    {
        InitializeComponent();
        // A null list becomes an empty one. The grid then shows no rows, and Aceptar never picks
        // anything.
        _documentos = documentos ?? Array.Empty<DocumentoEncontrado>();
        ConfigurarUi();
    }

    public FrmElegirDocumento() : this(Array.Empty<DocumentoEncontrado>())
    {
    }

    private void ConfigurarUi()
    {
        // El catálogo es de solo lectura igual que una consulta.
        GridAccionesHelper.AplicarCopia(gvDocumentos);
        // Desplazamiento cuando el contenido no cabe en la ventana.
        UiReflujo.ScrollCuandoNoCabe(this, 180);
    }

    private void FrmElegirDocumento_Load(object? sender, EventArgs e)
    {
        // Every column holds preformatted text, so sorting by Fecha or Total in the grid is
        // alphabetical.
        var dt = new DataTable();
        dt.Columns.Add("Documento", typeof(string));
        dt.Columns.Add("Folio", typeof(string));
        dt.Columns.Add("Fecha", typeof(string));
        dt.Columns.Add("Tienda", typeof(string));
        // Lo que el documento importó, para distinguir documentos del mismo folio.
        dt.Columns.Add("Total", typeof(string));

        // Rows are added in the same order as _documentos, and Aceptar relies on that to map a row
        // back to its document.
        foreach (var d in _documentos)
            dt.Rows.Add(
                d.Tipo.Nombre,
                d.Folio,
                // Con la hora: varios documentos del mismo folio y el mismo día se distinguen por ella.
                d.Fecha is { } fecha ? FormatoFechaDocumento.FechaHoraSiLaTrae(fecha) : string.Empty,
                d.Tienda ?? string.Empty,
                d.Total is { } total ? PresentacionDocumento.Formatear(total, FormatoValor.Dinero, "Total") : string.Empty);

        gcDocumentos.DataSource = dt;
        // Columns only exist after PopulateColumns, so the Total lookup has to follow it.
        gvDocumentos.PopulateColumns();

        // A la derecha: el importe se lee como cantidad.
        var columnaTotal = gvDocumentos.Columns["Total"];
        if (columnaTotal is not null)
        {
            columnaTotal.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            columnaTotal.AppearanceCell.Options.UseTextOptions = true;
        }

        gvDocumentos.BestFitColumns();
    }

    private void gvDocumentos_DoubleClick(object? sender, EventArgs e) => Aceptar();

    private void btnElegir_Click(object? sender, EventArgs e) => Aceptar();

    private void Aceptar()
    {
        // The data-source index, not the visible row handle, stays correct after the user sorts or
        // filters. It is negative when no row has focus, and then the window stays open.
        var fila = gvDocumentos.GetFocusedDataSourceRowIndex();
        if (fila < 0 || fila >= _documentos.Count)
            return;
        Elegido = _documentos[fila];
        DialogResult = DialogResult.OK;
        Close();
    }
}
