using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using DevExpress.XtraEditors;
using IxriZo.Consultas;
using IxriZo.Inventario;
using IxriZo.Proveedores;

namespace IxriZo.Articulos
{
    /// <summary>
    /// Ficha del artículo. Alta o edición se distinguen por _idArticuloEdicionActivo (null = alta).
    /// </summary>
    public partial class AltaRapidaArticuloFrm : DevExpress.XtraEditors.XtraForm
    {
        private void GuardarArticulo(bool cerrarAlTerminar)
        {
            // Cleared first so every early return below leaves the form reporting "not saved"; it
            // turns true only after the commit and the follow-up steps.
            _guardadoOk = false;

            // Consultar es una VISTA, no una captura: Aceptar no guarda nada.
            if (_modo == ModoCapturaConsulta.Consultar)
            {
                DialogResult = DialogResult.Cancel;
                Close();
                return;
            }

            // Se leen ANTES de RevisarCaptura, que normaliza los campos de la captura.
            bool precioCambio = HayCambiosEnPrecios()
                || HayCambiosEn(txtPrecioBase, _chkPrecioConImpuesto);
            // Price and cost changes decide which permissions are demanded further down, so they
            // must be read before RevisarCaptura rewrites the fields.
            bool costoCambio = HayCambiosEnCosto();

            // RevisarCaptura shows its own message when it fails; nothing has been opened or
            // written yet.
            if (!RevisarCaptura()) return;

            // A cost that fails to parse stays at 0, and a zero cost skips the per-warehouse
            // manual cost update after the commit.
            decimal.TryParse(txtCosto.Text, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out decimal costoUnitario);
            // An empty price editor counts as 0 rather than throwing.
            decimal precioBase = txtPrecioBase.EditValue == null || txtPrecioBase.EditValue == DBNull.Value ? 0m : Convert.ToDecimal(txtPrecioBase.EditValue);

            // Stocks de INVENTARIO sí son para este almacén
            decimal.TryParse(txtStockMinimo.Text, out decimal stockMin);
            // Negative or unparseable limits are stored as 0, never as a negative.
            if (stockMin < 0) stockMin = 0;
            decimal.TryParse(txtStockMaximo.Text, out decimal stockMax);
            if (stockMax < 0) stockMax = 0;

            // Relación compra→venta (PCAJA): cuántas unidades de venta trae UNA unidad de compra.
            // Vacía o <= 0 se toma como 1 (no convierte).
            decimal.TryParse(txtRelacionCompraVenta.Text, out decimal relacionCompraVenta);
            // Example: a box of 12 sold by the piece is 12; a blank field means 1, so no
            // conversion is applied.
            if (relacionCompraVenta <= 0) relacionCompraVenta = 1m;

            // Exento (PIVA = 1) vs gravado (PIVA = 0)
            var iva = chkExento.Checked ? 0m : Convert.ToDecimal(txtIVA.Value);

            // Convención de captura del precio de venta: si la ficha lo teclea con impuestos, se guarda
            // el precio sin IVA ni IEPS aplicando el factor de extracción.
            var convencion = ConvencionDeLaFicha();
            // Reset on every save so a factor left over from an earlier save never reaches a price
            // typed without taxes.
            _factorExtraccionPrecio = 1m;
            if (convencion.AlGuardar == Core.Articulos.ConversionPrecioVenta.QuitarImpuestos)
            {
                // An exempt item counts as 0 % VAT here too, matching the value stored as iva.
                var tasaIva = chkExento.Checked ? 0m : Convert.ToDecimal(txtIVA.Value);
                // A blank or non-numeric IEPS is read as 0 %, so only VAT is stripped.
                var tasaIeps = _txtIeps?.EditValue != null
                    && decimal.TryParse(_txtIeps.EditValue.ToString(), out var ieps) ? ieps : 0m;
                // El IEPS viene del campo de la ficha.
                _factorExtraccionPrecio = CalculosPrecio.FactorExtraccion(tasaIva, tasaIeps);
                // Kept to four decimals so the stored pre-tax price does not carry long fractions
                // from the division.
                precioBase = Math.Round(precioBase * _factorExtraccionPrecio, 4);
            }

            // Un artículo que ya manejaba tallas solo puede dejar de hacerlo si el servicio lo permite.
            if (_tallasDisponibles && _manejaTallasAlCargar && _idArticuloEdicionActivo.HasValue)
            {
                // Only the on-to-off change is checked; turning sizes on is never blocked here.
                if (_chkManejaTallas?.Checked == false
                    && !ArticulosTallaService.PuedeDesactivarTallas(_idArticuloEdicionActivo.Value, out string motivoTallas))
                {
                    XtraMessageBox.Show(motivoTallas, "Validación",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // The user is sent to the sizes tab so the reason shown matches what is on
                    // screen.
                    if (_tabTallas != null) tabControl.SelectedTabPage = _tabTallas;
                    return;
                }
            }

            int almacenCaptura;
            {
                var sel = lueAlmacenInv.EditValue;
                // A warehouse picked in the editor wins; otherwise the program's warehouse is
                // used, and 0 means none, which skips the cost step after the commit.
                almacenCaptura = sel is int s && s > 0 ? s : Program.IdAlmacen ?? 0;
            }

            // Everything from here on is either rejected before the transaction or rolled back as
            // a whole.
            try
            {
                // La Clave no puede repetirse
                if (SkuDuplicado(txtSKU.Text.Trim(), _idArticuloEdicionActivo))
                {
                    // The item being edited is passed so that it does not count as its own
                    // duplicate.
                    XtraMessageBox.Show("Ya existe un artículo con la misma Clave.", "Validación",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    IrACampo(txtSKU);
                    return;
                }
                // La Clave y la Clave de barras no pueden ser el codigo equivalente de OTRO articulo
                foreach (var codigoCaptura in new[] { txtSKU.Text.Trim(), txtCodigoBarras.Text.Trim() })
                {
                    // An empty barcode is skipped, so items without one never clash with each
                    // other.
                    if (string.IsNullOrWhiteSpace(codigoCaptura)) continue;
                    // Item2 and Item3 of the result are shown as the owning item's code and name.
                    var duenio = EquivalentesService.CodigoEquivalenteDeOtro(codigoCaptura, _idArticuloEdicionActivo);
                    if (duenio.HasValue)
                    {
                        XtraMessageBox.Show(
                            $"El código '{codigoCaptura}' ya está registrado como código equivalente del artículo:\n\n" +
                            $"    {duenio.Value.Item2} - {duenio.Value.Item3}\n\n" +
                            "Use otro código o edite ese artículo.",
                            "Código equivalente existente", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        // The focus goes to the Clave field even when the clash came from the
                        // barcode.
                        IrACampo(txtSKU);
                        return;
                    }
                }

                // El grid de códigos equivalentes se vuelca a su texto antes de guardar.
                SincronizarTextoEquivalentesDesdeGrid();

                // Campos de la ficha marcados "mostrar en captura" (PSYSLABELS): cada uno debe traer valor.
                if (!ValidarCamposAdicionales(out var valoresAdicionales)) return;

                // Catálogos SAT extendidos: se validan antes de abrir la transacción para no dejar nada a medias.
                if (!ValidarCatalogosExtendidos(out var catalogosExtendidos)) return;

                // Códigos de proveedor: quitar alguno se confirma antes de abrir la transacción.
                if (!ConfirmarQuitarCodigosProveedor()) return;

                // Permisos que exige el guardado según lo que cambió en la ficha.
                var exigencias = Core.Security.PermisoFichaArticulo.Requeridos(
                    !_idArticuloEdicionActivo.HasValue,
                    precioCambio,
                    costoCambio,
                    !chkEsCompuesto.Checked);
                // The first permission that is refused stops the save, and nothing has been
                // written yet.
                foreach (var ex in exigencias)
                    if (!Security.RoleGuard.RequirePermission(this, ex.Permiso,
                            $"{ex.Accion} «{txtNombre.Text.Trim()}»")) return;

                // One connection and one transaction cover every write below, so a failure in any
                // step undoes the whole item.
                using var conn = Helpers.SqlConnectionFactory.OpenNew("GuardarArticulo");
                using var tx = conn.BeginTransaction();
                bool confirmado = false;
                try
                {
                    // Insert and update branches both call GuardarLimitesExistenciaAlmacen, so
                    // stock limits follow the insert/update step in either case.
                    int idArticulo;
                    bool esAlta = !_idArticuloEdicionActivo.HasValue;
                    if (_idArticuloEdicionActivo.HasValue)
                    {
                        idArticulo = _idArticuloEdicionActivo.Value;
                        ActualizarArticulo(tx, idArticulo, txtSKU.Text.Trim(), txtNombre.Text.Trim(),
                            memoDescripcion.Text.Trim(), costoUnitario, precioBase, iva, relacionCompraVenta);
                        GuardarLimitesExistenciaAlmacen(tx, idArticulo, almacenCaptura, stockMin, stockMax);
                    }
                    else
                    {
                        idArticulo = InsertarArticulo(tx, txtSKU.Text.Trim(), txtNombre.Text.Trim(),
                            memoDescripcion.Text.Trim(), costoUnitario, precioBase, iva, relacionCompraVenta);
                        // The limits are stored only for the capture warehouse; other warehouses
                        // keep theirs.
                        GuardarLimitesExistenciaAlmacen(tx, idArticulo, almacenCaptura, stockMin, stockMax);
                        // Alta solo: si estaba prendido el modo "maneja tallas" el saldo no se registra aquí.
                        if (!_tallasDisponibles || !(_chkManejaTallas?.Checked ?? false))
                            RegistrarSaldoInicialSiAplica(tx, idArticulo, almacenCaptura);
                    }
                    // These run after the insert or update because they need idArticulo, which the
                    // insert creates.
                    GuardarTallas(tx, idArticulo);
                    GuardarEquivalentes(tx, idArticulo);
                    GuardarComponentesCompuestos(tx, idArticulo);
                    // The returned catalog is only applied to the form after the commit, so a
                    // rollback leaves the loaded suppliers as they were.
                    var catalogoProveedorRegenerado = GuardarArticulosProveedor(tx, idArticulo);
                    GuardarPreciosUnificados(tx, idArticulo);
                    // En edición, las demás listas se convierten si cambió la casilla.
                    if (!esAlta) ConvertirOtrasListasSiCambioLaCasilla(tx, idArticulo);
                    // Artículo controlado COFEPRIS.
                    GuardarControlado(tx, idArticulo);
                    // Catálogos extendidos EN LA MISMA TRANSACCIÓN: si falla uno falla todo.
                    GuardarCatalogosExtendidos(tx, idArticulo, catalogosExtendidos);
                    // Imágenes del producto (varias, una principal) en la misma transacción: cada slot
                    // modificado se guarda, o se elimina si quedó vacío.
                    if (_imagenesModificadas)
                    {
                        // Five image slots; slot numbers sent to the service start at 1, so slot i
                        // is stored as i + 1.
                        for (int i = 0; i < IMG_SLOTS; i++)
                        {
                            if (!_slotModificado[i]) continue;
                            var bin = _slotBytes[i];
                            // A slot that is modified but left empty means the image was removed,
                            // so the slot is deleted.
                            if (bin != null && bin.Length > 0)
                                ArticulosImagenesService.Guardar(idArticulo, i + 1, bin, tx);
                            else
                                ArticulosImagenesService.EliminarSlot(idArticulo, i + 1, tx);
                            // The flag is cleared per slot so a later "save and keep editing" does
                            // not write the image again.
                            _slotModificado[i] = false;
                        }
                        // La principal se marca solo si queda alguna imagen.
                        if (_slotBytes.Any(b => b != null && b.Length > 0))
                            ArticulosImagenesService.MarcarPrincipal(idArticulo, _slotPrincipal + 1, tx);
                        _imagenesModificadas = false;
                    }
                    // Un valor por campo de la ficha (PSYSLABELS).
                    GuardarCamposAdicionales(tx, idArticulo, valoresAdicionales);
                    // Only after the commit are the form state and caches updated; a rollback
                    // leaves them untouched.
                    tx.Commit();
                    confirmado = true;
                    ArticuloId = idArticulo;
                    // El catalogo de proveedor del articulo precargado se renueva con lo que el guardado acaba de grabar.
                    if (catalogoProveedorRegenerado != null)
                    {
                        // The dictionary is cleared and refilled instead of replaced, so anything
                        // holding a reference to it sees the new data.
                        _proveedoresCargados.Clear();
                        foreach (var kv in catalogoProveedorRegenerado) _proveedoresCargados[kv.Key] = kv.Value;
                    }
                    // La huella del precio se toma con la convención YA resuelta.
                    _precioGuardadoConImpuesto = ConvencionDeLaFicha().BanderaAGuardar;
                    // Cached data for the item is dropped so the next read gets the values just
                    // saved.
                    ArticuloCache.Invalidar(idArticulo);
                    UnidadesArticulo.Invalidar(idArticulo);
                    // The message only appears after the commit, because the save still succeeds
                    // without those margins.
                    if (_margenesSinGuardar > 0)
                    {
                        XtraMessageBox.Show(this,
                            $"{_margenesSinGuardar} nivel(es) de precio: Su margen pasa de lo que el sistema puede guardar (99,999.99 % sobre costo, 99.90 % sobre venta): el precio se guarda SIN margen de alta. Casi siempre es un costo mal capturado; revíselo." +
                            "\n\nAl reabrir la ficha, el porcentaje se calcula del precio.",
                            "Margen sin guardar", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    // Saldo inicial COFEPRIS para artículos con receta y clasificación.
                    if (chkRequiereReceta.Checked && lkpClasificacion.EditValue is int)
                    {
                        // Runs after the commit and outside the transaction; a failure here is
                        // only logged and does not undo the item.
                        try
                        {
                            Farmacia.LibroControlCofepris.RegistrarAjusteSaldoInicial(
                                idArticulo, Program.UsuarioActual?.Usuario ?? string.Empty);
                        }
                        catch (Exception exCof)
                        {
                            Helpers.AppLogger.Debug($"[AltaRapida] saldo inicial COFEPRIS: {exCof.Message}");
                        }
                    }
                    // Costo del almacén de captura.
                    if (almacenCaptura > 0)
                    {
                        // Cost steps run outside the transaction; any failure is ignored and the
                        // save still counts as done.
                        try
                        {
                            if (chkEsCompuesto.Checked)
                            {
                                // Costo derivado de los componentes.
                                if (Core.Inventario.CostoCompuesto.SeDerivaDeLaReceta(EsProductoTerminadoEnFicha))
                                    IxriZo.Inventario.CostosService.RecalcularCostoCompuesto(idArticulo, almacenCaptura);
                                // For a composite item the stored cost is read back so the form
                                // shows what was actually saved.
                                _costoGuardadoCompuesto = LeerCostoGuardadoCompuesto(idArticulo, almacenCaptura);
                            }
                            else if (costoUnitario > 0)
                            {
                                IxriZo.Inventario.CostosService.ActualizarCostoManualAlmacen(
                                    idArticulo, almacenCaptura, costoUnitario);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // Set only after every post-commit step so callers know the item is committed.
                    _guardadoOk = true;
                    _skuGuardado = txtSKU.Text.Trim();

                    // «Guardar y seguir editando» keeps the form open, so the form state must now
                    // describe the saved item.
                    if (!cerrarAlTerminar)
                    {
                        // «Guardar y seguir editando»: el alta NO sigue siendo alta. Si se dejara en null,
                        // volver a Guardar insertaba el mismo SKU otra vez.
                        _idArticuloEdicionActivo = idArticulo;
                        // The saved size setting becomes the baseline, so the next save checks the
                        // right direction of change.
                        _manejaTallasAlCargar = _chkManejaTallas?.Checked ?? false;
                        if (chkManejaInventario.Checked) CargarInventarioPorAlmacen();
                        AjustarSaldoInicialAlRegistro();
                        if (esAlta) _totalArticulos = ContarArticulos();
                        // Se retoma la huella con lo YA guardado: si no, el cerrar/seguir que venga lo vería como cambio
                        TomarHuellaCaptura();
                        _barra?.Refrescar();
                        // La vista se queda abierta.
                        return;
                    }
                    // On a normal save the dialog closes with OK.
                    DialogResult = DialogResult.OK;
                    Close();
                }
                catch (Exception exPost)
                {
                    // A failure before the commit rolls back the transaction and the exception is
                    // rethrown to the handlers below; after the commit the item stays saved.
                    if (confirmado)
                    {
                        Diagnostico.ErroresUi.Mostrar(this, "AltaRapidaArticuloFrm.GuardarArticulo",
                            "El artículo SÍ se guardó, pero falló un paso posterior al guardado.",
                            exPost, $"Clave «{txtSKU.Text.Trim()}», id {ArticuloId}");
                        return;
                    }
                    tx.Rollback();
                    throw;
                }
            }
            // Rechazo del Dataset: es una decisión, no una falla — no va al diagnóstico.
            catch (CatalogoExtendidoCambioException rechazo)
            {
                // A catalog rejection is shown to the user but does not go to diagnostics.
                MostrarRechazoDeCatalogosExtendidos(rechazo.Message);
            }
            catch (Exception ex)
            {
                // The message tells the user nothing was saved, which holds because the
                // transaction was rolled back.
                Diagnostico.ErroresUi.Mostrar(this, "AltaRapidaArticuloFrm.GuardarArticulo",
                    "No se pudo guardar el artículo. No quedó nada a medias: la captura sigue en pantalla.",
                    ex, $"Clave «{txtSKU.Text.Trim()}», id {_idArticuloEdicionActivo?.ToString() ?? "(alta)"}");
            }
        }
        // ----------------------------------------------------------------------
        //  CAMPO IEPS (capturable en la ficha de artículo)
        // ----------------------------------------------------------------------
        private void InicializarCampoIeps()
        {
            // Guarded so that calling it again does not add duplicate controls.
            if (_txtIeps != null) return;
            _lblIeps = new DevExpress.XtraEditors.LabelControl
            {
                Text = "IEPS (%)",
                Location = new System.Drawing.Point(20, 208),
                AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None,
                Size = new System.Drawing.Size(120, 22)
            };
            _txtIeps = new DevExpress.XtraEditors.SpinEdit
            {
                Location = new System.Drawing.Point(150, 204),
                Size = new System.Drawing.Size(300, 28),
                EditValue = 0m
            };
            _txtIeps.Properties.MinValue = 0m;
            // The IEPS rate is limited to 0–100 %, the same range the price factor is built from.
            _txtIeps.Properties.MaxValue = 100m;
            _txtIeps.Properties.IsFloatValue = true;
            _txtIeps.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            _txtIeps.Properties.DisplayFormat.FormatString = "n2";
            _txtIeps.ToolTip = "Tasa de IEPS aplicable a este artículo (0 si no aplica).";

            // chkPrecioConImpuesto: El precio de venta ya incluye impuestos
            _chkPrecioConImpuesto = new DevExpress.XtraEditors.CheckEdit
            {
                Name = "chkPrecioConImpuesto",
                Location = new System.Drawing.Point(150, 294),
                Size = new System.Drawing.Size(340, CFG_SANGRIA),
                Text = "El precio de venta ya incluye impuestos"
            };
            // Example in the tooltip: $50 with 16 % VAT is charged $58 when the box is off, and
            // $50 when it is on.
            _chkPrecioConImpuesto.ToolTip =
                "Apagada: el precio de venta se teclea SIN impuestos y la caja les suma el IVA y el IEPS " +
                "($50 con IVA del 16 % se cobra $58)." + Environment.NewLine +
                "Prendida: el precio ya los trae y la caja cobra ese número ($50 se cobra $50)." + Environment.NewLine +
                "Las demás listas de precios del artículo conservan lo que cobran al cambiarla.";
            _chkPrecioConImpuesto.CheckedChanged += ChkPrecioConImpuesto_CheckedChanged;

            // Se agregan al mismo contenedor que txtIVA (tab Precios)
            var precObj = txtIVA?.Parent;
            // If txtIVA has no container, the controls are created but never shown.
            if (precObj != null)
            {
                precObj.Controls.Add(_lblIeps);
                precObj.Controls.Add(_txtIeps);
                precObj.Controls.Add(_chkPrecioConImpuesto);
            }
        }

        // ----------------------------------------------------------------------
        //  CASILLA «PRECIO SIEMPRE LIBRE» (PSYSLABELS PCAJPREC) + PRECIO MÍNIMO
        //  Van juntos: el precio mínimo solo se captura cuando el precio es siempre libre.
        // ----------------------------------------------------------------------
        private void InicializarChkPrecioSiempreLibre()
        {
            // Guarded so that calling it again does not add duplicate controls.
            if (_chkPrecioSiempreLibre != null) return;
            _chkPrecioSiempreLibre = new DevExpress.XtraEditors.CheckEdit
            {
                Location = new System.Drawing.Point(350, 204),
                Size = new System.Drawing.Size(320, CFG_SANGRIA)
            };
            _chkPrecioSiempreLibre.Properties.AutoWidth = false;
            _chkPrecioSiempreLibre.Properties.Caption = "Precio siempre libre";
            _chkPrecioSiempreLibre.ToolTip = "Si se marca, en el punto de venta SIEMPRE se puede editar el precio de este artículo, aunque la configuración global de 'vender a precio libre' esté apagada.";
            // Se cuelga al contenedor de la pestaña, igual que las demás casillas de Configuración.
            tabConfiguracion.Controls.Add(_chkPrecioSiempreLibre);

            _chkManejaPrecioMinimo = new DevExpress.XtraEditors.CheckEdit
            {
                Location = new System.Drawing.Point(350, 232),
                Size = new System.Drawing.Size(300, CFG_SANGRIA)
            };
            _chkManejaPrecioMinimo.Properties.AutoWidth = false;
            _chkManejaPrecioMinimo.Properties.Caption = "Maneja precio mínimo";
            _chkManejaPrecioMinimo.ToolTip = "Define un PISO para este artículo. No impide vender por debajo: pide autorización de un supervisor, y esa autorización queda registrada.";

            _lblPrecioMinimo = new DevExpress.XtraEditors.LabelControl
            {
                Text = "Precio mínimo:",
                Location = new System.Drawing.Point(372, 264),
                AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None,
                Width = 90
            };

            _txtPrecioMinimo = new DevExpress.XtraEditors.SpinEdit
            {
                Location = new System.Drawing.Point(470, 261),
                Size = new System.Drawing.Size(110, CFG_SANGRIA)
            };
            _txtPrecioMinimo.Properties.Mask.EditMask = "n2";
            _txtPrecioMinimo.Properties.MinValue = 0m;
            // The minimum price is limited to 0–9,999,999.99.
            _txtPrecioMinimo.Properties.MaxValue = 9999999.99m;
            _txtPrecioMinimo.ToolTip = "Precio NETO mínimo, es decir CON impuestos: el mismo número que el cajero teclea y ve en el punto de venta.";

            // Both check boxes drive the same refresh, so the minimum price field is only enabled
            // when both are on.
            _chkPrecioSiempreLibre.CheckedChanged += (_, __) => RefrescarHabilitadoPrecioMinimo();
            _chkManejaPrecioMinimo.CheckedChanged += (_, __) => RefrescarHabilitadoPrecioMinimo();
            tabConfiguracion.Controls.Add(_chkManejaPrecioMinimo);
            tabConfiguracion.Controls.Add(_lblPrecioMinimo);
            tabConfiguracion.Controls.Add(_txtPrecioMinimo);

            // Called once at the end so the starting state follows the defaults; with both boxes
            // off, the minimum field is disabled and set to 0.
            RefrescarHabilitadoPrecioMinimo();
        }

        /// <summary>
        /// El valor a guardar como precio mínimo: DBNull si el artículo no maneja
        /// precio mínimo o el capturado no es mayor que cero.
        /// </summary>
        private object ObtenerPrecioMinimoCapturado()
        {
            // A minimum price is saved only when the price is always open, the box is on and the
            // field exists; otherwise DBNull is stored.
            if (!(_chkPrecioSiempreLibre?.Checked ?? false) || !(_chkManejaPrecioMinimo?.Checked ?? false) || _txtPrecioMinimo == null)
                return DBNull.Value;
            decimal pm = Convert.ToDecimal(_txtPrecioMinimo.EditValue ?? 0m);
            // Zero or negative is stored as DBNull, so 0 can never act as a floor.
            return pm > 0m ? (object)pm : DBNull.Value;
        }

        private void RefrescarHabilitadoPrecioMinimo()
        {
            if (_chkManejaPrecioMinimo == null || _txtPrecioMinimo == null || _lblPrecioMinimo == null) return;
            bool siempreLibre = _chkPrecioSiempreLibre?.Checked ?? false;
            _chkManejaPrecioMinimo.Enabled = siempreLibre;
            // Turning off "always open price" also turns off the minimum, so a floor never stays
            // active on its own.
            if (!siempreLibre) _chkManejaPrecioMinimo.Checked = false;
            bool permitido = siempreLibre && _chkManejaPrecioMinimo.Checked;
            _txtPrecioMinimo.Enabled = permitido;
            _lblPrecioMinimo.Enabled = permitido;
            // A disabled minimum is reset to 0, so ObtenerPrecioMinimoCapturado returns DBNull for
            // it.
            if (!permitido) _txtPrecioMinimo.EditValue = 0m;
        }

        private void InicializarChkEstadoComercial()
        {
            // Guarded so that calling it again does not add duplicate controls.
            if (_chkDescontinuado != null) return;

            _chkDescontinuado = new DevExpress.XtraEditors.CheckEdit
            {
                Location = new System.Drawing.Point(350, 300),
                Size = new System.Drawing.Size(320, CFG_SANGRIA)
            };
            _chkDescontinuado.Properties.AutoWidth = false;
            _chkDescontinuado.Properties.Caption = "Descontinuado (se vende, no se compra)";
            _chkDescontinuado.ToolTip = "Si se marca, el artículo se PUEDE VENDER (para agotar existencia) pero NO aparece en compras / órdenes de compra.";

            _chkEnBaja = new DevExpress.XtraEditors.CheckEdit
            {
                // Junto a la descontinuación.
                Location = new System.Drawing.Point(350, 328),
                Size = new System.Drawing.Size(320, CFG_SANGRIA)
            };
            _chkEnBaja.Properties.AutoWidth = false;
            _chkEnBaja.Properties.Caption = "Artículo en baja (oculto en venta y compra)";
            _chkEnBaja.ToolTip = "Si se marca, el artículo NO se muestra ni para venta ni para compra ni en movimientos; solo aparece en reportes históricos. No borra el artículo ni su historial.";

            // Las dos casillas son EXCLUYENTES: marcar una apaga la otra.
            _chkDescontinuado.CheckedChanged += (_, __) =>
            {
                // Only the newly checked box clears the other; unchecking leaves both off, so at
                // most one can ever be on.
                if (_chkDescontinuado.Checked && _chkEnBaja != null) _chkEnBaja.Checked = false;
            };
            _chkEnBaja.CheckedChanged += (_, __) =>
            {
                if (_chkEnBaja.Checked && _chkDescontinuado != null) _chkDescontinuado.Checked = false;
            };

            _chkNoPermiteDescuento = new DevExpress.XtraEditors.CheckEdit
            {
                Location = new System.Drawing.Point(350, 356),
                Size = new System.Drawing.Size(320, CFG_SANGRIA)
            };
            _chkNoPermiteDescuento.Properties.AutoWidth = false;
            _chkNoPermiteDescuento.Properties.Caption = "No permite descuento";
            _chkNoPermiteDescuento.ToolTip = "Si se marca, a este artículo NO se le aplica descuento en el punto de venta: ni el descuento GENERAL del ticket ni un descuento de línea capturado a mano.";

            // Publicación del artículo en el canal en línea.
            _chkVendeEnLinea = new DevExpress.XtraEditors.CheckEdit
            {
                Location = new System.Drawing.Point(350, 384),
                Size = new System.Drawing.Size(320, CFG_SANGRIA)
            };
            _chkVendeEnLinea.Properties.AutoWidth = false;
            _chkVendeEnLinea.Properties.Caption = "Vende en línea";
            _chkVendeEnLinea.ToolTip = "Si se marca, este artículo se publica en el canal EN LÍNEA (Portal Web) y su descripción y precio quedan visibles ahí. Los artículos nacen SIN marcar.";

            // Exclusión de puntos de lealtad por artículo.
            _chkNoDaPuntos = new DevExpress.XtraEditors.CheckEdit
            {
                Location = new System.Drawing.Point(350, 412),
                Size = new System.Drawing.Size(320, CFG_SANGRIA)
            };
            _chkNoDaPuntos.Properties.AutoWidth = false;
            _chkNoDaPuntos.Properties.Caption = "No da puntos de lealtad";
            _chkNoDaPuntos.ToolTip = "Si se marca, este artículo NO acumula puntos de lealtad al venderse, aunque el programa esté encendido. Para dar MÁS o MENOS puntos que la tarifa general use el factor de abajo.";

            _lblFactorPuntos = new DevExpress.XtraEditors.LabelControl
            {
                Text = "Factor de puntos:",
                Location = new System.Drawing.Point(350, 443),
                AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None,
                Size = new System.Drawing.Size(110, 20)
            };

            _spnFactorPuntos = new DevExpress.XtraEditors.SpinEdit
            {
                // Junto a la etiqueta.
                Location = new System.Drawing.Point(462, CFG_ANCHO_COL),
                Size = new System.Drawing.Size(90, CFG_SANGRIA)
            };
            _spnFactorPuntos.Properties.IsFloatValue = true;
            _spnFactorPuntos.Properties.MinValue = 0m;
            _spnFactorPuntos.Properties.MaxValue = 100m;
            _spnFactorPuntos.Properties.Increment = 0.5m;
            _spnFactorPuntos.Properties.EditMask = "n2";
            // An empty factor stands for 1, the general rate; the NullText shows this.
            _spnFactorPuntos.Properties.NullText = "1 (tarifa general)";
            _spnFactorPuntos.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
            // To give no points, use the check box, not a factor of 0.
            _spnFactorPuntos.ToolTip = "Multiplica la tarifa general de puntos para ESTE artículo: 2 = el doble, 0.5 = la mitad. Vacío = 1 (la tarifa general tal cual). Para que NO dé puntos use la casilla, no un cero.";

            // PUNTOS FIJOS por unidad: una base de puntos distinta del factor, que no se combina con él.
            _lblPuntosPorUnidad = new DevExpress.XtraEditors.LabelControl
            {
                Text = "Puntos por unidad:",
                Location = new System.Drawing.Point(570, 443),
                AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None,
                Size = new System.Drawing.Size(115, 20)
            };

            _spnPuntosPorUnidad = new DevExpress.XtraEditors.SpinEdit
            {
                Location = new System.Drawing.Point(687, CFG_ANCHO_COL),
                Size = new System.Drawing.Size(90, CFG_SANGRIA)
            };
            _spnPuntosPorUnidad.Properties.IsFloatValue = true;
            _spnPuntosPorUnidad.Properties.MinValue = 0m;
            _spnPuntosPorUnidad.Properties.MaxValue = 9999m;
            _spnPuntosPorUnidad.Properties.Increment = 1m;
            _spnPuntosPorUnidad.Properties.EditMask = "n2";
            // An empty value means the item earns points by amount spent, not a fixed count per
            // unit.
            _spnPuntosPorUnidad.Properties.NullText = "por pesos";
            _spnPuntosPorUnidad.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
            _spnPuntosPorUnidad.ToolTip =
                "Puntos FIJOS por cada unidad vendida de este artículo: «cada botella deja 5 puntos»." +
                Environment.NewLine + Environment.NewLine +
                "Es una BASE distinta de la de pesos, no un factor más. Con la tarifa general la misma " +
                "botella deja puntos distintos según su precio, y habría que recalcular el factor cada " +
                "vez que sube — un número que se desincroniza solo." +
                Environment.NewLine + Environment.NewLine +
                "Vacío = este artículo va por la base de PESOS, como siempre. Capturado, el renglón NO " +
                "entra a la base de pesos: contarlo en las dos lo premiaría dos veces." +
                Environment.NewLine + Environment.NewLine +
                "El factor de puntos NO se le aplica: son dos bases y no se combinan.";

            tabConfiguracion.Controls.Add(_chkDescontinuado);
            tabConfiguracion.Controls.Add(_chkEnBaja);
            tabConfiguracion.Controls.Add(_chkNoPermiteDescuento);
            tabConfiguracion.Controls.Add(_chkVendeEnLinea);
            tabConfiguracion.Controls.Add(_chkNoDaPuntos);
            tabConfiguracion.Controls.Add(_lblFactorPuntos);
            tabConfiguracion.Controls.Add(_lblPuntosPorUnidad);
            tabConfiguracion.Controls.Add(_spnPuntosPorUnidad);
            tabConfiguracion.Controls.Add(_spnFactorPuntos);
            // Con scroll, todas las casillas de la pestaña quedan alcanzables.
            tabConfiguracion.AutoScroll = true;
        }

        // Campo TIPO: clasificación libre de hasta 30 caracteres.
        private void InicializarCampoTipo()
        {
            // Guarded so that calling it again does not add duplicate controls.
            if (_txtTipo != null) return;
            var lblTipo = new DevExpress.XtraEditors.LabelControl
            {
                Text = "Tipo",
                Location = new System.Drawing.Point(520, 338),
                AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None,
                Size = new System.Drawing.Size(60, 22)
            };
            _txtTipo = new DevExpress.XtraEditors.TextEdit
            {
                Location = new System.Drawing.Point(580, 334),
                Size = new System.Drawing.Size(320, 28)
            };
            // Limited to 30 characters, matching the label and tooltip.
            _txtTipo.Properties.MaxLength = 30;
            _txtTipo.ToolTip = "Clasificación libre del artículo (hasta 30 caracteres).";
            var contTipo = txtSKU?.Parent;
            if (contTipo != null)
            {
                contTipo.Controls.Add(lblTipo);
                contTipo.Controls.Add(_txtTipo);
                // Brought to the front so other controls in the same container do not cover them.
                lblTipo.BringToFront();
                _txtTipo.BringToFront();
            }
            _lblTipo = lblTipo;
        }
    }
}
