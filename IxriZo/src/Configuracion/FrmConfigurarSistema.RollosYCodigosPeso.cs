/*
 * Builds two tabs of the system settings form and loads and compares several global settings. Both
 * tab builders get their host layout from CrearLayoutTab, add captioned groups to its root in
 * display order, and store each editor in a form field, so those fields exist only after the
 * builder has run. The load methods read each setting into a snapshot field plus a "read" flag,
 * and then fill controls that must already exist. The comparison methods check the controls
 * against those snapshots. They return null or an empty list when nothing changed or the read
 * failed, so an unread setting never turns into a saved default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraLayout;
using DevExpress.XtraTab;
using IxriZo.Contabilidad;
using IxriZo.Core;
using IxriZo.Core.Compras;
using IxriZo.Core.Contabilidad;
using IxriZo.Ventas;
namespace IxriZo.Configuracion
{
    public partial class FrmConfigurarSistema : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Builds the roll and generic-transfer tab. The four groups appear top to bottom in the
        /// order they are added to root, and the long explanation stays last. The editors go into
        /// form fields that are the only link to them after this method returns.
        /// </summary>
        private DevExpress.XtraTab.XtraTabPage CrearTabRollos()
        {
            var tab = new DevExpress.XtraTab.XtraTabPage { Text = "Rollos / Telas" };
            var layout = CrearLayoutTab(tab, out var root);

            var grpGeneral = new DevExpress.XtraLayout.LayoutControlGroup { Text = "General" };
            var grpCorte = new DevExpress.XtraLayout.LayoutControlGroup { Text = "Cómo se corta" };
            var grpGenericos = new DevExpress.XtraLayout.LayoutControlGroup { Text = "Traspaso como artículo GENÉRICO" };
            var grpExplica = new DevExpress.XtraLayout.LayoutControlGroup { Text = "Cómo funciona" };
            root.Add(grpGeneral);
            root.Add(grpCorte);
            root.Add(grpGenericos);
            root.Add(grpExplica);

            _chkRolloActivo = new DevExpress.XtraEditors.CheckEdit
            {
                Text = "Activar control por ROLLO  (cada pieza lleva su propio saldo: cuánto queda de CADA rollo)",
            };
            // Both metre thresholds accept decimals from 0 to 9999 and display with the "n2" mask.
            // Their captions make 0 mean "don't mark" or "don't warn", so 0 must stay inside the
            // allowed range.
            _spnRolloUmbralRetazo = new DevExpress.XtraEditors.SpinEdit();
            _spnRolloUmbralRetazo.Properties.IsFloatValue = true;
            _spnRolloUmbralRetazo.Properties.MinValue = 0m;
            _spnRolloUmbralRetazo.Properties.MaxValue = 9999m;
            _spnRolloUmbralRetazo.Properties.Mask.EditMask = "n2";
            _spnRolloRemanenteUtil = new DevExpress.XtraEditors.SpinEdit();
            _spnRolloRemanenteUtil.Properties.IsFloatValue = true;
            _spnRolloRemanenteUtil.Properties.MinValue = 0m;
            _spnRolloRemanenteUtil.Properties.MaxValue = 9999m;
            _spnRolloRemanenteUtil.Properties.Mask.EditMask = "n2";
            _chkRolloExigeTono = new DevExpress.XtraEditors.CheckEdit
            {
                Text = "Todo el corte debe salir del MISMO tono / tina  (dos tandas de tintura no se mezclan en una prenda)",
            };
            _chkRolloMulti = new DevExpress.XtraEditors.CheckEdit
            {
                Text = "Permitir repartir un corte entre varios rollos cuando ninguno alcanza  (un renglón por rollo)",
            };
            // Whole numbers only, from 0 to 50. The caption treats 0 as "use the default of 10",
            // so the editor itself never shows that 10.
            _spnRolloMaxCortes = new DevExpress.XtraEditors.SpinEdit();
            _spnRolloMaxCortes.Properties.IsFloatValue = false;
            _spnRolloMaxCortes.Properties.MinValue = 0m;
            _spnRolloMaxCortes.Properties.MaxValue = 50m;

            _chkGenericoActivo = new DevExpress.XtraEditors.CheckEdit
            {
                Text = "Permitir traspasar varios artículos como UNO SOLO  (salen Tela 1, 2 y 3 de la bodega; entra \"Tela General\" al destino)",
            };
            _chkGenericoExigeCat = new DevExpress.XtraEditors.CheckEdit
            {
                Text = "Sólo se puede disolver lo que pertenece a la CATEGORÍA ligada  (recomendado: es el candado del módulo)",
            };
            _chkGenericoRecorta = new DevExpress.XtraEditors.CheckEdit
            {
                Text = "Si se escanea más de lo que hay, mandar lo que hay y AVISAR  (apagado: rechaza la pieza)",
            };
            // Whole numbers from 0 to 200, where 0 means no cap according to its caption.
            _spnGenericoMaxRen = new DevExpress.XtraEditors.SpinEdit();
            _spnGenericoMaxRen.Properties.IsFloatValue = false;
            _spnGenericoMaxRen.Properties.MinValue = 0m;
            _spnGenericoMaxRen.Properties.MaxValue = 200m;

            var lblExplica = new DevExpress.XtraEditors.LabelControl
            {
                Text =
                    "Un ROLLO es una pieza física con su propio saldo. El inventario por artículo dice\r\n" +
                    "\"quedan 180 m\" y eso es cierto y no alcanza: están repartidos en cinco rollos, y solo\r\n" +
                    "uno sirve para los 60 m que están pidiendo.\r\n\r\n" +
                    "RETAZO: al bajar de ese metraje el rollo se marca como retazo y el sistema lo ofrece\r\n" +
                    "primero, para agotarlo antes de abrir una pieza nueva. En 0 no se marca ninguno.\r\n\r\n" +
                    "REMANENTE MÍNIMO ÚTIL: por debajo de eso el pedazo ya no se vende. El sistema avisa\r\n" +
                    "ANTES de cortar, para poder ofrecer el rollo completo o cambiar de pieza — enterarse\r\n" +
                    "después es quedarse con la cola en el anaquel para siempre.\r\n\r\n" +
                    "La tela sale CONTINUA: mientras un rollo alcance, de ahí se corta. Repartir es el\r\n" +
                    "último recurso y siempre se avisa, porque es algo que el cliente tiene que aceptar.\r\n\r\n" +
                    "Los valores de aquí son el default de la caja; cada artículo puede traer los suyos\r\n" +
                    "(el umbral de una gabardina no es el de un listón).\r\n\r\n" +
                    "──────────────────────────────────────────────────────────────────────────\r\n\r\n" +
                    "TRASPASO COMO ARTÍCULO GENÉRICO: la bodega controla Tela 1, Tela 2 y Tela 3 por\r\n" +
                    "separado —que es donde importa a quién se le compró y a qué costo— pero al piso se\r\n" +
                    "mandan 139.4 kg de \"Tela General\" y ahí se vende UNA sola cosa. Se escanean las\r\n" +
                    "piezas con su código de báscula, cada una descuenta de SU artículo en la bodega, y\r\n" +
                    "al destino entra el genérico por el total.\r\n\r\n" +
                    "El COSTO entra PONDERADO por lo que de verdad se mandó, nunca del catálogo del\r\n" +
                    "genérico: con el costo del catálogo, la utilidad de todo lo que se venda en ese\r\n" +
                    "almacén saldría mal para siempre y el número se vería perfectamente creíble.\r\n\r\n" +
                    "El sistema recuerda de QUÉ está hecho el genérico en cada almacén. Es lo que permite\r\n" +
                    "regresar mercancía a la bodega repartida entre las telas reales: una vez mezclada,\r\n" +
                    "ni la persona que la movió puede decir cuánto de lo que queda era Tela 1.\r\n\r\n" +
                    "Qué genérico se alimenta de qué categoría se captura en el catálogo de artículos\r\n" +
                    "genéricos; aquí sólo se enciende y se ponen los límites.",
                AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal,
            };
            // With wrapping off and horizontal auto-size, the explicit "\r\n" breaks in the text
            // decide every line. The label widens to the longest line instead of reflowing, which
            // keeps the dashed separator on a single row.
            lblExplica.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;

            // Every editor and the label are registered with the layout control in one batch
            // before being placed into groups. A control left out of this list would not be hosted
            // by this layout.
            layout.Controls.AddRange(new Control[]
            {
                _chkRolloActivo, _spnRolloUmbralRetazo, _spnRolloRemanenteUtil,
                _chkRolloExigeTono, _chkRolloMulti, _spnRolloMaxCortes,
                _chkGenericoActivo, _chkGenericoExigeCat, _chkGenericoRecorta, _spnGenericoMaxRen,
                lblExplica,
            });
            // Check boxes carry their own text, so the layout caption is hidden to avoid a blank
            // caption column beside them.
            grpGeneral.AddItem(string.Empty, _chkRolloActivo).TextVisible = false;
            grpCorte.AddItem("Umbral de RETAZO en metros  (0 = no marcar)", _spnRolloUmbralRetazo);
            grpCorte.AddItem("Remanente mínimo ÚTIL en metros  (0 = no avisar)", _spnRolloRemanenteUtil);
            grpCorte.AddItem(string.Empty, _chkRolloExigeTono).TextVisible = false;
            grpCorte.AddItem(string.Empty, _chkRolloMulti).TextVisible = false;
            grpCorte.AddItem("Máximo de rollos por corte  (0 = usar el default de 10)", _spnRolloMaxCortes);
            grpGenericos.AddItem(string.Empty, _chkGenericoActivo).TextVisible = false;
            grpGenericos.AddItem(string.Empty, _chkGenericoExigeCat).TextVisible = false;
            grpGenericos.AddItem(string.Empty, _chkGenericoRecorta).TextVisible = false;
            grpGenericos.AddItem("Máximo de artículos distintos por traspaso  (0 = sin tope)", _spnGenericoMaxRen);
            // The explanation item gets a custom minimum height of 430 so the layout cannot
            // squeeze the multi-paragraph label. Width is left at 0 so the label's own auto-size
            // sets it.
            var itemExplica = grpExplica.AddItem(string.Empty, lblExplica);
            itemExplica.TextVisible = false;
            itemExplica.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            itemExplica.MinSize = new System.Drawing.Size(0, 430);

            return tab;
        }

        /// <summary>
        /// Gives the highest floor the margin editor may accept under a method. Any method other
        /// than SobreCosto is capped at 1000. SobreCosto takes a markup of 1000 converted by
        /// MargenBase.DesdeMarkup, asserted non-null, and floored to two decimals. Flooring instead
        /// of rounding keeps the cap at or below the converted value, for example 12.3456 becomes
        /// 12.34 and not 12.35.
        /// </summary>
        private static decimal PisoUtilidadMaximo(BaseMargen metodo)
            => metodo != BaseMargen.SobreCosto
                ? 1000m
                : Math.Floor(MargenBase.DesdeMarkup(1000m, metodo)!.Value * 100m) / 100m;

        /// <summary>
        /// Turns a stored markup into the figure shown for a method. A null conversion becomes 0,
        /// the result is rounded to two decimals with midpoints away from zero (12.345 gives
        /// 12.35), and then it is clamped between 0 and this method's cap, so a negative result
        /// shows as 0.
        /// </summary>
        private static decimal PisoEnMetodo(decimal markUp, BaseMargen metodo)
        {
            var margen = Math.Round(MargenBase.DesdeMarkup(markUp, metodo) ?? 0m, 2, MidpointRounding.AwayFromZero);
            return Math.Max(0m, Math.Min(margen, PisoUtilidadMaximo(metodo)));
        }

        /// <summary>
        /// Loads the profit method and its floor together because the floor's cap and displayed
        /// value both depend on the method. _cargandoMetodoUtilidad stays raised for the whole load
        /// and is cleared in finally, so a failing step cannot leave it set.
        /// </summary>
        private void CargarMetodoYPisoUtilidad(BaseMargen? metodo, string pisoTexto)
        {
            _cargandoMetodoUtilidad = true;
            try
            {
                // Two values are kept on purpose: what was stored, which may be null, and the
                // method actually used for limits, where null falls back to SobreVenta.
                var metodoVigente = metodo ?? BaseMargen.SobreVenta;
                _metodoUtilidadCargado = metodo;
                _metodoUtilidadVisto = metodoVigente;
                // Marks the method as read only after the stored and effective values are both
                // recorded.
                _metodoUtilidadLeido = true;
                // Index -1 leaves the radio group with nothing selected when no method was ever
                // saved, instead of showing a default as if it had been chosen. Index 0 is
                // SobreCosto; every other method shows as index 1.
                _rgMetodoUtilidad.SelectedIndex = metodo is null
                    ? -1
                    : (metodo == BaseMargen.SobreCosto ? 0 : 1);
                // The floor is kept as the raw text (null becomes an empty string) and as the
                // markup parsed from it. Only the converted figure goes into the editor.
                _pisoUtilidadTextoCargado = pisoTexto ?? string.Empty;
                _pisoUtilidadMarkUpCargado = DescuentoPoliticaConfig.Porcentaje(pisoTexto);
                // The cap is set before the value so the value assigned next is measured against
                // this method's limit and not a previous one.
                _spnPrecioMargenMinimo.Properties.MaxValue = PisoUtilidadMaximo(metodoVigente);
                _spnPrecioMargenMinimo.Value = PisoEnMetodo(_pisoUtilidadMarkUpCargado, metodoVigente);
                // Refreshes the explanatory note once the controls hold the loaded state, still
                // under the loading flag.
                PintarNotaMetodoUtilidad();
            }
            finally
            {
                _cargandoMetodoUtilidad = false;
            }
        }

        /// <summary>
        /// Loads how loyalty points are accounted for, plus the expected redemption, and lists the
        /// fiscal years that are already fixed. The whole read sits in one try so that any failure
        /// leads to the disabled state in the catch.
        /// </summary>
        private void CargarMetodoPuntos()
        {
            try
            {
                _puntosMetodoCargado = ContabilidadPuntosConfig.Interpretar(_configService.GetGlobal("CONT_PUNTOS_METODO"));
                // 0 = pasivo, 1 = gasto.
                // Un global nunca guardado ES el método default: pasivo.
                var metodo = _puntosMetodoCargado ?? MetodoPuntos.Pasivo;
                // Any method other than Descuento, including the Pasivo default, selects index 0.
                _rgPuntosMetodo.SelectedIndex = metodo == MetodoPuntos.Descuento ? 1 : 0;

                // La lista de los ejercicios ya fijados le dice al usuario, antes de
                // guardar, que cambiar el método o el porcentaje ya NO los va a afectar.
                var anioActual = HorarioSistema.Ahora().Year;
                // Looks at a window from ten years back to one year ahead of the current year as
                // given by HorarioSistema.Ahora.
                var fijados = ContabilidadPuntosConfig.Fijados(anioActual - 10, anioActual + 1);
                // The loaded redemption is kept as a snapshot so CanjeEsperadoElegido can tell an
                // edit from an untouched value.
                _puntosCanjeCargado = ContabilidadPuntosConfig.CanjeVigente();
                _spnPuntosCanjeEsperado.Value = _puntosCanjeCargado;
                var canjes = ContabilidadPuntosConfig.CanjesFijados(anioActual - 10, anioActual + 1)
                    .ToDictionary(c => c.Item1, c => c.Item2);

                // With no fixed years the label explains when fixing happens. Otherwise it joins
                // "year=method" pairs with commas, where a year fixed as Descuento reads "contra
                // gasto" and every other method reads "pasivo".
                _lblPuntosMetodo.Text = fijados.Count == 0
                    ? "Ningún ejercicio tiene el método fijado todavía: se fija al contabilizar los " +
                      "primeros movimientos de puntos de cada año."
                    : "Ejercicios ya fijados (no cambian aunque se elija otro método o porcentaje): " +
                      string.Join(", ", fijados.Select(f =>
                          $"{f.Item1}={(f.Item2 == MetodoPuntos.Descuento ? "contra gasto" : "pasivo")}")) +
                      ". Lo elegido aplica a los ejercicios siguientes.";
                // Set last, so it becomes true only if every read above succeeded.
                _puntosMetodoLeido = true;
            }
            catch (Exception ex)
            {
                // Una lectura fallida NO es "pasivo" ni ningún otro método: es no saberlo.
                // Deshabilitar y decirlo evita el error peor — ofrecer una elección por
                // defecto y guardarla encima de una configuración que no se leyó.
                _puntosMetodoLeido = false;
                // Both the method and the redemption are disabled, because they come from the same
                // failed read.
                _rgPuntosMetodo.Enabled = false;
                _spnPuntosCanjeEsperado.Enabled = false;
                _lblPuntosMetodo.Text =
                    "No se pudo leer el método contable de los puntos: " + ex.Message;
            }
        }

        /// <returns>
        /// El canje que el usuario capturó con poder publicarse, o <c>null</c> si no
        /// cambió nada o no se pudo leer el actual.
        /// </returns>
        private decimal? CanjeEsperadoElegido()
        {
            // Returns null before reading the editor if the settings were never read or the editor
            // was never created.
            if (!_puntosMetodoLeido || _spnPuntosCanjeEsperado == null) return null;

            // Clamps to 1–100, then rounds to two decimals using Math.Round's default to-even
            // midpoint, so 150 gives 100, 0.5 gives 1, and 12.345 gives 12.34.
            var nuevo = Math.Round(
                Math.Clamp(_spnPuntosCanjeEsperado.Value, 1m, 100m), 2);
            // A value equal to the loaded snapshot counts as no change and returns null.
            return nuevo == _puntosCanjeCargado ? (decimal?)null : nuevo;
        }

        /// <returns>
        /// El método que el usuario capturó con poder publicarse, o <c>null</c> si no
        /// cambió nada o no se pudo leer el actual.
        /// </returns>
        private MetodoPuntos? MetodoPuntosElegido()
        {
            // An empty selection (index -1) is treated like an unread setting and publishes
            // nothing.
            if (!_puntosMetodoLeido || _rgPuntosMetodo == null || _rgPuntosMetodo.SelectedIndex < 0)
                return null;

            // Index 1 maps to Descuento; index 0 and any other index map to Pasivo.
            var nuevo = _rgPuntosMetodo.SelectedIndex == 1 ? MetodoPuntos.Descuento : MetodoPuntos.Pasivo;
            // The comparison uses the loaded method with null read as Pasivo. A global that was
            // never saved, with Pasivo still selected, therefore yields null, and choosing
            // Descuento yields Descuento.
            return nuevo == (_puntosMetodoCargado ?? MetodoPuntos.Pasivo) ? (MetodoPuntos?)null : nuevo;
        }

        /// <summary>
        /// Reads one global per shrinkage checkbox. The key for casilla i is its Item2, and
        /// checkbox i must belong to casilla i in the same order.
        /// </summary>
        private void CargarMermasNormales()
        {
            try
            {
                var casillas = MermasNormalesConfig.Casillas;
                // The snapshot array is sized to the casillas. Indexing a checkbox that doesn't
                // exist throws, which sends the load into the catch below.
                _mermasNormalesCargadas = new bool[casillas.Count];
                for (var i = 0; i < casillas.Count; i++)
                {
                    // Un global nunca guardado significa NO normal, que es el default
                    // conservador.
                    _mermasNormalesCargadas[i] = MermasNormalesConfig.Interpretar(
                        _configService.GetGlobal(casillas[i].Item2));
                    _chkMermasNormales[i].Checked = _mermasNormalesCargadas[i];
                }
                // Set only after every casilla has loaded.
                _mermasNormalesLeidas = true;
            }
            catch (Exception ex)
            {
                // Clearing the flag makes MermasNormalesCambiadas return an empty list, and
                // disabling every checkbox keeps the user from editing values that were never
                // read.
                _mermasNormalesLeidas = false;
                foreach (var chk in _chkMermasNormales) chk.Enabled = false;
                _lblMermasNormales.Text =
                    "No se pudo leer qué mermas son normales: " + ex.Message;
            }
        }

        /// <summary>
        /// Lists only the keys whose checkbox differs from the loaded snapshot, each with its new
        /// state. The result is never null and is empty when the read failed or nothing changed.
        /// For example, loaded [false, true] with checked [true, true] gives one entry: casilla 0's
        /// key with true.
        /// </summary>
        private IReadOnlyList<(string Clave, bool Normal)> MermasNormalesCambiadas()
        {
            var cambios = new List<(string Clave, bool Normal)>();
            if (!_mermasNormalesLeidas) return cambios;

            var casillas = MermasNormalesConfig.Casillas;
            // The loop stops at whichever is shorter, the casillas or the checkboxes.
            for (var i = 0; i < casillas.Count && i < _chkMermasNormales.Length; i++)
            {
                if (_chkMermasNormales[i].Checked != _mermasNormalesCargadas[i])
                    cambios.Add((casillas[i].Item2, _chkMermasNormales[i].Checked));
            }
            return cambios;
        }
        /// <summary>
        /// Builds the tab for barcodes that embed weight, pieces, an amount or a roll piece. It
        /// follows the same pattern as the roll tab: groups are added to root in display order and
        /// editors are stored in form fields.
        /// </summary>
        private DevExpress.XtraTab.XtraTabPage CrearTabCodigosConPeso()
        {
            var tab = new DevExpress.XtraTab.XtraTabPage { Text = "Cód. con cantidad" };
            var layout = CrearLayoutTab(tab, out var root);

            var grpGeneral  = new DevExpress.XtraLayout.LayoutControlGroup { Text = "General" };
            var grpPeso     = new DevExpress.XtraLayout.LayoutControlGroup { Text = "Prefijo PESO  (ej. 25 → kg embebido)" };
            var grpPieza    = new DevExpress.XtraLayout.LayoutControlGroup { Text = "Prefijo PIEZAS  (ej. 26 → cantidad embebida)" };
            var grpMonto    = new DevExpress.XtraLayout.LayoutControlGroup { Text = "Prefijo MONTO ($)  (ej. 26 → importe embebido → cantidad = monto/precio)" };
            var grpRollo    = new DevExpress.XtraLayout.LayoutControlGroup { Text = "Etiqueta de ROLLO  (artículo + PIEZA embebidos → solo pregunta cantidad)" };
            var grpFormat   = new DevExpress.XtraLayout.LayoutControlGroup { Text = "Referencia de formato" };
            root.Add(grpGeneral);
            root.Add(grpPeso);
            root.Add(grpPieza);
            root.Add(grpMonto);
            root.Add(grpRollo);
            root.Add(grpFormat);

            // ── controles ────────────────────────────────────────────────────────
            _chkArtLeerCb25 = new DevExpress.XtraEditors.CheckEdit
            {
                Text = "Leer códigos con PESO embebido  (prefijo 25 — ej. 2500001012504 = art. 00001, 1.250 kg)",
            };
            _chkArtLeerCb26 = new DevExpress.XtraEditors.CheckEdit
            {
                Text = "Leer códigos con PIEZAS embebidas  (prefijo 26 — ej. 2600001000014 = art. 00001, 1 pza)",
            };
            _chkCbClaveIncluyePrefijo = new DevExpress.XtraEditors.CheckEdit
            {
                Text = "La clave del artículo INCLUYE el prefijo (ej. 2600399) — el código se lee desde el inicio",
            };
            // Total code length is limited to 8–30 digits and the article key to 1–10 digits, both
            // whole numbers. Nothing here ties the key length to the total.
            _spnCbPesoLongTotal = new DevExpress.XtraEditors.SpinEdit();
            _spnCbPesoLongTotal.Properties.IsFloatValue = false;
            _spnCbPesoLongTotal.Properties.MinValue = 8m;
            _spnCbPesoLongTotal.Properties.MaxValue = 30m;
            _spnCbPesoLongClave = new DevExpress.XtraEditors.SpinEdit();
            _spnCbPesoLongClave.Properties.IsFloatValue = false;
            _spnCbPesoLongClave.Properties.MinValue = 1m;
            _spnCbPesoLongClave.Properties.MaxValue = 10m;
            // Prefixes are free text. The reference label shows several separated by commas, such
            // as 21,22,25.
            _txtCbPesoPrefijos = new DevExpress.XtraEditors.TextEdit();
            // The implied decimals for each embedded field (weight, pieces, amount) are whole
            // numbers from 0 to 6.
            _spnCbPesoDecimales = new DevExpress.XtraEditors.SpinEdit();
            _spnCbPesoDecimales.Properties.IsFloatValue = false;
            _spnCbPesoDecimales.Properties.MinValue = 0m;
            _spnCbPesoDecimales.Properties.MaxValue = 6m;
            _txtCbPiezaPrefijos = new DevExpress.XtraEditors.TextEdit();
            _spnCbPiezaDecimales = new DevExpress.XtraEditors.SpinEdit();
            _spnCbPiezaDecimales.Properties.IsFloatValue = false;
            _spnCbPiezaDecimales.Properties.MinValue = 0m;
            _spnCbPiezaDecimales.Properties.MaxValue = 6m;
            _chkCbMontoHabilitado = new DevExpress.XtraEditors.CheckEdit
            {
                Text = "Habilitar códigos con MONTO ($) embebido (calcula cantidad = monto / precio)",
            };
            _txtCbMontoPrefijos = new DevExpress.XtraEditors.TextEdit();
            _spnCbMontoDecimales = new DevExpress.XtraEditors.SpinEdit();
            _spnCbMontoDecimales.Properties.IsFloatValue = false;
            _spnCbMontoDecimales.Properties.MinValue = 0m;
            _spnCbMontoDecimales.Properties.MaxValue = 6m;
            _chkCbMontoCeroEsPieza = new DevExpress.XtraEditors.CheckEdit
            {
                Text = "Si el importe viene en 0 (ej. 2600089000007) → tomar como 1 pieza",
            };

            _chkCbRolloHabilitado = new DevExpress.XtraEditors.CheckEdit
            {
                Text = "Leer etiquetas de ROLLO (el código trae el artículo y la pieza; solo se pregunta la cantidad)",
            };
            _txtCbRolloPrefC128 = new DevExpress.XtraEditors.TextEdit();
            // The prompt only shows "RLL" in grey while the field is empty. Turning on
            // ShowForEmptyValue makes it appear for an empty string as well as for null, but it
            // puts no value into the field.
            _txtCbRolloPrefC128.Properties.NullValuePrompt = "RLL";
            _txtCbRolloPrefC128.Properties.NullValuePromptShowForEmptyValue = true;
            _txtCbRolloPrefEan = new DevExpress.XtraEditors.TextEdit();
            // Same hint-only behaviour for the EAN-13 prefix, shown as "27".
            _txtCbRolloPrefEan.Properties.NullValuePrompt = "27";
            _txtCbRolloPrefEan.Properties.NullValuePromptShowForEmptyValue = true;
            _cboCbRolloFormato = new DevExpress.XtraEditors.ComboBoxEdit();
            // Disabling the text editor limits the symbology to the two listed items. Their
            // positions (Code128 first, EAN-13 second) are the selectable indexes.
            _cboCbRolloFormato.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            _cboCbRolloFormato.Properties.Items.AddRange(new object[]
            {
                "Code128  (recomendado: la pieza cabe sin límite)",
                "EAN-13   (solo numérico; hasta 99,999 piezas)",
            });
            var lblCbFmt = new DevExpress.XtraEditors.LabelControl
            {
                Text =
                    "Estructura del código  (PP = prefijo, CCCCC = clave, QQQQQ = cantidad, D = verif.):\r\n" +
                    "  PP  CCCCC  QQQQQ  D     →  total 13 dígitos\r\n\r\n" +
                    "Ejemplo PESO   (prefijo 25, 3 decimales):\r\n" +
                    "  2500001012504   →  clave 00001  |  peso  01250/1000 = 1.250 kg\r\n\r\n" +
                    "Ejemplo PIEZAS (prefijo 26, 0 decimales):\r\n" +
                    "  2600001000014   →  clave 00001  |  piezas 00001/1   = 1 pieza\r\n\r\n" +
                    "Prefijos múltiples se separan con coma:  21,22,25  ó  26,28\r\n\r\n" +
                    "Etiqueta de ROLLO — aquí lo embebido NO es una cantidad, es la PIEZA:\r\n" +
                    "  Code128:  RLL00399*1042   →  artículo 00399, rollo #1042\r\n" +
                    "  EAN-13:   27 00399 01042 D →  mismo dato, solo dígitos\r\n" +
                    "Al escanearla, la caja resuelve el artículo Y de qué rollo se corta: solo queda\r\n" +
                    "preguntar los metros, y se descuentan la existencia del artículo y la del rollo.\r\n" +
                    "La clave va impresa además del número de pieza para poder detectar una etiqueta\r\n" +
                    "mal pegada: sin ella, descontaría del rollo equivocado sin que nada falle.",
                AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal,
            };
            // Wrapping is off so the column-aligned examples in the reference text keep their
            // spacing, and the label widens instead.
            lblCbFmt.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;

            // All editors and the reference label are hosted in one batch before being placed into
            // groups.
            layout.Controls.AddRange(new Control[]
            {
                _chkCbClaveIncluyePrefijo, _spnCbPesoLongTotal, _spnCbPesoLongClave,
                _chkArtLeerCb25, _chkArtLeerCb26,
                _txtCbPesoPrefijos, _spnCbPesoDecimales, _txtCbPiezaPrefijos, _spnCbPiezaDecimales,
                _chkCbMontoHabilitado, _txtCbMontoPrefijos, _spnCbMontoDecimales, _chkCbMontoCeroEsPieza,
                _chkCbRolloHabilitado, _txtCbRolloPrefC128, _txtCbRolloPrefEan, _cboCbRolloFormato,
                lblCbFmt,
            });

            // The key-includes-prefix option and both lengths sit in General because they describe
            // the code layout for every prefix type below.
            grpGeneral.AddItem(string.Empty, _chkCbClaveIncluyePrefijo).TextVisible = false;

            grpGeneral.AddItem("Longitud total del código  (default 13)", _spnCbPesoLongTotal);
            grpGeneral.AddItem("Dígitos de clave artículo  (default 5)", _spnCbPesoLongClave);

            grpPeso.AddItem(string.Empty, _chkArtLeerCb25).TextVisible = false;
            grpPeso.AddItem("Prefijos peso  (ej. 25 ó 21,22,25)", _txtCbPesoPrefijos);
            grpPeso.AddItem("Decimales implícitos en el campo peso (def. 3)", _spnCbPesoDecimales);

            grpPieza.AddItem(string.Empty, _chkArtLeerCb26).TextVisible = false;
            grpPieza.AddItem("Prefijos piezas  (ej. 26 ó 26,28)", _txtCbPiezaPrefijos);
            grpPieza.AddItem("Decimales implícitos en el campo piezas (def. 0)", _spnCbPiezaDecimales);

            grpMonto.AddItem(string.Empty, _chkCbMontoHabilitado).TextVisible = false;
            grpMonto.AddItem("Prefijos monto  (ej. 26)", _txtCbMontoPrefijos);
            grpMonto.AddItem("Decimales implícitos en el campo monto (def. 2)", _spnCbMontoDecimales);
            grpMonto.AddItem(string.Empty, _chkCbMontoCeroEsPieza).TextVisible = false;

            grpRollo.AddItem(string.Empty, _chkCbRolloHabilitado).TextVisible = false;
            grpRollo.AddItem("Prefijo Code128  (def. RLL)", _txtCbRolloPrefC128);
            grpRollo.AddItem("Prefijo EAN-13   (def. 27)", _txtCbRolloPrefEan);
            grpRollo.AddItem("Simbología al IMPRIMIR la etiqueta", _cboCbRolloFormato);

            // The format reference gets a custom minimum height of 250 so its aligned lines are
            // not clipped.
            var itemCbFmt = grpFormat.AddItem(string.Empty, lblCbFmt);
            itemCbFmt.TextVisible = false;
            itemCbFmt.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            itemCbFmt.MinSize = new System.Drawing.Size(0, 250);

            return tab;
        }
        /// <summary>
        /// Creates the fill-docked layout that hosts one tab and hands back its root group through
        /// the out parameter so callers can add their groups to it. The root shows no border or
        /// caption but keeps indents, and the layout is attached to the tab before it is returned.
        /// </summary>
        private static DevExpress.XtraLayout.LayoutControl CrearLayoutTab(
            DevExpress.XtraTab.XtraTabPage tab,
            out DevExpress.XtraLayout.LayoutControlGroup root)
        {
            var layout = new DevExpress.XtraLayout.LayoutControl { Dock = System.Windows.Forms.DockStyle.Fill };
            root = new DevExpress.XtraLayout.LayoutControlGroup();
            root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            root.GroupBordersVisible = false;
            root.TextVisible = false;
            layout.Root = root;
            tab.Controls.Add(layout);
            return layout;
        }
    }
}
