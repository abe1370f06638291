/*
 * Builds payment-reminder letters. The user edits a template in the left rich-edit document and
 * loads active customers whose stored balance meets a minimum. The program then merges one letter
 * per customer into the right document and saves that result as DOCX, PDF or RTF. Loading runs the
 * SQL query on a worker task, then binds the resulting table both to _destinatarios and to the
 * template's mail-merge data source. Merging needs that table loaded first, and saving needs a
 * merged result. The template's MERGEFIELD names must match the query's column names, including
 * the SaldoTexto and LimiteTexto text columns added after the fill.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;
using IxriZo.Configuracion;
using IxriZo.Core.Impresion;
using IxriZo.Consultas;
using IxriZo.Helpers;

namespace IxriZo.Cobranza;

/// <summary>
/// Cartas editables para avisar lo que deben los clientes, con combinacion de correspondencia.
/// </summary>
/// <remarks>
/// <para>
/// Es una pantalla de escritorio asistida: el usuario redacta la carta en un documento editable,
/// el programa lo combina con los saldos de la cartera y al final lo muestra o lo
/// guarda. <b>El correo no se envía desde esta pantalla</b>: el archivo generado se imprime o se
/// adjunta por separado.
/// </para>
/// <para>
/// El motor de correspondencia usado es el de DevExpress (<c>MailMerge</c> con origen de datos),
/// no el de Word.
/// </para>
/// </remarks>
public sealed class FrmCartasCobranza : PantallaConsultaForm
{
    /// <summary>
    /// Used by LeerDestinatarios to format the money columns, so amounts always print in Mexican
    /// Spanish format whatever the machine's culture is.
    /// </summary>
    private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("es-MX");

    /// <summary>
    /// Always set together with richPlantilla's mail-merge DataSource (on load and on load
    /// failure), so checking this field in CombinarCartas stands for checking the merge source.
    /// </summary>
    private DataTable? _destinatarios;
    /// <summary>
    /// Set only through Ocupado; makes CargarDestinatariosAsync return at once while a load is
    /// pending.
    /// </summary>
    private bool _consultando;

    private System.ComponentModel.IContainer? components;
    private FlowLayoutPanel flpFiltros;
    private TableLayoutPanel tlpCeldaMinimo;
    private LabelControl lblMinimo;
    private SpinEdit spinMinimo;
    private TableLayoutPanel tlpCeldaTope;
    private LabelControl lblTope;
    private SpinEdit spinTopeCartas;
    private SimpleButton btnCargar;
    private SimpleButton btnCombinar;
    private SimpleButton btnGuardar;
    private LabelControl lblCartas;
    private SplitContainerControl split;
    private RichEditControl richPlantilla;
    private RichEditControl richResultado;

    public FrmCartasCobranza()
    {
        // InitializeComponent must run first: ArmarPlantilla writes into richPlantilla and, on
        // failure, into lblCartas, which exist only after it.
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        ArmarPlantilla();
    }

    /// <summary>Escribe en la plantilla editable la carta de ejemplo con sus campos de combinación.</summary>
    /// <remarks>
    /// Los campos se insertan con <c>MERGEFIELD</c> apuntando a los nombres de columna del origen de
    /// datos (<c>Cliente</c>, <c>Clave</c>, <c>SaldoTexto</c>…).
    /// </remarks>
    private void ArmarPlantilla()
    {
        Document doc = richPlantilla.Document;
        // The update pair is closed in finally, so the control leaves its batched state even when
        // building the template throws.
        doc.BeginUpdate();
        try
        {
            doc.Text = string.Empty;
            Texto("ESTADO DE CUENTA — RECORDATORIO DE PAGO\r\n\r\n");
            Texto("Fecha: " + FormatoFechaDocumento.SoloFecha(HorarioSistema.Ahora().Date) + "\r\n\r\n");
            Texto("Cliente: ");
            Campo("Cliente");
            Texto("   (clave ");
            Campo("Clave");
            Texto(")\r\n");
            Texto("Domicilio: ");
            Campo("Direccion");
            Texto("\r\n\r\n");
            Texto("Estimado(a) ");
            Campo("Cliente");
            Texto(":\r\n\r\n");
            Texto("Le recordamos que a la fecha su cuenta presenta un saldo pendiente de ");
            Campo("SaldoTexto");
            Texto(", con un límite de crédito autorizado de ");
            Campo("LimiteTexto");
            Texto(" y ");
            Campo("DiasCredito");
            Texto(" días de crédito convenidos.\r\n\r\n");
            Texto("Le agradeceremos ponerse en contacto con nosotros para programar su pago. "
                  + "Si ya lo realizó, le rogamos hacer caso omiso de este aviso y compartirnos su " +
                  "comprobante para aplicarlo a su cuenta.\r\n\r\n");
            Texto("Quedamos a sus órdenes.\r\n\r\n");
            Texto("_________________________\r\n");
            Texto("Departamento de Crédito y Cobranza\r\n");

            // Keeps the template showing field placeholders instead of the first customer's data,
            // even after a data source is bound.
            richPlantilla.Options.MailMerge.ViewMergedData = false;
            return;
        }
        catch (Exception ex)
        {
            // The folio returned by the error log is shown to the user so the failure can be
            // matched to the logged entry.
            string folio = Diagnostico.ErroresUi.Registrar("FrmCartasCobranza.ArmarPlantilla", ex);
            lblCartas.Text = $"No se pudo preparar la carta de ejemplo (folio {folio}). " +
                              "Puede escribir la plantilla directamente en el documento de la izquierda.";
            return;
        }
        finally
        {
            doc.EndUpdate();
        }

        void Texto(string s) => doc.AppendText(s);

        // Each field is created at the current end of the document, so text and fields appear in
        // the same order as the Texto and Campo calls.
        void Campo(string nombre) =>
            doc.Fields.Create(doc.Range.End, "MERGEFIELD " + nombre);
    }

    /// <summary>
    /// Exceptions from the load are caught inside CargarDestinatariosAsync, so none escapes this
    /// async void handler.
    /// </summary>
    private async void BtnCargar_Click(object? sender, EventArgs e)
    {
        await CargarDestinatariosAsync();
    }

    private void BtnCombinar_Click(object? sender, EventArgs e)
    {
        CombinarCartas();
    }

    private void BtnGuardar_Click(object? sender, EventArgs e)
    {
        GuardarResultado();
    }

    /// <summary>Lee de la cartera los clientes que deben y los deja listos para la combinación.</summary>
    /// <remarks>
    /// El saldo mostrado y el que se le imprime al cliente se toman del mismo origen de datos:
    /// <b>el saldo se lee de la ficha del cliente</b> (<c>Clientes.SaldoActual</c>), no se vuelve a
    /// calcular desde las ventas y los abonos. Vuelve a cargarse cada vez que se pide, así que refleja
    /// la ficha en ese momento; el texto de la pantalla lo recuerda al usuario.
    /// </remarks>
    private async Task CargarDestinatariosAsync()
    {
        if (_consultando)
        {
            return;
        }

        // The spin editor only allows whole numbers from 1 to 200, so this conversion always gets
        // a valid TOP value.
        int tope = Convert.ToInt32(spinTopeCartas.Value);
        decimal minimo = spinMinimo.Value;

        Ocupado(true);
        lblCartas.Text = "Consultando los clientes con saldo…";
        try
        {
            // The blocking database read runs off the UI thread. The await resumes on the form's
            // thread, so the control updates below may touch the UI.
            DataTable tabla = await Task.Run(() => LeerDestinatarios(tope, minimo));
            // The form may have been closed while the query ran; the method returns without
            // touching disposed controls.
            if (IsDisposed)
            {
                return;
            }

            _destinatarios = tabla;
            richPlantilla.Options.MailMerge.DataSource = tabla;
            // Reaching the limit means the list may be cut short. For example, with a maximum of
            // 20 and 20 rows returned, the message warns that more customers may have a balance.
            lblCartas.Text = tabla.Rows.Count == 0
                ? "Ningún cliente activo tiene un saldo igual o mayor al mínimo indicado."
                : $"{tabla.Rows.Count} destinatario(s) cargado(s). Presione «Combinar cartas». " +
                  (tabla.Rows.Count >= tope
                      ? $"Se cargó el máximo indicado ({tope}): puede haber más clientes con saldo. "
                      : "") +
                  "El saldo se toma de la ficha del cliente: cuádrelo antes de enviar una carta.";
        }
        catch (Exception ex)
        {
            if (IsDisposed)
            {
                return;
            }

            // A failed load clears both the table and the merge source, so a previous list cannot
            // be merged by mistake.
            _destinatarios = null;
            richPlantilla.Options.MailMerge.DataSource = null;
            Error("Destinatarios", ex);
            lblCartas.Text = "No se pudieron consultar los destinatarios. Vuelva a presionar «Cargar destinatarios».";
        }
        finally
        {
            if (!IsDisposed)
            {
                Ocupado(false);
            }
        }
    }

    /// <summary>
    /// Rows come sorted by balance descending, so when TOP cuts the list the largest debts are
    /// kept. A blank or whitespace-only RazonSocial falls back to Nombre, and a null Activo counts
    /// as active. Email and Telefono are also loaded, so a template the user writes can reference
    /// them.
    /// </summary>
    private static DataTable LeerDestinatarios(int tope, decimal minimo)
    {
        using SqlConnection cn = SqlConnectionFactory.OpenNew();
        using SqlCommand cmd = new(@"
SELECT TOP (@tope)
        ISNULL(c.Clave,'')                       AS Clave,
        ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(c.RazonSocial,''))),''), c.Nombre) AS Cliente,
        ISNULL(c.Direccion,'')                   AS Direccion,
        ISNULL(c.Email,'')                       AS Email,
        ISNULL(c.Telefono,'')                    AS Telefono,
        ISNULL(c.SaldoActual,0)                  AS Saldo,
        ISNULL(c.LimiteCredito,0)                AS LimiteCredito,
        ISNULL(c.DiasCredito,0)                  AS DiasCredito
FROM    dbo.Clientes c
WHERE   ISNULL(c.Activo,1) = 1
  AND   ISNULL(c.SaldoActual,0) >= @minimo
ORDER BY c.SaldoActual DESC;", cn);
        cmd.Parameters.Add("@tope", System.Data.SqlDbType.Int).Value = tope;
        cmd.Parameters.Add("@minimo", System.Data.SqlDbType.Decimal).Value = minimo;
        // Declares the parameter as decimal(18,2), matching money amounts, instead of letting the
        // type be inferred from the value.
        cmd.Parameters["@minimo"].Precision = 18;
        cmd.Parameters["@minimo"].Scale = 2;

        DataTable tabla = new();
        using (SqlDataAdapter da = new(cmd)) { da.Fill(tabla); }

        // Las cifras se dan ya formateadas como texto en columnas aparte para la carta.
        tabla.Columns.Add("SaldoTexto", typeof(string));
        tabla.Columns.Add("LimiteTexto", typeof(string));
        foreach (DataRow r in tabla.Rows)
        {
            // The merge inserts column values as they are, so the amounts are formatted here as
            // text. The numeric Saldo and LimiteCredito columns stay in the table.
            r["SaldoTexto"] = Convert.ToDecimal(r["Saldo"]).ToString(FormatoDinero, Cultura);
            r["LimiteTexto"] = Convert.ToDecimal(r["LimiteCredito"]).ToString(FormatoDinero, Cultura);
        }

        return tabla;
    }

    /// <summary>Bloquea los controles interactivos mientras una consulta o la combinación están
    /// pendientes, para que no se dispare dos veces desde el mismo botón.</summary>
    private void Ocupado(bool ocupado)
    {
        // This flag is what the guard at the start of CargarDestinatariosAsync checks; every
        // control that could start a second operation is disabled alongside it.
        _consultando = ocupado;
        spinMinimo.Enabled = !ocupado;
        spinTopeCartas.Enabled = !ocupado;
        btnCargar.Enabled = !ocupado;
        btnCombinar.Enabled = !ocupado;
        btnGuardar.Enabled = !ocupado;
        Cursor = ocupado ? Cursors.WaitCursor : Cursors.Default;
    }

    /// <summary>Produce las cartas a partir de la plantilla y los destinatarios y las muestra a la derecha.</summary>
    /// <remarks>
    /// Cada carta queda en una sección nueva del documento de resultado, que se vacía antes de combinar.
    /// </remarks>
    private void CombinarCartas()
    {
        try
        {
            // Covers both cases where nothing can be merged: no load has run or the last one
            // failed, and a load that found no customers.
            if (_destinatarios is null || _destinatarios.Rows.Count == 0)
            {
                XtraMessageBox.Show(this, "Primero cargue los destinatarios.", "Combinar cartas",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Cursor = Cursors.WaitCursor;
            // The options come from the template document, so the merge uses the data source bound
            // when the recipients were loaded.
            MailMergeOptions opciones = richPlantilla.Document.CreateMailMergeOptions();
            opciones.MergeMode = MergeMode.NewSection;

            // The clearing and the merge are batched as one update, and the update is always ended
            // even if the merge throws.
            richResultado.Document.BeginUpdate();
            try
            {
                richResultado.Document.Text = string.Empty;
                richPlantilla.Document.MailMerge(opciones, richResultado.Document);
            }
            finally
            {
                richResultado.Document.EndUpdate();
            }

            // The count reported is the number of loaded rows, which equals the number of sections
            // produced in NewSection mode.
            lblCartas.Text = $"{_destinatarios.Rows.Count} carta(s) combinada(s). " +
                              "Esta pantalla no envía correo: guarde el documento para imprimirlo o enviarlo.";
        }
        catch (Exception ex)
        {
            Error("Combinar cartas", ex);
        }
        finally
        {
            // Resets the cursor on every exit, including the early return when no recipients are
            // loaded.
            Cursor = Cursors.Default;
        }
    }

    private void GuardarResultado()
    {
        try
        {
            // Length of one or less is treated as no content: an emptied document still holds its
            // final paragraph mark.
            if (richResultado.Document.Length <= 1)
            {
                XtraMessageBox.Show(this, "Todavía no hay cartas combinadas.", "Guardar resultado",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using SaveFileDialog sfd = new()
            {
                Filter = "Word (*.docx)|*.docx|PDF (*.pdf)|*.pdf|Texto enriquecido (*.rtf)|*.rtf",
                DefaultExt = ".docx",
                AddExtension = true,
                FileName = $"CartasCobranza_{HorarioSistema.Ahora():yyyyMMdd_HHmmss}.docx"
            };

            // Cancelling the dialog simply returns, with no message.
            if (sfd.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            string ruta = sfd.FileName;
            // Lower-casing makes ".PDF" or ".Rtf" take the matching branch.
            string ext = Path.GetExtension(ruta).ToLowerInvariant();
            if (ext == ".pdf")
            {
                richResultado.ExportToPdf(ruta);
            }
            else
            {
                // Any extension other than .pdf or .rtf is saved as OpenXml; for example
                // "cartas.txt" gets Word content under that name.
                DocumentFormat formato = ext == ".rtf" ? DocumentFormat.Rtf : DocumentFormat.OpenXml;
                richResultado.SaveDocument(ruta, formato);
            }

            XtraMessageBox.Show(this, "Documento guardado:\n" + ruta, "Guardar resultado",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            Error("Guardar cartas", ex);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Only the designer container is disposed here; the controls themselves are released by
        // the base form's disposal.
        if (disposing && components is not null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds a toolbar docked at the top (minimum balance, letter limit and the three buttons), a
    /// status label docked at the bottom, and a split panel filling the rest. The split panel holds
    /// the editable template on the left and the read-only result on the right. The minimum balance
    /// defaults to 1 and the letter limit to 20, within 1–200.
    /// </summary>
    private void InitializeComponent()
    {
        flpFiltros = new FlowLayoutPanel();
        tlpCeldaMinimo = new TableLayoutPanel();
        lblMinimo = new LabelControl();
        spinMinimo = new SpinEdit();
        tlpCeldaTope = new TableLayoutPanel();
        lblTope = new LabelControl();
        spinTopeCartas = new SpinEdit();
        btnCargar = new SimpleButton();
        btnCombinar = new SimpleButton();
        btnGuardar = new SimpleButton();
        lblCartas = new LabelControl();
        split = new SplitContainerControl();
        richPlantilla = new RichEditControl();
        richResultado = new RichEditControl();
        flpFiltros.SuspendLayout();
        tlpCeldaMinimo.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)spinMinimo.Properties).BeginInit();
        tlpCeldaTope.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)spinTopeCartas.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)split).BeginInit();
        ((System.ComponentModel.ISupportInitialize)split.Panel1).BeginInit();
        split.Panel1.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)split.Panel2).BeginInit();
        split.Panel2.SuspendLayout();
        split.SuspendLayout();
        SuspendLayout();
        //
        // flpFiltros
        //
        flpFiltros.AutoSize = true;
        flpFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpFiltros.Controls.Add(tlpCeldaMinimo);
        flpFiltros.Controls.Add(tlpCeldaTope);
        flpFiltros.Controls.Add(btnCargar);
        flpFiltros.Controls.Add(btnCombinar);
        flpFiltros.Controls.Add(btnGuardar);
        flpFiltros.Dock = DockStyle.Top;
        flpFiltros.Name = "flpFiltros";
        flpFiltros.Padding = new Padding(6, 4, 6, 4);
        flpFiltros.TabIndex = 0;
        //
        // tlpCeldaMinimo
        //
        tlpCeldaMinimo.Anchor = AnchorStyles.Left;
        tlpCeldaMinimo.AutoSize = true;
        tlpCeldaMinimo.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaMinimo.ColumnCount = 2;
        tlpCeldaMinimo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaMinimo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaMinimo.Controls.Add(lblMinimo, 0, 0);
        tlpCeldaMinimo.Controls.Add(spinMinimo, 1, 0);
        tlpCeldaMinimo.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaMinimo.Name = "tlpCeldaMinimo";
        tlpCeldaMinimo.RowCount = 1;
        tlpCeldaMinimo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaMinimo.TabIndex = 0;
        //
        // lblMinimo
        //
        lblMinimo.Anchor = AnchorStyles.Left;
        lblMinimo.Margin = new Padding(0, 3, 6, 3);
        lblMinimo.Name = "lblMinimo";
        lblMinimo.TabIndex = 0;
        lblMinimo.Text = "Saldo mínimo:";
        //
        // spinMinimo
        //
        spinMinimo.Anchor = AnchorStyles.Left;
        spinMinimo.EditValue = new decimal(new int[] { 1, 0, 0, 0 });
        spinMinimo.Margin = new Padding(0, 3, 0, 3);
        spinMinimo.Name = "spinMinimo";
        spinMinimo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        spinMinimo.Properties.MaxValue = new decimal(new int[] { 1000000, 0, 0, 0 });
        spinMinimo.Size = new System.Drawing.Size(90, 24);
        spinMinimo.TabIndex = 1;
        //
        // tlpCeldaTope
        //
        tlpCeldaTope.Anchor = AnchorStyles.Left;
        tlpCeldaTope.AutoSize = true;
        tlpCeldaTope.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaTope.ColumnCount = 2;
        tlpCeldaTope.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaTope.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaTope.Controls.Add(lblTope, 0, 0);
        tlpCeldaTope.Controls.Add(spinTopeCartas, 1, 0);
        tlpCeldaTope.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaTope.Name = "tlpCeldaTope";
        tlpCeldaTope.RowCount = 1;
        tlpCeldaTope.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaTope.TabIndex = 1;
        //
        // lblTope
        //
        lblTope.Anchor = AnchorStyles.Left;
        lblTope.Margin = new Padding(0, 3, 6, 3);
        lblTope.Name = "lblTope";
        lblTope.TabIndex = 0;
        lblTope.Text = "Máximo de cartas:";
        //
        // spinTopeCartas
        //
        spinTopeCartas.Anchor = AnchorStyles.Left;
        spinTopeCartas.EditValue = new decimal(new int[] { 20, 0, 0, 0 });
        spinTopeCartas.Margin = new Padding(0, 3, 0, 3);
        spinTopeCartas.Name = "spinTopeCartas";
        spinTopeCartas.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        spinTopeCartas.Properties.IsFloatValue = false;
        spinTopeCartas.Properties.MaxValue = new decimal(new int[] { 200, 0, 0, 0 });
        spinTopeCartas.Properties.MinValue = new decimal(new int[] { 1, 0, 0, 0 });
        spinTopeCartas.Size = new System.Drawing.Size(70, 24);
        spinTopeCartas.TabIndex = 1;
        //
        // btnCargar
        //
        btnCargar.Anchor = AnchorStyles.Left;
        btnCargar.Margin = new Padding(0, 3, 12, 3);
        btnCargar.Name = "btnCargar";
        btnCargar.Size = new System.Drawing.Size(150, 28);
        btnCargar.TabIndex = 2;
        btnCargar.Text = "Cargar destinatarios";
        btnCargar.Click += BtnCargar_Click;
        //
        // btnCombinar
        //
        btnCombinar.Anchor = AnchorStyles.Left;
        btnCombinar.Margin = new Padding(0, 3, 12, 3);
        btnCombinar.Name = "btnCombinar";
        btnCombinar.Size = new System.Drawing.Size(130, 28);
        btnCombinar.TabIndex = 3;
        btnCombinar.Text = "Combinar cartas";
        btnCombinar.Click += BtnCombinar_Click;
        //
        // btnGuardar
        //
        btnGuardar.Anchor = AnchorStyles.Left;
        btnGuardar.Margin = new Padding(0, 3, 12, 3);
        btnGuardar.Name = "btnGuardar";
        btnGuardar.Size = new System.Drawing.Size(140, 28);
        btnGuardar.TabIndex = 4;
        btnGuardar.Text = "Guardar resultado…";
        btnGuardar.Click += BtnGuardar_Click;
        //
        // lblCartas
        //
        lblCartas.Appearance.Options.UseTextOptions = true;
        lblCartas.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
        lblCartas.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblCartas.AutoSizeMode = LabelAutoSizeMode.None;
        lblCartas.Dock = DockStyle.Bottom;
        lblCartas.Name = "lblCartas";
        lblCartas.Padding = new Padding(8, 2, 8, 2);
        lblCartas.Size = new System.Drawing.Size(1180, 40);
        lblCartas.TabIndex = 2;
        lblCartas.Text = "El saldo se toma de la ficha del cliente: cuádrelo en «Lo que me deben, documento por documento» antes de enviar una carta.";
        //
        // split
        //
        split.Dock = DockStyle.Fill;
        split.Name = "split";
        split.Panel1.Controls.Add(richPlantilla);
        split.Panel1.ShowCaption = true;
        split.Panel1.Text = "Plantilla (editable)";
        split.Panel2.Controls.Add(richResultado);
        split.Panel2.ShowCaption = true;
        split.Panel2.Text = "Cartas combinadas";
        split.Size = new System.Drawing.Size(1180, 624);
        split.SplitterPosition = 520;
        split.TabIndex = 1;
        //
        // richPlantilla
        //
        richPlantilla.Dock = DockStyle.Fill;
        richPlantilla.Name = "richPlantilla";
        richPlantilla.TabIndex = 0;
        //
        // richResultado
        //
        richResultado.Dock = DockStyle.Fill;
        richResultado.Name = "richResultado";
        richResultado.ReadOnly = true;
        richResultado.TabIndex = 0;
        //
        // FrmCartasCobranza
        //
        ClientSize = new System.Drawing.Size(1180, 700);
        Controls.Add(split);
        Controls.Add(lblCartas);
        Controls.Add(flpFiltros);
        MinimumSize = new System.Drawing.Size(880, 460);
        Name = "FrmCartasCobranza";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Cartas de cobranza";
        flpFiltros.ResumeLayout(false);
        flpFiltros.PerformLayout();
        tlpCeldaMinimo.ResumeLayout(false);
        tlpCeldaMinimo.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)spinMinimo.Properties).EndInit();
        tlpCeldaTope.ResumeLayout(false);
        tlpCeldaTope.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)spinTopeCartas.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)split.Panel1).EndInit();
        split.Panel1.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)split.Panel2).EndInit();
        split.Panel2.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)split).EndInit();
        split.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }
}
