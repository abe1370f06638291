/*
 * Keeps the catalog of extra article fields in a read-only DevExpress grid and lets the user
 * create, edit, activate or deactivate, and delete those field definitions. The grid is bound to a
 * DataTable that Recargar clears and refills from CamposArticuloRepo. Recargar also sets the
 * footer help text, depending on whether the read failed, came back empty or returned rows.
 * Editing goes through a dialog built in code that writes the controls back into the same
 * definition object, checks it with CampoLibreArticulo and saves it through the repository. Each
 * successful change ends with another Recargar.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Articulos;

namespace IxriZo.Articulos;

public class FrmCamposArticulo : XtraForm
{
    public FrmCamposArticulo()
    {
        InitializeComponent();
        // ConfigurarUi uses vistaCampos and gridCampos, which InitializeComponent creates, so
        // swapping these two calls would fail on null controls.
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        Reportes.GridViewHelper.AplicarTodasMejoras(vistaCampos);

        // Column order must match the positional values passed to Rows.Add in Recargar.
        // Seleccionado reads the Id column back. Obligatorio and Activo are stored as text, so the
        // grid shows words instead of check boxes.
        _dt.Columns.Add("Id", typeof(int));
        _dt.Columns.Add("Nombre", typeof(string));
        _dt.Columns.Add("Tipo", typeof(string));
        _dt.Columns.Add("Opciones", typeof(string));
        _dt.Columns.Add("Obligatorio", typeof(string));
        _dt.Columns.Add("Activo", typeof(string));
        _dt.Columns.Add("Orden", typeof(int));
        gridCampos.DataSource = _dt;
    }

    private void FrmCamposArticulo_Load(object sender, EventArgs e)
    {
        Recargar();
    }

    private void ChkVerInactivos_CheckedChanged(object sender, EventArgs e)
    {
        Recargar();
    }

    private void Recargar()
    {
        // Clearing before the read means rows from an earlier read never mix with the new result.
        _dt.Rows.Clear();
        // An unchecked box passes true. Seleccionado passes false, the same value used when
        // inactive rows are shown, so its lookup can match any row the grid lists.
        List<DefinicionCampoArticulo> campos = CamposArticuloRepo.Definiciones(
            !chkVerInactivos.Checked, out bool fallo);

        foreach (DefinicionCampoArticulo c in campos)
        {
            // A non-mandatory field shows an empty cell, while an inactive one shows "No".
            _dt.Rows.Add(c.Id, c.Nombre, c.Tipo.ToString(), c.Opciones,
                c.Obligatorio ? "Sí" : "", c.Activo ? "Sí" : "No", c.Orden);
        }

        // The failure case is tested first, so an empty list caused by a failed read does not get
        // the "no fields yet" text.
        if (fallo)
        {
            lblAyuda.Text = "No se pudo leer el catálogo de campos. Revise la conexión o " +
                "verifique las tablas del sistema.";
        }
        else if (campos.Count == 0)
        {
            lblAyuda.Text = "Todavía no hay campos adicionales. Los que dé de alta aquí " +
                "aparecerán en la ficha de cada artículo.";
        }
        else
        {
            lblAyuda.Text = "Los campos activos aparecen en la ficha de cada artículo. " +
                "Un campo ya capturado no se borra: se desactiva.";
        }
        // Column widths are fitted after each refill, so they follow the new content.
        vistaCampos.BestFitColumns();
    }

    /// <summary>Definición completa de la fila con el foco. Lo que muestra la lista
    /// resume (por ejemplo, las opciones del tipo Lista van unidas con <c>|</c>), así que
    /// la edición relee el catálogo para partir de los datos tal como están grabados.</summary>
    private DefinicionCampoArticulo? Seleccionado()
    {
        // A negative handle means there is no focused data row, for example when the grid is
        // empty.
        int fila = vistaCampos.FocusedRowHandle;
        if (fila < 0)
        {
            return null;
        }
        object? idValor = vistaCampos.GetRowCellValue(fila, "Id");
        if (idValor == null || idValor == DBNull.Value)
        {
            return null;
        }
        int idCampo = Convert.ToInt32(idValor);
        // The whole catalog is read again on every selection. If the row's Id is no longer in the
        // catalog, the result is null and callers show "Seleccione un campo."
        return CamposArticuloRepo.Definiciones(false, out _)
            .FirstOrDefault(c => c.Id == idCampo);
    }

    private void BtnNuevo_Click(object sender, EventArgs e)
    {
        // Editar treats any Id other than a positive one as a new field, both for the dialog title
        // and the default Activo state.
        Editar(new DefinicionCampoArticulo());
    }

    private void BtnEditar_Click(object sender, EventArgs e)
    {
        DefinicionCampoArticulo? campo = Seleccionado();
        if (campo == null)
        {
            Avisar("Seleccione un campo.");
            return;
        }
        Editar(campo);
    }

    private void VistaCampos_DoubleClick(object sender, EventArgs e)
    {
        BtnEditar_Click(sender, e);
    }

    private void BtnDesactivar_Click(object sender, EventArgs e)
    {
        DefinicionCampoArticulo? campo = Seleccionado();
        if (campo == null)
        {
            Avisar("Seleccione un campo.");
            return;
        }
        // No se borra nada: lo ya capturado sigue viéndose en la ficha del artículo.
        campo.Activo = !campo.Activo;
        // The flag is flipped on a fresh copy from Seleccionado. If saving fails, that copy is
        // dropped and the grid is left as it was. A result of zero or less counts as failure, and
        // the error text is shown.
        if (CamposArticuloRepo.GuardarDefinicion(campo, out string error) <= 0)
        {
            Avisar(error);
            return;
        }
        Recargar();
    }

    private void BtnBorrar_Click(object sender, EventArgs e)
    {
        DefinicionCampoArticulo? campo = Seleccionado();
        if (campo == null)
        {
            Avisar("Seleccione un campo.");
            return;
        }
        // RevisarBorrado decides from the number of articles using the field whether deletion is
        // allowed. The confirmation only appears once that check passes, and its default button is
        // No.
        int usado = CamposArticuloRepo.ArticulosQueLoUsan(campo.Id);
        DictamenCampo dictamen = CampoLibreArticulo.RevisarBorrado(campo, usado);
        if (!dictamen.Valido)
        {
            Avisar(dictamen.Motivo);
            return;
        }
        DialogResult confirmar = XtraMessageBox.Show(
            "¿Borrar el campo «" + campo.Nombre + "»?\r\n\r\nNadie lo ha capturado todavía, " +
            "así que no deja hueco en ningún artículo.",
            "Borrar campo", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2);
        if (confirmar != DialogResult.Yes)
        {
            return;
        }
        if (!CamposArticuloRepo.Borrar(campo, out string error))
        {
            Avisar(error);
            return;
        }
        Recargar();
    }

    private void BtnCerrar_Click(object sender, EventArgs e)
    {
        Close();
    }

    private static void Avisar(string texto)
    {
        XtraMessageBox.Show(texto, "Campos adicionales", MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    /// <summary>Alta o corrección de una definición en un diálogo armado en código.</summary>
    private void Editar(DefinicionCampoArticulo campo)
    {
        // The using declaration disposes the dialog and the controls added to it once Editar
        // returns.
        using var dlg = new XtraForm
        {
            Text = campo.Id > 0 ? "Editar campo" : "Nuevo campo",
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog,
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            ClientSize = new System.Drawing.Size(520, 250)
        };

        var lblNombre = new LabelControl
        {
            Text = "Nombre:",
            Location = new System.Drawing.Point(16, 20)
        };
        var txtNombre = new TextEdit
        {
            Location = new System.Drawing.Point(120, 17),
            Width = 380,
            EditValue = campo.Nombre
        };
        txtNombre.Properties.MaxLength = 60;

        var lblTipo = new LabelControl
        {
            Text = "Tipo:",
            Location = new System.Drawing.Point(16, 54)
        };
        var cmbTipo = new ComboBoxEdit
        {
            Location = new System.Drawing.Point(120, 51),
            Width = 200
        };
        cmbTipo.Properties.TextEditStyle =
            DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
        // Items are added in the enum's declaration order, and SelectedIndex below is set from the
        // enum's numeric value. This relies on each value matching its position.
        foreach (TipoCampoArticulo t in Enum.GetValues<TipoCampoArticulo>())
        {
            cmbTipo.Properties.Items.Add(t.ToString());
        }
        cmbTipo.SelectedIndex = (int)campo.Tipo;

        var lblOpciones = new LabelControl
        {
            Text = "Opciones:",
            Location = new System.Drawing.Point(16, 88)
        };
        var txtOpciones = new TextEdit
        {
            Location = new System.Drawing.Point(120, 85),
            Width = 380,
            EditValue = campo.Opciones,
            ToolTip = "Solo para el tipo Lista. Separe las opciones con «|», " +
                " por ejemplo:  Rojo|Verde|Azul"
        };

        var chkOblig = new CheckEdit
        {
            Text = "Obligatorio (no deja guardar el artículo sin capturarlo)",
            Location = new System.Drawing.Point(120, 118),
            Width = 380,
            Checked = campo.Obligatorio
        };
        // New fields (Id 0) start checked as active. Existing ones keep their stored state.
        var chkActivo = new CheckEdit
        {
            Text = "Activo (aparece en la ficha del artículo)",
            Location = new System.Drawing.Point(120, 142),
            Width = 380,
            Checked = campo.Id == 0 || campo.Activo
        };

        var lblOrden = new LabelControl
        {
            Text = "Orden:",
            Location = new System.Drawing.Point(16, 174)
        };
        var spnOrden = new SpinEdit
        {
            Location = new System.Drawing.Point(120, 171),
            Width = 90,
            EditValue = campo.Orden
        };
        // Integer-only input, so Convert.ToInt32 in the save handler gets a whole number.
        spnOrden.Properties.IsFloatValue = false;

        // With DialogResult None, clicking Guardar does not close the dialog by itself. It stays
        // open while validation or saving fails, and the handler sets OK only after a successful
        // save.
        var btnGuardar = new SimpleButton
        {
            Text = "&Guardar",
            Location = new System.Drawing.Point(300, 205),
            Size = new System.Drawing.Size(100, 30),
            DialogResult = DialogResult.None
        };
        var btnCancelar = new SimpleButton
        {
            Text = "Cancelar",
            Location = new System.Drawing.Point(408, 205),
            Size = new System.Drawing.Size(100, 30),
            DialogResult = DialogResult.Cancel
        };
        // Values are written straight into campo, so a rejected attempt leaves them there. The
        // next click in the same dialog overwrites them again.
        btnGuardar.Click += (_, __) =>
        {
            campo.Nombre = txtNombre.Text.Trim();
            // The type is parsed back from the combo text. Text that does not parse falls back to
            // enum value 0.
            campo.Tipo = (TipoCampoArticulo)(Enum.TryParse(cmbTipo.Text, out TipoCampoArticulo t)
                ? (int)t : 0);
            campo.Opciones = txtOpciones.Text.Trim();
            campo.Obligatorio = chkOblig.Checked;
            campo.Activo = chkActivo.Checked;
            campo.Orden = Convert.ToInt32(spnOrden.Value);

            // The definition is checked before any repository call, so invalid definitions never
            // reach GuardarDefinicion.
            DictamenCampo dictamen = CampoLibreArticulo.RevisarDefinicion(campo);
            if (!dictamen.Valido)
            {
                Avisar(dictamen.Motivo);
                return;
            }
            if (CamposArticuloRepo.GuardarDefinicion(campo, out string error) <= 0)
            {
                Avisar(error);
                return;
            }
            dlg.DialogResult = DialogResult.OK;
            dlg.Close();
        };

        dlg.Controls.AddRange(new System.Windows.Forms.Control[]
        {
            lblNombre, txtNombre, lblTipo, cmbTipo, lblOpciones, txtOpciones,
            chkOblig, chkActivo, lblOrden, spnOrden, btnGuardar, btnCancelar
        });
        // Enter runs the Guardar handler and Escape closes the dialog with Cancel.
        dlg.AcceptButton = btnGuardar;
        dlg.CancelButton = btnCancelar;

        // The list is reloaded only after a successful save. Cancelling leaves the grid untouched.
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            Recargar();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        panelBotones = new System.Windows.Forms.FlowLayoutPanel();
        btnNuevo = new DevExpress.XtraEditors.SimpleButton();
        btnEditar = new DevExpress.XtraEditors.SimpleButton();
        btnDesactivar = new DevExpress.XtraEditors.SimpleButton();
        btnBorrar = new DevExpress.XtraEditors.SimpleButton();
        btnCerrar = new DevExpress.XtraEditors.SimpleButton();
        chkVerInactivos = new DevExpress.XtraEditors.CheckEdit();
        gridCampos = new DevExpress.XtraGrid.GridControl();
        vistaCampos = new DevExpress.XtraGrid.Views.Grid.GridView();
        panelPie = new DevExpress.XtraEditors.PanelControl();
        lblAyuda = new DevExpress.XtraEditors.LabelControl();
        SuspendLayout();
        // panelBotones
        panelBotones.AutoSize = true;
        panelBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        panelBotones.Dock = System.Windows.Forms.DockStyle.Top;
        panelBotones.Location = new System.Drawing.Point(0, 0);
        panelBotones.MinimumSize = new System.Drawing.Size(0, 46);
        panelBotones.Name = "panelBotones";
        panelBotones.Padding = new System.Windows.Forms.Padding(8);
        panelBotones.Size = new System.Drawing.Size(820, 46);
        panelBotones.TabIndex = 0;
        panelBotones.WrapContents = true;
        // btnNuevo
        btnNuevo.Name = "btnNuevo";
        btnNuevo.Size = new System.Drawing.Size(100, 28);
        btnNuevo.TabIndex = 0;
        btnNuevo.Text = "&Nuevo campo";
        btnNuevo.Click += new System.EventHandler(BtnNuevo_Click);
        // btnEditar
        btnEditar.Name = "btnEditar";
        btnEditar.Size = new System.Drawing.Size(90, 28);
        btnEditar.TabIndex = 1;
        btnEditar.Text = "&Editar";
        btnEditar.Click += new System.EventHandler(BtnEditar_Click);
        // btnDesactivar
        btnDesactivar.Name = "btnDesactivar";
        btnDesactivar.Size = new System.Drawing.Size(130, 28);
        btnDesactivar.TabIndex = 2;
        btnDesactivar.Text = "Activar / &desactivar";
        btnDesactivar.Click += new System.EventHandler(BtnDesactivar_Click);
        // btnBorrar
        btnBorrar.Name = "btnBorrar";
        btnBorrar.Size = new System.Drawing.Size(90, 28);
        btnBorrar.TabIndex = 3;
        btnBorrar.Text = "&Borrar";
        btnBorrar.Click += new System.EventHandler(BtnBorrar_Click);
        // chkVerInactivos
        chkVerInactivos.Name = "chkVerInactivos";
        chkVerInactivos.Size = new System.Drawing.Size(180, 20);
        chkVerInactivos.TabIndex = 4;
        chkVerInactivos.Text = "Ver también los desactivados";
        chkVerInactivos.CheckedChanged += new System.EventHandler(ChkVerInactivos_CheckedChanged);
        // btnCerrar
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new System.Drawing.Size(100, 28);
        btnCerrar.TabIndex = 5;
        btnCerrar.Text = "&Cerrar";
        btnCerrar.Click += new System.EventHandler(BtnCerrar_Click);
        // gridCampos
        gridCampos.Dock = System.Windows.Forms.DockStyle.Fill;
        gridCampos.Location = new System.Drawing.Point(0, 46);
        gridCampos.MainView = vistaCampos;
        gridCampos.Name = "gridCampos";
        gridCampos.Size = new System.Drawing.Size(820, 360);
        gridCampos.TabIndex = 1;
        gridCampos.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { vistaCampos });
        // vistaCampos
        vistaCampos.GridControl = gridCampos;
        vistaCampos.Name = "vistaCampos";
        vistaCampos.OptionsBehavior.Editable = false;
        vistaCampos.OptionsView.ShowGroupPanel = false;
        vistaCampos.DoubleClick += new System.EventHandler(VistaCampos_DoubleClick);
        // panelPie
        panelPie.Dock = System.Windows.Forms.DockStyle.Bottom;
        panelPie.Location = new System.Drawing.Point(0, 406);
        panelPie.Name = "panelPie";
        panelPie.Size = new System.Drawing.Size(820, 34);
        panelPie.TabIndex = 2;
        // lblAyuda
        lblAyuda.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblAyuda.Dock = System.Windows.Forms.DockStyle.Fill;
        lblAyuda.Location = new System.Drawing.Point(2, 2);
        lblAyuda.Name = "lblAyuda";
        lblAyuda.Padding = new System.Windows.Forms.Padding(10, 0, 10, 0);
        lblAyuda.Size = new System.Drawing.Size(816, 30);
        lblAyuda.TabIndex = 0;
        lblAyuda.Text = "Los campos activos aparecen en la ficha de cada artículo. " +
            "Un campo ya capturado no se borra: se desactiva.";
        // FrmCamposArticulo
        ClientSize = new System.Drawing.Size(820, 440);
        Controls.Add(gridCampos);
        Controls.Add(panelPie);
        Controls.Add(panelBotones);
        MinimumSize = new System.Drawing.Size(640, 320);
        Name = "FrmCamposArticulo";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        Text = "Campos adicionales de artículos";
        panelBotones.Controls.Add(btnNuevo);
        panelBotones.Controls.Add(btnEditar);
        panelBotones.Controls.Add(btnDesactivar);
        panelBotones.Controls.Add(btnBorrar);
        panelBotones.Controls.Add(chkVerInactivos);
        panelBotones.Controls.Add(btnCerrar);
        panelPie.Controls.Add(lblAyuda);
        Load += new System.EventHandler(FrmCamposArticulo_Load);
        ResumeLayout(false);
    }

    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.FlowLayoutPanel panelBotones;
    private DevExpress.XtraEditors.SimpleButton btnNuevo;
    private DevExpress.XtraEditors.SimpleButton btnEditar;
    private DevExpress.XtraEditors.SimpleButton btnDesactivar;
    private DevExpress.XtraEditors.SimpleButton btnBorrar;
    private DevExpress.XtraEditors.SimpleButton btnCerrar;
    private DevExpress.XtraEditors.CheckEdit chkVerInactivos;
    private DevExpress.XtraGrid.GridControl gridCampos;
    private DevExpress.XtraGrid.Views.Grid.GridView vistaCampos;
    private DevExpress.XtraEditors.PanelControl panelPie;
    private DevExpress.XtraEditors.LabelControl lblAyuda;

    /// <summary>
    /// The grid's data source. Recargar only changes its rows, so the binding set in ConfigurarUi
    /// stays on this one instance.
    /// </summary>
    private readonly System.Data.DataTable _dt = new();
}
