using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IxriZo.Core.Cobranza
{
    /// <summary>
    /// Plan de cobro de varios documentos marcados en una sola operación. Cada importe marcado se
    /// normaliza a centavos; se descarta si no tiene importe o si excede el saldo de su documento,
    /// las facturas con venta se apartan para atenderse por complemento de pago y el resto se abona.
    /// </summary>
    public static class CobroMultiDocumentoPlan
    {
        /// <summary>Documento marcado en la tabla, en el orden en que llega de la pantalla.</summary>
        public sealed class DocumentoCobro
        {
            /// <summary>Nulo cuando no resolvió a una venta.</summary>
            public int? IdVenta { get; set; }

            /// <summary>Folio sin prefijo, tal como lo muestra y lo captura el operador.</summary>
            public string Folio { get; set; } = "";

            /// <summary>Saldo del documento: es el techo de cada aplicación.</summary>
            public decimal Saldo { get; set; }

            /// <summary>
            /// El documento está facturado: su abono se atiende por complemento de pago.
            /// </summary>
            public bool Facturado { get; set; }

            public bool Marcado { get; set; }
            public decimal Importe { get; set; }
        }

        /// <summary>Aplicación planeada, en el orden en que se registrará.</summary>
        public sealed class AbonoPlaneado
        {
            /// <summary>Nulo cuando el documento no resolvió a una venta.</summary>
            public int? IdVenta { get; set; }
            public string Folio { get; set; } = "";
            public decimal Importe { get; set; }
        }

        /// <summary>Factura cuyo abono debe atenderse como complemento de pago y no como abono suelto.</summary>
        public sealed class FacturaPendiente
        {
            public int IdVenta { get; set; }
            public string Folio { get; set; } = "";
            public decimal Importe { get; set; }
        }

        /// <summary>Marcado que el plan no pudo abonar, y por qué. El operador lo ve antes de confirmar.</summary>
        public sealed class Descarte
        {
            public string Folio { get; set; } = "";
            public decimal Importe { get; set; }
            public string Motivo { get; set; } = "";
        }

        public sealed class Resultado
        {
            /// <summary>Falso cuando el lote no puede ni empezar; <see cref="Motivo"/> dice por qué.</summary>
            public bool Procede { get; set; }

            public string Motivo { get; set; } = "";

            /// <summary>Lo que va al cajón, en orden.</summary>
            public List<AbonoPlaneado> Abonos { get; } = new List<AbonoPlaneado>();

            /// <summary>Facturas que se atienden vía complemento de pago.</summary>
            public List<FacturaPendiente> ParaComplemento { get; } = new List<FacturaPendiente>();

            /// <summary>Marcados que se dejan fuera y el motivo.</summary>
            public List<Descarte> Descartes { get; } = new List<Descarte>();

            /// <summary>Lo que se cobra en total, sea por abono o por complemento.</summary>
            public decimal TotalCobrado => Abonos.Sum(a => a.Importe) + ParaComplemento.Sum(f => f.Importe);

            /// <summary>Lo que va al cajón (sin la parte que se atiende por complemento).</summary>
            public decimal TotalAlCajon => Abonos.Sum(a => a.Importe);

            /// <summary>Lo que se atiende por complemento.</summary>
            public decimal TotalAlComplemento => ParaComplemento.Sum(f => f.Importe);

            public string FoliosAbonados => string.Join(", ", Abonos.Select(a => a.Folio).Where(f => f.Length > 0));
        }

        /// <param name="documentos">Todo lo que hay en la tabla; solo se usan los marcados con importe.</param>
        public static Resultado Planear(IEnumerable<DocumentoCobro> documentos)
        {
            var r = new Resultado();
            // Despite the name, this list still holds unmarked documents. Only null entries are
            // dropped here, and the Marcado check happens in the loop. The screen order is
            // preserved.
            var marcados = (documentos ?? Enumerable.Empty<DocumentoCobro>()).Where(d => d != null).ToList();

            foreach (DocumentoCobro d in marcados)
            {
                // Unmarked rows are skipped silently and never appear in Descartes.
                if (!d.Marcado) continue;

                // El importe se NORMALIZA a centavos en la entrada, no al final: así un 0.001
                // marcado no pasa el filtro para salir abonado como 0.00.
                string folio = (d.Folio ?? "").Trim();
                // Rounding is away from zero, so 0.005 becomes 0.01 and is kept, while 0.004
                // becomes 0.00 and is discarded below.
                decimal importe = Redondear(d.Importe);
                // Zero and negative amounts are both treated as "no amount".
                if (importe <= 0m)
                {
                    r.Descartes.Add(new Descarte {
                        Folio = folio, Importe = 0m,
                        Motivo = "Está marcado pero sin importe. Escriba cuánto se le aplica o quite la marca.",
                    });
                    continue;
                }

                // The saldo is rounded the same way, so an amount equal to the saldo to the cent
                // passes. For example, 100.00 against a saldo of 99.995 passes because 99.995
                // rounds to 100.00. Only the rounded comparison decides; the message shows the
                // unrounded saldo.
                if (importe > Redondear(d.Saldo))
                {
                    r.Descartes.Add(new Descarte {
                        Folio = folio, Importe = importe,
                        Motivo = "Se le aplican " + importe.ToString("N2", CultureInfo.CurrentCulture)
                            + " y solo debe " + d.Saldo.ToString("N2", CultureInfo.CurrentCulture)
                            + ".",
                    });
                    continue;
                }

                // An invoice without a positive IdVenta cannot be sent to complement, so it falls
                // through and is credited as a plain abono.
                if (d.Facturado && d.IdVenta.HasValue && d.IdVenta.Value > 0)
                {
                    // Las facturas se apartan para complemento de pago, para que el resto entre a caja.
                    r.ParaComplemento.Add(new FacturaPendiente
                    {
                        IdVenta = d.IdVenta.Value, Folio = folio, Importe = importe
                    });
                    continue;
                }

                r.Abonos.Add(new AbonoPlaneado { IdVenta = d.IdVenta, Folio = folio, Importe = importe });
            }

            // Descartes alone never make the batch proceed. At least one abono or one complement
            // entry is required.
            if (r.Abonos.Count == 0 && r.ParaComplemento.Count == 0)
            {
                // The message distinguishes "everything marked was rejected" from "nothing usable
                // was marked".
                r.Motivo = r.Descartes.Count > 0
                    ? "Ningún documento quedó en condiciones de cobrarse. Revise los importes marcados."
                    : "Marque al menos un documento y escriba cuánto se le aplica.";
                return r;
            }

            r.Procede = true;
            return r;
        }

        private static decimal Redondear(decimal v)
            => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    }
}
