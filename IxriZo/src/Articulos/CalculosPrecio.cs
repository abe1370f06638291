using System;
using IxriZo.Core.Compras;

namespace IxriZo.Articulos
{
    /// <summary>
    /// UNA sola implementación de precios/impuestos para Articulos, Compras e Inventario
    /// (eliminación de las ~10 copias divergentes). Convención (definida con el dueño):
    ///   Precio neto        = incluye impuestos — lo que se cobra al cliente y se compara con el venta rápida.
    ///   Base sin impuestos = Precio neto / ((1+IEPS) × (1+IVA))  ← lo que sí guarda PreciosArticulo.Precio.
    /// Antes se guardaba el neto aplicando impuestos encima dos veces: en POS se desglosaba bien,
    /// pero el venta rápida lo mostraba tal cual y daba siempre ~+IVA de diferencia.
    /// Los inputs de impuesto aceptan fracción (0.16) o porcentaje (16) — Norm() y el resto del código ya
    /// usan esa doble interpretación; ahora centralizada.
    /// </summary>
    public static class CalculosPrecio
    {
        /// <summary>0.16 ó 16 → 0.16.</summary>
        private static decimal Norm(decimal t) => t > 1m ? t / 100m : (t < 0m ? 0m : t);

        /// <summary>
        /// Factor fail-safe usado por TODOS los flujos de captura del dueño:
        /// (1 + IEPS) × (1 + IVA) — IEPS primero, IVA sobre IEPS (igual que lo escrito en
        /// LVDatos.Articulos.ModificaPreciosBasePOS).
        /// </summary>
        public static decimal FactorExtraccion(decimal ivaTasa, decimal iepsTasa = 0m)
        {
            // IEPS is applied before IVA, so IVA is also charged on the IEPS. Example: IVA 16 and
            // IEPS 8 give 1.08 × 1.16 = 1.2528.
            decimal divisor = (1m + Norm(iepsTasa)) * (1m + Norm(ivaTasa));
            // Norm never returns a negative rate, so the divisor is at least 1 and the 1m fallback
            // is only a guard.
            return divisor > 0 ? 1m / divisor : 1m;
        }

        /// <summary>capturado × FactorExtraccion → se guarda en PreciosArticulo.Precio (Base Sin I.V.A.).</summary>
        public static decimal ExtraerBase(decimal capturado, decimal ivaTasa, decimal iepsTasa = 0m)
            => Math.Round(capturado * FactorExtraccion(ivaTasa, iepsTasa), 4, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Precio de venta con MARGEN, método configurable (Articulos.BaseMargen):
        ///   Markup     : precio = costo × (1 + % sobre costo). Multiplicador simple del costo; NO es
        ///                utilidad real (la utilidad REAL siempre se calcula 0..100% sobre la venta).
        ///   Gross Profit: precio = costo ÷ (1 − % s/precio); el % se capa a 99.99 para no dividir entre 0.
        /// </summary>
        public static decimal PrecioConMargen(decimal costo, decimal margenPct)
            => PrecioConMargen(costo, margenPct, BaseMargen.SobreCosto);

        /// <summary>
        /// A negative percent is treated as 0. The 99.99 cap applies only to margin on price, where
        /// 100 would divide by zero. A null result from MargenBase becomes a price of 0.
        /// </summary>
        public static decimal PrecioConMargen(decimal costo, decimal pct, BaseMargen metodo)
        {
            // With margin on price, 25% on a cost of 75 gives 75 ÷ 0.75 = 100; with markup on
            // cost, the same 25% gives 93.75.
            decimal p = pct < 0 ? 0 : pct;
            if (metodo == BaseMargen.SobreVenta && p > 99.99m) p = 99.99m;   // tope 99.99%
            var v = MargenBase.Precio(costo, p, metodo);
            return v.HasValue ? Math.Round(v.Value, 4, MidpointRounding.AwayFromZero) : 0m;
        }

        /// <summary>base × (1+IEPS) × (1+IVA), redondeado a DOS decimales — precio al público.
        /// Antes redondeaba a 4: el costo con margen se veía distinto al precio de venta
        /// ("2.20 → 2.8000" era 2.80 con relleno; ningún precio tiene 4 decimales reales).</summary>
        public static decimal AplicarImpuestos(decimal baseSinImpuesto, decimal ivaTasa, decimal iepsTasa = 0m)
        {
            // Same factor as FactorExtraccion, so base → net → base comes back to the base to
            // within the rounding. Example: 100 at IVA 16, IEPS 8 gives 125.28.
            decimal factor = (1m + Norm(iepsTasa)) * (1m + Norm(ivaTasa));
            return Math.Round(baseSinImpuesto * factor, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Utilidad real 0..100%, método configurable:
        ///   GrossProfit: (precio − costo) ÷ precio × 100 (precio = base sin impuestos).
        ///   Markup     : (precio − costo) ÷ costo × 100 (LVGlobales.CalculaUtilidad).
        /// </summary>
        public static decimal MargenReal(decimal baseSinImpuesto, decimal costo)
            => MargenReal(baseSinImpuesto, costo, BaseMargen.SobreCosto);

        /// <summary>
        /// The single-argument overload always uses markup on cost, so a store set to margin on
        /// price must call this overload. A null result from MargenBase shows as 0%.
        /// </summary>
        public static decimal MargenReal(decimal baseSinImpuesto, decimal costo, BaseMargen metodo)
            => Math.Round(MargenBase.Porcentaje(baseSinImpuesto, costo, metodo) ?? 0m, 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Precio al público = costo × (1+margen) × (1+IEPS) × (1+IVA).
        /// El margen se aplica ANTES de los impuestos (decisión del dueño, se preserva a propósito).
        /// </summary>
        public static decimal PrecioNetoDesdeMargen(decimal costo, decimal margenPct, decimal ivaTasa,
            decimal iepsTasa = 0m)
            => AplicarImpuestos(PrecioConMargen(costo, margenPct), ivaTasa, iepsTasa);

        /// <summary>
        /// % de utilidad para MOSTRAR en la captura: convierte el valor guardado (MarkUp en
        /// Gross Profit) al porcentaje que el usuario escribió. Markup: se muestra IGUAL que
        /// siempre (guardado = capturado). null ⇒ el control muestra 0%.
        /// </summary>
        public static decimal? MargenParaMostrar(decimal? markUpGuardado, BaseMargen metodo)
        {
            // Null stays null so the screen can tell "no value" apart from a real 0%.
            if (!markUpGuardado.HasValue) return null;
            // For markup the stored value already is the captured one, so it is returned unrounded
            // and unchanged.
            if (metodo == BaseMargen.SobreCosto) return markUpGuardado;   // compat exacta con Markup
            var m = MargenBase.DesdeMarkup(markUpGuardado.Value, metodo);
            return m.HasValue ? Math.Round(m.Value, 2, MidpointRounding.AwayFromZero) : null;
        }

        /// <summary>
        /// % ingresado ⇒ valor a GUARDAR en PreciosArticulo.MarkUp. Markup: capturado tal cual.
        /// Gross Profit: costo ÷ (1 − %/100) — 100% deja el costo como precio (denominador 0 ⇒
        /// origen, costo ÷ 1). Si el resultado excedería decimal(18,2) (precio enorme: 991.8 ⇒
        /// 112,112 con costo 112) ⇒ null y el caller avisa y pide otro % — en producción esos
        /// errores ya reventaban el proceso, ahora son recuperables.
        /// </summary>
        public static decimal? MargenParaGuardar(decimal capturado, BaseMargen metodo)
        {
            // Rounded to 4 decimals before the range check so the value checked is the value
            // stored.
            decimal? guardado = MargenBase.AMarkup(capturado, metodo);
            if (!guardado.HasValue) return null;
            var r = Math.Round(guardado.Value, 4, MidpointRounding.AwayFromZero);
            return MargenBase.CabeEnPrecios(r) ? r : (decimal?)null;
        }

        /// <summary>
        /// Redondeo a múltiplos: factor ≤ 0 ⇒ 2 decimales; Arriba ⇒ Ceiling; Abajo ⇒ Round.
        /// Terminación 90/99: piso de la parte entera + .90/.99 (no depende del factor).
        /// </summary>
        public static decimal RedondearAFactor(decimal precio, decimal factor, ModoRedondeo modo)
        {
            // A negative price is treated as 0, so the .90/.99 endings give 0.90 or 0.99 at
            // minimum.
            if (precio < 0) precio = 0m;
            // Always floor plus the ending, never up: 12.95 gives 12.90 and 12.10 gives 12.90; the
            // factor is ignored.
            if (modo == ModoRedondeo.Terminacion90) return Math.Floor(precio) + 0.90m;
            if (modo == ModoRedondeo.Terminacion99) return Math.Floor(precio) + 0.99m;
            if (factor <= 0m) return Math.Round(precio, 2, MidpointRounding.AwayFromZero);
            // Example: 23.40 with factor 0.50 gives q = 46.8; Arriba gives 47 × 0.50 = 23.50, and
            // the other modes also round to 47.
            decimal q = precio / factor;
            decimal cerrado = modo == ModoRedondeo.Arriba ? Math.Ceiling(q)
                                                          : Math.Round(q, 0, MidpointRounding.AwayFromZero);
            return Math.Round(cerrado * factor, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Neto (con impuestos) desde la base capturada — espejo de
        /// LVDatos.Articulos.ModificaPreciosBasePOS:
        ///   con IEPS cuota:    Neto = (base + iepsCuota) × (1 + IVA)
        ///   sin IEPS cuota:    Neto = AplicarImpuestos(base, IVA, IEPS %)   [mismo helper central]
        /// </summary>
        public static decimal NetoDesdeBase(decimal baseSinImp, decimal ivaTasa, decimal iepsTasa, decimal iepsCuota)
        {
            // A fixed IEPS amount per unit is added to the base before IVA, and the IEPS percent
            // is ignored. Example: base 10, amount 2, IVA 16 gives 13.92.
            if (iepsCuota > 0m)
                return Math.Round((baseSinImp + iepsCuota) * (1m + Norm(ivaTasa)), 2, MidpointRounding.AwayFromZero);
            return AplicarImpuestos(baseSinImp, ivaTasa, iepsTasa);
        }

        /// <summary>
        /// Base sin impuestos desde el neto capturado — extracción fail-safe del dueño:
        ///   con IEPS cuota:    Base = neto ÷ (1 + IVA) − iepsCuota
        ///   sin IEPS cuota:    Base = neto ÷ ((1+IEPS) × (1+IVA))  ← FactorExtraccion (fail-safe: sube)
        /// </summary>
        public static decimal BaseDesdeNeto(decimal neto, decimal ivaTasa, decimal iepsTasa, decimal iepsCuota)
        {
            // Inverse of NetoDesdeBase: 13.92 at IVA 16 gives 12.00, minus an amount of 2 gives
            // 10.00.
            if (iepsCuota > 0m)
            {
                decimal iva = Norm(ivaTasa);
                // At zero IVA the net is used unchanged.
                decimal quitadoIva = iva > 0m ? Math.Round(neto / (1m + iva), 4, MidpointRounding.AwayFromZero) : neto;
                decimal bc = Math.Round(quitadoIva - iepsCuota, 4, MidpointRounding.AwayFromZero);
                // A net smaller than the fixed IEPS amount would give a negative base, so the
                // result is clamped to 0.
                return bc > 0m ? bc : 0m;
            }
            return ExtraerBase(neto, ivaTasa, iepsTasa);
        }
    }
}
