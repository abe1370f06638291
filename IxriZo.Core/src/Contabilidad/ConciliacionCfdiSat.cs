using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Contabilidad;
// Conciliación SAT ↔ sistema
// Compara cada CFDI descargado del SAT con lo que hay guardado en el sistema.
// Función pura: no lee la base ni el disco, para que se pruebe sin nada alrededor.


/// <summary>
/// Qué hay en la base local con esa clave.
/// Lo descubre el llamador, que es quien tiene la base.
/// </summary>
public readonly record struct RegistroLocal(bool Existe, bool Vivo, string Documento);

public static class ConciliacionCfdiSat
{
    /// <summary>
    /// Situación de un CFDI del SAT frente al sistema.
    /// esEmitido quita la ambigüedad: el mismo RFC hace de emisor o de receptor
    /// según el tipo de lo solicitado.
    /// </summary>
    public static SituacionCfdiSat Situacion(CfdiDelSat c, bool esEmitido, RegistroLocal local, IReadOnlyCollection<string> rfcsDeLaEmpresa)
    {
        // esEmitido decides whether the company's RFC is checked against the issuer or the
        // receiver.
        var rfcParte = esEmitido ? c.RfcEmisor : c.RfcReceptor;

        // An empty list of company RFCs turns the filter off, so nothing is marked as belonging to
        // another RFC. The comparison ignores case.
        if (rfcsDeLaEmpresa.Count > 0 && !rfcsDeLaEmpresa.Contains(rfcParte, StringComparer.OrdinalIgnoreCase))
            return SituacionCfdiSat.AjenoALaEmpresa;

        // Cancellation is checked before existence, so a cancelled CFDI is never reported as
        // reconciled even when it is stored locally.
        if (!c.Vigente)
            return local.Existe && local.Vivo
                ? SituacionCfdiSat.CanceladoEnSatVivoAqui
                : SituacionCfdiSat.CanceladoSinRegistro;

        // Any local record counts as reconciled, whether it is live or not.
        if (local.Existe)
            return SituacionCfdiSat.Conciliado;

        if (esEmitido)
            return SituacionCfdiSat.EmitidoFueraDelSistema;

        // Only received CFDIs are classified by effect. 'E' is a credit note, 'P' is a payment,
        // and a missing or unknown effect falls under the generic case.
        return EfectoDe(c.Efecto) switch
        {
            'E' => SituacionCfdiSat.NotaCreditoRecibidaSinRegistrar,
            'P' => SituacionCfdiSat.PagoRecibidoSinLigar,
            _ => SituacionCfdiSat.RecibidoSinRegistrar,
        };
    }

    /// <summary>
    /// Primera letra del efecto del comprobante, en mayúscula;
    /// '\0' si no viene.
    /// </summary>
    internal static char EfectoDe(string? efecto)
        => string.IsNullOrWhiteSpace(efecto) ? '\0' : char.ToUpperInvariant(efecto.Trim()[0]);

    /// <summary>
    /// Texto corto para la lista.
    /// </summary>
    public static string Texto(SituacionCfdiSat s) => s switch
    {
        SituacionCfdiSat.Conciliado => "Registrado y vigente",
        SituacionCfdiSat.RecibidoSinRegistrar => "Recibido sin compra ni gasto",
        SituacionCfdiSat.NotaCreditoRecibidaSinRegistrar => "Nota de crédito del proveedor sin registrar",
        SituacionCfdiSat.PagoRecibidoSinLigar => "Complemento de pago del proveedor sin ligar",
        SituacionCfdiSat.CanceladoEnSatVivoAqui => "Cancelado en el SAT, vivo en el sistema",
        SituacionCfdiSat.EmitidoFueraDelSistema => "Emitido fuera del sistema",
        SituacionCfdiSat.CanceladoSinRegistro => "Cancelado (sin registro)",
        SituacionCfdiSat.AjenoALaEmpresa => "De otro RFC",
        _ => s.ToString(),
    };

    /// <summary>
    /// Si hay que prestarle atención.
    /// </summary>
    public static bool RequiereAccion(SituacionCfdiSat s) => s is
        SituacionCfdiSat.RecibidoSinRegistrar or
        SituacionCfdiSat.CanceladoEnSatVivoAqui or
        SituacionCfdiSat.NotaCreditoRecibidaSinRegistrar or
        SituacionCfdiSat.PagoRecibidoSinLigar;
}
