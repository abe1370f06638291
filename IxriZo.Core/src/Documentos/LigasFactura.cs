using System;
using IxriZo.Core.Fiscal;
using IxriZo.Core.Reportes;
using IxriZo.Fiscal;

namespace IxriZo.Core.Documentos;

/// <summary>Adónde lleva un renglón de la estampa de factura. Ninguno cuando no lleva a
/// ninguna parte.</summary>
public readonly record struct DestinoApertura(string? Pantalla, long Id, bool EsFacturaLigada)
{
    public static DestinoApertura Ninguno => new(null, 0, false);
}

/// <summary>
/// Reglas de la estampa de factura de cancelaciones y devoluciones. Viven fuera de la
/// página a propósito, para quedar probables por su nombre.
/// </summary>
public static class LigasFactura
{
    /// <summary>
    /// The screen name used for the linked invoice; Destino marks that destination with
    /// EsFacturaLigada.
    /// </summary>
    public const string PantallaFactura = "Factura";

    public const string TextoSinRelacionados =
        "Esta factura no tiene complementos de pago, notas de crédito ni Carta Porte relacionados.";

    /// <summary>
    /// A dónde lleva el renglón: al documento del tipo indicado o, si no lo hay, a la
    /// factura ligada. Desde el kárdex no lleva a ninguna parte.
    /// </summary>
    public static DestinoApertura Destino(
        string? abrirDelTipo, bool porKardex, long idDocumento, int? idFacturaLigada)
    {
        // The kardex check comes first, so a row opened from it leads nowhere even when it has a
        // type or a linked invoice.
        if (porKardex) return DestinoApertura.Ninguno;

        if (!string.IsNullOrWhiteSpace(abrirDelTipo))
            return new DestinoApertura(abrirDelTipo, idDocumento, EsFacturaLigada: false);

        // A linked id of zero or below counts as absent, so the row leads nowhere rather than to
        // invoice 0.
        if (idFacturaLigada is { } ligada and > 0)
            return new DestinoApertura(PantallaFactura, ligada, EsFacturaLigada: true);

        return DestinoApertura.Ninguno;
    }

    /// <summary>
    /// El texto del botón no miente sobre el destino.
    /// </summary>
    public static string TextoBoton(DestinoApertura d) => d.EsFacturaLigada
        ? "Abrir factura"
        : "Abrir documento";

    /// <summary>
    /// La clase de la relación. La relación CFDI es simétrica: cualquiera de las dos
    /// puntas apunta a la otra.
    /// </summary>
    public static ClaseRelacionado ClaseRelacion(bool estaEsOrigen, bool otroEsEgreso, bool estaEsEgreso) =>
        estaEsOrigen
            ? (otroEsEgreso ? ClaseRelacionado.NotaCredito : ClaseRelacionado.CfdiRelacionado)
            : (estaEsEgreso ? ClaseRelacionado.FacturaOrigen : ClaseRelacionado.CfdiRelacionado);

    public static string Nombre(ClaseRelacionado c) => c switch
    {
        ClaseRelacionado.ComplementoPago => "Complemento de pago",
        ClaseRelacionado.NotaCredito => "Nota de crédito",
        ClaseRelacionado.FacturaOrigen => "Factura origen",
        ClaseRelacionado.CfdiRelacionado => "CFDI relacionado",
        ClaseRelacionado.CartaPorte => "Carta Porte",
        _ => c.ToString()
    };

    public static string EstadoCfdi(
        ClaseRelacionado c, string? uuid, bool? cancelado, bool cancelacionEnProceso, string? estatus = null)
    {
        // The in-process flag is passed to the classifier as the literal "EnProceso"; otherwise no
        // cancellation status is given.
        var ef = FacturasClienteArbol.Clasificar(uuid, cancelado,
            cancelacionEnProceso ? "EnProceso" : null,
            estatus);
        var texto = FacturasClienteArbol.TextoEstado(ef);

        // El complemento de pago se nombra en masculino.
        if (c == ClaseRelacionado.ComplementoPago)
        {
            // Only the stamped and cancelled texts are changed to the masculine form; any other
            // state keeps the shared wording.
            if (ef == EstadoFiscalFactura.Timbrada)
                texto = "Timbrado";
            else if (ef == EstadoFiscalFactura.Cancelada)
                texto = "Cancelado";
        }

        if (ef == EstadoFiscalFactura.PendienteTimbrar)
        {
            // For example, a pending invoice with estatus "Error de red" reads as the pending text
            // followed by "(Error de red)"; an estatus starting "Timbrad" or "Pendiente" adds
            // nothing.
            var sin = (estatus ?? "").Trim();
            // Un estatus propio que no repite el estado se agrega entre paréntesis.
            if (sin.Length > 0 && !sin.StartsWith("Timbrad", StringComparison.OrdinalIgnoreCase)
                && !sin.StartsWith("Pendiente", StringComparison.OrdinalIgnoreCase))
                texto += $" ({sin})";
        }

        return texto;
    }

    /// <summary>
    /// La Carta Porte no pasa por la clasificación del CFDI: vale su estatus capturado,
    /// contrastado con que tenga folio fiscal.
    /// </summary>
    public static string EstadoCartaPorte(string? estatus, string? uuid)
    {
        var s = (estatus ?? "").Trim();
        // With nothing captured, the presence of a fiscal folio alone decides between "Timbrada"
        // and having no state.
        if (s.Length == 0)
            return ComplementoVigente.Timbrado(uuid) ? "Timbrada" : "Sin estado capturado";
        // A captured "Timbrada" without a fiscal folio is flagged so the row does not claim a
        // stamp it cannot show.
        if (s.Equals("Timbrada", StringComparison.OrdinalIgnoreCase)
            && !ComplementoVigente.Timbrado(uuid))
            return "Timbrada, sin folio fiscal";
        // Any other captured status is shown as typed, only trimmed.
        return s;
    }

    /// <summary>Lo que no le cabe a la columna del estado va de subtítulo: la parcialidad
    /// o el tipo de relación.
    /// </summary>
    public static string Detalle(ClaseRelacionado c, int? parcialidad, string? tipoRelacion)
    {
        switch (c)
        {
            case ClaseRelacionado.ComplementoPago:
                // A zero, negative or missing installment shows no subtitle.
                return parcialidad is > 0 ? $"Parcialidad {parcialidad}" : string.Empty;
            case ClaseRelacionado.CartaPorte:
                return "Complemento Carta Porte de esta factura";
            default:
                var tipo = (tipoRelacion ?? "").Trim();
                if (tipo.Length == 0) return string.Empty;
                var descripcion = CfdiImpresoTextos.DescripcionTipoRelacion(tipo);
                // When the relation type has no known description, the raw code is still shown,
                // for example "Relación 99".
                return descripcion.Length != 0 ? $"{tipo} · {descripcion}" : $"Relación {tipo}";
        }
    }

    /// <summary>
    /// Sort key for the related rows: the origin invoice comes first, and unknown classes sort last
    /// with 9.
    /// </summary>
    public static int Orden(ClaseRelacionado c) => c switch
    {
        ClaseRelacionado.FacturaOrigen => 0,
        ClaseRelacionado.ComplementoPago => 1,
        ClaseRelacionado.NotaCredito => 2,
        ClaseRelacionado.CfdiRelacionado => 3,
        ClaseRelacionado.CartaPorte => 4,
        _ => 9
    };
}

/// <summary>
/// Lo pagado de una factura, separado por naturaleza.
/// </summary>
public sealed record PagoHecho(NaturalezaPago Naturaleza, decimal Importe);
