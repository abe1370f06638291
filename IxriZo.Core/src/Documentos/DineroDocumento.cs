/*
 * Names the ways a document type moves money: charges, purchases, cash movements, transfers,
 * closings and balances.
 */
namespace IxriZo.Core.Documentos;

/// <summary>Cómo mueve dinero un tipo de documento.</summary>
public enum DineroDocumento
{
    /// <summary>
    /// With no explicit values, each member's number is its position, starting from zero here.
    /// </summary>
    CobroCliente,
    CompraProveedor,
    SalidaCaja,
    DevolucionCliente,
    PagoAProveedor,
    EntradaCaja,
    CajaABanco,
    EntreCajas,
    Asiento,
    CierreCaja,
    DeudaDocumentada,
    AbonoCliente,
    CreditoAFavor,
    CompraSaldo,
    CobroFacturas,
}
