/*
 * Modal on-screen keyboard for touch input. Every character button shares one click handler that
 * appends the button's first character, cased by a shift toggle, to a read-only display box.
 * Space, backspace and clear also edit that box. Accept copies its text into Texto and closes with
 * OK. Physical Enter, Escape and Backspace keys are routed through the form's KeyDown handler.
 */
using DevExpress.XtraEditors;

namespace IxriZo.Ventas;

public sealed class FrmTecladoAlfanumerico : XtraForm
{
    private System.ComponentModel.IContainer components;
    private TextEdit _display;
    private SimpleButton btn_N1, btn_N2, btn_N3, btn_N4, btn_N5, btn_N6, btn_N7, btn_N8, btn_N9, btn_N0;
    private SimpleButton btn_Q, btn_W, btn_E, btn_R, btn_T, btn_Y, btn_U, btn_I, btn_O, btn_P;
    private SimpleButton btn_A, btn_S, btn_D, btn_F, btn_G, btn_H, btn_J, btn_K, btn_L;
    private SimpleButton btn_Arroba, btn_Gato, btn_Enie;
    private SimpleButton btn_Z, btn_X, btn_C, btn_V, btn_B, btn_N, btn_M;
    private SimpleButton btn_Coma, btn_Punto, btn_Guion;
    private SimpleButton _btnMayus, btnEspacio, btnBorrar, btnLimpiar, btnAceptar;

    /// <summary>Texto final cuando el usuario acepta.</summary>
    public string Texto { get; private set; }

    /// <summary>
    /// Starts true, so letters come out upper case until the shift button is pressed.
    /// </summary>
    private bool _mayus = true;

    public FrmTecladoAlfanumerico(string? inicial = "", string? titulo = "Buscar", bool enmascarar = false)
    {
        InitializeComponent();
        ConfigurarUi();
        // Texto is set before the dialog is shown, so a caller that cancels reads back the initial
        // value, with null turned into an empty string.
        Texto = inicial ?? "";
        Text = titulo;
        _display.Text = Texto;
        // Para login: oculta los caracteres con puntos.
        if (enmascarar)
            _display.Properties.PasswordChar = '\u25CF';
    }

    private void ConfigurarUi()
    {
        _display.Properties.Appearance.Font = TemaTouch.Fuente(18f, bold: true);
        _display.Properties.Appearance.Options.UseFont = true;
        foreach (var b in new[] { btn_N1, btn_N2, btn_N3, btn_N4, btn_N5, btn_N6, btn_N7, btn_N8, btn_N9, btn_N0,
            btn_Q, btn_W, btn_E, btn_R, btn_T, btn_Y, btn_U, btn_I, btn_O, btn_P,
            btn_A, btn_S, btn_D, btn_F, btn_G, btn_H, btn_J, btn_K, btn_L, btn_Enie, btn_Arroba, btn_Gato,
            btn_Z, btn_X, btn_C, btn_V, btn_B, btn_N, btn_M,
            btn_Coma, btn_Punto, btn_Guion })
        {
            TemaTouch.Estilo(b, TemaTouch.Neutro, TemaTouch.Texto, 13f, bold: true);
        }
        TemaTouch.Estilo(btnEspacio, TemaTouch.Neutro, TemaTouch.Texto, 13f, bold: true);
        TemaTouch.Estilo(btnBorrar, TemaTouch.Naranja, System.Drawing.Color.White, 13f, bold: true);
        TemaTouch.Estilo(btnLimpiar, TemaTouch.Peligro, System.Drawing.Color.White, 13f, bold: true);
        TemaTouch.Estilo(btnAceptar, TemaTouch.Exito, System.Drawing.Color.White, 13f, bold: true);
        TemaTouch.Estilo(_btnMayus, TemaTouch.Neutro, TemaTouch.Texto, 13f, bold: true);
        _btnMayus.Appearance.BackColor = TemaTouch.Seleccion;
    }

    private void Tecla_Click(object sender, System.EventArgs e)
    {
        // Only the first character of the caption is used, so every character button needs a
        // one-character caption. With _mayus false, "Ñ" becomes 'ñ'; digits and symbols pass
        // through ToUpper or ToLower unchanged.
        char c = ((SimpleButton)sender).Text[0];
        Agregar(_mayus ? char.ToUpper(c) : char.ToLower(c));
    }

    private void BtnMayus_Click(object sender, System.EventArgs e)
    {
        _mayus = !_mayus;
        _btnMayus.Appearance.BackColor = _mayus ? TemaTouch.Acento : TemaTouch.Neutro;
        _btnMayus.Appearance.ForeColor = _mayus ? System.Drawing.Color.White : TemaTouch.Texto;
    }

    private void BtnEspacio_Click(object sender, System.EventArgs e) => Agregar(' ');
    private void BtnBorrar_Click(object sender, System.EventArgs e) => Retroceso();
    /// <summary>
    /// Clearing empties only the display; Texto keeps its earlier value until Aceptar runs.
    /// </summary>
    private void BtnLimpiar_Click(object sender, System.EventArgs e) => _display.Text = "";
    private void BtnAceptar_Click(object sender, System.EventArgs e) => Aceptar();

    /// <summary>
    /// KeyPreview is set true in InitializeComponent, so the form sees these keys first. Any other
    /// key, including letters, is ignored and never reaches the display.
    /// </summary>
    private void FrmTecladoAlfanumerico_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
    {
        if (e.KeyCode == System.Windows.Forms.Keys.Enter)
        {
            Aceptar();
            return;
        }
        if (e.KeyCode == System.Windows.Forms.Keys.Escape)
        {
            DialogResult = System.Windows.Forms.DialogResult.Cancel;
            Close();
            return;
        }
        if (e.KeyCode == System.Windows.Forms.Keys.Back)
            Retroceso();
    }

    private void Agregar(char ch) => _display.Text += ch;

    private void Retroceso()
    {
        // The guard is needed because the range ..^1 on an empty string throws. For example, "ABC"
        // becomes "AB".
        if (_display.Text.Length > 0)
            _display.Text = _display.Text[..^1];
    }

    private void Aceptar()
    {
        // This is the only place Texto changes after construction, so OK always returns what the
        // display held at that moment.
        Texto = _display.Text ?? "";
        DialogResult = System.Windows.Forms.DialogResult.OK;
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
            components.Dispose();
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Keys are 56x52 on a 62-pixel pitch, and each lower row is shifted 14 pixels right. TabStop
    /// false keeps the Tab key from moving onto the buttons.
    /// </summary>
    private void InitializeComponent()
    {
        _display = new TextEdit();
        btn_N1 = new SimpleButton(); btn_N2 = new SimpleButton(); btn_N3 = new SimpleButton(); btn_N4 = new SimpleButton(); btn_N5 = new SimpleButton();
        btn_N6 = new SimpleButton(); btn_N7 = new SimpleButton(); btn_N8 = new SimpleButton(); btn_N9 = new SimpleButton(); btn_N0 = new SimpleButton();
        btn_Q = new SimpleButton(); btn_W = new SimpleButton(); btn_E = new SimpleButton(); btn_R = new SimpleButton(); btn_T = new SimpleButton();
        btn_Y = new SimpleButton(); btn_U = new SimpleButton(); btn_I = new SimpleButton(); btn_O = new SimpleButton(); btn_P = new SimpleButton();
        btn_A = new SimpleButton(); btn_S = new SimpleButton(); btn_D = new SimpleButton(); btn_F = new SimpleButton(); btn_G = new SimpleButton();
        btn_H = new SimpleButton(); btn_J = new SimpleButton(); btn_K = new SimpleButton(); btn_L = new SimpleButton();
        btn_Arroba = new SimpleButton(); btn_Gato = new SimpleButton(); btn_Enie = new SimpleButton();
        btn_Coma = new SimpleButton(); btn_Punto = new SimpleButton(); btn_Guion = new SimpleButton();
        btn_Z = new SimpleButton(); btn_X = new SimpleButton(); btn_C = new SimpleButton(); btn_V = new SimpleButton();
        btn_B = new SimpleButton(); btn_N = new SimpleButton(); btn_M = new SimpleButton();
        _btnMayus = new SimpleButton(); btnEspacio = new SimpleButton(); btnBorrar = new SimpleButton(); btnLimpiar = new SimpleButton(); btnAceptar = new SimpleButton();

        _display.Location = new System.Drawing.Point(16, 14); _display.Size = new System.Drawing.Size(690, 40);
        _display.Properties.ReadOnly = true;

        // Numeros
        btn_N1.Text = "1"; btn_N1.Location = new System.Drawing.Point(16, 66); btn_N1.Size = new System.Drawing.Size(56, 52); btn_N1.Click += Tecla_Click; btn_N1.TabStop = false;
        btn_N2.Text = "2"; btn_N2.Location = new System.Drawing.Point(78, 66); btn_N2.Size = new System.Drawing.Size(56, 52); btn_N2.Click += Tecla_Click; btn_N2.TabStop = false;
        btn_N3.Text = "3"; btn_N3.Location = new System.Drawing.Point(140, 66); btn_N3.Size = new System.Drawing.Size(56, 52); btn_N3.Click += Tecla_Click; btn_N3.TabStop = false;
        btn_N4.Text = "4"; btn_N4.Location = new System.Drawing.Point(202, 66); btn_N4.Size = new System.Drawing.Size(56, 52); btn_N4.Click += Tecla_Click; btn_N4.TabStop = false;
        btn_N5.Text = "5"; btn_N5.Location = new System.Drawing.Point(264, 66); btn_N5.Size = new System.Drawing.Size(56, 52); btn_N5.Click += Tecla_Click; btn_N5.TabStop = false;
        btn_N6.Text = "6"; btn_N6.Location = new System.Drawing.Point(326, 66); btn_N6.Size = new System.Drawing.Size(56, 52); btn_N6.Click += Tecla_Click; btn_N6.TabStop = false;
        btn_N7.Text = "7"; btn_N7.Location = new System.Drawing.Point(388, 66); btn_N7.Size = new System.Drawing.Size(56, 52); btn_N7.Click += Tecla_Click; btn_N7.TabStop = false;
        btn_N8.Text = "8"; btn_N8.Location = new System.Drawing.Point(450, 66); btn_N8.Size = new System.Drawing.Size(56, 52); btn_N8.Click += Tecla_Click; btn_N8.TabStop = false;
        btn_N9.Text = "9"; btn_N9.Location = new System.Drawing.Point(512, 66); btn_N9.Size = new System.Drawing.Size(56, 52); btn_N9.Click += Tecla_Click; btn_N9.TabStop = false;
        btn_N0.Text = "0"; btn_N0.Location = new System.Drawing.Point(574, 66); btn_N0.Size = new System.Drawing.Size(56, 52); btn_N0.Click += Tecla_Click; btn_N0.TabStop = false;

        // Fila QWERTY
        btn_Q.Text = "Q"; btn_Q.Location = new System.Drawing.Point(30, 124); btn_Q.Size = new System.Drawing.Size(56, 52); btn_Q.Click += Tecla_Click; btn_Q.TabStop = false;
        btn_W.Text = "W"; btn_W.Location = new System.Drawing.Point(92, 124); btn_W.Size = new System.Drawing.Size(56, 52); btn_W.Click += Tecla_Click; btn_W.TabStop = false;
        btn_E.Text = "E"; btn_E.Location = new System.Drawing.Point(154, 124); btn_E.Size = new System.Drawing.Size(56, 52); btn_E.Click += Tecla_Click; btn_E.TabStop = false;
        btn_R.Text = "R"; btn_R.Location = new System.Drawing.Point(216, 124); btn_R.Size = new System.Drawing.Size(56, 52); btn_R.Click += Tecla_Click; btn_R.TabStop = false;
        btn_T.Text = "T"; btn_T.Location = new System.Drawing.Point(278, 124); btn_T.Size = new System.Drawing.Size(56, 52); btn_T.Click += Tecla_Click; btn_T.TabStop = false;
        btn_Y.Text = "Y"; btn_Y.Location = new System.Drawing.Point(340, 124); btn_Y.Size = new System.Drawing.Size(56, 52); btn_Y.Click += Tecla_Click; btn_Y.TabStop = false;
        btn_U.Text = "U"; btn_U.Location = new System.Drawing.Point(402, 124); btn_U.Size = new System.Drawing.Size(56, 52); btn_U.Click += Tecla_Click; btn_U.TabStop = false;
        btn_I.Text = "I"; btn_I.Location = new System.Drawing.Point(464, 124); btn_I.Size = new System.Drawing.Size(56, 52); btn_I.Click += Tecla_Click; btn_I.TabStop = false;
        btn_O.Text = "O"; btn_O.Location = new System.Drawing.Point(526, 124); btn_O.Size = new System.Drawing.Size(56, 52); btn_O.Click += Tecla_Click; btn_O.TabStop = false;
        btn_P.Text = "P"; btn_P.Location = new System.Drawing.Point(588, 124); btn_P.Size = new System.Drawing.Size(56, 52); btn_P.Click += Tecla_Click; btn_P.TabStop = false;

        // Fila ASDF
        btn_A.Text = "A"; btn_A.Location = new System.Drawing.Point(44, 182); btn_A.Size = new System.Drawing.Size(56, 52); btn_A.Click += Tecla_Click; btn_A.TabStop = false;
        btn_S.Text = "S"; btn_S.Location = new System.Drawing.Point(106, 182); btn_S.Size = new System.Drawing.Size(56, 52); btn_S.Click += Tecla_Click; btn_S.TabStop = false;
        btn_D.Text = "D"; btn_D.Location = new System.Drawing.Point(168, 182); btn_D.Size = new System.Drawing.Size(56, 52); btn_D.Click += Tecla_Click; btn_D.TabStop = false;
        btn_F.Text = "F"; btn_F.Location = new System.Drawing.Point(230, 182); btn_F.Size = new System.Drawing.Size(56, 52); btn_F.Click += Tecla_Click; btn_F.TabStop = false;
        btn_G.Text = "G"; btn_G.Location = new System.Drawing.Point(292, 182); btn_G.Size = new System.Drawing.Size(56, 52); btn_G.Click += Tecla_Click; btn_G.TabStop = false;
        btn_H.Text = "H"; btn_H.Location = new System.Drawing.Point(354, 182); btn_H.Size = new System.Drawing.Size(56, 52); btn_H.Click += Tecla_Click; btn_H.TabStop = false;
        btn_J.Text = "J"; btn_J.Location = new System.Drawing.Point(416, 182); btn_J.Size = new System.Drawing.Size(56, 52); btn_J.Click += Tecla_Click; btn_J.TabStop = false;
        btn_K.Text = "K"; btn_K.Location = new System.Drawing.Point(478, 182); btn_K.Size = new System.Drawing.Size(56, 52); btn_K.Click += Tecla_Click; btn_K.TabStop = false;
        btn_L.Text = "L"; btn_L.Location = new System.Drawing.Point(540, 182); btn_L.Size = new System.Drawing.Size(56, 52); btn_L.Click += Tecla_Click; btn_L.TabStop = false;

        btn_Arroba.Text = "@"; btn_Arroba.Location = new System.Drawing.Point(636, 66); btn_Arroba.Size = new System.Drawing.Size(56, 52); btn_Arroba.Click += Tecla_Click; btn_Arroba.TabStop = false;
        btn_Gato.Text = "#"; btn_Gato.Location = new System.Drawing.Point(650, 124); btn_Gato.Size = new System.Drawing.Size(56, 52); btn_Gato.Click += Tecla_Click; btn_Gato.TabStop = false;
        btn_Enie.Text = "Ñ"; btn_Enie.Location = new System.Drawing.Point(602, 182); btn_Enie.Size = new System.Drawing.Size(56, 52); btn_Enie.Click += Tecla_Click; btn_Enie.TabStop = false;

        // Fila ZXCV
        btn_Z.Text = "Z"; btn_Z.Location = new System.Drawing.Point(58, 240); btn_Z.Size = new System.Drawing.Size(56, 52); btn_Z.Click += Tecla_Click; btn_Z.TabStop = false;
        btn_X.Text = "X"; btn_X.Location = new System.Drawing.Point(120, 240); btn_X.Size = new System.Drawing.Size(56, 52); btn_X.Click += Tecla_Click; btn_X.TabStop = false;
        btn_C.Text = "C"; btn_C.Location = new System.Drawing.Point(182, 240); btn_C.Size = new System.Drawing.Size(56, 52); btn_C.Click += Tecla_Click; btn_C.TabStop = false;
        btn_V.Text = "V"; btn_V.Location = new System.Drawing.Point(244, 240); btn_V.Size = new System.Drawing.Size(56, 52); btn_V.Click += Tecla_Click; btn_V.TabStop = false;
        btn_B.Text = "B"; btn_B.Location = new System.Drawing.Point(306, 240); btn_B.Size = new System.Drawing.Size(56, 52); btn_B.Click += Tecla_Click; btn_B.TabStop = false;
        btn_N.Text = "N"; btn_N.Location = new System.Drawing.Point(368, 240); btn_N.Size = new System.Drawing.Size(56, 52); btn_N.Click += Tecla_Click; btn_N.TabStop = false;
        btn_M.Text = "M"; btn_M.Location = new System.Drawing.Point(430, 240); btn_M.Size = new System.Drawing.Size(56, 52); btn_M.Click += Tecla_Click; btn_M.TabStop = false;
        btn_Coma.Text = ","; btn_Coma.Location = new System.Drawing.Point(492, 240); btn_Coma.Size = new System.Drawing.Size(56, 52); btn_Coma.Click += Tecla_Click; btn_Coma.TabStop = false;
        btn_Punto.Text = "."; btn_Punto.Location = new System.Drawing.Point(554, 240); btn_Punto.Size = new System.Drawing.Size(56, 52); btn_Punto.Click += Tecla_Click; btn_Punto.TabStop = false;
        btn_Guion.Text = "-"; btn_Guion.Location = new System.Drawing.Point(616, 240); btn_Guion.Size = new System.Drawing.Size(56, 52); btn_Guion.Click += Tecla_Click; btn_Guion.TabStop = false;

        // Fila inferior
        _btnMayus.Text = "MAYÚS"; _btnMayus.Location = new System.Drawing.Point(16, 304); _btnMayus.Size = new System.Drawing.Size(96, 52); _btnMayus.Click += BtnMayus_Click; _btnMayus.TabStop = false;
        btnEspacio.Text = "Espacio"; btnEspacio.Location = new System.Drawing.Point(118, 304); btnEspacio.Size = new System.Drawing.Size(214, 52); btnEspacio.Click += BtnEspacio_Click; btnEspacio.TabStop = false;
        btnBorrar.Text = "⌫"; btnBorrar.Location = new System.Drawing.Point(338, 304); btnBorrar.Size = new System.Drawing.Size(70, 52); btnBorrar.Click += BtnBorrar_Click; btnBorrar.TabStop = false;
        btnLimpiar.Text = "Limpiar"; btnLimpiar.Location = new System.Drawing.Point(414, 304); btnLimpiar.Size = new System.Drawing.Size(96, 52); btnLimpiar.Click += BtnLimpiar_Click; btnLimpiar.TabStop = false;
        btnAceptar.Text = "Aceptar"; btnAceptar.Location = new System.Drawing.Point(516, 304); btnAceptar.Size = new System.Drawing.Size(190, 52); btnAceptar.Click += BtnAceptar_Click; btnAceptar.TabStop = false;

        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; KeyPreview = true;
        ClientSize = new System.Drawing.Size(722, 372);
        Controls.Add(_display);
        Controls.Add(btn_N1); Controls.Add(btn_N2); Controls.Add(btn_N3); Controls.Add(btn_N4); Controls.Add(btn_N5);
        Controls.Add(btn_N6); Controls.Add(btn_N7); Controls.Add(btn_N8); Controls.Add(btn_N9); Controls.Add(btn_N0);
        Controls.Add(btn_Q); Controls.Add(btn_W); Controls.Add(btn_E); Controls.Add(btn_R); Controls.Add(btn_T);
        Controls.Add(btn_Y); Controls.Add(btn_U); Controls.Add(btn_I); Controls.Add(btn_O); Controls.Add(btn_P);
        Controls.Add(btn_A); Controls.Add(btn_S); Controls.Add(btn_D); Controls.Add(btn_F); Controls.Add(btn_G);
        Controls.Add(btn_H); Controls.Add(btn_J); Controls.Add(btn_K); Controls.Add(btn_L);
        Controls.Add(btn_Z); Controls.Add(btn_X); Controls.Add(btn_C); Controls.Add(btn_V);
        Controls.Add(btn_B); Controls.Add(btn_N); Controls.Add(btn_M);
        Controls.Add(btn_Arroba); Controls.Add(btn_Gato); Controls.Add(btn_Enie);
        Controls.Add(btn_Coma); Controls.Add(btn_Punto); Controls.Add(btn_Guion);
        Controls.Add(_btnMayus); Controls.Add(btnEspacio);
        Controls.Add(btnBorrar); Controls.Add(btnLimpiar); Controls.Add(btnAceptar);
        KeyDown += FrmTecladoAlfanumerico_KeyDown;
    }

    #endregion
}
