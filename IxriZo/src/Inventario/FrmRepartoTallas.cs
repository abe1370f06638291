using System.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;

namespace IxriZo.Inventario;

/// <summary>
/// Reparte la <b>existencia no clasificada</b> entre las tallas de su artículo.
///
/// <para>Responde a la pregunta «se movió mercancía sin decir de qué talla era, ¿a cuál la adjudico?».</para>
///
/// <para>Si no hay nada pendiente no es una falla, es el caso feliz y se dice.</para>
/// </summary>
public sealed partial class FrmRepartoTallas : XtraForm
{
    private DataTable _dtPend = new();
    private DataTable _dtTallas = new();
    private List<RepartoPendiente> _pendientes = new();

    public FrmRepartoTallas()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    // Se abre maximizada, pero en pantallas chicas el contenido puede no caber: se habilita el scroll
    // para que los botones del pie sigan alcanzables.
    private void ConfigurarUi()
    {
        UiReflujo.ScrollCuandoNoCabe(this, 200);
    }

    // ──────────────────────────────── ciclo de vida
    private void FrmRepartoTallas_Load(object sender, EventArgs e) => Inicializar();

    private void btnRefrescar_Click(object sender, EventArgs e) => CargarPendientes();

    private void btnAplicar_Click(object sender, EventArgs e) => Aplicar();

    private void Inicializar()
    {
        var estado = RepartoTallaService.SondearEsquema();
        if (!estado.Disponible)
        {
            SondaEsquema.Avisar(
                this,
                estado,
                "FrmRepartoTallas.Esquema",
                "Esta base todavía no tiene el módulo de tallas.\n\nEjecute Administración → Verificar / reparar tablas y vuelva a intentarlo.",
                "Módulo no disponible",
                MessageBoxIcon.Information);
            // The close is posted rather than called, so it runs after Load returns and the form
            // closes without loading anything.
            BeginInvoke(new Action(Close));
            return;
        }

        Reportes.GridViewHelper.ReforzarSeleccion(viewPend, CargarTallasDelSeleccionado);
        CargarPendientes();
    }

    // ──────────────────────────────── datos

    private void CargarPendientes()
    {
        LimpiarTallas();
        // Aplicar stays disabled until a row is chosen and a plan with something to apply has been
        // computed.
        btnAplicar.Enabled = false;

        try
        {
            var lista = RepartoTallaService.ListarPendientes();
            var dt = new DataTable();
            // The grid can be re-sorted or filtered, so a row handle is not a position in
            // _pendientes. This stored index is the only link from a grid row back to its
            // RepartoPendiente.
            dt.Columns.Add("Fila", typeof(int));        // índice en _pendientes; la columna se oculta
            dt.Columns.Add("Clave", typeof(string));
            dt.Columns.Add("Articulo", typeof(string));
            dt.Columns.Add("Almacen", typeof(string));
            dt.Columns.Add("SinTalla", typeof(decimal));
            for (var i = 0; i < lista.Count; i++)
            {
                var p = lista[i];
                dt.Rows.Add(i, p.Clave, p.Nombre, p.Almacen, p.Existencia);
            }

            lblPlan.Text = lista.Count == 0
                ? "No hay existencia sin clasificar: todo lo que hay de artículos con tallas ya está en su talla."
                : $"{lista.Count} renglón(es) por repartir. Elija uno.";

            // Both fields are replaced together so that the "Fila" index in the grid always points
            // into the same list that was used to build it.
            _pendientes = lista;         // se asigna recién cuando todo salió bien — ver catch
            _dtPend = dt;
            gridPend.DataSource = _dtPend;

            var fila = viewPend.Columns["Fila"];
            if (fila is not null)
            {
                fila.Visible = false;
            }

            Encabezar(viewPend, "Clave", "Clave", 100);
            Encabezar(viewPend, "Articulo", "Artículo", 220);
            Encabezar(viewPend, "Almacen", "Almacén", 130);
            Encabezar(viewPend, "SinTalla", "Sin talla", 100, "N4");
            Reportes.GridViewHelper.AplicarTodasMejoras(viewPend);
        }
        catch (Exception ex)
        {
            // Si la consulta falla se vacía todo y se da un folio para buscar el error en el log.
            _pendientes = new List<RepartoPendiente>();   // el aplicar lee este índice; dejarlo con filas viejas abriría el reparto del artículo equivocado
            _dtPend = new DataTable();
            gridPend.DataSource = null;
            LimpiarTallas();
            btnAplicar.Enabled = false;

            var folio = Diagnostico.ErroresUi.Mostrar(this, "FrmRepartoTallas.CargarPendientes",
                "No se pudo consultar la existencia sin clasificar.", ex);
            lblPlan.Text = $"No se pudo consultar la existencia sin clasificar (folio {folio}). " +
                           "Presione «Actualizar lista» para volver a intentarlo.";
        }
    }

    private RepartoPendiente? Seleccionado()
    {
        // A negative handle means no data row has focus, for example when the grid is empty.
        if (viewPend.FocusedRowHandle < 0)
        {
            return null;
        }

        var indice = viewPend.GetFocusedRowCellValue("Fila");
        if (indice is null || indice == DBNull.Value)
        {
            return null;
        }

        var i = Convert.ToInt32(indice);
        // The list may have been replaced since the row was focused, so an index outside its range
        // yields no selection instead of an exception.
        return i < 0 || i >= _pendientes.Count ? null : _pendientes[i];
    }

    /// <summary>
    /// Carga las tallas del renglón elegido, con su existencia, en un <c>DataTable</c> editable solo en «Repartir aquí».
    /// </summary>
    private void CargarTallasDelSeleccionado()
    {
        var sel = Seleccionado();
        if (sel is null)
        {
            return;
        }

        // The previous article's sizes are cleared before querying. That way a failure or early
        // return can never leave another article's sizes open for distribution.
        LimpiarTallas();
        btnAplicar.Enabled = false;

        try
        {
            var lista = SelectorTalla.ListarTallasConExistencia(sel.IdArticulo, sel.IdAlmacen);
            if (!lista.Columns.Contains("IdArticuloTalla"))
            {
                // Sin la columna de la talla no se pudo consultar; no se afirma que no haya tallas.
                lblPlan.Text = $"No se pudieron consultar las tallas de «{sel.Nombre}». " +
                               "Revise la conexión con el servidor y vuelva a elegir el renglón.";
                // The sizes grid is already empty and Aplicar is disabled, so nothing can be
                // applied until the row is chosen again.
                return;
            }

            var dt = new DataTable();
            dt.Columns.Add("IdArticuloTalla", typeof(int));
            dt.Columns.Add("Talla", typeof(string));
            dt.Columns.Add("Tiene", typeof(decimal));
            dt.Columns.Add("Reparte", typeof(decimal));
            foreach (DataRow f in lista.Rows)
            {
                dt.Rows.Add(
                    Convert.ToInt32(f["IdArticuloTalla"]),
                    f["Talla"]?.ToString() ?? "",
                    f["Existencia"] == DBNull.Value ? 0m : Convert.ToDecimal(f["Existencia"]),
                    0m);
            }

            _dtTallas = dt;
            gridTallas.DataSource = _dtTallas;

            var colId = viewTallas.Columns["IdArticuloTalla"];
            if (colId is not null)
            {
                colId.Visible = false;
            }

            Encabezar(viewTallas, "Talla", "Talla", 110);
            Encabezar(viewTallas, "Tiene", "Ya tiene", 110, "N4");
            Encabezar(viewTallas, "Reparte", "Repartir aquí", 130, "N4");

            foreach (GridColumn c in viewTallas.Columns)
            {
                // Only the quantity to distribute is editable; the id, size name and current stock
                // come from the database.
                c.OptionsColumn.AllowEdit = c.FieldName == "Reparte";
            }

            // This runs before the empty check below, so for an article with no sizes the
            // configuration message replaces whatever the plan wrote.
            RecalcularPlan();

            if (_dtTallas.Rows.Count == 0)
            {
                // El artículo maneja tallas pero no tiene ninguna activa: sin tallas no hay nada que repartir.
                btnAplicar.Enabled = false;
                lblPlan.Text = $"«{sel.Nombre}» está marcado como que maneja tallas pero no tiene ninguna talla activa configurada. " +
                               "Ábralo en Artículos → pestaña Tallas.";
            }
        }
        catch (Exception ex)
        {
            // Misma trampa que CargarPendientes: soltar la excepción la vuelve a disparar en FocusedRowChanged.
            LimpiarTallas();
            btnAplicar.Enabled = false;

            var folio = Diagnostico.ErroresUi.Mostrar(this, "FrmRepartoTallas.CargarTallas",
                $"No se pudieron consultar las tallas de «{sel.Nombre}».", ex,
                $"artículo {sel.IdArticulo}, almacén {sel.IdAlmacen}");
            lblPlan.Text = $"No se pudieron consultar las tallas de «{sel.Nombre}» (folio {folio}). Vuelva a elegir el renglón.";
        }
    }

    private List<RepartoTallaCaptura> Capturado()
    {
        var capturas = new List<RepartoTallaCaptura>();
        // With no sizes loaded there is nothing to capture, and the plan receives an empty list.
        if (_dtTallas.Rows.Count == 0)
        {
            return capturas;
        }

        foreach (DataRow f in _dtTallas.Rows)
        {
            // A cell the user cleared counts as zero pieces for that size.
            var reparte = f["Reparte"] == DBNull.Value ? 0m : Convert.ToDecimal(f["Reparte"]);
            capturas.Add(new RepartoTallaCaptura(Convert.ToInt32(f["IdArticuloTalla"]), f["Talla"]?.ToString() ?? "", reparte));
        }

        return capturas;
    }

    /// <summary>
    /// Descarta las tallas del renglón anterior y desliga la rejilla.
    /// </summary>
    private void LimpiarTallas()
    {
        _dtTallas = new DataTable();
        gridTallas.DataSource = null;
    }

    private void RecalcularPlan()
    {
        var sel = Seleccionado();
        if (sel is null)
        {
            btnAplicar.Enabled = false;
            return;
        }

        var resultado = RepartoTallaPlan.Planear(sel.Existencia, Capturado());
        // The button follows the plan, so it is enabled only when the current capture has
        // something to apply.
        btnAplicar.Enabled = resultado.HayAlgoQueAplicar;

        if (resultado.Rechazado || !resultado.HayAlgoQueAplicar)
        {
            lblPlan.Text = string.IsNullOrWhiteSpace(resultado.Motivo)
                ? $"Capture cuántas piezas van a cada talla (hay {sel.Existencia:N4} por repartir)."
                : resultado.Motivo;
            return;
        }

        var detalle = string.Join("   ·   ", resultado.Entradas.Select(e => $"{e.Talla}: {e.Cantidad:N4}"));
        var quedan = resultado.RemanenteEnArticulo > 0
            ? $"   —   quedarían {resultado.RemanenteEnArticulo:N4} SIN talla (invisibles para los reportes y sin poderse vender)"
            : "   —   no queda nada sin talla";
        lblPlan.Text = $"Se moverán {resultado.SalidaDeArticulo:N4} pieza(s) →  {detalle}{quedan}";
    }

    private void Aplicar()
    {
        var sel = Seleccionado();
        if (sel is null)
        {
            return;
        }

        // Permission is checked before the plan and the confirmation, so a user without it never
        // reaches the question.
        if (!Security.RoleGuard.RequirePermission(this, "FUNC_INV_AJUSTE", "Repartir por talla la existencia sin clasificar"))
        {
            return;
        }

        // The plan is rebuilt from the grid at click time instead of trusting the button state. If
        // it now has nothing to apply, only the summary label is refreshed.
        var plan = RepartoTallaPlan.Planear(sel.Existencia, Capturado());
        if (!plan.HayAlgoQueAplicar)
        {
            RecalcularPlan();
            return;
        }

        var detalle = string.Join("\n", plan.Entradas.Select(e => $"   • Talla {e.Talla}: {e.Cantidad:N4}"));
        var quedan = plan.RemanenteEnArticulo > 0
            ? $"\n\nAtención: quedarán {plan.RemanenteEnArticulo:N4} pieza(s) SIN talla. Mientras sigan ahí no " +
              "aparecen en los reportes por talla y no se pueden vender."
            : "";

        var pregunta = $"¿Repartir {plan.SalidaDeArticulo:N4} pieza(s) de «{sel.Clave} - {sel.Nombre}» en {sel.Almacen}?\n\n" +
                       $"{detalle}{quedan}\n\n" +
                       "Queda registrado en el kardex como ajuste, con su usuario.";
        if (XtraMessageBox.Show(this, pregunta, "Confirmar reparto",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        try
        {
            // The service receives the captured quantities, not the plan built here. When it
            // reports nothing to apply, the list is reloaded so the user sees the current stock.
            var resultado = RepartoTallaService.Aplicar(sel.IdArticulo, sel.Clave, sel.Nombre, sel.IdAlmacen, Capturado());
            if (!resultado.HayAlgoQueAplicar)
            {
                XtraMessageBox.Show(this,
                    string.IsNullOrWhiteSpace(resultado.Motivo)
                        ? "No se aplicó nada."
                        : resultado.Motivo + "\n\n(La existencia cambió desde que se abrió la lista.)",
                    "No se aplicó", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // The reload clears the sizes grid and disables Aplicar, which forces the user to
                // pick the row again against fresh data.
                CargarPendientes();
                return;
            }

            XtraMessageBox.Show(this,
                $"Se repartieron {resultado.SalidaDeArticulo:N4} pieza(s) en {resultado.Entradas.Count} talla(s)."
                + (resultado.RemanenteEnArticulo > 0 ? $"\n\nQuedan {resultado.RemanenteEnArticulo:N4} sin talla en este almacén." : ""),
                "Reparto aplicado", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // After a successful move the list is reloaded, so a fully distributed row drops out
            // and a partial one shows its new remainder.
            CargarPendientes();
        }
        catch (Exception ex)
        {
            // No reload here: the selection and the typed quantities stay as they were, so the
            // user can retry after reading the error.
            Diagnostico.ErroresUi.Mostrar(this, "FrmRepartoTallas.Aplicar",
                "No se pudo aplicar el reparto y NO se movió nada.", ex,
                $"artículo {sel.IdArticulo}, almacén {sel.IdAlmacen}, salida {plan.SalidaDeArticulo}");
        }
    }

    // ──────────────────────────────── grids

    private void viewPend_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
        => CargarTallasDelSeleccionado();

    private void viewTallas_CellValueChanged(object sender, CellValueChangedEventArgs e)
    {
        // The open editor is closed before replanning so that the summary is built from the
        // committed cell values.
        viewTallas.CloseEditor();
        RecalcularPlan();
    }

    private static void Encabezar(GridView view, string campo, string caption, int ancho, string formato = "")
    {
        var c = view.Columns[campo];
        // A column that does not exist is skipped without error.
        if (c is null)
        {
            return;
        }

        c.Caption = caption;
        c.Width = ancho;
        // An empty format leaves the column's default display untouched.
        if (formato.Length > 0)
        {
            c.DisplayFormat.FormatType = FormatType.Numeric;
            c.DisplayFormat.FormatString = formato;
        }
    }
}
