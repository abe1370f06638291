using System.Globalization;
using DevExpress.XtraEditors;
using IxriZo.Core.Recargas;
using IxriZo.Helpers;
using IxriZo.Security;

namespace IxriZo.Recargas;

/// <summary>
/// Arma el texto de los códigos de las tarjetas electrónicas y de los productos digitales para ir en el ticket de venta.
///
/// El bloque se anexa después de los mensajes de la compañía y lo usan tanto el ticket como la reimpresión.
/// </summary>
public static class CodigosRecargaImpresion
{
    /// <summary>
    /// Los códigos de la venta, ya unidos a los mensajes de la compañía.
    /// Nunca tira: si el repositorio falla en medio de una venta, el ticket sale sin códigos y el resultado lleva un aviso para reimprimirlo.
    /// </summary>
    public static Resultado ParaTicket(int idVenta)
    {
        // Read before the codes and never throws, so a failure here only drops the company line
        // and does not stop the code lookup.
        var mensajesCompania = MensajesDeLaCompania(idVenta);

        List<RecargaRepository.CodigoLeido> codigos;
        try
        {
            codigos = new RecargaRepository().CodigosDeVenta(idVenta);
        }
        catch (Exception ex)
        {
            AppLogger.Error($"[CodigosRecarga] no se pudieron leer los códigos de la venta {idVenta}: {ex.Message}", ex);

            // On a failed lookup the company messages still come back as the text, so the ticket
            // prints without codes, and the warning tells the operator to reprint it.
            return new Resultado(mensajesCompania,
                "No se pudo leer el código de la tarjeta o producto digital de este ticket (falla al consultar la base). " +
                "Reimprima el ticket en cuanto se pueda: el cliente lo necesita para usar su compra.");
        }

        var bloque = Armar(codigos);
        // The company messages go first and the codes block after, with a blank line between them;
        // the warning from Armar is kept unchanged.
        bloque = bloque with { Texto = Unir(mensajesCompania, bloque.Texto) };

        return bloque;
    }

    /// <summary>
    /// El mensaje que la compañía le da al cliente en las recargas de la venta que no traen código, ya preparado para el ticket.
    /// </summary>
    internal static string MensajesDeLaCompania(int idVenta)
    {
        try
        {
            // Only rows without a code are taken here; rows that carry a code print their own
            // block from CodigosDeVenta, so keeping them out avoids printing the same sale twice.
            return MensajeCarrier.Bloque(
                new RecargaRepository()
                    .MensajesDeVenta(idVenta)
                    .Where(m => !m.TieneCodigo)
                    .Select(m => (m.Folio, MensajeCarrier.ParaTicket(m.ResponseMessage, m.Referencia, 3, 32))));
        }
        catch (Exception ex)
        {
            // Si el mensaje no se pudo leer, el ticket sale sin él — perder la línea no puede tirar la impresión.
            AppLogger.Warn($"[CodigosRecarga] no se pudo leer el mensaje de la compañía de la venta {idVenta}: {ex.Message}");
            return string.Empty;
        }
    }

    /// <summary>Los códigos de la venta para reimprimir, unidos a los mensajes de la compañía.
    ///
    /// Antes de agregarlos pide confirmación y el permiso para ver el PIN, y deja registro en la auditoría.
    /// </summary>
    public static string ParaReimpresion(Form owner, int idVenta)
    {
        var mensajesCompania = MensajesDeLaCompania(idVenta);

        List<RecargaRepository.CodigoLeido> codigos;
        try
        {
            codigos = new RecargaRepository().CodigosDeVenta(idVenta);
        }
        catch (Exception ex)
        {   // Si no se pudieron leer los códigos se reimprime igual, sin el bloque.
            AppLogger.Error($"[CodigosRecarga] reimpresión de la venta {idVenta}: {ex.Message}", ex);
            return mensajesCompania;
        }

        // Without this check an empty sale would still ask the operator to confirm and to hold the
        // PIN permission for nothing.
        if (codigos.Count == 0)
        {
            return mensajesCompania; // una venta sin tarjetas: no hay a qué pedir permiso
        }

        // Confirmación antes que nada; el botón por defecto es "No".
        if (XtraMessageBox.Show(owner, CodigoRecarga.PreguntaReimpresion(codigos.Count), "Reimprimir el código",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return mensajesCompania;
        }

        // The permission is asked only after the operator says yes, so cancelling never opens the
        // authorization prompt.
        var (ok, autorizanteId) = RoleGuard.RequirePermissionConAutorizante(owner, "FUNC_RECARGA_VER_PIN",
            "Reimprimir el código de una tarjeta o producto digital");
        if (!ok) return mensajesCompania;

        var bloque = Armar(codigos);

        // De quién era el ticket en un incidente es la primera pregunta, y "la sucursal imprimió un código" no la contesta.
        var folios = string.Join(", ", codigos.Select(c => c.Folio.ToString(CultureInfo.InvariantCulture)));
        // The audit is written only after both the confirmation and the permission succeed, and
        // before the block is returned for printing.
        AuditLogService.Log(
            categoria: "Seguridad",
            accion: "ReimpresionCodigoRecarga",
            detalle: $"Se reimprimió el código de {codigos.Count} recarga(s) del ticket {idVenta} (folios del proveedor: {folios})"
                     + (autorizanteId.HasValue ? $"; autorizó el usuario {autorizanteId.Value.ToString(CultureInfo.InvariantCulture)}" : string.Empty),
            entidadTipo: "Venta",
            entidadId: idVenta.ToString(CultureInfo.InvariantCulture),
            severidad: "Warning",
            origen: nameof(CodigosRecargaImpresion));

        // Here the warning is shown in a dialog, while ParaTicket hands it back to the caller; an
        // empty Aviso means every row had its code.
        if (bloque.Aviso.Length > 0)
        {
            XtraMessageBox.Show(owner, bloque.Aviso, "Reimprimir el código", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        return Unir(mensajesCompania, bloque.Texto);
    }

    /// <summary>
    /// Arma el bloque de los códigos de la venta y junta los motivos de los renglones que no trajeron código.
    /// </summary>
    private static Resultado Armar(List<RecargaRepository.CodigoLeido> codigos)
    {
        // Rows with an empty code are left out of the text, but their Motivo can still show up in
        // the warning.
        var texto = CodigoRecarga.TextoTicket(
            codigos
                .Where(c => c.Codigo.Length > 0)
                .Select(c => new CodigoParaTicket(c.Producto, c.Codigo, c.Instrucciones, c.Folio.ToString(CultureInfo.InvariantCulture))));

        // Cada renglón lleva su propio motivo; no se empareja con un código por posición.
        var motivo = string.Join(Environment.NewLine,
            codigos.Where(c => c.Motivo.Length > 0).Select(c => c.Motivo));

        return new Resultado(texto, motivo);
    }

    /// <summary>Une las Observaciones y los códigos en el orden en que el ticket debe salir — las palabras del operador primero. Sin separador
    /// propio: la línea en blanco ya delimita.</summary>
    public static string Unir(string? observaciones, string? codigos)
    {
        var o = (observaciones ?? string.Empty).TrimEnd();
        var c = (codigos ?? string.Empty).Trim();
        // With no codes, the observations come back trimmed only at the end, so their leading
        // spacing is kept.
        if (c.Length == 0) return o;
        // For example, "Gracias\n" and "  PIN 123 " give "Gracias", a blank line, then "PIN 123".
        return o.Length == 0 ? c : o + Environment.NewLine + Environment.NewLine + c;
    }

    /// <param name="Texto">El texto que va al ticket.</param>
    /// <param name="Aviso">Lo que el operador debe saber (por ejemplo, por qué faltan códigos), o vacío si no hay nada que avisar.</param>
    public readonly record struct Resultado(string Texto, string Aviso);
}
