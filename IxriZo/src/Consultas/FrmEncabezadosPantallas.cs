/*
 * Lists the screens that the publishing service knows about and lets the user rename their column
 * headers for every user. On load, permission and connection mode decide whether headers can be
 * edited, and then CargarPantallas fills the full list, which Filtrar narrows by the search box.
 * Focusing a screen sets _clave, and CargarDetalle loads that screen's columns and its log. Saving
 * compares each column with the value it had when it was read, publishes only the differences, and
 * then reloads both panes.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Datos;
using IxriZo.Core.Vistas;
using IxriZo.Helpers;
using IxriZo.Security;
using IxriZo.Sincronizacion;

using IxriZo.Ventas;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Consultas;

public partial class FrmEncabezadosPantallas : XtraForm
{
    /// <summary>
    /// The one service instance behind every read and the publish in this form.
    /// </summary>
    private readonly VistasPublicadasService _svc = new();
    /// <summary>
    /// The unfiltered list, kept so that each search starts from every screen and not from the
    /// previous filtered result.
    /// </summary>
    private List<Pantalla> _pantallas = new();
    private BindingList<Columna> _columnas = new();
    /// <summary>
    /// Stays null until the first log row with a box id needs a name. It is filled once per form,
    /// and a failed load leaves it empty, so later lookups fall back to the numeric label.
    /// </summary>
    private Dictionary<int, string>? _cajas;
    /// <summary>
    /// Key of the focused screen. Null means nothing is selected, and CargarDetalle then clears
    /// both detail grids.
    /// </summary>
    private string? _clave;

    public FrmEncabezadosPantallas()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        colCampo.AppearanceCell.ForeColor = TemaTouch.TextoTenue;
        colCampo.AppearanceCell.Options.UseForeColor = true;

        // Se recarga con F5 o con el botón Actualizar de abajo.
        KeyPreview = true;
        // KeyPreview lets the form see F5 even while a grid or the search box has focus.
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.F5) { e.Handled = true; CargarPantallas(); }
        };
    }

    private void FrmEncabezadosPantallas_Load(object sender, EventArgs e)
    {
        // Solo con permiso y con conexión a la central se publican encabezados para todos;
        // sin conexión el aviso explica por qué no se puede editar.
        bool puede = RoleGuard.HasPermission("FUNC_CFG_VISTAS") && !ConexionRouter.EnModoLocal;
        // Editing needs both the permission and a live connection. Without either, the header
        // column and both buttons stay locked.
        colPublicado.OptionsColumn.AllowEdit = puede;
        btnGuardar.Enabled = puede;
        btnRestaurar.Enabled = puede;

        if (ConexionRouter.EnModoLocal)
            lblAviso.Text += "\nSin conexión con la central no se publica para todos.";

        CargarPantallas();
    }

    private void CargarPantallas()
    {
        try
        {
            // A blank title falls back to the key, so the grid and the search always have text to
            // show and match.
            _pantallas = _svc.PantallasConocidas().Select(p => new Pantalla
            {
                Clave       = p.Clave,
                Titulo      = string.IsNullOrWhiteSpace(p.Titulo) ? p.Clave : p.Titulo,
                Columnas    = p.Columnas,
                Renombradas = p.Renombradas,
                UltimaVez   = p.UltimaVez,
            }).ToList();

            Filtrar();
        }
        catch (Exception ex)
        {
            ConsultaVistasLayoutHelper.AvisarFalla(this, "No se pudieron leer las pantallas conocidas.", ex);
        }
    }

    private void Filtrar()
    {
        // A screen stays in the list if the text matches either its title or its key.
        string q = txtBuscar.Text;
        gridPantallas.DataSource = _pantallas
            .Where(p => TextoBusqueda.Coincide(p.Titulo, q) || TextoBusqueda.Coincide(p.Clave, q))
            .ToList();
    }

    private void TxtBuscar_EditValueChanged(object sender, EventArgs e) => Filtrar();

    private void GvPantallas_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
    {
        // The result is null when no row is focused, for example after a search leaves the grid
        // empty, and the detail is then cleared.
        _clave = (gvPantallas.GetFocusedRow() as Pantalla)?.Clave;
        CargarDetalle();
    }

    private void CargarDetalle()
    {
        if (_clave == null) { gridColumnas.DataSource = null; gridBitacora.DataSource = null; return; }

        try
        {
            // PublicadoAlLeer keeps the value as read for the save comparison. A null published
            // header becomes an empty string in both fields, so an untouched column compares
            // equal. A missing original name falls back to the field name.
            _columnas = new BindingList<Columna>(_svc.ColumnasDe(_clave).Select(c => new Columna
            {
                Campo      = c.Campo,
                Original   = c.Original ?? c.Campo,
                Publicado  = c.Publicado ?? string.Empty,
                UltimaVez  = c.UltimaVez,
                PublicadoAlLeer = c.Publicado ?? string.Empty,
            }).ToList());
            gridColumnas.DataSource = _columnas;

            gridBitacora.DataSource = _svc.Bitacora(_clave)
                // El orden de una vista no es un renombre: no se muestra en la bitácora.
                .Where(b => TextosVistas.AccionVisible(b.Accion))
                .Select(b => new RenglonVisible {
                    Fecha = b.Fecha, Accion = TextosVistas.Accion(b.Accion),
                    Campo = b.Campo, Antes = b.ValorAnterior, Despues = b.ValorNuevo,
                    // Sin nombre se ve el número del usuario.
                    Usuario = string.IsNullOrWhiteSpace(b.Usuario) ? $"Usuario {b.IdUsuario}" : b.Usuario,
                    Caja    = b.IdCaja is int c ? NombreDeCaja(c) : null,
                    Equipo  = b.Equipo,
                })
                .ToList();
        }
        catch (Exception ex)
        {
            // Clearing _columnas keeps a later save from comparing rows that belong to a screen
            // whose detail failed to load.
            _columnas = new BindingList<Columna>();
            gridColumnas.DataSource = null;
            gridBitacora.DataSource = null;
            ConsultaVistasLayoutHelper.AvisarFalla(this, "No se pudieron leer las columnas de la pantalla.", ex);
        }
    }

    private string NombreDeCaja(int idCaja)
    {
        if (_cajas == null)
        {
            _cajas = new Dictionary<int, string>();
            try
            {
                foreach (var c in IxriZo.Cajas.CatalogoCajas.Listar(false, out _))
                    _cajas[c.IdCaja] = c.Nombre;
            }
            catch (Exception ex) { AppLogger.Debug($"[FrmEncabezadosPantallas] cajas: {ex.Message}"); }
        }

        // A missing or blank name yields a label built from the id, for example "Caja 7" for id 7.
        return _cajas.TryGetValue(idCaja, out string? n) && !string.IsNullOrWhiteSpace(n)
            ? n : $"Caja {idCaja}";
    }

    private void GvColumnas_ValidatingEditor(object sender, DevExpress.XtraEditors.Controls.BaseContainerValidateEditorEventArgs e)
    {
        // El encabezado se valida antes de que entre.
        if (gvColumnas.FocusedColumn != colPublicado) return;

        // Only the header column gets here. The normalized text replaces what was typed, and an
        // invalid value keeps the editor open with the error.
        var (valido, texto, error) = EncabezadoValido.Normalizar(e.Value as string);
        if (!valido) { e.Valid = false; e.ErrorText = error; return; }

        e.Value = texto;
    }

    private void BtnRestaurar_Click(object sender, EventArgs e)
    {
        if (gvColumnas.GetFocusedRow() is Columna c)
        {
            // An empty header is saved as null, which means the field shows its original name
            // again.
            c.Publicado = string.Empty;  // volver al nombre original
            gvColumnas.RefreshData();
        }
    }

    private void BtnActualizar_Click(object sender, EventArgs e) => CargarPantallas();

    private void BtnGuardar_Click(object sender, EventArgs e)
    {
        if (_clave == null) return;

        // Pushes a cell that is still being edited into its Columna, so that the last edit is part
        // of the comparison below.
        gvColumnas.CloseEditor();
        gvColumnas.UpdateCurrentRow();

        // Solo lo que el usuario cambió respecto de lo que había publicado al abrir.
        var cambios = new Dictionary<string, string?>(StringComparer.Ordinal);
        // Example with original "Total" and nothing published when read: typing "Importe" sends
        // "Importe", typing "Total" sends null, and leaving it blank is skipped as unchanged. If
        // "Importe" had been published and is cleared, null is sent.
        foreach (var c in _columnas)
        {
            string nuevo = (c.Publicado ?? string.Empty).Trim();
            if (string.Equals(nuevo, c.PublicadoAlLeer, StringComparison.Ordinal)) continue;

            cambios[c.Campo] = nuevo.Length == 0 || string.Equals(nuevo, c.Original, StringComparison.Ordinal)
                ? null    // volver al nombre de origen
                : nuevo;
        }
        // With nothing changed there is no permission prompt and no publish.
        if (cambios.Count == 0) return;

        // The permission is checked again at save time, apart from the button state set on load.
        if (!RoleGuard.RequirePermissionEstricto(this, "FUNC_CFG_VISTAS",
                "Renombrar encabezados para todos los usuarios"))
            return;

        try
        {
            // Publishes one entry for this screen. The user id is 0 when there is no current user.
            _svc.Publicar([(_clave, null, cambios)],
                          Program.UsuarioActual?.IdUsuario ?? 0, Program.IdCaja);

            XtraMessageBox.Show(this, "Encabezados guardados para todos los usuarios. Se ven al volver a abrir la pantalla.",
                this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);

            // CargarPantallas rebinds the screen grid, which can move the focus and reset _clave,
            // so the key is saved and restored to reload the detail of the screen just saved.
            string clave = _clave;
            CargarPantallas();
            _clave = clave;
            CargarDetalle();
        }
        catch (Exception ex)
        {
            ConsultaVistasLayoutHelper.AvisarFalla(this, "No fue posible guardar los encabezados.", ex);
        }
    }

    /// <summary>
    /// Row of the screen grid. Its property names match the FieldName values of the grid columns.
    /// </summary>
    private sealed class Pantalla
    {
        public string   Clave        { get; set; } = string.Empty;
        public string   Titulo       { get; set; } = string.Empty;
        public int      Columnas     { get; set; }
        public int      Renombradas  { get; set; }
        public DateTime UltimaVez    { get; set; }
    }

    /// <summary>
    /// Row of the editable column grid. PublicadoAlLeer is a field and not a property, so data
    /// binding does not expose it and the user cannot edit it.
    /// </summary>
    private sealed class Columna
    {
        public string   Campo     { get; set; } = string.Empty;
        public string   Original  { get; set; } = string.Empty;
        public string   Publicado { get; set; } = string.Empty;
        public DateTime UltimaVez { get; set; }
        internal string PublicadoAlLeer = string.Empty;
    }

    // Nombres en español para la grilla de la bitácora.
    private sealed class RenglonVisible
    {
        /// <summary>
        /// gvBitacora defines no columns of its own, so the grid builds them from these properties
        /// and uses DisplayName as each caption.
        /// </summary>
        [DisplayName("Fecha")]        public DateTime Fecha    { get; set; }
        [DisplayName("Qué hizo")]     public string   Accion   { get; set; } = string.Empty;
        [DisplayName("Campo")]        public string   Campo    { get; set; } = string.Empty;
        [DisplayName("Antes")]        public string?  Antes    { get; set; }
        [DisplayName("Después")]      public string?  Despues  { get; set; }
        [DisplayName("Caja")]         public string?  Caja     { get; set; }
        [DisplayName("Equipo")]       public string?  Equipo   { get; set; }
        [DisplayName("Usuario")]      public string   Usuario  { get; set; } = string.Empty;
    }
}
