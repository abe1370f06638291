/*
 * Part of the physical count form: it probes the schema for sizes, switches between the first
 * capture and a blind second capture, saves quantities typed in the grid, adds and undoes scanned
 * readings, and applies the count as inventory adjustments. All of it works on shared form state:
 * _idConteoActual and _estadoConteoActual (only "Abierto" allows changes), the _dtConteo detail
 * table, the pending scan in _escaneoPendiente and _codigoPendiente, and the pass chosen by the
 * second-capture box. ResolverCodigo must succeed before AgregarEscaneo registers a reading. Typed
 * grid edits are written by GuardarCantidades before adjustments are applied.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Articulos;
using IxriZo.Configuracion;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;

namespace IxriZo.Inventario
{
    /// <summary>
    /// Conteo físico: captura por escaneo, segunda captura a ciegas, guardado de lo
    /// tecleado y aplicación de los ajustes.
    /// </summary>
    public partial class FrmConteoFisico : XtraForm
    {
        // ═════════════════════════════════════════════════════════════════════════
        // ESQUEMA
        // ═════════════════════════════════════════════════════════════════════════

        /// <summary>¿El detalle del conteo guarda la talla (IdArticuloTalla y Talla)?</summary>
        private static bool EsquemaTallasDetalleDisponible(SqlConnection cn)
        {
            // The answer is kept in _detalleTieneTalla after the first call, so later calls never
            // query again. An error is kept too, as false.
            if (_detalleTieneTalla.HasValue) return _detalleTieneTalla.Value;
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.ConteoInventarioDetalle','IdArticuloTalla') IS NULL " +
                    "OR COL_LENGTH('dbo.ConteoInventarioDetalle','Talla') IS NULL THEN 0 ELSE 1 END", cn);
                // A null scalar counts as 0, and the detail is then treated as having no sizes.
                // Both columns must exist for the result to be 1.
                _detalleTieneTalla = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmConteoFisico.EsquemaTallasDetalleDisponible] " + ex.Message);
                _detalleTieneTalla = false;
            }
            return _detalleTieneTalla.Value;
        }

        /// <summary>
        /// ¿Se puede contar por talla? Hacen falta el catálogo de tallas, la marca del artículo,
        /// la existencia por talla y el detalle del conteo con talla.
        /// </summary>
        private static bool EsquemaTallasDisponible(SqlConnection cn)
        {
            // The four-part check is cached in _esquemaTallas, separately from the detail check,
            // and an error caches false.
            if (!_esquemaTallas.HasValue)
            {
                try
                {
                    using var cmd = new SqlCommand(@"
                        SELECT CASE WHEN OBJECT_ID('dbo.ArticulosTalla','U') IS NOT NULL
                                      AND OBJECT_ID('dbo.Tallas','U') IS NOT NULL
                                      AND COL_LENGTH('dbo.Articulos','ManejaTallas') IS NOT NULL
                                      AND COL_LENGTH('dbo.Existencias','IdArticuloTalla') IS NOT NULL
                                    THEN 1 ELSE 0 END", cn);
                    _esquemaTallas = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                }
                catch (Exception ex)
                {
                    AppLogger.Debug("[FrmConteoFisico.EsquemaTallasDisponible] " + ex.Message);
                    _esquemaTallas = false;
                }
            }
            // Counting by size needs both halves: the catalog tables and columns, and the size
            // columns in the count detail.
            return _esquemaTallas.Value && EsquemaTallasDetalleDisponible(cn);
        }

        // ═════════════════════════════════════════════════════════════════════════
        // SEGUNDA CAPTURA (verificación a ciegas)
        // ═════════════════════════════════════════════════════════════════════════

        /// <summary>Se está capturando la pasada que verifica.</summary>
        private bool SegundaCaptura => _chkSegundaCaptura.Visible && _chkSegundaCaptura.Checked;

        /// <summary>
        /// Returns 1 for the first capture and 2 while the visible second-capture box is checked.
        /// It chooses which columns and which user field are written.
        /// </summary>
        private int Pasada => SegundaCaptura ? 2 : 1;

        /// <summary>La casilla sólo se ofrece con la columna de la segunda captura en la base.</summary>
        private void ConfigurarOpcionSegundaCaptura()
        {
            bool disponible = ConteoEscaneoService.EsquemaDobleConteoDisponible();
            // The box is unchecked before it is hidden, so it never stays checked while
            // unavailable.
            if (!disponible) _chkSegundaCaptura.Checked = false;
            _chkSegundaCaptura.Visible = disponible;
        }

        private void chkSegundaCaptura_CheckedChanged(object sender, EventArgs e)
        {
            // Lo tecleado en la pasada anterior se guarda antes de cambiar lo que se ve.
            if (!ResolverCambiosPendientes("cambiar de pasada"))
            {
                // The handler is detached while the box is flipped back, so undoing the change
                // does not re-enter this method and prompt again. It is reattached right after.
                _chkSegundaCaptura.CheckedChanged -= chkSegundaCaptura_CheckedChanged;
                _chkSegundaCaptura.Checked = !_chkSegundaCaptura.Checked;
                _chkSegundaCaptura.CheckedChanged += chkSegundaCaptura_CheckedChanged;
                return;
            }
            // The grid is rebuilt only when a count is loaded. The scan bar is refreshed either
            // way, so its hint shows the new pass.
            if (_idConteoActual.HasValue) ConfigurarGrid();
            ActualizarBarraEscaneo(_estadoConteoActual);
        }

        /// <summary>Las columnas de la segunda pasada, cuando la base las trae.</summary>
        private void AgregarColumnasSegundaPasada()
        {
            // The second-pass columns accept typing only for an open count during the second pass;
            // otherwise they are read-only.
            bool editable = _estadoConteoActual == "Abierto" && SegundaCaptura;
            if (_dtConteo.Columns.Contains("CantidadContada2"))
                AgregarColumna("CantidadContada2", "2da captura", 120, readOnly: !editable, format: "N4");
            // The auxiliary second capture is added only alongside the auxiliary first capture.
            if (_dtConteo.Columns.Contains("CantidadContada2Auxiliar") && _dtConteo.Columns.Contains("CantidadContadaAuxiliar"))
                AgregarColumna("CantidadContada2Auxiliar", "2da captura (aux.)", 120, readOnly: !editable, format: "N4");
        }

        /// <summary>
        /// En la segunda captura se ocultan el primer conteo y todo lo que lo delata, para que no
        /// se confirme de memoria; fuera de ella, la primera captura es la que se teclea.
        /// </summary>
        private void AplicarModoSegundaCaptura()
        {
            bool segunda = SegundaCaptura;
            // The hidden set is the columns ConteoDobleCaptura lists plus ColContadoEntrada. They
            // are hidden during the second pass and shown again otherwise, and every other column
            // keeps its visibility.
            var ocultas = new HashSet<string>(ConteoDobleCaptura.ColumnasQueDelatanElPrimerConteo) { ColContadoEntrada };
            foreach (DevExpress.XtraGrid.Columns.GridColumn col in gridViewConteo.Columns)
            {
                // IdDetalle's visibility is never changed here, even if it appears in the hidden
                // set.
                if (col.FieldName == "IdDetalle") continue;
                if (ocultas.Contains(col.FieldName))
                    col.Visible = !segunda;
            }
            // Filtrar por diferencias también delataría el primer conteo.
            if (segunda) chkSoloDiferencias.Checked = false;
            chkSoloDiferencias.Enabled = !segunda;
        }

        // ═════════════════════════════════════════════════════════════════════════
        // GUARDAR LO TECLEADO
        // ═════════════════════════════════════════════════════════════════════════

        /// <summary>
        /// Escribe en el detalle las cantidades tecleadas en el grid (sólo las filas modificadas)
        /// en una transacción, y deja el DataTable sin cambios pendientes.
        /// </summary>
        private void GuardarCantidades()
        {
            if (!_idConteoActual.HasValue || _dtConteo == null) return;
            // Only rows in Modified state are copied. Null or an empty copy means there is nothing
            // to write.
            DataTable? cambios = _dtConteo.GetChanges(DataRowState.Modified);
            if (cambios == null || cambios.Rows.Count == 0) return;

            // Only quantity columns present in this table are written, so the SET clause follows
            // the schema. Without the second-capture columns it reads "CantidadContada =
            // @CantidadContada, CantidadContadaAuxiliar = @CantidadContadaAuxiliar".
            var columnas = new[] { "CantidadContada", "CantidadContadaAuxiliar", "CantidadContada2", "CantidadContada2Auxiliar" }
                .Where(c => _dtConteo.Columns.Contains(c)).ToList();
            bool conUsuarios = _dtConteo.Columns.Contains("IdUsuarioConteo1");
            string set = string.Join(", ", columnas.Select(c => $"{c} = @{c}"));
            // Con la segunda captura en la base, cada pasada queda a nombre de quien la tecleó primero.
            if (conUsuarios)
                set += Pasada == 2 ? ", IdUsuarioConteo2 = ISNULL(IdUsuarioConteo2, @usr)" : ", IdUsuarioConteo1 = ISNULL(IdUsuarioConteo1, @usr)";

            using SqlConnection cn = SqlConnectionFactory.OpenNew("GuardarCantidades");
            using SqlTransaction tx = cn.BeginTransaction();
            try
            {
                foreach (DataRow row in cambios.Rows)
                {
                    using var cmd = new SqlCommand($"UPDATE ConteoInventarioDetalle SET {set} WHERE IdDetalle = @IdDetalle", cn, tx);
                    // A cleared cell holds DBNull, which writes NULL to that column.
                    foreach (string c in columnas)
                        cmd.Parameters.Add("@" + c, SqlDbType.Decimal).Value = row[c] ?? DBNull.Value;
                    // With no current user, @usr is NULL and ISNULL leaves the stored user as it
                    // was.
                    if (conUsuarios)
                        cmd.Parameters.AddWithValue("@usr", Program.UsuarioActual?.IdUsuario ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@IdDetalle", Convert.ToInt32(row["IdDetalle"]));
                    cmd.ExecuteNonQuery();
                }
                // Every modified row is committed together, and one failed UPDATE rolls back all
                // of them.
                tx.Commit();
            }
            catch
            {
                // A failing rollback is swallowed so that the original error is the one rethrown.
                try { tx.Rollback(); } catch { }
                throw;
            }
            // Reached only after the commit. On error the rows stay Modified, so the next save
            // retries them.
            _dtConteo.AcceptChanges();
        }

        // ═════════════════════════════════════════════════════════════════════════
        // CAPTURA POR ESCANEO
        // ═════════════════════════════════════════════════════════════════════════

        /// <summary>La barra de escaneo sólo trabaja con un conteo abierto.</summary>
        private void ActualizarBarraEscaneo(string estado)
        {
            bool abierto = estado == "Abierto";
            foreach (Control c in new Control[] { txtCodigo, txtCantidad, btnAgregarEscaneo, btnDeshacerEscaneo, lueUbicacionEsc, chkAuxiliarEsc })
                c.Enabled = abierto;
            // Any pending resolved code is dropped whenever the bar refreshes, so a code read
            // under another count or pass is not added later.
            _escaneoPendiente = null;
            _codigoPendiente = "";
            ReiniciarComboUnidad();
            MostrarAvisoEscaneo(abierto
                ? (SegundaCaptura ? "SEGUNDA CAPTURA: se suma a la pasada que verifica.  " : "") + AyudaEscaneoReposo
                : "Sin conteo abierto: cree uno o consulte uno abierto para escanear.", true);
        }

        private void MostrarAvisoEscaneo(string texto, bool reposo)
        {
            lblUltimoEscaneo.Text = texto;
            // Idle messages use the default colour and everything else uses the alert colour; the
            // kind is recorded in _ultimoAvisoFueReposo.
            lblUltimoEscaneo.Appearance.ForeColor = reposo ? System.Drawing.Color.Empty : ColorSemantico.Alerta;
            lblUltimoEscaneo.Appearance.Options.UseForeColor = !reposo;
            _ultimoAvisoFueReposo = reposo;
        }

        private void txtCodigo_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            // Suppressing the key keeps Enter from reaching the text box.
            e.SuppressKeyPress = true;
            // Focus moves to the quantity box only when the code resolved to an article.
            if (ResolverCodigo())
            {
                txtCantidad.Focus();
                txtCantidad.SelectAll();
            }
        }

        private void txtCantidad_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            AgregarEscaneo();
        }

        private void btnAgregarEscaneo_Click(object sender, EventArgs e) => AgregarEscaneo();

        /// <summary>Busca el código leído; si lo encuentra, prepara su unidad y propone 1 (o lo que trae el código).</summary>
        private bool ResolverCodigo()
        {
            string codigo = (txtCodigo.Text ?? "").Trim();
            if (codigo.Length == 0) return false;
            ArticuloBuscadorPos.Resultado res;
            try { res = ArticuloBuscadorPos.Resolver(codigo); }
            catch (Exception ex)
            {
                MostrarAvisoEscaneo("No se pudo buscar el código: " + ex.Message, false);
                return false;
            }
            if (!res.Encontrado)
            {
                _escaneoPendiente = null;
                MostrarAvisoEscaneo(res.NoEncontradoTexto($"El código «{codigo}» no es de ningún artículo."), false);
                txtCodigo.SelectAll();
                return false;
            }
            _escaneoPendiente = res;
            _codigoPendiente = codigo;
            PrepararUnidadEscaneo(res);
            // The proposed quantity is the amount embedded in the code when positive, else 1. It
            // is formatted with up to four decimals and no trailing zeros, so 2.5 shows as "2.5"
            // and 1 as "1".
            txtCantidad.Text = (res.CantidadEmbebida > 0m ? res.CantidadEmbebida : 1m).ToString("0.####", CultureInfo.CurrentCulture);
            MostrarAvisoEscaneo($"{res.Clave} - {res.Nombre}" + (string.IsNullOrEmpty(res.Talla) ? "" : " (" + res.Talla + ")") +
                ": teclee la cantidad y presione Enter.", true);
            return true;
        }

        private bool TieneLotes(int idArticulo)
        {
            // Each article is looked up once in ConteoLoteService, and the answer, true or false,
            // is then reused from _cacheTieneLotes.
            if (!_cacheTieneLotes.TryGetValue(idArticulo, out bool tiene))
                _cacheTieneLotes[idArticulo] = tiene = ConteoLoteService.TieneLotes(idArticulo, AlmacenNombreActual());
            return tiene;
        }

        /// <summary>
        /// Suma la lectura al renglón del artículo (lo agrega al conteo si no estaba). Cada lectura
        /// queda guardada al instante.
        /// </summary>
        private void AgregarEscaneo()
        {
            // Readings are taken only for an open count with a warehouse chosen in lueAlmacen.
            if (!_idConteoActual.HasValue || _estadoConteoActual != "Abierto") return;
            if (!(lueAlmacen.EditValue is int idAlmacen) || idAlmacen <= 0) return;
            // The code is resolved again when nothing is pending or the box holds a code different
            // from the one resolved (trimmed, exact comparison). This happens when a new code was
            // scanned and Enter was pressed only in the quantity box. A failed lookup ends here.
            if ((_escaneoPendiente == null || !string.Equals(_codigoPendiente, (txtCodigo.Text ?? "").Trim(), StringComparison.Ordinal))
                && !ResolverCodigo())
                return;
            // ResolverCodigo sets _escaneoPendiente whenever it returns true, so the value is not
            // null past the check above.
            var res = _escaneoPendiente!;

            // The quantity is parsed with the current culture, the same one ResolverCodigo used to
            // write it.
            if (!decimal.TryParse(txtCantidad.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal capturada))
            {
                MostrarAvisoEscaneo("La cantidad no es un número.", false);
                return;
            }
            // A null result carries its reason in motivo. Otherwise the total, the factor and the
            // flag for the entry unit all go on to Registrar.
            decimal? total = ConvertirCantidadCapturada(capturada, out string motivo, out bool usoEntrada, out decimal factor);
            if (total == null)
            {
                MostrarAvisoEscaneo(motivo, false);
                return;
            }
            // Lot-managed articles are refused before any detail row is looked up or added; they
            // are captured per lot from the grid instead.
            if (TieneLotes(res.IdArticulo))
            {
                MostrarAvisoEscaneo($"{res.Clave} se cuenta por lote: dé doble clic en su renglón para capturar cada lote.", false);
                return;
            }

            try
            {
                // An IdArticuloTalla of zero or less means the article was read without a size.
                int? idTalla = res.IdArticuloTalla > 0 ? res.IdArticuloTalla : (int?)null;
                // The existing detail row for the article and size is reused; if there is none,
                // one is added to the count first.
                var renglon = ConteoEscaneoService.BuscarRenglon(_idConteoActual.Value, res.IdArticulo, idTalla)
                    ?? ConteoEscaneoService.AgregarRenglon(_idConteoActual.Value, idAlmacen, res.IdArticulo, res.Clave, res.Nombre,
                        idTalla, res.Talla);

                bool aux = ContandoAuxiliar;
                // The running total depends on magnitude and pass: main or auxiliary, first or
                // second capture. For example, an auxiliary reading during the second pass builds
                // on CantidadContada2Auxiliar.
                decimal? acumulado = (aux, Pasada) switch
                {
                    (false, 1) => renglon.CantidadContada,
                    (false, _) => renglon.CantidadContada2,
                    (true, 1) => renglon.CantidadContadaAuxiliar,
                    _ => renglon.CantidadContada2Auxiliar,
                };
                // The plan uses the running total, the reading and the system stock to decide
                // whether to accept the reading and whether it is suspicious enough to ask first.
                PlanEscaneo plan = ConteoEscaneoCalculo.Aplicar(acumulado, total.Value, renglon.ExistenciaSistema);
                if (!plan.Aceptado)
                {
                    MostrarAvisoEscaneo(plan.Motivo ?? "La lectura no se sumó.", false);
                    return;
                }
                // Answering No saves nothing and keeps the code and quantity in the boxes for
                // another try.
                if (plan.Sospechoso && XtraMessageBox.Show(this,
                        $"¿Sumar {plan.CantidadEscaneo:N4} a {renglon.Clave} - {renglon.Nombre}? Es mucho más que su existencia en el sistema ({renglon.ExistenciaSistema:N4}).",
                        "Cantidad inusual", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;

                // The second value returned is the new running total, which the message shows.
                var (_, nuevo) = ConteoEscaneoService.Registrar(_idConteoActual.Value, renglon.IdDetalle, res.IdArticulo,
                    _codigoPendiente, plan.CantidadEscaneo, UbicacionElegida, capturada, factor, usoEntrada, aux, Pasada);

                // A row added by this reading reloads the whole detail; an existing row only gets
                // its quantities copied.
                ReflejarEnGrid(renglon.IdDetalle, renglon.Agregado);
                MostrarAvisoEscaneo($"Último escaneo: {renglon.Clave} - {renglon.Nombre}  +{plan.CantidadEscaneo:N4}  →  {nuevo:N4}", true);
                // The boxes and the pending state are cleared only after a successful save, ready
                // for the next code.
                txtCodigo.Text = "";
                txtCantidad.Text = "";
                _escaneoPendiente = null;
                _codigoPendiente = "";
                ReiniciarComboUnidad();
                txtCodigo.Focus();
            }
            catch (Exception ex)
            {
                // On error the code and quantity stay in the boxes, so pressing Enter again
                // retries the same reading.
                MostrarAvisoEscaneo("No se guardó la lectura: " + ex.Message, false);
            }
        }

        /// <summary>Deshace la última lectura activa de la pasada y magnitud en curso.</summary>
        private void btnDeshacerEscaneo_Click(object sender, EventArgs e)
        {
            if (!_idConteoActual.HasValue || _estadoConteoActual != "Abierto") return;
            bool aux = ContandoAuxiliar;
            // Only the last active reading of the current pass and magnitude can be undone.
            var ultima = ConteoEscaneoService.UltimaCapturaActiva(_idConteoActual.Value, aux, Pasada);
            if (ultima == null)
            {
                MostrarAvisoEscaneo("No hay lecturas que deshacer.", false);
                return;
            }
            if (XtraMessageBox.Show(this, $"¿Deshacer la lectura de {ultima.Cantidad:N4} de {ultima.Clave} - {ultima.Nombre}?",
                    "Deshacer último", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            try
            {
                var renglon = ConteoEscaneoService.LeerRenglon(ultima.IdDetalle);
                // A missing detail row gives a null running total, which is passed as is to the
                // calculation.
                decimal? acumulado = renglon == null ? null : (aux, Pasada) switch
                {
                    (false, 1) => renglon.CantidadContada,
                    (false, _) => renglon.CantidadContada2,
                    (true, 1) => renglon.CantidadContadaAuxiliar,
                    _ => renglon.CantidadContada2Auxiliar,
                };
                // The plan is computed from the running total, that row's recorded readings for
                // this pass and magnitude, and the id of the reading to undo. Its AcumuladoNuevo
                // is the value ConteoEscaneoService.Deshacer stores.
                PlanEscaneo plan = ConteoEscaneoCalculo.Deshacer(acumulado,
                    ConteoEscaneoService.ObtenerCapturas(ultima.IdDetalle, aux, Pasada), ultima.IdCaptura);
                if (!plan.Aceptado)
                {
                    MostrarAvisoEscaneo(plan.Motivo ?? "No se deshizo nada.", false);
                    return;
                }
                ConteoEscaneoService.Deshacer(ultima.IdCaptura, ultima.IdDetalle, plan.AcumuladoNuevo, aux, Pasada);
                // Undoing never adds a row, so the grid only copies quantities unless the row is
                // missing from the table.
                ReflejarEnGrid(ultima.IdDetalle, false);
                MostrarAvisoEscaneo($"Se deshizo la lectura de {ultima.Cantidad:N4} de {ultima.Clave}.", true);
            }
            catch (Exception ex)
            {
                MostrarAvisoEscaneo("No se deshizo la lectura: " + ex.Message, false);
            }
        }

        /// <summary>
        /// Pone en el grid lo que quedó guardado del renglón. Un renglón nuevo recarga el detalle;
        /// uno existente sólo copia sus cantidades (sin marcarlo como tecleado).
        /// </summary>
        private void ReflejarEnGrid(int idDetalle, bool agregado)
        {
            // The row is matched by IdDetalle, skipping deleted rows and rows without an id.
            DataRow? fila = _dtConteo.Rows.Cast<DataRow>().FirstOrDefault(r =>
                r.RowState != DataRowState.Deleted && r["IdDetalle"] != DBNull.Value && Convert.ToInt32(r["IdDetalle"]) == idDetalle);
            // A row just added, or one not yet in the table, reloads the whole detail from the
            // database instead of being patched.
            if (agregado || fila == null)
            {
                CargarDetalleConteo(_idConteoActual!.Value);
                return;
            }
            var renglon = ConteoEscaneoService.LeerRenglon(idDetalle);
            if (renglon == null) return;
            // Read before writing, because the writes below mark the row Modified.
            bool teniaCambios = fila.RowState != DataRowState.Unchanged;
            // Columns missing from this table are skipped, and a null quantity writes DBNull.
            void Poner(string col, decimal? v) { if (fila.Table.Columns.Contains(col)) fila[col] = v.HasValue ? v.Value : DBNull.Value; }
            Poner("CantidadContada", renglon.CantidadContada);
            Poner("CantidadContadaAuxiliar", renglon.CantidadContadaAuxiliar);
            Poner("CantidadContada2", renglon.CantidadContada2);
            Poner("CantidadContada2Auxiliar", renglon.CantidadContada2Auxiliar);
            // The difference uses only the first main count: 12 counted against 10 in the system
            // gives 2, and no count leaves it empty.
            fila["Diferencia"] = renglon.CantidadContada.HasValue
                ? renglon.CantidadContada.Value - renglon.ExistenciaSistema : (object)DBNull.Value;
            ActualizarEspejoUnidad(fila, renglon.IdArticulo);
            // Lo leído ya está en la base: la fila sólo queda pendiente si ya lo estaba.
            if (!teniaCambios) fila.AcceptChanges();
            gridViewConteo.RefreshData();
            ActualizarEstadisticas();
            ActualizarTituloEncabezado();
        }

        // ═════════════════════════════════════════════════════════════════════════
        // APLICAR AJUSTES
        // ═════════════════════════════════════════════════════════════════════════

        /// <summary>
        /// Mueve las existencias a lo contado y deja el conteo «Aplicado». Antes se enseña qué entra
        /// y qué sale; un renglón que el doble conteo no deja aplicar detiene todo.
        /// </summary>
        private void btnAplicarAjustes_Click(object sender, EventArgs e)
        {
            // Only an open count with a warehouse chosen can be applied.
            if (!_idConteoActual.HasValue || _estadoConteoActual != "Abierto") return;
            if (!(lueAlmacen.EditValue is int idAlmacen) || idAlmacen <= 0) return;
            int idConteo = _idConteoActual.Value;

            try
            {
                // Typed quantities are saved first. If that fails, nothing is applied and the
                // method stops.
                if (HayCambiosSinGuardar())
                {
                    GuardarCantidades();
                    _ultimoGuardado = HorarioSistema.Ahora();
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("No se pudieron guardar las cantidades: " + ex.Message + "\n\nNo se aplicó nada.", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The "zero when not captured" box feeds both the double-count policy and the per-lot
            // calculation.
            bool ceroNoCapturado = _chkCeroNoCapturado.Checked;
            PoliticaDobleConteo pol = ConteoDobleConfig.Politica(ceroNoCapturado);
            string almacen = AlmacenNombreActual();
            // Lot lines are grouped by article id, and only articles found here are adjusted per
            // lot.
            var lotes = CargarLineasLotePorArticulo(idConteo, out _);

            // ¿Se llevan al ajuste los movimientos ocurridos mientras se contaba?
            bool conciliar = false;
            if (ConteoConciliacionService.ConciliacionHabilitada())
            {
                var r = XtraMessageBox.Show(
                    "Mientras se contaba pudo haber ventas, compras o traspasos de estos artículos.\n\n" +
                    "• Sí: se respetan esos movimientos (lo contado más lo que se movió después).\n" +
                    "• No: la existencia queda exactamente en lo contado.",
                    "Movimientos durante el conteo", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                // Cancel stops here. Yes and No choose between keeping later movements and setting
                // stock to exactly what was counted, as the dialog describes.
                if (r == DialogResult.Cancel) return;
                conciliar = r == DialogResult.Yes;
            }

            var entradas = new List<InventarioService.LineaMovimiento>();
            var salidas = new List<InventarioService.LineaMovimiento>();
            // Per-lot adjustments are kept with their lines so they are applied inside the same
            // transaction as the movements.
            var porLote = new List<(int IdArticulo, IReadOnlyList<LoteAjuste> Ajustes, List<LoteConteoLinea> Lineas)>();
            // Rows that fail verification are collected, so the user sees all of them at once
            // instead of stopping at the first.
            var bloqueadas = new List<string>();

            try
            {
                foreach (DataRow r in _dtConteo.Rows)
                {
                    if (r.RowState == DataRowState.Deleted) continue;
                    int idArt = Convert.ToInt32(r["IdArticulo"]);
                    int? idTalla = EnteroDeColumna(r, "IdArticuloTalla");
                    string clave = r["Clave"]?.ToString() ?? "";
                    string nombre = r["Nombre"]?.ToString() ?? "";
                    decimal sistema = DecimalDeColumna(r, "ExistenciaSistema") ?? 0m;

                    // The main magnitude always goes in. The auxiliary one goes in only when the
                    // table has its count column. Both pass users are included so the policy can
                    // compare them.
                    var linea = new LineaDobleConteo(
                        new MagnitudConteo(sistema, DecimalDeColumna(r, "CantidadContada"), DecimalDeColumna(r, "CantidadContada2")),
                        r.Table.Columns.Contains("CantidadContadaAuxiliar")
                            ? new MagnitudConteo(DecimalDeColumna(r, "ExistenciaSistemaAuxiliar") ?? 0m, DecimalDeColumna(r, "CantidadContadaAuxiliar"), DecimalDeColumna(r, "CantidadContada2Auxiliar"))
                            : (MagnitudConteo?)null,
                        EnteroDeColumna(r, "IdUsuarioConteo1"), EnteroDeColumna(r, "IdUsuarioConteo2"));
                    VeredictoDobleConteo v = ConteoDobleCaptura.Evaluar(linea, pol);
                    if (!v.SeAplica)
                    {
                        // Only a discrepancy, a missing second capture or the same user on both
                        // passes blocks the apply. Other rows the verdict does not apply are
                        // skipped silently.
                        if (v.Estado is EstadoVerificacion.Discrepante or EstadoVerificacion.FaltaSegunda or EstadoVerificacion.MismoUsuario)
                            bloqueadas.Add($"• {clave} - {nombre}: {v.Motivo}");
                        continue;
                    }
                    // A verdict without an applicable base quantity produces no movement.
                    if (!(v.CantidadBaseAplicable is decimal contada)) continue;

                    decimal delta;
                    // Lots are used only for rows without a size whose article has lot lines;
                    // their movement delta comes from ConteoLoteService.
                    if (idTalla == null && lotes.TryGetValue(idArt, out var lineasLote))
                    {
                        var (ajustes, deltaArticulo) = ConteoLoteService.CalcularAjustes(idArt, almacen, lineasLote, conciliar, ceroNoCapturado);
                        if (ajustes.Count > 0) porLote.Add((idArt, ajustes, lineasLote));
                        delta = deltaArticulo;
                    }
                    else
                    {
                        // Rows with a size pass their current size stock; other rows pass null.
                        decimal? actual = idTalla.HasValue
                            ? InventarioService.ObtenerExistenciaDeTalla(idArt, idAlmacen, idTalla.Value)
                            : (decimal?)null;
                        delta = ConteoConciliacionService.CalcularAjuste(idArt, idAlmacen, contada, sistema, conciliar, actual).Delta;
                    }
                    // A zero delta produces no movement line.
                    if (delta == 0m) continue;
                    // The sign chooses the list and the quantity is stored as an absolute value: a
                    // delta of +3 becomes 3 in entradas, and -2 becomes 2 in salidas.
                    var mov = new InventarioService.LineaMovimiento
                    {
                        IdArticulo = idArt,
                        Clave = clave,
                        Nombre = nombre,
                        Cantidad = Math.Abs(delta),
                        IdArticuloTalla = idTalla,
                    };
                    (delta > 0m ? entradas : salidas).Add(mov);
                }
            }
            catch (Exception ex)
            {
                // Any calculation error stops the apply before anything is written.
                XtraMessageBox.Show("No se pudieron calcular los ajustes: " + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // One blocked row stops the whole apply. The list shows at most 20 rows, so 23 blocked
            // rows show 20 lines and "… y 3 más."
            if (bloqueadas.Count > 0)
            {
                XtraMessageBox.Show(
                    $"El conteo {lblFolio.Text} no se puede aplicar todavía: {bloqueadas.Count} renglón(es) no pasan la verificación.\n\n" +
                    string.Join("\n", bloqueadas.Take(20)) + (bloqueadas.Count > 20 ? $"\n… y {bloqueadas.Count - 20} más." : ""),
                    "Aplicar ajustes", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Each preview list shows at most 15 articles plus a count of the rest.
            string Lista(List<InventarioService.LineaMovimiento> l) => l.Count == 0 ? "  (nada)" :
                string.Join("\n", l.Take(15).Select(x => $"  • {x.Clave} - {x.Nombre}: {x.Cantidad:N4}")) +
                (l.Count > 15 ? $"\n  … y {l.Count - 15} más." : "");
            // No is the default button, so pressing Enter does not apply the count.
            if (XtraMessageBox.Show(
                    $"¿Aplicar el conteo {lblFolio.Text}?\n\nENTRA (sobrante):\n{Lista(entradas)}\n\nSALE (faltante):\n{Lista(salidas)}\n\n" +
                    "Las existencias se mueven a lo contado y el conteo queda APLICADO: ya no se puede capturar.",
                    "Aplicar ajustes", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            string obs = "Ajuste por conteo físico " + lblFolio.Text;
            string usuario = Program.UsuarioActual?.Usuario ?? "";
            try
            {
                using SqlConnection cn = SqlConnectionFactory.OpenNew("btnAplicarAjustes_Click");
                using SqlTransaction tx = cn.BeginTransaction();
                try
                {
                    // Entries, exits, per-lot adjustments and the state change share one
                    // transaction, so either all of them are stored or none.
                    if (entradas.Count > 0)
                        InventarioService.RegistrarMovimiento("Ajuste Entrada", idAlmacen, entradas, obs, tx, idConteo,
                            permitirArticuloConTallas: true, referencia: lblFolio.Text);
                    if (salidas.Count > 0)
                        InventarioService.RegistrarMovimiento("Ajuste Salida", idAlmacen, salidas, obs, tx, idConteo,
                            permitirArticuloConTallas: true, referencia: lblFolio.Text);
                    foreach (var (idArt, ajustes, lineas) in porLote)
                        ConteoLoteService.AplicarAjustesEnTrx(cn, tx, idArt, almacen, ajustes, lineas, idConteo, usuario);
                    // The update only matches a count still "Abierto". If another station applied
                    // or closed it first, zero rows change and the exception rolls everything
                    // back.
                    using (var cmd = new SqlCommand(
                        "UPDATE ConteosInventario SET Estado = 'Aplicado', FechaCierre = " + HorarioSistema.SqlAhora() +
                        " WHERE IdConteo = @Id AND Estado = 'Abierto'", cn, tx))
                    {
                        cmd.Parameters.AddWithValue("@Id", idConteo);
                        if (cmd.ExecuteNonQuery() == 0)
                            throw new InvalidOperationException("El conteo ya no está abierto: alguien más lo cerró o lo aplicó.");
                    }
                    tx.Commit();
                }
                catch
                {
                    // A failing rollback is ignored so the original error reaches the outer catch.
                    try { tx.Rollback(); } catch { }
                    throw;
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("No se aplicó el conteo: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The count is reloaded as "Aplicado" only after the commit, so the form shows its
            // stored state.
            CargarConteoHistorico(idConteo, "Aplicado");
            XtraMessageBox.Show(
                $"Conteo {lblFolio.Text} aplicado: {entradas.Count} artículo(s) con entrada y {salidas.Count} con salida.",
                "Aplicar ajustes", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
