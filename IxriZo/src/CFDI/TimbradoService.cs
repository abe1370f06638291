/*
 * Stamps an invoice by its id by handing the call directly to the CfdiService that each instance
 * creates once.
 */
namespace IxriZo.CFDI;

internal sealed class TimbradoService
{
    private readonly CfdiService _cfdiService;

    public TimbradoService()
    {
        _cfdiService = new CfdiService();
    }

    public Task<TimbradoResult> TimbrarFacturaAsync(int idFactura)
    {
        return _cfdiService.TimbrarFactura(idFactura);
    }
}
