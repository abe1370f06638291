/*
 * Builds the printable receipt for a cash-register movement. The constructor declares the report's
 * parameters with their defaults, then lays out one detail band between a top and bottom margin
 * band. The layout is placed top to bottom with a running vertical offset `y`, and each block
 * advances it by fixed amounts that change when `EsAngosto` is true. `ParDoble` places two
 * label/value pairs and returns the next free offset. The final offset becomes the band height and
 * is passed to `AjustarAlturaDeRollo`.
 */
using DevExpress.XtraReports.UI;

namespace IxriZo.Impresion
{
    /// <summary>
    /// Recibo del movimiento de caja (fondo de caja, reposición, retiro de efectivo, etc.).
    /// </summary>
    public sealed class MovimientoCajaReport : DocumentoEditableReport
    {
        /// <summary>
        /// Passes a null format to the main constructor, so both constructors build the same
        /// parameters and layout.
        /// </summary>
        public MovimientoCajaReport() : this(null) { }

        public MovimientoCajaReport(FormatoImpresion formato)
            : base(formato)
        {
            DisplayName = "MovimientoCaja";
            // Parameters are declared before the layout, whose expressions refer to them by name.
            CrearParametros();
            CrearMaqueta();
        }

        private void CrearParametros()
        {
            Param("TituloDocumento", typeof(string), "MOVIMIENTO DE CAJA");
            Param("IdMovimiento", typeof(string), "");
            Param("TipoMovimiento", typeof(string), "");
            Param("Fecha", typeof(string), "");
            Param("Tienda", typeof(string), "");
            Param("Caja", typeof(string), "");
            Param("Usuario", typeof(string), "");
            // Numeric parameters are decimals defaulting to 0m, so the `{0:N2}` expressions below
            // show a zero amount with two decimals when no value is supplied.
            Param("Monto", typeof(decimal), 0m);
            Param("MontoLetra", typeof(string), "");
            Param("Motivo", typeof(string), "");
            Param("SaldoAnterior", typeof(decimal), 0m);
            Param("SaldoFinal", typeof(decimal), 0m);
            Param("TotalRetirosDia", typeof(decimal), 0m);
            Param("TotalIncrementosDia", typeof(decimal), 0m);
            Param("SaldoEsperado", typeof(decimal), 0m);
            Param("Solicita", typeof(string), "");
            Param("Autoriza", typeof(string), "");
        }

        private void CrearMaqueta()
        {
            // The height of 100 is only a starting value; it is replaced by the accumulated `y`
            // once every control has been placed.
            DetailBand cuerpo = new DetailBand { HeightF = 100 };
            Bands.AddRange(new Band[]
            {
                new TopMarginBand { HeightF = Papel.EsTermico ? 8f : 40f },
                cuerpo,
                new BottomMarginBand { HeightF = Papel.EsTermico ? 8f : 40f }
            });

            float y = 0;
            cuerpo.Controls.Add(Texto("[Parameters.EmpresaRazonSocial]", 0, y, Util, 11, true, false, true, 20));
            y += 22;
            cuerpo.Controls.Add(Texto("[Parameters.EmpresaDireccion]", 0, y, Util, 8.5f, false, false,
                true, EsAngosto ? 34 : 20));
            // The address box is 34 high on the narrow layout and 20 otherwise, so `y` advances 40
            // or 24, leaving a gap of 6 or 4 below it.
            y += EsAngosto ? 40 : 24;

            cuerpo.Controls.Add(Titulo("[Parameters.TituloDocumento]", y, 0));
            y += EsAngosto ? 28 : 34;
            cuerpo.Controls.Add(Linea(y));
            y += 12;

            y = ParDoble(cuerpo, "Folio:", "[Parameters.IdMovimiento]", "Fecha:", "[Parameters.Fecha]", y);
            y = ParDoble(cuerpo, "Tienda:", "[Parameters.Tienda]", "Caja:", "[Parameters.Caja]", y);
            y = ParDoble(cuerpo, "Cajero:", "[Parameters.Usuario]", "Tipo:", "[Parameters.TipoMovimiento]", y);
            y += 8;
            cuerpo.Controls.Add(Linea(y));
            y += 12;

            // Monto destacado (grande), con monto en letra
            float wRot = EsAngosto ? Util * 0.35f : 110f;
            cuerpo.Controls.Add(Fijo("Importe:", 0, y, wRot, 12, true, false));
            cuerpo.Controls.Add(Texto("FormatString('{0:N2}', [Parameters.Monto])", wRot, y, Util - wRot, 
                EsAngosto ? 12f : 16f, true, EsAngosto, false, 20));
            y += EsAngosto ? 26 : 32;
            cuerpo.Controls.Add(Texto("[Parameters.MontoLetra]", 0, y, Util, 9f, 
                false, false, true, EsAngosto ? 46 : 34));
            y += EsAngosto ? 52 : 40;

            cuerpo.Controls.Add(Fijo("Motivo:", 0, y, wRot, 9f, true, false));
            // On the narrow layout the reason value moves to its own row, 20 below its label, and
            // spans the full width from x 0. Otherwise it sits beside the label, after `wRot`.
            if (EsAngosto)
                y += 20;
            cuerpo.Controls.Add(Texto("[Parameters.Motivo]", EsAngosto ? 0 : wRot, y,
                EsAngosto ? Util : Util - wRot, 9f, false, false, true, EsAngosto ? 60 : 46));
            y += EsAngosto ? 66 : 54;
            cuerpo.Controls.Add(Linea(y));
            y += 12;

            // Efecto en caja
            cuerpo.Controls.Add(Fijo("EFECTO EN LA CAJA", 0, y, Util, 9f, true, false));
            y += 22;
            y = ParDoble(cuerpo, "Saldo anterior:", "FormatString('{0:N2}', [Parameters.SaldoAnterior])",
                "Saldo final:", "FormatString('{0:N2}', [Parameters.SaldoFinal])", y, true);
            y = ParDoble(cuerpo, "Retiros del día:", "FormatString('{0:N2}', [Parameters.TotalRetirosDia])",
                "Incrementos día:", "FormatString('{0:N2}', [Parameters.TotalIncrementosDia])", y, true);
            // The expected-cash pair is placed directly rather than through `ParDoble`, so `y` is
            // advanced by hand afterwards: 46 on the narrow layout, 50 otherwise.
            cuerpo.Controls.AddRange(Par("Efectivo esperado:",
                "FormatString('{0:N2}', [Parameters.SaldoEsperado])", 0, y,
                EsAngosto ? Util : 0, true, true));
            y += EsAngosto ? 46 : 50;

            // Firmas: solicita / autoriza.
            if (EsAngosto)
            {
                // On the narrow layout the signature blocks are stacked, each 85% of `Util` wide
                // and centred. For example, with `Util` 200 each block is 170 wide starting at x
                // 15.
                float anchoF = Util * 0.85f;
                float xF = (Util - anchoF) / 2f;
                cuerpo.Controls.AddRange(Firma("Solicita", xF, y, anchoF));
                y += 26;
                cuerpo.Controls.Add(Texto("[Parameters.Solicita]", xF, y, anchoF, 8.5f, false, false, false, 20));
                y += 34;
                cuerpo.Controls.AddRange(Firma("Autoriza", xF, y, anchoF));
                y += 26;
                cuerpo.Controls.Add(Texto("[Parameters.Autoriza]", xF, y, anchoF, 8.5f, false, false, false, 20));
                y += 28;
            }
            else
            {
                // On the wide layout the two signature blocks are 40% wide at 4% and 56% of
                // `Util`. This leaves 4% at each edge and a 12% gap between them.
                float anchoF = Util * 0.4f;
                cuerpo.Controls.AddRange(Firma("Solicita", Util * 0.04f, y, anchoF));
                cuerpo.Controls.AddRange(Firma("Autoriza", Util * 0.56f, y, anchoF));
                y += 26;
                cuerpo.Controls.Add(Texto("[Parameters.Solicita]", Util * 0.04f, y, anchoF, 8.5f, false, false, false, 20));
                cuerpo.Controls.Add(Texto("[Parameters.Autoriza]", Util * 0.56f, y, anchoF, 8.5f, false, false, false, 20));
                y += 30;
            }

            // The footer's own height is added, plus 8, so the band fully contains it.
            XRLabel pie = PieSistema(y);
            cuerpo.Controls.Add(pie);
            y += pie.HeightF + 8;

            // The band height is the total offset, so the band ends right after the footer.
            cuerpo.HeightF = y;
            AjustarAlturaDeRollo(y);
        }

        /// <summary>Coloca dos pares (etiqueta/valor) en la misma línea (en térmico, en dos renglones).</summary>
        private float ParDoble(DetailBand destino, string cap1, string exp1,
            string cap2, string exp2, float y, bool derecha = false)
        {
            // The first pair always starts at x 0.
            destino.Controls.AddRange(Par(cap1, exp1, 0, y, 0, false, derecha));
            // Narrow layout puts the second pair on the next row, so the method returns `y + 44`
            // in total. For example, with `y` 100 it returns 144.
            if (EsAngosto)
            {
                y += 22;
                destino.Controls.AddRange(Par(cap2, exp2, 0, y, 0, false, derecha));
                return y + 22;
            }
            // Otherwise the second pair shares the row at `Col2` and the offset grows by 24. For
            // example, with `y` 100 it returns 124.
            destino.Controls.AddRange(Par(cap2, exp2, Col2, y, 0, false, derecha));
            return y + 24;
        }
    }
}
