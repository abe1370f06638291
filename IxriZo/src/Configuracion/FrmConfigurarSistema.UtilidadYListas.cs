/*
 * Lets the settings form switch the minimum profit field between a markup (over cost) base and an
 * over-sale base, fill lookups from SQL Server tables, tie one POS checkbox to another, and load
 * and save price rounding. The minimum profit is always saved as markup. The spin shows it in the
 * base recorded in _metodoUtilidadVisto and is compared against the loaded markup and text so an
 * untouched value can be saved back unchanged. Each lookup loader builds a string Id/Nombre
 * DataTable and swallows database errors, keeping only the rows added before the failure. While
 * _cargandoRedondeo is set, the rounding save does nothing, so loading the controls does not write
 * back.
 */
#nullable disable
using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using System.Text.Json.Nodes;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using System.Data;
using IxriZo.Core.Configuracion;
using IxriZo.Core.Compras;


namespace IxriZo.Configuracion
{
    public partial class FrmConfigurarSistema : XtraForm
    {
        /// <summary>Reconstruye la nota según el método elegido,
        /// sin tocar la lógica de conversión ni ningún dato.</summary>
        void PintarNotaMetodoUtilidad()
        {
            _lblMetodoUtilidadNota.Text = _rgMetodoUtilidad.SelectedIndex < 0
                ? "        Aún no se ha elegido: los precios se calculan sobre el costo, como siempre, y cada reporte "
                + "conserva el porcentaje que enseñaba en primer lugar, con el otro a un lado. Al elegir, todos los "
                + "reportes ponen primero el elegido."
                : "        Los reportes ponen primero este porcentaje, con el otro a un lado. Cambiarlo NO mueve ningún "
                + "precio ni la utilidad mínima: solo cómo se captura y cómo se lee el porcentaje. "
                + "La utilidad mínima de abajo se convierte sola.";
        }

        /// <summary>Convierte el valor del spin cuando cambia el método, para que NO se mueva la
        /// utilidad mínima real.
        /// Solo muestra el mismo dato en la nueva base: no toca datos, no recalcula nada del resto.</summary>
        void CambioMetodoUtilidad(object sender, EventArgs e)
        {
            // Leaves everything, including the note, unchanged while the method is being loaded or
            // when no option is selected.
            if (_cargandoMetodoUtilidad || _rgMetodoUtilidad.SelectedIndex < 0)
                return;
            PintarNotaMetodoUtilidad();

            // Index 1 means over sale; index 0 or any other index means over cost.
            var nuevo = _rgMetodoUtilidad.SelectedIndex == 1
                ? BaseMargen.SobreVenta
                : BaseMargen.SobreCosto;
            // Picking the base already shown converts nothing, so the spin value is not converted
            // twice.
            if (nuevo == _metodoUtilidadVisto)
                return;

            var actual = _spnPrecioMargenMinimo.Value;
            // If the spin still holds the loaded value as shown in the old base, the new value
            // comes from the stored markup rather than the displayed number, so switching back and
            // forth does not build up rounding drift. Otherwise the displayed value is turned into
            // markup through the old base and then shown in the new one; a null from AMarkup
            // becomes 0.
            var enNuevo = actual == PisoEnMetodo(_pisoUtilidadMarkUpCargado, _metodoUtilidadVisto)
                ? PisoEnMetodo(_pisoUtilidadMarkUpCargado, nuevo)
                : PisoEnMetodo(MargenBase.AMarkup(actual, _metodoUtilidadVisto) ?? 0m, nuevo);
            // The cap is first widened to the larger of the two bases' caps, so the new value is
            // not cut off by the old base's cap when it is assigned; the next lines then narrow
            // the cap to the new base.
            _spnPrecioMargenMinimo.Properties.MaxValue = Math.Max(
                PisoUtilidadMaximo(nuevo),
                PisoUtilidadMaximo(_metodoUtilidadVisto));
            _spnPrecioMargenMinimo.Value = enNuevo;
            _spnPrecioMargenMinimo.Properties.MaxValue = PisoUtilidadMaximo(nuevo);
            // Records the base of the spin's value; the next method change and
            // PisoUtilidadParaGuardar both read it.
            _metodoUtilidadVisto = nuevo;
        }

        /// <summary>La utilidad mínima se guarda siempre sobre el costo (mark up). Si no se tocó la utilidad,
        /// devuelve el texto original tal cual se leyó.</summary>
        string PisoUtilidadParaGuardar()
        {
            decimal n = _spnPrecioMargenMinimo.Value;
            // When text was loaded and the spin still equals the loaded value in the current base,
            // the original text is returned as read, keeping its format. If no text was loaded,
            // the value is always rebuilt.
            if (_pisoUtilidadTextoCargado.Length > 0 &&
                n == PisoEnMetodo(_pisoUtilidadMarkUpCargado, _metodoUtilidadVisto))
                return _pisoUtilidadTextoCargado;
            // Over cost is already markup: "0.##" with the invariant culture gives "30" for 30 and
            // "25.5" for 25.50.
            if (_metodoUtilidadVisto == BaseMargen.SobreCosto)
                return n.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            var aMargen = MargenBase.AMarkup(n, _metodoUtilidadVisto) ?? 0m;   // la BD guarda markup; el 4 decimales para no perder precisión
            // An over-sale value is converted to markup and rounded away from zero to four places,
            // so 33.33335 is saved as "33.3334".
            return Math.Round(aMargen, 4, MidpointRounding.AwayFromZero)
                .ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// A float spin from 0 to 100 that steps by 1 and shows two decimals.
        /// </summary>
        static SpinEdit CrearSpinPorcentaje() => new SpinEdit { Properties = {
            IsFloatValue = true, MinValue = 0m, MaxValue = 100m, Increment = 1m, EditMask = "n2" } };
        /// <summary>
        /// The lookup binds to Id and Nombre columns, which the loaders below supply, and shows
        /// neither header nor footer.
        /// </summary>
        static LookUpEdit CrearLookUpSimple()
        {
            var lkp = new LookUpEdit();
            lkp.Properties.DisplayMember = "Nombre";
            lkp.Properties.ValueMember   = "Id";
            lkp.Properties.ShowHeader    = false;
            lkp.Properties.ShowFooter    = false;
            return lkp;
        }
        /// <summary>
        /// Builds a two-column string table from the tuples in the given order; no items gives an
        /// empty list. The two column names must differ, or DataTable throws a
        /// DuplicateNameException.
        /// </summary>
        static void CargarOpcionesLookUp(LookUpEdit lookUp, string valueMember, string displayMember,
            params (string Value, string Text)[] items)
        {
            var dt = new System.Data.DataTable();
            dt.Columns.Add(valueMember,   typeof(string));
            dt.Columns.Add(displayMember, typeof(string));
            foreach (var (value, text) in items)
                dt.Rows.Add(value, text);
            lookUp.Properties.ValueMember   = valueMember;
            lookUp.Properties.DisplayMember = displayMember;
            lookUp.Properties.DataSource    = dt;
        }

        void CargarClientesPredeterminado()
        {
            var dt = new DataTable();
            dt.Columns.Add("Id", typeof(string));
            dt.Columns.Add("Nombre", typeof(string));
            // The "none" row is added before the query, so it stays first and is still there if
            // the database cannot be reached.
            dt.Rows.Add("0", "(Ninguno — vender sin cliente)");
            try
            {
                using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(nameof(CargarClientesPredeterminado));

                bool tieneActivoCli;
                // COL_LENGTH returns NULL when dbo.Clientes has no Activo column; then the filter
                // becomes 1=1 and every client is listed. Where the column exists, a NULL Activo
                // counts as active.
                using (var cmdChk = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.Clientes','Activo') IS NULL THEN 0 ELSE 1 END", cn))
                    tieneActivoCli = Convert.ToInt32(cmdChk.ExecuteScalar() ?? 0) == 1;

                using var cmd = new SqlCommand(
                    "SELECT IdCliente, ISNULL(Nombre,'') AS Nombre FROM dbo.Clientes WHERE " +
                    (tieneActivoCli ? "ISNULL(Activo,1)=1" : "1=1") +
                    " ORDER BY Nombre", cn);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                    dt.Rows.Add(Convert.ToInt32(rd["IdCliente"]).ToString(), rd["Nombre"]?.ToString() ?? string.Empty);
            }
            catch
            {
                // Sin acceso o tabla ausente: queda el registro de "Ninguno".
            }

            _lkpClientePredeterminado.Properties.ValueMember = "Id";
            _lkpClientePredeterminado.Properties.DisplayMember = "Nombre";
            _lkpClientePredeterminado.Properties.DataSource = dt;
        }

        void CargarFormasPagoDefault()
        {
            // Unlike the client list there is no "none" row, so a failed query leaves the lookup
            // empty. This query also assumes an Activo column exists; if it does not, the query
            // fails and the catch leaves the lookup empty.
            var dt = new DataTable();
            dt.Columns.Add("Id", typeof(string));
            dt.Columns.Add("Nombre", typeof(string));

            try
            {
                using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(nameof(CargarFormasPagoDefault));

                using var cmd = new SqlCommand(
                    "SELECT IdFormaPago, Nombre FROM dbo.FormasPago WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", cn);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                    dt.Rows.Add(Convert.ToInt32(rd["IdFormaPago"]).ToString(),
                                rd["Nombre"]?.ToString() ?? string.Empty);
            }
            catch
            {
                // Sin acceso o tabla ausente: el LookUp queda vacío.
            }

            _lkpFormaPagoDefault.Properties.ValueMember = "Id";
            _lkpFormaPagoDefault.Properties.DisplayMember = "Nombre";
            _lkpFormaPagoDefault.Properties.DataSource = dt;

            // Mismo lookup simple, distintos datos:
            LlenarVendedores();
        }

        void LlenarVendedores()
        {
            var dt = new DataTable();
            dt.Columns.Add("Id", typeof(string));
            dt.Columns.Add("Nombre", typeof(string));
            try
            {
                using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(nameof(LlenarVendedores));
                using var cmd = new SqlCommand(
                    "SELECT IdVendedor, Nombre FROM dbo.Vendedores WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", cn);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                    dt.Rows.Add(Convert.ToInt32(rd["IdVendedor"]).ToString(),
                                rd["Nombre"]?.ToString() ?? string.Empty);
            }
            catch { /* sin acceso: queda vacío */ }

            _lkpPosVendedorDefault.Properties.ValueMember = "Id";
            _lkpPosVendedorDefault.Properties.DisplayMember = "Nombre";
            _lkpPosVendedorDefault.Properties.DataSource = dt;
        }

        /// <summary>"Una fila por partida" deja de tener sentido si no se solicita la cantidad:
        /// sin captura de cantidad la casilla se apaga y no se puede tocar.</summary>
        void SincronizarUnaFilaPorPartida()
        {
            // Either checkbox can still be null before its tab is built, so the method must
            // tolerate being called early.
            if (_chkPosUnaFilaPorPartida == null || _chkPosSolicitarCantidad == null)
                return;   // aún no se construye la pestaña
            bool solicitar = _chkPosSolicitarCantidad.Checked;
            _chkPosUnaFilaPorPartida.Enabled = solicitar;
            // Turning quantity capture off also clears this box. Turning capture back on only
            // enables the box and does not restore its earlier check.
            if (!solicitar)
                _chkPosUnaFilaPorPartida.Checked = false;
        }

        // ═══════════════════════════════════════════════════════════════════════════════════════
        // REDONDEO DE PRECIOS
        // ═══════════════════════════════════════════════════════════════════════════════════════

        /// <summary>Carga la configuración guardada en los controles SIN disparar el guardado.</summary>
        void CargarRedondeoPrecios()
        {
            // While this flag is set, any control change events that call GuardarRedondeoPrecios
            // return at once; finally clears it even when reading fails.
            _cargandoRedondeo = true;
            try
            {
                var (activo, factor, modo) = IxriZo.Articulos.PreciosRepo.ConfigRedondeo();
                _chkPreciosRedondeoActivo.Checked = activo;
                _cboPreciosRedondeoFactor.Text = factor.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                _cboPreciosRedondeoModo.Text = modo.ToString();
            }
            catch (Exception ex)
            {
                // A read error is only logged; controls set before the error keep their new values
                // and the rest keep their old ones.
                AppLogger.Debug("[Config] redondeo precios: " + ex.Message, null);
            }
            finally
            {
                _cargandoRedondeo = false;
            }
        }

        /// <summary>Guarda el redondeo con el alcance elegido; si no se guarda, vuelve a cargar
        /// la configuración guardada.</summary>
        void GuardarRedondeoPrecios()
        {
            if (_cargandoRedondeo) return;
            try
            {
                var pares = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>
                {
                    new("PRECIOS_REDONDEO_ACTIVO", _chkPreciosRedondeoActivo.Checked ? "TRUE" : "FALSE"),
                    new("PRECIOS_REDONDEO_FACTOR", (_cboPreciosRedondeoFactor.Text ?? "0.10").Trim().Replace(',', '.')),
                    new("PRECIOS_REDONDEO_MODO",   (_cboPreciosRedondeoModo.Text ?? "Cercano").Trim()),
                };
                // The save scope comes from the _rgAplicarA radio group. If Guardar returns false,
                // the saved settings are reloaded through BeginInvoke, so the reload runs after
                // the current event handler ends rather than inside it.
                if (!AlcanceConfigUi.Guardar(this, pares, AlcanceConfigUi.Leer(_rgAplicarA),
                        "Configuración → Redondeo de precios", null, out _))
                {
                    BeginInvoke(new Action(CargarRedondeoPrecios));
                    return;
                }
                // The cached keys are cleared only after a successful save, so later reads get the
                // new values and not the stale ones.
                foreach (var l in new[] { "PRECIOS_REDONDEO_ACTIVO", "PRECIOS_REDONDEO_FACTOR", "PRECIOS_REDONDEO_MODO" })
                    IxriZo.Helpers.ConfigCache.Invalidate(l);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[Config] redondeo precios: " + ex.Message, null);
            }
        }
    }
}
