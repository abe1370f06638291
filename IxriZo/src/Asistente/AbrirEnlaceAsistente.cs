/*
 * Maps an assistant's suggested link to the screen that shows its entity. Abrir switches on the
 * link's destination and hands the owner form and ids to GridDobleClic or ComplementoPagoUi. An
 * unrecognized destination opens nothing and returns false, so the caller can handle it.
 */
using IxriZo.Core.Asistente;
using IxriZo.CFDI;
using IxriZo.Reportes;

namespace IxriZo.Asistente;

/// <summary>Ruta compartida para llevar al usuario a una entidad desde un trabajador digital.</summary>
internal static class AbrirEnlaceAsistente
{
    /// <summary>Devuelve true si el destino es reconocido y se abrió la pantalla correspondiente.</summary>
    internal static bool Abrir(Form owner, EnlaceSugerido e)
    {
        switch (e.Destino)
        {
            case DestinoEnlace.EstadoCuentaCliente:
                // Falls back to Id when IdCliente is zero or negative; for example, IdCliente 0
                // and Id 15 opens the statement for client 15.
                GridDobleClic.AbrirEstadoCuentaCliente(owner, e.IdCliente > 0 ? e.IdCliente : e.Id);
                return true;
            case DestinoEnlace.FichaCliente:
                GridDobleClic.AbrirFichaCliente(owner, e.Id);
                return true;
            case DestinoEnlace.Venta:
                GridDobleClic.AbrirVenta(owner, e.Id);
                return true;
            case DestinoEnlace.Factura:
                GridDobleClic.AbrirFactura(owner, e.Id);
                return true;
            case DestinoEnlace.RetimbrarFactura:
                GridDobleClic.AbrirFacturaParaTimbrar(owner, e.Id);
                return true;
            case DestinoEnlace.Complemento:
                GridDobleClic.AbrirComplemento(owner, e.Id);
                return true;
            case DestinoEnlace.TimbrarComplemento:
                // Unlike the other cases, this passes both the client id and the link id, plus
                // zero for the last two arguments.
                ComplementoPagoUi.Abrir(owner, e.IdCliente, e.Id, 0m, 0);
                return true;
            default:
                return false;
        }
    }
}
