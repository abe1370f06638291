/*
 * Shows a modal dialog asking which diner an item belongs to, and returns the choice as an
 * Eleccion, or null. Elegir builds the form and calls ConfigurarUi to fill the option panel and
 * size the window before ShowDialog runs. Each button's click passes its Eleccion to Terminar,
 * which stores it and closes with OK.
 */
namespace IxriZo.Restaurante;

using IxriZo.Core.Restaurante;
using IxriZo.Helpers;

/// <summary>
/// Pregunta de qué comensal es lo que se está marcando, con una cuadrícula de
/// botones anchos y legibles.
/// </summary>
public class FrmElegirComensal : DevExpress.XtraEditors.XtraForm
{
    /// <param name="Agregar">el lugar nuevo al final, no uno ya existente</param>
    public readonly record struct Eleccion(int Lugar, bool Agregar);

    /// <summary>
    /// Stays null until Terminar runs, so Elegir reads it only after an OK result.
    /// </summary>
    private Eleccion? _eleccion;

    private System.ComponentModel.IContainer? components;
    private DevExpress.XtraEditors.LabelControl lblPregunta;
    private System.Windows.Forms.FlowLayoutPanel flpOpciones;
    private System.Windows.Forms.Panel pnlPie;
    private DevExpress.XtraEditors.SimpleButton btnCancelar;

    public FrmElegirComensal()
    {
        InitializeComponent();
    }

    /// <summary>null si se cerró sin elegir.</summary>
    public static Eleccion? Elegir(System.Windows.Forms.IWin32Window? owner, string pregunta,
        int comensales, int activo, bool permiteAgregar)
    {
        using var f = new FrmElegirComensal();
        f.ConfigurarUi(pregunta, comensales, activo, permiteAgregar);
        // Esc, Cancelar and the window's close box all end without OK and give null; the using
        // disposes the form once the value has been read.
        return f.ShowDialog(owner) == System.Windows.Forms.DialogResult.OK ? f._eleccion : null;
    }

    internal void ConfigurarUi(string pregunta, int comensales, int activo, bool permiteAgregar)
    {
        lblPregunta.Text = pregunta;
        Diseno.Rotulo(lblPregunta, Diseno.Tipo.Realce, Diseno.Paleta.Texto);
        Diseno.Boton(btnCancelar, EstiloBoton.Tinte, Diseno.Paleta.Gris, Diseno.Tipo.Realce);

        DevExpress.XtraEditors.SimpleButton? sugerido = null;
        foreach (var lugar in ComensalesComanda.Opciones(comensales))
        {
            var b = BotonOpcion(
                ComensalesComanda.Rotulo(lugar),
                lugar == activo ? Diseno.Paleta.Azul : Diseno.Paleta.Gris,
                lugar == activo ? EstiloBoton.Relleno : EstiloBoton.Borde);
            int l = lugar;
            b.Click += (_, _) => Terminar(new Eleccion(l, false));
            flpOpciones.Controls.Add(b);
            if (lugar == activo) sugerido = b;
        }

        // The add button appears only when allowed and fewer than 99 diners exist, so at 99 no
        // place can be added; it reports Lugar 0 with Agregar true.
        if (permiteAgregar && comensales < 99)
        {
            var b = BotonOpcion("+ Comensal", Diseno.Paleta.Verde, EstiloBoton.Tinte);
            b.Click += (_, _) => Terminar(new Eleccion(0, true));
            flpOpciones.Controls.Add(b);
        }

        // If activo matches no option, no accept button is set and Enter picks nothing.
        if (sugerido is not null) AcceptButton = sugerido;

        // Altura calculada según las filas de botones, acotada a la mitad de la pantalla.
        int cols = Math.Max(1, (flpOpciones.ClientSize.Width - 16) / 124);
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
            Size = new System.Drawing.Size(116, 64),
            Margin = new System.Windows.Forms.Padding(4),
        };
        Diseno.Boton(b, estilo, Diseno.Contraste(color, System.Drawing.Color.White) >= 4.5 ? color : Diseno.Profundo(color, 0.3f), Diseno.Tipo.Realce);
        return b;
    }

    private void Terminar(Eleccion e)
    {
        // The choice is stored before DialogResult is set, so it is in place when ShowDialog
        // returns to Elegir.
        _eleccion = e;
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
    /// flpOpciones is added before the footer and label, so it docks last and fills only the space
    /// they leave.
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
        lblPregunta.Text = "¿De qué comensal es?";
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
        pnlPie.Size = new System.Drawing.Size(480, 68);
        pnlPie.TabIndex = 2;
        //
        // FrmElegirComensal
        //
        AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        CancelButton = btnCancelar;
        ClientSize = new System.Drawing.Size(480, 320);
        Controls.Add(flpOpciones);
        Controls.Add(pnlPie);
        Controls.Add(lblPregunta);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        MinimumSize = new System.Drawing.Size(320, 240);
        Name = "FrmElegirComensal";
        ShowInTaskbar = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Comensal";
        pnlPie.ResumeLayout(false);
        ResumeLayout(false);
    }
}
