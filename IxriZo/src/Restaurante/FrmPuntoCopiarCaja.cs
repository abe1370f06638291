/*
 * Builds a dialog that copies a cash register's print routing (its own category rules, forced
 * articles and the customer bill point) from one source register to several target registers. On
 * load it reads the whole configuration, the register catalog, category names and the articles
 * involved over one connection. It then fills the source combo and the target checklist. Any
 * change of source, targets or parts rebuilds a plan with CopiaRuteoCajas.Planear and simulates it
 * with Aplicar. The grid then shows, per row, where each item prints today and where it would
 * print after the copy. The _cargando flag keeps programmatic control changes from triggering a
 * recalculation. Copying asks for confirmation, then calls RuteoImpresionRepo.CopiarEntreCajas
 * inside a transaction with the plan's Firma, rolling back and reloading when that call returns
 * false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Cajas;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Restaurante
{
    /*
        Copiar la configuración de impresión de UNA caja a otras.

        Lo que las cajas destino tienen PROPIO en lo elegido (categorías,
        artículos forzados, cuenta del cliente) se reemplaza por lo del origen.
        Antes de copiar se muestra, renglón por renglón, por dónde sale hoy cada
        cosa y por dónde saldría después, y se avisa de lo que se queda sin estación.
    */
    public sealed class FrmPuntoCopiarCaja : XtraForm
    {
        /// <summary>
        /// Parts checked when the form opens; the constructor never stores Ninguna here.
        /// </summary>
        private readonly PartesRuteo _partesIniciales;
        /// <summary>
        /// Grid source; the two bool columns are hidden and only feed viewCambios_RowCellStyle.
        /// </summary>
        private readonly DataTable _dt = new DataTable();

        /// <summary>
        /// Starts as ConfigRuteo.Vacia so handlers that run before Cargar still read an object and
        /// not null.
        /// </summary>
        private ConfigRuteo _config = ConfigRuteo.Vacia;
        private IReadOnlyList<CajaDelCatalogo> _cajas = Array.Empty<CajaDelCatalogo>();
        private readonly Dictionary<int, string> _categorias = new Dictionary<int, string>();
        /// <summary>
        /// Holds only the articles whose ids are keys of ForzadosPorCaja; any other article is
        /// shown as no longer in the catalog.
        /// </summary>
        private Dictionary<int, ArticuloRuteo> _articulos = new Dictionary<int, ArticuloRuteo>();
        /// <summary>
        /// Last plan built by Recalcular and the one btnCopiar_Click writes; null when the schema
        /// is missing.
        /// </summary>
        private PlanCopiaRuteo? _plan;
        /// <summary>
        /// Empty when the database has at least one of the three per-register schema flags;
        /// otherwise holds the text that blocks the whole dialog.
        /// </summary>
        private string _faltaEsquema = string.Empty;
        /// <summary>
        /// Starts true because ConfigurarUi sets the check boxes, which raises CheckedChanged
        /// before anything is loaded.
        /// </summary>
        private bool _cargando = true;

        public FrmPuntoCopiarCaja(PartesRuteo partes = PartesRuteo.Todo)
        {
            InitializeComponent();
            TablaAcomodo.AjustarRenglonesAlEditor(this);
            // A request for no parts is widened to all parts, so the form never opens with every
            // part unchecked.
            _partesIniciales = partes == PartesRuteo.Ninguna ? PartesRuteo.Todo : partes;
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            Diseno.Rotulo(lblTitulo, Diseno.Tipo.Titulo2);
            Diseno.Rotulo(lblOrigen, Diseno.Tipo.CuerpoFuerte);
            Diseno.Rotulo(lblDestinos, Diseno.Tipo.CuerpoFuerte);
            Diseno.Rotulo(lblPartes, Diseno.Tipo.CuerpoFuerte);
            Diseno.Rotulo(lblResumen, Diseno.Tipo.Nota, Diseno.Paleta.TextoSecundario);
            Diseno.Boton(btnCopiar, EstiloBoton.Relleno, Diseno.Paleta.Verde);
            Diseno.Boton(btnCancelar, EstiloBoton.Neutro);

            // Each part is checked when its flag is set in the requested mask; Disponible may
            // later uncheck it if the database cannot store it.
            chkCategorias.Checked = (_partesIniciales & PartesRuteo.Categorias) != 0;
            chkForzados.Checked = (_partesIniciales & PartesRuteo.Forzados) != 0;
            chkCuenta.Checked = (_partesIniciales & PartesRuteo.Cuenta) != 0;
            chkCategorias.ToolTip = "A qué estación sale cada categoría desde la caja (sus reglas propias).";
            chkForzados.ToolTip = "Los artículos que la caja manda a un punto aunque su categoría diga otra cosa.";
            chkCuenta.ToolTip = "Por qué punto sale la cuenta del cliente en la caja.";

            _dt.Columns.Add("Caja", typeof(string));
            _dt.Columns.Add("Que", typeof(string));
            _dt.Columns.Add("Nombre", typeof(string));
            _dt.Columns.Add("Hoy", typeof(string));
            _dt.Columns.Add("Despues", typeof(string));
            _dt.Columns.Add("SinEstacion", typeof(bool));
            _dt.Columns.Add("SaleIgual", typeof(bool));
            gridCambios.DataSource = _dt;
            // Creates one grid column per DataTable column, which the calls below then rename or
            // hide by field name.
            viewCambios.PopulateColumns();
            // Se renombran SÓLO las columnas que se ven; las ocultas sólo guardan
            // el resaltado de las filas.
            Columna("Caja", "Caja destino", 170);
            Columna("Que", "Qué", 120);
            Columna("Nombre", "Categoría o artículo", 210);
            Columna("Hoy", "Hoy sale en", 250);
            Columna("Despues", "Después de copiar", 250);
            foreach (var vieja in new[] { "SinEstacion", "SaleIgual" })
            {
                var c = viewCambios.Columns[vieja];
                if (c != null) c.Visible = false;
            }

            lblResumen.Text = "Elija de qué caja se copia y a qué cajas.";
            // Stays disabled until Recalcular gets a plan whose HayCambios is true.
            btnCopiar.Enabled = false;
        }

        private void Columna(string campo, string titulo, int ancho)
        {
            var c = viewCambios.Columns[campo];
            // A column that does not exist is skipped without error.
            if (c == null) return;
            c.Caption = titulo;
            c.Width = ancho;
        }

        // ---- Carga ---------------------------------------------------------

        private void FrmPuntoCopiarCaja_Load(object sender, EventArgs e)
        {
            // On a load failure Recalcular is never called, so the grid stays empty and Copy stays
            // disabled while the form remains open.
            try { Cargar(); }
            catch (Exception ex)
            {
                _cargando = false;
                lblResumen.Text = "No se pudo leer la configuración de impresión. Cierre esta ventana y vuelva a intentarlo.";
                XtraMessageBox.Show(this, "No se pudo leer la configuración de impresión:\n" + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                btnCopiar.Enabled = false;
                return;
            }
            // The flag is cleared only after Cargar, so refilling the combos does not recalculate
            // repeatedly; the single explicit call below does it once.
            _cargando = false;
            Recalcular();
        }

        private void Cargar()
        {
            // Everything is read on one connection without a transaction (the null arguments).
            using (var conn = SqlConnectionFactory.OpenNew(nameof(Cargar)))
            {
                _config = RuteoImpresionRepo.Cargar(conn, null);
                bool faltanEsquema;
                _cajas = CatalogoCajas.Listar(conn, null, false, out faltanEsquema);

                _categorias.Clear();
                foreach (var c in RuteoImpresionRepo.Categorias(conn, null))
                    _categorias[c.IdCategoria] = c.Activa ? c.Nombre : c.Nombre + " (inactiva)";
                _articulos = RuteoImpresionRepo.ArticulosPorId(conn, null, _config.ForzadosPorCaja.Keys);

                // A part whose table or column is missing is unchecked and disabled; this method
                // never re-enables it.
                Disponible(chkCategorias, _config.HayColumnaCaja, "le falta la migración V390");
                Disponible(chkForzados, _config.HayForzadoPorCaja, "le falta la migración V555");
                Disponible(chkCuenta, _config.HayCuenta, "le falta la migración V555");

                // If any one of the three flags exists the dialog works and only the missing parts
                // are disabled; if none exists, everything is blocked.
                _faltaEsquema = (_config.HayColumnaCaja || _config.HayForzadoPorCaja || _config.HayCuenta)
                    ? string.Empty
                    : "Esta base todavía no puede guardar configuración POR CAJA (le faltan las migraciones V390 y V555): no hay nada que copiar. Actualícela desde Administración → Verificar/Reparar tablas.";

                cmbOrigen.Enabled = chkDestinos.Enabled = _faltaEsquema.Length == 0;

                LlenarCajas();
            }
        }

        private static void Disponible(CheckEdit chk, bool hay, string motivo)
        {
            // Leaves the check box untouched when the schema supports that part.
            if (hay) return;
            chk.Checked = false;
            chk.Enabled = false;
            chk.ToolTip = "Esta base no puede guardarlo: " + motivo + " (Verificar/Reparar tablas).";
        }

        // Reglas, forzados y cuentas con configuración PROPIA de la caja.
        private int Propio(int idCaja)
        {
            // Counts active rules, forced articles and bill assignments of that register; for
            // example 2 active rules plus 1 forced article plus no bill assignment gives 3. Used
            // to choose a default source.
            return _config.Reglas.Count(r => r.IdCaja == idCaja && r.Activo)
                 + _config.Estado.Forzados.Count(f => f.IdCaja == idCaja)
                 + _config.Cuenta.Count(a => a.IdCaja == idCaja);
        }

        private void LlenarCajas()
        {
            // Source and checked targets are saved first so a reload after a failed copy keeps the
            // user's choice where those registers still exist.
            int origenPrevio = CajaOrigen;
            var destinosPrevios = new HashSet<int>(CajasDestino());

            cmbOrigen.Properties.Items.Clear();
            chkDestinos.Items.Clear();

            // Cajas con configuración PROPIA aunque el catálogo las marque inactivas
            // o ya no estén en él: también pueden ser el origen de la copia.
            var conConfig = new HashSet<int>(
                _config.Reglas.Where(r => r.IdCaja.HasValue && r.Activo).Select(r => r.IdCaja.Value)
                .Concat(_config.Estado.Forzados.Select(f => f.IdCaja))
                .Concat(_config.Cuenta.Where(a => a.IdCaja.HasValue).Select(a => a.IdCaja.Value)));
            // Catalog registers offered as source are the active ones plus inactive ones that
            // still have their own configuration.
            var todas = _cajas.Where(c => c.Activa || conConfig.Contains(c.IdCaja)).ToList();
            // Ids with their own configuration but absent from the catalog get placeholder
            // entries, sorted by id, so their settings can still be copied.
            todas.AddRange(conConfig.Where(id => _cajas.All(c => c.IdCaja != id)).OrderBy(id => id)
                .Select(id => new CajaDelCatalogo(id, id, "(ya no está en el catálogo)", null, string.Empty, false, null, null, false)));

            foreach (var c in todas)
                cmbOrigen.Properties.Items.Add(c);

            // Only active catalog registers can be targets.
            foreach (var c in _cajas.Where(c => c.Activa))
                chkDestinos.Items.Add(new CheckedListBoxItem(c.IdCaja, c.ToString(),
                    destinosPrevios.Contains(c.IdCaja) ? CheckState.Checked : CheckState.Unchecked));

            // Keeps the previous source if it is still listed; otherwise picks the register with
            // the most own settings, the lowest id breaking ties (registers 3 and 1 with 5 each
            // give 1). The result is null when none has any.
            var origen = todas.FirstOrDefault(c => c.IdCaja == origenPrevio && origenPrevio > 0)
                ?? todas.Select(c => new { c, n = Propio(c.IdCaja) })
                        .Where(x => x.n > 0).OrderByDescending(x => x.n).ThenBy(x => x.c.IdCaja)
                        .Select(x => x.c).FirstOrDefault();
            cmbOrigen.SelectedItem = origen;
            // Called explicitly as well, so the source is disabled among the targets even if the
            // selection change raises no event.
            MarcarOrigenEnDestinos();
        }

        // ---- Lectura de los elegidos ----------------------------------------

        private int CajaOrigen => (cmbOrigen.SelectedItem as CajaDelCatalogo)?.IdCaja ?? 0;

        /// <summary>
        /// Only items that are checked, enabled and carry an int id count; the disabled source item
        /// is excluded even if it were checked.
        /// </summary>
        private List<int> CajasDestino()
            => chkDestinos.Items.Cast<CheckedListBoxItem>()
                          .Where(i => i.CheckState == CheckState.Checked && i.Enabled && i.Value is int)
                          .Select(i => (int)i.Value).ToList();

        /// <summary>
        /// Combines the three check boxes into a flag mask; all unchecked gives Ninguna.
        /// </summary>
        private PartesRuteo Partes()
            => (chkCategorias.Checked ? PartesRuteo.Categorias : PartesRuteo.Ninguna)
             | (chkForzados.Checked ? PartesRuteo.Forzados : PartesRuteo.Ninguna)
             | (chkCuenta.Checked ? PartesRuteo.Cuenta : PartesRuteo.Ninguna);

        // La caja de origen nunca es destino: se quita de la elección.
        private void MarcarOrigenEnDestinos()
        {
            var origen = CajaOrigen;
            // Raising the flag stops each uncheck from recalculating; the previous value is
            // restored in finally, so during loading it stays true.
            bool prev = _cargando; _cargando = true;
            try
            {
                foreach (var i in chkDestinos.Items.Cast<CheckedListBoxItem>())
                {
                    bool esOrigen = i.Value is int v && v == origen;
                    i.Enabled = !esOrigen;
                    if (esOrigen) i.CheckState = CheckState.Unchecked;
                }
            }
            finally { _cargando = prev; }
        }

        private void cmbOrigen_SelectedIndexChanged(object sender, EventArgs e)
        {
            MarcarOrigenEnDestinos();
            // The recalculation comes after the source is removed from the targets, so the plan
            // never lists the source as a target.
            if (!_cargando) Recalcular();
        }
        private void chkDestinos_ItemCheck(object sender, DevExpress.XtraEditors.Controls.ItemCheckEventArgs e)
        {
            // Recalcular reads the check state from the items themselves, so it relies on the new
            // state already being set when this event fires.
            if (!_cargando) Recalcular();
        }
        private void chkParte_CheckedChanged(object sender, EventArgs e)
        {
            if (!_cargando) Recalcular();
        }

        // ---- Nombres -------------------------------------------------------

        private string NombreCaja(int id)
            => _cajas.FirstOrDefault(c => c.IdCaja == id)?.Nombre
               ?? "Caja " + id.ToString(CultureInfo.InvariantCulture);

        private string NombrePunto(int id)
        {
            string n;
            // A missing or blank point name falls back to the point number.
            return _config.NombresPunto.TryGetValue(id, out n) && !string.IsNullOrWhiteSpace(n)
                ? n
                : "Punto " + id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Names are joined in the order the ids are given, so the list order is part of the text.
        /// </summary>
        private string Puntos(IEnumerable<int> ids)
            => string.Join(", ", ids.Select(NombrePunto));

        // ---- Plan y resumen --------------------------------------------------

        private void Recalcular()
        {
            // Without any per-register schema there is no plan: rows are cleared and the reason
            // replaces the summary.
            if (_faltaEsquema.Length > 0)
            {
                _plan = null;
                _dt.Rows.Clear();
                lblResumen.Text = _faltaEsquema;
                btnCopiar.Enabled = false;
                return;
            }

            var estado = _config.Estado;
            // A source of 0 is passed when nothing is selected. The store lookup yields null for
            // registers that are not in the catalog.
            var plan = CopiaRuteoCajas.Planear(CajaOrigen, CajasDestino(), Partes(), estado,
                _config.PuntosActivos,
                id => _cajas.FirstOrDefault(c => c.IdCaja == id)?.IdTienda,
                NombreCaja);
            // Stored before PintarResumen, which returns early when _plan is null.
            _plan = plan;
            // Produces the state after the copy; here it is used only for the grid and for
            // detecting categories left without a station.
            var despues = CopiaRuteoCajas.Aplicar(plan, estado);

            _dt.BeginLoadData();
            _dt.Rows.Clear();
            foreach (var r in plan.Renglones)
            {
                var (hoy, idsHoy) = Describir(r, estado);
                var (despTexto, idsDespues) = Describir(r, despues);
                // SinEstacion is never set for the bill, because Describir returns an empty list
                // (the ticket printer) instead of null. SaleIgual needs both lists in the same
                // order: [2,5] against [2,5] is dimmed, but [2,5] against [5,2] is not.
                _dt.Rows.Add(NombreCaja(r.IdCaja), Que(r.Que), NombreElemento(r), hoy, despTexto,
                    r.Que != QueSeCopia.Cuenta && idsDespues == null,
                    idsHoy != null && idsDespues != null && idsHoy.SequenceEqual(idsDespues));
            }
            _dt.EndLoadData();

            PintarResumen(plan, estado, despues);
            // Copy is available only when the plan changes something.
            btnCopiar.Enabled = plan.HayCambios;
        }

        /// <summary>
        /// Any value other than Categoria or Articulo is shown as the customer bill.
        /// </summary>
        private static string Que(QueSeCopia q) => q == QueSeCopia.Categoria ? "Categoría"
            : q == QueSeCopia.Articulo ? "Artículo forzado" : "Cuenta del cliente";

        /// <summary>
        /// An article with a key reads as key, a middle dot, then name; with an empty key only the
        /// name is shown.
        /// </summary>
        private string NombreElemento(CambioCopiaRuteo r) => r.Que switch
        {
            QueSeCopia.Categoria => _categorias.TryGetValue(r.IdElemento, out var n) ? n
                                    : "Categoría " + r.IdElemento.ToString(CultureInfo.InvariantCulture),
            QueSeCopia.Articulo => _articulos.TryGetValue(r.IdElemento, out var a)
                                    ? (a.Clave.Length > 0 ? a.Clave + " · " : string.Empty) + a.Nombre
                                    : "Artículo " + r.IdElemento.ToString(CultureInfo.InvariantCulture),
            _ => "(la cuenta)"
        };

        // Lo que esa caja saca para este cambio en el estado dado:
        // (texto, ids —nulo si no hay estación para repartir—).
        private (string, IReadOnlyList<int>?) Describir(CambioCopiaRuteo r, EstadoRuteo estado)
        {
            // Both the before and after descriptions use the same active points, so only the
            // rules, forced articles and bill assignments differ between them.
            var todos = _config.PuntosActivos;
            switch (r.Que)
            {
                case QueSeCopia.Categoria:
                {
                    var resultado = RuteoImpresion.Destinos(r.IdElemento, null, r.IdCaja, estado.Reglas, todos);
                    // A null id list marks the row red in the after column.
                    if (!resultado.Resuelto) return ("— ninguna estación —", null);

                    var hoy = resultado.Puntos.ToList();
                    // An active rule of this register that does not win (PorCaja false) means its
                    // own rule points to a deactivated point, which the text reports.
                    var hayRegla = estado.Reglas.Any(x => x.IdCaja == r.IdCaja && x.IdCategoria == r.IdElemento && x.Activo);
                    return (Puntos(hoy) + " — " + (resultado.PorCaja ? "propio de la caja"
                        : hayRegla ? "como en todas (lo suyo apunta a un punto desactivado)" : "como en todas las cajas"),
                        hoy);
                }

                case QueSeCopia.Articulo:
                {
                    ArticuloRuteo art;
                    // An unknown article returns an empty list instead of null, so it is never
                    // painted red.
                    if (!_articulos.TryGetValue(r.IdElemento, out art)) return ("(el artículo ya no está en el catálogo)", Array.Empty<int>());

                    var forzados = estado.ForzadosDe(r.IdElemento);
                    var resultado = RuteoImpresion.Destinos(art.IdCategoria, art.PuntoTodas, r.IdCaja, estado.Reglas, todos, forzados);
                    if (!resultado.Resuelto) return ("— ninguna estación —", null);

                    var hoy = resultado.Puntos.ToList();
                    int p;
                    // Explanation precedence: a forced entry for this register whose point is
                    // active, then an article-wide forced point that is active, otherwise the
                    // category decides.
                    string por = forzados != null && forzados.TryGetValue(r.IdCaja, out p) && todos.Contains(p) ? "forzado en esta caja"
                        : art.PuntoTodas.HasValue && todos.Contains(art.PuntoTodas.Value) ? "forzado en todas las cajas" : "por su categoría";
                    return (Puntos(hoy) + " — " + por, hoy);
                }

                default:
                {
                    int? p = RuteoImpresion.PuntoCuenta(r.IdCaja, estado.Cuenta, todos);
                    // No resolved point means the register's ticket printer; the empty list keeps
                    // the row from counting as having no station.
                    if (p == null) return ("la impresora de tickets de la caja", Array.Empty<int>());
                    // The bill is the register's own only if one of its assignments points at the
                    // resolved point.
                    var propio = estado.Cuenta.Any(a => a.IdCaja == r.IdCaja && a.IdPuntoImpresion == p.Value);
                    return (NombrePunto(p.Value) + " — " + (propio ? "propio de la caja" : "como en todas las cajas"), new[] { p.Value });
                }
            }
        }

        // En rojo lo que se queda sin estación; atenuado lo que sale igual que hoy.
        private void viewCambios_RowCellStyle(object sender, RowCellStyleEventArgs e)
        {
            var campo = e.Column?.FieldName;
            // Only the before and after columns are styled.
            if (campo != "Hoy" && campo != "Despues") return;
            object c;
            // On the after column red wins and returns; otherwise both columns fall through to the
            // dimming check.
            if (e.Column.FieldName == "Despues")
            {
                c = viewCambios.GetRowCellValue(e.RowHandle, "SinEstacion");
                if (c is bool b && b) { e.Appearance.ForeColor = Diseno.Paleta.Rojo; return; }
            }
            c = viewCambios.GetRowCellValue(e.RowHandle, "SaleIgual");
            if (c is bool s && s) e.Appearance.ForeColor = Diseno.Paleta.TextoTerciario;
        }

        // Las categorías del plan que se quedan sin estación en alguna caja destino.
        private List<string> Huecos(PlanCopiaRuteo plan, EstadoRuteo antes, EstadoRuteo despues)
        {
            // Distinct categories in the plan, sorted by display name ignoring case; unnamed ids
            // sort as an empty string, so they come first.
            var cats = plan.Renglones.Where(r => r.Que == QueSeCopia.Categoria)
                                     .Select(r => r.IdElemento).Distinct()
                                     .OrderBy(c => _categorias.TryGetValue(c, out var n) ? n : string.Empty, StringComparer.CurrentCultureIgnoreCase);
            // Each pair (category, register) is grouped by category into one line such as "Pizzas
            // (desde Barra, Terraza)"; a null register is named as id 0.
            return RuteoImpresion.QuedanSinEstacion(cats, plan.CajasDestino.Select(c => (int?)c),
                    antes.Reglas, despues.Reglas, _config.PuntosActivos)
                .GroupBy(h => h.Item1)
                .Select(g => (_categorias.TryGetValue(g.Key, out var n) ? n : $"Categoría {g.Key}")
                             + " (desde " + string.Join(", ", g.Select(h => NombreCaja(h.Item2 ?? 0))) + ")")
                .ToList();
        }

        private void PintarResumen(PlanCopiaRuteo plan, EstadoRuteo antes, EstadoRuteo despues)
        {
            if (_plan == null) return;

            // A non-empty Motivo means the plan cannot be carried out, so only the reason and the
            // warnings are shown.
            if (plan.Motivo.Length > 0)
            {
                lblResumen.Text = string.Join("\n", new[] { plan.Motivo }.Concat(plan.Avisos));
                return;
            }

            // For example 3 rows spread over 2 registers read "3 cambios en 2 cajas".
            int cajas = plan.Renglones.Select(r => r.IdCaja).Distinct().Count();
            var partes = new List<string> { (plan.Renglones.Count == 1 ? "1 cambio" : (plan.Renglones.Count.ToString(CultureInfo.InvariantCulture) + " cambios"))
                + (cajas == 1 ? " en 1 caja" : " en " + cajas.ToString(CultureInfo.InvariantCulture) + " cajas") + ": cada una queda, en lo elegido, igual que " + NombreCaja(plan.CajaOrigen) + "." };
            partes.AddRange(plan.Avisos);

            var sin = Huecos(plan, antes, despues);
            if (sin.Count > 0)
                partes.Add((sin.Count == 1 ? "1 categoría se queda" : (sin.Count.ToString(CultureInfo.InvariantCulture) + " categorías se quedan"))
                    + " SIN estación (en rojo): " + string.Join("; ", sin.Take(4)) + (sin.Count > 4 ? $"; … y {sin.Count - 4} más" : string.Empty) + ".");

            lblResumen.Text = string.Join("\n", partes);
        }

        // ---- Copiar ----------------------------------------------------------

        private void btnCopiar_Click(object sender, EventArgs e)
        {
            // Uses the plan last shown in the grid, not a fresh one, so the confirmation matches
            // what the user reviewed.
            var plan = _plan; if (plan == null || !plan.HayCambios) return;
            var estado = _config.Estado;

            var sinEstacion = Huecos(plan, estado, CopiaRuteoCajas.Aplicar(plan, estado));
            var destinos = string.Join(", ", plan.CajasDestino.Select(NombreCaja));

            var partes = new List<string>();
            if ((plan.Partes & PartesRuteo.Categorias) != 0) partes.Add("las categorías");
            if ((plan.Partes & PartesRuteo.Forzados) != 0) partes.Add("los artículos forzados");
            if ((plan.Partes & PartesRuteo.Cuenta) != 0) partes.Add("la cuenta del cliente");

            var texto = $"Se va a copiar {string.Join(", ", partes)} de {NombreCaja(plan.CajaOrigen)} a {destinos}.\n\n"
                + "Lo que esas cajas tienen PROPIO en lo elegido se REEMPLAZA: quedan igual que la caja de origen ("
                + (plan.Renglones.Count == 1 ? "1 cambio" : (plan.Renglones.Count.ToString(CultureInfo.InvariantCulture) + " cambios")) + ", en la lista).";
            if (plan.Avisos.Count > 0)
                texto += "\n\n" + string.Join("\n", plan.Avisos.Select(a => "· " + a));
            if (sinEstacion.Count > 0)
                texto += "\n\nSe quedan SIN estación y nadie las va a preparar:\n  · " + string.Join("\n  · ", sinEstacion.Take(12))
                      + (sinEstacion.Count > 12 ? $"\n  · … y {sinEstacion.Count - 12} más" : string.Empty);
            texto += "\n\n¿Copiar?";

            // No is the default button; the icon becomes a warning when categories lose their
            // station or the plan has warnings.
            if (XtraMessageBox.Show(this, texto, Text, MessageBoxButtons.YesNo,
                sinEstacion.Count > 0 || plan.Avisos.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            PlanCopiaRuteo aplicado;
            bool aplicar;
            try
            {
                using (var conn = SqlConnectionFactory.OpenNew(nameof(btnCopiar_Click)))
                using (var tx = conn.BeginTransaction())
                {
                    // The plan's Firma is passed along with it; a false result rolls everything
                    // back and nothing is written.
                    aplicar = RuteoImpresionRepo.CopiarEntreCajas(conn, tx, plan.CajaOrigen, plan.CajasDestino, plan.Partes, plan.Firma, out aplicado);
                    if (aplicar)
                        tx.Commit();
                    else
                        tx.Rollback();
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "No se copió nada:\n" + ex.Message, Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (!aplicar)
            {
                XtraMessageBox.Show(this, "La configuración cambió mientras revisaba la lista (alguien guardó "
                    + "algo en otra pantalla o en otra terminal). No se copió nada: se volvió a leer; revise la lista y vuelva a copiar.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Reloading with the flag raised keeps the control refills from recalculating;
                // finally clears it and a single Recalcular follows.
                _cargando = true;
                try { Cargar(); }
                catch (Exception ex)
                {
                    // If the reload fails, Copy stays disabled so the outdated plan cannot be sent
                    // again.
                    lblResumen.Text = "No se pudo volver a leer la configuración: " + ex.Message;
                    btnCopiar.Enabled = false;
                    return;
                }
                finally { _cargando = false; }
                Recalcular();
                return;
            }

            // Logs the counts the repository reports as applied, not the counts the dialog
            // predicted.
            AppLogger.Info($"[Ruteo] Copia de la configuración de impresión de la caja {aplicado.CajaOrigen} a "
                + $"{string.Join(", ", aplicado.CajasDestino)} ({aplicado.Partes}) por {Program.UsuarioActual?.Usuario ?? "?"}: "
                + $"{aplicado.ReglasAlta.Count} reglas nuevas, {aplicado.ReglasBaja.Count} quitadas, "
                + $"{aplicado.Forzados.Count} forzados, {aplicado.Cuenta.Count} cuentas.");
            // Invalidated after the commit so later reads see the copied configuration; setting
            // DialogResult closes a modally shown form.
            RuteoImpresionRepo.InvalidarCache();
            DialogResult = DialogResult.OK;
        }

        // ---- Diseño ----------------------------------------------------------

        private IContainer components;
        private LabelControl lblTitulo;
        private TableLayoutPanel tlpOpciones;
        private LabelControl lblOrigen;
        private ComboBoxEdit cmbOrigen;
        private LabelControl lblDestinos;
        private LabelControl lblPartes;
        private CheckEdit chkCategorias;
        private CheckEdit chkForzados;
        private CheckEdit chkCuenta;
        private CheckedListBoxControl chkDestinos;
        private GridControl gridCambios;
        private GridView viewCambios;
        private LabelControl lblResumen;
        private FlowLayoutPanel pnlBotones;
        private SimpleButton btnCancelar;
        private SimpleButton btnCopiar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// In WinForms docking, the control added first (the Fill grid) is laid out last and takes
        /// the space left by the top and bottom panels.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblTitulo = new LabelControl();
            this.tlpOpciones = new TableLayoutPanel();
            this.lblOrigen = new LabelControl();
            this.cmbOrigen = new ComboBoxEdit();
            this.lblDestinos = new LabelControl();
            this.lblPartes = new LabelControl();
            this.chkCategorias = new CheckEdit();
            this.chkForzados = new CheckEdit();
            this.chkCuenta = new CheckEdit();
            this.chkDestinos = new CheckedListBoxControl();
            this.gridCambios = new GridControl();
            this.viewCambios = new GridView();
            this.lblResumen = new LabelControl();
            this.pnlBotones = new FlowLayoutPanel();
            this.btnCancelar = new SimpleButton();
            this.btnCopiar = new SimpleButton();
            this.tlpOpciones.SuspendLayout();
            ((ISupportInitialize)this.cmbOrigen.Properties).BeginInit();
            ((ISupportInitialize)this.chkCategorias.Properties).BeginInit();
            ((ISupportInitialize)this.chkForzados.Properties).BeginInit();
            ((ISupportInitialize)this.chkCuenta.Properties).BeginInit();
            ((ISupportInitialize)this.chkDestinos).BeginInit();
            ((ISupportInitialize)this.gridCambios).BeginInit();
            ((ISupportInitialize)this.viewCambios).BeginInit();
            this.pnlBotones.SuspendLayout();
            this.SuspendLayout();
            //
            // lblTitulo
            //
            this.lblTitulo.AutoSizeMode = LabelAutoSizeMode.Vertical;
            this.lblTitulo.Dock = DockStyle.Top;
            this.lblTitulo.Location = new Point(0, 0);
            this.lblTitulo.Name = "lblTitulo";
            this.lblTitulo.Padding = new Padding(12, 12, 12, 4);
            this.lblTitulo.Size = new Size(900, 44);
            this.lblTitulo.TabIndex = 0;
            this.lblTitulo.Text = "Copiar la configuración de impresión de una caja a otras";
            //
            // tlpOpciones
            //
            this.tlpOpciones.AutoSize = true;
            this.tlpOpciones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.tlpOpciones.ColumnCount = 3;
            this.tlpOpciones.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.tlpOpciones.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));
            this.tlpOpciones.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
            this.tlpOpciones.Controls.Add(this.lblOrigen, 0, 0);
            this.tlpOpciones.Controls.Add(this.cmbOrigen, 1, 0);
            this.tlpOpciones.Controls.Add(this.lblDestinos, 2, 0);
            this.tlpOpciones.Controls.Add(this.lblPartes, 0, 1);
            this.tlpOpciones.Controls.Add(this.chkCategorias, 1, 1);
            this.tlpOpciones.Controls.Add(this.chkForzados, 1, 2);
            this.tlpOpciones.Controls.Add(this.chkCuenta, 1, 3);
            this.tlpOpciones.Controls.Add(this.chkDestinos, 2, 1);
            this.tlpOpciones.Dock = DockStyle.Top;
            this.tlpOpciones.Location = new Point(0, 44);
            this.tlpOpciones.Name = "tlpOpciones";
            this.tlpOpciones.Padding = new Padding(8, 2, 8, 6);
            this.tlpOpciones.RowCount = 4;
            this.tlpOpciones.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpOpciones.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpOpciones.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpOpciones.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpOpciones.SetRowSpan(this.chkDestinos, 3);
            this.tlpOpciones.Size = new Size(900, 118);
            this.tlpOpciones.TabIndex = 1;
            //
            // lblOrigen
            //
            this.lblOrigen.Anchor = AnchorStyles.Left;
            this.lblOrigen.Location = new Point(11, 9);
            this.lblOrigen.Margin = new Padding(3, 3, 8, 3);
            this.lblOrigen.Name = "lblOrigen";
            this.lblOrigen.Size = new Size(62, 16);
            this.lblOrigen.TabIndex = 0;
            this.lblOrigen.Text = "Copiar de:";
            //
            // cmbOrigen
            //
            this.cmbOrigen.Dock = DockStyle.Fill;
            this.cmbOrigen.Location = new Point(104, 5);
            this.cmbOrigen.Name = "cmbOrigen";
            this.cmbOrigen.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            this.cmbOrigen.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            this.cmbOrigen.Size = new Size(345, 22);
            this.cmbOrigen.TabIndex = 1;
            this.cmbOrigen.SelectedIndexChanged += new EventHandler(this.cmbOrigen_SelectedIndexChanged);
            //
            // lblDestinos
            //
            this.lblDestinos.Anchor = AnchorStyles.Left;
            this.lblDestinos.Location = new Point(455, 9);
            this.lblDestinos.Name = "lblDestinos";
            this.lblDestinos.Size = new Size(84, 16);
            this.lblDestinos.TabIndex = 2;
            this.lblDestinos.Text = "A estas cajas:";
            //
            // lblPartes
            //
            this.lblPartes.Anchor = AnchorStyles.Left;
            this.lblPartes.Location = new Point(11, 35);
            this.lblPartes.Margin = new Padding(3, 3, 8, 3);
            this.lblPartes.Name = "lblPartes";
            this.lblPartes.Size = new Size(82, 16);
            this.lblPartes.TabIndex = 3;
            this.lblPartes.Text = "Qué se copia:";
            //
            // chkCategorias
            //
            this.chkCategorias.Dock = DockStyle.Fill;
            this.chkCategorias.Location = new Point(104, 33);
            this.chkCategorias.Name = "chkCategorias";
            this.chkCategorias.Properties.Caption = "Categorías";
            this.chkCategorias.Size = new Size(345, 22);
            this.chkCategorias.TabIndex = 4;
            this.chkCategorias.CheckedChanged += new EventHandler(this.chkParte_CheckedChanged);
            //
            // chkForzados
            //
            this.chkForzados.Dock = DockStyle.Fill;
            this.chkForzados.Location = new Point(104, 61);
            this.chkForzados.Name = "chkForzados";
            this.chkForzados.Properties.Caption = "Artículos forzados";
            this.chkForzados.Size = new Size(345, 22);
            this.chkForzados.TabIndex = 5;
            this.chkForzados.CheckedChanged += new EventHandler(this.chkParte_CheckedChanged);
            //
            // chkCuenta
            //
            this.chkCuenta.Dock = DockStyle.Fill;
            this.chkCuenta.Location = new Point(104, 89);
            this.chkCuenta.Name = "chkCuenta";
            this.chkCuenta.Properties.Caption = "Cuenta del cliente";
            this.chkCuenta.Size = new Size(345, 22);
            this.chkCuenta.TabIndex = 6;
            this.chkCuenta.CheckedChanged += new EventHandler(this.chkParte_CheckedChanged);
            //
            // chkDestinos
            //
            this.chkDestinos.CheckOnClick = true;
            this.chkDestinos.Dock = DockStyle.Fill;
            this.chkDestinos.Location = new Point(455, 33);
            this.chkDestinos.Name = "chkDestinos";
            this.chkDestinos.Size = new Size(434, 78);
            this.chkDestinos.TabIndex = 7;
            this.chkDestinos.ItemCheck += new DevExpress.XtraEditors.Controls.ItemCheckEventHandler(this.chkDestinos_ItemCheck);
            //
            // gridCambios
            //
            this.gridCambios.Dock = DockStyle.Fill;
            this.gridCambios.Location = new Point(0, 162);
            this.gridCambios.MainView = this.viewCambios;
            this.gridCambios.Name = "gridCambios";
            this.gridCambios.Size = new Size(900, 340);
            this.gridCambios.TabIndex = 2;
            this.gridCambios.ViewCollection.AddRange(new BaseView[] { this.viewCambios });
            //
            // viewCambios
            //
            this.viewCambios.GridControl = this.gridCambios;
            this.viewCambios.Name = "viewCambios";
            this.viewCambios.OptionsBehavior.Editable = false;
            this.viewCambios.OptionsView.ColumnAutoWidth = false;
            this.viewCambios.OptionsView.ShowGroupPanel = false;
            this.viewCambios.OptionsView.ShowIndicator = false;
            this.viewCambios.RowCellStyle += new RowCellStyleEventHandler(this.viewCambios_RowCellStyle);
            //
            // lblResumen
            //
            this.lblResumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblResumen.Appearance.Options.UseTextOptions = true;
            this.lblResumen.AutoSizeMode = LabelAutoSizeMode.Vertical;
            this.lblResumen.Dock = DockStyle.Bottom;
            this.lblResumen.Location = new Point(0, 502);
            this.lblResumen.Name = "lblResumen";
            this.lblResumen.Padding = new Padding(12, 6, 12, 2);
            this.lblResumen.Size = new Size(900, 28);
            this.lblResumen.TabIndex = 3;
            //
            // pnlBotones
            //
            this.pnlBotones.Controls.Add(this.btnCancelar);
            this.pnlBotones.Controls.Add(this.btnCopiar);
            this.pnlBotones.Dock = DockStyle.Bottom;
            this.pnlBotones.FlowDirection = FlowDirection.RightToLeft;
            this.pnlBotones.Location = new Point(0, 530);
            this.pnlBotones.Name = "pnlBotones";
            this.pnlBotones.Padding = new Padding(8, 6, 8, 8);
            this.pnlBotones.Size = new Size(900, 60);
            this.pnlBotones.TabIndex = 4;
            //
            // btnCancelar
            //
            this.btnCancelar.DialogResult = DialogResult.Cancel;
            this.btnCancelar.Location = new Point(778, 9);
            this.btnCancelar.Name = "btnCancelar";
            this.btnCancelar.Size = new Size(106, 40);
            this.btnCancelar.TabIndex = 1;
            this.btnCancelar.Text = "Cancelar";
            //
            // btnCopiar
            //
            this.btnCopiar.Location = new Point(666, 9);
            this.btnCopiar.Name = "btnCopiar";
            this.btnCopiar.Size = new Size(106, 40);
            this.btnCopiar.TabIndex = 0;
            this.btnCopiar.Text = "Copiar";
            this.btnCopiar.Click += new EventHandler(this.btnCopiar_Click);
            //
            // FrmPuntoCopiarCaja
            //
            this.CancelButton = this.btnCancelar;
            this.ClientSize = new Size(900, 590);
            this.Controls.Add(this.gridCambios);
            this.Controls.Add(this.tlpOpciones);
            this.Controls.Add(this.lblTitulo);
            this.Controls.Add(this.lblResumen);
            this.Controls.Add(this.pnlBotones);
            this.MinimizeBox = false;
            this.MinimumSize = new Size(520, 440);
            this.Name = "FrmPuntoCopiarCaja";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Copiar de una caja a otra";
            this.Load += new EventHandler(this.FrmPuntoCopiarCaja_Load);
            this.tlpOpciones.ResumeLayout(false);
            this.tlpOpciones.PerformLayout();
            ((ISupportInitialize)this.cmbOrigen.Properties).EndInit();
            ((ISupportInitialize)this.chkCategorias.Properties).EndInit();
            ((ISupportInitialize)this.chkForzados.Properties).EndInit();
            ((ISupportInitialize)this.chkCuenta.Properties).EndInit();
            ((ISupportInitialize)this.chkDestinos).EndInit();
            ((ISupportInitialize)this.gridCambios).EndInit();
            ((ISupportInitialize)this.viewCambios).EndInit();
            this.pnlBotones.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
