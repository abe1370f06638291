using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using IxriZo.Diagnostico;

namespace IxriZo.Cajas;

/// <summary>
/// Dónde se ofrece una forma de pago, tienda por tienda.
///   Sin ninguna tienda marcada: se ofrece en todas, que es como está hoy.
///   Con tiendas marcadas: solo en esas.
/// </summary>
public sealed class FrmTiendasFormaPago : XtraForm
{
    /// <summary>
    /// Fixed for the window's lifetime; every read and the save filter on this id.
    /// </summary>
    private readonly int _idFormaPago;

    private GridColumn _colCajas;
    private bool _cargada;
    private System.ComponentModel.IContainer components = null; private DevExpress.XtraGrid.GridControl _grid;
    private GridView _view;
    private DataTable _dt;
    private LabelControl _lblAviso;
    private PanelControl pie;
    private SimpleButton btnGuardar;
    private SimpleButton btnCancelar;

    public FrmTiendasFormaPago(int idFormaPago)
    {
        InitializeComponent();
        _idFormaPago = idFormaPago;

        ConfigurarUi();

        btnGuardar.Click += (_, _) => Guardar();
        btnCancelar.Click += (_, _) => Close();
        Load += (_, _) => Cargar();
    }

    private void ConfigurarUi()
    {
        // Without this the grid would build its own columns from the table and show IdTienda,
        // which is never meant to be seen or edited.
        _view.OptionsBehavior.AutoPopulateColumns = false;
        _view.Columns.Clear();
        _view.Columns.Add(new GridColumn
        {
            FieldName = "Tienda", Caption = "Tienda", Visible = true, VisibleIndex = 0, Width = 320
        });
        _view.Columns["Tienda"].OptionsColumn.AllowEdit = false;
        _view.Columns["Tienda"].OptionsColumn.AllowFocus = false;

        _view.Columns.Add(new GridColumn
        {
            FieldName = "Ofrece", Caption = "Se ofrece", Visible = true, VisibleIndex = 1, Width = 90
        });

        // Cajas del catálogo de formas de pago a las que esta forma está
        // acotada en cada tienda.
        _dt.Columns.Add("Cajas", typeof(string));
        _colCajas = new GridColumn
        {
            FieldName = "Cajas", Caption = "Cajas", Visible = false, Width = 220
        };
        _colCajas.OptionsColumn.AllowEdit = false;
        _colCajas.OptionsColumn.AllowFocus = false;
        _view.Columns.Add(_colCajas);

        _view.OptionsView.ShowIndicator = false;
    }

    private void Cargar()
    {
        // Reset first so a failed reload also blocks Guardar, not only the first load.
        _cargada = false;
        try
        {
            bool local = FormasPagoTiendaRepo.EnModoLocal();

            HashSet<int> marcadas;
            List<(int Id, string Nombre)> tiendas;
            Dictionary<int, List<CajaDelCatalogo>> cajasPorTienda;
            using (SqlConnection con = FormasPagoTiendaRepo.AbrirConexion())
            {
                // The null is passed as the transaction: these are plain reads on the open
                // connection.
                marcadas = FormasPagoTiendaRepo.Leer(con, null)
                    .Where(p => p.idFormaPago == _idFormaPago)
                    .Select(p => p.idTienda)
                    .ToHashSet();
                tiendas = FormasPagoTiendaRepo.LeerTiendas(con, null);
                cajasPorTienda = FormasPagoTiendaRepo.CajasDeForma(con, null, _idFormaPago);
            }

            // Cleared before refilling so calling Cargar again does not duplicate stores.
            _dt.Rows.Clear();
            bool hayAcotaciones = false;
            foreach ((int Id, string Nombre) t in tiendas)
            {
                // Qué cajas acota esta forma en ESTA tienda. Para avisar: si
                // alguien marca la tienda aquí, acota toda su facturación y
                // no solo esas cajas.
                string cajasTiendas = (marcadas.Count == 0 || marcadas.Contains(t.Id))
                    && cajasPorTienda.TryGetValue(t.Id, out var cs)
                    ? "solo en " + string.Join(", ", cs.Select(c => c.Activa
                        ? c.Nombre
                        : c.Nombre + " (inactiva)"))
                    : string.Empty;

                // One store with a non-empty text is enough to show the Cajas column.
                hayAcotaciones |= cajasTiendas.Length > 0;
                // Values are positional and must follow the column order: IdTienda, Tienda, Ofrece
                // from InitializeComponent, then Cajas added in ConfigurarUi.
                _dt.Rows.Add(t.Id, t.Nombre, marcadas.Contains(t.Id), cajasTiendas);
            }

            // La columna solo aparece si hace falta: las tiendas sin ninguna
            // acotación por caja no ganan una columna que no dice nada.
            _colCajas.Visible = hayAcotaciones;
            // Re-state the whole order once Cajas becomes visible, so it always lands third after
            // Tienda and Ofrece.
            if (hayAcotaciones)
            {
                if (_view.Columns["Tienda"] is GridColumn colTienda) colTienda.VisibleIndex = 0;
                if (_view.Columns["Ofrece"] is GridColumn colOfrece) colOfrece.VisibleIndex = 1;
                _colCajas.VisibleIndex = 2;
            }
            // Set only after the table is fully filled. An exception above leaves it false and
            // Guardar does nothing.
            _cargada = true;

            if (local)
            {
                // Sin conexión, el botón Guardar se desactiva y un aviso lo
                // explica.
                (Color fondo, Color texto) = IxriZo.Helpers.ColorSemantico.Suave(IxriZo.Helpers.ColorSemantico.Alerta);
                _lblAviso.Appearance.BackColor = fondo;
                _lblAviso.Appearance.ForeColor = texto;
                _lblAviso.Appearance.Options.UseBackColor = true;
                _lblAviso.Appearance.Options.UseForeColor = true;
                _lblAviso.Text = "La tienda está trabajando sin conexión con la nube: esta ventana se abre en consulta. "
                    + "Dónde se ofrece cada forma de pago se captura cuando la conexión se restablece, para que llegue a todas las cajas.";
                // Read-only and no Guardar, but the loaded data stays visible.
                _view.OptionsBehavior.Editable = false;
                btnGuardar.Enabled = false;
            }
        }
        catch (Exception ex)
        {
            btnGuardar.Enabled = false;   // sin datos de los que partir, Guardar borraría en vez de guardar
            ErroresUi.Mostrar(this, nameof(FrmTiendasFormaPago) + "." + nameof(Cargar),
                "No se pudo leer en qué tiendas se ofrece esta forma de pago. Sigue ofreciéndose donde estaba.", ex);
        }
    }

    private void Guardar()
    {
        // Without loaded rows the list of ticked stores would be empty, and that would be saved as
        // "offered in every store".
        if (!_cargada) return;

        // El botón se desactiva sin conexión, pero esto se queda por si algo
        // lo reactiva: aquí no debe escribirse nada.
        if (FormasPagoTiendaRepo.EnModoLocal())
        {
            FrmFormasPagoDeTienda.Preguntar(this,
                "No se guardó: la tienda se quedó sin conexión con la nube. Lo capturado no llegaría a las demás cajas.\n\n"
              + "Vuelva a intentarlo cuando la conexión se restablezca.",
                "Tiendas", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _view.CloseEditor();   // que lo último editado se lea de verdad
        _view.UpdateCurrentRow();

        var marcadas = new List<int>();
        foreach (DataRow row in _dt.Rows)
        {
            // A new or unset cell can hold DBNull, which Convert.ToBoolean would reject, so it
            // counts as not ticked.
            if (row["Ofrece"] != DBNull.Value && Convert.ToBoolean(row["Ofrece"]))
                marcadas.Add(Convert.ToInt32(row["IdTienda"]));
        }

        // Marcar todas es lo mismo que no marcar ninguna. Si las marcaban
        // todas, mejor no crear filas: una tienda futura quedaría fuera sin
        // que nadie se entere.
        if (marcadas.Count == _dt.Rows.Count && _dt.Rows.Count > 0)
        {
            if (FrmFormasPagoDeTienda.Preguntar(this,
                    "Están marcadas todas las tiendas, que es lo mismo que no acotar nada.\n\n"
                  + "Se va a guardar como «se ofrece en todas», de modo que una tienda nueva también la tenga. ¿Continuar?",
                    "Tiendas", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            // An empty list means offered in every store, including ones added later.
            marcadas.Clear();
        }

        try
        {
            // Close runs only if the save does not throw. On error the window stays open with the
            // ticks as they were.
            FormasPagoTiendaRepo.Guardar(_idFormaPago, marcadas);
            // Runs only after a successful save.
            FormasPagoFlags.Invalidar();
            Close();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, nameof(FrmTiendasFormaPago) + "." + nameof(Guardar),
                "No se pudo guardar en qué tiendas se ofrece esta forma de pago. Sigue como estaba.", ex);
        }
    }

    /// <summary>
    /// Cierre de la ventana.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>Construcción visual: texto, tamaño y orden de los
    /// controles, más el enlace de datos.</summary>
    private void InitializeComponent()
    {
        _grid = new DevExpress.XtraGrid.GridControl();
        _view = new GridView();
        _dt = new DataTable();
        _lblAviso = new LabelControl();
        this.Text = "Tiendas donde se ofrece esta forma de pago";
        this.StartPosition = FormStartPosition.CenterParent;
        this.Size = new System.Drawing.Size(560, 480);
        this.MinimumSize = new System.Drawing.Size(420, 320);
        pie = new PanelControl();
        pie.Dock = System.Windows.Forms.DockStyle.Bottom;
        pie.Height = 46;
        btnGuardar = new SimpleButton();
        btnGuardar.Text = "Guardar";
        btnGuardar.Width = 110;
        btnGuardar.Left = 10;
        btnGuardar.Top = 8;
        btnCancelar = new SimpleButton();
        btnCancelar.Text = "Cancelar";
        btnCancelar.Width = 110;
        btnCancelar.Left = 128;
        btnCancelar.Top = 8;
        pie.Controls.AddRange(new System.Windows.Forms.Control[] { btnGuardar, btnCancelar });
        // 
        // _lblAviso
        // 
        _lblAviso.Dock = System.Windows.Forms.DockStyle.Top;
        _lblAviso.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        _lblAviso.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);
        _lblAviso.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        _lblAviso.Text = "Sin ninguna tienda marcada, esta forma de pago se ofrece en TODAS — que es como está hoy. "
                              + "Marque tiendas solo para acotarla; desmarcarlas todas la devuelve a la cadena entera.";
        //
        // _dt
        //
        _dt.Columns.Add("IdTienda", typeof(int));
        _dt.Columns.Add("Tienda", typeof(string));
        _dt.Columns.Add("Ofrece", typeof(bool));

        //
        // _grid
        //
        _grid.Dock = System.Windows.Forms.DockStyle.Fill;
        _grid.MainView = _view;
        _view.GridControl = _grid;
        _view.OptionsView.ShowGroupPanel = false;
        _grid.DataSource = _dt;
        //
        // Orden de acoplado: lo primero que se añade es lo último que
        // se reparte. Fill para la rejilla y Bottom para los botones.
        // El aviso va DESPUÉS de la rejilla, así que queda por encima
        // de ella.
        //
        base.Controls.Add(_grid);
        base.Controls.Add(_lblAviso);
        base.Controls.Add(pie);
    }
}
