/*
 * Decides whether selling an article needs a capture panel, gets its quantity from a preset
 * weight, the scale dialog or the panel, and checks the price before the sale goes on.
 * ObtenerCantidadFinal and AceptarDesdeFranja both reset the shared static "Capturado" properties
 * first, then send the input through AceptarCaptura. AceptarCaptura runs the price-change
 * permission, the minimum price, the maximum price and the margin checks in that order. Callers
 * set Owner and the Func hooks beforehand, and read the captured price, discount, taxes and unit
 * factor from the static properties after each call, since the next call overwrites them.
 */
using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo;
using IxriZo.Core.Ventas;
using IxriZo.Inventario;
using IxriZo.Security;

namespace IxriZo.Ventas
{
    public static class VentaCantidadHelper
    {
        /// <summary>
        /// Parent window for every dialog and message box here; it is also cast with "as Form" for
        /// RoleGuard, so an owner that is not a Form reaches RoleGuard as null.
        /// </summary>
        public static IWin32Window Owner { get; set; }
        /// <summary>
        /// Not invoked here; it is only handed to CapturarPesoFrm when an article has no preset
        /// weight.
        /// </summary>
        public static Func<decimal?> LeerPesoBascula { get; set; }
        /// <summary>
        /// These configuration hooks may be null, and because each is read as "?.Invoke() == true",
        /// a null hook counts as false.
        /// </summary>
        public static Func<bool>? DebeSolicitarCantidadManual { get; set; }
        public static Func<bool>? DebeSolicitarPrecioManual { get; set; }
        public static Func<bool>? PrecioLibreHabilitado { get; set; }
        public static Func<bool>? CambioDePrecioPidePermiso { get; set; }
        public static Func<bool>? DescuentoIndividualHabilitado { get; set; }
        public static Func<bool>? SolicitarIvaHabilitado { get; set; }
        public static Func<bool>? SolicitarIepsHabilitado { get; set; }

        /// <summary>
        /// Results of the last capture, reset at the start of every capture and written only when
        /// AceptarCaptura gets past all its checks.
        /// </summary>
        public static decimal PrecioUnitarioCapturado { get; private set; }
        public static bool PrecioFueCapturadoManualmente { get; private set; }
        public static decimal DescuentoPctCapturado { get; private set; }
        public static decimal CantidadAuxiliarCapturada { get; private set; }
        public static bool UnidadEntradaCapturada { get; private set; }

        /// <summary>
        /// Flags for which inputs the capture panel shows, computed per article by CamposDe.
        /// </summary>
        public readonly record struct CamposCaptura(
            bool PideCantidad, bool MostrarPrecio, bool PrecioEditable,
            bool Descuento, bool Iva, bool Ieps, bool Auxiliar, bool Tara);

        /// <summary>
        /// Example: manual price is on, free price is off, and the article is not a correction;
        /// MostrarPrecio is true but PrecioEditable is false, so the price is shown read-only. A
        /// correction article forces quantity, price display and price editing on.
        /// </summary>
        public static CamposCaptura CamposDe(Articulo articulo)
        {
            bool precioManual = DebeSolicitarPrecioManual?.Invoke() == true;
            bool precioLibre = (PrecioLibreHabilitado?.Invoke() == true) || articulo.PrecioSiempreLibre;

            return new CamposCaptura(
                PideCantidad: articulo.EsCorreccion || DebeSolicitarCantidadManual?.Invoke() == true,
                MostrarPrecio: articulo.EsCorreccion || precioManual || precioLibre,
                PrecioEditable: articulo.EsCorreccion || precioLibre,
                Descuento: DescuentoIndividualHabilitado?.Invoke() == true,
                Iva: SolicitarIvaHabilitado?.Invoke() == true,
                Ieps: SolicitarIepsHabilitado?.Invoke() == true,
                Auxiliar: articulo.ManejaUnidadAuxiliar,
                Tara: articulo.ManejaTara);
        }

        /// <summary>
        /// Null-safe entry point that computes the fields and defers to the private overload.
        /// </summary>
        public static bool AbririaVentana(Articulo articulo)
        {
            if (articulo == null)
            {
                return false;
            }
            return AbririaVentana(articulo, CamposDe(articulo));
        }

        /// <summary>
        /// La ventana se abre cuando hay algún campo que capturar y se salta
        /// cuando el artículo la marca como omisible.
        /// </summary>
        private static bool AbririaVentana(Articulo articulo, CamposCaptura c)
        {
            // EsPesable is not in this list, so a weighed article with no other field gets its
            // weight and no panel.
            bool hayCamposDeCaptura = c.PideCantidad || c.MostrarPrecio || c.Descuento
                                      || c.Auxiliar || c.Tara || c.Iva || c.Ieps;
            // An article that is always free-priced always has MostrarPrecio true, so omitir is
            // false and OmitirSolicitudCantidad cannot skip its panel. For any other article, the
            // flag skips the panel outright.
            bool omitir = articulo.OmitirSolicitudCantidad
                && (!articulo.PrecioSiempreLibre || !c.MostrarPrecio);
            return !omitir && hayCamposDeCaptura;
        }

        /// <summary>
        /// True cuando el artículo solo habría mostrado el campo de cantidad.
        /// Con cualquier otro campo activo mostraría un panel, así que no aplica.
        /// </summary>
        public static bool SoloPediriaCantidad(Articulo articulo)
        {
            if (articulo == null)
            {
                return false;
            }
            var c = CamposDe(articulo);
            // Unlike AbririaVentana, EsPesable counts here as another field, so a weighed article
            // never reports "quantity only".
            bool hayOtrosCampos = c.MostrarPrecio || c.Descuento || c.Auxiliar
                                  || c.Tara || articulo.EsPesable || c.Iva || c.Ieps;
            return c.PideCantidad && !hayOtrosCampos;
        }

        /// <summary>Se reinician antes de cada captura para que un artículo anterior no herede precio manual ni descuento.</summary>
        private static void ReiniciarCapturados()
        {
            PrecioUnitarioCapturado = 0m;
            PrecioFueCapturadoManualmente = false;
            DescuentoPctCapturado = 0m;
            CantidadAuxiliarCapturada = 0m;
            // -1 is the same value as the property initializers at the end of the class.
            IvaPctCapturado = -1m;
            IepsPctCapturado = -1m;
            UnidadEntradaCapturada = false;
            FactorUnidadCapturado = 1m;
        }

        /// <summary>
        /// A preset weight above zero is used without showing a dialog. Otherwise a cancelled scale
        /// dialog yields 0, which callers treat as a cancelled sale.
        /// </summary>
        public static decimal ObtenerPeso(Articulo articulo)
        {
            if (articulo.PesoPreestablecido.HasValue && articulo.PesoPreestablecido.Value > 0m)
            {
                return articulo.PesoPreestablecido.Value;
            }

            using var dlg = new CapturarPesoFrm(LeerPesoBascula);
            return dlg.ShowDialog(Owner) == DialogResult.OK ? dlg.Peso : 0m;
        }

        /// <summary>
        /// Obtiene el peso si el artículo es pesable y, si corresponde, abre el
        /// panel de captura. La tara se le resta a la cantidad.
        /// </summary>
        public static decimal ObtenerCantidadFinal(Articulo articulo)
        {
            if (articulo == null)
            {
                return 0m;
            }
            // The reset runs before any early return, so a cancelled or skipped capture leaves
            // price 0, discount 0 and factor 1 rather than the previous article's values.
            ReiniciarCapturados();

            // A base quantity of zero or less falls back to 1.
            decimal cantidad = articulo.CantidadBase > 0m ? articulo.CantidadBase : 1m;
            var campos = CamposDe(articulo);

            if (articulo.EsPesable)
            {
                // The weight replaces the base quantity instead of multiplying it.
                cantidad = ObtenerPeso(articulo);
                if (cantidad <= 0m)
                {
                    return 0m;
                }
            }

            // No panel: the quantity goes out unchecked by AceptarCaptura, and the captured price
            // stays at 0 with PrecioFueCapturadoManualmente false.
            if (!AbririaVentana(articulo, campos))
            {
                return cantidad > 0m ? cantidad : 0m;
            }

            string etiqueta = articulo.Descripcion;

            // The quantity is read-only for weighed articles, so the weight read in ObtenerPeso
            // reaches AceptarCaptura unchanged unless a tare is entered.
            using var dlg = new FrmCantidadPrevia(
                cantidad,
                cantidadEditable: !articulo.EsPesable,
                mostrarAuxiliar: campos.Auxiliar, unidadAuxiliar: articulo.UnidadAuxiliar,
                mostrarTara: campos.Tara, taraDefault: articulo.TaraDefault,
                precioActual: articulo.PrecioSugerido,
                mostrarPrecio: campos.MostrarPrecio, precioEditable: campos.PrecioEditable,
                mostrarIva: campos.Iva, ivaActual: articulo.IvaSugerido,
                mostrarIeps: campos.Ieps, iepsActual: articulo.IepsSugerido,
                mostrarDescuento: campos.Descuento,
                articulo: etiqueta, precioPorCantidad: articulo.PrecioPorCantidad,
                factorEntrada: articulo.FactorUnidadEntrada,
                unidadSalida: articulo.UnidadSalidaNombre,
                unidadEntrada: articulo.UnidadEntradaEtiqueta,
                unitarioEsCosto: articulo.UnitarioEsCosto);
            // Closing the panel any way other than OK cancels the sale with 0.
            if (dlg.ShowDialog(Owner) != DialogResult.OK)
            {
                return 0m;
            }
            // PrecioEditable is passed as the precioLibre argument that the minimum-price rule
            // receives.
            return AceptarCaptura(articulo, campos.PrecioEditable,
                                  dlg.Cantidad, dlg.Tara, dlg.CantidadAuxiliar,
                                  dlg.PrecioUnitario, dlg.PrecioFueEditado,
                                  dlg.DescuentoPct, dlg.IvaPct, dlg.IepsPct,
                                  dlg.EsUnidadEntrada, dlg.FactorUnidad);
        }

        /// <summary>
        /// Acepta una captura hecha fuera de FrmCantidadPrevia con las mismas
        /// validaciones. Devuelve la cantidad; 0 si la venta debe quedar
        /// cancelada —incluida la negativa a la autorización de cambio de precio—.
        /// </summary>
        public static decimal AceptarDesdeFranja(Articulo articulo, decimal cantidad,
            decimal precio, bool precioEditado, decimal descuentoPct, decimal ivaPct, decimal iepsPct)
        {
            // Same null guard and reset as ObtenerCantidadFinal.
            if (articulo == null)
            {
                return 0m;
            }
            ReiniciarCapturados();
            // This path has no tare, auxiliary quantity or entry unit, so it passes 0, 0, false
            // and factor 1.
            return AceptarCaptura(articulo, CamposDe(articulo).PrecioEditable,
                                  cantidad, 0m, 0m, precio, precioEditado,
                                  descuentoPct, ivaPct, iepsPct, false, 1m);
        }

        /// <summary>Validaciones y lectura de lo que acaba de capturarse, igual para los dos caminos.</summary>
        private static decimal AceptarCaptura(Articulo articulo, bool precioLibre, decimal cantidad,
            decimal tara, decimal auxiliar, decimal precioUnitario, bool precioFueEditado,
            decimal descuentoPct, decimal ivaPct, decimal iepsPct,
            bool esUnidadEntrada, decimal factorUnidad)
        {
            // Si la captura edita el precio de un artículo sin precio libre,
            // es un cambio de precio y lleva su autorización.
            if (precioFueEditado && !articulo.PrecioSiempreLibre
                && CambioDePrecioPidePermiso?.Invoke() == true
                && !RoleGuard.RequirePermission(Owner as Form, "FUNC_VENTA_CAMBIO_PRECIO",
                    $"Cambiar el precio de {articulo.Descripcion} de {articulo.PrecioSugerido:C2} a {precioUnitario:C2}"))
            {
                // Each failed check returns 0 before any property is written, so the values from
                // ReiniciarCapturados remain.
                return 0m;
            }
            // The minimum-price rule sees the price as captured, before any maximum-price clipping
            // below.
            if (PrecioMinimoRegla.RequiereAutorizacion(precioUnitario, precioLibre,
                    articulo.ManejaPrecioMinimo, articulo.PrecioMinimo)
                && !RoleGuard.RequirePermission(Owner as Form,
                    "FUNC_VENTA_PRECIO_BAJO_MINIMO",
                    PrecioMinimoRegla.Motivo(articulo.Descripcion, precioUnitario, articulo.PrecioMinimo)))
            {
                return 0m;
            }
            // A copy passed by ref, so a clip to the maximum becomes the stored price and is also
            // the price the margin check evaluates.
            decimal precioNeto = precioUnitario;
            if (!AplicarPrecioMaximo(articulo, ref precioNeto))
            {
                return 0m;
            }
            if (!AvisarSiNoDejaUtilidad(articulo, precioNeto))
            {
                return 0m;
            }

            // Example: a weight of 2.5 with a tare of 0.3 gives 2.2. A tare equal to or above the
            // quantity returns 0, yet the properties below are still written.
            cantidad -= tara;
            CantidadAuxiliarCapturada = auxiliar;
            PrecioUnitarioCapturado = precioNeto;
            PrecioFueCapturadoManualmente = precioFueEditado;
            DescuentoPctCapturado = descuentoPct;
            IvaPctCapturado = ivaPct;
            IepsPctCapturado = iepsPct;
            UnidadEntradaCapturada = esUnidadEntrada;
            // The factor is kept only when the entry unit was chosen; otherwise it stays 1.
            FactorUnidadCapturado = esUnidadEntrada ? factorUnidad : 1m;
            return cantidad > 0m ? cantidad : 0m;
        }

        /// <summary>
        /// Revisa el precio neto contra el precio máximo al público del artículo
        /// según el modo configurado; puede recortarlo al tope.
        /// </summary>
        private static bool AplicarPrecioMaximo(Articulo articulo, ref decimal precioNeto)
        {
            // The check is skipped when the mode is off or the article has no positive maximum.
            ModoPrecioMaximo modo = PrecioMaximoConfig.Modo;
            if (modo == ModoPrecioMaximo.Apagado || articulo.PrecioMaximo <= 0m)
            {
                return true;
            }
            VeredictoPrecioMaximo v = PrecioMaximoRegla.Revisar(precioNeto, articulo.PrecioMaximo, modo);
            if (!v.Excede)
            {
                return true;
            }
            // Sin recorte disponible se pregunta y nada más;
            // con recorte, el cajero puede continuar al tope o cancelar.
            if (!v.Recortado)
            {
                // The default button is No (Button2), so pressing Enter does not accept a price
                // above the maximum.
                return XtraMessageBox.Show(Owner, v.Motivo + Environment.NewLine
                        + Environment.NewLine + "¿Vender así?",
                        "Precio máximo al público", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2) == DialogResult.Yes;
            }
            // Cancel stops the sale; OK goes on with the clipped price.
            if (XtraMessageBox.Show(Owner, v.Motivo + Environment.NewLine
                    + Environment.NewLine + "¿Continuar?",
                    "Precio máximo al público", MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Information) != DialogResult.OK)
            {
                return false;
            }
            // The price is lowered to the value returned by the rule's verdict.
            precioNeto = v.PrecioNeto;
            return true;
        }

        /// <summary>
        /// Aviso de utilidad baja: solo cuando hay margen mínimo configurado y el
        /// artículo puede desglosar la base del precio NETO final. Si el veredicto
        /// es reprobado, pide autorización (FUNC_VENTA_PRECIO_BAJO_MINIMO).
        /// </summary>
        private static bool AvisarSiNoDejaUtilidad(Articulo articulo, decimal precioNeto)
        {
            // The check is skipped when no minimum margin is configured or the article cannot
            // derive a base price from the net price.
            decimal margenPct = MargenMinimoConfig.MargenMinimoPct;
            if (margenPct <= 0m || articulo.BaseDesdeNeto == null)
            {
                return true;
            }
            decimal baseFinal;
            // If BaseDesdeNeto throws, no warning is given and the sale continues.
            try { baseFinal = articulo.BaseDesdeNeto(precioNeto); }
            catch { return true; }

            ResultadoMargen r = MargenMinimoRegla.Evaluar(baseFinal, articulo.CostoUnitario,
                margenPct, articulo.Descripcion, CostosVisibles.Permitido(),
                Articulos.MetodoUtilidadConfig.Metodo);
            if (!r.Alerta)
            {
                return true;
            }
            // A BajoCosto verdict needs the same permission as a price below the minimum. Other
            // alerts ask Yes/No with Yes as the default button.
            if (r.Veredicto == VeredictoMargen.BajoCosto)
            {
                return RoleGuard.RequirePermission(Owner as Form,
                    "FUNC_VENTA_PRECIO_BAJO_MINIMO", r.Motivo);
            }
            return XtraMessageBox.Show(Owner, r.Motivo + Environment.NewLine
                    + Environment.NewLine + "¿Vender así?",
                    "Utilidad por debajo del mínimo", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) == DialogResult.Yes;
        }

        /// <summary>
        /// -1 is the starting value and the reset value of both tax percentages; AceptarCaptura
        /// overwrites them with whatever the capture supplied.
        /// </summary>
        public static decimal IvaPctCapturado { get; private set; } = -1m;
        public static decimal IepsPctCapturado { get; private set; } = -1m;

        /// <summary>Factor del contenido de la unidad de entrada (1 si no se ingresó por ella).</summary>
        public static decimal FactorUnidadCapturado { get; private set; } = 1m;
    }
}
