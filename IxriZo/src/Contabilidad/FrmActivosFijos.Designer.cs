namespace IxriZo.Contabilidad
{
    partial class FrmActivosFijos
    {
        private System.Collections.Generic.Dictionary<int, int> _razonDe = new System.Collections.Generic.Dictionary<int, int>();

        public FrmActivosFijos()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            IxriZo.Reportes.GridViewHelper.AplicarTodasMejoras(_vista);
        }

        private void FrmActivosFijos_Load(object sender, System.EventArgs e)
        {
            if (IxriZo.Contabilidad.ContabilidadAcceso.CerrarSiFranquicia(this)) return;
            var esquema = IxriZo.Contabilidad.ActivosFijosService.SondearEsquema();
            if (!esquema.Disponible)
            {
                _lblEstado.Text = IxriZo.Helpers.SondaEsquema.Texto(esquema,
                    "Esta base todavía no tiene el esquema de activos fijos. Se crea con "
                    + "Administración → Verificar/Reparar tablas (migración V637).");
                _banda.Enabled = false;
                return;
            }
            try { CargarCombos(); }
            catch (System.Exception ex)
            {
                var folio = IxriZo.Diagnostico.ErroresUi.Registrar("FrmActivosFijos.Combos", ex);
                _lblEstado.Text = "No se pudieron leer los tipos de bien ni las tiendas (folio " + folio
                    + "). Cierre y vuelva a abrir esta ventana.";
                _banda.Enabled = false;
                return;
            }
            IxriZo.Contabilidad.SelectorRazonSocial.Cargar(_lkpRazon, _pzRazon, soloActivas: false);
            Recargar();
            Limpiar();
        }

        private void CargarCombos()
        {
            var tipos = IxriZo.Contabilidad.ActivosFijosService.TiposParaCaptura();
            // Etiqueta visible: los tipos desactivados salen marcados.
            if (!tipos.Columns.Contains("Etiqueta")) tipos.Columns.Add("Etiqueta", typeof(string));
            foreach (System.Data.DataRow f in tipos.Rows)
            {
                var nombre = f["Nombre"]?.ToString() ?? "";
                var activo = f["Activo"] != System.DBNull.Value && System.Convert.ToBoolean(f["Activo"]);
                f["Etiqueta"] = activo ? nombre : nombre + "  (desactivado)";
            }
            _tipos = tipos;
            _lkpTipo.Properties.DataSource = tipos;
            _lkpTienda.Properties.DataSource = IxriZo.Contabilidad.CategoriaTiendaRepo.Tiendas();
        }

        private System.Data.DataTable _tipos;

        /// <summary>True si el tipo elegido ya está desactivado: el bien se guarda igual,
        /// pero conviene avisarlo.</summary>
        private bool TipoRetirado(int idTipo)
        {
            if (_tipos == null) return false;
            foreach (System.Data.DataRow f in _tipos.Rows)
            {
                if (f["IdTipo"] == System.DBNull.Value || System.Convert.ToInt32(f["IdTipo"]) != idTipo) continue;
                return f["Activo"] != System.DBNull.Value && !System.Convert.ToBoolean(f["Activo"]);
            }
            return false;
        }

        private void BtnActualizar_Click(object sender, System.EventArgs e) => Recargar();

        private void Recargar()
        {
            try
            {
                var t = IxriZo.Contabilidad.ActivosFijosService.ActivosParaCaptura();
                _razonDe = IxriZo.Contabilidad.ActivosFijosService.RazonSocialDeActivos();
                _grid.DataSource = t;
                int enUso = 0, fuera = 0;
                decimal moi = 0, enLibros = 0;
                foreach (System.Data.DataRow f in t.Rows)
                {
                    var activo = f["Activo"] != System.DBNull.Value && System.Convert.ToBoolean(f["Activo"]);
                    if ((int)Dec(f["Estado"]) == 0 && activo) enUso++; else fuera++;
                    moi += Dec(f["Moi"]);
                    enLibros += Dec(f["ValorNeto"]);
                }
                _lblEstado.Text = t.Rows.Count == 0
                    ? "No hay bienes registrados. Dé de alta cada activo fijo con su MOI SIN IVA y su fecha "
                      + "de adquisición: de ahí sale la depreciación de todos sus meses."
                    : t.Rows.Count + " bien(es): " + enUso + " en uso y " + fuera + " dado(s) de baja o "
                      + "inactivo(s). MOI total " + moi.ToString("C2") + ", valor en libros "
                      + enLibros.ToString("C2") + ".";
            }
            catch (System.Exception ex)
            {
                Helpers.AppLogger.Error("[FrmActivosFijos] recargar: " + ex.Message, ex);
                _lblEstado.Text = "No se pudo leer el registro de activos fijos.\r\n" + ex.Message;
            }
        }

        private void Vista_FocusedRowChanged(object sender,
            DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e)
        {
            int h = e.FocusedRowHandle;
            if (h < 0) return;
            _idEnEdicion = Entero(Celda(h, "IdActivo"));
            _txtDesc.Text = Celda(h, "Descripcion")?.ToString() ?? "";
            _lkpTipo.EditValue = Celda(h, "IdTipo");
            _spnMoi.Value = Dec(Celda(h, "Moi"));
            _dtAdq.DateTime = Fecha(Celda(h, "FechaAdquisicion"));
            _txtRef.Text = Celda(h, "Referencia")?.ToString() ?? "";
            _txtSerie.Text = Celda(h, "NumeroSerie")?.ToString() ?? "";
            _txtUbi.Text = Celda(h, "Ubicacion")?.ToString() ?? "";
            var tienda = Celda(h, "IdTienda");
            _lkpTienda.EditValue = tienda == System.DBNull.Value ? null : tienda;
            _chkActivo.Checked = Bool(Celda(h, "Activo"));
            if (_idEnEdicion.HasValue && _razonDe.TryGetValue(_idEnEdicion.Value, out int rs))
                _lkpRazon.EditValue = rs;
            else
                _lkpRazon.EditValue = null;
            int estado = (int)Dec(Celda(h, "Estado"));
            int meses = (int)Dec(Celda(h, "MesesCorridos"));
            decimal acum = Dec(Celda(h, "DepreciacionAcumulada"));
            decimal neto = Dec(Celda(h, "ValorNeto"));
            string aviso = "Depreciación acumulada " + acum.ToString("C2") + " en " + meses + " mes(es); "
                + "valor en libros " + neto.ToString("C2") + ". ";
            if (estado != 0)
            {
                System.DateTime baja = Fecha(Celda(h, "FechaBaja"));
                aviso += (estado == 1 ? "VENDIDO" : "DADO DE BAJA")
                      + " el " + baja.ToString("dd/MM/yyyy") + ": «" + Celda(h, "MotivoBaja") + "». "
                      + "Ya no deprecia. ";
            }
            aviso += meses == 0
                ? "Nunca ha depreciado, así que todavía se puede BORRAR sin dejar hueco."
                : "Ya depreció, así que NO se puede borrar —su gasto está asentado en la balanza—: "
                  + "lo que procede es darlo de baja.";
            _lblEstado.Text = aviso;
        }

        private object Celda(int fila, string col) => _vista.GetRowCellValue(fila, col);

        private static int? Entero(object v)
            => v == null || v == System.DBNull.Value ? (int?)null : System.Convert.ToInt32(v);

        private static decimal Dec(object v)
            => v == null || v == System.DBNull.Value ? 0m : System.Convert.ToDecimal(v);

        private static bool Bool(object v)
            => v != null && v != System.DBNull.Value && System.Convert.ToBoolean(v);

        private static System.DateTime Fecha(object v)
            => v == null || v == System.DBNull.Value ? System.DateTime.MinValue : System.Convert.ToDateTime(v);

        private void BtnNuevo_Click(object sender, System.EventArgs e) => Limpiar();

        private void Limpiar()
        {
            _idEnEdicion = null;
            _txtDesc.Text = "";
            _lkpTipo.EditValue = null;
            _spnMoi.Value = 0;
            _dtAdq.DateTime = IxriZo.Configuracion.HorarioSistema.Ahora().Date;
            _txtRef.Text = "";
            _txtSerie.Text = "";
            _txtUbi.Text = "";
            _lkpTienda.EditValue = null;
            _chkActivo.Checked = true;
            // El bien nuevo se captura contra la razón social principal; puede cambiarse antes de guardar.
            var opcionesRs = _lkpRazon.Properties.DataSource
                as System.Collections.Generic.IEnumerable<IxriZo.Contabilidad.SelectorRazonSocial.Opcion>;
            if (opcionesRs != null)
            {
                var ppal = System.Linq.Enumerable.FirstOrDefault(opcionesRs, o => o.EsPrincipal);
                if (ppal != null) _lkpRazon.EditValue = ppal.Id;
            }
            _lblEstado.Text = "Bien NUEVO. El MOI se captura SIN IVA —el IVA de la compra es acreditable y "
                + "no es parte del costo del bien—, y la depreciación empieza el mes SIGUIENTE al de la fecha "
                + "de adquisición, porque la ley cuenta meses COMPLETOS de uso.";
        }

        private void BtnGuardar_Click(object sender, System.EventArgs e)
        {
            if (!IxriZo.Security.RoleGuard.RequirePermission(this,
                "FUNC_CONT_ACTIVOS_FIJOS",
                "capturar el registro de activos fijos")) return;
            if (!IxriZo.Contabilidad.SelectorRazonSocial.Permite(_lkpRazon, this, Text)) return;
            int idTipo = _lkpTipo.EditValue == null || _lkpTipo.EditValue == System.DBNull.Value
                ? 0 : System.Convert.ToInt32(_lkpTipo.EditValue);
            int? idTienda = _lkpTienda.EditValue != null && _lkpTienda.EditValue != System.DBNull.Value
                ? System.Convert.ToInt32(_lkpTienda.EditValue) : (int?)null;
            var idNuevo = ActivosFijosService.GuardarActivo(_idEnEdicion, _txtDesc.Text, idTipo,
                _spnMoi.Value, _dtAdq.DateTime.Date, _txtRef.Text, _txtSerie.Text, _txtUbi.Text, idTienda,
                _chkActivo.Checked, out var msg, IxriZo.Contabilidad.SelectorRazonSocial.Elegida(_lkpRazon));
            if (idNuevo == null)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(msg, "No se guardó",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                _lblEstado.Text = msg;
                return;
            }
            _idEnEdicion = idNuevo;   // el guardado le deja al bien su número y se queda en pantalla
            Recargar();
            _lblEstado.Text = msg;
            if (TipoRetirado(idTipo))
                _lblEstado.Text = msg + "\r\nAVISO: el tipo de bien elegido está DESACTIVADO, o sea retirado "
                    + "de circulación. El bien deprecia igual con su tasa y sus cuentas; si no era el que "
                    + "quería, elija otro y vuelva a guardar.";
        }

        private void BtnBaja_Click(object sender, System.EventArgs e)
        {
            if (!IxriZo.Security.RoleGuard.RequirePermission(this,
                "FUNC_CONT_ACTIVOS_FIJOS",
                "dar de baja un activo fijo")) return;
            if (_idEnEdicion == null)
            {
                _lblEstado.Text = "Seleccione el bien que se vendió o se dio de baja.";
                return;
            }
            int h = _vista.FocusedRowHandle;
            decimal neto = h < 0 ? 0 : Dec(Celda(h, "ValorNeto"));
            using var frm = new FrmBajaActivo(_txtDesc.Text.Trim(), _dtAdq.DateTime.Date, neto);
            if (frm.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
            bool ok = ActivosFijosService.DarDeBaja(_idEnEdicion.Value, frm.Estado, frm.Fecha,
                frm.Motivo, out var msg, frm.Precio, frm.TasaIva, frm.IdFormaPago);
            if (ok)
            {
                Recargar();
                DevExpress.XtraEditors.XtraMessageBox.Show(msg, "Baja registrada",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            else
                DevExpress.XtraEditors.XtraMessageBox.Show(msg, "No se dio de baja",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            _lblEstado.Text = msg;
        }

        private void BtnReactivar_Click(object sender, System.EventArgs e)
        {
            if (!IxriZo.Security.RoleGuard.RequirePermission(this,
                "FUNC_CONT_ACTIVOS_FIJOS",
                "deshacer la baja de un activo fijo")) return;
            if (_idEnEdicion == null)
            {
                _lblEstado.Text = "Seleccione el bien cuya baja quiere deshacer.";
                return;
            }
            if (DevExpress.XtraEditors.XtraMessageBox.Show(
                    "¿Deshacer la baja de «" + _txtDesc.Text.Trim() + "»?\n\n"
                    + "El bien vuelve a depreciar desde el mes en curso. Los meses que NO corrió mientras "
                    + "estuvo dado de baja no se recuperan solos: su gasto nunca se asentó.",
                    "Deshacer la baja", System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
                return;
            var ok = ActivosFijosService.Reactivar(_idEnEdicion.Value, out var msg);
            if (ok) Recargar();
            else DevExpress.XtraEditors.XtraMessageBox.Show(msg, "No se deshizo",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            _lblEstado.Text = msg;
        }

        private void BtnBorrar_Click(object sender, System.EventArgs e)
        {
            if (!IxriZo.Security.RoleGuard.RequirePermission(this,
                "FUNC_CONT_ACTIVOS_FIJOS",
                "borrar un activo fijo")) return;
            if (_idEnEdicion == null)
            {
                _lblEstado.Text = "Seleccione el bien que quiere borrar.";
                return;
            }
            if (DevExpress.XtraEditors.XtraMessageBox.Show(
                    "¿Borrar el bien «" + _txtDesc.Text.Trim() + "»?\n\n"
                    + "Solo se borra si NUNCA depreció. Si ya tiene renglones en el libro, el sistema se "
                    + "niega: su gasto está en la balanza y lo que procede es darlo de baja.",
                    "Borrar activo fijo", System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
                return;
            bool ok = ActivosFijosService.BorrarActivo(_idEnEdicion.Value, out var msg);
            if (ok) { Recargar(); Limpiar(); }
            else DevExpress.XtraEditors.XtraMessageBox.Show(msg, "No se puede borrar",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            _lblEstado.Text = msg;
        }
    }
}
