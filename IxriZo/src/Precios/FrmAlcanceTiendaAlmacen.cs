using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Franquicias;
using IxriZo.Diagnostico;
using IxriZo.Helpers;

namespace IxriZo.Precios
{
    /// <summary>
    /// Fija el <b>alcance</b> de una promoción o de una SUSPENSIÓN: una lista de tiendas, una de almacenes
    /// y una de niveles de precio, cada una con las no marcadas aplicando en TODAS (<see cref="AlcancePromocion"/>).
    ///
    /// LAS LISTAS: las tiendas y los almacenes se leen de su catálogo como ACTIVOS, pero además se aceptan
    /// LOS YA GUARDADOS aunque estén inactivos (aparecen tildados y marcados como inactivos). De ese modo un
    /// alcance existente no se pierde al abrir el diálogo.
    /// </summary>
    public sealed partial class FrmAlcanceTiendaAlmacen : XtraForm
    {
        /// <summary>Tiendas elegidas; vacía = todas.</summary>
        public List<int> Tiendas { get; private set; }

        /// <summary>Almacenes elegidos; vacía = todos.</summary>
        public List<int> Almacenes { get; private set; }

        /// <summary>Niveles de precio elegidos; vacía = todos. Se ofrecen los niveles que existen en
        /// <c>dbo.Precios</c> más los ya guardados en el alcance aunque hoy no tengan precios cargados.</summary>
        public List<int> Niveles { get; private set; }

        private readonly UsuarioPromociones _usuario;
        private bool _sinAlmacenes; // las suspensiones NO llevan almacén.

        public FrmAlcanceTiendaAlmacen(IEnumerable<int> tiendasSel, IEnumerable<int> almacenesSel,
                                       IEnumerable<int> nivelesSel = null, UsuarioPromociones usuario = null)
        {
            // A null argument becomes an empty list, which means "all" for that dimension.
            Tiendas = tiendasSel?.ToList() ?? new List<int>();
            Almacenes = almacenesSel?.ToList() ?? new List<int>();
            Niveles = nivelesSel?.ToList() ?? new List<int>();
            // Without a user, no restriction applies.
            _usuario = usuario ?? UsuarioPromociones.SinRestriccion;
            InitializeComponent();
        }

        /// <summary>Oculta la columna de almacenes (las suspensiones NO llevan almacén).</summary>
        public FrmAlcanceTiendaAlmacen SinAlmacenes()
        {
            _sinAlmacenes = true;
            // Clearing this here means the result has no warehouses even if the constructor
            // received some.
            Almacenes = new List<int>();
            lblA.Visible = false;
            _clbAlmacenes.Visible = false;
            tlpRaiz.SuspendLayout();
            // The hidden column keeps its cell but gets 0 width, and the other two split the form
            // 50/50.
            tlpRaiz.ColumnStyles[0] = new ColumnStyle(SizeType.Percent, 50F);
            tlpRaiz.ColumnStyles[1] = new ColumnStyle(SizeType.Absolute, 0F);
            tlpRaiz.ColumnStyles[2] = new ColumnStyle(SizeType.Percent, 50F);
            tlpRaiz.ResumeLayout(true);
            Text = "Alcance: tiendas y niveles de precio";
            return this;
        }

        /// <summary>
        /// The load runs when the form is shown, so SinAlmacenes() must be called before showing
        /// the dialog for the warehouse column to be skipped.
        /// </summary>
        private void FrmAlcanceTiendaAlmacen_Load(object sender, EventArgs e) => Cargar();

        private void Cargar()
        {
            lblInfo.Text = AlcancePromocion.Leyenda(_usuario);
            try
            {
                // A null permitted set means no filter: every active or saved store is listed.
                CargarLista(_clbTiendas, "Tiendas", "IdTienda", Tiendas,
                    _usuario.Restringido ? _usuario.Tiendas : (IReadOnlyCollection<int>?)null);
                if (!_sinAlmacenes)
                    CargarLista(_clbAlmacenes, "Almacenes", "IdAlmacen", Almacenes,
                        _usuario.Restringido ? _usuario.Almacenes : (IReadOnlyCollection<int>?)null);
                CargarNiveles();
            }
            catch (Exception ex)
            {
                // Se informa y se desactiva Aceptar: con las listas sin cargar, aceptar dejaría el alcance
                // aplicando en TODAS.
                btnOk.Enabled = false;
                // The returned folio is shown in the legend so the user can refer to this error
                // later.
                string folio = ErroresUi.Mostrar(this, "FrmAlcanceTiendaAlmacen.Cargar",
                    "No se pudieron leer las tiendas, los almacenes o los niveles de precio, así que el alcance no " +
                    "se puede cambiar ahora.", ex);
                lblInfo.Text = "No se pudo leer el catálogo (folio " + folio + "). Cierre esta ventana y vuelva a " +
                               "intentarlo; el alcance no cambió.";
            }
        }

        /// <summary>Carga un catálogo de CHECKBOX (tiendas o almacenes). <paramref name="permitidos"/> no nulo
        /// limita la lista a los que el usuario puede ver; los ya guardados no permitidos NO se añaden.
        /// <para>Se listan los ACTIVOS y, además, los que ya están GUARDADOS aunque estén inactivos.</para></summary>
        private static void CargarLista(CheckedListBoxControl clb, string tabla, string colId,
            ICollection<int> seleccion, IReadOnlyCollection<int>? permitidos)
        {
            clb.Items.Clear();
            // Only positive, distinct ids go into the IN list. With no saved ids the OR clause is
            // dropped entirely, which keeps an empty "IN ()" out of the SQL.
            List<int> sel = seleccion.Where(i => i > 0).Distinct().ToList();
            string extra = sel.Count == 0 ? ""
                : $" OR {colId} IN ({string.Join(",", sel)})"; // ints validados, sin entrada de usuario
            using var cn = SqlConnectionFactory.OpenNew("CargarLista");
            using var cmd = new SqlCommand(
                $"SELECT {colId}, Nombre, CAST(ISNULL(Activo,1) AS BIT) AS Activo FROM {tabla} " +
                $"WHERE ISNULL(Activo,1)=1{extra} ORDER BY Nombre", cn);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                int id = Convert.ToInt32(rd[colId]);
                // Ids outside the user's permitted set are skipped even when they were saved, so
                // they never show up in the list.
                if (permitidos != null && !permitidos.Contains(id))
                    continue; // no se ofrece lo que el usuario no ve
                string nombre = rd["Nombre"]?.ToString() ?? id.ToString();
                // Activo is cast to BIT, so the reader returns a bool here. A NULL Activo counts
                // as active and gets no suffix.
                if (rd["Activo"] is bool activo && !activo)
                    nombre += " (inactiva)";
                clb.Items.Add(new CheckedListBoxItem(id, nombre, Marca(seleccion.Contains(id))));
            }
        }

        /// <summary>Carga la lista de NIVELES DE PRECIO: los que ya existen en el sistema (dbo.Precios) más los
        /// que estén ya guardados en el alcance aunque no tengan precios cargados hoy.</summary>
        private void CargarNiveles()
        {
            _clbNiveles.Items.Clear();
            var vistos = new HashSet<int>();
            using (var cn = SqlConnectionFactory.OpenNew("CargarNiveles"))
            {
                using var cmd = new SqlCommand(
                    "SELECT DISTINCT ISNULL(NivelPrecio,1) AS N FROM dbo.Precios ORDER BY 1", cn);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    int nivel = Convert.ToInt32(rd["N"]);
                    // vistos removes duplicates. A NULL NivelPrecio is read as level 1, so an
                    // explicit 1 and a NULL both map to the same single item.
                    if (vistos.Add(nivel))
                        _clbNiveles.Items.Add(new CheckedListBoxItem(nivel, $"Nivel {nivel}",
                            Marca(Niveles.Contains(nivel))));
                }
            }

            // Nivel guardado que no figura en el catálogo actual: no se descarta.
            foreach (int v in Niveles.Where(n => n > 0 && !vistos.Contains(n)).Distinct().OrderBy(n => n))
            {
                // Saved levels with no prices are added already ticked. They stay in Niveles after
                // Aceptar unless the user unticks them.
                vistos.Add(v);
                _clbNiveles.Items.Add(new CheckedListBoxItem(v, $"Nivel {v} (sin precios)", CheckState.Checked));
            }

            // With an empty dbo.Precios, level 1 is still offered, so this column never shows an
            // empty list.
            if (_clbNiveles.Items.Count == 0)
                _clbNiveles.Items.Add(new CheckedListBoxItem(1, "Nivel 1", Marca(Niveles.Contains(1))));
        }

        private static CheckState Marca(bool marcada) =>
            marcada ? CheckState.Checked : CheckState.Unchecked;

        /// <summary>
        /// btnOk has DialogResult.OK, so the form closes after this handler runs. The properties
        /// are therefore already filled when the caller reads them.
        /// </summary>
        private void BtnOk_Click(object sender, EventArgs e) => Recolectar();

        private void Recolectar()
        {
            Tiendas = RecolectarChecked(_clbTiendas);
            // Kept empty when the column is hidden, even though the control still exists.
            Almacenes = _sinAlmacenes ? new List<int>() : RecolectarChecked(_clbAlmacenes);
            Niveles = RecolectarChecked(_clbNiveles);
        }

        private static List<int> RecolectarChecked(CheckedListBoxControl clb)
        {
            var l = new List<int>();
            foreach (CheckedListBoxItem it in clb.Items)
                if (it.CheckState == CheckState.Checked && it.Value is int id) l.Add(id);
            return l;
        }
    }
}
