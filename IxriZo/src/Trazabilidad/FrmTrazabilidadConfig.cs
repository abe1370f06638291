/*
 * Lets an operator pick an article from a searchable grid, edit its traceability settings in the
 * right-hand panel and save them through TrazabilidadService. Loading the list and loading one
 * article's settings are both asynchronous, and each bumps its own turn counter; a response is
 * applied only if its turn is still the latest and the form is not disposed. Focusing a grid row
 * loads that article's settings into the controls through CargarConfig. Saving reads the controls
 * back into _configActual, then reloads the list and refocuses the saved article. Radio index 0–3
 * maps to Ninguno, Lote, Caducidad and Serie in both directions and decides which option panel is
 * shown.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;

namespace IxriZo.Trazabilidad;

/// <summary>
/// Configuración de trazabilidad por artículo.
/// Cada artículo tiene su propia configuración. El panel derecho se habilita al seleccionar un artículo en el grid.
/// - Carga en segundo plano; el grid y el panel siempre reflejan el último cambio de la búsqueda.
/// - La configuración global de caducidad se edita desde FrmConfigCaducidad.
/// </summary>
public sealed partial class FrmTrazabilidadConfig : XtraForm
{
    private const string Titulo = "Configuración de Artículos";

    private readonly TrazabilidadService _servicio = new();
    /// <summary>
    /// Zero means no article is chosen, and BtnGuardar_Click refuses to save. It is set only after
    /// a settings load succeeds or the add dialog returns OK, and it is reset to 0 when a load
    /// fails.
    /// </summary>
    private int _idArticuloSeleccionado;
    /// <summary>
    /// Holds the settings that a save sends. It is null after a failed load, and the save then
    /// builds a fresh object.
    /// </summary>
    private TrazabilidadConfig _configActual;
    /// <summary>
    /// Search_EditValueChanged ignores edits until this is set in Load.
    /// </summary>
    private bool _listo;

    /// <summary>
    /// Each request increments its counter and keeps the value. When the request completes, a
    /// mismatch with the current counter means a newer request exists, and the result is dropped.
    /// </summary>
    private int _turnoArticulos;
    private int _turnoConfig;
    /// <summary>
    /// Folio of the last logged list failure. It is kept across repeated silent failures so that
    /// only the first is logged, and cleared after any successful load.
    /// </summary>
    private string _folioFallaArticulos;

    public FrmTrazabilidadConfig()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        Ventas.TemaTouch.AccionPrincipal(_btnGuardar);

        // The callback re-runs the focused-row handler for the row already focused, passing the
        // same handle as both previous and current, so a settings load is issued for it.
        Reportes.GridViewHelper.ReforzarSeleccion(_gridArtView,
            () => GridArtView_FocusedRowChanged(_gridArtView,
                new DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs(
                    _gridArtView.FocusedRowHandle, _gridArtView.FocusedRowHandle)));
    }

    private async void FrmTrazabilidadConfig_Load(object sender, System.EventArgs e)
    {
        // The flag is set before the first await, so searches typed while the first load runs are
        // queried too. This first load has no search text and reports failure in a dialog.
        _listo = true;
        await CargarArticulosAsync();
    }

    /// <summary>
    /// La lista ocupa una franja fija a la izquierda; al redimensionar se acota para que el
    /// panel de configuración (derecha) reciba siempre el espacio sobrante sin desbordarse.
    /// </summary>
    private void FrmTrazabilidadConfig_Resize(object sender, System.EventArgs e) => AcotarIzquierda();

    private void FrmTrazabilidadConfig_Shown(object sender, System.EventArgs e) => AcotarIzquierda();

    private void AcotarIzquierda()
    {
        // With a width of 1100, 0.45 × 1100 = 495 and the cap gives 420. With 400, 180 is raised
        // to 220. The left strip therefore stays between 220 and 420.
        int deseado = System.Math.Max(220, (int)(ClientSize.Width * 0.45));
        int maxIzq = System.Math.Min(420, deseado);
        // The width is only assigned when it differs, which avoids a needless relayout on every
        // resize event.
        if (pnlIzq.Width != maxIzq) pnlIzq.Width = maxIzq;
    }

    private void Search_EditValueChanged(object sender, System.EventArgs e)
    {
        // Failures from keystroke searches are logged once and shown in the status label instead
        // of a dialog.
        if (!_listo) return;
        // Cada pulsación consulta; sólo se muestra la respuesta de la consulta más reciente.
        _ = CargarArticulosAsync(_search.Text, false);
    }

    private void RdgTipo_Changed(object s, System.EventArgs e)
    {
        int idx = _rdgTipo.SelectedIndex;
        // Lote and Caducidad share the lot panel. Index 0, or -1 with nothing selected, hides both
        // panels.
        _pnlLote.Visible = idx == 1 || idx == 2;
        _pnlSerie.Visible = idx == 3;
    }

    private async Task CargarArticulosAsync(string busqueda = null, bool avisarConVentana = true,
        int? enfocarIdArticulo = null)
    {
        // Cada entrada toma un número de turno: si el operario sigue tecleando, la consulta
        // anterior se descarta al llegar en vez de borrar lo que ya escribió.
        int turno = ++_turnoArticulos;
        lblEstadoArticulos.Text = "Consultando…";

        try
        {
            var lista = await _servicio.ObtenerArticulosConConfigAsync(busqueda);
            // Without this check, a slow older query could overwrite the results of a newer
            // search.
            if (IsDisposed || turno != _turnoArticulos) return;

            // Convertir a DataTable para el grid
            var dt = new System.Data.DataTable();
            dt.Columns.Add("IdConfig", typeof(int));
            dt.Columns.Add("IdArticulo", typeof(int));
            dt.Columns.Add("ClaveArticulo", typeof(string));
            dt.Columns.Add("NombreArticulo", typeof(string));
            dt.Columns.Add("TipoControlStr", typeof(string));
            dt.Columns.Add("Activo", typeof(string));

            // The type is shown as the enum name, and Activo as the text "Sí" or "No".
            foreach (var c in lista)
                dt.Rows.Add(c.IdConfig, c.IdArticulo, c.ClaveArticulo,
                            c.NombreArticulo, c.TipoControl.ToString(), c.Activo ? "Sí" : "No");

            _gridArt.DataSource = dt;
            _folioFallaArticulos = null;

            bool buscando = !string.IsNullOrWhiteSpace(busqueda);
            // N0 adds thousands separators according to the current culture.
            lblEstadoArticulos.Text = dt.Rows.Count switch
            {
                0 when buscando => $"No hay artículos configurados cuya clave o nombre contenga «{busqueda.Trim()}».",
                0 => "No hay artículos con trazabilidad configurada. Presione «Agregar artículo…» para configurar uno.",
                1 => "1 artículo configurado.",
                _ => $"{dt.Rows.Count:N0} artículos configurados.",
            };

            // After a save, the saved article is refocused. If the current filter hides it,
            // LocateByValue returns a negative handle and focus stays where it was.
            if (enfocarIdArticulo is int id)
            {
                int fh = _gridArtView.LocateByValue("IdArticulo", id);
                if (fh >= 0) _gridArtView.FocusedRowHandle = fh;
            }
        }
        catch (System.Exception ex)
        {
            // Failures from stale requests are dropped as well, so they neither clear the grid nor
            // show an error.
            if (IsDisposed || turno != _turnoArticulos) return;
            _gridArt.DataSource = null;
            // The first load and the reload after a save show a dialog. Search failures only log
            // the first time in a run of failures.
            if (avisarConVentana)
            {
                _folioFallaArticulos = Diagnostico.ErroresUi.Mostrar(this, nameof(FrmTrazabilidadConfig) + ".CargarArticulos",
                    "No se pudo consultar la lista de artículos con trazabilidad configurada.", ex);
            }
            else if (_folioFallaArticulos is null)
            {
                _folioFallaArticulos = Diagnostico.ErroresUi.Registrar(nameof(FrmTrazabilidadConfig) + ".CargarArticulos", ex);
            }
            lblEstadoArticulos.Text =
                $"No se pudo consultar la lista de artículos (folio {_folioFallaArticulos}). " +
                "Revise la conexión con el servidor y vuelva a buscar.";
        }
    }

    private async void GridArtView_FocusedRowChanged(object s, DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e)
    {
        // Negative handles, such as when no data row is focused, carry no article.
        if (e.FocusedRowHandle < 0) return;

        object idVal = _gridArtView.GetRowCellValue(e.FocusedRowHandle, "IdArticulo");
        if (idVal is null || idVal == DBNull.Value) return;

        int idArt = Convert.ToInt32(idVal);
        string clave = _gridArtView.GetRowCellValue(e.FocusedRowHandle, "ClaveArticulo")?.ToString() ?? "";
        string nombre = _gridArtView.GetRowCellValue(e.FocusedRowHandle, "NombreArticulo")?.ToString() ?? "";

        int turno = ++_turnoConfig;
        try
        {
            var cfg = await _servicio.ObtenerConfigAsync(idArt);
            // The selection is committed only after the turn check, so a stale response never
            // changes _idArticuloSeleccionado.
            if (IsDisposed || turno != _turnoConfig) return;
            _idArticuloSeleccionado = idArt;
            // A null result means the article has no stored settings. Defaults are then built from
            // the grid row with type Ninguno, and the other fields keep their TrazabilidadConfig
            // defaults.
            _configActual = cfg ?? new TrazabilidadConfig
            {
                IdArticulo = idArt, ClaveArticulo = clave,
                NombreArticulo = nombre, TipoControl = TipoControlTrazabilidad.Ninguno,
            };
            CargarConfig(_configActual);
            _pnlConfig.Enabled = true;
        }
        catch (System.Exception ex)
        {
            if (IsDisposed || turno != _turnoConfig) return;
            // Clearing the id and disabling the panel makes a later save stop at the "choose an
            // article" warning.
            _idArticuloSeleccionado = 0;
            _configActual = null;
            _pnlConfig.Enabled = false;
            string folio = Diagnostico.ErroresUi.Mostrar(this, nameof(FrmTrazabilidadConfig) + ".CargarConfiguracion",
                "No se pudo consultar la configuración de trazabilidad del artículo.", ex, $"artículo {idArt}");
            _lblArticulo.Text = $"No se pudo consultar la configuración de [{clave}] {nombre} (folio {folio}). " +
                                "Vuelva a elegir el artículo.";
        }
    }

    private void CargarConfig(TrazabilidadConfig cfg)
    {
        _lblArticulo.Text = $"[{cfg.ClaveArticulo}]  {cfg.NombreArticulo}";
        _rdgTipo.SelectedIndex = cfg.TipoControl switch
        {
            TipoControlTrazabilidad.Lote => 1,
            TipoControlTrazabilidad.Caducidad => 2,
            TipoControlTrazabilidad.Serie => 3,
            _ => 0
        };
        _chkSaldo.Checked = cfg.ControlSaldo;
        _spnProximo.Value = cfg.DiasAlertaProximo;
        _spnCritico.Value = cfg.DiasAlertaCritico;
        _chkReqEnt.Checked = cfg.RequerirSerieEntrada;
        _chkReqSal.Checked = cfg.RequerirSerieSalida;
        _chkGarantia.Checked = cfg.ControlGarantia;
        _spnMeses.Value = cfg.MesesGarantiaDefault;
        _chkActivo.Checked = cfg.Activo;
        // Panel visibility is applied directly instead of relying on SelectedIndexChanged, so it
        // matches the loaded type even when the index did not change.
        RdgTipo_Changed(null, System.EventArgs.Empty);
    }

    private async void BtnGuardar_Click(object s, System.EventArgs e)
    {
        // Los mensajes se muestran con este formulario como ventana propietaria.
        if (_idArticuloSeleccionado == 0)
        {
            XtraMessageBox.Show(this,
                "Elija un artículo de la lista o presione «Agregar artículo…».",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The id is captured because the focused row, and with it the selection, can change during
        // the await.
        int idGuardado = _idArticuloSeleccionado;
        // The button is disabled while saving to prevent a second concurrent save. The finally
        // block re-enables it on both success and failure.
        _btnGuardar.Enabled = false;
        try
        {
            // This is a fallback for a missing object. IdArticulo is reassigned regardless, so an
            // existing object is always saved under the current selection.
            _configActual ??= new TrazabilidadConfig { IdArticulo = _idArticuloSeleccionado };
            _configActual.IdArticulo = _idArticuloSeleccionado;
            _configActual.TipoControl = _rdgTipo.SelectedIndex switch
            {
                1 => TipoControlTrazabilidad.Lote,
                2 => TipoControlTrazabilidad.Caducidad,
                3 => TipoControlTrazabilidad.Serie,
                _ => TipoControlTrazabilidad.Ninguno
            };
            _configActual.Activo = _chkActivo.Checked;
            _configActual.ControlSaldo = _chkSaldo.Checked;
            // The spin editors hold whole numbers, so the cast to int drops nothing.
            _configActual.DiasAlertaProximo = (int)_spnProximo.Value;
            _configActual.DiasAlertaCritico = (int)_spnCritico.Value;
            _configActual.RequerirSerieEntrada = _chkReqEnt.Checked;
            _configActual.RequerirSerieSalida = _chkReqSal.Checked;
            _configActual.ControlGarantia = _chkGarantia.Checked;
            _configActual.MesesGarantiaDefault = (int)_spnMeses.Value;
            // An empty string is stored when no current user is set.
            _configActual.UsuarioAlta = Program.UsuarioActual?.Usuario ?? "";

            await _servicio.GuardarConfigAsync(_configActual);
        }
        catch (System.Exception ex)
        {
            if (!IsDisposed)
            {
                Diagnostico.ErroresUi.Mostrar(this, nameof(FrmTrazabilidadConfig) + ".Guardar",
                    "No se pudo guardar la configuración de trazabilidad. No se guardó ningún cambio.", ex,
                    $"artículo {idGuardado}");
            }
            // Returning here skips the reload and the success message.
            return;
        }
        finally
        {
            if (!IsDisposed) _btnGuardar.Enabled = true;
        }
        if (IsDisposed) return;

        // La recarga y el aviso no están dentro del try: si fallara una segunda consulta, el
        // mensaje no afirmaría «no se guardó ningún cambio» cuando sí se guardó.
        await CargarArticulosAsync(_search.Text, enfocarIdArticulo: idGuardado);
        if (IsDisposed) return;
        XtraMessageBox.Show(this, "Configuración guardada correctamente.", Titulo,
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void BtnNuevo_Click(object s, System.EventArgs e)
    {
        using var f = new FrmSeleccionarArticuloSinConfig();
        // Any result other than OK leaves the current selection untouched.
        if (f.ShowDialog(this) == DialogResult.OK)
        {
            _turnoConfig++; // invalida cualquier carga de change-event en curso
            _idArticuloSeleccionado = f.IdArticuloSeleccionado;
            _configActual = new TrazabilidadConfig
            {
                IdArticulo = _idArticuloSeleccionado,
                ClaveArticulo = f.ClaveArticulo,
                NombreArticulo = f.NombreArticulo,
                TipoControl = TipoControlTrazabilidad.Ninguno
            };
            // The new article is not in the grid until it is saved. The save then reloads the list
            // and focuses it.
            CargarConfig(_configActual);
            _pnlConfig.Enabled = true;
        }
    }

    private void BtnConfigGlobal_Click(object s, System.EventArgs e)
    {
        // Opens the global expiry settings modally, and its result is not used.
        using var f = new FrmConfigCaducidad();
        f.ShowDialog(this);
    }
}
