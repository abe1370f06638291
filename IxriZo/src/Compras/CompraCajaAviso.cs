using System;
using System.Linq;
using IxriZo.Core.Compras;

namespace IxriZo.Compras
{
    internal static class CompraCajaAviso
    {
        /// <summary>
        /// Texto del aviso de caja posterior al guardar: los movimientos hechos y los
        /// montos que no se descontaron, con su explicación.
        /// </summary>
        internal static string Mensaje(CompraCajaResultado plan)
        {
            if (plan == null)
            {
                return string.Empty;
            }
            var sb = new System.Text.StringBuilder();
            foreach (var m in plan.Movimientos)
            {
                string forma = string.IsNullOrWhiteSpace(m.NombreForma) ? "la caja" : m.NombreForma;
                // Any Tipo other than "Incremento" is worded as money taken out of the cash
                // drawer.
                sb.AppendLine(m.Tipo == "Incremento"
                    ? $"• Se devolvieron ${m.Monto:N2} a la caja ({forma})."
                    : $"• Se retiraron ${m.Monto:N2} de la caja ({forma}).");
            }
            foreach (var d in plan.Descartes.ToList())
            {
                // Estos motivos no se avisan: un mensaje por cada uno entrena al cajero
                // a ignorar todos los avisos.
                if (d.Motivo == MotivoSinAsientoCompra.NoAplicaATipoCompra
                    || d.Motivo == MotivoSinAsientoCompra.SolicitudYaRetirada
                    || d.Motivo == MotivoSinAsientoCompra.SolicitudNoSeRetira || d.Motivo == MotivoSinAsientoCompra.DocumentoNoAsentable)
                {
                    continue;
                }
                string forma = string.IsNullOrWhiteSpace(d.NombreForma) ? "" : " (" + d.NombreForma + ")";
                sb.AppendLine($"• NO se descontaron ${d.Monto:N2} de la caja{forma}: {d.Explicacion}");
            }
            // With no movements and no reported discards the notice is empty, so nothing is shown
            // to the user.
            return sb.Length == 0 ? string.Empty : "Caja:\n" + sb.ToString().TrimEnd();
        }
    }
}
