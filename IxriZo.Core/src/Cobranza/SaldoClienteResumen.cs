using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using IxriZo.Core.Asistente;
using IxriZo.Core.Impresion;

namespace IxriZo.Core.Cobranza;

/// <summary>
/// El saldo de un cliente, calculado una sola vez y <b>el mismo</b> para la opci&oacute;n de factura
/// «a cr&eacute;dito» de la caja y para el asistente de voz.
///
/// <para>Los dos llaman a este c&aacute;lculo &uacute;nico sobre los mismos datos: el saldo del libro,
/// m&aacute;s el saldo inicial de la ficha mientras su asiento no haya salido en el libro.</para>
///
/// <para>Es <c>Core</c> puro: sin consultas, sin estado, sin UI &mdash;el llamador reune los datos y
/// recibe el resumen, el texto para el cajero y los enlaces.</para>
/// </summary>
public static class SaldoClienteResumen
{
    /// <summary>Cu&aacute;ntos documentos se nombran en el texto antes de truncarlo.</summary>
    public const int DocumentosEnTexto = 8;
    /// <summary>
    /// Calcula el resumen. <c>Datos.Asientos</c> debe venir con su concepto can&oacute;nico, o con el
    /// crudo y su tipo de movimiento para los que no se supieron traducir.
    /// </summary>
    public static SaldoClienteResumen.Resultado Calcular(SaldoClienteResumen.Datos d)
    {
        if (d == null) throw new ArgumentNullException(nameof(d));

        var hoy = d.Hoy.Date;
        var r = new SaldoClienteResumen.Resultado
        {
            Plazo = d.Plazo,
            Limite = d.Limite < 0m ? 0m : d.Limite,
            Bloqueado = d.Bloqueado,
            MotivoBloqueo = (d.MotivoBloqueo ?? string.Empty).Trim(),
            SaldoColumna = d.SaldoColumna
        };

        // A null ledger counts as empty: the balance is zero, with no documents and no last
        // payment, and the text still says the customer owes nothing.
        var asientos = (d.Asientos ?? Array.Empty<SaldoClienteResumen.AsientoLibro>()).ToList();

        // ---- 1) El saldo del libro ------------------------------------------------------------------
        var movimientos = new List<CobranzaSaldoCalculo.Movimiento>(asientos.Count);
        var movimientosRegla = new List<ReversaSaldoPlan.Asiento>(asientos.Count);
        foreach (var a in asientos)
        {
            // Every entry goes into both lists in the same order. The sign rule gets the mapped
            // concept from ConceptoParaRegla, so an unknown raw concept still counts as a charge
            // or a credit and is never dropped.
            movimientos.Add(new CobranzaSaldoCalculo.Movimiento(a.Concepto, a.Monto, true, a.TipoMovimiento));
            movimientosRegla.Add(new ReversaSaldoPlan.Asiento(ConceptoParaRegla(a), a.Monto, a.IdVenta, a.Referencia, true));
        }

        r.SaldoLibro = R2(CobranzaSaldoCalculo.Saldo(movimientos));

        // ---- 2) El saldo inicial de la ficha, mientras su asiento no haya salido en el libro -------
        r.SaldoInicialPendiente = R2(ReversaSaldoPlan.MontoSaldoInicialAMaterializar(movimientosRegla, d.SaldoInicialFicha));

        // The opening balance from the customer record is added only while its entry is missing
        // from the ledger. Once it appears, the pending part is zero, so it is never counted
        // twice.
        r.Saldo = r.SaldoLibro + r.SaldoInicialPendiente;
        // AFavor is the credit after that opening balance is taken off. Ledger -300 with a pending
        // 100 gives Saldo -200 and AFavor 200.
        r.AFavor = r.Saldo < 0m ? -r.Saldo : 0m;

        // ---- 3) Antigüedad (solo los cargos) --------------------------------------------------------
        // La antigüedad la da la fecha de cada cargo; los pagos se aplican primero a lo más viejo.
        var cargos = new List<AntiguedadSaldoCalculo.Asiento>();
        // The same charges are kept twice. The list with a due date drives overdue status and the
        // per-document detail; the list without one ages each charge from its own date, for the
        // buckets in the text.
        var cargosSinPlazo = new List<AntiguedadSaldoCalculo.Asiento>();
        // ¿por qué asiento va cada línea? Para el detalle por documento.
        var asientoPorOrden = new Dictionary<long, SaldoClienteResumen.AsientoLibro>();
        foreach (var a in asientos)
        {
            var naturaleza = CobranzaSaldoCalculo.Clasificar(a.Concepto, a.TipoMovimiento);
            // Neutral entries are left out of the aging and out of the document list, though they
            // were already passed to the balance calculation above.
            if (naturaleza == CobranzaSaldoCalculo.Naturaleza.Neutro) continue;   // neutros: no son deuda

            var cargo = naturaleza == CobranzaSaldoCalculo.Naturaleza.Cargo;
            var fecha = a.Fecha;
            // A date after today is clamped to today and counted, so the text can warn about it.
            // The clamped date is what goes into both aging lists.
            if (fecha.Date > hoy) { fecha = hoy; r.FechasPosteriores++; }         // reloj adelantado de una PC: no es antig&uuml;edad negativa

            var vence = DiasCreditoCliente.Vence(fecha, d.Plazo.Dias, a.VencePactado);
            cargos.Add(new AntiguedadSaldoCalculo.Asiento(fecha, a.Monto, cargo, true, a.Id, vence));
            cargosSinPlazo.Add(new AntiguedadSaldoCalculo.Asiento(fecha, a.Monto, cargo, true, a.Id));
            // Key for finding each surviving FIFO charge's source entry by its Id. A repeated Id
            // keeps the last entry seen.
            asientoPorOrden[a.Id] = a;
        }

        var fifo = AntiguedadSaldoCalculo.AplicarFifo(cargos, hoy);
        r.Vencimiento = CarteraVencida.Repartir(fifo.Cargos, hoy);

        // El mismo criterio, sin plazo: el reparto por antigüedad desde la fecha de cada cargo.
        var porTramo = AntiguedadSaldoCalculo.Calcular(cargosSinPlazo, hoy);
        r.Tramos = porTramo.Tramos;
        r.EtiquetasTramos = AntiguedadSaldoCalculo.Etiquetas();

        // ---- 4) Qu&eacute; documentos siguen vivos, y a qui&eacute;n corresponde cada uno ------------
        foreach (var c in fifo.Cargos)
        {
            if (c.Vivo <= 0m) continue;
            // No match gives a document named "Cargo" with IdVenta 0, and that document gets no
            // sale link.
            asientoPorOrden.TryGetValue(c.Orden, out var origen);
            r.Documentos.Add(new SaldoClienteResumen.DocumentoPendiente
            {
                IdMovimiento = c.Orden,
                IdVenta = origen?.IdVenta ?? 0,
                Documento = origen == null ? "Cargo" : NombreDocumento(origen),
                Fecha = c.Fecha,
                Vence = c.FechaAntiguedad,
                Original = R2(c.Original),
                Pendiente = R2(c.Vivo),
                DiasVencido = CarteraVencida.DiasVencido(c.FechaAntiguedad, hoy)
            });
        }

        // ---- 5) &Uacute;ltimo pago ------------------------------------------------------------------
        var ultimo = asientos.Where(EsPago)
                             .OrderByDescending(a => a.Fecha)
                             .ThenByDescending(a => a.Id)
                             .FirstOrDefault();
        // The latest date wins, and on the same date the higher Id wins. Payments are picked by
        // EsPago, which is a separate test from the charge/credit classification.
        if (ultimo != null)
            r.UltimoPago = new SaldoClienteResumen.Pago
            {
                Fecha = ultimo.Fecha,
                Monto = R2(ultimo.Monto),
                Concepto = ConceptoCanonico(ultimo),
                Referencia = (ultimo.Referencia ?? string.Empty).Trim()
            };

        // ---- 6) Cr&eacute;dito y texto --------------------------------------------------------------
        var usado = d.SaldoColumna ?? r.Saldo;
        // The record's balance takes priority over the ledger for credit used, matching how the
        // till applies the limit. With no limit, Disponible stays null, and the text then reads
        // the limit line as "no cap" instead.
        if (r.Limite > 0m) r.Disponible = Math.Max(0m, R2(r.Limite - usado));
        // Both sides are compared unrounded at a one-cent threshold: 100.00 vs 100.004 gives no
        // mismatch, while 100.00 vs 100.01 does.
        r.DescuadreColumna = d.SaldoColumna.HasValue && Math.Abs(d.SaldoColumna.Value - r.Saldo) >= 0.01m;

        r.Texto = Redactar(d, r);
        r.Enlaces = Enlaces(d, r);
        return r;
    }

    /// <summary>
    /// El canónico de un asiento para nombrarlo. Un concepto libre se devuelve tal cual; uno vacío cae
    /// a <c>OtrosAbonos</c> si el tipo es abono y a <c>OtrosCargos</c> si no.
    /// </summary>
    public static string ConceptoCanonico(SaldoClienteResumen.AsientoLibro a)
    {
        var cat = (a.Concepto ?? string.Empty).Trim();
        // A concept that is not canonical but not empty is also returned as it is. Only an empty
        // concept falls back to the movement type.
        if (CobranzaSaldoCalculo.EsCanonico(cat)) return cat;
        if (cat.Length > 0) return cat;
        return string.Equals((a.TipoMovimiento ?? string.Empty).Trim(), "Abono", StringComparison.OrdinalIgnoreCase)
            ? "OtrosAbonos"
            : "OtrosCargos";
    }

    /// <summary>
    /// El concepto para la REGLA de signos del libro: el can&oacute;nico si lo es; si no, se clasifica
    /// el crudo y todo lo que no es abono va a <c>OtrosCargos</c>.
    /// </summary>
    private static string ConceptoParaRegla(SaldoClienteResumen.AsientoLibro a)
    {
        var cat = (a.Concepto ?? string.Empty).Trim();
        if (CobranzaSaldoCalculo.EsCanonico(cat)) return cat;                  // ya canonico
        // Anything not classified as a credit, including unknown, is treated as a charge for the
        // balance sign.
        if (CobranzaSaldoCalculo.Clasificar(cat, a.TipoMovimiento)
            != CobranzaSaldoCalculo.Naturaleza.Abono)
            return "OtrosCargos";                                              // desconocido o cargo sin canonico
        return "OtrosAbonos";
    }

    /// <summary>Un pago (o complemento) por concepto o, a falta de &eacute;l, por tipo.</summary>
    public static bool EsPago(SaldoClienteResumen.AsientoLibro a)
    {
        var concepto = (a.Concepto ?? string.Empty).Trim();
        // The match is exact and case-sensitive on the concept. The type "Abono" counts only when
        // the concept is empty, so a named non-payment credit is not taken for a payment.
        return concepto == "Pago"
            || concepto == "ComplementoPago"
            || ((concepto.Length == 0)
                && string.Equals((a.TipoMovimiento ?? string.Empty).Trim(), "Abono", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>C&oacute;mo se le llama a un documento en el estado de cuenta y en el di&aacute;logo.</summary>
    public static string NombreDocumento(SaldoClienteResumen.AsientoLibro a)
    {
        var folio = (a.FolioVenta ?? string.Empty).Trim();
        var referencia = (a.Referencia ?? string.Empty).Trim();
        var canonico = ConceptoCanonico(a);

        // The order matters: an opening balance is never named by folio, and a folio beats the
        // reference for any concept.
        if (canonico == "SaldoInicial") return "Saldo inicial";
        if (folio.Length > 0) return "Venta " + folio;
        if (canonico == "Venta")
            return referencia.Length > 0 ? "Venta " + referencia : $"Venta (movimiento {a.Id})";

        var nombre = canonico == "OtrosCargos" ? "Cargo" : canonico;
        return referencia.Length > 0 ? $"{nombre} {referencia}" : nombre;
    }

    /// <summary>C&oacute;mo se llama un pago en la respuesta.</summary>
    private static string NombrePago(string concepto)
    {
        switch (concepto)
        {
            case "ComplementoPago": return "complemento de pago";
            case "Pago": return "pago";
            default: return "abono";
        }
    }

    /// <summary>
    /// Lo que Zaltanex le lee al cajero.
    /// </summary>
    private static string Redactar(SaldoClienteResumen.Datos d, SaldoClienteResumen.Resultado r)
    {
        var nombre = string.IsNullOrWhiteSpace(d.Nombre) ? $"El cliente {d.IdCliente}" : d.Nombre.Trim();
        var sb = new StringBuilder();

        // ---- Cifra: directa, indirecta o en cero, y siempre con la fecha ----------------------
        var fecha = FormatoFechaDocumento.SoloFecha(d.Hoy);
        var debeIni = TextoAsistente.Dinero(r.SaldoInicialPendiente);

        // Exactly one of the four lead-ins is written. When Saldo is positive, AFavor is zero, so
        // the branches cannot overlap.
        if (r.Saldo > 0m)
        {
            sb.Append($"{nombre} le debe {TextoAsistente.Dinero(r.Saldo)} al {fecha}");
            if (r.SaldoInicialPendiente > 0m)
            {
                // El saldo inicial de la ficha que todavía no pasa al estado de cuenta se desglosa aparte.
                sb.Append($": {debeIni} de saldo inicial capturado en su ficha, que todavía no pasa a su estado de ")
                  .Append("cuenta (pasa con su siguiente movimiento)");
                if (r.SaldoLibro > 0m)
                    sb.Append($", y {TextoAsistente.Dinero(r.SaldoLibro)} de su estado de cuenta.");
                else if (r.SaldoLibro < 0m)
                    sb.Append($", menos {TextoAsistente.Dinero(-r.SaldoLibro)} que tiene a favor en su estado de cuenta.");
                else
                    sb.Append("; su estado de cuenta está en cero.");
            }
            else
                sb.Append('.');
        }
        else if (r.AFavor > 0m)
        {
            sb.Append($"{nombre} no le debe nada: tiene {TextoAsistente.Dinero(r.AFavor)} a su favor al {fecha} ")
              .Append("(pagó de más o se le acreditó una devolución o una nota de crédito).");
            if (r.SaldoInicialPendiente > 0m)
                sb.Append($" Ya se le descontó el saldo inicial de {debeIni} capturado en su ficha, que todavía no pasa a su estado de cuenta.");
        }
        else if (r.SaldoInicialPendiente > 0m)
        {
            // Reached only when Saldo is zero and part of it comes from the record, so the ledger
            // must be in credit by exactly that amount.
            sb.Append($"{nombre} no le debe nada al {fecha}: el saldo inicial de {debeIni} de su ficha y lo que tiene a favor ")
              .Append("en su estado de cuenta se compensan.");
        }
        else
        {
            sb.Append($"{nombre} no le debe nada al {fecha}: su estado de cuenta está en cero.");
        }

        // ---- Vencido o por vencer, con los días ---------------------------------------------
        if (r.Vencimiento.Saldo > 0m)
        {
            sb.AppendLine().AppendLine();
            if (r.Vencimiento.Vencido > 0m)
            {
                sb.Append($"Vencido: {TextoAsistente.Dinero(r.Vencimiento.Vencido)} en ")
                  .Append(TextoAsistente.Cuenta(r.Vencimiento.DocumentosVencidos, "documento", "documentos"))
                  .Append($" (el más atrasado lleva {TextoAsistente.Cuenta(r.Vencimiento.DiasVencidoMax, "día", "días")})")
                  .Append(r.Vencimiento.Corriente > 0m ? "; por vencer: " + TextoAsistente.Dinero(r.Vencimiento.Corriente) + "." : ".");
            }
            else
                sb.Append($"Nada está vencido: los {TextoAsistente.Dinero(r.Vencimiento.Corriente)} vencen de hoy en adelante.");

            if (!string.IsNullOrWhiteSpace(r.Plazo.Motivo))
                sb.Append(' ').Append(r.Plazo.Motivo.Trim());

            // El saldo sin cobrar, repartido por su ANTIGÜEDAD: la fecha de cada cargo, sin el plazo.
            // El desglose por vencimiento (r.Vencimiento) sí lo usa.
            sb.AppendLine().Append("Antigüedad desde la fecha de cada cargo: ");
            // Stops at the shorter of the two arrays, so a missing label drops that bucket from
            // the text instead of throwing.
            for (var i = 0; i < r.Tramos.Length && i < r.EtiquetasTramos.Length; i++)
            {
                if (i > 0) sb.Append(" · ");
                sb.Append(EtiquetaTramo(r.EtiquetasTramos[i])).Append(' ').Append(TextoAsistente.Dinero(r.Tramos[i]));
            }
            sb.Append('.');
        }

        // ---- El desglose por documento: hasta ocho, y se avisa cuando hay más ---------------
        if (r.Documentos.Count > 0)
        {
            sb.AppendLine().AppendLine();
            sb.Append("Lo que debe, documento por documento (los pagos se aplican a lo más viejo):");
            foreach (var doc in r.Documentos.Take(DocumentosEnTexto))
            {
                sb.AppendLine().Append("• ").Append(doc.Documento).Append(" del ").Append(FormatoFechaDocumento.SoloFecha(doc.Fecha))
                  .Append(": le faltan ").Append(TextoAsistente.Dinero(doc.Pendiente));
                // The original amount is shown only when the document was partly paid.
                if (doc.Pendiente != doc.Original) sb.Append(" de ").Append(TextoAsistente.Dinero(doc.Original));
                sb.Append("; ").Append(DescribirVencimiento(doc)).Append('.');
            }
            // The document list itself is complete; only the text and the links stop at
            // DocumentosEnTexto.
            var quedan = r.Documentos.Count - DocumentosEnTexto;
            if (quedan > 0)
                sb.AppendLine().Append($"… y {TextoAsistente.Cuenta(quedan, "documento más", "documentos más")}: están en el detalle y en su estado de cuenta.");
        }

        // ---- El último pago y el crédito ----------------------------------------------------
        sb.AppendLine().AppendLine();
        if (r.UltimoPago != null)
        {
            sb.Append($"Último pago: {FormatoFechaDocumento.SoloFecha(r.UltimoPago.Fecha)}, {TextoAsistente.Dinero(r.UltimoPago.Monto)} ")
              .Append($"({NombrePago(r.UltimoPago.Concepto)}");
            if (r.UltimoPago.Referencia.Length > 0) sb.Append(", ref. ").Append(r.UltimoPago.Referencia);
            sb.Append(").");
        }
        else
            sb.Append("No tiene pagos registrados en su estado de cuenta.");

        sb.AppendLine();
        if (r.Limite > 0m)
            sb.Append($"Límite de crédito: {TextoAsistente.Dinero(r.Limite)}; le quedan {TextoAsistente.Dinero(r.Disponible ?? 0m)} disponibles.");
        else
            sb.Append("No tiene límite de crédito capturado (la caja no le pone tope).");

        sb.Append(r.Bloqueado
            ? " Está BLOQUEADO para crédito" + (r.MotivoBloqueo.Length > 0 ? ": " + r.MotivoBloqueo + "." : ".")
            : " No está bloqueado para crédito.");

        // ---- Los dos avisos que esconde el número: los de reloj y los de dos fuentes ---------
        if (r.FechasPosteriores > 0)
            sb.AppendLine().AppendLine()
              .Append($"Aviso: {TextoAsistente.Cuenta(r.FechasPosteriores, "movimiento tiene", "movimientos tienen")} fecha ")
              .Append("posterior a hoy (el reloj de alguna caja estaba adelantado); para la antigüedad se cuentan como de hoy.");

        // The text says the till uses the record's figure for the credit limit, matching how
        // Disponible is computed.
        if (r.DescuadreColumna && r.SaldoColumna.HasValue)
            sb.AppendLine().AppendLine()
              .Append($"Aviso: su ficha dice {TextoAsistente.Dinero(r.SaldoColumna.Value)} y el libro {TextoAsistente.Dinero(r.Saldo)}. ")
              .Append("La caja usa la ficha para el límite de crédito; Movimientos → Clientes → Verificación de saldos → «Recalcular Seleccionados» la empareja con el libro.");

        return sb.ToString();
    }

    private static string EtiquetaTramo(string etiqueta)
    {
        // Labels that start with '>' become "más de N"; any other label gets " días" added. The
        // label itself is assumed to carry units or not, as the aging calculation supplies it.
        if (!etiqueta.StartsWith(">", StringComparison.Ordinal)) return etiqueta + " días";
        return "más de " + etiqueta.TrimStart('>', ' ');
    }

    public static string DescribirVencimiento(SaldoClienteResumen.DocumentoPendiente doc)
    {
        var fecha = FormatoFechaDocumento.SoloFecha(doc.Vence);
        // Positive is past due, zero is due today, negative is still to come.
        if (doc.DiasVencido > 0) return $"venció el {fecha} (hace {TextoAsistente.Cuenta(doc.DiasVencido, "día", "días")})";
        if (doc.DiasVencido == 0) return "vence hoy";
        return "vence el " + fecha;
    }

    /// <summary>El estado de cuenta, cada venta pendiente nombrada en el texto y la ficha del cliente.</summary>
    private static List<IxriZo.Core.Asistente.EnlaceSugerido> Enlaces(SaldoClienteResumen.Datos d, SaldoClienteResumen.Resultado r)
    {
        // El estado de cuenta va SIEMPRE, tenga o no adeudo.
        var nombre = string.IsNullOrWhiteSpace(d.Nombre) ? "el cliente" : d.Nombre.Trim();
        // The account statement link always comes first and the customer record link last,
        // whatever is owed in between.
        var enlaces = new List<IxriZo.Core.Asistente.EnlaceSugerido>
        {
            new(IxriZo.Core.Asistente.DestinoEnlace.EstadoCuentaCliente, "Estado de cuenta de " + nombre,
                d.IdCliente, d.IdCliente)
        };

        // Una sola vez por venta: el mismo enlace dos veces no dice nada.
        var ventas = new HashSet<int>();
        // Only the documents named in the text get links, and a sale with several charges gets one
        // link.
        foreach (var doc in r.Documentos.Take(DocumentosEnTexto))
            if (doc.IdVenta > 0 && ventas.Add(doc.IdVenta))
                enlaces.Add(new IxriZo.Core.Asistente.EnlaceSugerido(IxriZo.Core.Asistente.DestinoEnlace.Venta,
                    "Ver " + doc.Documento, doc.IdVenta, d.IdCliente, 0m, doc.Documento));

        enlaces.Add(new IxriZo.Core.Asistente.EnlaceSugerido(IxriZo.Core.Asistente.DestinoEnlace.FichaCliente,
            "Ficha de " + nombre, d.IdCliente, d.IdCliente));
        return enlaces;
    }

    /// <summary>
    /// Rounds half away from zero: 2.345 becomes 2.35, and -2.345 becomes -2.35.
    /// </summary>
    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    // =====================================================================================
    //                                  LOS CONTRATOS
    // =====================================================================================

    /// <summary>
    /// Un asiento del estado de cuenta, con su concepto can&oacute;nico (o con el crudo y su tipo de
    /// movimiento, para los que no se supieron traducir).
    /// </summary>
    public sealed class AsientoLibro
    {
        public long Id { get; init; }
        public DateTime Fecha { get; init; }
        public string Concepto { get; init; } = string.Empty;
        public string TipoMovimiento { get; init; } = string.Empty;
        public decimal Monto { get; init; }
        public string Referencia { get; init; } = string.Empty;
        public string FolioVenta { get; init; } = string.Empty;
        public int IdVenta { get; init; }
        public DateTime? VencePactado { get; init; }
    }

    /// <summary>Lo que hace falta para calcular el saldo de UN cliente.</summary>
    public sealed class Datos
    {
        public int IdCliente { get; init; }
        public string Nombre { get; init; } = string.Empty;
        public IReadOnlyList<SaldoClienteResumen.AsientoLibro> Asientos { get; init; } = Array.Empty<SaldoClienteResumen.AsientoLibro>();

        /// <summary><c>Cliente_Financiero.SaldoInicial</c>: el arrastre capturado en la ficha.</summary>
        public decimal SaldoInicialFicha { get; init; }

        /// <summary>
        /// <c>Cliente_Financiero.Saldo</c>, si la caja pudo leerla. Informativa: la verdad es el libro.
        /// </summary>
        public decimal? SaldoColumna { get; init; }

        public PlanDiasCredito Plazo { get; init; }

        /// <summary><c>Cliente_Financiero.Limite</c>: <c>0</c> significa que la caja no le pone tope.</summary>
        public decimal Limite { get; init; }

        public bool Bloqueado { get; init; }
        public string? MotivoBloqueo { get; init; }

        public DateTime Hoy { get; init; }
    }

    /// <summary>Un cargo que todav&iacute;a se debe, con el documento original numerado.</summary>
    public sealed class DocumentoPendiente
    {
        public long IdMovimiento { get; init; }
        public int IdVenta { get; init; }
        /// <summary>C&oacute;mo se le llama en el estado de cuenta (<c>Venta sd0049</c>).</summary>
        public string Documento { get; init; } = string.Empty;
        public DateTime Fecha { get; init; }

        /// <summary>Cu&aacute;ndo vence: plazo + fecha, salvo el vencimiento pactado del asiento.</summary>
        public DateTime Vence { get; init; }

        public decimal Original { get; init; }
        public decimal Pendiente { get; init; }

        /// <summary>Negativo si <c>Vence</c> est&aacute; en el futuro.</summary>
        public int DiasVencido { get; init; }
    }

    /// <summary>El &uacute;ltimo pago o complemento de pago del estado de cuenta.</summary>
    public sealed class Pago
    {
        public DateTime Fecha { get; init; }
        public decimal Monto { get; init; }
        public string Concepto { get; init; } = string.Empty;
        public string Referencia { get; init; } = string.Empty;
    }

    public sealed class Resultado
    {
        /// <summary>La suma del libro completo.</summary>
        public decimal SaldoLibro;
        /// <summary>El saldo inicial de la ficha mientras su asiento no haya salido en el libro.</summary>
        public decimal SaldoInicialPendiente;

        /// <summary>
        /// El saldo del libro m&aacute;s el saldo inicial pendiente. Es <b>el</b> estado de cuenta.
        /// </summary>
        public decimal Saldo;

        /// <summary>Lo que tiene todav&iacute;a a su favor (pago de m&aacute;s, anticipo, devoluci&oacute;n,
        /// nota de cr&eacute;dito) <b>con el saldo inicial ya descontado</b>. <c>0</c> si no.</summary>
        public decimal AFavor;
        /// <summary>&Uacute;ltimo pago del estado de cuenta, o <c>null</c>.</summary>
        public SaldoClienteResumen.Pago? UltimoPago;
        public PlanDiasCredito Plazo;
        public decimal Limite;
        public decimal? Disponible;
        public bool Bloqueado;
        public string MotivoBloqueo = string.Empty;
        public decimal[] Tramos = Array.Empty<decimal>();
        public string[] EtiquetasTramos = Array.Empty<string>();
        public CarteraVencida.Resultado Vencimiento = new();
        public List<SaldoClienteResumen.DocumentoPendiente> Documentos = new();
        public decimal? SaldoColumna;
        public bool DescuadreColumna;
        public int FechasPosteriores;
        public string Texto = string.Empty;
        public List<IxriZo.Core.Asistente.EnlaceSugerido> Enlaces = new();
    }
}
