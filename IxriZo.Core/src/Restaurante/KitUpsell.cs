/*
 * Works out the surcharge for swapping a kit slot to a category other than its own, using per-slot
 * rules. Evaluar judges one choice: the quantity must be positive, keeping the slot's category is
 * free, and otherwise the first active rule for that slot and target category sets the charge.
 * Totalizar runs Evaluar on each choice, adds up the charges and collects a message for each
 * refused slot.
 */
using System;
using System.Collections.Generic;

namespace IxriZo.Core.Restaurante
{
    public readonly struct ReglaCambioCategoria
    {
        public int IdKitSlot { get; }
        public int IdCategoriaDestino { get; }
        public decimal ImporteExtra { get; }
        public bool Activo { get; }

        public ReglaCambioCategoria(int idKitSlot, int idCategoriaDestino, decimal importeExtra, bool activo = true)
        {
            IdKitSlot = idKitSlot;
            IdCategoriaDestino = idCategoriaDestino;
            ImporteExtra = importeExtra;
            Activo = activo;
        }
    }

    public readonly struct ResultadoCambio
    {
        public bool Permitido { get; }
        public decimal ImporteExtra { get; }
        public bool EsCambio { get; }
        public string Motivo { get; }

        public ResultadoCambio(bool permitido, decimal importeExtra, bool esCambio, string motivo)
        {
            Permitido = permitido;
            ImporteExtra = importeExtra;
            EsCambio = esCambio;
            Motivo = motivo ?? string.Empty;
        }
    }

    public static class KitUpsell
    {
        public static ResultadoCambio Evaluar(
            int idKitSlot, int idCategoriaSlot, int idCategoriaElegida,
            decimal cantidad, IReadOnlyList<ReglaCambioCategoria> reglas)
        {
            // Zero or negative quantities are refused first, even when the category is unchanged.
            if (cantidad <= 0)
                return new ResultadoCambio(false, 0m, false, "La cantidad debe ser mayor a cero.");

            // Keeping the slot's own category needs no rule and costs nothing, so EsCambio stays
            // false.
            if (idCategoriaElegida == idCategoriaSlot)
                return new ResultadoCambio(true, 0m, false, string.Empty);

            if (reglas != null)
            {
                // Only the first matching active rule counts, so later duplicates for the same
                // slot and category are ignored.
                foreach (var r in reglas)
                    if (r.Activo && r.IdKitSlot == idKitSlot && r.IdCategoriaDestino == idCategoriaElegida)
                    {
                        // The unit charge times the quantity is rounded to cents, with halves
                        // going away from zero: 1.125 × 1 gives 1.13.
                        var extra = decimal.Round(r.ImporteExtra * cantidad, 2, MidpointRounding.AwayFromZero);
                        // A negative rule amount still allows the swap but charges nothing, and
                        // the message is then empty.
                        if (extra < 0m) extra = 0m;
                        return new ResultadoCambio(true, extra, true,
                            extra > 0m ? $"Cambio de categoría: se cobran {extra:0.00} de más." : string.Empty);
                    }
            }
            // A swap with no matching active rule, or with null rules, is refused.
            return new ResultadoCambio(false, 0m, true,
                "Ese cambio no está autorizado para este paquete. Captúrelo como partida aparte " +
                "o pida que se dé de alta la regla de cambio.");
        }

        public static (decimal TotalExtra, IReadOnlyList<string> Errores) Totalizar(
            IReadOnlyList<(int IdKitSlot, int IdCategoriaSlot, int IdCategoriaElegida, decimal Cantidad)> elecciones,
            IReadOnlyList<ReglaCambioCategoria> reglas)
        {
            decimal total = 0m;
            var errores = new List<string>();
            if (elecciones == null) return (0m, errores);
            foreach (var e in elecciones)
            {
                var r = Evaluar(e.IdKitSlot, e.IdCategoriaSlot, e.IdCategoriaElegida, e.Cantidad, reglas);
                if (!r.Permitido) errores.Add($"Slot {e.IdKitSlot}: {r.Motivo}");
                else total += r.ImporteExtra;
            }
            // Any refused slot sets the total to zero, so callers should check Errores before
            // using TotalExtra.
            return (errores.Count > 0 ? 0m : decimal.Round(total, 2, MidpointRounding.AwayFromZero), errores);
        }
    }
}
