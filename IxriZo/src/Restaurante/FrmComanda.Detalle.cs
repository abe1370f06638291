/*
 * Shows and edits the lines of one order (comanda) in gridComanda, backed by the _dtDetalle table.
 * CargarDetalleComanda reads the lines from the database into that table and refreshes totals and
 * counters. Every successful delete, cancel, return, quantity edit, kit edit or send to the
 * kitchen ends by calling it again, so the grid always reflects what the database holds. Stock
 * checks (AvisarFaltantes) and permission-or-supervisor checks come before each change, and
 * backing out of any dialog leaves the order untouched. Shared state is _dtDetalle, _idComanda,
 * _service and the per-order values cached on the first load.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Dispositivos;
using IxriZo.Core.Configuracion;
using IxriZo.Core.Inventario;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;
using IxriZo.Security;
using IxriZo.Sincronizacion;
using IxriZo.Ventas;
using ContextoCaja = IxriZo.Configuracion.ContextoCaja;

namespace IxriZo.Restaurante
{
    public partial class FrmComanda : XtraForm
    {
        /// <summary>Reúne la cantidad de una partida de menú. Un platillo por PIEZA la
        /// teclea (2 pizzas); el PESABLE se pesa en la báscula —o, si no hay, se teclea.
        /// <c>null</c>: se echó para atrás —la partida NO SE AGREGA.</summary>
        private decimal? CapturarCantidad(CantidadPartida.Decision d, string nombre, decimal inicialTeclado)
        {
            // A rejected decision shows its reason and returns null, so the caller adds nothing.
            if (d.Rechaza)
            {
                XtraMessageBox.Show(d.Motivo, "Cantidad",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
            // When no capture is needed the decision already carries the quantity, and it is
            // returned without opening any dialog.
            if (!d.Captura) return d.Cantidad;

            decimal? capturada;
            // Weighed items go through PedirPeso, which uses the scale or the keypad; piece items
            // open the keypad prefilled with inicialTeclado.
            if (d.EsPeso)
            {
                capturada = PedirPeso(nombre);
            }
            else
            {
                using (var tec = new FrmTecladoNumerico(inicialTeclado, $"Cantidad — {nombre}"))
                    capturada = tec.ShowDialog(this) == DialogResult.OK ? tec.Valor : (decimal?)null;
            }
            // Cancelling either dialog lands here as null.
            if (!capturada.HasValue) return null;

            // The captured value is validated again with the same weight/piece flag, and the
            // validated v.Cantidad is returned rather than the raw typed number; a failure shows
            // its reason under a "Peso" or "Cantidad" title and returns null.
            var v = CantidadPartida.Validar(capturada.Value, d.EsPeso);
            if (!v.Ok)
            {
                XtraMessageBox.Show(v.Motivo, d.EsPeso ? "Peso" : "Cantidad",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
            return v.Cantidad;
        }

        /// <summary>El peso del platillo pesable. Con la báscula configurada se PIDE y el
        /// peso entra solo; el teclado queda como plan B (nadie configuró la báscula).</summary>
        private decimal? PedirPeso(string nombre)
        {
            // With a configured scale, the weight dialog reads through the BasculaService.LeerPeso
            // delegate; cancelling it returns null and does not fall back to the keypad.
            if (BasculaService.Configurada())
            {
                using (var frm = new CapturarPesoFrm(BasculaService.LeerPeso))
                {
                    frm.Text = $"Peso — {nombre}";
                    return frm.ShowDialog(this) == DialogResult.OK ? frm.Peso : (decimal?)null;
                }
            }

            // Without a scale the keypad starts at 0 and the value is taken as kilograms.
            using (var tec = new FrmTecladoNumerico(0, $"Peso (kg) — {nombre}"))
                return tec.ShowDialog(this) == DialogResult.OK ? tec.Valor : (decimal?)null;
        }

        // Paquetes: cuando traen partidas por definir, el mesero las captura al vuelo.
        private bool ArticuloEsKit(int idArticulo)
        {
            // Opens its own connection for each call; a null EsKit counts as 0, a missing article
            // makes ExecuteScalar return null (also 0), and any exception answers false, so a
            // database failure treats the item as not a kit.
            try
            {
                using (var conn = new SqlConnection(ConexionRouter.CadenaActiva()))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand(
                        "SELECT ISNULL(EsKit,0) FROM dbo.Articulos WHERE IdArticulo = @id", conn))
                    {
                        cmd.Parameters.AddWithValue("@id", idArticulo);
                        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                    }
                }
            }
            catch { return false; }
        }

        private bool ArticuloTieneModificadores(int idArticulo)
        {
            try
            {
                using (var conn = new SqlConnection(ConexionRouter.CadenaActiva()))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand($@"
                    SELECT TOP 1 1 FROM dbo.Modificadores m
                    WHERE m.Activo = 1 AND {ModificadoresSql.CondicionAplicables("m", conn)}", conn))
                    {
                        cmd.Parameters.AddWithValue("@a", idArticulo);
                        return cmd.ExecuteScalar() != null;
                    }
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Column names here must match the aliases in the SELECT of CargarDetalleComanda, because
        /// SqlDataAdapter.Fill maps result columns into this table by name.
        /// </summary>
        private void InicializarGridDetalle()
        {
            _dtDetalle.Columns.Add("IdDetalleComanda", typeof(int));
            _dtDetalle.Columns.Add("IdArticulo",       typeof(int));
            _dtDetalle.Columns.Add("Linea",            typeof(int));
            _dtDetalle.Columns.Add("Articulo",         typeof(string));
            _dtDetalle.Columns.Add("Cantidad",         typeof(decimal));
            // Precio = UNITARIO INLINE / IMPORTE. El mesero piensa en el unitario del
            // menú, NO en la base sin impuesto.
            _dtDetalle.Columns.Add("Precio",           typeof(decimal));
            _dtDetalle.Columns.Add("Total",            typeof(decimal));
            _dtDetalle.Columns.Add("Importe",          typeof(decimal));
            // Descuento por línea. Solo informativo.
            _dtDetalle.Columns.Add("DescuentoPartida", typeof(decimal));
            // PrecioUnitario guardado (BASE, sin impuesto).
            _dtDetalle.Columns.Add("PrecioGuardado",   typeof(decimal));
            _dtDetalle.Columns.Add("Status",           typeof(int));
            _dtDetalle.Columns.Add("Notas",            typeof(string));
            _dtDetalle.Columns.Add("Modificadores",    typeof(string));
            _dtDetalle.Columns.Add("Tiempo",           typeof(int));    // TiempoOrden
            _dtDetalle.Columns.Add("Lugar",            typeof(int));    // NumLugar (0 = sin comensal)

            // ForceInitialize creates the grid columns from the data source right away; the
            // Columns[...] lookups below depend on it.
            gridComanda.DataSource = _dtDetalle;
            gridComanda.ForceInitialize();

            // Los COLUMNS solo existen con el grid inicializado; sin ellas el
            // "Columns[x].Visible = …" explotaba.
            if (gridViewComanda.Columns.Count == 0) return;

            // The id columns stay in the table although hidden, because the cancel and
            // double-click handlers read IdDetalleComanda from the focused row.
            gridViewComanda.Columns["IdDetalleComanda"].Visible = false;
            gridViewComanda.Columns["IdArticulo"].Visible       = false;

            // "#,##0.###" shows up to three decimals (1.5 → "1.5", 1234.25 → "1,234.25"); "C2"
            // formats as currency with two decimals.
            Columna("Linea",        "#",          40,  "");
            Columna("Articulo",     "Artículo",   180, "");
            Columna("Status",       "Estado",     130, "");
            Columna("Cantidad",     "Cant.",      55,  "#,##0.###");
            Columna("Precio",       "Precio",     75,  "C2");
            Columna("Importe",      "Importe",    85,  "C2");
            // Ocultas del grid: el impuesto ya va metido en Precio, que es lo que el
            // mesero cobra.
            gridViewComanda.Columns["Total"].Visible = false;
            gridViewComanda.Columns["DescuentoPartida"].Visible = false;
            gridViewComanda.Columns["PrecioGuardado"].Visible = false;
            Columna("Modificadores","Modif.",     160, "");
            Columna("Notas",        "Notas",      100, "");
            Columna("Tiempo",       "Tiempo",     85,  "");
            gridViewComanda.Columns["Tiempo"].Visible = false;   // operativo: el mesero no lo toca ni lo lee
            Columna("Lugar",        "Comensal",   80,  "");
            gridViewComanda.Columns["Lugar"].Visible = false;
            // Estado casi a la vista
            gridViewComanda.Columns["Status"].VisibleIndex = 2;
            // Three CustomColumnDisplayText handlers are chained on the same event and each runs
            // for every displayed cell; RowStyle colours rows during painting.
            gridViewComanda.CustomColumnDisplayText += GridComanda_TextoEstado;
            gridViewComanda.CustomColumnDisplayText += GridComanda_TextoTiempo;
            gridViewComanda.CustomColumnDisplayText += GridComanda_TextoLugar;

            gridViewComanda.RowStyle += GridComanda_PintarEstado;

            // The grid is read-only and single-select; every change goes through a dialog and the
            // service, followed by a reload.
            gridViewComanda.OptionsBehavior.Editable    = false;
            gridViewComanda.OptionsSelection.MultiSelect = false;
            gridViewComanda.OptionsView.ShowGroupPanel  = false;
        }

        /// <summary>
        /// A field that is not among the grid's columns is skipped silently; an empty fmt keeps the
        /// default display.
        /// </summary>
        private void Columna(string campo, string caption, int ancho, string fmt)
        {
            var col = gridViewComanda.Columns[campo];
            if (col == null) return;
            col.Caption = caption;
            col.Width   = ancho;
            col.OptionsColumn.AllowEdit = false;
            if (!string.IsNullOrEmpty(fmt))
            {
                col.DisplayFormat.FormatType   = FormatType.Numeric;
                col.DisplayFormat.FormatString = fmt;
            }
        }

        /// <summary>
        /// The first block runs once per form, and only when the order already exists (_idComanda
        /// &gt; 0). It caches the price list, service type, platform flag and delivery surcharge.
        /// Only the price-list lookup is wrapped in try; an exception from the other three reaches
        /// the caller before _listaComandaCargada is set, so they are attempted again on the next
        /// load.
        /// </summary>
        private void CargarDetalleComanda()
        {
            if (!_listaComandaCargada && _idComanda > 0)
            {
                try { _idListaPrecioComanda = _service.ObtenerListaPrecioComanda(_idComanda); }
                catch (Exception ex) { AppLogger.Debug($"[FrmComanda] lista comanda: {ex.Message}"); }
                _tipoServicioComanda   = _service.ObtenerTipoServicioComanda(_idComanda);
                _esOrdenPlataforma     = _service.EsOrdenDePlataforma(_idComanda);
                // Only service type 3 gets a surcharge percentage; the last argument says whether
                // the order has a positive price-list id. Any other type stores 0.
                _recargoDomicilioPct   = _tipoServicioComanda == 3
                    ? RecargoDomicilio.PctDeLaComanda(
                        OpcionesRestauranteConfig.Numero("REST_DOMICILIO_RECARGO_PCT"),
                        _tipoServicioComanda, _idListaPrecioComanda.HasValue && _idListaPrecioComanda.Value > 0)
                    : 0m;
                _listaComandaCargada   = true;
            }

            try
            {
                using (var conn = new SqlConnection(ConexionRouter.CadenaActiva()))
                {
                    conn.Open();
                    // Precio is Total ÷ Cantidad rounded to 2 (Total 150, Cantidad 4 → 37.50); a
                    // zero or null quantity falls back to PrecioUnitario. Tiempo and Lugar come
                    // from constants when ComandaService reports the column is absent, so the
                    // result always has every column the table defines. Modifiers are joined with
                    // ", " after a prefix per Tipo (1 → "SIN ", 3 → "+ ", otherwise "con "), and
                    // STUFF removes the leading ", ", e.g. "SIN Cebolla, + Queso". Status 5 rows
                    // are left out, while a null status counts as 1.
                    using (var cmd = new SqlCommand(@"
                    SELECT dc.IdDetalleComanda, dc.IdArticulo, dc.Linea,
                           a.Nombre  AS Articulo,
                           dc.Cantidad,
                           -- El precio que se ENSEÑA es el unitario con impuestos de la CARTA: el importe
                           -- completo ÷ cantidad, que CompletarImportes() pone en cuanto termina la carga
                           -- (aquí solo viene el del total guardado, de respaldo). El PrecioUnitario guardado
                           -- (base) no se toca: esto es presentación.
                           CAST(CASE WHEN ISNULL(dc.Cantidad,0) <> 0
                                     THEN ROUND(ISNULL(dc.Total,0) / dc.Cantidad, 2)
                                     ELSE dc.PrecioUnitario END AS DECIMAL(18,2)) AS Precio,
                           dc.Total, ISNULL(dc.Descuento,0) AS DescuentoPartida, dc.PrecioUnitario AS PrecioGuardado,
                           dc.Status, dc.Notas, " + (ComandaService.TieneColumnaTiempo() ? "dc.TiempoOrden" : "CAST(NULL AS INT)") + @" AS Tiempo,
                           " + (ComandaService.TieneColumnaLugar() ? "ISNULL(dc.NumLugar, 0)" : "CAST(0 AS INT)") + @" AS Lugar,
                           ISNULL(STUFF((
                               SELECT ', ' +
                                      CASE WHEN dcm.Tipo = 1 THEN 'SIN '
                                           WHEN dcm.Tipo = 3 THEN '+ '
                                           ELSE 'con ' END
                                      + dcm.NombreSnapshot
                               FROM dbo.DetalleComandaModificadores dcm
                               WHERE dcm.IdDetalleComanda = dc.IdDetalleComanda
                               FOR XML PATH(''), TYPE).value('.','NVARCHAR(MAX)'), 1, 2, ''), '') AS Modificadores
                    FROM   dbo.DetalleComandas dc
                    INNER JOIN dbo.Articulos a ON a.IdArticulo = dc.IdArticulo
                    WHERE  dc.IdComanda = @id AND ISNULL(dc.Status,1) <> 5   -- oculta líneas CANCELADAS (borrar línea)
                    ORDER  BY dc.Linea", conn))
                    {
                        cmd.Parameters.AddWithValue("@id", _idComanda);
                        // Clear runs only after the connection opened; if Fill then throws, the
                        // table stays empty, and the four refresh calls run only after a
                        // successful fill.
                        _dtDetalle.Clear();
                        new SqlDataAdapter(cmd).Fill(_dtDetalle);
                        CompletarImportes();
                        ActualizarTotales();
                        RefrescarContadorQuitados();
                        RefrescarBotonMandarTiempo();
                    }
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// A negative FocusedRowHandle means no data row is focused, so the user is asked to tap a
        /// row first.
        /// </summary>
        private void btnCancelarLinea_Click(object sender, EventArgs e)
        {
            if (_dtDetalle.Rows.Count == 0)
            {
                XtraMessageBox.Show("La comanda no tiene partidas.", "Cancelar línea",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            int row = gridViewComanda.FocusedRowHandle;
            if (row < 0)
            {
                XtraMessageBox.Show("Toque primero el renglón que desea cancelar y vuelva a presionar el botón.",
                    "Cancelar línea", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            CancelarLineaDeFila(row);
        }

        /// <summary>Cancela la partida de la fila dada: borrar si nunca salió, cancelar si
        /// ya salió, devolverla si ya se le entregó al cliente.</summary>
        private void CancelarLineaDeFila(int row)
        {
            // A null or DBNull status is read as 1 (never sent), the same default the SELECT
            // applies with ISNULL.
            object sv = gridViewComanda.GetRowCellValue(row, "Status");
            int status = sv == null || sv == DBNull.Value ? 1 : Convert.ToInt32(sv);
            string nombre = gridViewComanda.GetRowCellValue(row, "Articulo")?.ToString() ?? "";
            int idDetalle = Convert.ToInt32(gridViewComanda.GetRowCellValue(row, "IdDetalleComanda"));

            // UNA captura para los tres casos: quién hace el movimiento.
            int? actor = IdUsuarioActor;

            try
            {
                // Three branches by status: 1 deletes the line, 4 (handed to the customer) returns
                // it, and any other value cancels it and notifies the kitchen. Each branch first
                // demands its own permission or a supervisor, and returns with no change when that
                // is denied.
                if (status == 1)
                {
                    // Nunca salió a cocina: borrar la partida.
                    if (!RoleGuard.RequirePermissionOSupervisor(this, "FUNC_REST_ELIMINAR_LINEA", "Eliminar línea de la comanda")) return;

                    // Opcional (default off): pregunta si el restaurante pidió el motivo al borrar.
                    string motivoElim = null;
                    // When a reason is required it comes from PedirMotivoComanda; otherwise a
                    // plain Yes/No confirms and motivoElim stays null for EliminarLinea.
                    if (_motivoEliminarObligatorio)
                    {
                        motivoElim = PedirMotivoComanda($"Eliminar '{nombre}' (aún no se envía a cocina)",
                            OperacionPartida.Eliminar, "");
                        if (motivoElim == null) return;
                    }
                    else
                    {
                        var eliminar = XtraMessageBox.Show(
                            $"¿ELIMINAR '{nombre}'? (aún no se envía a cocina)",
                            "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (eliminar != DialogResult.Yes) return;
                    }

                    _service.EliminarLinea(idDetalle, motivoElim, actor);
                }
                else if (status == 4)
                {
                    // YA SE LE ENTREGÓ AL CLIENTE: sus insumos YA SE SIRVIERON y salen
                    // como merma.
                    if (!RoleGuard.RequirePermissionOSupervisor(this, "FUNC_REST_DEVOLVER_PLATILLO", "Devolver platillo entregado")) return;
                    // A return always asks for a reason, with a header warning that the
                    // ingredients go out as waste; the service result decides the waste notice.
                    string motivo = PedirMotivoComanda(
                        $"Devolver '{nombre}'", OperacionPartida.Devolver,
                        "Ya se entregó: sus insumos salen del almacén como MERMA.\n");
                    if (motivo == null) return;
                    AvisarMermaDePartida(nombre, _service.DevolverArticulo(idDetalle, motivo, actor));
                }
                else
                {
                    // En proceso o ya servido pero NO entregado: se cancela (se queda
                    // registrado como Cancelado).
                    if (!RoleGuard.RequirePermissionOSupervisor(this, "FUNC_REST_CANCELAR_LINEA", "Cancelar platillo de la comanda")) return;
                    // Status 3 only adds the waste warning to the prompt; whether waste was
                    // actually recorded comes back from CancelarArticulo and is shown by
                    // AvisarMermaDePartida.
                    bool cocinaLaPreparo = status == 3;
                    string motivo = PedirMotivoComanda(
                        $"Cancelar '{nombre}'", OperacionPartida.Cancelar,
                        cocinaLaPreparo
                            ? "La cocina ya lo terminó: sus insumos salen del almacén como MERMA.\n"
                            : "");
                    if (motivo == null) return;
                    AvisarMermaDePartida(nombre, _service.CancelarArticulo(idDetalle, motivo, actor));

                    // Lleva cocina: avisarle que se canceló, para que deje de hacerlo.
                    AvisarCancelacionACocina(idDetalle, status, nombre, motivo);
                }
                // Reloading in both the success and the catch path makes the grid show whatever
                // the service committed before any failure.
                CargarDetalleComanda();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                CargarDetalleComanda();
            }
        }

        /// <summary>Motivo OBLIGATORIO para cancelar la cuenta completa.</summary>
        private string PedirMotivoCancelarComanda()
        {
            // Loops until a non-blank reason or Cancel; the last text is offered again on each
            // retry, and the result is trimmed. Cancel returns null, so whitespace alone never
            // passes.
            string valor = "";
            while (true)
            {
                using (var frm = new FrmInputTexto("Motivo de cancelación de la cuenta (obligatorio):", valor))
                {
                    if (frm.ShowDialog(this) != DialogResult.OK) return null;   // se echó para atrás
                    valor = frm.Valor ?? "";
                    if (!string.IsNullOrWhiteSpace(valor)) return valor.Trim();
                    XtraMessageBox.Show(
                        "Escriba por qué se cancela la cuenta: queda en la bitácora de la comanda. " +
                        "Si ya no quiere cancelarla, presione Cancelar en el cuadro del motivo.",
                        "Falta el motivo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>Pide el motivo de eliminar, cancelar o devolver una partida. Si es
        /// obligatorio lo decide el admin.</summary>
        /// <param name="titulo">Título del cuadro («Cancelar pizza»).</param>
        /// <param name="encabezado">Línea(s) de contexto antepuestas al rótulo.</param>
        private string PedirMotivoComanda(string titulo, OperacionPartida op, string encabezado)
        {
            // Whether a reason is required is decided by MotivoPartida.Exige from the operation
            // and both configured flags; the label is the caller's header followed by the matching
            // rotulo.
            bool exige = MotivoPartida.Exige(op, _motivoCancelarObligatorio, _motivoEliminarObligatorio);
            string rotulo = encabezado + MotivoPartida.Rotulo(exige);
            string valor = "";
            while (true)
            {
                // A null from the input box means Cancel and returns null; Validar gives an error
                // text or null, and on error the prompt reopens with what was typed. An accepted
                // reason is returned as typed, not trimmed.
                string motivo = XtraInputBox.Show(rotulo, titulo, valor);
                if (motivo == null) return null;   // se echó para atrás

                string error = MotivoPartida.Validar(op, exige, motivo);
                if (error == null) return motivo;

                XtraMessageBox.Show(error, titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                valor = motivo;
            }
        }

        /// <summary>
        /// Stays silent unless the service recorded waste; the message carries the waste folio, and
        /// a stock warning, when present, is appended and switches the icon to Warning.
        /// </summary>
        private void AvisarMermaDePartida(string nombre, ComandaService.ResultadoCancelacionPartida r)
        {
            if (!r.RegistroMerma) return;

            string mensaje = $"'{nombre}' se canceló. Sus insumos salieron del almacén como MERMA, folio {r.FolioMerma} " +
                             "(«Cancelación de producto»).";
            if (!string.IsNullOrWhiteSpace(r.AvisoExistencia))
                mensaje = mensaje + "\n\n" + r.AvisoExistencia;

            XtraMessageBox.Show(mensaje, "Merma registrada", MessageBoxButtons.OK,
                string.IsNullOrWhiteSpace(r.AvisoExistencia) ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        /// <summary>¿El doble clic abre las funciones de partida? Solo se apagan con
        /// REST_PARTIDA_FUNCIONES = FALSE.</summary>
        private bool FuncionesPartidaHabilitado()
        {
            // Only the literal FALSE, trimmed and in any case, turns the feature off (" false " →
            // off, "0" → on); an empty value or any read error keeps it on.
            try
            {
                string valor = new ConfigService().Get("REST_PARTIDA_FUNCIONES");
                return string.IsNullOrWhiteSpace(valor)
                    || !string.Equals(valor.Trim(), "FALSE", StringComparison.OrdinalIgnoreCase);
            }
            catch { return true; }
        }

        private void GridComanda_DoubleClick(object sender, EventArgs e)
        {
            int row = gridViewComanda.FocusedRowHandle;
            try
            {
                // The row under the mouse takes priority over the focused row; if hit-testing
                // fails, the focused row is used.
                GridHitInfo hit = gridViewComanda.CalcHitInfo(gridComanda.PointToClient(Control.MousePosition));
                if (hit.InRow && hit.RowHandle >= 0) row = hit.RowHandle;
            }
            catch { /* sin hit-info se queda la fila enfocada */ }
            if (row < 0) return;

            // Focusing the clicked row makes later focused-row actions work on the same line.
            gridViewComanda.FocusedRowHandle = row;

            int idDetalle;
            // A DBNull or non-numeric id aborts silently, and so does an id of zero or less.
            try { idDetalle = Convert.ToInt32(gridViewComanda.GetRowCellValue(row, "IdDetalleComanda")); }
            catch { return; }
            if (idDetalle <= 0) return;

            // When the functions menu is enabled it handles the line and the direct edit below is
            // skipped.
            if (FuncionesPartidaHabilitado())
            {
                MostrarFuncionesPartida(row, idDetalle);
                return;
            }

            if (!RoleGuard.RequirePermissionOSupervisor(this, "FUNC_REST_EDITAR_LINEA", "Editar línea de la comanda")) return;

            try
            {
                // In the tuple from ObtenerLineaEditable, Item5 is the status (only 1 may be
                // edited), Item4 chooses the kit editor, and the callees use Item1 as article id,
                // Item2 as name and Item3 as current quantity.
                var linea = _service.ObtenerLineaEditable(idDetalle);
                if (linea.Item5 != 1)
                {
                    XtraMessageBox.Show("Solo se puede editar una línea que AÚN NO se ha enviado a cocina.",
                        "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (linea.Item4) EditarComponentesKit(idDetalle);
                else EditarCantidadPendiente(idDetalle);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void EditarCantidadPendiente(int idDetalle)
        {
            // The permission and status checks are repeated here because this method re-reads the
            // line itself before changing it.
            if (!RoleGuard.RequirePermissionOSupervisor(this, "FUNC_REST_EDITAR_LINEA", "Editar línea de la comanda")) return;

            try
            {
                var linea = _service.ObtenerLineaEditable(idDetalle);
                if (linea.Item5 != 1)
                {
                    XtraMessageBox.Show("Esa línea ya se envió a cocina." + Environment.NewLine + Environment.NewLine +
                        "Use «Cantidad o precio», que deja el motivo de la corrección.",
                        "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The keypad starts at the current quantity (Item3), and ParaCorregir picks weight
                // or pieces from ArticuloEsPesable.
                decimal? capturada = CapturarCantidad(
                    CantidadPartida.ParaCorregir(ArticuloEsPesable(linea.Item1)), linea.Item2, linea.Item3);
                if (!capturada.HasValue) return;

                decimal nueva = capturada.Value;
                // Stock is checked only when the quantity grows: going from 2 to 3 asks for
                // shortages at the new quantity, while 3 to 2 skips the check. The out flag is
                // discarded.
                if (nueva > linea.Item3
                    && !AvisarFaltantes(
                        _service.FaltantesAlCambiarCantidad(_idComanda, AlmacenDeLaComanda, idDetalle, nueva, out bool _),
                        "cambiar la cantidad de «" + linea.Item2 + "»"))
                    return;

                // The tax rate goes along so the service can recompute the line amounts for the
                // new quantity.
                _service.ActualizarCantidadLinea(idDetalle, nueva, _tasaIva);
                CargarDetalleComanda();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Warehouse used by the edit paths; the add and send checks instead get it from
        /// ContextoCaja.EfectivoOAvisar, which may return null and stop the operation.
        /// </summary>
        private static int AlmacenDeLaComanda => ContextoCaja.IdAlmacenRequerido;

        /// <summary>
        /// Answers false when there is no effective cash context or when shortages exist, and true
        /// only when nothing is missing for this article, its modifiers and its kit choices.
        /// </summary>
        private bool ExistenciaAlcanzaParaAgregar(int idArticulo, string nombre, decimal cantidad,
            List<ComandaService.ModificadorAplicado> modificadores,
            List<FrmSeleccionarComponentesKit.ComponenteElegido> componentesKit)
        {
            ResultadoContextoCaja ctx = ContextoCaja.EfectivoOAvisar(this, null);
            if (ctx == null) return false;

            return AvisarFaltantes(
                _service.FaltantesAlAgregar(_idComanda, ctx.IdAlmacen.Value, idArticulo, cantidad,
                    modificadores, componentesKit, out bool _),
                "agregar «" + nombre + "»");
        }

        /// <summary>
        /// Same rule as for adding, but the shortages cover every line of the order that is still
        /// pending.
        /// </summary>
        private bool ExistenciaAlcanzaParaEnviar()
        {
            ResultadoContextoCaja ctx = ContextoCaja.EfectivoOAvisar(this, null);
            if (ctx == null) return false;

            return AvisarFaltantes(
                _service.FaltantesAlEnviar(_idComanda, ctx.IdAlmacen.Value, out bool _),
                "mandar esta comanda a cocina");
        }

        /// <summary>
        /// An empty list passes without any dialog; otherwise ExistenciaSalida.Aviso composes the
        /// message, with the caller's phrase saying what was being attempted, and the answer is
        /// false.
        /// </summary>
        private bool AvisarFaltantes(IReadOnlyList<FaltanteExistencia> faltantes, string queSeIntenta)
        {
            if (faltantes.Count == 0) return true;

            XtraMessageBox.Show(ExistenciaSalida.Aviso(faltantes, queSeIntenta), "Sin inventario suficiente",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// Unlike the double-click path, this method does not check the line status itself.
        /// </summary>
        private void EditarComponentesKit(int idDetalle)
        {
            if (!RoleGuard.RequirePermissionOSupervisor(this, "FUNC_REST_EDITAR_LINEA", "Editar línea de la comanda")) return;

            try
            {
                var linea = _service.ObtenerLineaEditable(idDetalle);
                using (var frm = new FrmSeleccionarComponentesKit(linea.Item1, linea.Item2))
                {
                    if (frm.ShowDialog(this) != DialogResult.OK) return;

                    // When a kit has only fixed parts the dialog can still close with OK, so this
                    // case is told apart and nothing is saved.
                    if (frm.SinNadaQueElegir)
                    {
                        XtraMessageBox.Show(this,
                            "El paquete «" + linea.Item2 + "» no tiene nada que elegir: todo lo que lleva es fijo. " +
                            "Lo que lleva se cambia en Catálogos → Paquetes y kits.",
                            "Componentes del paquete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // Shortages are checked against the newly chosen components before anything is
                    // written.
                    if (!AvisarFaltantes(
                            _service.FaltantesAlCambiarKit(_idComanda, AlmacenDeLaComanda, idDetalle, frm.Seleccionados, out bool _),
                            "cambiar lo que lleva «" + linea.Item2 + "»"))
                        return;

                    // Tax rate and acting user go to the service, which records the new
                    // components.
                    _service.ActualizarComponentesKit(idDetalle, frm.Seleccionados, _tasaIva, IdUsuarioActor);
                    CargarDetalleComanda();
                }
            }
            catch (InvalidOperationException ex)
            {
                XtraMessageBox.Show(this, ex.Message, "Componentes del paquete",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The bool result of the send is not used by this button.
        /// </summary>
        private void btnEnviarCocina_Click(object sender, EventArgs e)
        {
            if (_dtDetalle.Rows.Count == 0)
            {
                XtraMessageBox.Show("Agregue al menos un artículo antes de enviar.", "Aviso",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            EnviarPendientesACocina();
        }

        /// <summary>
        /// Permission first, then the stock check for all pending lines. EnviarACocina returns the
        /// ids it marked as sent, and an empty list is not a failure: it explains why
        /// (MotivoNadaQueEnviar, or a default text) and answers true. An exception answers false.
        /// </summary>
        private bool EnviarPendientesACocina()
        {
            if (!RoleGuard.RequirePermissionOSupervisor(this, "FUNC_REST_ORDENAR", "Enviar la comanda a cocina")) return false;
            if (!ExistenciaAlcanzaParaEnviar()) return false;

            try
            {
                List<int> enviadas = _service.EnviarACocina(_idComanda);
                if (enviadas.Count == 0)
                {
                    XtraMessageBox.Show(
                        MotivoNadaQueEnviar() ?? "No hay partidas nuevas por enviar: todo lo capturado ya está en cocina.",
                        "Enviar a cocina", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return true;
                }

                var impresion = new ComandaPrintService();
                // The sent ids go to the print service, and any notices it returns are added to
                // the confirmation text.
                List<string> avisos = impresion.ImprimirComanda(_idComanda, true, false, enviadas, null);
                // Reloading before the message makes the grid behind the dialog already show the
                // new statuses.
                CargarDetalleComanda();
                XtraMessageBox.Show(
                    $"¡{enviadas.Count} partida(s) enviada(s) a cocina!\n\n" + string.Join("\n", avisos),
                    "OK", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
    }
}
