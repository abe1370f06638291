/*
 * Reads a file of accounting entries, checks it in full against the chosen legal entity's chart of
 * accounts, and writes only after the user has seen which entries go in, which are skipped, and
 * where each file account lands. Load probes the schema and fills the target-account lookup.
 * Choosing a file stores it in _archivo and calls Revisar, which asks the service for a plan,
 * keeps it in _plan and fills both grids and the summary. Assigning an account saves a mapping and
 * runs Revisar again. Importar checks permissions, asks for confirmation, writes, then reloads the
 * history and re-plans. The Importar button is enabled only from the SePuedeImportar flag of the
 * plan Revisar last built.
 */
using DevExpress.XtraEditors.Controls;
using IxriZo.Core.Contabilidad;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;
using System.Data;
using System.Globalization;

namespace IxriZo.Contabilidad
{
    /// <summary>
    /// Trae a Contabilidad los comprobantes que se capturaron fuera —sobre todo en el
    /// CONTPAQi Contabilidad anterior— y que no se quieren volver a escribir a mano.
    /// Se revisa el archivo COMPLETO antes de escribir nada, se muestra qué entra y qué
    /// no, y en seguida vuelve contra el plan de cuentas de ZALTANEX.
    /// </summary>
    public partial class FrmImportarPolizas : DevExpress.XtraEditors.XtraForm
    {
        private const string Titulo = "Importar pólizas";
        /// <summary>
        /// Fixed es-MX culture, so the "C2" amounts in the summary and the confirmation use the
        /// same currency format whatever the machine's culture.
        /// </summary>
        private static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");
        private ArchivoPolizas _archivo;                    // lo último que se eligió y se leyó
        private PlanImportacionPolizas _plan;               // el último plan revisado contra la base
        /// <summary>
        /// Starts true so lkpRazon_EditValueChanged ignores the changes raised while Load fills the
        /// entity lookup; Load sets it to false right after.
        /// </summary>
        private bool _cargando = true;

        public FrmImportarPolizas()
        {
            InitializeComponent();                          // lo hace el Diseñador
            TablaAcomodo.RodarEnVezDeEncimar(this);
            // Runs in the constructor, so the mode radio group already has its items and default
            // value before Load or any click can read EditValue.
            ConfigurarUi();
        }

        /// <summary>
        /// Each item's value is the enum itself, not a string, which is what lets btnImportar_Click
        /// pattern-match rgModo.EditValue straight back to a ModoImportacionPolizas.
        /// </summary>
        private void ConfigurarUi()
        {
            // Por defecto se traen PRELIMINARES: el mismo delicado de documentos
            // preliminares, y nada cuenta hasta que se apruebe.
            rgModo.Properties.Items.Add(new RadioGroupItem(ModoImportacionPolizas.Preliminar,
                "Preliminares (se revisan y se aprueban)"));
            rgModo.Properties.Items.Add(new RadioGroupItem(ModoImportacionPolizas.Registrada,
                "Registradas en el libro"));
            rgModo.Properties.Columns = 2;
            // Preliminary is the default, so a user who never touches the radio group imports in
            // the mode that needs only the capture permission.
            rgModo.EditValue         = ModoImportacionPolizas.Preliminar;
        }

        /// <summary>
        /// Order matters here: grids are styled, the entity lookup is filled, _cargando is
        /// released, the schema is probed and the catalog loaded, and the history is loaded only
        /// last.
        /// </summary>
        private void FrmImportarPolizas_Load(object sender, EventArgs e)
        {
            GridViewHelper.AplicarTodasMejoras(viewPolizas);
            GridViewHelper.AplicarTodasMejoras(viewCuentas);
            GridViewHelper.AplicarTodasMejoras(viewHistorial);

            // soloActivas: false also lists inactive entities.
            SelectorRazonSocial.Cargar(lkpRazon, flpRazon, soloActivas: false);

            _cargando = false;

            // Sonda con su folio: sin ella el formulario abre vivo y todo aborta.
            try
            {
                // Probes the schema before any real query, so a database without the import tables
                // gets a readable message instead of failing on the first read.
                ResultadoSonda sonda = ImportacionPolizasService.SondearEsquema();
                if (!sonda.Disponible)
                {
                    // With no response from the database, the error is logged and its folio is
                    // shown; a missing sonda.Error is replaced by a generic exception so a folio
                    // is still produced. Any other unavailable state gets the text
                    // SondaEsquema.Texto builds from the probe, with the given sentence as its
                    // default.
                    lblResumen.Text = sonda.Estado == EstadoEsquema.SinRespuesta
                        ? $"No se pudo leer la base (folio {ErroresUi.Registrar("FrmImportarPolizas.Load", sonda.Error ?? new InvalidOperationException("Sin respuesta de la base."))}). Cierre la ventana y vuelva a intentarlo."
                        : SondaEsquema.Texto(sonda, "Esta base todavía no tiene la importación de pólizas (falta la migración V695). Corra Verificar/Reparar tablas.");
                    // Disabling Choose and Assign closes every path into Revisar and Asignar;
                    // Importar is already disabled by the designer and only Revisar turns it on.
                    btnElegir.Enabled = btnAsignar.Enabled = false;
                    return;
                }

                // Only active, non-title accounts are offered as targets, sorted by code with
                // ordinal comparison, so "1-10" comes before "1-2" because '1' sorts before '2' at
                // the third character.
                var cuentas = ImportacionPolizasService.Catalogo()
                    .Where(c => !c.DeTitulo && c.Activa)
                    .OrderBy(c => c.Codigo, StringComparer.Ordinal)
                    .Select(c => new { c.IdCuenta, Texto = $"{c.Codigo} · {c.Nombre}" })
                    .ToList();
                // ValueMember is the integer IdCuenta, so EditValue holds an int once an account
                // is chosen; btnAsignar_Click relies on that with its "is not int" check.
                lkpCuentaDestino.Properties.DataSource    = cuentas;
                lkpCuentaDestino.Properties.ValueMember   = "IdCuenta";
                lkpCuentaDestino.Properties.DisplayMember = "Texto";
                lkpCuentaDestino.Properties.Columns.Clear();
                lkpCuentaDestino.Properties.Columns.Add(new LookUpColumnInfo("Texto", "Cuenta"));
                lkpCuentaDestino.Properties.SearchMode = SearchMode.AutoFilter;
            }
            catch (Exception ex)
            {
                // Any other failure while loading the catalog leaves the form in the same disabled
                // state as a failed probe, with a folio for the log.
                string folio = ErroresUi.Registrar("FrmImportarPolizas.Load", ex);
                lblResumen.Text = $"No se pudo leer la base (folio {folio}). Cierre la ventana y vuelva a intentarlo.";
                btnElegir.Enabled = btnAsignar.Enabled = false;
                return;
            }

            // Called only after a successful probe and catalog load; an early return above leaves
            // the history grid empty.
            CargarHistorial();   // al final, cuando la razón social ya quedó marcada
        }

        /// <summary>Con la razón social que se planeó y se importó (la única = null).</summary>
        private (int? idRazon, string rfc, string alias) Razon() =>
            PagosProvisionalesService.ResolverRazonSocial(SelectorRazonSocial.Elegida(lkpRazon));

        private void lkpRazon_EditValueChanged(object sender, EventArgs e)
        {
            // Skips the events raised while Load is still populating the lookup.
            if (_cargando) return;
            CargarHistorial();
            // Re-plans only if a file has already been read, because the plan is checked against
            // the selected entity's catalog and mappings.
            if (_archivo != null) Revisar();   // el plan depende de a qué catálogo se le pregunta
        }

        /// <summary>
        /// Fills the history grid for the selected entity. It is called from Load, on entity change
        /// and after an import.
        /// </summary>
        private void CargarHistorial()
        {
            try
            {
                // Sin razón elegida el Historial abre el diálogo: aquí solo se refresca.
                if (!SelectorRazonSocial.Leida(lkpRazon))
                {
                    // With nothing chosen the grid is just cleared, and no dialog is raised from
                    // here.
                    gridHistorial.DataSource = null;
                    return;
                }

                int? idRazon = Razon().idRazon;
                gridHistorial.DataSource = ImportacionPolizasService.Historial(idRazon);

                // Each caption is set only if the service returned that column; the "is { }"
                // pattern skips missing ones without throwing.
                if (viewHistorial.Columns["IdImportacion"] is { } id) id.Caption = "Importación";
                if (viewHistorial.Columns["Polizas"]       is { } p)  p.Caption  = "Pólizas";
                if (viewHistorial.Columns["Omitidas"]      is { } o)  o.Caption  = "Omitidas (ya importadas)";
                if (viewHistorial.Columns["Modo"]          is { } m)  m.Caption  = "Entraron como";

                GridViewHelper.AplicarFormatoPorNaturaleza(viewHistorial);
            }
            catch (Exception ex)
            {
                // The error is written to lblCuentas, not lblResumen, so a failed history read
                // does not overwrite the plan summary.
                string folio = ErroresUi.Registrar("FrmImportarPolizas.Historial", ex);
                lblCuentas.Text = $"No se pudieron leer las importaciones anteriores (folio {folio}).";
            }
        }

        // ===================================================================
        //  ARCHIVO
        // ===================================================================

        private void btnPlantilla_Click(object sender, EventArgs e)
        {
            using var sfd = new SaveFileDialog
            {
                Filter   = "CSV (*.csv)|*.csv",
                FileName = "Plantilla de pólizas.csv",
                Title    = "Guardar la plantilla de pólizas"
            };
            // Cancelling the dialog writes nothing and shows no message.
            if (sfd.ShowDialog(this) != DialogResult.OK) return;

            try
            {
                // Writes the CSV template to the chosen path; the message that follows explains
                // how rows group into entries and the number and date formats.
                ImportacionPolizasService.EscribirPlantilla(sfd.FileName);
                DevExpress.XtraEditors.XtraMessageBox.Show(this,
                    "Plantilla guardada. Un renglón por partida; los renglones con el mismo número, fecha y tipo forman una póliza. " +
                    "Importes con punto decimal; la fecha en día/mes/año.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmImportarPolizas.Plantilla", "No se pudo guardar la plantilla.", ex);
            }
        }

        private void btnElegir_Click(object sender, EventArgs e)
        {
            // The filter pattern also accepts .tsv and .xlsm files.
            using var ofd = new OpenFileDialog
            {
                Filter = "Pólizas (*.xml;*.txt;*.csv;*.xls;*.xlsx)|*.xml;*.txt;*.csv;*.tsv;*.xls;*.xlsx;*.xlsm|Todos (*.*)|*.*",
                Title  = "Elegir el archivo de pólizas"
            };
            if (ofd.ShowDialog(this) != DialogResult.OK) return;

            try
            {
                Cursor = Cursors.WaitCursor;
                // _archivo is replaced only when the read succeeds; on any failure the previous
                // file and its plan stay as they were.
                _archivo = ImportacionPolizasService.Leer(ofd.FileName);
            }
            catch (IOException ex)
            {
                // El error típico aquí es tener abierto el Excel con la plantilla.
                DevExpress.XtraEditors.XtraMessageBox.Show(this,
                    $"No se pudo abrir el archivo: {ex.Message}\n\nCiérrelo en Excel u otro programa y vuelva a intentarlo.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // IOException gets its own message because the usual cause is the file still being
                // open in another program, which the user can fix and retry.
                return;
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmImportarPolizas.Leer", "No se pudo leer el archivo.", ex);
                return;
            }
            finally { Cursor = Cursors.Default; }

            // The label shows only the file name and its detected format, not the full path.
            lblArchivo.Text = $"{Path.GetFileName(_archivo.Ruta)} · {TextoFormato(_archivo.Formato)}";
            // Every newly read file is planned at once, so the grids never show a plan from an
            // earlier file.
            Revisar();
        }

        /// <summary>
        /// Any format other than the two named ones is shown as the template.
        /// </summary>
        private static string TextoFormato(FormatoImportacionPolizas f) => f switch
        {
            FormatoImportacionPolizas.XmlSat      => "XML de pólizas del SAT",
            FormatoImportacionPolizas.ContpaqiTxt => "TXT de CONTPAQi",
            _                                     => "plantilla"
        };

        // ===================================================================
        //  EL PLAN: QUÉ ENTRA Y QUÉ NO, A NÚMERO, ANTES DE ESCRIBIR
        // ===================================================================

        private void Revisar()
        {
            // Clears the plan and disables Importar before anything else, so every early return
            // below leaves nothing importable.
            _plan = null;
            btnImportar.Enabled = false;

            if (_archivo == null) return;
            // If SelectorRazonSocial.Permite refuses for the current entity choice, no plan is
            // built.
            if (!SelectorRazonSocial.Permite(lkpRazon, this, Titulo)) return;

            PlanImportacionPolizas plan;
            try
            {
                (int? idRazon, string rfc, _) = Razon();
                // Builds the plan for the current file and entity RFC without writing anything.
                plan = ImportacionPolizasService.Planear(_archivo, idRazon, rfc);
            }
            catch (InvalidOperationException ex)
            {
                // An InvalidOperationException's message is shown as is, in place of the summary;
                // other exceptions are logged and shown only by folio.
                lblResumen.Text = ex.Message;
                return;
            }
            catch (Exception ex)
            {
                string folio = ErroresUi.Registrar("FrmImportarPolizas.Revisar", ex);
                lblResumen.Text = $"No se pudo revisar el archivo contra la base (folio {folio}).";
                return;
            }
            // Only a fully built plan is stored, so _plan is never a partial result.
            _plan = plan;

            // Los dos agrupados en HashSet y Dictionary: sin un Where lineal por cada póliza.
            var entran  = new HashSet<PolizaImportada>(plan.Entran);
            var omitida = plan.Omitidas.ToDictionary(o => o.Poliza, o => o.Motivo);

            // LAS PÓLIZAS, renglón por renglón: el contador quiere ver qué entra y qué no,
            // no un aviso. Lo que se omite y por qué sigue en la barra de arriba.
            var polizas = new DataTable();
            polizas.Columns.Add("Numero",   typeof(string)).Caption = "Póliza de origen";
            polizas.Columns.Add("Fecha",    typeof(DateTime));
            polizas.Columns.Add("Tipo",     typeof(string));
            polizas.Columns.Add("Concepto", typeof(string));
            polizas.Columns.Add("Partidas", typeof(int));
            polizas.Columns.Add("Cargos",   typeof(decimal));
            polizas.Columns.Add("Abonos",   typeof(decimal));
            polizas.Columns.Add("Estado",   typeof(string));
            // Each entry read gets one of three statuses: it enters if it is in Entran, it is
            // skipped with its reason if it is in Omitidas, and otherwise it is shown as the one
            // that stops the import, with details in the summary.
            foreach (PolizaImportada p in _archivo.Lectura.Polizas)
                polizas.Rows.Add(
                    p.Numero,
                    p.Fecha,
                    p.Tipo switch { TipoPoliza.Ingreso => "Ingreso", TipoPoliza.Egreso => "Egreso", TipoPoliza.Orden => "Orden", _ => "Diario" },
                    p.Concepto,
                    p.Partidas.Count,
                    p.Cargos,
                    p.Abonos,
                    entran.Contains(p) ? "Entra" : omitida.TryGetValue(p, out string motivo) ? "Se omite: " + motivo
                                                                                             : "Detiene la importación (ver arriba)");
            // Any entry type other than Ingreso, Egreso or Orden is shown as "Diario".
            gridPolizas.DataSource = polizas;
            GridViewHelper.AplicarFormatoPorNaturaleza(viewPolizas);

            // LAS CUENTAS: el cuadro breve que querían. De qué cuenta viene cada una,
            // a cuál se le mandó y de qué manera.
            var tabla = new DataTable();
            tabla.Columns.Add("Origen",   typeof(string)).Caption = "Cuenta del archivo";
            tabla.Columns.Add("Destino",  typeof(string)).Caption = "Va a";
            tabla.Columns.Add("Como",     typeof(string)).Caption = "Cómo";
            tabla.Columns.Add("Problema", typeof(string));
            // Ordering by "Problema.Length == 0" puts false first, so accounts that have a problem
            // rise to the top, and the rest follow in ordinal order of their origin code.
            foreach (var c in plan.Cuentas.Values.OrderBy(c => c.Problema.Length == 0)
                                                 .ThenBy(c => c.Origen, StringComparer.Ordinal))
                tabla.Rows.Add(c.Origen, c.Codigo ?? "",
                    c.Como switch { ComoSeResolvio.Exacta => "Mismo código", ComoSeResolvio.SinGuiones => "Mismo código sin guiones ni puntos",
                                    ComoSeResolvio.Aprendida => "Asignada a mano", _ => "" },
                    c.Problema);
            gridCuentas.DataSource = tabla;
            // The grid builds its columns from field names, so each caption is copied from its
            // DataColumn; a column whose Caption was not set keeps its ColumnName.
            foreach (DevExpress.XtraGrid.Columns.GridColumn col in viewCuentas.Columns)
                if (tabla.Columns[col.FieldName] is { } dc) col.Caption = dc.Caption;
            foreach (DevExpress.XtraGrid.Columns.GridColumn col in viewPolizas.Columns)
                if (polizas.Columns[col.FieldName] is { } dc) col.Caption = dc.Caption;

            // The volume counts only the charges of entries that enter; skipped or blocked entries
            // are excluded.
            decimal volumen = plan.Entran.Sum(p => p.Cargos);
            var lineas = new List<string>
            {
                $"{_archivo.Lectura.Polizas.Count} póliza(s) leída(s): {plan.Entran.Count} entra(n) por {volumen.ToString("C2", Mx)} en cargos"
                    + (plan.Omitidas.Count > 0 ? $"; {plan.Omitidas.Count} ya se habían importado y se omiten." : ".")
            };
            // Shows at most 12 blockers: with 15, the list has 12 bullets followed by "… y 3 más".
            if (plan.Bloqueos.Count > 0)
                lineas.Add("NO SE PUEDE IMPORTAR todavía (no entra nada hasta resolverlo):\n• "
                           + string.Join("\n• ", plan.Bloqueos.Take(12))
                           + (plan.Bloqueos.Count > 12 ? $"\n… y {plan.Bloqueos.Count - 12} más." : ""));
            if (_archivo.Lectura.Avisos.Count > 0)
                lineas.Add("Avisos: " + string.Join(" ", _archivo.Lectura.Avisos));

            lblResumen.Text = string.Join("\n", lineas);
            // The only place Importar is enabled, straight from the flag of the plan just built.
            btnImportar.Enabled = plan.SePuedeImportar;
        }

        private void btnAsignar_Click(object sender, EventArgs e)
        {
            // Without a plan there is no accounts grid to pick a source account from.
            if (_plan == null)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(this, "Primero elija el archivo.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // A negative FocusedRowHandle means no data row is focused, and it is treated as no
            // selection.
            DataRow fila = viewCuentas.FocusedRowHandle >= 0 ? viewCuentas.GetDataRow(viewCuentas.FocusedRowHandle) : null;
            if (fila == null)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(this,
                    "Elija en la lista la cuenta del archivo que quiere asignar.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The pattern check rejects both a null value and any non-integer value, and then
            // moves focus to the lookup.
            if (lkpCuentaDestino.EditValue is not int idCuenta)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(this, "Elija la cuenta del catálogo a la que va.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                lkpCuentaDestino.Focus();
                return;
            }
            // The permission is checked only after both selections are valid, so the user is not
            // asked to authorize an incomplete assignment.
            if (!RoleGuard.RequirePermission(this, "FUNC_CONT_CAPTURA", "asignar la cuenta de un archivo de pólizas"))
                return;

            try
            {
                // Saves the mapping from the file's account text to the catalog account for the
                // selected entity; a null origin is passed as an empty string.
                ImportacionPolizasService.Asignar(Razon().idRazon, Convert.ToString(fila["Origen"]) ?? "", idCuenta);
            }
            catch (InvalidOperationException ex)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(this, ex.Message, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmImportarPolizas.Asignar", "No se pudo guardar la asignación.", ex);
                return;
            }
            // Re-plans so the new mapping is applied and the grids, summary and Importar button
            // reflect it.
            Revisar();   // refresca: la cuenta ya queda resuelta y las pólizas se habilitan
        }

        private void btnImportar_Click(object sender, EventArgs e)
        {
            // Guards against a stale or blocked plan, even though the button is normally disabled
            // in those cases.
            if (_archivo == null || _plan == null || !_plan.SePuedeImportar) return;

            // If EditValue is not a mode, the import falls back to preliminary.
            var modo = rgModo.EditValue is ModoImportacionPolizas m ? m : ModoImportacionPolizas.Preliminar;

            if (!RoleGuard.RequirePermission(this, "FUNC_CONT_CAPTURA", "importar pólizas"))
                return;
            // Directo al libro es sacarlas sin pasar por la aprobación: necesita
            // también el permiso que aprueba.
            if (modo == ModoImportacionPolizas.Registrada
                && !RoleGuard.RequirePermission(this, "FUNC_CONT_APROBAR_BORRADOR",
                        "importar pólizas directo al libro, que es aprobarlas sin revisión"))
                return;

            (int? idRazon, string rfc, _) = Razon();
            // The entity name appears in the confirmation only when the selector provides one.
            string alias = SelectorRazonSocial.Nombre(lkpRazon);
            string aDonde = string.IsNullOrEmpty(alias) ? "" : $" en el libro de {alias}";
            string destino = modo == ModoImportacionPolizas.Registrada
                ? "REGISTRADAS en el libro: toman su número de póliza y cuentan desde ya en la balanza. Para corregir una habrá que anularla."
                : "como DOCUMENTOS PRELIMINARES: no cuentan hasta que se aprueben en Contabilidad → Pólizas → Documentos preliminares.";

            // The confirmation repeats the entry count and total charges from the plan, so the
            // user confirms the same figures the summary showed.
            var resp = DevExpress.XtraEditors.XtraMessageBox.Show(this,
                $"Se van a importar {_plan.Entran.Count} póliza(s){aDonde} por {_plan.Entran.Sum(p => p.Cargos).ToString("C2", Mx)}, {destino}\n\n¿Continuar?",
                Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (resp != DialogResult.Yes) return;

            ResultadoImportacionPolizas res;
            try
            {
                Cursor = Cursors.WaitCursor;
                // The service gets the read file, the mode and the entity, not the plan object.
                res = ImportacionPolizasService.Importar(_archivo, modo, idRazon, rfc);
            }
            catch (InvalidOperationException ex)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(this, ex.Message, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // After a rejected import the file is re-planned, so the grids and button match
                // the current state of the database.
                Revisar();
                return;
            }
            catch (Exception ex)
            {
                // The user is told nothing was imported when the write fails with any other
                // exception.
                ErroresUi.Mostrar(this, "FrmImportarPolizas.Importar", "No se importó nada: la base rechazó la escritura.", ex);
                return;
            }
            finally { Cursor = Cursors.Default; }

            // The result message adds the skipped count and the discarded UUIDs only when each is
            // above zero.
            DevExpress.XtraEditors.XtraMessageBox.Show(this,
                $"Importación {res.IdImportacion}: {res.Polizas} póliza(s) "
                + (modo == ModoImportacionPolizas.Registrada ? "registradas en el libro." : "como documentos preliminares.")
                + (res.Omitidas > 0 ? $" {res.Omitidas} ya estaban y se omitieron." : "")
                + (res.CfdiDescartados > 0 ? $"\n\n{res.CfdiDescartados} UUID del archivo no tienen la forma del SAT y no se guardaron con su póliza." : ""),
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            // History is reloaded and the plan rebuilt after a successful import, so both views
            // reflect the write that just happened.
            CargarHistorial();
            Revisar();
        }

        private void btnCerrar_Click(object sender, EventArgs e) => Close();
    }
}
