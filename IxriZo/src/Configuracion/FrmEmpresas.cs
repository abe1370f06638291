using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using IxriZo.Diagnostico;
using IxriZo.Ventas;
using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion
{
    // Configuración de acceso → Empresas (Multi-Empresa). Es la forma de elegir a qué
    // base de datos se conecta la aplicación: se prepara la lista (Nueva/Editar/Eliminar), se
    // marca una como activa y se confirma el cambio con un reinicio.
    public partial class FrmEmpresas : XtraForm
    {
        // Lista en memoria de la que se arma el grid; se escribe entera al guardar
        // (EmpresasConfig.Guardar). _activaIndex es 1-based (0 ⇒ ninguna activa).
        private List<EmpresaProfile> _empresas = new List<EmpresaProfile>();
        private int _activaIndex;

        public FrmEmpresas()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            lblAyuda.Appearance.ForeColor = TemaTouch.TextoTenue;
            lblAyuda.Appearance.Options.UseForeColor = true;
        }

        private void FrmEmpresas_Load(object? sender, EventArgs e)
        {
            Recargar();
        }

        private void view_DoubleClick(object? sender, EventArgs e)
        {
            // A double-click that leaves no row focused (empty list) opens nothing.
            if (SeleccionIndex() >= 0) BtnEditar_Click(this, EventArgs.Empty);
        }

        private void view_FocusedRowChanged(object? sender, FocusedRowChangedEventArgs e)
        {
            HabilitarAcciones();
        }

        private void HabilitarAcciones()
        {
            bool filaSeleccionada = SeleccionIndex() >= 0;
            btnEditar.Enabled = filaSeleccionada;
            btnEliminar.Enabled = filaSeleccionada;
            btnActivar.Enabled = filaSeleccionada;
            btnProbar.Enabled = filaSeleccionada;
        }

        private void Recargar()
        {
            try
            {
                _empresas = EmpresasConfig.Listar();
                _activaIndex = EmpresasConfig.ActivaIndex;
            }
            catch (Exception ex)
            {
                // Si la lista no se pudo leer, se muestra vacía: la app sigue atendible.
                _empresas = new List<EmpresaProfile>();
                ErroresUi.Mostrar(this, "FrmEmpresas.Recargar",
                    "No se pudo leer la lista de empresas de esta computadora.", ex);
            }
            RefrescarGrid();
        }

        private void RefrescarGrid()
        {
            var dt = new System.Data.DataTable();
            dt.Columns.Add("#", typeof(int));
            dt.Columns.Add("Empresa", typeof(string));
            dt.Columns.Add("RFC", typeof(string));
            dt.Columns.Add("Servidor", typeof(string));
            dt.Columns.Add("Base de datos", typeof(string));
            dt.Columns.Add("Autenticación", typeof(string));
            dt.Columns.Add("Activa", typeof(string));

            for (int i = 0; i < _empresas.Count; i++)
            {
                EmpresaProfile e = _empresas[i];
                dt.Rows.Add(i + 1, e.Nombre, e.Rfc, e.Servidor, e.BaseDatos,
                    e.WindowsAuth ? "Windows" : "SQL Server",
                    (i + 1) == _activaIndex ? "★ ACTIVA" : "");
            }

            grid.DataSource = dt;
            // PopulateColumns rebuilds the columns from the new table. Widths must be set after
            // it, or they would apply to discarded columns.
            view.PopulateColumns();

            GridColumn? col = view.Columns["#"];
            if (col != null) col.Width = 36;
            col = view.Columns["Empresa"];
            if (col != null) col.Width = 200;

            view.BestFitColumns();
            // The grid was rebound, so the buttons are re-enabled from the rebuilt rows and no
            // longer from the old focus.
            HabilitarAcciones();
        }

        // Índice 0-based de la empresa de la fila enfocada, o -1 sin selección.
        // Usa la columna "#" (1-based) para no acoplarse al orden de los handles
        // y al filtrado del grid.
        private int SeleccionIndex()
        {
            object? v = view.GetFocusedRowCellValue("#");
            if (v == null || v == DBNull.Value) return -1;
            int n = Convert.ToInt32(v);
            if (n < 1 || n > _empresas.Count) return -1;
            return n - 1;
        }

        // Guarda la lista completa de una vez; _activaIndex (1-based) ya quedó ajustado
        // por el llamador. Tras guardar, recarga desde disco.
        private bool Persistir()
        {
            try
            {
                EmpresasConfig.Guardar(_empresas, _activaIndex);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmEmpresas.Persistir",
                    "No se pudo guardar la lista de empresas en esta computadora.", ex);
                Recargar();   // vuelve a la lista de disco: no confiar en memoria
                return false;
            }
            Recargar();
            return true;
        }

        private void BtnNueva_Click(object? sender, EventArgs e)
        {
            using var dlg = new FrmEmpresaEdit(null);
            if (dlg.ShowDialog(this) == DialogResult.OK && dlg.Resultado != null)
            {
                _empresas.Add(dlg.Resultado);
                // A new profile becomes active only when none is active. Count is its 1-based
                // position right after the append.
                if (_activaIndex == 0) _activaIndex = _empresas.Count;
                Persistir();
            }
        }

        private void BtnEditar_Click(object? sender, EventArgs e)
        {
            int pos = SeleccionIndex();
            if (pos < 0) return;

            using var dlg = new FrmEmpresaEdit(_empresas[pos]);
            if (dlg.ShowDialog(this) == DialogResult.OK && dlg.Resultado != null)
            {
                // Editing replaces the profile at the same position, so the active index stays
                // valid.
                _empresas[pos] = dlg.Resultado;
                Persistir();
            }
        }

        private void BtnEliminar_Click(object? sender, EventArgs e)
        {
            int pos = SeleccionIndex();
            if (pos < 0) return;

            DialogResult r = XtraMessageBox.Show(this,
                $"¿Eliminar la empresa «{_empresas[pos].Nombre}»?\n\n" +
                "No borra la base de datos, solo el perfil de conexión.",
                "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (r != DialogResult.Yes) return;

            // Compare before RemoveAt, which shifts every later profile down one. Removing the
            // active profile makes the first remaining one active, or none (0) when the list
            // becomes empty.
            bool eraActiva = (pos + 1) == _activaIndex;
            _empresas.RemoveAt(pos);
            if (eraActiva)
                _activaIndex = _empresas.Count > 0 ? 1 : 0;
            else if (_activaIndex > pos + 1)
                _activaIndex--;

            Persistir();
        }

        private void BtnActivar_Click(object? sender, EventArgs e)
        {
            int pos = SeleccionIndex();
            if (pos < 0) return;

            // Read from the config before the try overwrites _activaIndex. Only this value shows
            // whether the open session's database actually changes.
            int anterior = EmpresasConfig.ActivaIndex;   // base de la sesión en curso
            try
            {
                _activaIndex = pos + 1;
                EmpresasConfig.Guardar(_empresas, _activaIndex);
                EmpresasConfig.EstablecerActiva(_activaIndex);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmEmpresas.Activar",
                    $"No se pudo establecer «{_empresas[pos].Nombre}» como la empresa activa.", ex);
                // The in-memory index was already set to the new row. Reloading from disk drops
                // that value after a failed save or activation.
                Recargar();
                return;
            }

            RefrescarGrid();

            // Cambiar de empresa con la sesión abierta no aplica en caliente: se marca el
            // reinicio pendiente de la caja local y se reinicia la aplicación.
            if (Program.UsuarioActual != null && anterior != _activaIndex)
            {
                ContextoCaja.MarcarReinicioPendiente(ContextoCaja.IdCajaDelIni,
                    $"la empresa activa cambió a «{_empresas[pos].Nombre}» con la sesión abierta");
                XtraMessageBox.Show(this,
                    $"Empresa activa: {_empresas[pos].Nombre}.\n\nIxriZo se reiniciará para trabajar con ella: es otra base de datos y esta computadora tiene en ella su propia caja (si todavía no la tiene, se pedirá al abrir). Mientras no se reinicie, no se podrá registrar ninguna operación.",
                    "Empresa activa",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                // With a session open the restart is not optional; this return keeps the Yes/No
                // prompt from also appearing.
                ReinicioApp.Reiniciar(this);
                return;
            }

            DialogResult r = XtraMessageBox.Show(this,
                $"Empresa activa: {_empresas[pos].Nombre}.\n\nEl cambio aplica al iniciar sesión. ¿Reiniciar la aplicación ahora para usarla?",
                "Empresa activa", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            // Without a session open, the new profile is only used at the next start, so
            // restarting now is left to the user.
            if (r == DialogResult.Yes) Application.Restart();
        }

        private void BtnProbar_Click(object? sender, EventArgs e)
        {
            int pos = SeleccionIndex();
            if (pos < 0) return;
            ProbarConexion(this, btnProbar, _empresas[pos]);
        }

        // Abre la conexión y la cierra. Deshabilita el botón y cambia el cursor
        // mientras dura: el Open puede tardar varios segundos y un clic repetido
        // abriría pruebas paralelas.
        internal static async void ProbarConexion(Form owner, SimpleButton boton, EmpresaProfile e)
        {
            string textoBoton = boton.Text;
            boton.Enabled = false;
            boton.Text = "Probando…";
            owner.UseWaitCursor = true;
            try
            {
                string cadena = e.BuildConnectionString();
                // Open runs on a pool thread so the form keeps responding. The code after the
                // await resumes on the UI thread.
                await Task.Run(() =>
                {
                    using var con = new SqlConnection(cadena);
                    con.Open();
                });
                // The form may have closed while the connection was opening. In that case no
                // message is shown.
                if (owner.IsDisposed) return;
                XtraMessageBox.Show(owner,
                    $"Conexión exitosa a la base «{e.BaseDatos}» en el servidor «{e.Servidor}».",
                    "Probar conexión", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Same as the success path: report nothing if the owner closed during the attempt.
                if (owner.IsDisposed) return;
                ErroresUi.Mostrar(owner, "FrmEmpresas.ProbarConexion",
                    $"No se pudo conectar a la base «{e.BaseDatos}» en el servidor «{e.Servidor}». Revise el nombre del servidor, " +
                    "el de la base y las credenciales.", ex);
            }
            finally
            {
                // Restores the button label that was saved at the start, so the same method works
                // for any button passed in.
                if (!owner.IsDisposed)
                {
                    owner.UseWaitCursor = false;
                    boton.Text = textoBoton;
                    boton.Enabled = true;
                }
            }
        }
    }
}
