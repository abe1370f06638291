using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Inventario
{
    /// <summary>
    /// Catálogo de UBICACIONES físicas de cada almacén: «Rack 1», «Pasillo A-3», «Zona de recibo»…
    /// Cada ubicación tiene un código (lo que se teclea al contar), un nombre, el orden del
    /// recorrido físico y si está activa.
    ///
    /// Se lee y se guarda con UbicacionesService.
    /// </summary>
    public partial class FrmUbicacionesAlmacen : XtraForm
    {
        private const string Titulo = "Ubicaciones del almacén";

        bool _cargando;
        // Se activa sólo cuando el catálogo se leyó de verdad. Sin esto una lectura que falla
        // deja habilitado «Nueva» sobre un catálogo cuyo estado se desconoce.
        bool _catalogoLeido;

        /// <summary>
        /// Zero when nothing is chosen or the value is not an int. Every action treats zero as "no
        /// warehouse".
        /// </summary>
        int IdAlmacen => lueAlmacen.EditValue is int id ? id : 0;

        public FrmUbicacionesAlmacen() { InitializeComponent(); ConfigurarUi(); }

        void ConfigurarUi()
        {
            TemaTouch.AccionPrincipal(btnGuardar);
            TemaTouch.AccionPeligrosa(btnEliminar);

            HabilitarAcciones();
        }

        void FrmUbicacionesAlmacen_Load(object sender, EventArgs e) => CargarAlmacenes();

        void lueAlmacen_EditValueChanged(object sender, EventArgs e)
        {
            if (_cargando) return;
            Cargar();
        }

        void btnNueva_Click(object sender, EventArgs e) => Agregar();
        void btnGuardar_Click(object sender, EventArgs e) => Guardar();
        void btnActivar_Click(object sender, EventArgs e) => AlternarActivo();
        void btnEliminar_Click(object sender, EventArgs e) => Eliminar();
        void view_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e) => HabilitarAcciones();

        // Sin un almacén elegido y un catálogo leído no se puede agregar ni guardar; activar y
        // eliminar además necesitan una fila enfocada.
        void HabilitarAcciones()
        {
            bool alta = _catalogoLeido && IdAlmacen > 0;
            // GetDataRow can return null for handles that are not data rows, such as a group row.
            // Activar/Eliminar only enable over a real row.
            bool sobreFila = alta && view.FocusedRowHandle >= 0 && view.GetDataRow(view.FocusedRowHandle) != null;
            btnNueva.Enabled = alta;
            btnGuardar.Enabled = alta;
            btnActivar.Enabled = sobreFila;
            btnEliminar.Enabled = sobreFila;
        }

        /// <summary>
        /// ¿Existe la tabla del catálogo? Si no está, se AVISA y se dice por dónde actualizar,
        /// en vez de mostrar un módulo que nace dañado.
        /// </summary>
        bool EsquemaListo()
        {
            if (UbicacionesService.Disponible()) return true;

            var sonda = SondaEsquema.Preguntar("FrmUbicacionesAlmacen.Esquema",
                "SELECT CASE WHEN OBJECT_ID('dbo.UbicacionesAlmacen','U') IS NULL THEN 0 ELSE 1 END");
            if (sonda.Disponible)
            {
                // Respuesta fresca: una eventual respuesta cacheada de antes del alta queda atrás.
                UbicacionesService.Invalidar();
                return true;
            }

            SondaEsquema.Avisar(this, sonda, "FrmUbicacionesAlmacen.Esquema",
                "Esta base todavía no tiene el catálogo de ubicaciones.\n\n" +
                "Ejecute Administración → Verificar / Reparar tablas y vuelva a abrir esta pantalla.",
                Titulo, MessageBoxIcon.Information);
            return false;
        }

        void CargarAlmacenes()
        {
            // Closing is deferred with BeginInvoke until Load returns, so the form never shows an
            // empty catalogue when the table is missing.
            if (!EsquemaListo()) { BeginInvoke(new Action(Close)); return; }

            try
            {
                // Raised while the lookup gets its DataSource and default warehouse, so
                // EditValueChanged does not fire Cargar once per assignment. Cargar then runs a
                // single time below, after the flag is cleared.
                _cargando = true;
                var dt = UbicacionesService.ObtenerAlmacenes();
                lueAlmacen.Properties.DataSource = dt;
                // The default warehouse is applied only when there is at least one warehouse to
                // pick.
                if (dt.Rows.Count > 0) AlmacenPredeterminado.Aplicar(lueAlmacen, dt, "IdAlmacen");
                _cargando = false;

                // With no default warehouse the grid stays unbound. Only the buttons are
                // refreshed, leaving them disabled.
                if (IdAlmacen > 0) Cargar();
                else HabilitarAcciones();
            }
            catch (Exception ex)
            {
                _cargando = false;
                ErroresUi.Mostrar(this, "FrmUbicacionesAlmacen.CargarAlmacenes",
                    "No se pudo consultar la lista de almacenes.", ex);
                _catalogoLeido = false;
                _dt = new DataTable();
                grid.DataSource = null;
            }
            finally { HabilitarAcciones(); }
        }

        DataTable _dt = new DataTable();

        void Cargar()
        {
            // Arranca «no leído» y SÓLO se activa al terminar la lectura.
            _catalogoLeido = false;
            try
            {
                if (IdAlmacen <= 0)
                {
                    _dt       = new DataTable();
                    grid.DataSource = null;
                    return;
                }
                var dt = UbicacionesService.ObtenerUbicaciones(IdAlmacen, soloActivas:false);
                // A result without the IdUbicacion column counts as "not read". The grid stays
                // empty and Nueva/Guardar stay off instead of editing a table shaped differently
                // from what Guardar expects.
                _catalogoLeido = dt.Columns.Contains("IdUbicacion");
                _dt = _catalogoLeido ? dt : new DataTable();
                grid.DataSource = _catalogoLeido ? (object)_dt : null;

                // Sin el aviso, Nueva/Guardar/Activar bajaban sin que nadie entendiera por qué la
                // lista estaba en blanco.
                if (!_catalogoLeido)
                    XtraMessageBox.Show(this,
                        "No se pudo consultar el catálogo de ubicaciones de este almacén. " +
                        "Revise la conexión con el servidor y vuelva a elegir el almacén.\n\n" +
                        "La lista vacía no quiere decir que no haya ubicaciones: mientras el " +
                        "catálogo no se pueda leer, no se puede agregar ni guardar.",
                        Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                _catalogoLeido = false;
                _dt = new DataTable();
                grid.DataSource = null;
                ErroresUi.Mostrar(this, "FrmUbicacionesAlmacen.Cargar",
                    "No se pudo consultar el catálogo de ubicaciones del almacén.", ex,
                    $"almacén {IdAlmacen}");
            }
            finally { HabilitarAcciones(); }
        }

        // ── Cambios en memoria hasta que se guarda ──────────

        void Agregar()
        {
            if (IdAlmacen <= 0)
            {
                XtraMessageBox.Show(this, "Elija primero el almacén al que pertenece la ubicación.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // No se inventa una fila sobre un catálogo que no se pudo leer.
            if (!_catalogoLeido) return;

            var fila = _dt.NewRow();
            fila["IdAlmacen"] = IdAlmacen;
            fila["Codigo"]    = "";
            fila["Nombre"]    = "";
            // Escalonado de 10 en 10 para que metiendo una ubicación a la mitad no se tenga que
            // re-numerar lo que ya estaba.
            fila["Orden"]     = _dt.Rows.Count > 0 ? 10 * (_dt.Rows.Count + 1) : 10;
            fila["Activo"]    = true;
            _dt.Rows.Add(fila);

            // The added row is focused and the Código cell opened for editing so the user types
            // the code straight away.
            view.FocusedRowHandle = view.RowCount - 1;
            view.FocusedColumn    = colCodigo;
            view.ShowEditor();
        }

        void AlternarActivo()
        {
            // The permission check is not repeated here because the change stays in memory until
            // Guardar, which does check it.
            if (view.FocusedRowHandle < 0) return;

            var fila = view.GetDataRow(view.FocusedRowHandle);
            if (fila == null) return;

            // A null Activo is read as inactive, so toggling it makes the location active.
            bool activo = fila["Activo"] != DBNull.Value && Convert.ToBoolean(fila["Activo"]);
            fila["Activo"] = !activo;
            // Cambio en memoria: para dejarlo escrito hay que guardar.
        }

        // Nunca usada → se borra. Ya usada alguna vez → sólo se puede desactivar, para que el
        // desglose de los conteos que la usaron siga cuadrando.
        void Eliminar()
        {
            if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_INV_UBICACIONES")) return;
            if (view.FocusedRowHandle < 0) return;

            var fila = view.GetDataRow(view.FocusedRowHandle);
            if (fila == null) return;

            // The code is trimmed only for the messages. A null or empty value shows as empty
            // quotes.
            string codigo = (fila["Codigo"]?.ToString() ?? string.Empty).Trim();

            // Una fila que nadie llegó a guardar no tiene rastro en la base: se retira del grid y
            // punto, sin preguntar.
            if (fila["IdUbicacion"] == DBNull.Value)
            {
                fila.Delete();
                return;
            }

            int id = Convert.ToInt32(fila["IdUbicacion"]);

            try
            {
                // Any use, whether items placed there or counts that declared it, blocks a hard
                // delete.
                int usos    = UbicacionesService.ContarUsos(id);

                if (usos > 0)
                {
                    string msg = $"«{codigo}» ya se usó {usos} vez(veces) —artículos ubicados ahí o conteos que " +
                                 "la declararon—, así que no se puede borrar: el desglose de esos conteos dejaría de cuadrar." +
                                 "\n\n¿Desactivarla? Deja de ofrecerse al capturar y el " +
                                 "histórico se conserva.";
                    if (XtraMessageBox.Show(this, msg,
                            "No se puede borrar", MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning) != DialogResult.Yes) return;

                    UbicacionesService.Desactivar(id);
                    // Cargar replaces _dt with a fresh read, so any edits not yet saved in the
                    // grid are dropped after a deactivate or delete.
                    Cargar();
                    return;
                }

                if (XtraMessageBox.Show(this,
                        $"¿Borrar la ubicación «{codigo}»?\n\n" +
                        "Nunca se ha usado, así que no deja huecos.",
                        "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                    != DialogResult.Yes) return;

                UbicacionesService.Eliminar(id);
                Cargar();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmUbicacionesAlmacen.Eliminar",
                    $"No se pudo eliminar ni desactivar la ubicación «{codigo}».",
                    ex, $"ubicación {id}");
            }
        }

        void Guardar()
        {
            if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_INV_UBICACIONES")) return;
            // Without a warehouse or a read catalogue there is nothing valid to save to, so it
            // returns silently.
            if (IdAlmacen <= 0 || !_catalogoLeido) return;

            // Se cierra el editor primero para que la fila en captura entre al DataTable.
            view.CloseEditor();
            view.UpdateCurrentRow();

            // Una ubicación sin código no se podría distinguir ni al capturar ni al recorrer.
            foreach (DataRow fila in _dt.Rows)
            {
                // Fields of a Deleted row cannot be read (DataRow throws), and those rows will not
                // be kept anyway, so they skip validation.
                if (fila.RowState == DataRowState.Deleted) continue;
                if (string.IsNullOrWhiteSpace(fila["Codigo"]?.ToString()))
                {
                    XtraMessageBox.Show(this,
                        "Hay una ubicación sin código. El código es con lo que se teclea al contar " +
                        "(«R1», «P2-A»), así que no puede quedar vacío.",
                        "Falta el código", MessageBoxButtons.OK, MessageBoxIcon.Warning); return;
                }
            }

            try
            {
                // The whole DataTable goes in one call, with additions, edits and deletions
                // together. On failure the messages tell the user nothing was written.
                UbicacionesService.Guardar(_dt, IdAlmacen);
                XtraMessageBox.Show(this, "Catálogo guardado.", Titulo, MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                Cargar();
            }
            catch (Exception ex)
            {
                // The duplicate case is recognised only by the unique index name appearing in the
                // exception text. If the index is renamed, this falls through to the generic
                // error.
                if (ex.Message.Contains("UX_UbicacionesAlmacen_Codigo", StringComparison.OrdinalIgnoreCase))
                {
                    // El detalle crudo va al log de desarrollo; el usuario acaba de teclear un
                    // código repetido y necesita corregirlo, no leer un objeto de la base.
                    AppLogger.Debug($"[FrmUbicacionesAlmacen.Guardar] {ex.Message}");
                    XtraMessageBox.Show(this, "No se guardó ningún cambio: hay dos ubicaciones con el mismo " +
                        "código en este almacén. El código las distingue al contar, así que no se puede repetir.",
                        "Código repetido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                ErroresUi.Mostrar(this, "FrmUbicacionesAlmacen.Guardar",
                    "No se pudo guardar el catálogo de ubicaciones; no se escribió ningún cambio.",
                    ex, $"almacén {IdAlmacen}");
            }
        }
    }
}
