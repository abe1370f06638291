/*
 * Edits one catalog account in a modal dialog. The constructor loads the given CuentaEditable, or
 * a new one when given null, into the editors, and a live hint shows the level and parent derived
 * from the typed code. On Guardar the required fields are checked, then the editor values are
 * written back into Cuenta and the dialog ends with OK, so callers should read Cuenta only after
 * that result.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad;

/// <summary>
/// Alta y modificación de una cuenta del catálogo contable.
/// </summary>
sealed partial class FrmCuentaEdicion : XtraForm
{
    private const string PistaSinCodigo = "Capture el código: con guiones se marca el nivel (101, 101-01, 101-01-000).";

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public ContabilidadService.CuentaEditable Cuenta { get; }

    public FrmCuentaEdicion(ContabilidadService.CuentaEditable? c)
    {
        InitializeComponent();
        TablaAcomodo.AjustarRenglonesAlEditor(this);
        // Null means a new account; the new instance becomes the one Aceptar fills, and nueva
        // picks the window title.
        Cuenta = c ?? new ContabilidadService.CuentaEditable();
        ConfigurarUi(nueva: c is null);
    }

    private void ConfigurarUi(bool nueva)
    {
        Text = nueva ? "Nueva cuenta" : $"Cuenta {Cuenta.Codigo}";
        // Only Acreedora maps to index 1; any other value shows as Deudora, mirroring the reverse
        // mapping in Aceptar.
        _naturaleza.SelectedIndex = Cuenta.Naturaleza == NaturalezaCuenta.Acreedora ? 1 : 0;
        _activa.Checked = Cuenta.Activo;
        _titulo.Checked = Cuenta.DeTitulo;
        _codigo.Text = Cuenta.Codigo;
        _nombre.Text = Cuenta.Nombre;
        _agrupador.Text = Cuenta.CodigoAgrupador ?? "";
        _rol.Text = Cuenta.Rol ?? "";
        Pista();
    }

    private void Codigo_EditValueChanged(object? sender, EventArgs e) => Pista();
    private void Titulo_CheckedChanged(object? sender, EventArgs e) => Pista();
    private void BtnGuardar_Click(object? sender, EventArgs e) => Aceptar();

    /// <summary>Adelanta al usuario lo que el guion le decidirá solo: el nivel y de quién cuelga la cuenta.</summary>
    private void Pista()
    {
        // An empty or blank code restores the initial hint instead of asking CuentaJerarquia for a
        // level and parent.
        var codigo = _codigo.Text.Trim();
        if (codigo.Length == 0)
        {
            _pista.Text = PistaSinCodigo;
            return;
        }

        var nivel = CuentaJerarquia.NivelDe(codigo);
        var padre = CuentaJerarquia.PadreDe(codigo);
        _pista.Text = $"Nivel {nivel}"
            + (padre is null ? "  ·  cuenta de primer nivel" : $"  ·  cuelga de «{padre}»")
            + (_titulo.Checked
                ? "  ·  de TÍTULO: no recibe movimientos y no sale en la captura de pólizas."
                : "  ·  será AFECTABLE mientras no tenga subcuentas.");
    }

    private void Aceptar()
    {
        // A blank code or name stops the save with a warning; DialogResult stays unset, so the
        // dialog remains open and Cuenta is unchanged.
        if (_codigo.Text.Trim().Length == 0 || _nombre.Text.Trim().Length == 0)
        {
            XtraMessageBox.Show(this, "El código y el nombre son obligatorios.", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        Cuenta.Codigo = _codigo.Text.Trim();
        Cuenta.Nombre = _nombre.Text.Trim();
        Cuenta.Naturaleza = _naturaleza.SelectedIndex == 1 ? NaturalezaCuenta.Acreedora : NaturalezaCuenta.Deudora;
        // A blank agrupador or rol is stored as an empty string after trimming, not as null.
        Cuenta.CodigoAgrupador = _agrupador.Text.Trim();
        Cuenta.Rol = _rol.Text.Trim();
        Cuenta.Activo = _activa.Checked;
        Cuenta.DeTitulo = _titulo.Checked;
        // El tipo se deduce del código agrupador.
        Cuenta.Tipo = EstadosFinancieros.NombreRubro(EstadosFinancieros.RubroDe(Cuenta.CodigoAgrupador));
        DialogResult = DialogResult.OK;
    }
}
