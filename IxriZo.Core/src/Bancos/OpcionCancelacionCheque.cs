namespace IxriZo.Core.Bancos
{
    /// <summary>Qué se hace al cancelar un cheque: reponerlo con otro o cancelar también su pago.</summary>
    public enum OpcionCancelacionCheque
    {
        /// <summary>Se cancela y se emite otro cheque por el mismo pago.</summary>
        Reponer,
        /// <summary>Se cancela el cheque y el pago.</summary>
        CancelarPago,
        CancelarYReponer = Reponer,
        CancelarElPago = CancelarPago
    }
}
