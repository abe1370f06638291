/*
 * Catalog screen for ordering times: it lists the rows from TiemposOrdenadoService in a grid and
 * edits one at a time in the detail panel below it. Load checks the schema first and closes the
 * form if the catalog is missing. Cargar fills and binds the table, then IrA shows one record.
 * Save, navigation and delete all go through the callbacks given to CatalogoCrudBar. _huella is
 * retaken after each record is shown so the bar can detect unsaved edits, and _moviendoFoco mutes
 * the grid's focus events while code moves the focus itself.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using IxriZo.Core.Catalogos;
using IxriZo.Edicion;
using IxriZo.Helpers;
using static IxriZo.Helpers.Diseno;
using IxriZo.Reportes;

namespace IxriZo.Restaurante;

/// <summary>
/// Catálogo de tiempos de ordenado: los tiempos en que la cocina recibe la orden de la mesa
/// («Enviar a cocina» manda los ya llamados). El restaurante les pone su nombre y su orden. El
/// nombre es el dato visible y editable: es lo que dicen el botón de la cuenta, la comanda y
/// el papel de cocina.
/// </summary>
public sealed class FrmTiemposOrdenado : XtraForm
{
    private CatalogoCrudBar _barra;
    /// <summary>
    /// Snapshot of the detail fields; it is retaken whenever a record is shown or saved, so
    /// HayCambios reports only edits made since then.
    /// </summary>
    private HuellaPantalla _huella;
    /// <summary>
    /// Loaded rows plus the presentation columns, null until the first Cargar; row order here is
    /// the navigation order used by Claves and Vecino.
    /// </summary>
    private DataTable? _tiempos;
    /// <summary>
    /// IdTiempo of the record in the detail panel; null means a new record is being captured.
    /// </summary>
    private int? _idActual;
    /// <summary>
    /// Set only after a successful save and read back by the bar through DescripcionGuardado.
    /// </summary>
    private string _descripcionGuardado = string.Empty;
    /// <summary>
    /// True while code rebinds or refocuses the grid, so the FocusedRowChanged that results is
    /// ignored instead of navigating again.
    /// </summary>
    private bool _moviendoFoco;

    public FrmTiemposOrdenado()
    {
        // Must run before ConfigurarUi, which uses _grid, _view and lblNota.
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        _barra = CatalogoCrudBar.Montar(this, new CatalogoCrudOpciones
        {
            Tabla = "TiemposOrdenado",
            IdActual = () => _idActual,
            Guardar = GuardarFicha,
            Ir = IrA,
            Anterior = id => Vecino(id, anterior: true),
            Siguiente = id => Vecino(id, anterior: false),
            Total = () => Claves().Count,
            Eliminar = Eliminar,
            PuedeEliminar = PuedeEliminar,
            HayCambios = () => _huella?.HayCambios() ?? false,
            DescripcionGuardado = () => _descripcionGuardado,
        });

        // Created after the bar is mounted because its predicate calls _barra.Contiene.
        _huella = new HuellaPantalla(this, c => _barra.Contiene(c) || ReferenceEquals(c, _grid));

        GridViewHelper.ReforzarSeleccion(_view, ElegirRenglonDeLaTabla);
        lblNota.Appearance.ForeColor = Paleta.TextoSecundario;

        // La ventana trae su propio tamaño mínimo (520x400), pero el poco espacio no siempre
        // alcanza: el panel se desplaza solo en vez de dejar los controles empalmados.
        UiReflujo.ScrollCuandoNoCabe(this, 120);

        // Deferred to Shown so the baseline snapshot covers the first record that Load put on
        // screen.
        Shown += (_, _) => { _huella.Tomar(); _barra.Refrescar(); };
    }

    private void FrmTiemposOrdenado_Load(object? sender, EventArgs e)
    {
        try
        {
            var sonar = TiemposOrdenadoService.SondearEsquema();
            if (!sonar.Disponible)
            {
                SondaEsquema.Avisar(this, sonar, nameof(FrmTiemposOrdenado) + ".Esquema",
                    "Esta base todavía no tiene el catálogo de tiempos (V647). Se crea en Administración " +
                    "→ Verificar/Reparar tablas; mientras tanto la comanda usa 1er, 2º y 3er tiempo.",
                    Text, MessageBoxIcon.Information);
                // Close is posted instead of called, so the form closes after the Load handler has
                // returned.
                BeginInvoke(new Action(Close));
                return;
            }

            Cargar();
            // With an empty table PrimeraClave is null, and IrA opens the blank new-record detail.
            IrA(PrimeraClave());
        }
        catch (Exception ex)
        {
            // The error is shown but the form stays open.
            XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void _view_FocusedRowChanged(object? sender, FocusedRowChangedEventArgs e)
        => ElegirRenglonDeLaTabla();

    /// <summary>Lleva la ficha al tiempo que se eligió en la tabla; si la barra no deja cambiar,
    /// el foco vuelve al renglón de la ficha.</summary>
    private void ElegirRenglonDeLaTabla()
    {
        if (_moviendoFoco || _tiempos == null)
            return;

        var indice = _view.FocusedRowHandle;
        // Negative handles are not data rows, and they carry no IdTiempo.
        if (indice < 0 || _view.GetDataRow(indice) is not { } fila)
            return;

        var clave = Convert.ToInt32(fila["IdTiempo"], System.Globalization.CultureInfo.InvariantCulture);
        // Re-selecting the current row would reset the fields and the snapshot, discarding edits.
        if (clave == _idActual)
            return;

        // When the bar refuses the move, focus goes back to the current record's row so grid and
        // detail stay in step.
        if (!_barra.IrA(clave))
            EnfocarRenglon(_idActual);
    }

    private void Cargar(int? seleccionar = null)
    {
        var datos = TiemposOrdenadoService.Listar();

        // Columnas de presentación: el turno en que sale cada tiempo (1.º, 2.º…) según el orden
        // de la lista, y los indicadores como «Sí»/«No».
        datos.Columns.Add("Turno", typeof(int));
        datos.Columns.Add("Inmediato", typeof(string));
        datos.Columns.Add("EnComanda", typeof(string));
        // Turno is the 1-based position in the order Listar returned: the third row gets 3,
        // whatever its Orden value.
        var turno = 0;
        foreach (DataRow r in datos.Rows)
        {
            r["Turno"] = ++turno;
            // A false value shows blank rather than «No», so only the immediate times stand out.
            r["Inmediato"] = Convert.ToBoolean(r["SaleDeInmediato"], System.Globalization.CultureInfo.InvariantCulture) ? "Sí" : string.Empty;
            r["EnComanda"] = Convert.ToBoolean(r["Activo"], System.Globalization.CultureInfo.InvariantCulture) ? "Sí" : "No";
        }

        _tiempos = datos;
        // Rebinding moves the focused row; the flag keeps that from being taken as a user
        // selection.
        _moviendoFoco = true;
        try
        {
            _grid.DataSource = datos;

            // Every column is hidden first, so only the six set below show; the raw IdTiempo,
            // SaleDeInmediato and Activo stay hidden.
            foreach (GridColumn col in _view.Columns)
                col.VisibleIndex = -1;
            Columna("Turno", "Sale", 0, 50);
            Columna("Nombre", "Tiempo", 1, 220);
            Columna("Orden", "Orden", 2, 70);
            Columna("Inmediato", "De inmediato", 3, 100);
            Columna("EnComanda", "Activo", 4, 70);
            Columna("Articulos", "Artículos", 5, 80);
            if (_view.Columns["Turno"] is { } colTurno)
                colTurno.ToolTip = "En qué turno sale: 1 = el primero.";
            if (_view.Columns["Articulos"] is { } colArticulos)
                colArticulos.ToolTip = "Cuántos artículos traen este tiempo como el suyo.";
        }
        finally
        {
            _moviendoFoco = false;
        }

        // Without a key this opens the new-record detail; Load passes none and then calls IrA
        // itself.
        IrA(seleccionar);
        _barra.Refrescar();
    }

    /// <summary>Título, posición (<paramref name="orden"/>) y ancho de una columna; si la
    /// columna no existe, no hace nada.</summary>
    private void Columna(string campo, string titulo, int orden, int ancho)
    {
        if (_view.Columns[campo] is not { } c)
            return;
        c.Caption = titulo;
        c.VisibleIndex = orden;
        // Minimum width is capped at 50: with 220 it is 50, and with 70 it is also 50.
        c.MinWidth = Math.Min(ancho, 50);
        c.Width = ancho;
    }

    /// <summary>Renglón de un tiempo desactivado: gris, para que se note que ya no se ofrece.</summary>
    private void _view_RowCellStyle(object? sender, DevExpress.XtraGrid.Views.Grid.RowCellStyleEventArgs e)
    {
        // Only a bool false in the raw Activo column greys the row; DBNull or any other value
        // leaves it unchanged.
        if (_view.GetRowCellValue(e.RowHandle, "Activo") is bool activo && !activo)
            e.Appearance.ForeColor = Paleta.TextoSecundario;
    }

    /// <summary>
    /// Rebuilt from _tiempos on every call; empty while nothing is loaded.
    /// </summary>
    private List<int> Claves()
    {
        var lista = new List<int>();
        if (_tiempos == null) return lista;
        foreach (DataRow r in _tiempos.Rows)
            lista.Add(Convert.ToInt32(r["IdTiempo"], System.Globalization.CultureInfo.InvariantCulture));
        return lista;
    }

    private int? PrimeraClave()
    {
        var claves = Claves();
        return claves.Count > 0 ? claves[0] : null;
    }

    private int? Vecino(int? id, bool anterior)
    {
        var claves = Claves();
        if (claves.Count == 0) return null;
        var pos = id.HasValue ? claves.IndexOf(id.Value) : -1;
        // With keys [4,7,9], a null or unknown id gives 9 going back and 4 going forward.
        if (pos < 0) return anterior ? claves[claves.Count - 1] : claves[0];
        var corrido = pos + (anterior ? -1 : 1);
        // Nothing wraps around: from 9 forward, or from 4 back, the result is null.
        return corrido < 0 || corrido >= claves.Count ? (int?)null : claves[corrido];
    }

    private DataRow? Renglon(int? clave)
    {
        if (!clave.HasValue || _tiempos == null) return null;
        foreach (DataRow r in _tiempos.Rows)
            if (Convert.ToInt32(r["IdTiempo"], System.Globalization.CultureInfo.InvariantCulture) == clave.Value)
                return r;
        return null;
    }

    private void EnfocarRenglon(int? clave)
    {
        if (_tiempos == null) return;
        _moviendoFoco = true;
        try
        {
            // int.MinValue marks «no row», which leaves the grid without focus or selection.
            var handle = int.MinValue;
            if (clave.HasValue)
                for (var i = 0; i < _tiempos.Rows.Count; i++)
                {
                    if (Convert.ToInt32(_tiempos.Rows[i]["IdTiempo"], System.Globalization.CultureInfo.InvariantCulture) != clave.Value) continue;
                    // Converts the data-source index into the view's row handle, which can differ
                    // from it.
                    handle = _view.GetRowHandle(i);
                    break;
                }

            _view.FocusedRowHandle = handle;
            if (handle == int.MinValue)
                _view.ClearSelection();
        }
        finally
        {
            _moviendoFoco = false;
        }
    }

    /// <summary>Muestra un tiempo en la ficha; <c>null</c> prepara la captura de uno nuevo, con el
    /// orden sugerido para que quede al final de la lista.</summary>
    private void IrA(int? clave)
    {
        // A key that is no longer loaded is treated as a new record.
        if (clave.HasValue && Renglon(clave) == null)
            clave = null;
        _idActual = clave;
        var fila = Renglon(clave);

        if (fila == null)
        {
            txtNombre.Text = string.Empty;
            // New-record defaults: it is placed at the end of the list and starts active.
            spOrden.Value = SiguienteOrden();
            chkInmediato.Checked = false;
            chkActivo.Checked = true;
        }
        else
        {
            txtNombre.Text = fila["Nombre"]?.ToString() ?? string.Empty;
            spOrden.Value = Convert.ToDecimal(fila["Orden"], System.Globalization.CultureInfo.InvariantCulture);
            chkInmediato.Checked = Convert.ToBoolean(fila["SaleDeInmediato"], System.Globalization.CultureInfo.InvariantCulture);
            chkActivo.Checked = Convert.ToBoolean(fila["Activo"], System.Globalization.CultureInfo.InvariantCulture);
        }

        lblNota.Text = Nota(fila);
        EnfocarRenglon(clave);
        // Taken after the fields are filled, so the values on screen become the baseline for
        // HayCambios.
        _huella.Tomar();
        if (fila == null) txtNombre.Focus();
    }

    /// <summary>Orden nuevo al final: el mayor de los tiempos que ya hay + 10, con tope en 99999.</summary>
    private decimal SiguienteOrden()
    {
        var mayor = 0;
        if (_tiempos != null)
            foreach (DataRow r in _tiempos.Rows)
                mayor = Math.Max(mayor, Convert.ToInt32(r["Orden"], System.Globalization.CultureInfo.InvariantCulture));
        // Orders 10, 20 and 35 give 45; an empty list gives 10; a highest order of 99995 is capped
        // at 99999, the spin's maximum.
        return Math.Min(99999, mayor + 10);
    }

    private static string Nota(DataRow? r)
    {
        if (r == null)
            return "Tiempo nuevo: se le da su nombre y su orden. Sale como botón al preguntar el "
                 + "tiempo en la comanda.";

        // DBNull counts as zero; the switch then picks the zero, singular or plural sentence.
        var articulos = r["Articulos"] == DBNull.Value ? 0 : Convert.ToInt32(r["Articulos"], System.Globalization.CultureInfo.InvariantCulture);
        string que = articulos switch
        {
            0 => "Ningún artículo lo trae como el suyo.",
            1 => "1 artículo lo trae como el suyo.",
            var n => $"{n} artículos lo traen como el suyo.",
        };
        return "El nombre es lo que dicen el botón, la comanda y el papel de cocina; cambiarlo "
             + "no mueve lo ya capturado. " + que;
    }

    /// <summary>Guarda la ficha. Devuelve <c>true</c> si guardó.</summary>
    private bool GuardarFicha()
    {
        // A name made only of spaces trims to empty and is rejected.
        var nombre = txtNombre.Text.Trim();
        if (nombre.Length == 0)
        {
            XtraMessageBox.Show(this, "Falta el nombre del tiempo: es lo que dicen el botón, la "
                + "comanda y el papel de cocina.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            txtNombre.Focus();
            return false;
        }

        try
        {
            var antes = _idActual;
            // _idActual is passed as is, null for a new record; the id returned is the one
            // reselected after the reload.
            var id = TiemposOrdenadoService.Guardar(antes, nombre, (int)spOrden.Value,
                chkInmediato.Checked, chkActivo.Checked);
            _descripcionGuardado = chkInmediato.Checked
                ? $"«{nombre}» se guardó: sale de inmediato, sin esperar su turno."
                : $"«{nombre}» se guardó con el orden {(int)spOrden.Value}.";
            // Reloading selects the saved id, which retakes the snapshot so no unsaved changes
            // remain.
            Cargar(id);
            return true;
        }
        catch (InvalidOperationException ex)
        {
            XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(this, "No se pudo guardar: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    /// <summary>
    /// Permiso de eliminar, consultando la base con cursor de espera. <c>false</c> sin diálogo si
    /// no hay nada que borrar; si no se puede, avisa el motivo y, cuando la alternativa es
    /// desactivarlo, ofrece hacerlo en ese momento.
    /// </summary>
    private bool PuedeEliminar()
    {
        // Returns false without a dialog when there is no current record or its row is no longer
        // loaded.
        if (_idActual is not { } id || Renglon(id) is not { } fila) return false;
        var nombre = fila["Nombre"]?.ToString() ?? string.Empty;

        BorradoCatalogoPlan.Resultado resultado;
        var cursorAntes = Cursor.Current;
        Cursor.Current = Cursors.WaitCursor;
        try
        {
            resultado = TiemposOrdenadoService.VerificarBorrado(id, nombre);
        }
        finally
        {
            // The cursor is restored even if VerificarBorrado throws; that exception still reaches
            // the caller.
            Cursor.Current = cursorAntes;
        }

        if (resultado.PuedeBorrar) return true;

        var yaInactivo = !Convert.ToBoolean(fila["Activo"], System.Globalization.CultureInfo.InvariantCulture);
        if (yaInactivo || string.IsNullOrWhiteSpace(resultado.Alternativa))
        {
            // Trim drops the blank lines left when Motivo is empty.
            XtraMessageBox.Show(this, (resultado.Motivo + "\n\n"
                + (yaInactivo ? "Ya está desactivado: no se ofrece en la comanda." : resultado.Alternativa!)).Trim(),
                "No se puede eliminar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // No is the default button, so pressing Enter does not deactivate.
        if (XtraMessageBox.Show(this, resultado.Motivo + "\n\n" + resultado.Alternativa + "\n\n¿Desactivarlo ahora?",
                "No se puede eliminar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return false;

        try
        {
            TiemposOrdenadoService.Desactivar(id);
            // Reloads the same record so its row shows greyed; the method still returns false, so
            // the delete never goes ahead.
            Cargar(id);
        }
        catch (InvalidOperationException ex)
        {
            XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(this, "No se pudo desactivar: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        return false;
    }

    private bool Eliminar(int id)
    {
        if (id <= 0) return false;
        try
        {
            // Después de borrar, la ficha pasa al tiempo vecino (el siguiente o, si no hay, el anterior).
            var siguiente = Vecino(id, anterior: false) ?? Vecino(id, anterior: true);
            TiemposOrdenadoService.Eliminar(id);
            Cargar(siguiente);
            return true;
        }
        catch (InvalidOperationException ex)
        {
            XtraMessageBox.Show(this, ex.Message, "No se puede eliminar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Reloads and stays on the same record, since it was not removed.
            Cargar(id);
            return false;
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(this, "No se pudo eliminar: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Docking follows reverse add order: tlpFicha takes the bottom, lblIntro the top, and _grid,
    /// added first, fills the rest.
    /// </summary>
    private void InitializeComponent()
    {
        lblIntro = new LabelControl();
        _grid = new DevExpress.XtraGrid.GridControl();
        _view = new DevExpress.XtraGrid.Views.Grid.GridView();
        tlpFicha = new TableLayoutPanel();
        lblN = new LabelControl();
        txtNombre = new TextEdit();
        lblO = new LabelControl();
        spOrden = new SpinEdit();
        chkInmediato = new CheckEdit();
        chkActivo = new CheckEdit();
        lblNota = new LabelControl();
        ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_view).BeginInit();
        tlpFicha.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)txtNombre.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)spOrden.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)chkInmediato.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)chkActivo.Properties).BeginInit();
        SuspendLayout();
        //
        // lblIntro
        //
        lblIntro.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblIntro.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblIntro.Dock = DockStyle.Top;
        lblIntro.Location = new Point(8, 8);
        lblIntro.Name = "lblIntro";
        lblIntro.Padding = new Padding(0, 0, 0, 8);
        lblIntro.Size = new Size(604, 34);
        lblIntro.TabIndex = 0;
        lblIntro.Text = "Los tiempos en que la cocina recibe la orden de la mesa: «Enviar a cocina» manda los "
                      + "tiempos ya llamados y el resto espera a «Mandar …». Salen en el orden de la "
                      + "columna «Orden», el menor primero.";
        //
        // _grid
        //
        _grid.Dock = DockStyle.Fill;
        _grid.Location = new Point(8, 42);
        _grid.MainView = _view;
        _grid.Name = "_grid";
        _grid.Size = new Size(604, 190);
        _grid.TabIndex = 1;
        _grid.ViewCollection.AddRange(new BaseView[] { _view });
        //
        // _view
        //
        _view.GridControl = _grid;
        _view.Name = "_view";
        _view.OptionsBehavior.Editable = false;
        _view.OptionsView.ShowGroupPanel = false;
        _view.OptionsView.ShowIndicator = false;
        _view.FocusedRowChanged += _view_FocusedRowChanged;
        _view.RowCellStyle += _view_RowCellStyle;
        //
        // tlpFicha
        //
        tlpFicha.AutoSize = true;
        tlpFicha.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpFicha.ColumnCount = 2;
        tlpFicha.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpFicha.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpFicha.Controls.Add(lblN, 0, 0);
        tlpFicha.Controls.Add(txtNombre, 1, 0);
        tlpFicha.Controls.Add(lblO, 0, 1);
        tlpFicha.Controls.Add(spOrden, 1, 1);
        tlpFicha.Controls.Add(chkInmediato, 1, 2);
        tlpFicha.Controls.Add(chkActivo, 1, 3);
        tlpFicha.Controls.Add(lblNota, 1, 4);
        tlpFicha.Dock = DockStyle.Bottom;
        tlpFicha.Location = new Point(8, 232);
        tlpFicha.Name = "tlpFicha";
        tlpFicha.Padding = new Padding(0, 8, 0, 0);
        tlpFicha.RowCount = 5;
        tlpFicha.RowStyles.Add(new RowStyle());
        tlpFicha.RowStyles.Add(new RowStyle());
        tlpFicha.RowStyles.Add(new RowStyle());
        tlpFicha.RowStyles.Add(new RowStyle());
        tlpFicha.RowStyles.Add(new RowStyle());
        tlpFicha.Size = new Size(604, 160);
        tlpFicha.TabIndex = 2;
        //
        // lblN
        //
        lblN.Anchor = AnchorStyles.Left;
        lblN.Margin = new Padding(3, 5, 10, 5);
        lblN.Name = "lblN";
        lblN.TabIndex = 0;
        lblN.Text = "Tiempo:";
        //
        // txtNombre
        //
        txtNombre.Dock = DockStyle.Fill;
        txtNombre.Margin = new Padding(3, 5, 3, 5);
        txtNombre.Name = "_txtNombre";
        txtNombre.Properties.MaxLength = 40;
        txtNombre.Properties.NullValuePrompt = "Entrada, Sopa, Plato fuerte, Postre, Bebidas…";
        txtNombre.Size = new Size(480, 22);
        txtNombre.TabIndex = 1;
        //
        // lblO
        //
        lblO.Anchor = AnchorStyles.Left;
        lblO.Margin = new Padding(3, 5, 10, 5);
        lblO.Name = "lblO";
        lblO.TabIndex = 2;
        lblO.Text = "Orden:";
        //
        // spOrden
        //
        spOrden.Anchor = AnchorStyles.Left;
        spOrden.Margin = new Padding(3, 5, 3, 5);
        spOrden.Name = "_spOrden";
        spOrden.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        spOrden.Properties.IsFloatValue = false;
        spOrden.Properties.MaxValue = new decimal(new int[] { 99999, 0, 0, 0 });
        spOrden.Properties.MinValue = new decimal(new int[] { 0, 0, 0, 0 });
        spOrden.Size = new Size(120, 22);
        spOrden.TabIndex = 3;
        //
        // chkInmediato
        //
        chkInmediato.Anchor = AnchorStyles.Left;
        chkInmediato.Margin = new Padding(3, 5, 3, 5);
        chkInmediato.Name = "_chkInmediato";
        chkInmediato.Properties.Caption = "Sale de inmediato: no espera su turno (por ejemplo, las bebidas)";
        chkInmediato.Size = new Size(460, 22);
        chkInmediato.TabIndex = 4;
        //
        // chkActivo
        //
        chkActivo.Anchor = AnchorStyles.Left;
        chkActivo.Margin = new Padding(3, 5, 3, 5);
        chkActivo.Name = "_chkActivo";
        chkActivo.Properties.Caption = "Activo: se ofrece al capturar en la comanda";
        chkActivo.Size = new Size(460, 22);
        chkActivo.TabIndex = 5;
        //
        // lblNota
        //
        lblNota.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblNota.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblNota.Dock = DockStyle.Fill;
        lblNota.Margin = new Padding(3, 2, 3, 4);
        lblNota.Name = "lblNota";
        lblNota.Size = new Size(480, 13);
        lblNota.TabIndex = 6;
        //
        // FrmTiemposOrdenado
        //
        ClientSize = new Size(620, 440);
        Controls.Add(_grid);
        Controls.Add(lblIntro);
        Controls.Add(tlpFicha);
        MinimumSize = new Size(520, 400);
        Name = "FrmTiemposOrdenado";
        Padding = new Padding(8);
        StartPosition = FormStartPosition.CenterParent;
        Text = "Tiempos de ordenado";
        Load += FrmTiemposOrdenado_Load;
        ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)_view).EndInit();
        tlpFicha.ResumeLayout(false);
        tlpFicha.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)txtNombre.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)spOrden.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)chkInmediato.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)chkActivo.Properties).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// InitializeComponent never assigns this, so it stays null and Dispose skips it.
    /// </summary>
    private System.ComponentModel.IContainer? components;
    private LabelControl lblIntro;
    private DevExpress.XtraGrid.GridControl _grid;
    private DevExpress.XtraGrid.Views.Grid.GridView _view;
    private TableLayoutPanel tlpFicha;
    private LabelControl lblN;
    /// <summary>
    /// Limited to 40 characters in the designer.
    /// </summary>
    private TextEdit txtNombre;
    private LabelControl lblO;
    /// <summary>
    /// Integer-only spin from 0 to 99999; GuardarFicha casts its value to int.
    /// </summary>
    private SpinEdit spOrden;
    private CheckEdit chkInmediato;
    private CheckEdit chkActivo;
    private LabelControl lblNota;
}
