using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IxriZo.Core.Compras
{
    /// <summary>
    /// Cancelar la devolución a proveedor. NO es cancelar una compra.
    ///
    /// Qué hace
    /// --------
    /// La mercancía REGRESA al almacén de donde salió y se le vuelve a deber al proveedor lo
    /// que se le había devuelto. Es el espejo de DevolucionProveedorPlan.
    ///
    /// Cuánto le vuelve a cargar: cuánto se le había devuelto, valuado al costo de la
    /// compra. NO se recalcula con el costo actual.
    ///
    /// Es parcial por renglón: toma hasta lo que se le había devuelto a cada artículo. Si se
    /// captura de más, lo que sobra queda registrado como descarte.
    /// </summary>
    public static class CancelacionDevolucionProveedorPlan
    {
        /// <summary>
        /// El concepto con el que se asienta en cuentas por pagar el cargo de la cancelación.
        /// </summary>
        public const string ConceptoCxp = "CancelacionDevolucion";

        /// <summary>
        /// Planea los renglones: uno por artículo que tiene algo que cancelar. Pura: no toca
        /// inventario ni caja. El importe de cada renglón se redondea a centavos.
        /// </summary>
        public static Plan Planear(
            IReadOnlyList<DevolucionProveedorPlan.LineaComprada> compra,
            IReadOnlyList<LineaACancelar> aCancelar)
        {
            // With no purchase lines nothing can be checked, so the plan is refused before any
            // line is looked at.
            if (compra == null || compra.Count == 0)
                return Plan.No("No se encontró la compra de la que se devolvió. Sin ella no hay con qué comprobar cuánto salió ni a qué costo, así que no se puede calcular lo que hay que volver a deberle al proveedor.");
            if (aCancelar == null || aCancelar.Count == 0)
                return Plan.No("No se capturó qué cancelar.");

            var renglones = new List<RenglonCancelado>();
            var descartes = new List<DevolucionProveedorPlan.Descarte>();
            decimal cargo = 0m;
            var planeado = new Dictionary<int, decimal>();
            foreach (var l in aCancelar)
            {
                // Zero or negative quantities are recorded as discards rather than rejecting the
                // whole capture.
                if (l.Cantidad <= 0m)
                {
                    descartes.Add(new DevolucionProveedorPlan.Descarte(
                        l.IdArticulo, l.Cantidad, "La cantidad a cancelar tiene que ser mayor que cero."));
                    continue;
                }
                // If an item appears more than once in the purchase, only its first line is used.
                var enCompra = compra.FirstOrDefault(x => x.IdArticulo == l.IdArticulo);
                // FirstOrDefault returns a default line when the item is absent. Comparing ids
                // tells that default apart from a real match.
                if (enCompra.IdArticulo != l.IdArticulo)
                {
                    descartes.Add(new DevolucionProveedorPlan.Descarte(
                        l.IdArticulo, l.Cantidad,
                        "Ese artículo no está en la compra, así que no se le devolvió nada de él: no hay devolución que cancelar."));
                    continue;
                }
                // A negative already-returned amount is treated as nothing returned.
                decimal devuelto = enCompra.YaDevuelto > 0m ? enCompra.YaDevuelto : 0m;
                devuelto = Math.Max(0m, devuelto - planeado.GetValueOrDefault(l.IdArticulo));
                if (devuelto <= 0m)
                {
                    descartes.Add(new DevolucionProveedorPlan.Descarte(
                        l.IdArticulo, l.Cantidad,
                        "De ese artículo no se devolvió nada en esta compra: no hay nada que cancelar."));
                    continue;
                }

                decimal aplica = l.Cantidad;
                // Capturing more than was returned is allowed: only the difference is discarded,
                // and the returned quantity is what gets cancelled.
                if (aplica > devuelto)
                {
                    descartes.Add(new DevolucionProveedorPlan.Descarte(
                        l.IdArticulo, l.Cantidad - devuelto,
                        $"Se capturaron {l.Cantidad:N4} y de esta compra solo se devolvieron {devuelto:N4}. Se cancela lo que se devolvió."));
                    aplica = devuelto;
                }
                // This check comes after the cap, so an item with no captured cost is discarded
                // whole rather than partly cancelled.
                if (enCompra.CostoUnitario <= 0m)
                {
                    // Sin costo de captura no hay cuánto volver a cargarle al proveedor. No se
                    // inventa.
                    descartes.Add(new DevolucionProveedorPlan.Descarte(
                        l.IdArticulo, l.Cantidad,
                        "La compra no tiene costo capturado para ese artículo: no hay importe que volver a cargarle al proveedor."));
                    continue;
                }

                // Each line is rounded to cents on its own, and the total charge is the sum of the
                // rounded lines. Example: 3 × 10.555 = 31.665 becomes 31.67.
                decimal importe = Math.Round(aplica * enCompra.CostoUnitario, 2, MidpointRounding.AwayFromZero);
                renglones.Add(new RenglonCancelado(l.IdArticulo, aplica, enCompra.CostoUnitario, importe));
                cargo += importe;
                planeado[l.IdArticulo] = planeado.GetValueOrDefault(l.IdArticulo) + aplica;
            }

            // Every capture was discarded. The plan does not apply, and the message lists the
            // distinct reasons.
            if (renglones.Count == 0)
                return new Plan(false, renglones, descartes, 0m,
                    "No quedó nada que cancelar. Revise los renglones: " + Resumen(descartes));

            // An empty reason means the plan applies. Discards still travel with the plan so the
            // confirmation can show them.
            return new Plan(true, renglones, descartes, cargo, string.Empty);
        }

        // ===================================================================================
        // Crédito que ya se usó
        // ===================================================================================

        /// <summary>
        /// Por qué no se puede cancelar la devolución mientras su crédito ya se usó, o null si
        /// no hay impedimento.
        ///
        /// Impide si el crédito está aplicado a un pago, a una nota de crédito del proveedor,
        /// a un tipo de documento que no se reconoce, o a una compra distinta de la que
        /// registró la devolución. Si no se sabe contra qué compra se registró la devolución,
        /// también impide. Lo aplicado a la propia compra de la devolución no impide.
        /// </summary>
        public static string MotivoCreditoGastado(string folio,
            IReadOnlyList<AplicacionCredito> aplicaciones, int idCompraDeLaDevolucion)
        {
            // No applications at all means the credit is untouched.
            if (aplicaciones == null || aplicaciones.Count == 0) return null;

            string f = (folio ?? string.Empty).Trim();
            // Without a folio the message speaks of "this return" instead of naming it.
            string donde = f.Length > 0 ? "La devolución " + f : "Esta devolución";

            // Consolida por documento: pueden venir dos cachitos del mismo comprobante, que
            // juntos dan uno.
            var porDoc = aplicaciones
                .GroupBy(a => ((a.TipoDocumento ?? string.Empty).Trim().ToUpperInvariant(), a.IdDocumento))
                .Select(g => new AplicacionCredito(g.First().TipoDocumento ?? string.Empty, g.Key.Item2,
                    g.Sum(x => x.Importe)))
                .Where(a => a.Importe > 0m)
                .OrderBy(a => a.IdDocumento)
                .ToList();
            // When every document nets to zero or less, nothing is in use and cancelling is
            // allowed.
            if (porDoc.Count == 0) return null;

            // The checks run in a fixed order: payments first, then notes, then unknown types,
            // then other purchases. The message names only the first kind of blocker found.
            var pagos = porDoc.Where(a => EsDeTipo(a, "PAGO")).ToList();
            if (pagos.Count > 0)
                return donde + " ya se usó para pagarle al proveedor: su crédito está aplicado "
                    + Lista(pagos, "al pago", "a los pagos") + ". Cancele primero "
                    + (pagos.Count == 1 ? "ese pago" : "esos pagos")
                    + " en Compras → Pagos a proveedores y vuelva a intentarlo.";

            // Una nota de crédito del proveedor que documenta esta devolución es el mismo
            // crédito: mientras la nota exista, la devolución no se cancela.
            var notas = porDoc.Where(a => EsDeTipo(a, "NOTA")).ToList();
            if (notas.Count > 0)
                return donde + " ya está documentada con la nota de crédito del proveedor: su crédito"
                    + " quedó cerrado " + Lista(notas, "con la nota", "con las notas")
                    + ". Desde que llegó ese comprobante, el crédito es la NOTA. Cancele primero "
                    + (notas.Count == 1 ? "esa nota" : "esas notas")
                    + " en Compras → Notas de crédito de proveedores y vuelva a intentarlo.";

            // Anything left that is not a purchase has an unknown type. It blocks the cancellation
            // rather than being assumed harmless.
            var otros = porDoc.Where(a => !EsDeTipo(a, "COMPRA")).ToList();
            if (otros.Count > 0)
            {
                // Un tipo que este sistema no conoce no se adivina.
                return donde + " tiene aplicado su crédito con un tipo de documento que este"
                    + $" sistema no reconoce ({Lista(otros, "documento", "documentos")}), así que"
                    + " no se sabe qué se hizo con él y cancelar la devolución podría quitárselo"
                    + " a quien lo esté usando. Repórtelo a soporte.";
            }

            // Son compras: la de la devolución no impide; otra compra sí.
            if (idCompraDeLaDevolucion <= 0)
                return donde + " tiene su crédito aplicado " + Lista(porDoc, "a la compra", "a las compras")
                    + ", y no se pudo saber contra qué factura se registró la devolución, así que no"
                    + " se puede distinguir lo que su propia factura absorbió de lo que alguien"
                    + " gastó en otra compra. Repórtelo a soporte.";

            // Only purchases other than the return's own block; credit absorbed by its own invoice
            // does not.
            var ajenas = porDoc.Where(a => a.IdDocumento != idCompraDeLaDevolucion).ToList();
            if (ajenas.Count > 0)
                return donde + " ya se usó para cubrir " + (ajenas.Count == 1 ? "otra compra" : "otras compras")
                    + ": su crédito está aplicado " + Lista(ajenas, "a la compra", "a las compras")
                    + ". Cancele primero " + (ajenas.Count == 1 ? "esa compra" : "esas compras")
                    + " en Compras → Consulta de compras → Cancelar compra seleccionada —al cancelarla,"
                    + " el crédito vuelve a su folio— y vuelva a intentarlo.";

            return null;
        }

        /// <summary>
        /// Joins each document as "#id por amount", with ids in invariant culture so they never get
        /// thousand separators.
        /// </summary>
        private static string Lista(IReadOnlyList<AplicacionCredito> aps, string uno, string varios)
            => (aps.Count == 1 ? uno : varios) + " "
               + string.Join(" y ", aps.Select(a => "#" + a.IdDocumento.ToString(CultureInfo.InvariantCulture)
                   + " por " + CreditoProveedorPlan.Pesos(a.Importe)));

        // ===================================================================================
        // El canal
        // ===================================================================================

        /// <summary>
        /// Qué se reversa al cancelar la devolución, según el canal con que se registró su
        /// crédito. Sin canal no se reversa nada; un canal sin reversa declarada lanza
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static ReversaCanal PlanearReversaCanal(CanalCreditoProveedor? canal)
        {
            // Cuenta and Caja only cancel the credit; FormaPago takes money out and voids the
            // counter-entry. Any new channel value has to be added here, or cancelling a return
            // recorded with it will throw.
            switch (canal)
            {
                // A return with no channel recorded reverses nothing on the channel side.
                case null:
                    return new ReversaCanal(false, false, false);
                case CanalCreditoProveedor.NotaCredito:
                case CanalCreditoProveedor.SaldoFavor:
                    return new ReversaCanal(false, false, true);
                case CanalCreditoProveedor.FormaPago:
                    return new ReversaCanal(true, true, false);
                default:
                    throw new ArgumentOutOfRangeException(nameof(canal), canal,
                        "Canal de crédito sin reversa declarada para la cancelación de la devolución.");
            }
        }

        // ===================================================================================
        // Textos para el formulario
        // ===================================================================================

        /// <summary>
        /// El mensaje de «quedó cancelada», con el importe cargado, el efecto según se haya
        /// devuelto dinero o se haya matado el crédito, y el aviso opcional al final.
        /// </summary>
        public static string TextoCancelada(decimal cargado, CanalCreditoProveedor? canal,
            string folio, decimal dineroDevuelto, string formaDinero, string aviso)
        {
            string f = (folio ?? string.Empty).Trim();
            string forma = (formaDinero ?? string.Empty).Trim();
            string efecto;
            // Money handed back takes priority over the channel text, because the charge and the
            // refund cancel each other in the supplier's balance.
            if (dineroDevuelto > 0m)
                efecto = "La mercancía volvió al almacén de donde salió y se le regresaron al proveedor "
                    + CreditoProveedorPlan.Pesos(dineroDevuelto)
                    + " en " + (forma.Length > 0 ? forma : "la forma con que los entregó")
                    + ": ese dinero SALIÓ del cajón. El saldo del proveedor queda igual, porque el cargo de"
                    + " la cancelación y el dinero devuelto se cancelan entre sí.";
            else if ((canal == CanalCreditoProveedor.NotaCredito || canal == CanalCreditoProveedor.SaldoFavor) && f.Length > 0)
                efecto = "La mercancía volvió al almacén de donde salió y se le volvió a cargar al proveedor: su saldo"
                    + " subió por ese importe. El crédito de la devolución " + f
                    + " queda cancelado y ya no se puede usar para pagarle.";
            else
                efecto = "La mercancía volvió al almacén de donde salió y se le volvió a cargar al proveedor: su saldo"
                    + " subió por ese importe.";

            string html = "Devolución cancelada por " + CreditoProveedorPlan.Pesos(cargado) + ".\n" + efecto;
            string aviso2 = (aviso ?? string.Empty).Trim();
            // The notice goes after a blank line only when it has text after trimming.
            return aviso2.Length > 0 ? html + "\n\n" + aviso2 : html;
        }

        /// <summary>El texto de la confirmación de cancelar.</summary>
        public static string TextoCancelar(Plan plan, string folioDevolucion, string aviso)
        {
            string pregunta = $"Vuelven al almacén de donde salieron {plan.Renglones.Count} renglón(es) y se le vuelven "
                   + $"a deber {CreditoProveedorPlan.Pesos(plan.ImporteCargo)} al proveedor.";
            string f = (folioDevolucion ?? string.Empty).Trim();
            if (f.Length > 0)
                pregunta += Environment.NewLine + "Se deshace la devolución " + f + ", COMPLETA.";
            string aviso2 = (aviso ?? string.Empty).Trim();
            if (aviso2.Length > 0)
                pregunta += Environment.NewLine + aviso2;
            if (plan.Descartes.Count > 0)
                pregunta += Environment.NewLine + Environment.NewLine
                            + string.Join(Environment.NewLine, plan.Descartes.Select(d => "• " + d.Motivo).Distinct());
            return pregunta;
        }

        // ===================================================================================
        // Reparto entre almacenes
        // ===================================================================================

        /// <summary>
        /// A cuál o cuáles almacenes regresa la cancelación de la devolución, y cuánto a cada
        /// uno: sigue el orden de lo devuelto por almacén, hasta cubrir lo que se cancela. Lo
        /// que quede sin almacén va al almacén de respaldo, si hay uno.
        /// </summary>
        public static IReadOnlyList<EntradaEnAlmacen> RepartirPorAlmacen(
            IReadOnlyList<DevueltoEnAlmacen> devuelto, decimal aCancelar, int idAlmacenRespaldo)
        {
            var grupos = new List<EntradaEnAlmacen>();
            // Nothing to cancel yields an empty list, even when a fallback warehouse exists.
            if (aCancelar <= 0m) return grupos;

            decimal restante = aCancelar;
            // Warehouses are filled in the order given. Entries with no warehouse id or no
            // quantity are skipped. Example: returned [A:3, B:5], cancelling 6 gives A:3 and B:3.
            foreach (var d in devuelto ?? Array.Empty<DevueltoEnAlmacen>())
            {
                if (restante <= 0m) break;
                if (d.IdAlmacen <= 0 || d.Cantidad <= 0m) continue;
                decimal toma = Math.Min(restante, d.Cantidad);
                Sumar(grupos, d.IdAlmacen, toma);
                restante -= toma;
            }

            // Lo que queda sin almacén va al almacén de respaldo.
            if (restante > 0m && idAlmacenRespaldo > 0)
                Sumar(grupos, idAlmacenRespaldo, restante);

            return grupos;
        }

        private static void Sumar(List<EntradaEnAlmacen> l, int idAlmacen, decimal cantidad)
        {
            // The same warehouse can appear in several returned entries, and also as the fallback.
            // Quantities are merged into one entry per warehouse, replacing the element because
            // the record is immutable.
            int j = l.FindIndex(e => e.IdAlmacen == idAlmacen);
            if (j >= 0) l[j] = new EntradaEnAlmacen(idAlmacen, l[j].Cantidad + cantidad);
            else l.Add(new EntradaEnAlmacen(idAlmacen, cantidad));
        }

        // ===================================================================================
        // Aging: SaldoPendiente restituido, acotado
        // ===================================================================================

        /// <summary>
        /// La restitución del saldo pendiente de UNA factura al cancelar la devolución, acotada.
        /// <para>Tope de crecimiento: el saldo actual más el cargo.</para>
        /// <para>Tope de totalidad: el total de la factura menos los pagos, las notas de crédito
        /// y las devoluciones vivas que se le aplicaron, y nunca más que su total.</para>
        /// <para>Nunca baja del saldo actual. Se redondea a centavos.</para>
        /// </summary>
        public static decimal SaldoPendienteRestituido(decimal saldoActual, decimal cargo,
            decimal total, decimal pagosAplicados, decimal notasAplicadas, decimal devolucionesVivas)
        {
            // A negative current balance counts as zero, so the floor below is never negative.
            decimal actual = Math.Max(0m, saldoActual);
            // What the invoice can still owe: its total minus everything applied to it. Each term
            // is clamped at zero, so a negative input can never raise the result.
            decimal disponible = Math.Max(0m, Math.Max(0m, total)
                - Math.Max(0m, pagosAplicados) - Math.Max(0m, notasAplicadas)
                - Math.Max(0m, devolucionesVivas));
            // The balance may grow by at most the charge, and never past what the invoice can
            // still owe.
            decimal aplica = Math.Min(actual + Math.Max(0m, cargo), disponible);
            // The result never drops below the current balance, even when the invoice is already
            // over-covered. Example: balance 100, charge 50, total 500, payments 300, notes 0,
            // live returns 80. Available is 120, the growth cap is 150, so 120 is applied and the
            // result is max(100, min(120, 500)) = 120.
            return Math.Round(Math.Max(actual, Math.Min(aplica, Math.Max(0m, total))),
                2, MidpointRounding.AwayFromZero);
        }

        private static string Resumen(IReadOnlyList<DevolucionProveedorPlan.Descarte> ds)
            => ds.Count == 0 ? "sin detalle." : string.Join(" · ", ds.Select(d => d.Motivo).Distinct());

        /// <summary>
        /// Qué se reversa según el canal: sacar dinero, anular el contra-asiento, matar el crédito.
        /// </summary>
        public readonly record struct ReversaCanal(bool SacaDinero, bool AnulaContraAsiento, bool MataCredito);

        /// <summary>Cantidad que regresa a un almacén.</summary>
        public readonly record struct EntradaEnAlmacen(int IdAlmacen, decimal Cantidad);

        /// <summary>Si la aplicación es del tipo de documento dado.</summary>
        internal static bool EsDeTipo(AplicacionCredito a, string tipo)
            => CreditoDevolucionProveedor.EsTipoAplicacion(a.TipoDocumento, tipo);

        /// <summary>
        /// Lo que la devolución le había sacado a un almacén.
        /// </summary>
        public readonly record struct DevueltoEnAlmacen(int IdAlmacen, decimal Cantidad);

        /// <summary>
        /// Una aplicación del crédito de la devolución: el tipo de documento, el documento y el
        /// importe. Lo que se pasa a <see cref="MotivoCreditoGastado"/>.
        /// </summary>
        public readonly record struct AplicacionCredito(string TipoDocumento, int IdDocumento, decimal Importe);

        /// <summary>
        /// Lo que el usuario capturó para cancelar: el artículo y la cantidad.
        /// </summary>
        public readonly record struct LineaACancelar(int IdArticulo, decimal Cantidad);

        /// <summary>
        /// Lo que sí se cancela de ese artículo: cantidad, costo unitario de la compra e importe.
        /// </summary>
        public readonly record struct RenglonCancelado(int IdArticulo, decimal Cantidad,
                                                        decimal CostoUnitario, decimal Importe);

        /// <summary>
        /// Lo que se cancela, o el motivo de que no. ImporteCargo: lo que vuelve a deberle al
        /// proveedor, al costo capturado en la compra.
        /// </summary>
        public readonly record struct Plan(bool Aplica,
                                            IReadOnlyList<RenglonCancelado> Renglones,
                                            IReadOnlyList<DevolucionProveedorPlan.Descarte> Descartes,
                                            decimal ImporteCargo, string Motivo)
        {
            /// <summary>
            /// A refused plan carries empty lists, never null, so callers can count them without
            /// checking.
            /// </summary>
            public static Plan No(string motivo) => new Plan(false,
                Array.Empty<RenglonCancelado>(), Array.Empty<DevolucionProveedorPlan.Descarte>(), 0m, motivo);
        }
    }
}
