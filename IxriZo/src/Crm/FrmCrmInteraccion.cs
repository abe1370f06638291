/*
 * Dialog that records one interaction with a prospect. The caller must call Preparar before
 * showing it, because Load uses the prospect id and the proposed follow-up stored there to fill
 * the type, channel, opportunity and pending follow-up lookups. Load then sets the interaction
 * date to the current time. The quick buttons fill the next follow-up date by the index kept in
 * their Tag. Registrar requires a date, builds an InteraccionRegistro from the controls and passes
 * it, with the chosen follow-up, to CrmService; the dialog closes with OK only when that call
 * succeeds.
 */
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Configuracion;
using IxriZo.Core.Crm;
using IxriZo.Helpers;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Crm;

/// <summary>
/// Registro de una interacción con un prospecto. Toma la fecha actual como dato inicial. Si se
/// abrió desde un seguimiento pendiente, lo propone como el que se atiende.
/// </summary>
public sealed class FrmCrmInteraccion : XtraForm
{
    /// <summary>
    /// Set only by Preparar and read by Load and Registrar; it stays 0 if Preparar is never called.
    /// </summary>
    private int _idProspecto;
    /// <summary>
    /// Follow-up id proposed by the caller; Load selects it only if it is among the prospect's
    /// pending follow-ups.
    /// </summary>
    private int? _atiende;

    private System.ComponentModel.IContainer? components = null;
    private TableLayoutPanel tlp;
    private LabelControl lblProspecto;
    private LabelControl lblTipo;
    private LookUpEdit lueTipo;
    private LabelControl lblCanal;
    private LookUpEdit lueCanal;
    private LabelControl lblFecha;
    private DateEdit dteFecha;
    private LabelControl lblOportunidad;
    private LookUpEdit lueOportunidad;
    private LabelControl lblResultado;
    private TextEdit txtResultado;
    private LabelControl lblNotas;
    private MemoEdit memoNotas;
    private LabelControl lblSeguimiento;
    private FlowLayoutPanel flowSeguimiento;
    private DateEdit dteSeguimiento;
    private SimpleButton btnManana;
    private SimpleButton btnTresDias;
    private SimpleButton btnSemana;
    private LabelControl lblAtiende;
    private LookUpEdit lueAtiende;
    private FlowLayoutPanel flowBotones;
    private SimpleButton btnCancelar;
    private SimpleButton btnRegistrar;

    public FrmCrmInteraccion()
    {
        InitializeComponent();

        // Fuera de InitializeComponent: el diseñador corre ese método y rompe la apertura del diseño.
        TablaAcomodo.AjustarRenglonesAlEditor(this);

        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        Diseno.Rotulo(lblProspecto, Diseno.Tipo.Titulo3);
        CrmUi.Principal(btnRegistrar);
    }

    /// <summary>
    /// Indica el prospecto y, si la interacción atiende un seguimiento, cuál es.
    /// </summary>
    public void Preparar(int idProspecto, string nombreProspecto, int? idSeguimientoQueAtiende = null)
    {
        _idProspecto = idProspecto;
        _atiende = idSeguimientoQueAtiende;
        lblProspecto.Text = nombreProspecto;
    }

    private void FrmCrmInteraccion_Load(object? sender, EventArgs e)
    {
        // Load needs Preparar to have run already, since it queries by _idProspecto.
        if (!CrmUi.Intentar(this, "Registrar interacción", () =>
        {
            var c = CrmContexto.Actual();

            LlenarUnica(lueTipo,
                CrmService.Opciones(CrmService.Catalogo.TipoInteraccion), "(elija el tipo)");
            LlenarUnica(lueCanal,
                CrmService.Opciones(CrmService.Catalogo.CanalInteraccion), "(elija el canal)");
            CrmUi.Llenar(lueOportunidad,
                CrmService.OportunidadesParaElegir(_idProspecto, c), "(de ninguna en particular)");

            var pendientes = CrmService.SeguimientosPendientesDe(_idProspecto, c);
            CrmUi.Llenar(lueAtiende, pendientes,
                pendientes.Count == 0 ? "(no tiene seguimientos pendientes)" : "(no atiende ninguno)");
            // The disabled state tells btnRegistrar_Click to ignore this lookup entirely.
            lueAtiende.Enabled = pendientes.Count > 0;

            // A proposed id that is no longer pending, for example one already attended, is
            // dropped silently, and the lookup stays on its empty text.
            if (_atiende is { } atiende
                && pendientes.Any(p => p.Id == atiende))
            {
                lueAtiende.EditValue = atiende;
            }
        }))
        {
            // Si no se pudo cargar, no tiene caso quedarse.
            BeginInvoke(Close);

            return;
        }

        // Reached only when loading succeeded, because the failure branch returns before this
        // line.
        dteFecha.EditValue = HorarioSistema.Ahora();
    }

    /// <summary>
    /// Cuando la tabla deja una sola opción se muestra ya elegida.
    /// </summary>
    private static void LlenarUnica(LookUpEdit lue, List<CrmOpcion> opciones, string textoVacio)
    {
        CrmUi.Llenar(lue, opciones, textoVacio);

        // With exactly one active channel it is shown as already chosen; with zero or several, the
        // lookup stays empty until the user picks one.
        if (opciones.Count == 1)
        {
            lue.EditValue = opciones[0].Id;
        }
    }

    private void btnFechaRapida_Click(object? sender, EventArgs e)
    {
        // El índice de la fecha rápida se guardó en el Tag del botón.
        if (sender is not SimpleButton { Tag: int indice })
        {
            return;
        }

        var fechas = PresentacionCrm.FechasRapidas(HorarioSistema.Ahora());

        // Tags are 0, 1 and 2 for Mañana, En 3 días and En una semana; an index past the end of
        // the returned list leaves the date unchanged.
        if (indice >= 0 && indice < fechas.Count)
        {
            dteSeguimiento.EditValue = fechas[indice].Fecha;
        }
    }

    /// <summary>
    /// Vacía el campo opcional con el botón de borrar.
    /// </summary>
    private void lueOpcional_ButtonClick(object? sender, ButtonPressedEventArgs e)
    {
        // Only the Delete button clears the value; the Combo button opens the list as usual. This
        // handler serves both lueOportunidad and lueAtiende.
        if (e.Button.Kind == ButtonPredefines.Delete && sender is LookUpEdit lue)
        {
            lue.EditValue = null;
        }
    }

    private void btnRegistrar_Click(object? sender, EventArgs e)
    {
        // Only the date is checked here; type and channel are left to the service.
        if (dteFecha.EditValue is not DateTime fecha)
        {
            XtraMessageBox.Show(this, "Indique la fecha y la hora de la interacción.", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Information);

            dteFecha.Focus();

            return;
        }

        // An unselected type or channel is passed as 0, an unselected opportunity as null, and an
        // empty follow-up date as null.
        var registro = new InteraccionRegistro
        {
            IdProspecto = _idProspecto,
            IdOportunidad = CrmUi.Valor(lueOportunidad),
            IdTipoInteraccion = CrmUi.Valor(lueTipo) ?? 0,
            IdCanal = CrmUi.Valor(lueCanal) ?? 0,
            Fecha = fecha,
            Resultado = txtResultado.Text,
            Notas = memoNotas.Text,
            FechaProximoSeguimiento = dteSeguimiento.EditValue is DateTime proximo ? proximo : null,
        };

        if (!CrmUi.Intentar(this, "Registrar interacción", () =>
        {
            // Sólo cuenta si se ofreció: con la lista vacía la casilla ni se usa.
            var atendido = lueAtiende.Enabled ? CrmUi.Valor(lueAtiende) : null;

            CrmService.RegistrarInteraccion(registro, atendido, CrmContexto.Actual());
        }))
        {
            // When Intentar returns false, the dialog stays open so the entered data is kept for
            // another try.
            return;
        }

        // DialogResult avisa a quien abrió la pantalla que se registró la interacción.
        DialogResult = DialogResult.OK;

        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Ten auto-sized rows except the notes row, which takes the leftover height; the quick-date
    /// buttons keep their index into FechasRapidas in Tag.
    /// </summary>
    private void InitializeComponent()
    {
        tlp = new TableLayoutPanel();
        lblProspecto = new LabelControl();
        lblTipo = new LabelControl();
        lueTipo = new LookUpEdit();
        lblCanal = new LabelControl();
        lueCanal = new LookUpEdit();
        lblFecha = new LabelControl();
        dteFecha = new DateEdit();
        lblOportunidad = new LabelControl();
        lueOportunidad = new LookUpEdit();
        lblResultado = new LabelControl();
        txtResultado = new TextEdit();
        lblNotas = new LabelControl();
        memoNotas = new MemoEdit();
        lblSeguimiento = new LabelControl();
        flowSeguimiento = new FlowLayoutPanel();
        dteSeguimiento = new DateEdit();
        btnManana = new SimpleButton();
        btnTresDias = new SimpleButton();
        btnSemana = new SimpleButton();
        lblAtiende = new LabelControl();
        lueAtiende = new LookUpEdit();
        flowBotones = new FlowLayoutPanel();
        btnCancelar = new SimpleButton();
        btnRegistrar = new SimpleButton();
        tlp.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)lueTipo.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)lueCanal.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dteFecha.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dteFecha.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)lueOportunidad.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)txtResultado.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)memoNotas.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dteSeguimiento.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dteSeguimiento.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)lueAtiende.Properties).BeginInit();
        flowSeguimiento.SuspendLayout();
        flowBotones.SuspendLayout();
        SuspendLayout();
        //
        // tlp
        //
        tlp.ColumnCount = 2;
        tlp.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlp.Controls.Add(lblProspecto, 0, 0);
        tlp.Controls.Add(lblTipo, 0, 1);
        tlp.Controls.Add(lueTipo, 1, 1);
        tlp.Controls.Add(lblCanal, 0, 2);
        tlp.Controls.Add(lueCanal, 1, 2);
        tlp.Controls.Add(lblFecha, 0, 3);
        tlp.Controls.Add(dteFecha, 1, 3);
        tlp.Controls.Add(lblOportunidad, 0, 4);
        tlp.Controls.Add(lueOportunidad, 1, 4);
        tlp.Controls.Add(lblResultado, 0, 5);
        tlp.Controls.Add(txtResultado, 1, 5);
        tlp.Controls.Add(lblNotas, 0, 6);
        tlp.Controls.Add(memoNotas, 1, 6);
        tlp.Controls.Add(lblSeguimiento, 0, 7);
        tlp.Controls.Add(flowSeguimiento, 1, 7);
        tlp.Controls.Add(lblAtiende, 0, 8);
        tlp.Controls.Add(lueAtiende, 1, 8);
        tlp.Controls.Add(flowBotones, 0, 9);
        tlp.SetColumnSpan(lblProspecto, 2);
        tlp.SetColumnSpan(flowBotones, 2);
        tlp.Dock = DockStyle.Fill;
        tlp.Name = "tlp";
        tlp.Padding = new Padding(8);
        tlp.RowCount = 10;
        tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlp.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlp.TabIndex = 0;
        //
        // lblProspecto
        //
        lblProspecto.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblProspecto.Dock = DockStyle.Fill;
        lblProspecto.Name = "lblProspecto";
        lblProspecto.Padding = new Padding(0, 0, 0, 6);
        lblProspecto.Text = "Interacción";
        //
        // lblTipo
        //
        lblTipo.Anchor = AnchorStyles.Left;
        lblTipo.Name = "lblTipo";
        lblTipo.Text = "Tipo de interacción *";
        //
        // lueTipo
        //
        lueTipo.Dock = DockStyle.Fill;
        lueTipo.Name = "lueTipo";
        lueTipo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        lueTipo.TabIndex = 1;
        //
        // lblCanal
        //
        lblCanal.Anchor = AnchorStyles.Left;
        lblCanal.Name = "lblCanal";
        lblCanal.Text = "Canal *";
        //
        // lueCanal
        //
        lueCanal.Dock = DockStyle.Fill;
        lueCanal.Name = "lueCanal";
        lueCanal.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        lueCanal.TabIndex = 2;
        //
        // lblFecha
        //
        lblFecha.Anchor = AnchorStyles.Left;
        lblFecha.Name = "lblFecha";
        lblFecha.Text = "Fecha y hora *";
        //
        // dteFecha
        //
        dteFecha.Dock = DockStyle.Fill;
        dteFecha.EditValue = null;
        dteFecha.Name = "dteFecha";
        dteFecha.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        dteFecha.Properties.CalendarTimeEditing = DefaultBoolean.True;
        dteFecha.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        dteFecha.Properties.DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";
        dteFecha.Properties.DisplayFormat.FormatType = FormatType.DateTime;
        dteFecha.Properties.EditFormat.FormatString = "dd/MM/yyyy HH:mm";
        dteFecha.Properties.EditFormat.FormatType = FormatType.DateTime;
        dteFecha.Properties.Mask.EditMask = "dd/MM/yyyy HH:mm";
        dteFecha.Size = new Size(170, 22);
        dteFecha.TabIndex = 3;
        //
        // lblOportunidad
        //
        lblOportunidad.Anchor = AnchorStyles.Left;
        lblOportunidad.Name = "lblOportunidad";
        lblOportunidad.Text = "Oportunidad";
        //
        // lueOportunidad
        //
        lueOportunidad.Dock = DockStyle.Fill;
        lueOportunidad.Name = "lueOportunidad";
        lueOportunidad.Properties.Buttons.AddRange(new EditorButton[]
        {
            new EditorButton(ButtonPredefines.Combo),
            new EditorButton(ButtonPredefines.Delete),
        });
        lueOportunidad.TabIndex = 4;
        lueOportunidad.ButtonClick += lueOpcional_ButtonClick;
        //
        // lblResultado
        //
        lblResultado.Anchor = AnchorStyles.Left;
        lblResultado.Name = "lblResultado";
        lblResultado.Text = "Resultado";
        //
        // txtResultado
        //
        txtResultado.Dock = DockStyle.Fill;
        txtResultado.Name = "txtResultado";
        txtResultado.Properties.MaxLength = 200;
        txtResultado.Properties.NullValuePrompt = "En una línea: qué se acordó o qué quedó pendiente";
        txtResultado.TabIndex = 5;
        //
        // lblNotas
        //
        lblNotas.Anchor = AnchorStyles.Left;
        lblNotas.Name = "lblNotas";
        lblNotas.Text = "Notas";
        //
        // memoNotas
        //
        memoNotas.Dock = DockStyle.Fill;
        memoNotas.Name = "memoNotas";
        memoNotas.Size = new Size(300, 60);
        memoNotas.TabIndex = 6;
        //
        // lblSeguimiento
        //
        lblSeguimiento.Anchor = AnchorStyles.Left;
        lblSeguimiento.Name = "lblSeguimiento";
        lblSeguimiento.Text = "Próximo seguimiento";
        //
        // dteSeguimiento
        //
        dteSeguimiento.Margin = new Padding(0, 3, 8, 3);
        dteSeguimiento.EditValue = null;
        dteSeguimiento.Name = "dteSeguimiento";
        dteSeguimiento.Properties.AllowNullInput = DefaultBoolean.True;
        dteSeguimiento.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        dteSeguimiento.Properties.CalendarTimeEditing = DefaultBoolean.True;
        dteSeguimiento.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        dteSeguimiento.Properties.DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";
        dteSeguimiento.Properties.DisplayFormat.FormatType = FormatType.DateTime;
        dteSeguimiento.Properties.EditFormat.FormatString = "dd/MM/yyyy HH:mm";
        dteSeguimiento.Properties.EditFormat.FormatType = FormatType.DateTime;
        dteSeguimiento.Properties.Mask.EditMask = "dd/MM/yyyy HH:mm";
        dteSeguimiento.Properties.NullText = "(sin seguimiento)";
        dteSeguimiento.Size = new Size(170, 22);
        dteSeguimiento.TabIndex = 7;
        //
        // flowSeguimiento
        //
        flowSeguimiento.AutoSize = true;
        flowSeguimiento.Controls.Add(dteSeguimiento);
        flowSeguimiento.Controls.Add(btnManana);
        flowSeguimiento.Controls.Add(btnTresDias);
        flowSeguimiento.Controls.Add(btnSemana);
        flowSeguimiento.Dock = DockStyle.Fill;
        flowSeguimiento.Margin = new Padding(0);
        flowSeguimiento.Name = "flowSeguimiento";
        flowSeguimiento.TabIndex = 7;
        //
        // btnManana
        //
        btnManana.Name = "btnManana";
        btnManana.Size = new Size(70, 24);
        btnManana.Tag = 0;
        btnManana.Text = "Mañana";
        btnManana.Click += btnFechaRapida_Click;
        //
        // btnTresDias
        //
        btnTresDias.Name = "btnTresDias";
        btnTresDias.Size = new Size(76, 24);
        btnTresDias.Tag = 1;
        btnTresDias.Text = "En 3 días";
        btnTresDias.Click += btnFechaRapida_Click;
        //
        // btnSemana
        //
        btnSemana.Name = "btnSemana";
        btnSemana.Size = new Size(100, 24);
        btnSemana.Tag = 2;
        btnSemana.Text = "En una semana";
        btnSemana.Click += btnFechaRapida_Click;
        //
        // lblAtiende
        //
        lblAtiende.Anchor = AnchorStyles.Left;
        lblAtiende.Name = "lblAtiende";
        lblAtiende.Text = "Atiende el seguimiento";
        //
        // lueAtiende
        //
        lueAtiende.Dock = DockStyle.Fill;
        lueAtiende.Name = "lueAtiende";
        lueAtiende.Properties.Buttons.AddRange(new EditorButton[]
        {
            new EditorButton(ButtonPredefines.Combo),
            new EditorButton(ButtonPredefines.Delete),
        });
        lueAtiende.TabIndex = 8;
        lueAtiende.ButtonClick += lueOpcional_ButtonClick;
        //
        // flowBotones
        //
        flowBotones.AutoSize = true;
        flowBotones.Controls.Add(btnCancelar);
        flowBotones.Controls.Add(btnRegistrar);
        flowBotones.Dock = DockStyle.Fill;
        flowBotones.FlowDirection = FlowDirection.RightToLeft;
        flowBotones.Name = "flowBotones";
        flowBotones.TabIndex = 9;
        //
        // btnCancelar
        //
        btnCancelar.DialogResult = DialogResult.Cancel;
        btnCancelar.Name = "btnCancelar";
        btnCancelar.Size = new Size(100, 30);
        btnCancelar.TabIndex = 1;
        btnCancelar.Text = "Cancelar";
        //
        // btnRegistrar
        //
        btnRegistrar.Name = "btnRegistrar";
        btnRegistrar.Size = new Size(100, 30);
        btnRegistrar.TabIndex = 0;
        btnRegistrar.Text = "Registrar";
        btnRegistrar.Click += btnRegistrar_Click;
        //
        // FrmCrmInteraccion
        //
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        CancelButton = btnCancelar;
        ClientSize = new Size(600, 450);
        Controls.Add(tlp);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "FrmCrmInteraccion";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Registrar interacción";
        Load += FrmCrmInteraccion_Load;
        tlp.ResumeLayout(false);
        tlp.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)lueTipo.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)lueCanal.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)dteFecha.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)dteFecha.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)lueOportunidad.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)txtResultado.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)memoNotas.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)dteSeguimiento.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)dteSeguimiento.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)lueAtiende.Properties).EndInit();
        flowSeguimiento.ResumeLayout(false);
        flowBotones.ResumeLayout(false);
        ResumeLayout(false);
    }
}
