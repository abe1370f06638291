/*
 * Gathers the system configuration form's values and checks them for saving, and handles the
 * store's time zone and the database clock. Capturar, CapturarSinFiltro, CapturarSecreto,
 * CapturarGlobal, TrasGuardar and AlGuardar queue work into lists that exist only while
 * GuardarConfiguracion runs. The Pares* methods turn control values into key/value lists. Values
 * recorded by RecordarCargado at load let unchanged moved keys be skipped. CargarZonaHoraria sets
 * the baselines (_zonaAlCargar, _minutosServidorSql) that the zone warnings compare against, and
 * small static helpers parse stored text with fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraLayout;
using DevExpress.XtraLayout.Utils;
using IxriZo.Configuracion;
using IxriZo.Core.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Configuracion
{
    public partial class FrmConfigurarSistema : XtraForm
    {
        /// <summary>
        /// Does not write anything: it queues an EscrituraGlobal with the key, mode and hidden flag
        /// into _globalesGuardado, and a null value becomes an empty string.
        /// </summary>
        private void CapturarGlobal(string clave, string valor, ConfigAlcanceService.ModoGlobal modo,
            bool oculta = false)
        {
            // A null list means no save is collecting writes, so the call throws instead of
            // silently losing the value.
            if (_globalesGuardado == null)
            {
                throw new InvalidOperationException("CapturarGlobal solo se usa dentro de GuardarConfiguracion.");
            }
            _globalesGuardado.Add(new ConfigAlcanceService.EscrituraGlobal(clave, valor ?? string.Empty, modo, oculta));
        }
        /// <summary>
        /// Returns true without asking the core when the spin still holds the value loaded into
        /// _emidaInvoiceBaseline. Otherwise FolioEmida.AjusteManual judges the change, and an empty
        /// Motivo means it is accepted. On rejection it shows the reason, moves focus to the spin
        /// and returns false so the caller can stop the save.
        /// </summary>
        private bool ValidarFolioEmida()
        {
            // The cast drops any fraction of the spin's decimal value, so 105.7 is compared as
            // 105.
            int papel = (int)_spnEmidaInvoice.Value;
            if (papel == _emidaInvoiceBaseline)
            {
                return true;
            }

            Core.Recargas.AjusteFolioEmida ajuste = Core.Recargas.FolioEmida.AjusteManual(papel, _emidaInvoiceBaseline);
            if (ajuste.Motivo.Length == 0)
            {
                return true;
            }

            XtraMessageBox.Show(this, ajuste.Motivo, "Siguiente folio de recargas",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _spnEmidaInvoice.Focus();
            return false;
        }
        /// <summary>
        /// Checks the recargas timeout and then the service timeout against the lookup window and
        /// retry settings. The first one that does not fit shows its reason, takes focus and
        /// returns false, and later entries are not checked.
        /// </summary>
        private bool ValidarTiemposEmida()
        {
            // When the lookup spins were not created, the fallbacks are 10 for the interval and 4
            // for the attempts.
            int lookupIntervalo = _spnEmidaLookupIntervalo != null ? (int)_spnEmidaLookupIntervalo.Value : 10;
            int lookupIntentos = _spnEmidaLookupIntentos != null ? (int)_spnEmidaLookupIntentos.Value : 4;
            int retry = (int)_spnEmidaRetry.Value;
            int retrasoMs = (int)_spnEmidaRetryDelay.Value;

            (string Negocio, SpinEdit Spin)[] negocios =
            {
                ("las recargas", _spnEmidaTimeout),
                ("los pagos de servicio", _spnEmidaTimeoutServicio),
            };

            // A null spin means that control does not exist on this form, so that entry is skipped
            // instead of failing.
            foreach ((string negocio, SpinEdit? spin) in negocios)
            {
                if (spin == null)
                {
                    continue;
                }
                // CabeEnVentana returns an empty string when the timeout, interval and attempts
                // fit with the retries; any other text is the reason shown to the user.
                string motivo = Core.Recargas.TiemposEmida.CabeEnVentana(
                    new Core.Recargas.TiemposConsulta((int)spin.Value, lookupIntervalo, lookupIntentos),
                    retry, retrasoMs);
                if (motivo.Length == 0)
                {
                    continue;
                }

                XtraMessageBox.Show(this, $"Recargas — {negocio}: {motivo}", "Tiempos del proveedor de recargas",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                spin.Focus();
                return false;
            }

            return true;
        }
        /// <summary>
        /// Queues a labelled action into _trasGuardar without running it, and throws when no save
        /// is collecting.
        /// </summary>
        private void TrasGuardar(string que, Action hacer)
        {
            if (_trasGuardar == null)
            {
                throw new InvalidOperationException("TrasGuardar solo se usa dentro de GuardarConfiguracion.");
            }
            _trasGuardar.Add((que, hacer));
        }
        /// <summary>
        /// Writes the key only when the trimmed new plain text differs from the trimmed,
        /// unprotected stored value. The stored value is protected with SecretProtector before it
        /// is written.
        /// </summary>
        private static void EscribirCadenaSiCambia(string clave, string nuevaEnClaro)
        {
            string crudo = AppConfig.GetGeneral(clave, string.Empty);

            string guardada = string.Empty;
            try
            {
                // A stored value that cannot be unprotected is logged at debug level and treated
                // as empty, so whatever is typed now replaces it.
                guardada = (SecretProtector.Unprotect(crudo) ?? string.Empty).Trim();
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[FrmConfigurarSistema] {clave} ilegible: {ex.Message}");
            }

            string nueva = (nuevaEnClaro ?? string.Empty).Trim();
            bool noCambia = string.Equals(guardada, nueva, StringComparison.Ordinal);

            // Skips the write when the values match, unless both are empty while the raw stored
            // text is not. Example: raw text that cannot be read gives guardada "", and a blank
            // entry gives nueva "", so noCambia is true but crudo is non-blank and the key is
            // cleared.
            if (noCambia && (nueva.Length > 0 || crudo.Trim().Length == 0))
            {
                return;
            }

            // An empty value is stored as a plain empty string, not as a protected empty string.
            AppConfig.SetGeneral(clave, nueva.Length == 0 ? string.Empty : SecretProtector.Protect(nueva));
        }
        /// <summary>
        /// Queues a key/value pair for the save. Keys in ClavesMovidas are skipped when
        /// AlcanceConfiguracion.MismoValor finds them equal to the value RecordarCargado kept at
        /// load.
        /// </summary>
        private void Capturar(string clave, string valor)
        {
            if (_capturaGuardado == null)
            {
                throw new InvalidOperationException("Capturar solo se usa dentro de GuardarConfiguracion.");
            }
            if (ClavesMovidas.Es(clave))
            {
                // A moved key with no value remembered from load is always queued.
                if (_movidaCargada.TryGetValue(clave, out string? cargada)
                    && AlcanceConfiguracion.MismoValor(cargada, valor))
                {
                    return;
                }
            }

            _capturaGuardado.Add(new KeyValuePair<string, string>(clave, valor ?? string.Empty));
        }
        /// <summary>
        /// Same as Capturar but with no comparison against loaded values, so the pair is queued
        /// even if unchanged.
        /// </summary>
        private void CapturarSinFiltro(string clave, string valor)
        {
            if (_capturaGuardado == null)
            {
                throw new InvalidOperationException("CapturarSinFiltro solo se usa dentro de GuardarConfiguracion.");
            }
            _capturaGuardado.Add(new KeyValuePair<string, string>(clave, valor ?? string.Empty));
        }
        /// <summary>
        /// Fills _movidaCargada with the values read at load. A repeated key keeps the last value,
        /// and null is kept as an empty string.
        /// </summary>
        private void RecordarCargado(IEnumerable<KeyValuePair<string, string>> pares)
        {
            foreach (KeyValuePair<string, string> p in pares)
            {
                _movidaCargada[p.Key] = p.Value ?? string.Empty;
            }
        }
        /// <summary>
        /// Builds the four clock keys for one of two modes: a fixed hour offset when
        /// _chkAzureServidor is checked, or a named zone when it is not.
        /// </summary>
        private List<KeyValuePair<string, string>> ParesHora()
        {
            bool activo = _chkAzureServidor.Checked;
            // Offset text that does not parse becomes 0 hours.
            int offset = int.TryParse((_cmbAzureOffset.Text ?? "0").Trim(), out int h) ? h : 0;
            // Example: checked with offset "-6" gives "TRUE", "-6", "-360" and an empty
            // TimeZoneId. Unchecked gives "FALSE", the offset, empty minutes and the zone chosen
            // in the combo.
            return new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("AZURE_SERVIDOR_HABILITADO", activo ? "TRUE" : "FALSE"),
                new KeyValuePair<string, string>("AZURE_OFFSET_HORAS", offset.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("TimeOffsetMinutes", activo ? (offset * 60).ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty),
                new KeyValuePair<string, string>("TimeZoneId", activo ? string.Empty : ZonaCapturada()),
            };
        }
        /// <summary>
        /// Returns false when the Generales tab was not touched. Otherwise it returns true as soon
        /// as any clock pair has no loaded value or differs from it.
        /// </summary>
        private bool CambioLaHora()
        {
            if (!Toca(Pestana.Generales))
            {
                return false;
            }
            foreach (KeyValuePair<string, string> par in ParesHora())
            {
                // TimeZoneId must match on emptiness first and then pass
                // ZonaHorariaTienda.MismaZona; the other keys use MismoValor. An empty zone
                // against a set zone therefore always counts as a change.
                if (!_movidaCargada.TryGetValue(par.Key, out string? cargada)
                    || !(string.Equals(par.Key, "TimeZoneId", StringComparison.OrdinalIgnoreCase)
                        ? cargada.Length == 0 == ((par.Value ?? string.Empty).Length == 0)
                            && ZonaHorariaTienda.MismaZona(cargada, par.Value)
                        : AlcanceConfiguracion.MismoValor(cargada, par.Value)))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Flags become "1"/"0", and the two spins are formatted with "0" in the invariant culture,
        /// which rounds any fraction (30.6 becomes "31").
        /// </summary>
        private List<KeyValuePair<string, string>> ParesSync()
        {
            return new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("SYNC_TIENDA_ACTIVO", _chkSyncActivo.Checked ? "1" : "0"),
                new KeyValuePair<string, string>("SYNC_INTERVALO_SEG", _spnSyncIntervalo.Value.ToString("0", System.Globalization.CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("SYNC_LOTE", _spnSyncLote.Value.ToString("0", System.Globalization.CultureInfo.InvariantCulture)),
            };
        }
        /// <summary>
        /// A blank model box falls back to a fixed default model name. The confidence is converted
        /// to double and written in the invariant culture.
        /// </summary>
        private List<KeyValuePair<string, string>> ParesIA()
        {
            string modelo = _txtIaModelo.Text.Trim();
            if (string.IsNullOrWhiteSpace(modelo)) modelo = "claude-sonnet-5";
            return new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Claude_Modelo", modelo),
                new KeyValuePair<string, string>("IA_Activa", _chkIaActiva.Checked ? "true" : "false"),
                new KeyValuePair<string, string>("IA_ConfianzaMinima", ((double)_spnIaConfianza.Value).ToString(System.Globalization.CultureInfo.InvariantCulture))
            };
        }
        /// <summary>
        /// Six keys are always present, and each optional control that exists adds its own key, so
        /// the set of keys written depends on which controls the form built.
        /// </summary>
        private List<KeyValuePair<string, string>> ParesEmida()
        {
            List<KeyValuePair<string, string>> cartaSinMovidas = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("EmidaEndpoint", _txtEmidaEndpoint.Text.Trim()),
                new KeyValuePair<string, string>("EmidaTimeoutSeconds", ((int)_spnEmidaTimeout.Value).ToString(System.Globalization.CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("EmidaRetryCount", ((int)_spnEmidaRetry.Value).ToString(System.Globalization.CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("EmidaRetryDelayMs", ((int)_spnEmidaRetryDelay.Value).ToString(System.Globalization.CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("EmidaHabilitado", _chkEmidaHabilitado?.Checked ?? false ? "true" : "false"),
                new KeyValuePair<string, string>("EmidaIgnoreSslErrors", _chkEmidaIgnoreSsl?.Checked ?? false ? "true" : "false")
            };

            // lista is the same list object as cartaSinMovidas, so the additions below extend it.
            List<KeyValuePair<string, string>> lista = cartaSinMovidas;

            if (_spnEmidaComisionRecarga != null)
            {
                lista.Add(new KeyValuePair<string, string>("EmidaComisionRecarga",
                    _spnEmidaComisionRecarga.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }
            if (_spnEmidaComisionServicio != null)
            {
                lista.Add(new KeyValuePair<string, string>("EmidaComisionServicio",
                    _spnEmidaComisionServicio.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }
            if (_spnEmidaComisionOtro != null)
            {
                lista.Add(new KeyValuePair<string, string>("EmidaComisionOtro",
                    _spnEmidaComisionOtro.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }
            if (_spnEmidaTimeoutServicio != null)
            {
                lista.Add(new KeyValuePair<string, string>("EmidaTimeoutServicioSeconds",
                    ((int)_spnEmidaTimeoutServicio.Value).ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }
            if (_spnEmidaLookupIntervalo != null)
            {
                lista.Add(new KeyValuePair<string, string>("EmidaLookupIntervalSeconds",
                    ((int)_spnEmidaLookupIntervalo.Value).ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }
            if (_spnEmidaLookupIntentos != null)
            {
                lista.Add(new KeyValuePair<string, string>("EmidaLookupMaxAttempts",
                    ((int)_spnEmidaLookupIntentos.Value).ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }
            if (_txtEmidaSiteId != null)
            {
                lista.Add(new KeyValuePair<string, string>("EmidaSiteId", _txtEmidaSiteId.Text.Trim()));
            }
            if (_txtEmidaMarca != null)
            {
                lista.Add(new KeyValuePair<string, string>("EmidaMarca", _txtEmidaMarca.Text.Trim()));
            }
            if (_txtEmidaChatWidget != null)
            {
                lista.Add(new KeyValuePair<string, string>("EmidaChatWidget", _txtEmidaChatWidget.Text.Trim()));
            }
            if (_cmbEmidaTipoFactura != null)
            {
                // Index 1 maps to "INV" and 2 to "NINV"; index 0, no selection (-1) or any other
                // index maps to an empty string.
                string tipo = _cmbEmidaTipoFactura.SelectedIndex switch
                {
                    1 => "INV",
                    2 => "NINV",
                    _ => string.Empty,
                };
                lista.Add(new KeyValuePair<string, string>("EmidaTipoFacturaDepositos", tipo));
            }
            if (_chkEmidaMostrarSaldo != null)
            {
                lista.Add(new KeyValuePair<string, string>("EmidaMostrarSaldoPOS",
                    _chkEmidaMostrarSaldo.Checked ? "true" : "false"));
            }
            if (_chkEmidaOmiteMensaje != null)
            {
                lista.Add(new KeyValuePair<string, string>("EmidaOmiteMensaje", _chkEmidaOmiteMensaje.Checked ? "true" : "false"));
            }
            return lista;
        }
        /// <summary>
        /// For moved keys, skips the pair when the trimmed plain text equals, by ordinal
        /// comparison, the clear value remembered at load. Otherwise it queues what
        /// AlcanceConfigUi.ValorSecreto returns from the stored value and the new plain text.
        /// </summary>
        private void CapturarSecreto(string clave, string plano)
        {
            if (ClavesMovidas.Es(clave)
                && _secretoCargadoEnClaro.TryGetValue(clave, out string? cargado)
                && string.Equals(cargado.Trim(), (plano ?? string.Empty).Trim(), StringComparison.Ordinal))
            {
                return;
            }
            // The ?. means nothing is added when no save is collecting, and the check below then
            // throws.
            _capturaGuardado?.Add(new KeyValuePair<string, string>(clave, AlcanceConfigUi.ValorSecreto(_configService.Get(clave), plano)));
            if (_capturaGuardado == null)
            {
                throw new InvalidOperationException("CapturarSecreto solo se usa dentro de GuardarConfiguracion.");
            }
        }
        /// <summary>
        /// During a save the refresh is deferred into _alGuardar; outside a save it runs at once.
        /// </summary>
        private void AlGuardar(Action refrescar)
        {
            if (_alGuardar != null)
            {
                _alGuardar.Add(refrescar);
                return;
            }
            refrescar();
        }
        /// <summary>
        /// Shows the warning item only when the per-account key is on and the inactivity seconds
        /// are not above zero. It returns early when the layout item was not created.
        /// </summary>
        private void ActualizarAvisoInactividad()
        {
            if (_itemRestAvisoInactividad == null)
            {
                return;
            }
            // A null EditValue counts as 0, so an empty spin is treated as no inactivity close.
            bool mostrar = _chkRestClavePorCuenta.Checked
                && !(Convert.ToInt32(_spnRestSegInactividad.EditValue ?? 0) > 0);
            _itemRestAvisoInactividad.Visibility = mostrar ? LayoutVisibility.Always : LayoutVisibility.Never;
        }
        /// <summary>
        /// Asks under the same condition as the warning. Yes sets 60 seconds; No sets
        /// _avisoInactividadRechazado so the question is not repeated.
        /// </summary>
        private void ProponerCierrePorInactividad()
        {
            if (_avisoInactividadRechazado || !_chkRestClavePorCuenta.Checked)
            {
                return;
            }
            if (Convert.ToInt32(_spnRestSegInactividad.EditValue ?? 0) > 0)
            {
                return;
            }
            DialogResult r = XtraMessageBox.Show(this,
                "Con la clave del mesero en cada cuenta y la ventana de la comanda sin cierre por inactividad, " +
                "el siguiente en la terminal opera con la clave del anterior.\n\n" +
                "¿Cerrar la ventana de la comanda tras 60 segundos sin actividad? (La cuenta queda viva.)",
                "Restaurante", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r == DialogResult.Yes)
            {
                _spnRestSegInactividad.EditValue = 60;
                return;
            }
            _avisoInactividadRechazado = true;
        }
        /// <summary>
        /// When the reload fails, it throws with the reason from IntentarRecargar followed by an
        /// instruction to restart.
        /// </summary>
        private void RecargarHoraDeEstaCaja()
        {
            if (!HoraCajaInstantanea.IntentarRecargar(out string motivo))
            {
                throw new InvalidOperationException(motivo + " Cierre y vuelva a abrir IxriZo para que la tome.");
            }
        }
        /// <summary>
        /// Decides whether the database clock function should change too. It asks only when the
        /// views need Cambiar while the compile decision does not, and only if the offset changed
        /// since load or the target offset is not zero. The default button is No, and
        /// HorarioSqlHelper.Aplicar always runs with the answer.
        /// </summary>
        private void AplicarHoraDeLaBase()
        {
            bool conFuncion = false;
            // Compares the offset minutes now on screen with those recorded when the form was
            // loaded or last applied.
            bool cambioLaHora = AzureMinutosCapturados() != _azureMinutosAlCargar;

            (Core.Configuracion.HoraLocalFuncion.Decision Compile, Core.Configuracion.HoraLocalFuncion.Decision Vistas)? decs
                = HorarioSqlHelper.DecisionesParaEstaCaja();
            if (decs != null && decs.Value.Vistas.Accion == Core.Configuracion.HoraLocalFuncion.Accion.Cambiar
                && decs.Value.Compile.Accion != Core.Configuracion.HoraLocalFuncion.Accion.Cambiar)
            {
                if (cambioLaHora || decs.Value.Vistas.DesfaseDestino != 0)
                {
                    string de = Core.Configuracion.HoraLocalFuncion.Texto(decs.Value.Vistas.DesfaseBase);
                    string a = Core.Configuracion.HoraLocalFuncion.Texto(decs.Value.Vistas.DesfaseDestino);
                    string pregunta =
                        $"La base de datos fecha sus registros con {de} y esta caja quedó con {a}.\n\n" +
                        $"¿Poner la base en {a}? Cambia la hora con la que fechan TODAS las cajas que usan " +
                        "esta base: lo que se capture desde ahora quedará con la hora nueva; lo ya guardado no se reescribe.\n\n" +
                        "Si contesta No, esta caja conserva su diferencia horaria y la base sigue como está.";
                    conFuncion = XtraMessageBox.Show(this, pregunta, "Hora de la base de datos",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
                }
            }

            HorarioSqlHelper.ResultadoAplicar aplicado = HorarioSqlHelper.Aplicar(conFuncion);
            // Resets the baseline after applying, so a second save in the same session compares
            // against what was just applied.
            _azureMinutosAlCargar = AzureMinutosCapturados();

            // A failure is reported only when the function was meant to change: the user said Yes,
            // or the compile decision was Cambiar or Crear.
            bool quedoCorregir = conFuncion ||
                                 decs?.Compile.Accion is (Core.Configuracion.HoraLocalFuncion.Accion.Cambiar
                                     or Core.Configuracion.HoraLocalFuncion.Accion.Crear);
            if (!quedoCorregir || !aplicado.Funcion.NoSePudo)
            {
                return;
            }
            // The explanation depends on the case. Bloqueada asks the user to call support; a
            // change the user requested asks them to save again later; any other case says it
            // retries at the next start.
            string causa = aplicado.Funcion.Estado == HorarioSqlHelper.EstadoFuncion.Bloqueada
                ? "Hay un objeto de la base que lee la función y que el sistema no rehace solo: avise a soporte."
                : conFuncion
                    ? "Vuelva a guardar en un momento con menos movimiento: le volverá a preguntar."
                    : "Se reintenta solo en el siguiente arranque de cualquier caja con «Servidor Azure».";
            XtraMessageBox.Show(this,
                "La configuración se guardó, pero la hora de la base NO se pudo cambiar:\n\n" +
                aplicado.Funcion.Texto() + "\n\n" + causa,
                "Hora de la base de datos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        /// <summary>
        /// Returns 0 when _chkAzureServidor is unchecked or the text is not a signed integer;
        /// otherwise returns hours times 60. Example: "-6" gives -360, and "5.5" gives 0.
        /// </summary>
        private int AzureMinutosCapturados()
        {
            if (!_chkAzureServidor.Checked ||
                !int.TryParse((_cmbAzureOffset.Text ?? "0").Trim(),
                    System.Globalization.NumberStyles.AllowLeadingSign,
                    System.Globalization.CultureInfo.InvariantCulture, out int h))
            {
                return 0;
            }
            return h * 60;
        }
        /// <summary>
        /// Reads the stored TimeZoneId and removes combo items that are not in the catalog. It then
        /// selects the item matching the loaded value, or adds one so an unknown stored value is
        /// kept. Finally it records the baselines for the warnings.
        /// </summary>
        private void CargarZonaHoraria()
        {
            ZonaHorariaTienda.Captura cargada = ZonaHorariaTienda.Leer(ConfigCaja.Get("TimeZoneId", string.Empty));

            DevExpress.XtraEditors.Controls.ComboBoxItemCollection items = _cmbZonaHoraria.Properties.Items;
            // Walks backwards so RemoveAt does not shift items not yet visited.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                if (items[i] is ZonaItem z && ZonaHorariaTienda.DelCatalogoPorId(z.Valor) is null)
                {
                    items.RemoveAt(i);
                }
            }

            ZonaItem? elegida = null;
            foreach (object? candidato in items)
            {
                // Items are matched by exact ordinal comparison of Valor.
                if (candidato is ZonaItem z && string.Equals(z.Valor, cargada.Valor, StringComparison.Ordinal))
                {
                    elegida = z;
                    break;
                }
            }
            if (elegida is null)
            {
                elegida = new ZonaItem(cargada.Valor, cargada.Texto);
                items.Add(elegida);
            }

            _cmbZonaHoraria.EditValue = elegida;

            // In fixed-offset mode ParesHora writes an empty TimeZoneId, so the zone combo is
            // disabled.
            _cmbZonaHoraria.Enabled = !_chkAzureServidor.Checked;
            // Both baselines are read by the warning code: _zonaAlCargar by AvisarZonaAlGuardar
            // and _minutosServidorSql by both warning methods.
            _zonaAlCargar = ZonaCapturada();
            _minutosServidorSql = HorarioSistema.MinutosDelServidorSql();
            ActualizarAvisoZona();
        }
        /// <summary>
        /// Falls back to a fixed default zone id when the combo is null or holds no ZonaItem.
        /// </summary>
        private string ZonaCapturada()
        {
            return (_cmbZonaHoraria?.EditValue as ZonaItem)?.Valor ?? "America/Mexico_City";
        }
        /// <summary>
        /// Refreshes the zone label's text and colour from ZonaHorariaTienda.AvisoParaPantalla. Any
        /// error is logged and the label is cleared so the form stays usable.
        /// </summary>
        private void ActualizarAvisoZona()
        {
            if (_lblZonaHoraria == null || _cmbZonaHoraria == null)
            {
                return;
            }
            try
            {
                // An offset that does not parse is passed as null, not 0, so AvisoParaPantalla can
                // tell a missing offset from a zero offset.
                int? azure = int.TryParse((_cmbAzureOffset.Text ?? string.Empty).Trim(),
                        System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int h)
                    ? h
                    : (int?)null;

                ZonaHorariaTienda.Aviso aviso =
                    ZonaHorariaTienda.AvisoParaPantalla(_chkAzureServidor.Checked, ZonaCapturada(), DateTimeOffset.UtcNow,
                        _minutosServidorSql, ZonaHorariaTienda.BuscarEnEstaComputadora, azure);

                _lblZonaHoraria.Text = aviso.Texto;
                _lblZonaHoraria.Appearance.ForeColor = aviso.Nivel == ZonaHorariaTienda.NivelAviso.Alerta
                    ? ColorSemantico.Alerta
                    : ColorSemantico.Neutro;
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[FrmConfigurarSistema.ActualizarAvisoZona] {ex.Message}");
                _lblZonaHoraria.Text = string.Empty;
            }
        }
        /// <summary>
        /// Runs after the save. It logs a warning when the zone cannot be resolved on this
        /// computer, and shows a message only when the check gives an alert and the zone changed or
        /// could not be resolved.
        /// </summary>
        private void AvisarZonaAlGuardar(string zona)
        {
            try
            {
                ZonaHorariaTienda.Resolucion resolucion = ZonaHorariaTienda.Resolver(zona, ZonaHorariaTienda.BuscarEnEstaComputadora);
                if (!resolucion.Resuelta)
                {
                    AppLogger.Warn($"[FrmConfigurarSistema] {resolucion.Motivo}");
                }

                bool cambio = !ZonaHorariaTienda.MismaZona(zona, _zonaAlCargar);
                // Passes false and a null offset so the saved zone is judged alone, without the
                // fixed-offset mode.
                ZonaHorariaTienda.Aviso aviso = ZonaHorariaTienda.AvisoParaPantalla(false, zona, DateTimeOffset.UtcNow,
                    _minutosServidorSql, ZonaHorariaTienda.BuscarEnEstaComputadora, null);
                bool alerta = aviso.Nivel == ZonaHorariaTienda.NivelAviso.Alerta;

                if (alerta && (cambio || !resolucion.Resuelta))
                {
                    XtraMessageBox.Show(this, "La configuración se guardó, pero la hora no va a cuadrar:\n\n" + aviso.Texto,
                        "Zona horaria de la tienda", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[FrmConfigurarSistema.AvisarZonaAlGuardar] {ex.Message}");
            }
        }
        /// <summary>
        /// Only "TRUE", "1" and "SI" count as true, in any letter case; null and every other text
        /// are false.
        /// </summary>
        private static bool EsVerdadero(string? valor)
        {
            return string.Equals(valor, "TRUE", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(valor, "1", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(valor, "SI", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Only a blank value uses the default. Example: "no" gives false even when def is true.
        /// </summary>
        private static bool EsVerdaderoConDefault(string? valor, bool def)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return def;
            }
            return EsVerdadero(valor);
        }
        /// <summary>
        /// Tries the invariant culture first and then the current culture. Under a culture with a
        /// decimal comma, "1,5" fails the first parse and gives 1.5 on the second; blank or
        /// unparsable text returns def.
        /// </summary>
        private decimal LeerDecimalConfig(string key, decimal def)
        {
            string valor = _configService.Get(key);
            if (string.IsNullOrWhiteSpace(valor))
            {
                return def;
            }
            if (!decimal.TryParse(valor, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out decimal parsed))
            {
                if (!decimal.TryParse(valor, out parsed))
                {
                    return def;
                }
            }
            return parsed;
        }
        /// <summary>
        /// Clamps to [min, max] and then drops the fraction. Example: with 1..60, "75.9" gives 60
        /// and "7.9" gives 7. The result is a decimal so it can feed a spin directly.
        /// </summary>
        private decimal LeerEnteroConfig(string key, int def, int min, int max)
        {
            decimal valor = LeerDecimalConfig(key, def);
            if (valor < min) valor = min;
            if (valor > max) valor = max;
            return decimal.Truncate(valor);
        }
        /// <summary>
        /// Null, DBNull or a value Convert.ToDecimal rejects gives def. The result is always
        /// written in the invariant culture.
        /// </summary>
        private static string FormatoInv(object? editValue, decimal def)
        {
            decimal valor = def;
            if (editValue != null && editValue != DBNull.Value)
            {
                try
                {
                    valor = Convert.ToDecimal(editValue);
                }
                catch
                {
                    valor = def;
                }
            }
            return valor.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        private static string ObtenerTexto(object? value) => value?.ToString() ?? string.Empty;
        /// <summary>
        /// NumberStyles.Any with the invariant culture accepts thousands separators and
        /// parentheses, so "1,234.5" gives 1234.5 and "(3)" gives -3; blank or unparsable text
        /// gives the default.
        /// </summary>
        private static decimal ParseDecimalOrDefault(string? valor, decimal defaultValue)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return defaultValue;
            }
            if (!decimal.TryParse(valor, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal resultado))
            {
                return defaultValue;
            }
            return resultado;
        }
        /// <summary>
        /// Blank text becomes null; any other text is returned untrimmed.
        /// </summary>
        private static object? ValorONull(string? valor)
        {
            if (!string.IsNullOrWhiteSpace(valor))
            {
                return valor;
            }
            return null;
        }
        /// <summary>
        /// Uses GEN_DIRECCION when it is set. Otherwise it takes the first non-blank key among
        /// RPT_DIRECCION, EMPRESA_DIRECCION and DIRECCION, records that value and marks it as
        /// coming from a fallback key. The tooltip then names the key it came from.
        /// </summary>
        private void CargarDomicilioEmpresa()
        {
            string domicilio = _configService.Get("GEN_DIRECCION");

            // Resets the fallback state on every load so a previous load's fallback does not
            // linger when GEN_DIRECCION is now set.
            _direccionVieneDeRespaldo = false;
            _direccionPrecargadaDeRespaldo = string.Empty;
            _txtDireccion.ToolTip = TOOLTIP_DOMICILIO_BASE;

            if (string.IsNullOrWhiteSpace(domicilio))
            {
                foreach (string claveRespaldo in new[] { "RPT_DIRECCION", "EMPRESA_DIRECCION", "DIRECCION" })
                {
                    string valor = _configService.Get(claveRespaldo);
                    if (string.IsNullOrWhiteSpace(valor))
                    {
                        continue;
                    }

                    domicilio = valor.Trim();
                    _direccionPrecargadaDeRespaldo = domicilio;
                    _direccionVieneDeRespaldo = true;
                    _txtDireccion.ToolTip = "Domicilio tomado de la captura anterior (" + claveRespaldo +
                        "), que es el que se está imprimiendo hoy. Al editarlo aquí pasa a ser el domicilio de " +
                        "TODO el negocio y el que usarán todos los documentos.";
                    break;
                }
            }

            _txtDireccion.Text = domicilio;
        }
    }
}
