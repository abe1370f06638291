using System.Collections.Generic;
using IxriZo.Core.Impresion;
using IxriZo.Dispositivos.Opos;
using IxriZo.Helpers;

namespace IxriZo.Impresion
{
    /// <summary>
    /// Adaptador fino entre el programa y el resolutor de impresora del Core: junta la tabla
    /// de impresoras de la caja, el papel de cada documento, y deja que el Core decida. Lo que
    /// decide ya vive ahí: aquí no se repite ninguna regla. Un documento sin papel propio cae
    /// en el del ticket de venta.
    /// </summary>
    public static class ImpresoraPorDocumento
    {
        /// <summary>La tabla de impresoras de la caja actual.</summary>
        public static TablaImpresoras LeerTabla()
            => DestinoImpresoraRepo.Tabla(Program.IdCaja);

        /// <summary>El papel con el que se imprime o reimprime un documento.</summary>
        public static FormatoImpresion PapelDe(string? idDocumento)
        {
            // Trimmed and upper-cased so that " factura" and "Factura" reach the same arm. A null
            // id becomes empty and lands in the default arm.
            string id = (idDocumento ?? string.Empty).Trim().ToUpperInvariant();
            // Ids not listed here, and ids with no ClaveFormato of their own, use the sales-ticket
            // format key.
            return id switch
            {
                "COTIZACION" => CotizacionPrintService.FormatoDeLaCotizacion(),
                "FACTURA" => FacturaPrintService.FormatoDeLaFactura(),
                "COMPLEMENTO_PAGO" => ComplementoPagoFormato.Resolver(),
                "PAGARE" => PagarePrintService.FormatoDelPagare(),
                "RECIBO_CLIENTE" => ReciboPagoPrintService.FormatoDelRecibo(IxriZo.Core.Cobranza.ParteRecibo.Cliente),
                "RECIBO_PROVEEDOR" => ReciboPagoPrintService.FormatoDelRecibo(IxriZo.Core.Cobranza.ParteRecibo.Proveedor),
                "ORDEN_PRODUCCION" => FormatoImpresion.DeFabrica(TipoFormatoImpresion.Carta),
                "ORDEN_COMPRA" => FormatoImpresion.DeFabrica(TipoFormatoImpresion.Carta),
                "CHEQUE" => FormatoImpresion.DeFabrica(TipoFormatoImpresion.Carta),
                // El papel de Órdenes de Producción (config); sin configurar, el de carta.
                "PRODUCCION" => PapelDeProduccion(),
                _ => FormatoImpresion.Para(DocumentosImpresion.Buscar(idDocumento)?.ClaveFormato ?? "FORMATO_IMPRESION_TICKET_VENTA"),
            };
        }

        /// <summary>
        /// El papel de Órdenes de Producción (clave FORMATO_IMPRESION_PRODUCCION), reusando
        /// el mismo mapeo de tipo de FormatoImpresion. Sin configurar devuelve el de carta.
        /// </summary>
        private static FormatoImpresion PapelDeProduccion()
        {
            FormatoImpresion papel = FormatoImpresion.Para("FORMATO_IMPRESION_PRODUCCION");
            // An unconfigured production key gives factory letter paper, not whatever Para returns
            // for a missing key.
            return papel.Configurado ? papel : FormatoImpresion.DeFabrica(TipoFormatoImpresion.Carta);
        }

        /// <summary>
        /// El orden legado del Core para el documento con su papel. El ticket de venta sin papel
        /// configurado cuenta como térmico.
        /// </summary>
        public static IReadOnlyList<PasoLegado> ComoAntes(string? idDocumento, FormatoImpresion papel, string? tipoPreferido = null)
        {
            // Only TICKET_VENTA treats missing configuration as thermal. For example, an
            // unconfigured ticket gives true, while an unconfigured FACTURA follows
            // papel.EsTermico.
            bool esTermico = string.Equals(idDocumento, "TICKET_VENTA", System.StringComparison.OrdinalIgnoreCase)
                ? !papel.Configurado || papel.EsTermico
                : papel.EsTermico;
            return DestinoImpresora.ComoAntes(idDocumento, esTermico, tipoPreferido);
        }

        /// <summary>
        /// Both papers reach the Core as their config values taken from Tipo. Only the paper type
        /// matters to the resolver, not the rest of the format.
        /// </summary>
        public static ImpresoraResuelta Resolver(string? idDocumento, FormatoImpresion papelImpreso, FormatoImpresion papelDelDocumento, IReadOnlyList<PasoLegado> comoAntes, IConsultaImpresoras tabla, int? copiasFijas = null)
            => DestinoImpresora.Resolver(idDocumento, FormatoImpresion.ValorConfig(papelImpreso.Tipo), FormatoImpresion.ValorConfig(papelDelDocumento.Tipo), comoAntes, tabla, copiasFijas);

        /// <summary>
        /// La impresora de un documento, ya resuelta: el nombre, o null — y entonces la impresión
        /// cae a la predeterminada de Windows. Cuando no hay impresora, el motivo se escribe al
        /// log de diagnóstico.
        /// </summary>
        public static string? De(string? idDocumento)
        {
            string id = (idDocumento ?? string.Empty).Trim();
            // A null or blank id returns null without reading the printer table.
            if (id.Length == 0) return null;
            // With no paper information, both paper values go as null and the legacy order is
            // built as if the document were thermal.
            ImpresoraResuelta r = DestinoImpresora.Resolver(id, null, null, DestinoImpresora.ComoAntes(id, true, null), LeerTabla());
            if (!r.Hay) AppLogger.Debug($"[ImpresoraPorDocumento] {id}: {r.Motivo}");
            return r.Hay ? r.Impresora : null;
        }

        /// <summary>
        /// La impresora del ticket en rollo. Null si el papel del ticket es de hoja o no cae en
        /// ninguna impresora, o si falla la consulta.
        /// </summary>
        public static string? DelTicketEnRollo()
        {
            try
            {
                FormatoImpresion papelTicket = PapelDe("TICKET_VENTA");
                // The ticket counts as sheet paper only when it is configured and not thermal. An
                // unconfigured ticket is treated as roll.
                bool ticketEsLitografico = papelTicket.Configurado && !papelTicket.EsTermico;
                ImpresoraResuelta r = DestinoImpresora.DelTicketEnRollo(FormatoImpresion.ValorConfig(papelTicket.Tipo), ticketEsLitografico, LeerTabla());
                if (!r.Hay) AppLogger.Debug($"[ImpresoraPorDocumento] ticket en rollo: {r.Motivo}");
                return r.Hay ? r.Impresora : null;
            }
            catch (System.Exception ex)
            {
                // Any failure, including reading the printer table, is logged at Debug level only
                // and gives null, the same as "no roll printer".
                AppLogger.Debug($"[ImpresoraPorDocumento] ticket en rollo: {ex.Message}");
                return null;
            }
        }
    }
}
