using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraTreeList;
using IxriZo.Core.Catalogos;
using IxriZo.Helpers;

namespace IxriZo.Edicion
{
    /// <summary>
    /// Amarre del <see cref="CatalogoCrudBar"/> a una pantalla: el servicio con su esquema detectado,
    /// el complemento (<see cref="CatalogoComplemento"/>) y la huella de cambios de la pantalla, todo
    /// armado por un solo método —<see cref="Montar"/>— que también deja oculta la botonera propia de la pantalla.
    /// Si <c>Montar</c> devuelve <c>null</c> la barra no se monta y las botoneras propias siguen donde estaban.
    /// </summary>
    public sealed class CatalogoCrudEnganche
    {
        private static readonly ConditionalWeakTable<Form, CatalogoCrudEnganche> _porFormulario = new ConditionalWeakTable<Form, CatalogoCrudEnganche>();
        private readonly HuellaPantalla _huella;

        /// <summary>El servicio sobre la tabla principal detectada.</summary>
        public CatalogoCrudService Servicio { get; }

        /// <summary>El complemento sobre las tablas que comparten la id; puede ser nulo.</summary>
        public CatalogoComplemento Complemento { get; }

        /// <summary>La barra montada sobre la pantalla.</summary>
        public CatalogoCrudBar Barra { get; }

        /// <summary>
        /// Paso propio de la pantalla que la barra invoca al guardar. Sin asignar cuenta como <c>false</c>.
        /// </summary>
        public Func<bool> EntregaAlGuardar { get; set; }

        private CatalogoCrudEnganche(CatalogoCrudService servicio, CatalogoComplemento complemento, CatalogoCrudBar barra, HuellaPantalla huella)
        {
            Servicio = servicio;
            Complemento = complemento;
            Barra = barra;
            _huella = huella;
        }

        /// <summary>
        /// El enganche de un formulario, o <c>null</c> si no llamó a <see cref="Montar"/>.
        /// </summary>
        internal static CatalogoCrudEnganche De(Form form)
        {
            CatalogoCrudEnganche enganche;
            // A null form yields null without touching the table.
            return form != null && _porFormulario.TryGetValue(form, out enganche) ? enganche : null;
        }

        /// <summary>
        /// Quita controles de la huella de la pantalla: su contenido deja de contar como cambio.
        /// Se llama justo después de <see cref="Montar"/>.
        /// </summary>
        public void ExcluirDeHuella(params Control[] controles)
        {
            _huella.Excluir(controles);
        }

        /// <summary>
        /// Vuelve a tomar la referencia de cambios —la pantalla recargó un registro a la vista y su contenido
        /// tiene que contar desde ahora como lo archivado— y repinta la barra.
        /// </summary>
        public void TomarHuella()
        {
            _huella.Tomar();
            Barra.Refrescar();
        }

        /// <summary>
        /// Hay cambios por tomar en la pantalla: controles con valor distinto del de la referencia y filas
        /// distintas en sus rejillas.
        /// </summary>
        internal bool HayCambios()
        {
            return _huella.HayCambios();
        }

        /// <summary>
        /// Monta la barra de CRUD sobre la pantalla y oculta sus botoneras propias.
        /// </summary>
        /// <param name="form">La pantalla que recibe la barra.</param>
        /// <param name="tablas">Las tablas que comparten la id, la principal de la pantalla primero; se usa el primer esquema que se pueda leer.</param>
        /// <param name="idActual">Delegado que da la id cargada del registro a la vista.</param>
        /// <param name="guardar">Lo que la pantalla hace al guardar: devuelve la id de la fila principal o <c>null</c> si no se guardó.</param>
        /// <param name="ir">Lo que la pantalla hace al buscar/ir a un registro: carga el registro a la vista.</param>
        /// <param name="yaCubiertas">Las propiedades que el formulario ya cubre por su cuenta; se pasan al complemento.</param>
        /// <param name="puedeEliminar">Opcional: da el veredicto del botón Eliminar.</param>
        /// <param name="botonesPropios">Las botoneras propias de la pantalla, que se ocultan.</param>
        /// <returns>El enganche creado, o <c>null</c> si el esquema no se detecta o el montaje falla.</returns>
        public static CatalogoCrudEnganche Montar(XtraForm form, string[] tablas, Func<int?> idActual, Func<int?> guardar, Action<int?> ir, string[] yaCubiertas, Func<bool> puedeEliminar, params Control[] botonesPropios)
        {
            try
            {
                CatalogoEsquema esquema = CatalogoEsquema.LeerPrimera(tablas);
                if (esquema == null) return null;
                CatalogoCrudService servicio = new CatalogoCrudService(esquema);
                CatalogoComplemento complemento = CatalogoComplemento.Montar(form, esquema, yaCubiertas);
                CatalogoCrudBar barra = null;
                // This stays null until the enganche is built below. A save that runs before that
                // treats `EntregaAlGuardar` as false.
                CatalogoCrudEnganche creado = null;
                // The lambda captures the local `barra`, which is still null here. It reads it on
                // every walk, so the bar's own controls drop out of the fingerprint once
                // `CatalogoCrudBar.Montar` has assigned it.
                HuellaPantalla huella = new HuellaPantalla(form, c => barra != null && barra.Contiene(c));
                CatalogoCrudOpciones opciones = new CatalogoCrudOpciones
                {
                    Servicio = servicio,
                    IdActual = idActual,
                    // El complemento se guarda después de la fila principal.
                    Guardar = delegate
                    {
                        int? id = guardar();
                        // A null id means the main row was not saved, so the complement is never
                        // touched and the reference is not taken again.
                        if (id == null) return false;
                        string motivo = complemento?.Faltante();
                        // When data is missing, the save reports failure and the reference is not
                        // retaken, so the screen still counts as changed.
                        if (motivo != null)
                        {
                            XtraMessageBox.Show(motivo, "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return false;
                        }
                        string error;
                        // When the complement fails, the save still counts as successful. The main
                        // row is already stored, so the code falls through to refresh ids and
                        // retake the reference.
                        if (complemento != null && !complemento.Guardar(id.Value, out error))
                        {
                            XtraMessageBox.Show("Los datos principales se guardaron, pero no se pudieron guardar los de «Otros datos»: " + (error ?? "error desconocido"), "Guardado parcial", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        // The ids are reloaded after a save so the service sees a row that was
                        // just created.
                        servicio.RecargarIds();
                        // Guardado con éxito: lo que queda en la pantalla cuenta desde ahora como lo archivado.
                        huella.Tomar();
                        barra?.Refrescar();
                        return true;
                    },
                    Ir = delegate(int? id)
                    {
                        ir(id);
                        complemento?.MostrarPorId(id);
                        // También tras buscar: lo que la recarga deja puesto es lo archivado, no un cambio hecho por la gente.
                        huella.Tomar();
                    },
                    // La huella compara cada control editable y las filas de las rejillas contra la última referencia tomada.
                    HayCambios = huella.HayCambios,
                    PuedeEliminar = puedeEliminar,
                    // Lo propio de la pantalla en el guardado lo pone EntregaAlGuardar del enganche.
                    EntregaAlGuardar = delegate { return creado != null && creado.EntregaAlGuardar != null && creado.EntregaAlGuardar(); }
                };
                ICatalogoSoloConsulta pedido = form as ICatalogoSoloConsulta;
                opciones.SoloConsulta = pedido != null && pedido.SoloConsulta;
                barra = CatalogoCrudBar.Montar(form, opciones);
                // The complement has to show the loaded record before the first reference is
                // taken. Otherwise its empty editors would be recorded as the archived state.
                complemento?.MostrarPorId(idActual());
                huella.Tomar();
                // This is a copy of the mounted bar for the Shown handler, so that handler holds a
                // reference it can use without a null check.
                CatalogoCrudBar barraMontada = barra;
                // La huella también se toma al mostrarse: lo que el formulario pone al crearse es el estado archivado de la pantalla.
                form.Shown += delegate { huella.Tomar(); barraMontada.Refrescar(); };
                CatalogoCrudEnganche enganche = new CatalogoCrudEnganche(servicio, complemento, barra, huella);
                creado = enganche;
                // The table holds the form weakly, so this entry does not keep a closed form
                // alive. Mounting again on the same form replaces the earlier enganche.
                _porFormulario.AddOrUpdate(form, enganche);
                // Las botoneras propias se ocultan ya montada la barra: si algo falla antes, la pantalla conserva las suyas.
                CatalogoCrudBar.OcultarBotonesPropios(botonesPropios);
                return enganche;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[CatalogoCrudEnganche] " + tablas[0] + ": " + ex.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// La marca de cambios de una pantalla: cada editor reduce su valor a un texto, cada lista de casillas sus
    /// casillas y cada rejilla editable las filas de su tabla. Los árboles editables o con casillas y las tablas
    /// clásicas editables no se saben leer y cuentan siempre como cambio.
    /// </summary>
    internal sealed class HuellaPantalla
    {
        private readonly Control _raiz;
        private readonly Func<Control, bool> _esDeLaBarra;
        /// <summary>
        /// Controls are keyed by identity, so two controls that compare equal still get separate
        /// entries.
        /// </summary>
        private readonly HashSet<Control> _excluidos = new HashSet<Control>(ReferenceEqualityComparer.Instance);
        private Dictionary<object, string> _referencia;

        internal HuellaPantalla(Control raiz, Func<Control, bool> esDeLaBarra)
        {
            _raiz = raiz ?? throw new ArgumentNullException(nameof(raiz));
            _esDeLaBarra = esDeLaBarra ?? (c => false);
        }

        /// <summary>
        /// Deja fuera de la huella los controles dados; si ya había referencia, la vuelve a tomar.
        /// </summary>
        internal void Excluir(params Control[] controles)
        {
            if (controles == null) return;
            foreach (Control c in controles)
            {
                if (c != null) _excluidos.Add(c);
            }
            // The reference is retaken with the exclusions in place. Otherwise the removed keys
            // would show up as a difference against the old reference.
            if (_referencia != null) Tomar();
        }

        internal void Tomar()
        {
            // The flag for unreadable controls is discarded here because `HayCambios` checks it on
            // every comparison anyway.
            _referencia = Leer(out _);
        }

        internal bool HayCambios()
        {
            // Before the first reference is taken, the screen never reports changes.
            if (_referencia == null) return false;
            Dictionary<object, string> actual = Leer(out bool sinLeer);
            // One unreadable control makes the screen count as changed on every check, whatever
            // the other values are.
            if (sinLeer) return true;
            return HuellaCaptura.HayDiferencias(_referencia, actual);
        }

        internal Dictionary<object, string> Leer(out bool sinLeer)
        {
            sinLeer = false;
            Dictionary<object, string> huella = new Dictionary<object, string>(ReferenceEqualityComparer.Instance);
            Recorrer(_raiz, huella, ref sinLeer);
            return huella;
        }

        private void Recorrer(Control padre, Dictionary<object, string> h, ref bool sinLeer)
        {
        foreach (Control control in padre.Controls)
            {
                if (_excluidos.Contains(control)) continue;
                if (_esDeLaBarra(control)) continue;
                // Grids, checked lists, trees and classic tables are handled whole, and the walk
                // does not go into their children.
                if (control is GridControl grid) { LeerRejilla(grid, h, ref sinLeer); continue; }
                if (control is CheckedListBoxControl lista) { h[lista] = Casillas(lista); continue; }
                if (control is TreeList arbol)
                {
                    // Un árbol editable o con casillas no se sabe leer: cuenta como cambio.
                    if (arbol.OptionsBehavior.Editable || arbol.OptionsView.CheckBoxStyle != DefaultNodeCheckBoxStyle.Default) sinLeer = true;
                    continue;
                }
            if (control is DataGridView tabla)
            {
                // Las tablas clásicas de solo lectura se omiten; las editables no se saben leer y cuentan como cambio.
                if (tabla.ReadOnly) continue;
                sinLeer = true;
                continue;
            }
                // Editors are recorded and their children are still walked, so nested containers
                // inside an editor are covered.
                if (control is BaseEdit editor) h[editor] = Valor(editor);
                if (control.HasChildren) Recorrer(control, h, ref sinLeer);
            }
        }

        private static string Valor(BaseEdit editor)
        {
            object v = editor.EditValue;
            // An image is compared by object identity, not by its pixels. Assigning a new image
            // with identical content still counts as a change.
            if (v is Image img) return "img:" + RuntimeHelpers.GetHashCode(img).ToString(CultureInfo.InvariantCulture);
            return HuellaCaptura.Normalizar(v);
        }

        private static string Casillas(CheckedListBoxControl lista)
        {
            StringBuilder sb = new StringBuilder();
        for (int i = 0; i < lista.ItemCount; i++)
            {
                if (i > 0) sb.Append('|');
                // Each item is written as value:state, using the numeric CheckState (0 unchecked,
                // 1 checked, 2 indeterminate).
                sb.Append(HuellaCaptura.Normalizar(lista.GetItemValue(i))).Append(':').Append((int)lista.GetItemCheckState(i));
            }
            // The count prefix separates lists of different lengths. For example, two items give
            // "2#a:1|b:0".
            return lista.ItemCount.ToString(CultureInfo.InvariantCulture) + "#" + sb;
        }

        /// <summary>
        /// Lee una rejilla editable contra su tabla: cierra la edición en curso y toma los valores de cada fila no borrada.
        /// Si la rejilla tiene un origen de datos que no es una tabla reconocible, cuenta como cambio.
        /// </summary>
        private static void LeerRejilla(GridControl grid, Dictionary<object, string> h, ref bool sinLeer)
        {
            // Non-GridView views, non-editable grids and read-only grids add no entry at all, so
            // they never produce a difference.
            if (!(grid.MainView is GridView vista) || !vista.OptionsBehavior.Editable || vista.OptionsBehavior.ReadOnly) return;
            try
            {
                // This commits the cell being edited into the table. Without it, a value that is
                // typed but not yet committed would be missed.
                vista.CloseEditor();
                vista.UpdateCurrentRow();
            }
            catch (Exception ex) { AppLogger.Debug("[HuellaPantalla] cerrar la edición de la rejilla: " + ex.Message); }
            DataTable t = grid.DataSource switch
            {
                DataTable d => d,
                DataView v => v.Table,
                DataSet ds when !string.IsNullOrEmpty(grid.DataMember) && ds.Tables.Contains(grid.DataMember) => ds.Tables[grid.DataMember],
                BindingSource bs => bs.DataSource switch
                {
                    DataTable d => d,
                    DataView v => v.Table,
                    DataSet ds when !string.IsNullOrEmpty(bs.DataMember) && ds.Tables.Contains(bs.DataMember) => ds.Tables[bs.DataMember],
                    _ => null
                },
                _ => null
            };
            // A grid with no data source has nothing to compare and adds no entry. A source that
            // is not a recognizable table makes the grid unreadable.
            if (t == null) { if (grid.DataSource != null) sinLeer = true; return; }
            List<IReadOnlyList<object>> renglones = new List<IReadOnlyList<object>>();
            // Values of a Deleted row cannot be read, so deleted rows are skipped. A deletion
            // still shows up as one row fewer.
            foreach (DataRow r in t.Rows) if (r.RowState != DataRowState.Deleted) renglones.Add(r.ItemArray);
            h[grid] = HuellaCaptura.DeRenglones(renglones);
        }
    }
}
