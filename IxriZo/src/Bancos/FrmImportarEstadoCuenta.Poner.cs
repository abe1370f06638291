namespace IxriZo.Bancos;

public partial class FrmImportarEstadoCuenta
{
    /// <summary>Pone en pantalla un formato guardado: lo contrario de <see cref="Formato"/>.</summary>
    private void Poner(IxriZo.Core.Bancos.FormatoEstadoCuenta f)
    {
        this._spinEncabezado.Value = f.FilasEncabezado;
        this._spinColFecha.Value = f.ColFecha;
        this._spinColDescripcion.Value = f.ColDescripcion;
        this._spinColReferencia.Value = f.ColReferencia ?? 0;
        // Un importe con signo deja cargo y abono sin columna.
        this._rgImportes.EditValue = f.ColImporte.HasValue ? 1 : 0;
        if (f.ColCargo is int cargo) this._spinColCargo.Value = cargo;
        if (f.ColAbono is int abono) this._spinColAbono.Value = abono;
        if (f.ColImporte is int importe) this._spinColImporte.Value = importe;
        this._chkNegativoCargo.Checked = f.ImporteNegativoEsCargo;
        this._cboFormatoFecha.Text = f.FormatoFecha;
        this._rgDecimal.EditValue = f.SeparadorDecimal.ToString();
    }
}
