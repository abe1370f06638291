/*
 * Windows Forms editor for stored print templates, whose layouts are kept as XML bytes, with one
 * list per document type chosen in the type combo. The grid lists the templates of that type.
 * Focusing a row copies its name, type, active flag, register scope and layout into the editor.
 * _idActual and _layoutActual carry that state to Design, Save, Copy to and Test print. Scopes
 * come from one DataTable shared by the «Aplica a» combo and the grid labels, where -1 stands for
 * the global template and positive ids are registers. Load builds that table before the list, and
 * template storage goes through PlantillaImpresionService.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Impresion;
using DevExpress.XtraReports.UI;

namespace IxriZo.Configuracion
{
    public sealed class FrmEditorPlantillaTicket : XtraForm
    {
        /// <summary>
        /// Created on first use through Servicio, so building the form does no service work; the
        /// first call happens in Load with EnsureSchemaAndSeed.
        /// </summary>
        private PlantillaImpresionService _servicio;
        /// <summary>
        /// Id of the template being edited. 0 means a new one, and Guardar then passes null as the
        /// id. A positive value is passed through as the record to save.
        /// </summary>
        private int _idActual;
        /// <summary>Ámbito del combo «Aplica a» para «Todas las cajas»: la plantilla GLOBAL, la que usa
        /// cualquier caja que no tenga la suya.</summary>
        private const int AmbitoGlobal = -1;
        /// <summary>
        /// Rows of Id and Etiqueta, bound directly as the lueCaja data source, so rows added later
        /// by AsegurarAmbitoEnLista also appear in the combo. It holds the global row with Id -1
        /// plus register rows, and is null until CargarAmbitos runs.
        /// </summary>
        private DataTable _cajasAmbito;
        /// <summary>True cuando no se pudo leer el catálogo de cajas y solo quedó la opción global.</summary>
        private bool _cajasSinLeer;
        /// <summary>
        /// Layout bytes of the template now in the editor. They are set by selecting a row, by a
        /// new template, by the designer or by Restaurar formato, and only Guardar or Copiar a
        /// write them to the database. Null or empty makes Guardar, Copiar a and Imprimir prueba
        /// stop with a warning.
        /// </summary>
        private byte[] _layoutActual;

        private System.ComponentModel.IContainer components = null;
        private TableLayoutPanel tlpCampos;
        private LabelControl lblNombre;
        private TextEdit txtNombre;
        private LabelControl lblTipo;
        private ComboBoxEdit cmbTipo;
        private LabelControl lblCaja;
        private LookUpEdit lueCaja;
        private CheckEdit chkActiva;
        private FlowLayoutPanel flpBotones;
        private SimpleButton btnNuevo;
        private SimpleButton btnDisenar;
        private SimpleButton btnGuardar;
        private SimpleButton btnRestaurar;
        private SimpleButton btnRestaurarFormato;
        private SimpleButton btnCopiarA;
        private SimpleButton btnPrueba;
        private SimpleButton btnCerrar;
        private DevExpress.XtraGrid.GridControl grid;
        private DevExpress.XtraGrid.Views.Grid.GridView vista;

        /// <summary>
        /// Lazily creates the service once and reuses the same instance for every later call on
        /// this form.
        /// </summary>
        private PlantillaImpresionService Servicio => _servicio ??= new PlantillaImpresionService();

        public FrmEditorPlantillaTicket()
        {
            InitializeComponent();
            // Needs the controls created by InitializeComponent, so it must run after it.
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // Each item's text is what the rest of the form reads through cmbTipo.Text and passes
            // to the service. PrepararNuevaPlantilla compares the text against these same codes.
            cmbTipo.Properties.Items.AddRange(
                "NOTA_VENTA",
                "COTIZACION",
                "COTIZACION_PROPUESTA",
                "FACTURA",    // CFDI electrónico (formato carta)
                "PEDIDO",     // Pedido / Preventa
                "COMPLEMENTO_PAGO",       // REP electrónico
                "MOVIMIENTO_ALMACEN",
                "PAGARE",
                "MOVIMIENTO_CAJA",        // comprobante de retiro/incremento de caja
                "TRASPASO_CAJA",          // comprobante de traspaso entre cajas
                "RECIBO_PAGO",            // comprobante/recibo de pago
                "CHEQUE"                  // cheque impreso
            );
            // Index 0 (NOTA_VENTA) is chosen before the handler is attached, so this first
            // selection does not reload the list before Load has prepared the schema.
            cmbTipo.SelectedIndex = 0;
            cmbTipo.SelectedIndexChanged += cmbTipo_SelectedIndexChanged;

            // Garantiza que la fila enfocada cargue sus campos en el editor.
            Reportes.GridViewHelper.ReforzarSeleccion(vista, CargarRegistroSeleccionado);
        }

        private void FrmEditorPlantillaTicket_Load(object sender, EventArgs e)
        {
            // Si la base no está disponible, el aviso lo dice en vez de dejar una grilla vacía
            // que parece "no hay datos".
            try
            {
                // The schema step goes first, and the scope table is built before the list because
                // CargarPlantillas labels each row through _cajasAmbito. If it were built later,
                // register rows would fall back to «Caja id N». If any step throws, the steps
                // after it are skipped and the error is shown.
                Servicio.EnsureSchemaAndSeed();
                CargarAmbitos();
                CargarPlantillas();
                PrepararNuevaPlantilla();
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmEditorPlantillaTicket.Load",
                    "No se pudo preparar el editor de formatos.", ex);
            }
        }

        private void cmbTipo_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Cleared before the reload. If reading the new type fails and PrepararNuevaPlantilla
            // is never reached, a later Guardar cannot reuse the previous record id or layout.
            _idActual = 0;
            _layoutActual = null;
            try
            {
                CargarPlantillas();
                PrepararNuevaPlantilla();
            }
            catch (Exception ex)
            {
                // Empties the grid so rows of the previous type are not left looking current.
                grid.DataSource = null;
                Diagnostico.ErroresUi.Mostrar(this, "FrmEditorPlantillaTicket.Tipo",
                    "No se pudieron leer los formatos de este tipo de documento.", ex);
            }
        }

        private void vista_FocusedRowChanged(object sender, DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e)
        {
            CargarRegistroSeleccionado();
        }

        private void btnCerrar_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>Catálogo de cajas para el combo «Aplica a», MÁS la opción «Todas las cajas»
        /// (global). La opción global existe aunque la tienda no tenga una sola caja registrada.</summary>
        private void CargarAmbitos()
        {
            var dt = new DataTable();
            dt.Columns.Add("Id", typeof(int));
            dt.Columns.Add("Etiqueta", typeof(string));
            // The global row goes in first with Id -1, so it exists even when reading the
            // registers fails.
            dt.Rows.Add(AmbitoGlobal, "Todas las cajas (global)");

            _cajasSinLeer = false;
            try
            {
                // If reading fails part way, rows already added remain. _cajasSinLeer then marks
                // the catalog as incomplete, which changes how AsegurarAmbitoEnLista labels
                // unknown ids.
                foreach (var c in Cajas.CajaService.ObtenerCajasDeTienda())
                    dt.Rows.Add(c.IdCaja, EtiquetaCaja(c.Numero, c.Nombre));
            }
            catch (Exception ex)
            {
                _cajasSinLeer = true;
                Diagnostico.ErroresUi.Mostrar(this, "FrmEditorPlantillaTicket.Cajas",
                    "No se pudo leer el catálogo de cajas. Se puede seguir configurando el formato " +
                    "global («Todas las cajas»); los formatos de una caja se enseñan por su número " +
                    "interno.", ex);
            }

            _cajasAmbito = dt;
            lueCaja.Properties.DataSource = dt;
            // Starts on the global scope; PrepararNuevaPlantilla may switch it to the register in
            // use afterwards.
            lueCaja.EditValue = AmbitoGlobal;
        }

        /// <summary>Etiqueta de una caja: su número interno y, si lo tiene, su nombre.</summary>
        private static string EtiquetaCaja(int numero, string nombre)
        {
            // Example: numero 3 with nombre " Mostrador " gives «Caja 3 — Mostrador»; a null or
            // blank name gives «Caja 3».
            string n = (nombre ?? string.Empty).Trim();
            return string.IsNullOrEmpty(n) ? $"Caja {numero}" : $"Caja {numero} — {n}";
        }

        private string EtiquetaAmbito(int? idCaja)
        {
            if (!idCaja.HasValue) return "Todas las cajas (global)";
            // The label is looked up by Id in the scope table. Before CargarAmbitos has run, or
            // for an id not in the table, id 7 gives «Caja id 7».
            var fila = _cajasAmbito?.Select($"Id = {idCaja.Value}");
            return fila is { Length: > 0 } ? fila[0]["Etiqueta"]?.ToString() ?? $"Caja id {idCaja.Value}" : $"Caja id {idCaja.Value}";
        }

        /// <summary>Una plantilla cuyo ámbito es una caja que no está en el catálogo se agrega por id
        /// para que la grilla muestre un nombre y el combo refleje el valor real.</summary>
        private void AsegurarAmbitoEnLista(int idCaja)
        {
            // Ids of zero or less, such as the global -1, are ignored, and so is any call before
            // the table exists. The Select check keeps each id to a single row.
            if (idCaja <= 0 || _cajasAmbito == null) return;
            if (_cajasAmbito.Select($"Id = {idCaja}").Length > 0) return;
            // Example: id 12, missing from a catalog that was read fine, is labelled «Caja id 12
            // (fuera de esta tienda)». If the catalog failed, it is just «Caja id 12», since the
            // catalog cannot tell.
            _cajasAmbito.Rows.Add(idCaja, _cajasSinLeer ? $"Caja id {idCaja}" : $"Caja id {idCaja} (fuera de esta tienda)");
        }

        /// <summary>El ámbito elegido en el combo: el id de caja, o null = global.</summary>
        private int? AmbitoSeleccionado()
        {
            // A non-int EditValue, such as null, counts as global. Example: 5 gives 5, while -1 or
            // null gives null, which is the value passed to the service for the global template.
            int idCaja = lueCaja.EditValue is int v ? v : AmbitoGlobal;
            return idCaja > 0 ? idCaja : null;
        }

        /// <summary>Recarga la grilla tras un cambio de datos; si falla, avisa al usuario.</summary>
        private bool RecargarLista()
        {
            try
            {
                CargarPlantillas();
                return true;
            }
            catch (Exception ex)
            {
                grid.DataSource = null;
                Diagnostico.ErroresUi.Mostrar(this, "FrmEditorPlantillaTicket.RecargarLista",
                    "No se pudo volver a leer la lista de formatos. Cierre la ventana y vuelva a abrirla para verla al día.", ex);
                // false tells BtnGuardar not to look for the saved row in a grid that failed to
                // load.
                return false;
            }
        }

        /// <summary>'Restaurar por defecto': desactiva los formatos PERSONALIZADOS del tipo elegido en
        /// el ámbito actual, así la impresión vuelve al formato INTEGRADO.</summary>
        private void BtnRestaurar_Click(object sender, EventArgs e)
        {
            // The ?? only covers a null Text; a blank text stops at the next check.
            string tipo = cmbTipo.Text?.Trim() ?? "NOTA_VENTA";
            if (string.IsNullOrWhiteSpace(tipo)) return;
            int? idCaja = AmbitoSeleccionado();

            if (XtraMessageBox.Show(this,
                    $"¿Restaurar el formato POR DEFECTO de \"{tipo}\" en \"{EtiquetaAmbito(idCaja)}\"?\n\n" +
                    "Se desactivarán los formatos personalizados de este documento en ese ámbito y se usará el formato " +
                    "integrado, con los campos más recientes. Podrá volver a diseñar uno cuando lo necesite.",
                    "Restaurar formato por defecto", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            int restauradas;
            try
            {
                // Returns how many custom templates were deactivated, and that count picks the
                // message below. The editor fields and _layoutActual are left as they were.
                restauradas = Servicio.RestaurarPorDefecto(tipo, idCaja);
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmEditorPlantillaTicket.Restaurar",
                    "No se pudo restaurar el formato por defecto.", ex);
                return;
            }

            XtraMessageBox.Show(this,
                restauradas > 0
                    ? $"Listo. Se desactivaron {restauradas} formato(s) personalizado(s); ahora se usa el formato por defecto."
                    : "No había formatos personalizados activos; ya se usa el formato por defecto.",
                "Restaurar formato", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Reloaded so the grid shows the changed active flags; a reload failure is reported
            // inside RecargarLista.
            RecargarLista();
        }

        /// <summary>'Restaurar formato': trae al editor el diseño de FÁBRICA del documento elegido
        /// SIN guardar; se aplica al presionar Guardar.</summary>
        private void BtnRestaurarFormato_Click(object sender, EventArgs e)
        {
            string tipo = cmbTipo.Text?.Trim() ?? "NOTA_VENTA";
            if (string.IsNullOrWhiteSpace(tipo)) return;

            if (XtraMessageBox.Show(this,
                    "¿Traer el formato predeterminado de \"" + tipo + "\" al editor?\n\n" +
                    "Se arma con el papel configurado para este documento y los datos de la empresa. El diseño que " +
                    "tenga ahora se reemplaza EN PANTALLA; nada cambia en la base hasta que presione Guardar.",
                    "Restaurar formato",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            try
            {
                // Only the in-memory layout is replaced and _idActual is kept. The following
                // Guardar therefore writes to the loaded record when one is selected, or passes
                // null when _idActual is 0. On failure _layoutActual keeps its previous value.
                _layoutActual = PlantillaImpresionService.GenerarLayoutPredeterminado(tipo);
                XtraMessageBox.Show(this,
                    "Formato predeterminado cargado.\n\n" + DescribirPapel(tipo) + "\n\n" +
                    "Presione Guardar para aplicarlo, o Diseñar si quiere ajustarlo antes.",
                    "Restaurar formato", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmEditorPlantillaTicket.RestaurarFormato",
                    "No se pudo traer el formato predeterminado al editor.", ex);
            }
        }

        /// <summary>Una línea que dice QUÉ papel usa este documento.</summary>
        /// <param name="tipo">Tipo de documento elegido en el editor.</param>
        private static string DescribirPapel(string tipo)
        {
            // Failures are logged and turned into a line of text instead of an error dialog,
            // because this line is placed inside the success message of BtnRestaurarFormato, which
            // has already replaced the layout.
            try
            {
                FormatoImpresion f = PlantillaImpresionService.FormatoDelDocumento(tipo);
                // null means the document has no configurable format, and the text then points to
                // the layout's own paper.
                if (f == null)
                    return "Papel: el de su maqueta (este documento no tiene formato configurable).";
                // Any enum value not listed below falls back to its name.
                string t = f.Tipo switch
                {
                    TipoFormatoImpresion.Termico80 => "rollo de 80 mm",
                    TipoFormatoImpresion.Termico58 => "rollo de 58 mm",
                    TipoFormatoImpresion.Carta => "hoja carta",
                    TipoFormatoImpresion.MediaCarta => "media carta",
                    _ => f.Tipo.ToString(),
                };
                // Configurado tells a format chosen for this document apart from one where the
                // layout's paper applies.
                return f.Configurado
                    ? "Papel: " + t + " (configurado para este documento)."
                    : "Papel: " + t + " (no hay formato elegido; manda el de la maqueta).";
            }
            catch (Exception ex)
            {
                // Si no se puede leer, se avisa con el folio para buscarlo.
                string folio = Diagnostico.ErroresUi.Registrar("FrmEditorPlantillaTicket.DescribirPapel", ex);
                return "Papel: no se pudo leer el formato configurado para este documento (folio " + folio + ").";
            }
        }

        /// <summary>'Copiar a…': crea UNA COPIA del formato en cada ámbito marcado, con el LAYOUT QUE
        /// ESTÁ EN PANTALLA, el nombre, el tipo y el estado actuales.</summary>
        private void BtnCopiarA_Click(object sender, EventArgs e)
        {
            // The layout is checked before the dialog, so an empty editor is refused before any
            // destination is asked for.
            if (_layoutActual == null || _layoutActual.Length == 0)
            {
                XtraMessageBox.Show(this, "Primero diseñe o cargue un formato para poder copiarlo.", "Copiar formato",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The current scope is passed so the dialog leaves it out of the choices.
            int? origen = AmbitoSeleccionado();
            List<int?> destinos = ElegirAmbitosDestino(origen);
            // null (cancelled, or no scope table) and an empty list (nothing checked) both end
            // here with no change.
            if (destinos == null || destinos.Count == 0) return;

            string tipo = cmbTipo.Text?.Trim() ?? "NOTA_VENTA";
            // A blank name falls back to the type code, for example «PEDIDO».
            string nombre = string.IsNullOrWhiteSpace(txtNombre.Text) ? tipo : txtNombre.Text.Trim();

            var fallidas = new List<string>();
            int copiadas = 0;
            foreach (int? destino in destinos)
            {
                try
                {
                    // Each destination gets null as the id with the same name, type, layout and
                    // active flag; _idActual is not used here.
                    Servicio.GuardarPlantilla(null, nombre, tipo, _layoutActual, chkActiva.Checked, destino);
                    copiadas++;
                }
                catch (Exception ex)
                {
                    // Sigue con los demás destinos; el folio de cada falla queda registrado.
                    string folio = Diagnostico.ErroresUi.Registrar("FrmEditorPlantillaTicket.CopiarA",
                        ex, "destino=" + EtiquetaAmbito(destino));
                    fallidas.Add(EtiquetaAmbito(destino) + " (folio " + folio + ")");
                }
            }

            // Example: three destinations with one failure give «Se copió el formato a 2
            // destino(s).», then the failed scope with its folio, under a warning icon.
            RecargarLista();
            string mensaje = $"Se copió el formato a {copiadas} destino(s).";
            if (fallidas.Count > 0)
                mensaje += "\n\nNo se pudo copiar a:\n• " + string.Join("\n• ", fallidas) +
                           "\n\nSi el problema continúa, comunique esos folios a soporte.";
            XtraMessageBox.Show(this, mensaje, "Copiar formato",
                MessageBoxButtons.OK, fallidas.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }

        /// <summary>Lista de verificación de ÁMBITOS de destino para «Copiar a…»; el ámbito en curso no
        /// se ofrece (nunca se copia a sí mismo). null si cancela.</summary>
        private List<int?> ElegirAmbitosDestino(int? origen)
        {
            // Without a scope table there is nothing to offer, and the caller treats null as a
            // cancel.
            if (_cajasAmbito == null) return null;

            using var form = new XtraForm
            {
                Text = "Copiar formato a…",
                ClientSize = new System.Drawing.Size(420, 380),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            };

            var lbl = new LabelControl
            {
                Text = "Se creará una copia de este formato en cada destino marcado:",
                Location = new System.Drawing.Point(14, 12),
                AutoSizeMode = LabelAutoSizeMode.None,
                Size = new System.Drawing.Size(390, 20)
            };

            var lista = new CheckedListBoxControl
            {
                Location = new System.Drawing.Point(14, 38),
                Size = new System.Drawing.Size(390, 280)
            };
            // valores and the list items are filled in the same order, so checked item i maps back
            // to valores[i].Id.
            var valores = new List<(int? Id, string Etiqueta)>();
            foreach (DataRow r in _cajasAmbito.Rows)
            {
                int id = Convert.ToInt32(r["Id"]);
                // The global row (-1) becomes null, so it compares with origen the way
                // AmbitoSeleccionado reports scopes. Example: origen null skips the global row,
                // while origen 5 skips register 5 and offers the global one.
                int? ambito = id > 0 ? (int?)id : null;
                if (ambito == origen) continue;
                valores.Add((ambito, r["Etiqueta"]?.ToString() ?? string.Empty));
            }
            foreach (var (_, etiqueta) in valores) lista.Items.Add(etiqueta, false);

            var ok = new SimpleButton
            {
                Text = "Copiar",
                DialogResult = DialogResult.OK,
                Location = new System.Drawing.Point(214, 330),
                Size = new System.Drawing.Size(90, 30)
            };
            var cancelar = new SimpleButton
            {
                Text = "Cancelar",
                DialogResult = DialogResult.Cancel,
                Location = new System.Drawing.Point(314, 330),
                Size = new System.Drawing.Size(90, 30)
            };

            form.Controls.AddRange(new Control[] { lbl, lista, ok, cancelar });
            // Enter and Escape map to the two buttons, whose DialogResult values close the dialog.
            form.AcceptButton = ok;
            form.CancelButton = cancelar;

            // The using declaration disposes the dialog after the checks below have been read,
            // when the method returns.
            if (form.ShowDialog(this) != DialogResult.OK) return null;

            var resultado = new List<int?>();
            // Bounded by both counts so neither list is read past its end.
            for (int i = 0; i < lista.Items.Count && i < valores.Count; i++)
                if (lista.Items[i].CheckState == CheckState.Checked) resultado.Add(valores[i].Id);
            return resultado;
        }

        /// <summary>Botón "Imprimir prueba": vista previa de este formato con datos de muestra, sin
        /// registrar nada.</summary>
        private void BtnPrueba_Click(object sender, EventArgs e)
        {
            if (_layoutActual == null || _layoutActual.Length == 0)
            {
                XtraMessageBox.Show(this, "Primero diseñe o cargue un formato para poder probarlo.", "Impresión de prueba",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string tipo = cmbTipo.Text?.Trim() ?? "NOTA_VENTA";

            try
            {
                // Steps in order: the base report for the type, the editor's layout, this
                // document's page format, the design sample data with the «Detalle» member, and
                // then parameter and per-document options. Nothing is saved and _layoutActual is
                // not changed.
                var report = CrearReportePorTipo(tipo);
                using (var ms = new MemoryStream(_layoutActual))
                    report.LoadLayoutFromXml(ms);

                TicketVenta.AplicarFormatoPagina(report, PlantillaImpresionService.FormatoDelDocumento(tipo));
                report.DataSource = ReportDataSetFactory.CrearDisenoPorTipo(tipo);
                report.DataMember = "Detalle";
                ParametrosSinSombra.Aplicar(report);
                // Con sus opciones por documento, como en la impresión real.
                DocumentoImpreso doc = DocumentosImpresion.PorTipoPlantilla(tipo);
                // A type with no matching printed document skips the per-document options.
                if (doc != null)
                    OpcionesDocumento.Aplicar(report, doc.Id, new ContextoImpresion { EsReimpresion = false });
                var pt = new ReportPrintTool(report);
                // Modal preview; the report object is not kept after it closes.
                pt.ShowPreviewDialog();
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmEditorPlantillaTicket.Prueba",
                    "No se pudo generar la impresión de prueba.", ex);
            }
        }

        private void CargarPlantillas()
        {
            var dt = Servicio.ObtenerPlantillas(cmbTipo.Text, true);

            // Cada fila lleva su ámbito en una columna «Aplica a».
            if (!dt.Columns.Contains("ambito"))
                dt.Columns.Add("ambito", typeof(string));
            foreach (DataRow r in dt.Rows)
            {
                // DBNull in id_caja means global. Registers missing from the catalog are added to
                // the scope table before labelling, so the grid and the combo show the same text.
                int? ambito = r["id_caja"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["id_caja"]);
                if (ambito.HasValue) AsegurarAmbitoEnLista(ambito.Value);
                r["ambito"] = EtiquetaAmbito(ambito);
            }

            // Columns are adjusted after binding because the view creates them from the table, and
            // each check skips a column the table lacks.
            grid.DataSource = dt;
            // id and id_caja stay in the data, since CargarRegistroSeleccionado and
            // LocalizarRegistro read them, but they are hidden from the user.
            if (vista.Columns["id"] != null) vista.Columns["id"].Visible = false;
            if (vista.Columns["id_caja"] != null) vista.Columns["id_caja"].Visible = false;
            if (vista.Columns["ambito"] != null)
            {
                vista.Columns["ambito"].Caption = "Aplica a";
                // Places «Aplica a» second among the visible columns.
                vista.Columns["ambito"].VisibleIndex = 1;
            }
            if (vista.Columns["nombre"] != null) vista.Columns["nombre"].Caption = "Nombre";
            if (vista.Columns["tipo_documento"] != null) vista.Columns["tipo_documento"].Caption = "Tipo";
            if (vista.Columns["activo"] != null) vista.Columns["activo"].Caption = "Activa";
            if (vista.Columns["fecha_creacion"] != null)
            {
                vista.Columns["fecha_creacion"].Caption = "Fecha";
                vista.Columns["fecha_creacion"].DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
                vista.Columns["fecha_creacion"].DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";
            }
        }

        private void CargarRegistroSeleccionado()
        {
            // A negative handle means no data row is focused, for example in an empty grid.
            if (vista.FocusedRowHandle < 0) return;
            object idVal = vista.GetFocusedRowCellValue("id");
            if (idVal == null || idVal == DBNull.Value) return;
            _idActual = Convert.ToInt32(idVal);
            txtNombre.Text = vista.GetFocusedRowCellValue("nombre")?.ToString() ?? string.Empty;
            cmbTipo.Text = vista.GetFocusedRowCellValue("tipo_documento")?.ToString() ?? "NOTA_VENTA";
            // A null activo reads as false.
            chkActiva.Checked = Convert.ToBoolean(vista.GetFocusedRowCellValue("activo") ?? false);
            object ambVal = vista.GetFocusedRowCellValue("id_caja");
            if (ambVal == null || ambVal == DBNull.Value)
            {
                lueCaja.EditValue = AmbitoGlobal;
            }
            else
            {
                int idCaja = Convert.ToInt32(ambVal);
                // Added first so the combo has a row to display for this id.
                AsegurarAmbitoEnLista(idCaja);
                lueCaja.EditValue = idCaja;
            }

            // Cleared before the read, so a failed read leaves no layout from the previous row.
            // Guardar, Copiar a and Imprimir prueba then stop with a warning instead of storing
            // the old design under this id.
            _layoutActual = null;
            try
            {
                _layoutActual = Servicio.ObtenerLayoutPorId(_idActual);
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmEditorPlantillaTicket.CargarRegistro",
                    "No se pudo leer el diseño de este formato. Vuelva a elegirlo antes de diseñar o de guardar.", ex);
            }
        }

        private void BtnNuevo_Click(object sender, EventArgs e)
        {
            PrepararNuevaPlantilla();
        }

        private void PrepararNuevaPlantilla()
        {
            // 0 makes the next Guardar pass null as the id; the flag, scope, name and layout are
            // reset below.
            _idActual = 0;
            chkActiva.Checked = true;
            // When Program.IdCaja holds a positive register, it is added to the table if missing
            // and chosen; otherwise the scope is global.
            if (Program.IdCaja.HasValue && Program.IdCaja.Value > 0)
            {
                // Una plantilla nueva trae por defecto el ámbito de la caja en uso.
                AsegurarAmbitoEnLista(Program.IdCaja.Value);
                lueCaja.EditValue = Program.IdCaja.Value;
            }
            else
            {
                // Sin caja elegida: ámbito global.
                lueCaja.EditValue = AmbitoGlobal;
            }

            // The name and starting layout depend on the type text, compared ignoring case, and
            // each match returns early.
            if (string.Equals(cmbTipo.Text, "COTIZACION", StringComparison.OrdinalIgnoreCase))
            {
                txtNombre.Text = "Formato de Cotización";
                _layoutActual = PlantillaImpresionService.GenerarLayoutInicialCotizacion();
                return;
            }
            if (string.Equals(cmbTipo.Text, "FACTURA", StringComparison.OrdinalIgnoreCase))
            {
                txtNombre.Text = "FacturaCFDI";
                _layoutActual = PlantillaImpresionService.GenerarLayoutInicialFacturaCFDI();
                return;
            }
            if (string.Equals(cmbTipo.Text, "PEDIDO", StringComparison.OrdinalIgnoreCase))
            {
                txtNombre.Text = "Pedido";
                _layoutActual = PlantillaImpresionService.GenerarLayoutInicialPedido();
                return;
            }
            if (string.Equals(cmbTipo.Text, "COMPLEMENTO_PAGO", StringComparison.OrdinalIgnoreCase))
            {
                txtNombre.Text = "ComplementoPagoCFDI";
                _layoutActual = PlantillaImpresionService.GenerarLayoutInicialComplementoPago();
                return;
            }
            if (string.Equals(cmbTipo.Text, "MOVIMIENTO_ALMACEN", StringComparison.OrdinalIgnoreCase))
            {
                txtNombre.Text = "Movimiento de Almacén";
                _layoutActual = PlantillaImpresionService.GenerarLayoutInicialMovimientoAlmacen();
                return;
            }
            if (string.Equals(cmbTipo.Text, "PAGARE", StringComparison.OrdinalIgnoreCase))
            {
                txtNombre.Text = "Pagaré";
                _layoutActual = PlantillaImpresionService.GenerarLayoutInicialPagare();
                return;
            }
            if (string.Equals(cmbTipo.Text, "MOVIMIENTO_CAJA", StringComparison.OrdinalIgnoreCase))
            {
                txtNombre.Text = "Retiro / Incremento de caja";
                _layoutActual = PlantillaImpresionService.GenerarLayoutInicialMovimientoCaja();
                return;
            }
            if (string.Equals(cmbTipo.Text, "TRASPASO_CAJA", StringComparison.OrdinalIgnoreCase))
            {
                txtNombre.Text = "Traspaso entre cajas";
                _layoutActual = PlantillaImpresionService.GenerarLayoutInicialTraspasoCaja();
                return;
            }
            if (string.Equals(cmbTipo.Text, "RECIBO_PAGO", StringComparison.OrdinalIgnoreCase))
            {
                txtNombre.Text = "Comprobante de pago";
                _layoutActual = PlantillaImpresionService.GenerarLayoutInicialReciboPago();
                return;
            }
            if (string.Equals(cmbTipo.Text, "CHEQUE", StringComparison.OrdinalIgnoreCase))
            {
                txtNombre.Text = "Cheque — (nombre del banco)";
                _layoutActual = PlantillaImpresionService.GenerarLayoutInicialCheque();
                return;
            }

            // Any other type, which includes NOTA_VENTA and COTIZACION_PROPUESTA, gets the
            // sales-note name and layout.
            txtNombre.Text = "Ticket de Nota de Venta";
            _layoutActual = PlantillaImpresionService.GenerarLayoutInicialNotaVenta();
        }

        private void BtnDisenar_Click(object sender, EventArgs e)
        {
            try
            {
                var report = CrearReportePorTipo(cmbTipo.Text);
                // Parámetros que la maqueta declara pero que un layout guardado antes puede no traer.
                var deLaMaqueta = PlantillaImpresionService.ParametrosDeLaMaqueta(report);

                // With no layout, the designer opens on the base report for the type.
                if (_layoutActual != null && _layoutActual.Length > 0)
                {
                    using var ms = new MemoryStream(_layoutActual);
                    report.LoadLayoutFromXml(ms);
                }

                // Runs after the layout load. If done before it, the loaded layout would replace
                // the report content and the missing parameters would be absent again.
                PlantillaImpresionService.CompletarParametrosFaltantes(report, deLaMaqueta);

                // Carga el DataSet de diseño correspondiente para que el Diseñador tenga datos
                DataSet dsDiseno = ReportDataSetFactory.CrearDisenoPorTipo(cmbTipo.Text);
                report.DataSource = dsDiseno;
                // «Detalle» is the member the report binds to inside the design DataSet, as in
                // BtnPrueba.
                report.DataMember = "Detalle";

                var designTool = new ReportDesignTool(report);
                // Modal; the code below runs once the designer is closed.
                designTool.ShowRibbonDesignerDialog();

                // Whatever the report holds after the designer closes is serialized back into
                // _layoutActual, and the database is untouched until Guardar. If anything above
                // throws, the previous layout stays.
                using var msOut = new MemoryStream();
                report.SaveLayoutToXml(msOut);
                _layoutActual = msOut.ToArray();
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmEditorPlantillaTicket.Disenar",
                    "No se pudo abrir el diseñador del formato.", ex);
            }
        }

        /// <summary>
        /// Thin wrapper used by Diseñar and Imprimir prueba.
        /// </summary>
        private static DevExpress.XtraReports.UI.XtraReport CrearReportePorTipo(string tipo)
        {
            return PlantillaImpresionService.CrearReporteBase(tipo);
        }

        private void BtnGuardar_Click(object sender, EventArgs e)
        {
            // The name is checked before the layout, so at most one warning is shown per click.
            if (string.IsNullOrWhiteSpace(txtNombre.Text))
            {
                XtraMessageBox.Show(this, "Capture un nombre para la plantilla.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (_layoutActual == null || _layoutActual.Length == 0)
            {
                XtraMessageBox.Show(this, "Debe diseñar o cargar un layout para la plantilla.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            int? ambito = AmbitoSeleccionado();
            int idGuardada;
            try
            {
                // A positive _idActual is passed as the record, otherwise null. The returned id is
                // used to refocus the row after reloading.
                idGuardada = Servicio.GuardarPlantilla(_idActual > 0 ? _idActual : null,
                    txtNombre.Text.Trim(), cmbTipo.Text, _layoutActual, chkActiva.Checked, ambito);
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmEditorPlantillaTicket.Guardar",
                    "No se pudo guardar la plantilla.", ex);
                return;
            }

            XtraMessageBox.Show(this, "Plantilla guardada correctamente." +
                "\n\nAplica a: " + EtiquetaAmbito(ambito),
                "Plantillas", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Only attempted when the reload worked. Moving the focus to the saved row lets
            // FocusedRowChanged refill the editor from it.
            if (RecargarLista()) LocalizarRegistro(idGuardada);
        }

        /// <summary>Enfoca en la grilla el registro recién guardado.</summary>
        private void LocalizarRegistro(int id)
        {
            // Linear scan over row handles 0 to RowCount-1; if the id is not in the list, the
            // focus stays where it is.
            for (int i = 0; i < vista.RowCount; i++)
            {
                object v = vista.GetRowCellValue(i, "id");
                if (v != null && v != DBNull.Value && Convert.ToInt32(v) == id)
                {
                    vista.FocusedRowHandle = i;
                    return;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // components is disposed only on an explicit dispose, before the base form releases
            // its own resources.
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and wires the controls: the field table and button bar docked at the top, the
        /// grid filling the rest, and the Load, FocusedRowChanged and button handlers. The type
        /// combo handler is attached later in ConfigurarUi. btnCerrar is the form's CancelButton,
        /// so Escape closes the form.
        /// </summary>
        private void InitializeComponent()
        {
            tlpCampos = new TableLayoutPanel();
            lblNombre = new LabelControl();
            txtNombre = new TextEdit();
            lblTipo = new LabelControl();
            cmbTipo = new ComboBoxEdit();
            lblCaja = new LabelControl();
            lueCaja = new LookUpEdit();
            chkActiva = new CheckEdit();
            flpBotones = new FlowLayoutPanel();
            btnNuevo = new SimpleButton();
            btnDisenar = new SimpleButton();
            btnGuardar = new SimpleButton();
            btnRestaurar = new SimpleButton();
            btnRestaurarFormato = new SimpleButton();
            btnCopiarA = new SimpleButton();
            btnPrueba = new SimpleButton();
            btnCerrar = new SimpleButton();
            grid = new DevExpress.XtraGrid.GridControl();
            vista = new DevExpress.XtraGrid.Views.Grid.GridView();
            tlpCampos.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtNombre.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cmbTipo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lueCaja.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkActiva.Properties).BeginInit();
            flpBotones.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)vista).BeginInit();
            SuspendLayout();
            //
            // tlpCampos
            //
            tlpCampos.AutoSize = true;
            tlpCampos.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCampos.ColumnCount = 4;
            tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            tlpCampos.Controls.Add(lblNombre, 0, 0);
            tlpCampos.Controls.Add(txtNombre, 1, 0);
            tlpCampos.Controls.Add(lblTipo, 2, 0);
            tlpCampos.Controls.Add(cmbTipo, 3, 0);
            tlpCampos.Controls.Add(lblCaja, 0, 1);
            tlpCampos.Controls.Add(lueCaja, 1, 1);
            tlpCampos.Controls.Add(chkActiva, 2, 1);
            tlpCampos.Dock = DockStyle.Top;
            tlpCampos.Name = "tlpCampos";
            tlpCampos.Padding = new Padding(8, 8, 8, 0);
            tlpCampos.RowCount = 2;
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCampos.Size = new System.Drawing.Size(964, 72);
            tlpCampos.TabIndex = 0;
            //
            // lblNombre
            //
            lblNombre.Anchor = AnchorStyles.Left;
            lblNombre.Name = "lblNombre";
            lblNombre.TabIndex = 0;
            lblNombre.Text = "Nombre:";
            //
            // txtNombre
            //
            txtNombre.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtNombre.Name = "txtNombre";
            txtNombre.Size = new System.Drawing.Size(380, 24);
            txtNombre.TabIndex = 1;
            //
            // lblTipo
            //
            lblTipo.Anchor = AnchorStyles.Left;
            lblTipo.Margin = new Padding(12, 3, 3, 3);
            lblTipo.Name = "lblTipo";
            lblTipo.TabIndex = 2;
            lblTipo.Text = "Tipo:";
            //
            // cmbTipo
            //
            cmbTipo.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            cmbTipo.Name = "cmbTipo";
            cmbTipo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            cmbTipo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            cmbTipo.Size = new System.Drawing.Size(380, 24);
            cmbTipo.TabIndex = 3;
            //
            // lblCaja
            //
            lblCaja.Anchor = AnchorStyles.Left;
            lblCaja.Name = "lblCaja";
            lblCaja.TabIndex = 4;
            lblCaja.Text = "Aplica a:";
            //
            // lueCaja
            //
            lueCaja.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            lueCaja.Name = "lueCaja";
            lueCaja.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            lueCaja.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[]
            {
                new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Etiqueta", "Aplica a")
            });
            lueCaja.Properties.DisplayMember = "Etiqueta";
            lueCaja.Properties.ShowHeader = false;
            lueCaja.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            lueCaja.Properties.ValueMember = "Id";
            lueCaja.Size = new System.Drawing.Size(380, 24);
            lueCaja.TabIndex = 5;
            lueCaja.ToolTip = "Ámbito del formato. Cada caja imprime el suyo; si no tiene uno propio, usa el global.";
            //
            // chkActiva
            //
            chkActiva.Anchor = AnchorStyles.Left;
            tlpCampos.SetColumnSpan(chkActiva, 2);
            chkActiva.EditValue = true;
            chkActiva.Margin = new Padding(12, 3, 3, 3);
            chkActiva.Name = "chkActiva";
            chkActiva.Properties.Caption = "Activa";
            chkActiva.Size = new System.Drawing.Size(120, 22);
            chkActiva.TabIndex = 6;
            //
            // flpBotones
            //
            flpBotones.AutoSize = true;
            flpBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpBotones.Controls.Add(btnNuevo);
            flpBotones.Controls.Add(btnDisenar);
            flpBotones.Controls.Add(btnGuardar);
            flpBotones.Controls.Add(btnRestaurar);
            flpBotones.Controls.Add(btnRestaurarFormato);
            flpBotones.Controls.Add(btnCopiarA);
            flpBotones.Controls.Add(btnPrueba);
            flpBotones.Controls.Add(btnCerrar);
            flpBotones.Dock = DockStyle.Top;
            flpBotones.Name = "flpBotones";
            flpBotones.Padding = new Padding(8, 6, 8, 6);
            flpBotones.TabIndex = 1;
            //
            // btnNuevo
            //
            btnNuevo.Name = "btnNuevo";
            btnNuevo.Size = new System.Drawing.Size(120, 32);
            btnNuevo.TabIndex = 0;
            btnNuevo.Text = "Nueva";
            btnNuevo.Click += BtnNuevo_Click;
            //
            // btnDisenar
            //
            btnDisenar.Name = "btnDisenar";
            btnDisenar.Size = new System.Drawing.Size(120, 32);
            btnDisenar.TabIndex = 1;
            btnDisenar.Text = "Diseñar";
            btnDisenar.Click += BtnDisenar_Click;
            //
            // btnGuardar
            //
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new System.Drawing.Size(120, 32);
            btnGuardar.TabIndex = 2;
            btnGuardar.Text = "Guardar";
            btnGuardar.Click += BtnGuardar_Click;
            //
            // btnRestaurar
            //
            btnRestaurar.Name = "btnRestaurar";
            btnRestaurar.Size = new System.Drawing.Size(200, 32);
            btnRestaurar.TabIndex = 3;
            btnRestaurar.Text = "Restaurar por defecto";
            btnRestaurar.ToolTip = "Desactiva el formato personalizado de este documento y usa el integrado (con los campos más recientes).";
            btnRestaurar.Click += BtnRestaurar_Click;
            //
            // btnRestaurarFormato
            //
            btnRestaurarFormato.Name = "btnRestaurarFormato";
            btnRestaurarFormato.Size = new System.Drawing.Size(170, 32);
            btnRestaurarFormato.TabIndex = 4;
            btnRestaurarFormato.Text = "Restaurar formato";
            btnRestaurarFormato.ToolTip = "Trae al editor el diseño de fábrica de este documento, armado con el papel configurado y los datos de la empresa. No borra nada: se aplica al presionar Guardar.";
            btnRestaurarFormato.Click += BtnRestaurarFormato_Click;
            //
            // btnCopiarA
            //
            btnCopiarA.Name = "btnCopiarA";
            btnCopiarA.Size = new System.Drawing.Size(200, 32);
            btnCopiarA.TabIndex = 5;
            btnCopiarA.Text = "Copiar a…";
            btnCopiarA.ToolTip = "Copia este formato a otras cajas. Configurar diez cajas una por una es repetir el mismo trabajo diez veces, y basta equivocarse en una para que esa caja imprima distinto.";
            btnCopiarA.Click += BtnCopiarA_Click;
            //
            // btnPrueba
            //
            btnPrueba.Name = "btnPrueba";
            btnPrueba.Size = new System.Drawing.Size(170, 32);
            btnPrueba.TabIndex = 6;
            btnPrueba.Text = "Imprimir prueba";
            btnPrueba.ToolTip = "Imprime este formato con datos de muestra, sin tocar la operación. Sin esto, la única forma de ver cómo quedó es hacer una venta de verdad.";
            btnPrueba.Click += BtnPrueba_Click;
            //
            // btnCerrar
            //
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new System.Drawing.Size(120, 32);
            btnCerrar.TabIndex = 7;
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += btnCerrar_Click;
            //
            // grid
            //
            grid.Dock = DockStyle.Fill;
            grid.MainView = vista;
            grid.Name = "grid";
            grid.TabIndex = 2;
            grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { vista });
            //
            // vista
            //
            vista.GridControl = grid;
            vista.Name = "vista";
            vista.OptionsBehavior.Editable = false;
            vista.OptionsView.ShowGroupPanel = false;
            vista.FocusedRowChanged += vista_FocusedRowChanged;
            //
            // FrmEditorPlantillaTicket
            //
            CancelButton = btnCerrar;
            ClientSize = new System.Drawing.Size(964, 581);
            Controls.Add(grid);
            Controls.Add(flpBotones);
            Controls.Add(tlpCampos);
            MinimumSize = new System.Drawing.Size(720, 440);
            Name = "FrmEditorPlantillaTicket";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Editor de formatos de venta, cotización, factura y pedido";
            Load += FrmEditorPlantillaTicket_Load;
            tlpCampos.ResumeLayout(false);
            tlpCampos.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)txtNombre.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cmbTipo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lueCaja.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkActiva.Properties).EndInit();
            flpBotones.ResumeLayout(false);
            flpBotones.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)vista).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
