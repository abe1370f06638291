using System;
using System.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Precios;

namespace IxriZo.Ventas;

/// <summary>
/// Búsqueda de artículos para el POS táctil: se escribe parte de la clave o del nombre, se toca
/// el artículo y se agrega al ticket con la cantidad marcada. Con carrito muestra las partidas
/// del ticket con sus botones de editar y quitar; con deshacer, regresa el ticket a como estaba
/// antes del último artículo agregado. Se abre como diálogo o incrustada junto al cobro
/// (<see cref="Incrustar"/>).
/// </summary>
public sealed class FrmBusquedaArticulosTouch : XtraForm
{
    private readonly bool _impuestosPrendidos;
    private readonly Action<string, decimal> _agregar;
    private readonly Action<DataRow>? _editar;
    private readonly Action<DataRow>? _eliminar;
    private readonly Func<object>? _tomarFoto;
    private readonly Func<object, string?>? _deshacerHasta;
    private object? _fotoAntesDelUltimo;

    private readonly TextEdit txtBuscar = new TextEdit();
    private readonly GridControl gridResultados = new GridControl();
    private readonly GridView gridViewResultados = new GridView();
    private readonly GridControl gridCarrito = new GridControl();
    private readonly GridView gridViewCarrito = new GridView();
    private readonly SimpleButton btnDeshacer = new SimpleButton();

    /// <summary>Pide la cantidad con el teclado numérico antes de agregar cada artículo.</summary>
    public bool PedirCantidad { get; set; }

    /// <summary>La caja cobra IVA (para el precio neto que se muestra).</summary>
    public bool UsarIva { get; set; } = true;

    /// <summary>La caja cobra IEPS (para el precio neto que se muestra).</summary>
    public bool UsarIeps { get; set; } = true;

    /// <param name="idAlmacen">Almacén de la caja (el alta de la partida lo resuelve el ticket).</param>
    /// <param name="impuestosPrendidos">El motor de la venta cobra los impuestos aparte.</param>
    /// <param name="agregar">Agrega al ticket la clave tocada con la cantidad marcada (0 = la del ticket).</param>
    /// <param name="carrito">Detalle del ticket, o null para buscar sin carrito.</param>
    /// <param name="editar">Edita la partida tocada del carrito.</param>
    /// <param name="eliminar">Quita la partida tocada del carrito.</param>
    /// <param name="nivelPrecio">Nivel de precio del cliente para las promociones (lo aplica el ticket).</param>
    /// <param name="tomarFoto">Foto del ticket antes de agregar, para poder deshacer.</param>
    /// <param name="deshacerHasta">Regresa el ticket a la foto; null si se deshizo, si no el motivo.</param>
    public FrmBusquedaArticulosTouch(int idAlmacen, bool impuestosPrendidos, Action<string, decimal> agregar,
        DataTable? carrito, Action<DataRow>? editar, Action<DataRow>? eliminar, int nivelPrecio,
        Func<object>? tomarFoto, Func<object, string?>? deshacerHasta)
    {
        _impuestosPrendidos = impuestosPrendidos;
        _agregar = agregar;
        _editar = editar;
        _eliminar = eliminar;
        _tomarFoto = tomarFoto;
        _deshacerHasta = deshacerHasta;

        Text = "Buscar artículo";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(900, 600);
        BackColor = TemaTouch.Fondo;
        Font = new Font(Font.FontFamily, 12f);

        var arriba = new TableLayoutPanel { Dock = DockStyle.Top, Height = 52, ColumnCount = 3, Padding = new Padding(6) };
        arriba.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        arriba.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        arriba.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        txtBuscar.Dock = DockStyle.Fill;
        txtBuscar.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { Buscar(); e.Handled = true; } };
        var btnBuscar = new SimpleButton { Text = "Buscar", Dock = DockStyle.Fill };
        btnBuscar.Click += (_, __) => Buscar();
        btnDeshacer.Text = "Deshacer";
        btnDeshacer.Dock = DockStyle.Fill;
        btnDeshacer.Enabled = false;
        btnDeshacer.Visible = tomarFoto != null && deshacerHasta != null;
        btnDeshacer.Click += (_, __) => Deshacer();
        arriba.Controls.Add(txtBuscar, 0, 0);
        arriba.Controls.Add(btnBuscar, 1, 0);
        arriba.Controls.Add(btnDeshacer, 2, 0);

        Armar(gridResultados, gridViewResultados);
        gridResultados.Dock = DockStyle.Fill;
        gridViewResultados.DoubleClick += (_, __) => AgregarEnfocado();

        Controls.Add(gridResultados);
        if (carrito != null)
        {
            var panelCarrito = new PanelControl { Dock = DockStyle.Right, Width = 360 };
            Armar(gridCarrito, gridViewCarrito);
            gridCarrito.Dock = DockStyle.Fill;
            gridCarrito.DataSource = carrito;
            var botones = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48 };
            var btnEditar = new SimpleButton { Text = "Editar", Width = 110, Height = 40, Visible = editar != null };
            var btnQuitar = new SimpleButton { Text = "Quitar", Width = 110, Height = 40, Visible = eliminar != null };
            btnEditar.Click += (_, __) => { if (gridViewCarrito.GetFocusedDataRow() is DataRow r) _editar?.Invoke(r); };
            btnQuitar.Click += (_, __) => { if (gridViewCarrito.GetFocusedDataRow() is DataRow r) _eliminar?.Invoke(r); };
            botones.Controls.Add(btnEditar);
            botones.Controls.Add(btnQuitar);
            panelCarrito.Controls.Add(gridCarrito);
            panelCarrito.Controls.Add(botones);
            Controls.Add(panelCarrito);
        }
        Controls.Add(arriba);
    }

    private static void Armar(GridControl grid, GridView vista)
    {
        grid.MainView = vista;
        grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { vista });
        vista.GridControl = grid;
        vista.OptionsBehavior.Editable = false;
        vista.OptionsView.ShowGroupPanel = false;
    }

    /// <summary>La deja lista para alojarse dentro de otro control (sin marco ni barra de título).</summary>
    public void Incrustar()
    {
        TopLevel = false;
        FormBorderStyle = FormBorderStyle.None;
        Dock = DockStyle.Fill;
    }

    private void Buscar()
    {
        string criterio = txtBuscar.Text.Trim();
        if (criterio.Length == 0) return;
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            string precio = PrecioVigenteSql.DeEstaCaja(cnn, "a");
            using var cmd = new SqlCommand($@"
SELECT TOP 200 a.IdArticulo, a.Clave, a.Nombre, {precio} AS PrecioLista
FROM dbo.Articulos a
WHERE ISNULL(a.Activo, 1) = 1 AND (a.Clave LIKE @q OR a.Nombre LIKE @q)
ORDER BY a.Nombre", cnn);
            cmd.Parameters.AddWithValue("@q", Core.Datos.TextoBusqueda.ParametroLikeContiene(criterio));
            var dt = new DataTable("Articulos");
            new SqlDataAdapter(cmd).Fill(dt);

            dt.Columns.Add("Precio", typeof(decimal));
            foreach (DataRow r in dt.Rows)
            {
                decimal lista = r["PrecioLista"] == DBNull.Value ? 0m : Convert.ToDecimal(r["PrecioLista"]);
                r["Precio"] = PrecioPiezaPos.Precio(Convert.ToInt32(r["IdArticulo"]), lista, _impuestosPrendidos, UsarIva, UsarIeps);
            }
            gridResultados.DataSource = dt;
            gridViewResultados.PopulateColumns();
            foreach (var oculta in new[] { "IdArticulo", "PrecioLista" })
                if (gridViewResultados.Columns[oculta] is { } col) col.Visible = false;
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmBusquedaArticulosTouch.Buscar", "No se pudieron buscar los artículos.", ex, criterio);
        }
    }

    private void AgregarEnfocado()
    {
        if (gridViewResultados.GetFocusedDataRow() is not DataRow fila) return;
        string clave = Convert.ToString(fila["Clave"]) ?? string.Empty;
        decimal cantidad = 0m;
        if (PedirCantidad)
        {
            using var teclado = new FrmTecladoNumerico(1m);
            if (teclado.ShowDialog(this) != DialogResult.OK || teclado.Valor <= 0m) return;
            cantidad = teclado.Valor;
        }

        // La foto se toma justo antes de agregar: «Deshacer» regresa a ella.
        if (_tomarFoto != null && _deshacerHasta != null)
        {
            _fotoAntesDelUltimo = _tomarFoto();
            btnDeshacer.Enabled = true;
        }
        _agregar(clave, cantidad);
    }

    private void Deshacer()
    {
        if (_fotoAntesDelUltimo == null || _deshacerHasta == null) return;
        string? motivo = _deshacerHasta(_fotoAntesDelUltimo);
        if (motivo != null)
        {
            XtraMessageBox.Show(this, motivo, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        _fotoAntesDelUltimo = null;
        btnDeshacer.Enabled = false;
    }
}
