/*
 * Runs a tabbed editor for one carta porte record. The constructor calls InitializeComponent and
 * then ConfigurarUi, which gives four in-memory DataTables their columns and binds them to the
 * grids. On Load the form checks the permission, fills the permit and vehicle lookups, loads an
 * existing record when an id was given, and only then fills the invoice list, because that query
 * needs the invoice id read from the record. Saving reads every control and table into a
 * CartaPorteFull through ConstruirModelo and hands it to CartaPorteService. The saved id is then
 * written back into _idEditar, so later saves and stamping use the same record.
 */
using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Security;

namespace IxriZo.CartaPorte
{
    /// <summary>
    /// Editor de Complemento Carta Porte 3.1 con pestañas:
    ///   Encabezado · Ubicaciones · Mercancías · Autotransporte · Figuras.
    /// Guarda siempre como borrador; «Guardar y timbrar» intenta el timbrado.
    /// </summary>
    public partial class FrmGenerarCartaPorte : XtraForm
    {
        /// <summary>
        /// Zero means create mode and a positive value is the record being edited; after a
        /// successful save it holds the saved id.
        /// </summary>
        private int _idEditar;
        /// <summary>
        /// The invoice linked to the loaded or saved record, or null. CargarFacturas uses it to
        /// keep that invoice in the list even when the list's filters would drop it.
        /// </summary>
        private int? _idFacturaCargada;

        /// <summary>Id de la carta porte guardada (la creada o la editada).</summary>
        public int IdCartaPorteGenerado { get; private set; }

        /// <summary>
        /// Passing 0 opens the form in create mode.
        /// </summary>
        public FrmGenerarCartaPorte() : this(0) { }

        public FrmGenerarCartaPorte(int idEditar)
        {
            // Must run before ConfigurarUi, which binds data to the grids created here.
            InitializeComponent();
            _idEditar = idEditar;
            ConfigurarUi();
        }

        // ═══════════════════════════════════════════════════════════════════
        //  CONFIGURACIÓN DE UI / GRIDS EN MEMORIA
        // ═══════════════════════════════════════════════════════════════════

        private readonly DataTable _dtUbic = new DataTable();
        /// <summary>
        /// These tables, together with _dtUbic, hold the unsaved grid rows. The add buttons and
        /// CargarParaEdicion fill them, and ConstruirModelo reads them back.
        /// </summary>
        private readonly DataTable _dtMerc = new DataTable();
        private readonly DataTable _dtRemol = new DataTable();
        private readonly DataTable _dtFig = new DataTable();

        /// <summary>
        /// Sets the title by mode, gives each table its columns, binds the grids and sets the
        /// captions. It is meant to run once, because a second call would add the same column names
        /// again.
        /// </summary>
        private void ConfigurarUi()
        {
            Text = _idEditar > 0 ? "Editar Carta Porte 3.1" : "Generar Carta Porte 3.1";
            txtFolio.Text = "(se asignará al guardar)";

            // --- Columnas de cada grid en memoria ---
            _dtUbic.Columns.Add("Tipo", typeof(string));
            // Column order here is the positional order used by every Rows.Add call in
            // CargarParaEdicion and the add buttons. Inserting or reordering a column shifts their
            // values into the wrong cells.
            _dtUbic.Columns.Add("RFC", typeof(string));
            _dtUbic.Columns.Add("Nombre", typeof(string));
            _dtUbic.Columns.Add("CP", typeof(string));
            _dtUbic.Columns.Add("Estado", typeof(string));
            _dtUbic.Columns.Add("Municipio", typeof(string));
            _dtUbic.Columns.Add("Calle", typeof(string));
            _dtUbic.Columns.Add("FechaHora", typeof(DateTime));
            _dtUbic.Columns.Add("DistanciaKm", typeof(decimal));

            _dtMerc.Columns.Add("BienesTransp", typeof(string));
            _dtMerc.Columns.Add("Descripcion", typeof(string));
            _dtMerc.Columns.Add("Cantidad", typeof(decimal));
            _dtMerc.Columns.Add("ClaveUnidad", typeof(string));
            _dtMerc.Columns.Add("PesoKg", typeof(decimal));
            _dtMerc.Columns.Add("Valor", typeof(decimal));
            _dtMerc.Columns.Add("Moneda", typeof(string));

            _dtRemol.Columns.Add("SubTipoRem", typeof(string));
            _dtRemol.Columns.Add("Placa", typeof(string));

            _dtFig.Columns.Add("TipoFigura", typeof(string));
            _dtFig.Columns.Add("RFC", typeof(string));
            _dtFig.Columns.Add("Nombre", typeof(string));
            _dtFig.Columns.Add("NumLicencia", typeof(string));
            _dtFig.Columns.Add("PartesTransporte", typeof(string));

            // The columns already exist at this point, so the PopulateColumns call inside
            // Encabezados can build the grid columns from them.
            gridUbic.DataSource = _dtUbic;
            gridMerc.DataSource = _dtMerc;
            gridRemol.DataSource = _dtRemol;
            gridFig.DataSource = _dtFig;

            // Captions humanos
            Encabezados(gridViewUbic, ("Tipo", "Tipo"), ("RFC", "RFC remitente / destinatario"),
                ("Nombre", "Nombre"), ("CP", "C.P."), ("Estado", "Estado (clave SAT)"),
                ("Municipio", "Municipio"), ("Calle", "Calle"), ("FechaHora", "Fecha y hora de salida / llegada"),
                ("DistanciaKm", "Distancia (km)"));
            Encabezados(gridViewMerc, ("BienesTransp", "Clave de bienes transportados"), ("Descripcion", "Descripción"),
                ("Cantidad", "Cantidad"), ("ClaveUnidad", "Clave de unidad"), ("PesoKg", "Peso (kg)"),
                ("Valor", "Valor"), ("Moneda", "Moneda"));
            Encabezados(gridViewRem, ("SubTipoRem", "Subtipo de remolque"), ("Placa", "Placa"));
            Encabezados(gridViewFig, ("TipoFigura", "Tipo de figura (01 operador)"), ("RFC", "RFC"),
                ("Nombre", "Nombre"), ("NumLicencia", "Licencia"), ("PartesTransporte", "Partes del transporte (PT01, …)"));

            // This grid column exists only after PopulateColumns has run, hence the null check
            // before the date format is applied.
            var colFecha = gridViewUbic.Columns["FechaHora"];
            if (colFecha != null)
            {
                colFecha.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
                colFecha.DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";
            }
        }

        /// <summary>
        /// Rebuilds the view's columns from its data source and then sets the caption of each named
        /// field. Field names that match no column are skipped without error.
        /// </summary>
        private static void Encabezados(GridView view, params (string Campo, string Texto)[] cols)
        {
            view.PopulateColumns();
            foreach (var (campo, texto) in cols)
            {
                var col = view.Columns[campo];
                if (col != null) col.Caption = texto;
            }
        }

        // ═══════════════════════════════════════════════════════════════════
        //  CARGA DE CATÁLOGOS
        // ═══════════════════════════════════════════════════════════════════

        private void FrmGenerarCartaPorte_Load(object sender, EventArgs e)
        {
            // Close is queued with BeginInvoke rather than called directly, so it runs after this
            // Load handler has returned.
            if (!RoleGuard.RequirePermission(this, "FUNC_CARTA_PORTE_GENERAR", "Generar Carta Porte"))
            {
                BeginInvoke(new Action(Close));
                return;
            }
            // Catalogs come first so the lookups have data sources before CargarParaEdicion sets
            // their values. Facturas come last because they depend on _idFacturaCargada.
            CargarCatalogos();
            if (_idEditar > 0) CargarParaEdicion();
            CargarFacturas();
        }

        /// <summary>
        /// Both lookups share one connection. Any failure is only logged as a warning, and if the
        /// first query throws, the second lookup is never filled.
        /// </summary>
        private void CargarCatalogos()
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("CargarCatalogos");
                CargarLookup(luePermSCT, cnn,
                    "SELECT Clave, Clave + ' - ' + Descripcion AS Texto FROM dbo.sat_TipoPermiso WHERE Activo=1 ORDER BY Clave");
                CargarLookup(lueConfig, cnn,
                    "SELECT Clave, Clave + ' - ' + Descripcion AS Texto FROM dbo.sat_ConfigAutotransporte WHERE Activo=1 ORDER BY Clave");
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[FrmGenerarCartaPorte] catálogos: " + ex.Message);
            }
        }

        /// <summary>
        /// The query must return a Clave column, which becomes the stored value, and a Texto
        /// column, which is the only column shown.
        /// </summary>
        private static void CargarLookup(LookUpEdit lue, SqlConnection cnn, string sql)
        {
            var dt = new DataTable();
            using (var cmd = new SqlCommand(sql, cnn))
            using (var da = new SqlDataAdapter(cmd)) da.Fill(dt);
            lue.Properties.DataSource = dt;
            lue.Properties.ValueMember = "Clave";
            lue.Properties.DisplayMember = "Texto";
            lue.Properties.Columns.Clear();
            lue.Properties.Columns.Add(new LookUpColumnInfo("Texto", "Descripción", 400));
        }

        /// <summary>
        /// The table is bound even if the query fails. In that case the lookup shows whatever rows
        /// were read before the error, possibly none.
        /// </summary>
        private void CargarFacturas()
        {
            var dt = new DataTable();
            dt.Columns.Add("IdFactura", typeof(int));
            dt.Columns.Add("Texto", typeof(string));

            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("CargarFacturas");
                // These checks let the query include the cancellation and type filters only when
                // the columns exist in this database.
                bool tieneCanc = Col(cnn, "Facturas", "Cancelada");
                bool tieneTipo = Col(cnn, "Facturas", "TipoComprobante");
                // The returned SQL fragment is pasted inside the second branch of the WHERE
                // clause, so it never hides the linked invoice.
                string cs = Consultas.ReporteFiltros.CandadoFranquicia(
                    Col(cnn, "Facturas", "IdTienda") ? "f.IdTienda" : null);
                // Returns the 300 newest invoices that are either the linked one or have no stamp
                // yet (blank UUID or one starting with PEND-), are not cancelled and, where the
                // column exists, are of type I. The text for Serie A, Folio 123, client X and
                // Total 1500 becomes "A123 · X · $1500.00".
                using var cmd = new SqlCommand($@"
SELECT TOP 300 f.IdFactura,
       LTRIM(RTRIM(ISNULL(CONVERT(NVARCHAR(30), f.Serie),'') + ISNULL(CONVERT(NVARCHAR(30), f.Folio),''))) + N' · ' +
       ISNULL(c.Nombre, N'') + N' · $' + CONVERT(NVARCHAR(30), CONVERT(DECIMAL(18,2), ISNULL(f.Total,0))) AS Texto
  FROM dbo.Facturas f
  LEFT JOIN dbo.Clientes c ON c.IdCliente = f.IdCliente
 WHERE (f.IdFactura = @ligada
        OR ((NULLIF(LTRIM(RTRIM(ISNULL(f.UUID,''))),'') IS NULL OR f.UUID LIKE 'PEND-%')
            {(tieneCanc ? "AND ISNULL(f.Cancelada,0) = 0" : "")}
            AND ISNULL(f.Estatus,'') NOT LIKE '%cancel%'
            {(tieneTipo ? "AND ISNULL(f.TipoComprobante,'I') = 'I'" : "")}
            {cs}))
 ORDER BY f.IdFactura DESC", cnn);
                // When no invoice is linked, 0 is passed, so the first branch only matches a row
                // whose IdFactura is 0.
                cmd.Parameters.AddWithValue("@ligada", _idFacturaCargada ?? 0);
                using var rd = cmd.ExecuteReader();
                // A null Texto is stored as an empty string.
                while (rd.Read())
                    dt.Rows.Add(rd.GetInt32(0), rd.IsDBNull(1) ? "" : rd.GetString(1));
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[FrmGenerarCartaPorte] facturas: " + ex.Message);
            }

            lueFactura.Properties.DataSource = dt;
            lueFactura.Properties.ValueMember = "IdFactura";
            lueFactura.Properties.DisplayMember = "Texto";
            lueFactura.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;  // opcional
            lueFactura.Properties.Columns.Clear();
            lueFactura.Properties.Columns.Add(new LookUpColumnInfo("Texto", "Factura", 400));
            // A null value shows the NullText prompt, meaning no invoice is linked.
            lueFactura.EditValue = _idFacturaCargada;
        }

        /// <summary>
        /// COL_LENGTH returns NULL when either the table or the column is missing, so this returns
        /// true only when both exist. The table is always looked up in the dbo schema.
        /// </summary>
        private static bool Col(SqlConnection cnn, string tabla, string columna)
        {
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", columna);
            return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        }

        // ═══════════════════════════════════════════════════════════════════
        //  CARGAR / GUARDAR
        // ═══════════════════════════════════════════════════════════════════

        private void CargarParaEdicion()
        {
            // If the service returns null, the method exits and leaves the form blank, but
            // _idEditar still holds the requested id.
            var full = CartaPorteService.Cargar(_idEditar);
            if (full == null) return;

            var h = full.Header;
            // Set here so that CargarFacturas, which runs after this method, can include and
            // preselect this invoice.
            _idFacturaCargada = h.IdFactura;
            txtFolio.Text = h.Folio;
            chkTranspInternac.Checked = h.TranspInternac;
            cmbEntradaSalida.EditValue = h.EntradaSalidaMerc;
            txtRegimenes.Text = h.RegimenAduanero ?? "";
            txtTotalDist.EditValue = h.TotalDistRec ?? 0m;
            txtObservaciones.Text = h.Observaciones ?? "";

            // A missing date or distance becomes DBNull, so the cell shows empty and
            // ConstruirModelo reads it back as null.
            foreach (var u in full.Ubicaciones)
                _dtUbic.Rows.Add(u.TipoUbicacion, u.RFC ?? "", u.NombreRemitenteDestinatario ?? "",
                    u.CodigoPostal, u.Estado, u.Municipio ?? "", u.Calle ?? "",
                    (object?)u.FechaHoraSalidaLlegada ?? DBNull.Value,
                    (object?)u.DistanciaRecorrida ?? DBNull.Value);

            foreach (var m in full.Mercancias)
                _dtMerc.Rows.Add(m.BienesTransp, m.Descripcion, m.Cantidad, m.ClaveUnidad,
                    m.PesoEnKg, (object?)m.ValorMercancia ?? DBNull.Value, m.Moneda ?? "MXN");

            var a = full.Autotransporte;
            // When the record has no transport section, the vehicle controls keep their designer
            // defaults and no trailers are loaded.
            if (a != null)
            {
                luePermSCT.EditValue = a.PermSCT;
                txtNumPermiso.Text = a.NumPermisoSCT;
                lueConfig.EditValue = a.ConfigVehicular;
                txtPlaca.Text = a.PlacaVM;
                txtAnio.Text = a.AnioModeloVM ?? "";
                txtPesoBV.EditValue = a.PesoBrutoVehicular ?? 0m;
                txtAseg.Text = a.NombreAseg ?? "";
                txtPoliza.Text = a.NumPolizaSegur ?? "";
                foreach (var r in a.Remolques)
                    _dtRemol.Rows.Add(r.SubTipoRem, r.Placa);
            }

            foreach (var f in full.Figuras)
                _dtFig.Rows.Add(f.TipoFigura, f.RFCFigura ?? "", f.NombreFigura, f.NumLicencia ?? "", f.PartesTransporte ?? "");

            // Any status other than Borrador disables both save buttons. The grids and fields stay
            // editable, but their changes cannot be stored.
            if (h.Estatus != "Borrador")
            {
                btnGuardar.Enabled = false;
                btnTimbrar.Enabled = false;
            }
        }

        /// <summary>
        /// Only copies data and does no validation. Any rule checks happen inside
        /// CartaPorteService.Guardar.
        /// </summary>
        private CartaPorteFull ConstruirModelo()
        {
            var m = new CartaPorteFull();
            m.Header.IdCartaPorte = _idEditar;
            // Only a positive int counts as a linked invoice; anything else is stored as null.
            m.Header.IdFactura = (lueFactura.EditValue is int fid && fid > 0) ? fid : (int?)null;
            m.Header.TranspInternac = chkTranspInternac.Checked;
            // When the checkbox is off, these fields are sent as null even if the disabled
            // controls still hold old values.
            m.Header.EntradaSalidaMerc = chkTranspInternac.Checked ? cmbEntradaSalida.EditValue?.ToString() : null;
            m.Header.RegimenAduanero = chkTranspInternac.Checked ? Vacio(txtRegimenes.Text) : null;
            m.Header.ViaTransporte = "01";
            m.Header.TotalDistRec = Convert.ToDecimal(txtTotalDist.EditValue ?? 0m);
            m.Header.Observaciones = txtObservaciones.Text.Trim();
            m.Header.IdEmisor = Program.UsuarioActual?.IdUsuario;

            // Ubicaciones (IDUbicacion se genera al guardar, con formato OR/DE).
            int contOrig = 1, contDest = 1;
            // Origin and destination ids are numbered separately in row order. Two origins and one
            // destination give OR000001, OR000002 and DE000001.
            foreach (DataRow r in _dtUbic.Rows)
            {
                // Rows marked deleted stay in the collection and their current values cannot be
                // read, so they are skipped.
                if (r.RowState == DataRowState.Deleted) continue;
                // An empty Tipo cell reads as an empty string rather than null, so the Origen
                // fallback does not apply and the row counts as a destination.
                var tipo = r["Tipo"]?.ToString() ?? "Origen";
                m.Ubicaciones.Add(new CartaPorteUbicacion
                {
                    TipoUbicacion = tipo,
                    IDUbicacion = tipo == "Origen" ? $"OR{contOrig++:D6}" : $"DE{contDest++:D6}",
                    RFC = Str(r["RFC"])?.Trim().ToUpperInvariant(),
                    NombreRemitenteDestinatario = Str(r["Nombre"]),
                    CodigoPostal = Str(r["CP"])?.Trim() ?? "",
                    Estado = Str(r["Estado"])?.Trim().ToUpperInvariant() ?? "",
                    Municipio = Str(r["Municipio"]),
                    Calle = Str(r["Calle"]),
                    FechaHoraSalidaLlegada = r["FechaHora"] == DBNull.Value ? null : Convert.ToDateTime(r["FechaHora"]),
                    DistanciaRecorrida = r["DistanciaKm"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(r["DistanciaKm"]),
                });
            }

            // Mercancías
            foreach (DataRow r in _dtMerc.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                // An empty quantity or weight becomes 0, an empty value becomes null and an empty
                // currency becomes MXN.
                m.Mercancias.Add(new CartaPorteMercancia
                {
                    BienesTransp = Str(r["BienesTransp"])?.Trim() ?? "",
                    Descripcion = Str(r["Descripcion"]) ?? "",
                    Cantidad = r["Cantidad"] == DBNull.Value ? 0 : Convert.ToDecimal(r["Cantidad"]),
                    ClaveUnidad = Str(r["ClaveUnidad"])?.Trim() ?? "",
                    PesoEnKg = r["PesoKg"] == DBNull.Value ? 0 : Convert.ToDecimal(r["PesoKg"]),
                    ValorMercancia = r["Valor"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(r["Valor"]),
                    Moneda = Str(r["Moneda"]) ?? "MXN",
                });
            }

            // Autotransporte (una sola fila de placa principal)
            bool hayAuto = !string.IsNullOrWhiteSpace(txtPlaca.Text) || luePermSCT.EditValue != null;
            // The transport section is built only when a plate is typed or a permit is selected.
            // Otherwise no Autotransporte is set, and any trailer rows are ignored.
            if (hayAuto)
            {
                // A weight of zero or an empty field is sent as null.
                var pbv = Convert.ToDecimal(txtPesoBV.EditValue ?? 0m);
                var auto = new CartaPorteAutotransporte
                {
                    PermSCT = luePermSCT.EditValue?.ToString() ?? "",
                    NumPermisoSCT = txtNumPermiso.Text.Trim(),
                    ConfigVehicular = lueConfig.EditValue?.ToString() ?? "",
                    PlacaVM = txtPlaca.Text.Trim().ToUpperInvariant(),
                    AnioModeloVM = txtAnio.Text.Trim(),
                    PesoBrutoVehicular = pbv > 0 ? pbv : (decimal?)null,
                    NombreAseg = txtAseg.Text.Trim(),
                    NumPolizaSegur = txtPoliza.Text.Trim(),
                };
                foreach (DataRow r in _dtRemol.Rows)
                {
                    if (r.RowState == DataRowState.Deleted) continue;
                    auto.Remolques.Add(new CartaPorteRemolque
                    {
                        SubTipoRem = Str(r["SubTipoRem"])?.Trim() ?? "",
                        Placa = Str(r["Placa"])?.Trim().ToUpperInvariant() ?? "",
                    });
                }
                m.Autotransporte = auto;
            }

            // Figuras
            foreach (DataRow r in _dtFig.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                // TipoFigura defaults to 01 only when the cell is null. An empty string stays
                // empty after Trim.
                m.Figuras.Add(new CartaPorteFigura
                {
                    TipoFigura = Str(r["TipoFigura"])?.Trim() ?? "01",
                    RFCFigura = Str(r["RFC"])?.Trim().ToUpperInvariant(),
                    NombreFigura = Str(r["Nombre"]) ?? "",
                    NumLicencia = Str(r["NumLicencia"])?.Trim(),
                    PartesTransporte = Vacio(Str(r["PartesTransporte"])),
                });
            }

            return m;
        }

        /// <summary>
        /// Converts null and DBNull to null and every other value to its string form.
        /// </summary>
        private static string? Str(object? o) => o == null || o == DBNull.Value ? null : o.ToString();
        /// <summary>
        /// Turns blank text into null and trims everything else.
        /// </summary>
        private static string? Vacio(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        /// <summary>Guarda como borrador; devuelve false si hay error de validación.</summary>
        private bool Guardar()
        {
            try
            {
                // Confirmar la edición en curso de los grids.
                gridViewUbic.PostEditor();
                gridViewMerc.PostEditor();
                gridViewRem.PostEditor();
                gridViewFig.PostEditor();

                // The model is built only after the pending cell edits have been committed to the
                // tables.
                var full = ConstruirModelo();
                // Validation or database errors thrown here reach the catch block, which shows the
                // message and returns false without changing any state.
                int id = CartaPorteService.Guardar(full);
                IdCartaPorteGenerado = id;
                // The folio shown is whatever the service left on the model's header after saving.
                txtFolio.Text = full.Header.Folio;
                // Later saves send this id as IdCartaPorte, so they update the same record instead
                // of creating another one.
                _idEditar = id;                 // ya es editable
                _idFacturaCargada = full.Header.IdFactura;
                return true;
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("No se pudo guardar:\n" + ex.Message, "Carta Porte",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// Stamping always saves the current form first and stamps the id that save returned. If
        /// the permission check or the save fails, nothing is stamped.
        /// </summary>
        private async System.Threading.Tasks.Task GuardarYTimbrarAsync()
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_CARTA_PORTE_TIMBRAR", "Timbrar Carta Porte")) return;
            if (!Guardar()) return;

            // The button stays disabled during the await so repeated clicks cannot start a second
            // stamping. The finally block enables it again whatever the outcome.
            btnTimbrar.Enabled = false;
            try
            {
                var r = await CartaPorteService.TimbrarAsync(IdCartaPorteGenerado);
                XtraMessageBox.Show(r.Mensaje + (string.IsNullOrEmpty(r.UUID) ? "" : "\n\nUUID: " + r.UUID),
                    r.Exitoso ? "Timbrado exitoso" : "Carta Porte",
                    MessageBoxButtons.OK, r.Exitoso ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                // The form closes only on success. After a failure the saved draft stays open for
                // correction.
                if (r.Exitoso) Close();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("No se pudo timbrar:\n" + ex.Message, "Carta Porte",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally { btnTimbrar.Enabled = true; }
        }

        // ═══════════════════════════════════════════════════════════════════
        //  EVENTOS
        // ═══════════════════════════════════════════════════════════════════

        private void chkTranspInternac_CheckedChanged(object sender, EventArgs e)
        {
            // Only switches the controls on or off. Their values are kept, but ConstruirModelo
            // ignores them while the box is unchecked.
            cmbEntradaSalida.Enabled = chkTranspInternac.Checked;
            txtRegimenes.Enabled = chkTranspInternac.Checked;
        }

        /// <summary>
        /// Values follow the table's column order, with empty text fields and no date or distance.
        /// </summary>
        private void btnAddOrigen_Click(object sender, EventArgs e)
            => _dtUbic.Rows.Add("Origen", "", "", "", "", "", "", DBNull.Value, DBNull.Value);

        private void btnAddDestino_Click(object sender, EventArgs e)
            => _dtUbic.Rows.Add("Destino", "", "", "", "", "", "", DBNull.Value, DBNull.Value);

        private void btnDelUbic_Click(object sender, EventArgs e) => EliminarFila(gridViewUbic);

        /// <summary>
        /// A new item starts with quantity 1, unit KGM, weight 0, no value and currency MXN.
        /// </summary>
        private void btnAddMerc_Click(object sender, EventArgs e)
            => _dtMerc.Rows.Add("", "", 1m, "KGM", 0m, DBNull.Value, "MXN");

        private void btnDelMerc_Click(object sender, EventArgs e) => EliminarFila(gridViewMerc);

        private void btnAddRem_Click(object sender, EventArgs e) => _dtRemol.Rows.Add("", "");
        private void btnDelRem_Click(object sender, EventArgs e) => EliminarFila(gridViewRem);

        /// <summary>
        /// A new figure starts with type 01 and empty text fields.
        /// </summary>
        private void btnAddFig_Click(object sender, EventArgs e) => _dtFig.Rows.Add("01", "", "", "", "");
        private void btnDelFig_Click(object sender, EventArgs e) => EliminarFila(gridViewFig);

        private static void EliminarFila(GridView v)
        {
            // A negative handle means no data row is focused, in which case nothing is deleted.
            if (v.FocusedRowHandle >= 0) v.DeleteRow(v.FocusedRowHandle);
        }

        private void btnCerrar_Click(object sender, EventArgs e) => Close();

        private void btnGuardar_Click(object sender, EventArgs e)
        {
            if (Guardar())
                XtraMessageBox.Show("Carta Porte guardada como borrador.", "Guardado",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Most errors are caught inside GuardarYTimbrarAsync, which matters because an exception
        /// escaping an async void handler cannot be caught by the caller.
        /// </summary>
        private async void btnTimbrar_Click(object sender, EventArgs e) => await GuardarYTimbrarAsync();
    }
}
