/*
 * Read-only dialog that lists a finished product's recipe versions in the upper grid and shows the
 * focused version's detail rows in the lower grid. On Load, CargarVersiones binds the version list
 * from RecetasProduccionService. CargarVersiones and every focus change then call MostrarVersion,
 * which reads the focused row's IdReceta, Versión, Guardó and Cambios columns, writes a summary to
 * lblCambios and binds that version's detail. The only state shared between them is _idArticuloPT,
 * fixed in the constructor. lblCambios also serves as the status line for the empty, error and
 * no-log cases.
 */
using System;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Diagnostico;

namespace IxriZo.Produccion;

/// <summary>
/// Muestra cómo fue cambiando la receta de un producto.
/// <para>
/// Cada vez que la receta se guarda con cambios nace una versión nueva. Esta pantalla lee
/// esas versiones y deja consultar cuáles insumos llevaba cada una y con qué cantidades.
/// </para>
/// <para>
/// Solo consulta; aquí no se abre ninguna edición.
/// </para>
/// </summary>
public sealed partial class FrmVersionesReceta : XtraForm
{
    private const string Titulo = "Versiones de la receta";

    private readonly int _idArticuloPT;

    public FrmVersionesReceta(int idArticuloPT, string producto)
    {
        InitializeComponent();
        _idArticuloPT = idArticuloPT;
        // Set after InitializeComponent so the product name is appended to the designer's plain
        // title.
        Text = Titulo + " — " + producto;
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        Formato(colFechaAlta, DevExpress.Utils.FormatType.DateTime, "dd/MM/yyyy HH:mm");
        Formato(colRendimiento, DevExpress.Utils.FormatType.Numeric, "#,##0.###");
        Formato(colRenglones, DevExpress.Utils.FormatType.Numeric, "#,##0");
        Formato(colOrdenes, DevExpress.Utils.FormatType.Numeric, "#,##0");
        Formato(colCantidad, DevExpress.Utils.FormatType.Numeric, "#,##0.###");
        // The quoted ' %' is a literal suffix, so 12.5 displays as "12.50 %" and is not multiplied
        // by 100 as an unquoted percent sign would be.
        Formato(colMerma, DevExpress.Utils.FormatType.Numeric, "#,##0.00' %'");
        lblCambios.Text = "Elija una versión.";
    }

    private static void Formato(DevExpress.XtraGrid.Columns.GridColumn col, DevExpress.Utils.FormatType tipo, string formato)
    {
        col.DisplayFormat.FormatType = tipo;
        col.DisplayFormat.FormatString = formato;
    }

    private void FrmVersionesReceta_Load(object? sender, EventArgs e)
    {
        CargarVersiones();
    }

    private void viewVersiones_FocusedRowChanged(object? sender, FocusedRowChangedEventArgs e)
    {
        MostrarVersion();
    }

    private void CargarVersiones()
    {
        try
        {
            var dt = RecetasProduccionService.ListarVersiones(_idArticuloPT);
            gridVersiones.DataSource = dt;

            // With no versions nothing can be focused, so the detail is cleared and the label
            // explains why, instead of calling MostrarVersion.
            if (dt.Rows.Count == 0)
            {
                lblCambios.Text = "Este producto todavía no tiene receta guardada.";
                gridDetalle.DataSource = null;
                return;
            }
            // Fills the detail for whichever row the grid focused after binding, without waiting
            // for a focus-change event.
            MostrarVersion();
        }
        catch (Exception ex)
        {
            // Both grids are cleared so no stale data stays on screen, and the folio returned by
            // ErroresUi goes into the label so the user can quote it.
            gridVersiones.DataSource = null;
            gridDetalle.DataSource = null;
            string folio = ErroresUi.Mostrar(this, nameof(FrmVersionesReceta) + "." + nameof(CargarVersiones),
                "No se pudieron leer las versiones de la receta.", ex,
                "IdArticuloPT=" + _idArticuloPT);
            lblCambios.Text = "No se pudieron leer las versiones (folio " + folio
                + "). Cierre y vuelva a abrir la ventana.";
        }
    }

    private void MostrarVersion()
    {
        var foco = viewVersiones.GetFocusedDataRow();
        // No focused row, for example after a null or empty source, leaves the detail empty.
        if (foco == null)
        {
            gridDetalle.DataSource = null;
            return;
        }

        // IdReceta must hold a numeric value, because this conversion runs before the try block
        // below.
        int idReceta = Convert.ToInt32(foco["IdReceta"]);
        // A DBNull cell turns into an empty string here, so blank columns reach the text checks
        // below as "".
        string version = foco["Versión"]?.ToString() ?? "";
        string guardo = foco["Guardó"]?.ToString() ?? "";
        string cambios = foco["Cambios"]?.ToString() ?? "";

        lblCambios.Text = !string.IsNullOrWhiteSpace(cambios)
            ? "Versión " + version + ", guardada por " + (string.IsNullOrWhiteSpace(guardo) ? "(sin usuario)" : guardo) + ". " + cambios
            : "Versión " + version + ": la bitácora no dice qué cambió (se guardó antes de octubre de 2026, cuando editar la receta no dejaba renglón).";

        try
        {
            gridDetalle.DataSource = RecetasProduccionService.DetalleVersion(idReceta);
        }
        catch (Exception ex)
        {
            gridDetalle.DataSource = null;
            string folio = ErroresUi.Mostrar(this, nameof(FrmVersionesReceta) + "." + nameof(MostrarVersion),
                "No se pudo leer el detalle de la versión.", ex, "IdReceta=" + idReceta);
            // Appends to the version summary rather than replacing it, so the change text stays
            // visible.
            lblCambios.Text += "   No se pudo leer su detalle (folio " + folio + ").";
        }
    }
}
