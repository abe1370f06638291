/*
 * Shows a modal dialog that lists each entry of catalogo.Activos as a button and returns the Id of
 * the clicked one, or null if it is closed without choosing. Elegir creates the form and calls
 * ConfigurarUi to build the buttons and size the window before ShowDialog runs. A click stores the
 * Id through Terminar and closes with OK. The entry whose Id equals sugerido is filled in blue and
 * becomes the Enter default.
 */
namespace IxriZo.Restaurante;

using IxriZo.Core.Restaurante;
using IxriZo.Helpers;

/// <summary>
/// Pregunta en qué tiempo sale lo marcado. Misma disciplina de altura que el
/// comensal.
/// </summary>
public class FrmElegirTiempo : DevExpress.XtraEditors.XtraForm
{
    /// <summary>
    /// Null until a button is clicked; it holds the catalogue Id, not a position in the list.
    /// </summary>
    private int? _eleccion;

    private System.ComponentModel.IContainer? components;
    private DevExpress.XtraEditors.LabelControl lblPregunta;
    private System.Windows.Forms.FlowLayoutPanel flpOpciones;
    private System.Windows.Forms.Panel pnlPie;
    private DevExpress.XtraEditors.SimpleButton btnCancelar;

    public FrmElegirTiempo()
    {
        InitializeComponent();
    }

    /// <summary>null si se cerró sin elegir.</summary>
    public static int? Elegir(System.Windows.Forms.IWin32Window? owner, string pregunta,
        CatalogoTiempos catalogo, int sugerido)
    {
        using var f = new FrmElegirTiempo();
        f.ConfigurarUi(pregunta, catalogo, sugerido);
        return f.ShowDialog(owner) == System.Windows.Forms.DialogResult.OK ? f._eleccion : null;
    }

    internal void ConfigurarUi(string pregunta, CatalogoTiempos catalogo, int sugerido)
    {
        lblPregunta.Text = pregunta;
        Diseno.Rotulo(lblPregunta, Diseno.Tipo.Realce, Diseno.Paleta.Texto);
        Diseno.Boton(btnCancelar, EstiloBoton.Tinte, Diseno.Paleta.Gris, Diseno.Tipo.Realce);

        DevExpress.XtraEditors.SimpleButton? cursor = null;
        // Buttons follow the order of catalogo.Activos, and there is no add option here; an empty
        // list leaves only Cancelar.
        foreach (var t in catalogo.Activos)
        {
            bool sug = t.Id == sugerido;
            var b = BotonOpcion(
                t.SaleDeInmediato ? $"{t.Nombre}{System.Environment.NewLine}(sale de inmediato)" : t.Nombre,
                sug ? Diseno.Paleta.Azul : Diseno.Paleta.Gris,
                sug ? EstiloBoton.Relleno : EstiloBoton.Borde);
            int id = t.Id;
            b.Click += (_, _) => Terminar(id);
            flpOpciones.Controls.Add(b);
            if (sug) cursor = b;
        }

        // When sugerido matches no active Id, Enter chooses nothing.
        if (cursor is not null) AcceptButton = cursor;

        // Altura acotada a la mitad de la pantalla — misma regla que la del comensal.
        int cols = Math.Max(1, (flpOpciones.ClientSize.Width - 16) / 158); // 150 de botón + 8 de margen
        // At width 520, (520 - 16) / 158 = 3 columns, so 5 options give 2 rows and altoIdeal is
        // the label height plus 148 + 20 + 68.
        int filas = (flpOpciones.Controls.Count + cols - 1) / cols;
        int altoIdeal = lblPregunta.Height + filas * (64 + 10) + 20 + pnlPie.Height;
        int tope = Screen.FromControl(this).WorkingArea.Height / 2;
        ClientSize = new System.Drawing.Size(ClientSize.Width, Math.Min(tope, altoIdeal));
    }

    private static DevExpress.XtraEditors.SimpleButton BotonOpcion(
        string texto, System.Drawing.Color color, EstiloBoton estilo)
    {
        var b = new DevExpress.XtraEditors.SimpleButton
        {
            Text = texto,
            Size = new System.Drawing.Size(150, 64),
            Margin = new System.Windows.Forms.Padding(4),
        };
        Diseno.Boton(b, estilo, Diseno.Contraste(color, System.Drawing.Color.White) >= 4.5 ? color : Diseno.Profundo(color, 0.3f), Diseno.Tipo.Realce);
        b.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        return b;
    }

    private void Terminar(int id)
    {
        _eleccion = id;
        DialogResult = System.Windows.Forms.DialogResult.OK;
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
    /// flpOpciones is added first so that it docks last and fills whatever the label and the footer
    /// leave free.
    /// </summary>
    private void InitializeComponent()
    {
        lblPregunta = new DevExpress.XtraEditors.LabelControl();
        flpOpciones = new System.Windows.Forms.FlowLayoutPanel();
        pnlPie = new System.Windows.Forms.Panel();
        btnCancelar = new DevExpress.XtraEditors.SimpleButton();
        pnlPie.SuspendLayout();
        SuspendLayout();
        //
        // lblPregunta
        //
        lblPregunta.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblPregunta.Dock = System.Windows.Forms.DockStyle.Top;
        lblPregunta.Name = "lblPregunta";
        lblPregunta.Padding = new System.Windows.Forms.Padding(12, 12, 12, 6);
        lblPregunta.TabIndex = 0;
        lblPregunta.Text = "¿En qué tiempo sale?";
        //
        // flpOpciones
        //
        flpOpciones.AutoScroll = true;
        flpOpciones.Dock = System.Windows.Forms.DockStyle.Fill;
        flpOpciones.Name = "flpOpciones";
        flpOpciones.Padding = new System.Windows.Forms.Padding(8);
        flpOpciones.TabIndex = 1;
        //
        // btnCancelar
        //
        btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        btnCancelar.Dock = System.Windows.Forms.DockStyle.Right;
        btnCancelar.Name = "btnCancelar";
        btnCancelar.Size = new System.Drawing.Size(140, 52);
        btnCancelar.TabIndex = 0;
        btnCancelar.Text = "Cancelar";
        //
        // pnlPie
        //
        pnlPie.Controls.Add(btnCancelar);
        pnlPie.Dock = System.Windows.Forms.DockStyle.Bottom;
        pnlPie.Name = "pnlPie";
        pnlPie.Padding = new System.Windows.Forms.Padding(8);
        pnlPie.Size = new System.Drawing.Size(520, 68);
        pnlPie.TabIndex = 2;
        //
        // FrmElegirTiempo
        //
        AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        CancelButton = btnCancelar;
        ClientSize = new System.Drawing.Size(520, 320);
        Controls.Add(flpOpciones);
        Controls.Add(pnlPie);
        Controls.Add(lblPregunta);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        MinimumSize = new System.Drawing.Size(340, 240);
        Name = "FrmElegirTiempo";
        ShowInTaskbar = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Tiempo";
        pnlPie.ResumeLayout(false);
        ResumeLayout(false);
    }
}
