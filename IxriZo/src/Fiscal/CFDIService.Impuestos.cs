using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Fiscal;
using IxriZo.Core.Ventas;
using IxriZo.CFDI;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Fiscal.Motor;

namespace IxriZo.Fiscal;

/// <summary>
/// "Ticket SIN impuestos" en una factura: la regla compartida
/// <c>IxriZo.Core.Fiscal.TicketSinImpuestos.MotivoTimbrado</c> se aplica aquí, en el
/// ORIGEN, antes del timbre. Un concepto cobrado sin impuestos detiene la emisión con el
/// motivo, salvo en una factura global configurada para incluirlos.
/// </summary>
internal sealed partial class CFDIService
{
    internal static void AplicarReglaTicketSinImpuestos(
        FacturaFiscalData data,
        TicketSinImpuestos.EnLaGlobal modoGlobal)
    {
        // Only income receipts ("I") are checked. Credit notes and other types pass through
        // untouched.
        if (!string.Equals(data.TipoDeComprobante, "I", StringComparison.OrdinalIgnoreCase)) return;

        var marcados = data.Conceptos
            .Where(c => TicketSinImpuestos.SeCobroSinImpuestos(new TicketSinImpuestos.Renglon(
                c.Importe, c.IVA, c.TasaIvaCobrada, c.ObjetoImp, c.EsExento,
                c.TasaTrasladoIva, c.TasaTrasladoIeps, c.IepsTipoFactor, c.IepsCuota)))
            .ToList();
        // With no concept charged without taxes there is nothing to stop.
        if (marcados.Count == 0) return;

        // Factura GLOBAL + "Incluir": los conceptos entran con su impuesto adentro.
        // Se deja la marca, que el cálculo de impuestos respeta al desglosar.
        if (data.EsFacturaGlobal && modoGlobal == TicketSinImpuestos.EnLaGlobal.Incluir)
        {
            // In a global invoice set to "Incluir", concepts are marked and the method returns
            // without throwing. The tax calculation then extracts the tax from the importe.
            foreach (var c in marcados) c.CobradoSinImpuestos = true;
            AppLogger.Info($"[CFDIService] factura global {data.IdFactura}: {marcados.Count} concepto(s) cobrados sin impuestos entran con el impuesto adentro (configuración «Incluir»).");
            return;
        }

        // En la global los folios salen de los conceptos marcados; en una factura atada a
        // la venta se buscan en la base. Con ellos se describe el motivo del rechazo.
        var folios = data.EsFacturaGlobal
            ? marcados
                .Select(c => c.NoIdentificacion)
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .Distinct()
                .ToList()
            : FoliosSinImpuestosDeLaFactura(data);
        var motivo = TicketSinImpuestos.MotivoTimbrado(
            data.EsFacturaGlobal, folios);
        // Throwing here stops issuance before stamping. The message carries the reason and, when
        // found, the folios.
        throw new InvalidOperationException(motivo);
    }

    /// <summary>
    /// Los folios de los tickets sin impuestos en una factura atada a la venta: la venta
    /// propia de la factura y las ligadas en dbo.FacturasVentas. Ante un error devuelve
    /// una lista vacía.
    /// </summary>
    private static List<string> FoliosSinImpuestosDeLaFactura(FacturaFiscalData data)
    {
        try
        {
            using var cn = SqlConnectionFactory.OpenNew();
            var ventas = new List<int>();
            // The invoice's own sale is included only when it has an id. The linked sales are
            // added after it, and may repeat it.
            if (data.IdVenta > 0) ventas.Add(data.IdVenta);
            if (TablaExiste("dbo.FacturasVentas") && data.IdFactura > 0)
            {
                using var cmd = new SqlCommand(
                    "SELECT IdVenta FROM dbo.FacturasVentas WHERE IdFactura = @f", cn);
                cmd.Parameters.AddWithValue("@f", data.IdFactura);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    // NULL sale ids are skipped.
                    if (rd[0] != DBNull.Value) ventas.Add(Convert.ToInt32(rd[0]));
                }
            }
            var folios = CFDI.TicketSinImpuestosService.TicketsSinImpuestos(cn, null, ventas);
            return folios.Values.ToList();
        }
        catch (Exception ex)
        {
            // A failure only logs at debug level and yields no folios. The caller still rejects
            // the invoice, just without folios in the reason.
            AppLogger.Debug("[CFDIService.FoliosSinImpuestosDeLaFactura] " + ex.Message);
            return new List<string>();
        }
    }

    /// <summary>
    /// Factura origen de una NC según dbo.RelacionCFDI: IdFacturaOrigen, IdVenta,
    /// globalidad de la factura origen y sus subtotales. Las columnas opcionales de
    /// dbo.Facturas se leen solo si existen. Sin relación o ante un error devuelve ceros.
    /// </summary>
    private static (int IdFacturaOrigen, int IdVenta, bool EsFacturaGlobal, decimal Subtotal, decimal Total) LeerFacturaOrigenDeNc(int idNc)
    {
        // With no relation table, the caller gets zeros, the same as when no relation exists.
        if (!TablaExiste("dbo.RelacionCFDI"))
            return (0, 0, false, 0m, 0m);
        // Each optional column is probed against the live schema. When it is missing, a constant
        // keeps the same result shape, so the reads below work either way.
        var colVenta = ColumnaExiste("dbo.Facturas", "IdVenta")
            ? "ISNULL(fo.IdVenta, 0)" : "0";
        var colGlobal = ColumnaExiste("dbo.Facturas", "EsFacturaGlobal")
            ? "ISNULL(fo.EsFacturaGlobal, 0)" : "CAST(0 AS BIT)";
        string sql =
            $"SELECT TOP 1 rc.IdFacturaOrigen, {colVenta} AS IdVenta, {colGlobal} AS EsFacturaGlobal, " +
            $"       fo.Subtotal, fo.Total " +
            "FROM dbo.RelacionCFDI rc " +
            "JOIN dbo.Facturas fo ON fo.IdFactura = rc.IdFacturaOrigen " +
            "WHERE rc.IdFacturaRelacionada = @idNc " +
            "ORDER BY rc.IdRelacionCFDI DESC";
        try
        {
            using var cn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.AddWithValue("@idNc", idNc);
            using var rd = cmd.ExecuteReader();
            if (!rd.Read())
                return (0, 0, false, 0m, 0m);
            int idOrigen = rd["IdFacturaOrigen"] != DBNull.Value
                ? Convert.ToInt32(rd["IdFacturaOrigen"]) : 0;
            int idVenta = rd["IdVenta"] != DBNull.Value
                ? Convert.ToInt32(rd["IdVenta"]) : 0;
            // A NULL flag counts as not global.
            bool global = rd["EsFacturaGlobal"] != DBNull.Value && Convert.ToBoolean(rd["EsFacturaGlobal"]);
            decimal subtotal = rd["Subtotal"] != DBNull.Value ? Convert.ToDecimal(rd["Subtotal"]) : 0m;
            decimal total = rd["Total"] != DBNull.Value ? Convert.ToDecimal(rd["Total"]) : 0m;
            return (idOrigen, idVenta, global, subtotal, total);
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[CFDIService.LeerFacturaOrigenDeNc] " + ex.Message);
            return (0, 0, false, 0m, 0m);
        }
    }

    /// <summary>
    /// Aplica el esquema de impuestos al comprobante: por concepto decide si es objeto de
    /// impuesto, extrae los impuestos de un precio que ya los incluye, calcula traslados de
    /// IVA e IEPS y las retenciones de ISR e IVA. Después recalcula Subtotal, IVA y Total.
    /// </summary>
    private static void AplicarEsquemaImpuestos(FacturaFiscalData data)
    {
        // With no schema a default configuration is used, so the cfg flags below are always
        // readable.
        var cfg = data.EsquemaImpuestos ?? new CfdiImpuestosConfig();

        // Reglas del emisor tomadas de la configuración: «precios con impuesto»,
        // «desglosar impuestos» y «desglosar IEPS» se pueden apagar por negocio.
        var config = new ConfigService();
        bool preciosConImpuesto = EsVerdaderoConfig(config.Get("DOC_PRECIOS_CON_IMPUESTO"));
        bool desglosaImpuestos = !EsFalsoConfig(config.Get("CFDI_DESGLOSAR_IMPUESTOS"));
        var desgloseIeps = DesgloseIepsCliente.Resolver(
            !EsFalsoConfig(config.Get("CFDI_DESGLOSAR_IEPS")),
            data.ReceptorDesglosaIeps,
            data.EsFacturaGlobal);

        // Retenciones derivadas de la regla del emisor y el receptor.
        var reglaRet = CfdiRetencionRegla.Resolver(
            data.EmisorRFC, data.EmisorRegimen, data.ReceptorRFC, data.EsFacturaGlobal);

        decimal subtotal = 0m, ivaTotal = 0m, iepsTotal = 0m, ret1Total = 0m, ret2Total = 0m;

        foreach (var c in data.Conceptos)
        {
            // Negative importes are clamped to 0. Such a concept ends with an importe of 0 and no
            // tax, since the gravable check needs a base above 0.
            var importeBase = Math.Round(Math.Max(0m, c.Importe), 6, MidpointRounding.AwayFromZero);
            decimal importe = importeBase;

            // Tasa del esquema en tasa decimal (0.16). Si el artículo no trae tasa, se
            // deriva del monto para no perder el impuesto del concepto.
            decimal tTras = c.TasaTrasladoIva
                ?? ((importeBase > 0m && c.IVA > 0m)
                    ? Math.Round(c.IVA / importeBase, 6, MidpointRounding.AwayFromZero)
                    : 0m);
            decimal tIeps = c.TasaTrasladoIeps ?? 0m;
            // Precedence for retention rates: the concept's own rate first, then the configured
            // rate if that retention is active, then the rate derived from the issuer and receiver
            // rule.
            decimal tRIsr = c.TasaRetencionIsr ?? (cfg.RetencionIsrActiva ? cfg.TasaRetencionIsr : reglaRet.AutoIsr);
            decimal tRIva = c.TasaRetencionIva ?? (cfg.RetencionIvaActiva ? cfg.TasaRetencionIva : reglaRet.AutoIva);
            // Traslado: las reglas (CfdiImpuestosConfig) se imponen sobre los conceptos
            // que no traen tasa propia; un artículo con tasa específica conserva la suya.
            bool globalIvaActivo = cfg.TrasladoIvaActivo || c.TasaTrasladoIva.HasValue || c.IVA > 0m;
            bool globalIepsActivo = c.TasaTrasladoIeps.HasValue;
            // A retention applies only when the rule allows retentions and the final rate is
            // positive. A configured but zero rate never produces a retention.
            bool globalRetIsrActiva = reglaRet.Permitidas && (cfg.RetencionIsrActiva || c.TasaRetencionIsr.HasValue || reglaRet.AutoIsr > 0m) && tRIsr > 0m;
            bool globalRetIvaActiva = reglaRet.Permitidas && (cfg.RetencionIvaActiva || c.TasaRetencionIva.HasValue || reglaRet.AutoIva > 0m) && tRIva > 0m;

            string objImp = (c.ObjetoImp ?? string.Empty).Trim();
            bool tieneObjetoPreferente = string.Equals(objImp, "01", StringComparison.OrdinalIgnoreCase)
                || string.Equals(objImp, "02", StringComparison.OrdinalIgnoreCase)
                || string.Equals(objImp, "03", StringComparison.OrdinalIgnoreCase);

            bool gravable = string.Equals(objImp, "02", StringComparison.OrdinalIgnoreCase)
                || (!tieneObjetoPreferente && importeBase > 0m &&
                    (globalIvaActivo || globalIepsActivo || globalRetIsrActiva || globalRetIvaActiva));
            // "01" and "03" override every other signal. The concept is never taxable, even when
            // rates or retentions are active.
            if (string.Equals(objImp, "01", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(objImp, "03", StringComparison.OrdinalIgnoreCase))
                gravable = false;

            c.ObjetoImp = tieneObjetoPreferente ? objImp : (gravable ? "02" : "01");
            // This runs after ObjetoImp is assigned on purpose. An exempt concept always ends as
            // gravable with "02", even if it came as "01" or "03", so it is still reported with a
            // 0 IVA rate.
            if (c.EsExento)
            {
                gravable = true;
                c.ObjetoImp = "02";
            }

            bool ieps = string.Equals(c.IepsTipoFactor?.Trim(), "Cuota", StringComparison.OrdinalIgnoreCase)
                && (c.IepsCuota ?? 0m) > 0m;
            // A rate that is not active becomes 0, so the extraction below removes no IVA for it.
            decimal tIva = globalIvaActivo ? tTras : 0m;
            decimal montoFijoIeps = ieps
                ? c.IepsCuota!.Value
                : (globalIepsActivo ? tIeps : 0m);
            string tipoIeps = ieps ? "Cuota" : "Tasa";

            // Concepto cobrado sin impuestos en la global: el importe ya los lleva
            // adentro y se extraen para dejar el neto.
            bool cobrado = c.CobradoSinImpuestos && !c.EsExento && gravable;
            if (cobrado)
            {
                importe = ImpuestoIncluido.QuitarAlImporte(importeBase, c.Cantidad, tIva, tipoIeps, montoFijoIeps);
            }

            // Precio que incluye impuestos (del artículo o de DOC_PRECIOS_CON_IMPUESTO):
            // se extraen, salvo que el IVA registrado ya corresponda a tomar el importe
            // como neto (así se evita el doble descuento).
            bool artIncl = c.PrecioIncluyeImpuesto || preciosConImpuesto;
            // This path never runs for a concept already handled by the cobrado branch or for an
            // exempt one, so the tax is extracted at most once per concept.
            if ((!cobrado && !c.EsExento) && gravable && artIncl && (globalIvaActivo || globalIepsActivo || ieps))
            {
                decimal iepsSobreBase = ieps
                    ? Math.Round(c.Cantidad * (c.IepsCuota ?? 0m), 6, MidpointRounding.AwayFromZero)
                    : (globalIepsActivo ? Math.Round(importeBase * tIeps, 6, MidpointRounding.AwayFromZero) : 0m);
                decimal ivaSobreBase = globalIvaActivo
                    ? Math.Round((importeBase + iepsSobreBase) * tTras, 6, MidpointRounding.AwayFromZero)
                    : 0m;
                decimal impuestosSobreBase = iepsSobreBase + ivaSobreBase;
                // The registered IVA is compared with the tax computed on top of the base, within
                // 0.02. If it matches, the importe is already the net amount and extracting again
                // would discount the tax twice. Example: importe 100 at 0.16 with no IEPS gives
                // 16, so an IVA of 16.01 counts as already net.
                bool yaEsNeto = c.IVA > 0m && Math.Abs(c.IVA - impuestosSobreBase) <= 0.02m;
                if ((tIva > 0m || montoFijoIeps > 0m) && !yaEsNeto)
                    importe = ImpuestoIncluido.QuitarAlImporte(importeBase, c.Cantidad, tIva, tipoIeps, montoFijoIeps);
            }

            subtotal += importe;

            bool tieneIeps = string.Equals(c.IepsTipoFactor?.Trim(), "Cuota", StringComparison.OrdinalIgnoreCase)
                && (c.IepsCuota ?? 0m) > 0m;
            decimal calcIeps = gravable
                ? (tieneIeps
                    ? Math.Round(c.Cantidad * c.IepsCuota!.Value, 6, MidpointRounding.AwayFromZero)
                    : (globalIepsActivo ? Math.Round(importe * tIeps, 6, MidpointRounding.AwayFromZero) : 0m))
                : 0m;

            // Sin desglose de IEPS el impuesto se suma al importe del concepto.
            if (!desgloseIeps.Desglosa && calcIeps > 0m)
            {
                importe += calcIeps;
                subtotal += calcIeps;
                calcIeps = 0m;
                tieneIeps = false;
                globalIepsActivo = false;
                tIeps = 0m;
                c.IepsCuota = null;
                c.IepsTipoFactor = "Tasa";
            }

            // En las notas de crédito se valida la tasa de IVA del concepto.
            if (data.TipoDeComprobante == "E" && gravable && globalIvaActivo && !c.EsExento)
                CfdiTasaIva.Validar(tTras, $"la nota de crédito (concepto '{c.Descripcion}')");

            // When IEPS was folded in above, calcIeps is 0 here, so the IVA base is the importe
            // that already contains the IEPS.
            decimal baseIva = importe + calcIeps;

            // El IVA se calcula sobre la base del concepto (importe más IEPS).
            decimal calcIva = gravable && globalIvaActivo && !c.EsExento
                ? Math.Round(baseIva * tTras, 6, MidpointRounding.AwayFromZero)
                : 0m;
            if (gravable && globalIvaActivo && !c.EsExento && !desglosaImpuestos && c.IVA > 0m)
            {
                // Con el desglose de impuestos apagado se conserva el IVA registrado.
                calcIva = Math.Round(c.IVA, 6, MidpointRounding.AwayFromZero);
            }

            decimal calcRetIsr = gravable && globalRetIsrActiva
                ? Math.Round(importe * tRIsr, 6, MidpointRounding.AwayFromZero)
                : 0m;
            decimal calcRetIva = gravable && globalRetIvaActiva
                ? Math.Round(importe * tRIva, 6, MidpointRounding.AwayFromZero)
                : 0m;

            if (c.EsExento)
                c.TasaTrasladoIva = 0m;
            else
                c.TasaTrasladoIva = gravable && globalIvaActivo ? tTras : null;
            c.TasaTrasladoIeps = gravable && globalIepsActivo ? tIeps : null;
            c.TasaRetencionIsr = gravable && globalRetIsrActiva ? tRIsr : 0m;
            c.TasaRetencionIva = gravable && globalRetIvaActiva ? tRIva : 0m;

            // El descuento se ajusta en la misma proporción que el importe extraído.
            decimal descuento = Math.Round(Math.Max(0m, c.Descuento), 6, MidpointRounding.AwayFromZero);
            // The discount shrinks in the same ratio as the extracted importe. Example: an importe
            // of 116 becomes 100 at 0.16, so a discount of 11.6 becomes 10.
            if (descuento > 0m && importeBase > 0m && importe != importeBase)
                descuento = Math.Round(descuento * (importe / importeBase), 6, MidpointRounding.AwayFromZero);
            c.Descuento = descuento;
            // Importe is stored gross of the discount, so Importe minus Descuento equals the net
            // amount computed here.
            c.Importe = importe + descuento;

            // Precio unitario consistente con el renglón (Cantidad × ValorUnitario = Importe).
            if (c.Cantidad > 0m)
                c.ValorUnitario = Math.Round(c.Importe / c.Cantidad, 6, MidpointRounding.AwayFromZero);

            ivaTotal += calcIva;
            iepsTotal += calcIeps;
            ret1Total += calcRetIsr;
            ret2Total += calcRetIva;
            c.IVA = calcIva;
        }

        // Sin desglose de IEPS el esquema deja de trasladarlo.
        if (!desgloseIeps.Desglosa)
        {
            // The schema stored in data loses IEPS transfer too, so later readers of
            // EsquemaImpuestos agree with the concepts.
            cfg = cfg.SinTrasladoIeps();
            data.EsquemaImpuestos = cfg;
        }

        // Per-concept amounts accumulate at 6 decimals and are rounded to 2 only on the totals.
        // This keeps rounding error from piling up across concepts.
        subtotal = Math.Round(subtotal, 2, MidpointRounding.AwayFromZero);
        ivaTotal = Math.Round(ivaTotal, 2, MidpointRounding.AwayFromZero);
        iepsTotal = Math.Round(iepsTotal, 2, MidpointRounding.AwayFromZero);
        ret1Total = Math.Round(ret1Total, 2, MidpointRounding.AwayFromZero);
        ret2Total = Math.Round(ret2Total, 2, MidpointRounding.AwayFromZero);

        data.Subtotal = subtotal;
        data.IVA = ivaTotal;

        // El total se cierra con el motor de impuestos, con los decimales de la moneda.
        try
        {
            var internalConceptos = data.Conceptos
                .Select(x => CfdiMotorMapper.ToInput(x, cfg))
                .ToList();
            // The engine closes the total with the currency's decimals. It works on the concepts
            // as they were rewritten above, so it must run after the loop.
            ResultadoImpuestos impuestosData = MotorImpuestos.Calcular(
                internalConceptos, CfdiMotorMapper.Config(DecimalesMoneda(data.Moneda)));
            data.Total = impuestosData.Total;
        }
        catch (Exception exEngine)
        {
            // Si el motor falla, el total sale de la suma de los acumulados.
            AppLogger.Debug($"[CFDIService] Total via motor (fallback): {exEngine.Message}");
            // The fallback total subtracts both retentions and always rounds to 2 decimals,
            // whatever the currency.
            decimal total = subtotal + ivaTotal + iepsTotal - ret1Total - ret2Total;
            data.Total = Math.Round(total, 2, MidpointRounding.AwayFromZero);
        }
    }

    /// <summary>
    /// Decimales con que la moneda cierra el Total del CFDI: 0 para JPY, 3 para BHD, JOD,
    /// KWD, OMR, TND y LYD, 2 para las demás (incluida MXN, la predeterminada).
    /// </summary>
    private static int DecimalesMoneda(string? moneda)
    {
        // A null currency is treated as MXN, so it closes with 2 decimals.
        return (moneda ?? "MXN").Trim().ToUpperInvariant() switch
        {
            "JPY" => 0,
            "BHD" or "JOD" or "KWD" or "OMR" or "TND" or "LYD" => 3,
            _ => 2
        };
    }

    // Expresiones SQL para el artículo exento y el precio que incluye impuesto; si la
    // columna no existe en dbo.Articulos se usa 0.
    private static (string ExprExento, string ExprPrecioIncluyeImpuesto) ExprFiscalExtraArticulo()
    {
        string exprExento = ColumnaExiste("dbo.Articulos", "Exento")
            ? "CASE WHEN ISNULL(a.Exento, 0) = 1 THEN 1 ELSE 0 END" : "0";
        string exprIncl = ColumnaExiste("dbo.Articulos", "PrecioIncluyeImpuesto")
            ? "CASE WHEN ISNULL(a.PrecioIncluyeImpuesto, 0) = 1 THEN 1 ELSE 0 END" : "0";
        return (exprExento, exprIncl);
    }

    // IepsTipoFactor e IepsCuota: si el artículo tiene esquema de impuesto manda el
    // esquema y luego el artículo; si no, primero el artículo y luego el esquema.
    // Las columnas que no existen se leen como NULL.
    private static (string ExprTipoFactor, string ExprCuota) ExprIepsCuotaArticulo(bool tieneEsquema)
    {
        bool articuloTipo = ColumnaExiste("dbo.Articulos", "IepsTipoFactor");
        bool articuloCuota = ColumnaExiste("dbo.Articulos", "IepsCuota");
        bool esquemaTipo = tieneEsquema && ColumnaExiste("dbo.EsquemasImpuesto", "IepsTipoFactor");
        bool esquemaCuota = tieneEsquema && ColumnaExiste("dbo.EsquemasImpuesto", "IepsCuota");

        // Blank factor text becomes NULL, so COALESCE can fall through to the other source.
        string exprArticuloTipo = articuloTipo
            ? "NULLIF(LTRIM(RTRIM(a.IepsTipoFactor)) COLLATE DATABASE_DEFAULT, '')"
            : "NULL";
        string exprEsquemaTipo = esquemaTipo
            ? "NULLIF(LTRIM(RTRIM(ei.IepsTipoFactor)) COLLATE DATABASE_DEFAULT, '')"
            : "NULL";
        // TRY_CONVERT turns an unconvertible quota into NULL instead of failing the query.
        string exprArticuloCuota = articuloCuota
            ? "TRY_CONVERT(decimal(18,6), a.IepsCuota)"
            : "NULL";
        string exprEsquemaCuota = esquemaCuota
            ? "TRY_CONVERT(decimal(18,6), ei.IepsCuota)"
            : "NULL";

        // Precedence flips on whether the article points to a tax schema: schema value first when
        // it does, article value first when it doesn't. Either side fills in when the other is
        // NULL.
        string exprTipo = tieneEsquema
            ? $"CASE WHEN a.IdEsquemaImpuesto IS NOT NULL THEN COALESCE({exprEsquemaTipo}, {exprArticuloTipo}) ELSE COALESCE({exprArticuloTipo}, {exprEsquemaTipo}) END"
            : exprArticuloTipo;
        string exprCuota = tieneEsquema
            ? $"CASE WHEN a.IdEsquemaImpuesto IS NOT NULL THEN COALESCE({exprEsquemaCuota}, {exprArticuloCuota}) ELSE COALESCE({exprArticuloCuota}, {exprEsquemaCuota}) END"
            : exprArticuloCuota;
        return (exprTipo, exprCuota);
    }

    /// <summary>
    /// Indica si la columna existe en la tabla ("schema.tabla") según COL_LENGTH de SQL
    /// Server, en lugar de asumir que existe.
    /// </summary>
    private static bool ColumnaExiste(string tablaCompleta, string columna)
    {
        // Each probe opens its own connection, so callers that probe several columns open one
        // connection per column.
        using var cn = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand(
            "SELECT CASE WHEN COL_LENGTH(@tabla, @columna) IS NULL THEN 0 ELSE 1 END", cn);
        cmd.Parameters.AddWithValue("@tabla", tablaCompleta);
        cmd.Parameters.AddWithValue("@columna", columna);
        // COL_LENGTH is NULL for a missing table or column, so both cases read as "does not
        // exist".
        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
    }

    /// <summary>Lee el código postal configurado como lugar de expedición. Devuelve "" si no hay.</summary>
    private static string ObtenerLugarExpedicionDesdeConfiguracion()
    {
        return CfdiConfigStore.Get("EMISOR_CODIGO_POSTAL").Trim();
    }

    /// <summary>
    /// Para una NC: los conceptos propios sin tasa de IVA se aparean con los conceptos de
    /// la factura origen por clave de producto/servicio y descripción; si no hay pareja,
    /// por el folio del ticket que trae la descripción. Entre varios candidatos se
    /// prefiere el de igual valor unitario, y si aún quedan varios con impuestos distintos
    /// el concepto se deja sin tocar. El concepto apareado toma importes e impuestos del
    /// origen.
    /// </summary>
    /// <returns>Cuántos conceptos aparearon y recibieron los impuestos del origen.</returns>
    private static int EnriquecerImpuestosNcDesdeOrigen(
        List<ConceptoFiscalData> propios, List<ConceptoFiscalData> origen)
    {
        // With nothing to pair, the count is 0 and the concepts stay unchanged.
        if (propios.Count == 0 || origen.Count == 0)
            return 0;

        int aplicados = 0;
        foreach (var propio in propios)
        {
            // Concepts that already carry an IVA rate keep their own taxes.
            if (propio.TasaTrasladoIva.HasValue) continue;  // ya traía desglose

            var candidatos = origen
                .Where(o => Norm(o.ClaveProdServ) == Norm(propio.ClaveProdServ)
                         && Norm(o.Descripcion) == Norm(propio.Descripcion)
                         && TieneImpuestosUtiles(o))
                .ToList();

            // Sin pareja por descripción se busca por el folio del ticket del concepto.
            string? folioTicket = candidatos.Count == 0
                ? TicketEnGlobal.FolioDeConcepto(propio.Descripcion)
                : null;
            if (folioTicket != null)
            {
                candidatos = origen
                    .Where(o => Norm(o.ClaveProdServ) == Norm(propio.ClaveProdServ)
                             && string.Equals((o.NoIdentificacion ?? string.Empty).Trim(), folioTicket, StringComparison.OrdinalIgnoreCase)
                             && TieneImpuestosUtiles(o))
                    .ToList();
                // The folio is stored on the concept only when it led to candidates and the
                // concept had no identifier.
                if (candidatos.Count > 0 && string.IsNullOrWhiteSpace(propio.NoIdentificacion))
                    propio.NoIdentificacion = folioTicket;
            }

            // Entre varios candidatos se retienen los de valor unitario igual al propio.
            if (candidatos.Count > 1)
            {
                // Unit values count as equal within 0.01. If none match, all candidates are kept.
                var iguales = candidatos
                    .Where(o => Math.Abs(o.ValorUnitario - propio.ValorUnitario) < 0.01m)
                    .ToList();
                if (iguales.Count > 0)
                    candidatos = iguales;
            }

            if (candidatos.Count == 0) continue;
            // Si persisten varios candidatos con impuestos distintos, no se adivina.
            if (candidatos.Count > 1 && candidatos.Any(o => !MismosImpuestos(o, candidatos[0])))
                continue;

            var match = candidatos[0];
            // Importes proporcionales a la cantidad propia, a partir del unitario del origen.
            if (match.Cantidad > 0m && propio.Cantidad > 0m)
            {
                decimal unitario = match.Importe / match.Cantidad;
                decimal descuentoUnitario = match.Descuento / match.Cantidad;
                decimal ivaUnitario = match.IVA / match.Cantidad;
                propio.ValorUnitario = Math.Round(unitario, 6, MidpointRounding.AwayFromZero);
                propio.Importe = Math.Round(unitario * propio.Cantidad, 6, MidpointRounding.AwayFromZero);
                propio.Descuento = Math.Round(descuentoUnitario * propio.Cantidad, 6, MidpointRounding.AwayFromZero);
                propio.IVA = Math.Round(ivaUnitario * propio.Cantidad, 6, MidpointRounding.AwayFromZero);
            }

            propio.TasaTrasladoIva = match.TasaTrasladoIva;
            propio.TasaTrasladoIeps = match.TasaTrasladoIeps;
            propio.IepsTipoFactor = match.IepsTipoFactor;
            propio.IepsCuota = match.IepsCuota;
            propio.EsExento = match.EsExento;

            // Retenciones del origen solo donde el concepto propio no las trae.
            if (!propio.TasaRetencionIsr.HasValue)
                propio.TasaRetencionIsr = match.TasaRetencionIsr;
            if (!propio.TasaRetencionIva.HasValue)
                propio.TasaRetencionIva = match.TasaRetencionIva;
            // ObjetoImp from the origin is taken only when the concept has none.
            if (string.IsNullOrWhiteSpace(propio.ObjetoImp))
                propio.ObjetoImp = match.ObjetoImp;

            aplicados++;
        }
        return aplicados;
    }
}
