namespace IxriZo.Core.Bancos
{
    /// <summary>Los documentos de Tesorería: un depósito al banco o una compra de saldo de recargas.</summary>
    public enum DocumentoTesoreria
    {
        Deposito,
        CompraSaldoRecargas,
        DepositoBanco = Deposito
    }
}
