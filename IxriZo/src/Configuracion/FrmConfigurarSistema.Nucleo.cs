using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraLayout;
using DevExpress.XtraTab;
using IxriZo.Core.Bancario;
using IxriZo.Helpers;
using IxriZo.Impresion;

namespace IxriZo.Configuracion
{
    public partial class FrmConfigurarSistema
    {
        /// <summary>Pestañas del form legacy que no se pasan: esta ventana no carga ni guarda sus valores.</summary>
        private static readonly string[] PestanasLegacyQueNoPersisten = { "tabCFDI", "tabBaseDatos", "tabCotizaciones" };

        /// <summary>Secciones de primer nivel y los títulos de las pestañas que agrupan.</summary>
        private static readonly (string Seccion, string[] Titulos)[] MapaSecciones =
        {
            ("General", new[] { "Generales", "Configuración General", "Módulos", "Encabezados Reportes" }),
            ("Ventas", new[] { "Punto de venta", "Políticas de clientes", "Puntos", "Documentos y precios", "Cód. con cantidad", "Rollos / Telas", "Catálogos" }),
            ("Impresión", new[] { "Tickets y formatos", "Formatos de impresión", "Opciones por documento", TituloImpresoras }),
            ("Operación", new[] { "Caja", "Movimientos", "Compras", "Restaurante", "Lavandería" }),
            ("Integraciones", new[] { "Integración de terminales", "Plataformas de reparto", "Modo Híbrido", "Dispositivos", TituloCorreo, TituloFacturaElectronica }),
        };

        /// <summary>Papeles que se ofrecen por documento: tipo, valor guardado y etiqueta.</summary>
        private static readonly (TipoFormatoImpresion Tipo, string Valor, string Etiqueta)[] FormatosImpresion =
            ((TipoFormatoImpresion[])Enum.GetValues(typeof(TipoFormatoImpresion)))
            .Select(t => (t, FormatoImpresion.ValorConfig(t), FormatoImpresion.Etiqueta(t)))
            .ToArray();

        /// <summary>Pestañas perezosas ya cargadas desde la configuración.</summary>
        private readonly HashSet<Pestana> _pestanasCargadas = new();

        /// <summary>Al cambiar de pestaña se construye (y carga) la que queda a la vista.</summary>
        private void EngancharConstruccionAlAbrir()
        {
            _tabControl.SelectedPageChanged += (_, _) => AlCambiarPagina();
            foreach (XtraTabPage seccion in _tabControl.TabPages)
                foreach (XtraTabControl interno in seccion.Controls.OfType<XtraTabControl>())
                    interno.SelectedPageChanged += (_, _) => AlCambiarPagina();
        }

        private void AlCambiarPagina()
        {
            XtraTabPage? visible = PaginaVisible();
            ConstruirPaginaVisible();
            if (visible != null)
                AbrirSiEsIncrustada(visible);
            if (!_cargado || visible == null || !_pestanaDePagina.TryGetValue(visible, out Pestana id)
                || _pestanasCargadas.Contains(id))
                return;
            CargarPestanasConstruidas(false);
            TomarHuella(visible);
        }

        /// <summary>La página anidada que se ve ahora.</summary>
        private XtraTabPage? PaginaVisible()
        {
            XtraTabPage? seccion = _tabControl.SelectedTabPage;
            return seccion?.Controls.OfType<XtraTabControl>().FirstOrDefault()?.SelectedTabPage ?? seccion;
        }

        private void ConstruirPaginaVisible()
        {
            XtraTabPage? visible = PaginaVisible();
            if (visible != null && _pestanaDePagina.TryGetValue(visible, out Pestana id))
                Construir(_perezosas[id]);
        }

        private void ConstruirTodasLasPestanas()
        {
            foreach (PestanaPerezosa p in _perezosas.Values)
                Construir(p);
            if (_cargado)
                CargarPestanasConstruidas(false);
        }

        /// <summary>Arma el contenido de la pestaña y lo pasa a su página (vacía hasta ahora).</summary>
        private void Construir(PestanaPerezosa p)
        {
            if (p.Construida)
                return;
            p.Construida = true;
            XtraTabPage hecha = p.Crear();
            foreach (Control c in hecha.Controls.Cast<Control>().ToArray())
                p.Pagina.Controls.Add(c);
            p.Pagina.AutoScroll = hecha.AutoScroll;
            hecha.Dispose();
            foreach (var lc in Descendientes<LayoutControl>(p.Pagina))
                new EnvolturaLayout(lc);
        }

        /// <summary>
        /// Carga desde la configuración las pestañas construidas: todas con <paramref name="forzar"/>,
        /// si no, solo las que aún no se cargaron.
        /// </summary>
        private void CargarPestanasConstruidas(bool forzar)
        {
            var tocan = new HashSet<Pestana>(_perezosas.Values
                .Where(p => p.Construida && (forzar || !_pestanasCargadas.Contains(p.Id)))
                .Select(p => p.Id));
            if (tocan.Count == 0)
                return;
            _pestanasEnCarga = tocan;
            _cargaInicial = !_cargado;
            try
            {
                CargarConfiguracion();
            }
            finally
            {
                _pestanasEnCarga = null;
                _cargaInicial = false;
            }
            _pestanasCargadas.UnionWith(tocan);
        }

        /// <summary>
        /// Valida, reúne lo capturado de las pestañas construidas y lo guarda con el alcance elegido
        /// en «Aplicar a»; después vuelve a tomar las huellas.
        /// </summary>
        private void GuardarConfiguracion()
        {
            if (!ValidarFolioEmida() || !ValidarTiemposEmida() || (Toca(Pestana.Lavanderia) && !ValidarLavanderia()))
                return;

            bool cambioLaHora = CambioLaHora();
            _capturaGuardado = new List<KeyValuePair<string, string>>();
            _globalesGuardado = new List<ConfigAlcanceService.EscrituraGlobal>();
            List<(string, Action)> trasGuardar = _trasGuardar = new List<(string, Action)>();
            List<Action> alGuardar = _alGuardar = new List<Action>();
            try
            {
                CapturarPestanas();
                if (Toca(Pestana.Generales))
                {
                    GuardarDomicilioEmpresa();
                    GuardarPagare();
                    // Si cambió la hora, sus claves van juntas al alcance elegido aunque alguna no cambie.
                    foreach (KeyValuePair<string, string> par in ParesHora())
                        if (cambioLaHora) CapturarSinFiltro(par.Key, par.Value); else Capturar(par.Key, par.Value);
                    if (cambioLaHora)
                        TrasGuardar("la hora de esta caja", RecargarHoraDeEstaCaja);
                }
                if (Toca(Pestana.Restaurante))
                    GuardarOpcionesRestaurante();
                if (Toca(Pestana.Lavanderia))
                    GuardarLavanderia();
                if (Toca(Pestana.Terminales))
                    foreach (KeyValuePair<string, string> par in ParesNetPay())
                        Capturar(par.Key, par.Value);
                if (Toca(Pestana.Hibrido))
                    foreach (KeyValuePair<string, string> par in ParesSync())
                        Capturar(par.Key, par.Value);
                foreach (KeyValuePair<string, string> par in ParesIA().Concat(ParesEmida()))
                    Capturar(par.Key, par.Value);
                GuardarLegacyScope();

                if (!AlcanceConfigUi.Guardar(this, _capturaGuardado, AlcanceConfigUi.Leer(_rgAplicarA),
                        "Configuración del sistema", null, _globalesGuardado, out _, out _))
                    return;
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, nameof(FrmConfigurarSistema), "No se pudo guardar la configuración.", ex);
                return;
            }
            finally
            {
                _capturaGuardado = null;
                _globalesGuardado = null;
                _trasGuardar = null;
                _alGuardar = null;
            }

            // Ya guardado: lo que espera al guardado y las cachés que releen lo nuevo.
            foreach ((string que, Action hacer) in trasGuardar)
            {
                try { hacer(); }
                catch (Exception ex) { IxriZo.Diagnostico.ErroresUi.Mostrar(this, nameof(FrmConfigurarSistema), "La configuración se guardó, pero no se pudo actualizar " + que + ".", ex); }
            }
            foreach (Action refrescar in alGuardar)
                refrescar();

            if (cambioLaHora)
                AplicarHoraDeLaBase();
            if (Toca(Pestana.Generales) && !_chkAzureServidor.Checked)
                AvisarZonaAlGuardar(ZonaCapturada());
            RecordarCargado(ParesHora());
            TomarHuellas();
            XtraMessageBox.Show(this, "Configuración guardada.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>Texto para el renglón de estado a partir de la excepción de una prueba.</summary>
        private static string MensajeDeFalla(Exception ex)
            => ex is OperationCanceledException
                ? "El proveedor no contestó a tiempo."
                : (ex.InnerException ?? ex).Message;

        /// <summary>El acomodo táctil solo se puede elegir con la ventana simplificada y la búsqueda TOUCH.</summary>
        private void AplicarHabilitadosVentanaTactil()
            => _chkPosVentanaTactil.Enabled = _chkPosVentanaSimplificada.Checked && _chkPosBusquedaTouch.Checked;

        /// <summary>Un resultado de la búsqueda de opciones: un control, o una pestaña incrustada
        /// (con el texto y su ocurrencia, o un renglón).</summary>
        private sealed class Coincidencia
        {
            public Control? Destino { get; init; }
            public PestanaIncrustada? Incrustada { get; init; }
            public string? Texto { get; init; }
            public int Ocurrencia { get; init; }
            public string? Renglon { get; init; }
        }

        /// <summary>Un texto del índice de una pestaña incrustada: número de control o renglón.</summary>
        private sealed record EntradaIndice(string Texto, int Ocurrencia, int Control, string? Renglon);

        /// <summary>Zona horaria en el combo: guarda su id IANA y muestra su nombre.</summary>
        private sealed class ZonaItem
        {
            public ZonaItem(string valor, string texto) { Valor = valor; Texto = texto; }
            public string Valor { get; }
            public string Texto { get; }
            public override string ToString() => Texto;
        }

        /// <summary>Terminal de Mercado Pago en la lista.</summary>
        private sealed class TerminalMpItem
        {
            public TerminalMpItem(TerminalMp terminal) { Terminal = terminal; }
            public TerminalMp Terminal { get; }
            public override string ToString() => MercadoPagoTerminales.Describir(Terminal);
        }

        /// <summary>Claves de configuración que la pantalla escribe directo.</summary>
        private static class Claves
        {
            /// <summary>URL del manifiesto de actualizaciones (la que lee ActualizacionService).</summary>
            internal const string ACManifiestoUrl = "ACTUALIZACION_URL";
        }

        /// <summary>
        /// Pinta en la sección «Secretos» cuántos secretos están portables y cuántos siguen
        /// amarrados a esta computadora. El renglón de estado es el que sigue al título de la sección.
        /// </summary>
        private void ActualizarEstadoCifrado()
        {
            foreach (XtraTabPage pagina in _paginasLegacy.Concat(_tabControl.TabPages.Cast<XtraTabPage>()))
            {
                Control[] controles = pagina.Controls.Cast<Control>().ToArray();
                int i = Array.FindIndex(controles, c => (c.Text ?? string.Empty).StartsWith("── Secretos", StringComparison.Ordinal));
                if (i < 0 || i + 1 >= controles.Length)
                    continue;
                SecretosDespliegue.Estado estado = SecretosDespliegue.Revisar();
                controles[i + 1].Text = (SecretosDespliegue.HayLlave() ? "Con llave compartida. " : "Sin llave compartida. ")
                    + $"Secretos portables: {estado.Portables}; amarrados a esta computadora: {estado.PorMaquina}.";
                return;
            }
        }

        internal sealed partial class EnvolturaLayout
        {
            private readonly LayoutControl _lc;
            /// <summary>Renglones con casilla: su elemento, la casilla y el alto mínimo con que nacieron.</summary>
            private readonly List<(LayoutControlItem, CheckEdit, int)> _casillas = new();
            private int _ultimaFirma;
            private bool _ajustando;

            public EnvolturaLayout(LayoutControl lc)
            {
                _lc = lc;
                foreach (LayoutControlItem item in lc.Items.OfType<LayoutControlItem>())
                    if (item.Control is CheckEdit check)
                        _casillas.Add((item, check, item.MinSize.Height));
                lc.Resize += (_, _) => Ajustar();
            }
        }
    }
}
