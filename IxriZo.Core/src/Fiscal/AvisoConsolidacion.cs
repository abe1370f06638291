namespace IxriZo.Core.Fiscal;

/// <summary>Tipo de aviso al revisar los tickets que se consolidan en una factura.</summary>
public enum AvisoConsolidacion
{
    /// <summary>El ticket trae cliente con nombre pero está en la factura global.</summary>
    ClienteConNombreEnGlobal,
    /// <summary>El ticket está pendiente en la factura global.</summary>
    PendienteEnGlobal,
    /// <summary>El ticket es de otro cliente.</summary>
    TicketDeOtroCliente
}
