/*
 * Lists purchases from dbo.Compras in a DevExpress grid, filtered by a shared filter bar, and acts
 * on the focused row: open it, return goods to the supplier, cancel it, or set its fiscal folio
 * (UUID) and XML. The filter bar's Consultar event drives CargarDatos, which has ArmarConsulta
 * build the SQL and add the bar's parameters, fills a DataTable, completes the payment-form column
 * and binds the grid. ArmarConsulta reads sys.columns and puts a typed NULL in place of any
 * missing column, so every alias exists whatever columns the database has. The actions read
 * IdCompra, Cancelada, IdProveedor and Folio from the focused row, so those aliases must stay in
 * the query. The _yaConsulto flag picks the empty-grid message and tells each action whether to
 * reload the grid after it changes data.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils.Menu;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Compras;
using IxriZo.Compras.CfdiXml;
using IxriZo.Core.Compras;
using IxriZo.Core.Impresion;
using IxriZo.Helpers;
using IxriZo.Security;
using IxriZo.Reportes;
using IxriZo.Ventas;

namespace IxriZo.Consultas.Compras;

public class ComprasFrm : XtraForm
{
    /// <summary>
    /// Created in MontarBarraFiltros. It supplies the WHERE text and parameters to ArmarConsulta
    /// and raises Consultar and Limpiado.
    /// </summary>
    private FiltroMovimientosBar _filtros;
    /// <summary>
    /// True after a successful CargarDatos and false after Limpiado. Actions reload only when it is
    /// true, so they never start a query the user has not asked for yet.
    /// </summary>
    private bool _yaConsulto;

    // Título de los avisos del folio fiscal de la compra.
    private const string TituloFolio = "Folio fiscal de la compra";

    private System.ComponentModel.IContainer components;
    private DevExpress.XtraGrid.GridControl gridControl1;
    private GridView gridView1;
    private FlowLayoutPanel flpAcciones;
    private SimpleButton btnVerCompra;
    private SimpleButton btnDevolver;
    private SimpleButton btnCancelar;
    private SimpleButton btnFolioFiscal;

    /// <summary>
    /// Called once from the constructor after InitializeComponent, because it uses controls that
    /// InitializeComponent creates.
    /// </summary>
    private void ConfigurarUi()
    {
        ConsultaVistasLayoutHelper.Attach(this);
        MontarBarraFiltros();
        gridView1.CustomDrawEmptyForeground += GridVacio_Dibujar;
        btnVerCompra.ToolTip = "Abre la compra seleccionada con su proveedor, su factura y sus partidas (también con doble clic sobre el renglón).";
        btnDevolver.ToolTip = "Saca del almacén solo lo que se regresa y le abona su costo al proveedor.";
        btnCancelar.ToolTip = "Deshace la compra ENTERA: regresa el inventario y quita la deuda con el proveedor. Pide su permiso y confirmación.";
    }

    /// <summary>Monta la barra de filtros sobre la rejilla.</summary>
    private void MontarBarraFiltros()
    {
        _filtros = FiltroMovimientosBar.Montar(this);
        _filtros.RotularFiltro(_filtros.Cajeros, "Capturó:");
        _filtros.Cajeros.ToolTip = "Quién capturó la compra. Vacío: todos.";
        // WinForms docks controls from the back of the z-order to the front, so bringing the
        // Fill-docked grid to the front keeps it from covering the mounted bar.
        gridControl1.BringToFront();

        _filtros.Consultar += CargarDatos;
        // Clearing unbinds the grid and resets the flag. Invalidate repaints so the empty-grid
        // text goes back to the prompt to choose filters.
        _filtros.Limpiado += () =>
        {
            gridControl1.DataSource = null;
            _yaConsulto = false;
            gridView1.Invalidate();
        };
    }

    public ComprasFrm()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ComprasFrm_Load(object sender, EventArgs e)
    {
        // La consulta no corre al abrir: espera a que el usuario elija los filtros.
        _filtros.Cargar();
        _filtros.Cajeros.Properties.NullText =
            _filtros.Cajeros.Properties.NullValuePrompt = "(Todos)";
    }

    private void GridVacio_Dibujar(object sender, CustomDrawEventArgs e)
    {
        // Paints only when there are no data rows. The text sits in a 48-pixel band starting 24
        // pixels below the top of the empty area.
        if (gridView1.DataRowCount > 0) return;
        string texto = _yaConsulto ? "No hay compras con esos filtros." : "Elija los filtros y presione Consultar.";

        using var brush = new SolidBrush(TemaTouch.TextoTenue);
        using var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        var rect = new Rectangle(e.Bounds.X, e.Bounds.Y + 24, e.Bounds.Width, 48);
        e.Graphics.DrawString(texto, gridView1.PaintAppearance.Row.Font, brush, rect, fmt);
    }

    /// <summary>
    /// Abre el documento de la compra seleccionada en rejilla.
    /// </summary>
    private void btnVerCompra_Click(object sender, EventArgs e)
    {
        // A focused value must be non-null, not DBNull, parse as an int and be greater than 0.
        // This covers an empty grid, where the value is null, and any row without an id.
        object v = gridView1.GetFocusedRowCellValue("IdCompra");
        if (v == null || v == DBNull.Value || !int.TryParse(v.ToString(), out int idCompra) || idCompra <= 0)
        {
            XtraMessageBox.Show(this, "Seleccione una compra de la lista.",
                "Ver compra", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        GridDobleClic.AbrirCompra(this, idCompra);
    }

    /// <summary>Abre la devolución sobre la compra seleccionada: saca del almacén lo
    /// que se regresa y le abona su costo al proveedor.</summary>
    private void btnDevolver_Click(object sender, EventArgs e)
    {
        DevolverAlProveedor();
    }

    /// <summary>
    /// Cancela la compra seleccionada en rejilla: revierte inventario y saldo del
    /// proveedor.
    /// </summary>
    private void btnCancelar_Click(object sender, EventArgs e)
    {
        CancelarCompraSeleccionada();
    }

    private void btnFolioFiscal_Click(object sender, EventArgs e)
    {
        MenuFolioFiscal();
    }

    /// <summary>Lee el estado del folio fiscal de la compra seleccionada; null si no hay
    /// selección o no se pudo leer.</summary>
    private CfdiRecibidosService.EstadoUuidCompra CompraSeleccionadaUuid()
    {
        // Same focused-row check as the other actions, but the caption is the fiscal-folio title.
        object v = gridView1.GetFocusedRowCellValue("IdCompra");
        if (v == null || v == DBNull.Value || !int.TryParse(v.ToString(), out int idCompra) || idCompra <= 0)
        {
            XtraMessageBox.Show(this, "Seleccione una compra de la lista.",
                TituloFolio, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }

        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            // Opens its own connection and disposes it after the read. On failure,
            // ErroresUi.Registrar logs the error and returns a folio that the message shows to the
            // user.
            return CfdiRecibidosService.LeerCompra(cnn, null, idCompra, false);
        }
        catch (Exception ex)
        {
            string folioError = IxriZo.Diagnostico.ErroresUi.Registrar("ComprasFrm.FolioFiscal", ex);
            XtraMessageBox.Show(this, "No se pudo leer la compra (folio " + folioError + "). Vuelva a intentarlo.",
                TituloFolio, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return null;
        }
    }

    private void MenuFolioFiscal()
    {
        // The purchase state is read once, when the button is clicked. All three menu items
        // capture that same snapshot.
        var compra = CompraSeleccionadaUuid();
        if (compra == null) return;

        var menu = new DXPopupMenu();
        menu.Items.Add(new DXMenuItem("Cargar el XML de su factura…", (_, __) => CargarXml(compra)));
        menu.Items.Add(new DXMenuItem("Teclear el folio fiscal (UUID)…", (_, __) => TeclearUuid(compra)));
        // Saving is disabled when the snapshot says no XML is stored. BeginGroup draws a separator
        // above this item.
        menu.Items.Add(new DXMenuItem("Guardar su XML…", (_, __) => GuardarXml(compra))
        {
            Enabled = compra.TieneXml,
            BeginGroup = true
        });
        // The menu opens at the bottom-left corner of the button, at Point(0, Height).
        MenuManagerHelper.ShowMenu(menu, LookAndFeel, null, btnFolioFiscal, new Point(0, btnFolioFiscal.Height));
    }

    /// <summary>
    /// async void so the XML parse is awaited without blocking the UI. A parse error is shown as a
    /// warning and nothing is assigned.
    /// </summary>
    private async void CargarXml(CfdiRecibidosService.EstadoUuidCompra compra)
    {
        using var dlg = new OpenFileDialog
        {
            Title = "El XML de la factura de la compra " + compra.Folio,
            Filter = "Factura electrónica (*.xml)|*.xml"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        CfdiComprobante comprobante;
        try
        {
            comprobante = await new CfdiXmlService().ParsearXmlAsync(dlg.FileName);
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(this, "No se pudo leer el XML: " + ex.Message,
                TituloFolio, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // If the XML yields no Recibido data, it returns without a message. Otherwise the full
        // parsed data goes to Asignar, so the XML is stored together with its UUID.
        if (comprobante.Recibido == null) return;
        Asignar(compra, comprobante.Recibido.Uuid, comprobante.Recibido);
    }

    private void TeclearUuid(CfdiRecibidosService.EstadoUuidCompra compra)
    {
        // The box is prefilled with the current UUID, or empty when there is none. It returns null
        // when the user cancels.
        string texto = XtraInputBox.Show(this,
            "Folio fiscal (UUID) de la factura de la compra " + compra.Folio +
            ": 36 caracteres en grupos de 8-4-4-4-12, como viene en la factura impresa o en su XML.",
            TituloFolio, compra.Uuid ?? "");
        if (texto == null) return;

        UuidCfdi.Revision revision = UuidCfdi.RevisarCapturado(texto);
        // Two rejections: Procede false shows the validator's Motivo, and Procede true with a null
        // Uuid means nothing was typed.
        if (!revision.Procede || revision.Uuid == null)
        {
            XtraMessageBox.Show(this, revision.Procede ? "No se tecleó ningún folio fiscal." : revision.Motivo,
                TituloFolio, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Null data means only the UUID is stored for a typed folio, with no XML.
        Asignar(compra, revision.Uuid, null);
    }

    /// <summary>
    /// Shared by the XML and typed paths. Order: permission, the service's check, an optional
    /// warning confirmation, a reason when an existing UUID is replaced, then the write. It
    /// requires FUNC_COMPRAS_CREAR.
    /// </summary>
    private void Asignar(CfdiRecibidosService.EstadoUuidCompra compra, string uuid, CfdiRecibido datos)
    {
        if (!RoleGuard.RequirePermission(this, "FUNC_COMPRAS_CREAR", "Asignar el folio fiscal de la compra " + compra.Folio))
            return;

        UuidCfdi.RevisionAsignacion revision = CfdiRecibidosService.Revisar(compra, uuid, datos);
        if (!revision.Procede)
        {
            XtraMessageBox.Show(this, revision.Motivo, TituloFolio, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Button2, which is No, is the default, so pressing Enter on the warning does not assign.
        if (revision.Advertencia.Length > 0 &&
            XtraMessageBox.Show(this, revision.Advertencia + "\n\n¿Asignar de todos modos?", TituloFolio,
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        string motivoCambio = null;
        if (revision.EsCambio)
        {
            motivoCambio = XtraInputBox.Show(this,
                $"La compra {compra.Folio} ya tiene el folio fiscal {compra.Uuid}. ¿Por qué se cambia? (queda en la bitácora)",
                TituloFolio, "");
            // A cancelled or blank reason aborts the change, so every replacement is written with
            // a reason for the log.
            if (string.IsNullOrWhiteSpace(motivoCambio)) return;
        }

        try
        {
            UuidCfdi.RevisionAsignacion r = CfdiRecibidosService.AsignarACompra(
                compra.IdCompra, uuid, datos, motivoCambio, Program.UsuarioActual?.IdUsuario ?? 1);

            // When the service reports SoloCompleta, the message says only the XML was saved.
            // Otherwise it shows the normalized UUID and adds "y su XML" when the data came from a
            // file.
            XtraMessageBox.Show(this,
                r.SoloCompleta
                    ? "Se guardó el XML de la factura de la compra " + compra.Folio + "."
                    : "La compra " + compra.Folio + " quedó con el folio fiscal " + UuidCfdi.Normalizar(uuid) +
                      (datos != null ? " y su XML." : "."),
                TituloFolio, MessageBoxButtons.OK, MessageBoxIcon.Information);

            if (_yaConsulto) CargarDatos();
        }
        catch (InvalidOperationException ex)
        {
            // InvalidOperationException messages are shown as warnings without being logged. Any
            // other exception is logged, and its folio is shown with a note that nothing was
            // saved.
            XtraMessageBox.Show(this, ex.Message, TituloFolio, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            string folioError = IxriZo.Diagnostico.ErroresUi.Registrar("ComprasFrm.AsignarFolioFiscal", ex);
            XtraMessageBox.Show(this, "No se pudo asignar el folio fiscal (folio " + folioError + "). No se guardó nada.",
                TituloFolio, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void GuardarXml(CfdiRecibidosService.EstadoUuidCompra compra)
    {
        // Without a UUID there is no key to read the XML by.
        if (compra.Uuid == null) return;

        // Item1 of the returned tuple is the XML text, and null means none is stored. The read
        // happens at click time, so it can disagree with the TieneXml snapshot.
        string xml = CfdiRecibidosService.LeerXml(compra.Uuid).Item1;
        if (xml == null)
        {
            XtraMessageBox.Show(this, "Esta compra no tiene guardado el XML de su factura.",
                TituloFolio, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dlg = new SaveFileDialog
        {
            Title = "Guardar el XML de la factura de la compra " + compra.Folio,
            Filter = "Factura electrónica (*.xml)|*.xml",
            FileName = compra.Uuid + ".xml"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            // UTF8Encoding(false) writes the file without a byte-order mark.
            System.IO.File.WriteAllText(dlg.FileName, xml, new System.Text.UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(this, "No se pudo guardar el archivo: " + ex.Message,
                TituloFolio, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Checks run in this order: a valid id, not cancelled, and a supplier id greater than 0. Then
    /// the modal return dialog opens, and the grid reloads after it closes whatever was done in it.
    /// </summary>
    private void DevolverAlProveedor()
    {
        object v = gridView1.GetFocusedRowCellValue("IdCompra");
        if (v == null || v == DBNull.Value || !int.TryParse(v.ToString(), out int idCompra) || idCompra <= 0)
        {
            XtraMessageBox.Show("Seleccione una compra de la lista.", "Devolución al proveedor",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Una compra CANCELADA ya se deshizo entera: devolver encima la desharía dos veces.
        object oc = gridView1.GetFocusedRowCellValue("Cancelada");
        if (oc != null && oc != DBNull.Value && Convert.ToBoolean(oc))
        {
            XtraMessageBox.Show(
                "Esa compra está CANCELADA: ya se deshizo entera." + Environment.NewLine + Environment.NewLine +
                "Devolver encima sacaría del almacén mercancía que la cancelación ya regresó, y le abonaría al proveedor una deuda que ya se le quitó.",
                "Devolución al proveedor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        object op = gridView1.GetFocusedRowCellValue("IdProveedor");
        // A null or DBNull supplier becomes 0 and is rejected.
        int idProveedor = op == null || op == DBNull.Value ? 0 : Convert.ToInt32(op);
        if (idProveedor <= 0)
        {
            XtraMessageBox.Show("Esa compra no tiene proveedor: no hay a quién abonarle la devolución.",
                "Devolución al proveedor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // When the Folio cell is null, the numeric id is used as the text shown to the user.
        string folio = gridView1.GetFocusedRowCellValue("Folio")?.ToString() ?? idCompra.ToString();

        try
        {
            using var frm = new FrmDevolucionProveedor(idCompra, idProveedor, folio);
            frm.ShowDialog(this);
            if (_yaConsulto) CargarDatos();
        }
        catch (Exception ex)
        {
            IxriZo.Diagnostico.ErroresUi.Registrar("ComprasFrm.DevolverAlProveedor", ex);
            XtraMessageBox.Show("No se pudo abrir la devolución: " + ex.Message,
                "Devolución al proveedor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Order: valid id, not already cancelled, FUNC_COMPRAS_CANCELAR permission, a Yes/No
    /// confirmation, then the service call. Any failed step stops the cancellation before anything
    /// is written.
    /// </summary>
    private void CancelarCompraSeleccionada()
    {
        object v = gridView1.GetFocusedRowCellValue("IdCompra");
        if (v == null || v == DBNull.Value || !int.TryParse(v.ToString(), out int idCompra) || idCompra <= 0)
        {
            XtraMessageBox.Show("Seleccione una compra de la lista.", "Cancelar compra",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        object oc = gridView1.GetFocusedRowCellValue("Cancelada");
        if (oc != null && oc != DBNull.Value && Convert.ToBoolean(oc))
        {
            XtraMessageBox.Show("La compra ya está cancelada.", "Cancelar compra",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        string folio = gridView1.GetFocusedRowCellValue("Folio")?.ToString() ?? idCompra.ToString();

        // Cancelar una compra deshace inventario y deuda de proveedor: exige autorización
        // específica además del permiso de consultar compras.
        if (!RoleGuard.RequirePermission(this, "FUNC_COMPRAS_CANCELAR", $"Cancelar la compra {folio}"))
            return;

        var confirmacion = XtraMessageBox.Show(
            $"¿Cancelar la compra {folio}?\n\nSe revertirá el inventario y el saldo del proveedor. Esta acción no se puede deshacer.",
            "Cancelar compra", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (confirmacion != DialogResult.Yes)
            return;

        try
        {
            // A fixed reason text is sent. Unlike Asignar, the user id stays null when there is no
            // current user.
            var r = CompraCancelacionService.CancelarCompra(
                idCompra,
                "Cancelación manual desde consulta de compras",
                Program.UsuarioActual?.IdUsuario);

            // Mensaje returns an empty string when there is nothing to add; otherwise its text is
            // appended below the success line.
            string aviso = CompraCajaAviso.Mensaje(r);
            XtraMessageBox.Show(
                aviso.Length == 0
                    ? "Compra cancelada correctamente."
                    : "Compra cancelada correctamente.\n\n" + aviso,
                "Cancelar compra", MessageBoxButtons.OK, MessageBoxIcon.Information);

            if (_yaConsulto) CargarDatos();
        }
        catch (Exception ex)
        {
            IxriZo.Diagnostico.ErroresUi.Registrar("ComprasFrm.CancelarCompraSeleccionada", ex);
            XtraMessageBox.Show("No se pudo cancelar la compra:\n" + ex.Message,
                "Cancelar compra", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// If ArmarConsulta returns null, its reason is shown and the grid and flag stay as they were.
    /// The cursor is restored in finally on every path.
    /// </summary>
    private void CargarDatos()
    {
        try
        {
            Cursor = Cursors.WaitCursor;
            using var cnn = SqlConnectionFactory.OpenNew();
            // 120-second timeout. ArmarConsulta adds the filter parameters to this same command
            // before CommandText is set.
            using var cmd = new SqlCommand { Connection = cnn, CommandTimeout = 120 };
            string sql = ArmarConsulta(cnn, cmd, out string motivo);
            if (sql == null)
            {
                XtraMessageBox.Show(motivo ?? "No se pudo armar la consulta de compras.",
                    "Consulta de compras", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            cmd.CommandText = sql;

            var dt = new DataTable("Compras");
            using (var da = new SqlDataAdapter(cmd))
                da.Fill(dt);

            // Runs on the same open connection after Fill and before binding, so the grid receives
            // the finished column.
            CompletarFormaDePago(cnn, dt);

            // The flag is set before binding so that, on an empty result, the empty-grid painter
            // shows "no results" instead of the prompt.
            _yaConsulto = true;
            gridControl1.DataSource = dt;
            GridViewHelper.AplicarPresentacionColumnas(gridView1);

            // These three columns stay in the DataTable because the actions read them from the
            // focused row. They are hidden and left out of the column chooser.
            foreach (string sobra in new[] { "IdCompra", "IdProveedor", "Cancelada" })
            {
                GridColumn col = gridView1.Columns[sobra];
                if (col != null) { col.Visible = false; col.OptionsColumn.ShowInCustomizationForm = false; }
            }

            gridView1.BestFitColumns();
            GridViewHelper.AplicarTodasMejoras(gridView1);

            // Sin una vista guardada para esta pantalla se aplica el acomodo de entrada;
            // con vista guardada se respeta esa.
            if (!ConsultaVistasLayoutHelper.TieneVistaGuardada(this))
                AcomodarColumnas();
        }
        catch (Exception ex)
        {
            IxriZo.Diagnostico.ErroresUi.Registrar("ComprasFrm.CargarDatos", ex);
            XtraMessageBox.Show("No se pudieron consultar las compras: " + ex.Message,
                "Consulta de compras", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>
    /// Llena "Forma de pago"; si no se puede leer, la columna lo indica en cada fila.
    /// </summary>
    private static void CompletarFormaDePago(SqlConnection cnn, DataTable dt)
    {
        // A failure here does not abort the query. It is logged and every row gets a notice
        // instead.
        try
        {
            FormaPagoCompraService.CompletarColumna(
                cnn, dt, "IdCompra", "FormaPago", null);
        }
        catch (Exception ex)
        {
            IxriZo.Diagnostico.ErroresUi.Registrar("ComprasFrm.FormaDePago", ex);
            // Writes the notice only when FormaPago exists as a string column. ReadOnly is cleared
            // and MaxLength set to -1 (no limit) so the text can be written whatever settings the
            // column had.
            if (!dt.Columns.Contains("FormaPago") || dt.Columns["FormaPago"].DataType != typeof(string)) return;
            dt.Columns["FormaPago"].ReadOnly = false;
            dt.Columns["FormaPago"].MaxLength = -1;
            foreach (DataRow row in dt.Rows) row["FormaPago"] = "No se pudo leer (ver bitácora)";
        }
    }

    // Las columnas que se muestran de entrada, en su orden.
    private static readonly (string Col, string Tit)[] Visibles =
    {
        ("Folio", "Folio"), ("Fecha", "Fecha"), ("ProveedorNombre", "Proveedor"),
        ("FacturaProveedor", "Factura del proveedor"), ("Tienda", "Tienda"),
        ("Subtotal", "Subtotal"), ("IEPS", "IEPS"), ("IVA", "IVA"), ("Total", "Total"),
        ("FormaPago", "Forma de pago"), ("SaldoPendiente", "Saldo pendiente"),
        ("FechaVencimiento", "Vencimiento"), ("Estatus", "Estatus")
    };

    // Las demás quedan ocultas, disponibles en el selector de columnas.
    private static readonly (string Col, string Tit)[] EnSelector =
    {
        ("Hora", "Hora"), ("ProveedorClave", "Clave del proveedor"),
        ("CapturoUsuario", "Capturó"),
        ("Descuento", "Descuento del proveedor"), ("Flete", "Flete"),
        ("UUID_CFDI", "Folio fiscal (UUID)"), ("Observaciones", "Observaciones")
    };

    /// <summary>Acomodo de entrada de la pantalla: qué columnas se ven y en qué orden.</summary>
    private void AcomodarColumnas()
    {
        // BeginUpdate and EndUpdate in finally make the grid redraw once, even if a step throws.
        gridView1.BeginUpdate();
        try
        {
            foreach (var (col, tit) in EnSelector)
            {
                GridColumn c = gridView1.Columns[col];
                if (c == null) continue;
                c.Caption = tit; c.Visible = false; c.OptionsColumn.ShowInCustomizationForm = true;
            }
            int i = 0;
            foreach (var (col, tit) in Visibles)
            {
                GridColumn c = gridView1.Columns[col];
                // Missing columns are skipped, and i grows only for columns that are found, so
                // visible indexes have no gaps.
                if (c == null) continue;
                c.Caption = tit; c.Visible = true; c.VisibleIndex = i++;
            }
        }
        finally { gridView1.EndUpdate(); }
        GridViewHelper.AsegurarScroll(gridView1);
    }

    /// <summary>
    /// Besides returning the SQL, it adds parameters to cmd and syncs the filter bar, so the cmd
    /// passed in must be the one that runs the query. On null it sets motivo.
    /// </summary>
    internal string ArmarConsulta(SqlConnection cnn, SqlCommand cmd, out string motivo)
    {
        motivo = null;
        HashSet<string> C = Columnas(cnn, "dbo.Compras");
        bool Hay(string col) => C.Contains(col);
        // Col returns "c.X" when the column exists or a typed NULL cast otherwise. Example: a
        // database without Flete gets "CAST(NULL AS DECIMAL(18,2)) AS Flete".
        string Col(string col, string tipo) => Hay(col) ? "c." + col : "CAST(NULL AS " + tipo + ")";
        // An empty set means OBJECT_ID found no table, because sys.columns then matches no rows.
        if (C.Count == 0 || !C.Contains("IdCompra")) { motivo = "Esta base no tiene la tabla de compras."; return null; }
        if (!C.Contains("Fecha")) { motivo = "La tabla de compras de esta base no tiene fecha: no se puede acotar la consulta."; return null; }

        var j = new System.Text.StringBuilder();
        string provCol = "CAST(NULL AS NVARCHAR(200))", provCveCol = "CAST(NULL AS NVARCHAR(60))";
        if (Hay("IdProveedor"))
        {
            // A join is added only when the catalog has the key and one of the name candidates,
            // and the first candidate found wins. A Proveedores table with RazonSocial but no
            // Nombre gives p.RazonSocial. LEFT JOIN keeps purchases that have no match.
            string nom = NombreDeCatalogo(cnn, "dbo.Proveedores", "IdProveedor", "Nombre", "RazonSocial");
            if (nom != null)
            {
                j.Append(" LEFT JOIN dbo.Proveedores p ON p.IdProveedor = c.IdProveedor");
                provCol = "p." + nom;
                // The supplier code is looked up only inside this branch because the alias p
                // exists only once the join has been added.
                string clave = NombreDeCatalogo(cnn, "dbo.Proveedores", "IdProveedor", "Clave");
                if (clave != null) provCveCol = $"CAST(p.{clave} AS NVARCHAR(60))";
            }
        }
        string tiendaCol = "CAST(NULL AS NVARCHAR(200))";
        if (Hay("IdTienda"))
        {
            string nom = NombreDeCatalogo(cnn, "dbo.Tiendas", "IdTienda", "Nombre");
            if (nom != null) { j.Append(" LEFT JOIN dbo.Tiendas t ON t.IdTienda = c.IdTienda"); tiendaCol = "t." + nom; }
        }
        string capturoCol = "CAST(NULL AS NVARCHAR(200))";
        if (Hay("IdUsuario"))
        {
            string nom = NombreDeCatalogo(cnn, "dbo.Usuarios", "IdUsuario", "Nombre", "Usuario");
            if (nom != null) { j.Append(" LEFT JOIN dbo.Usuarios u ON u.IdUsuario = c.IdUsuario"); capturoCol = "u." + nom; }
        }
        string formaPagoCol = "CAST(NULL AS NVARCHAR(200))";
        if (Hay("IdFormaPago"))
        {
            string nom = NombreDeCatalogo(cnn, "dbo.FormasPago", "IdFormaPago", "Nombre", "Descripcion");
            if (nom != null) { j.Append(" LEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = c.IdFormaPago"); formaPagoCol = "fp." + nom; }
        }
        // Referencia legible de la factura del proveedor.
        string folioFacturaCol = Hay("Referencia") && Hay("Folio")
            ? ReferenciaCompra.ExpresionSql("c")
            : "CAST(NULL AS NVARCHAR(120))";

        // Whether the Ieps column exists is passed to both tax expressions. Both expressions need
        // the IVA column, or they become NULL decimals.
        bool alcohol = Hay("Ieps");
        string ivaCol = Hay("IVA")
            ? DesgloseDocumentoAlmacen.ExpresionIvaSql("c", alcohol)
            : "CAST(NULL AS DECIMAL(18,2))";
        string iepsCol = Hay("IVA")
            ? DesgloseDocumentoAlmacen.ExpresionIepsSql("c", alcohol)
            : "CAST(NULL AS DECIMAL(18,2))";

        // ColTienda and ColCajero are null when dbo.Compras lacks the column. The same object
        // feeds the WHERE text and SincronizarVisibilidad, so the two agree.
        var cols = new FiltroMovimientosColumnas
        {
            ColFecha = "c.Fecha",
            ColTienda = Hay("IdTienda") ? "c.IdTienda" : null,
            ColCajero = Hay("IdUsuario") ? "c.IdUsuario" : null,
        };
        // The text is appended right after WHERE 1=1, which keeps the statement valid when the bar
        // adds no conditions.
        string where = _filtros.ConstruirWhere(cols);
        _filtros.AgregarParametros(cmd);
        _filtros.SincronizarVisibilidad(cols);

        // Orden: la más reciente primero; la hora, si existe, separa las del mismo día.
        string orden = Hay("Hora")
            ? "c.Fecha DESC, c.Hora DESC, c.IdCompra DESC"
            : "c.Fecha DESC, c.IdCompra DESC";
        // Cancelada comes back as BIT in every case (0 when the column is missing), so
        // Convert.ToBoolean in the actions works. A cancelled row shows N'Cancelada' in place of
        // its Estatus. Hora is cast to TIME(0), which drops fractions of a second.
        return
            $"\r\nSELECT\r\n" +
            $"    c.IdCompra,\r\n" +
            $"    {Col("Folio", "NVARCHAR(50)")} AS Folio,\r\n" +
            $"    c.Fecha,\r\n" +
            $"    {(Hay("Hora") ? "CAST(c.Hora AS TIME(0))" : "CAST(NULL AS TIME(0))")} AS Hora,\r\n" +
            $"    {provCol} AS ProveedorNombre,\r\n" +
            $"    {provCveCol} AS ProveedorClave,\r\n" +
            $"    {folioFacturaCol} AS FacturaProveedor,\r\n" +
            $"    {tiendaCol} AS Tienda,\r\n" +
            $"    {capturoCol} AS CapturoUsuario,\r\n" +
            $"    {formaPagoCol} AS FormaPago,\r\n" +
            $"    {Col("Subtotal", "DECIMAL(18,2)")} AS Subtotal,\r\n" +
            $"    {ivaCol} AS IVA,\r\n" +
            $"    {iepsCol} AS IEPS,\r\n" +
            $"    {Col("Descuento", "DECIMAL(18,2)")} AS Descuento,\r\n" +
            $"    {Col("Flete", "DECIMAL(18,2)")} AS Flete,\r\n" +
            $"    {Col("Total", "DECIMAL(18,2)")} AS Total,\r\n" +
            $"    {Col("SaldoPendiente", "DECIMAL(18,2)")} AS SaldoPendiente,\r\n" +
            $"    {Col("FechaVencimiento", "DATE")} AS FechaVencimiento,\r\n" +
            $"    {(Hay("Cancelada") ? "CASE WHEN ISNULL(c.Cancelada, 0) = 1 THEN N'Cancelada' ELSE " + Col("Estatus", "NVARCHAR(30)") + " END" : Col("Estatus", "NVARCHAR(30)"))} AS Estatus,\r\n" +
            $"    {(Hay("Cancelada") ? "CAST(ISNULL(c.Cancelada, 0) AS BIT)" : "CAST(0 AS BIT)")} AS Cancelada,\r\n" +
            $"    {Col("UUID_CFDI", "NVARCHAR(50)")} AS UUID_CFDI,\r\n" +
            $"    {Col("Observaciones", "NVARCHAR(500)")} AS Observaciones,\r\n" +
            $"    {Col("IdProveedor", "INT")} AS IdProveedor\r\n" +
            $"FROM dbo.Compras c{j}\r\n" +
            $"WHERE 1=1{where}\r\n" +
            $"ORDER BY {orden}";
    }

    /// <summary>
    /// Case-insensitive set of the table's column names, read through a parameterized lookup. It is
    /// empty when the table does not exist.
    /// </summary>
    private static HashSet<string> Columnas(SqlConnection cnn, string tabla)
    {
        var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var cmd = new SqlCommand("SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(@t)", cnn);
        cmd.Parameters.AddWithValue("@t", tabla);
        using var dr = cmd.ExecuteReader();
        while (dr.Read()) s.Add(dr.GetString(0));
        return s;
    }

    /// <summary>
    /// Returns the first candidate present, or null when the key column is missing or no candidate
    /// exists. Each call reads sys.columns again, so Proveedores is read twice when the name join
    /// applies.
    /// </summary>
    private static string NombreDeCatalogo(SqlConnection cnn, string tabla, string llave, params string[] candidatas)
    {
        HashSet<string> cols = Columnas(cnn, tabla);
        if (!cols.Contains(llave)) return null;
        foreach (string c in candidatas)
            if (cols.Contains(c)) return c;
        return null;
    }

    /// <summary>
    /// Disposes the designer container along with the form.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The grid is read-only with full-row focus and a group panel. The bottom panel adds the
    /// buttons in the order Ver, Devolver, Folio fiscal, Cancelar, with a 24-pixel left margin
    /// setting Cancelar apart.
    /// </summary>
    private void InitializeComponent()
    {
        gridControl1 = new DevExpress.XtraGrid.GridControl();
        gridView1 = new GridView();
        flpAcciones = new FlowLayoutPanel();
        btnVerCompra = new SimpleButton();
        btnDevolver = new SimpleButton();
        btnCancelar = new SimpleButton();
        btnFolioFiscal = new SimpleButton();
        ((System.ComponentModel.ISupportInitialize)gridControl1).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gridView1).BeginInit();
        flpAcciones.SuspendLayout();
        SuspendLayout();
        //
        // gridControl1
        //
        gridControl1.Dock = DockStyle.Fill;
        gridControl1.Location = new Point(0, 0);
        gridControl1.MainView = gridView1;
        gridControl1.Name = "gridControl1";
        gridControl1.Size = new Size(800, 406);
        gridControl1.TabIndex = 0;
        gridControl1.ViewCollection.AddRange(new BaseView[] { gridView1 });
        //
        // gridView1
        //
        gridView1.GridControl = gridControl1;
        gridView1.Name = "gridView1";
        gridView1.FocusRectStyle = DrawFocusRectStyle.RowFullFocus;
        gridView1.OptionsBehavior.Editable = false;
        gridView1.OptionsBehavior.ReadOnly = true;
        gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
        gridView1.OptionsView.ShowGroupPanel = true;
        gridView1.OptionsView.ShowIndicator = false;
        //
        // flpAcciones
        //
        flpAcciones.AutoSize = true;
        flpAcciones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpAcciones.Controls.Add(btnVerCompra);
        flpAcciones.Controls.Add(btnDevolver);
        flpAcciones.Controls.Add(btnFolioFiscal);
        flpAcciones.Controls.Add(btnCancelar);
        flpAcciones.Dock = DockStyle.Bottom;
        flpAcciones.Location = new Point(0, 406);
        flpAcciones.Name = "flpAcciones";
        flpAcciones.Padding = new Padding(4, 3, 4, 3);
        flpAcciones.Size = new Size(800, 44);
        flpAcciones.TabIndex = 1;
        flpAcciones.WrapContents = true;
        //
        // btnVerCompra
        //
        btnVerCompra.Name = "btnVerCompra";
        btnVerCompra.Size = new Size(150, 30);
        btnVerCompra.TabIndex = 0;
        btnVerCompra.Text = "Ver compra";
        btnVerCompra.Click += btnVerCompra_Click;
        //
        // btnDevolver
        //
        btnDevolver.Name = "btnDevolver";
        btnDevolver.Size = new Size(190, 30);
        btnDevolver.TabIndex = 1;
        btnDevolver.Text = "Devolver al proveedor";
        btnDevolver.Click += btnDevolver_Click;
        //
        // btnCancelar
        //
        btnCancelar.Margin = new Padding(24, 3, 3, 3);
        btnCancelar.Name = "btnCancelar";
        btnCancelar.Size = new Size(220, 30);
        btnCancelar.TabIndex = 3;
        btnCancelar.Text = "Cancelar compra seleccionada";
        btnCancelar.Click += btnCancelar_Click;
        //
        // btnFolioFiscal
        //
        btnFolioFiscal.Name = "btnFolioFiscal";
        btnFolioFiscal.Size = new Size(190, 30);
        btnFolioFiscal.TabIndex = 2;
        btnFolioFiscal.Text = "Folio fiscal y XML…";
        btnFolioFiscal.ToolTip = "El folio fiscal (UUID) de la factura de la compra seleccionada: teclearlo, cargar su XML o guardar el XML que ya tiene.";
        btnFolioFiscal.Click += btnFolioFiscal_Click;
        //
        // ComprasFrm
        //
        AutoScaleDimensions = new SizeF(6f, 13f);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(800, 450);
        Controls.Add(gridControl1);
        Controls.Add(flpAcciones);
        Name = "ComprasFrm";
        Text = "Compras";
        WindowState = FormWindowState.Maximized;
        Load += ComprasFrm_Load;
        ((System.ComponentModel.ISupportInitialize)gridControl1).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridView1).EndInit();
        flpAcciones.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }
}
