using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Cajas;
using IxriZo.Configuracion;
using IxriZo.Core.Configuracion;
using IxriZo.Core.Plataformas;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Pedidos sin mesa: para llevar, a domicilio y de plataforma. Desde aquí se
    /// abre un pedido nuevo por canal o se retoma uno abierto.
    /// </summary>
    public sealed partial class FrmPedidosSinMesa : XtraForm
    {
        /// <summary>
        /// These codes are compared against the TipoServicio column of the open-orders query and
        /// the buttons built by CanalesPedido, so they must match the values stored for each order.
        /// </summary>
        private const int ServicioParaLlevar = 2;
        private const int ServicioDomicilio = 3;
        private const int ServicioPlataforma = 4;

        private readonly ComandaService _service = new ComandaService();

        /// <summary>Canales de plataforma, cada uno con su botón.</summary>
        private readonly List<SimpleButton> _botonesPlataforma = new List<SimpleButton>();
        /// <summary>
        /// Starts empty so VistaVacia draws nothing until Cargar has picked the message for this
        /// computer's store.
        /// </summary>
        private string _textoVacio = string.Empty;

        public FrmPedidosSinMesa()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        /// <summary>
        /// Colores de los botones y aviso de la grilla vacía.
        /// </summary>
        private void ConfigurarUi()
        {
            Diseno.Boton(btnLlevar, EstiloBoton.Tinte, Diseno.Paleta.Naranja);
            Diseno.Boton(btnDomicilio, EstiloBoton.Tinte, Diseno.Paleta.Azul);
            Diseno.Boton(btnAbrir, EstiloBoton.Relleno, Diseno.Paleta.Verde);
            Diseno.Boton(btnRefrescar, EstiloBoton.Neutro);

            // Mismo aviso que las demás pantallas, para no repetir el texto ni el pintado.
            _view.CustomDrawEmptyForeground += VistaVacia;
        }

        private void VistaVacia(object sender, DevExpress.XtraGrid.Views.Base.CustomDrawEventArgs e)
        {
            // The message is drawn only when the grid has no rows and Cargar has already set a
            // text.
            if (_view.RowCount > 0 || _textoVacio.Length == 0) { return; }
            e.Appearance.DrawString(e.Cache, _textoVacio, e.Bounds);
        }

        private void FrmPedidosSinMesa_Load(object sender, EventArgs e)
        {
            // Los canales se leen de la BD. Cada carga va por separado para que un
            // error en una no deje la pantalla sin la otra.
            Ejecutar(CargarCanales);
            Ejecutar(Cargar);
        }

        private void btnLlevar_Click(object sender, EventArgs e) =>
            Ejecutar(() => NuevoPedido(ServicioParaLlevar));

        private void btnDomicilio_Click(object sender, EventArgs e) =>
            Ejecutar(() => NuevoPedido(ServicioDomicilio));

        private void btnAbrir_Click(object sender, EventArgs e) => Ejecutar(AbrirSeleccionado);
        /// <summary>
        /// Refresh also rebuilds the channel buttons, so platforms or price lists switched on or
        /// off since the form opened show up without reopening it.
        /// </summary>
        private void btnRefrescar_Click(object sender, EventArgs e) { Ejecutar(CargarCanales); Ejecutar(Cargar); }

        /// <summary>
        /// Un botón por plataforma en el panel superior; el canal viaja en el <c>Tag</c>.
        /// </summary>
        private void BotonPlataforma_Click(object sender, EventArgs e)
        {
            // Only platform buttons carry a CanalesPedido.Boton in Tag; any other sender is
            // ignored.
            if (!(sender is SimpleButton boton) || !(boton.Tag is CanalesPedido.Boton canal)) { return; }
            Ejecutar(() => NuevoPedido(ServicioPlataforma, canal.IdPlataforma, canal.Nombre));
        }

        /// <summary>
        /// Arma un botón por cada canal activo: para llevar y domicilio con su lista
        /// de precios, y uno por plataforma con la lista que trae su catálogo
        /// cuando esa lista está activa.
        /// </summary>
        private void CargarCanales()
        {
            // Both ServicioParaLlevar and ServicioDomicilio must be keys in this dictionary; a
            // missing key throws here and Ejecutar reports it.
            Dictionary<int, ComandaService.ListaCanal> listas = _service.ListasDeServicio();

            List<IxriZo.Core.Restaurante.CanalesPedido.Plataforma> plataformas =
                new List<IxriZo.Core.Restaurante.CanalesPedido.Plataforma>();
            foreach (DataRow fila in _service.ObtenerPlataformasConLista(soloActivas: true).Rows)
            {
                // A null ListaActiva counts as inactive, and then no list name is passed, the same
                // as for an inactive list.
                bool listaActiva = fila["ListaActiva"] != System.DBNull.Value
                    && Convert.ToBoolean(fila["ListaActiva"], CultureInfo.InvariantCulture);

                plataformas.Add(new IxriZo.Core.Restaurante.CanalesPedido.Plataforma(
                    Convert.ToInt32(fila["IdPlataforma"], CultureInfo.InvariantCulture),
                    fila["Nombre"]?.ToString() ?? string.Empty,
                    listaActiva ? fila["Lista"]?.ToString() : null));
            }

            // NombreSiActiva turns an unusable list into null, so CanalesPedido.Botones receives
            // null for a channel without a working price list.
            PintarBotones(CanalesPedido.Botones(
                NombreSiActiva(listas[ServicioParaLlevar]),
                NombreSiActiva(listas[ServicioDomicilio]),
                OpcionesRestauranteConfig.Numero("REST_DOMICILIO_RECARGO_PCT"),
                plataformas));
        }

        /// <summary>Una lista sirve cuando está activa y apunta a un registro de verdad.</summary>
        private static string NombreSiActiva(ComandaService.ListaCanal lista) =>
            lista.IdLista.HasValue && lista.Activa ? lista.Nombre : null;

        /// <summary>
        /// Quita los botones de plataforma anteriores y arma uno por canal; los de
        /// para llevar y domicilio solo actualizan su ayuda.
        /// </summary>
        internal void PintarBotones(IReadOnlyList<CanalesPedido.Boton> botones)
        {
            // Layout stays suspended while buttons are removed and added; the finally block
            // resumes it even when building a button throws.
            flpCanales.SuspendLayout();
            try
            {
                // The old platform buttons are detached and disposed on every call, so repeated
                // refreshes neither pile up duplicates nor leave live handlers.
                foreach (SimpleButton anterior in _botonesPlataforma)
                {
                    flpCanales.Controls.Remove(anterior);
                    anterior.Click -= BotonPlataforma_Click;
                    anterior.Dispose();
                }
                _botonesPlataforma.Clear();

                foreach (CanalesPedido.Boton canal in botones)
                {
                    // The take-away and delivery buttons come from the designer and are never
                    // recreated; only their tooltip follows the channel data.
                    if (canal.TipoServicio == ServicioParaLlevar)
                    {
                        btnLlevar.ToolTip = canal.Ayuda;
                        continue;
                    }
                    if (canal.TipoServicio == ServicioDomicilio)
                    {
                        btnDomicilio.ToolTip = canal.Ayuda;
                        continue;
                    }

                    SimpleButton boton = new SimpleButton
                    {
                        Text = canal.Texto,
                        ToolTip = canal.Ayuda,
                        Tag = canal,
                        Margin = btnLlevar.Margin,
                        TabIndex = flpCanales.Controls.Count,
                    };
                    Diseno.Boton(boton, EstiloBoton.Tinte, Diseno.Paleta.Morado);

                    // El ancho al tamaño del letrero: con la medida fija a 140 que
                    // traía el diseñador, un canal de nombre largo tapaba al de al
                    // lado y no había forma de verlo completo.
                    int quepa = TextRenderer.MeasureText(boton.Text, boton.Appearance.Font).Width + 36;
                    // The button never gets narrower than the designer buttons. For example, a
                    // label 150 px wide gives 186 px, while an 80 px label gives 116 px and stays
                    // at btnLlevar's 140.
                    boton.Size = new System.Drawing.Size(Math.Max(btnLlevar.Width, quepa), btnLlevar.Height);

                    boton.Click += BotonPlataforma_Click;
                    flpCanales.Controls.Add(boton);
                    _botonesPlataforma.Add(boton);
                }
            }
            finally
            {
                flpCanales.ResumeLayout(performLayout: true);
            }
        }

        private void _view_DoubleClick(object sender, EventArgs e) => Ejecutar(AbrirSeleccionado);

        private void Ejecutar(Action accion)
        {
            // Every action on this form runs through here, so any exception ends as an error box
            // instead of closing the form.
            try { accion(); }
            catch (Exception ex) { XtraMessageBox.Show(ex.Message, "Pedidos", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private void Cargar()
        {
            // A store id of zero or less means this computer has no register with a store, and the
            // empty-grid text explains how to assign one.
            int tienda = Program.IdTienda;

            _textoVacio = tienda > 0
                ? "No hay pedidos abiertos en esta tienda."
                : "Esta computadora no tiene una caja con tienda asignada, así que " +
                    "no se sabe de qué sucursal enseñar la información del restaurante. " +
                    "La caja se asigna en Configuración → Generales → Caja de esta computadora.";

            DataTable data = _service.ObtenerComandasSinMesaAbiertas(tienda);

            // Columnas de texto para el tipo de servicio y el estado de la entrega.
            if (!data.Columns.Contains("Servicio")) { data.Columns.Add("Servicio", typeof(string)); }
            if (!data.Columns.Contains("Entrega")) { data.Columns.Add("Entrega", typeof(string)); }
            foreach (DataRow fila in data.Rows)
            {
                fila["Servicio"] = CanalesPedido.Servicio(Convert.ToInt32(fila["TipoServicio"], CultureInfo.InvariantCulture));
                // Any status other than 1, 2 or 3 shows as blank.
                fila["Entrega"] = Convert.ToInt32(fila["StatusEntrega"]) switch
                {
                    1 => "Pendiente",
                    2 => "En camino",
                    3 => "Entregado",
                    _ => "",
                };
            }

            _grid.DataSource = data;
            // The hidden columns stay in the data source because AbrirSeleccionado reads IdComanda
            // and TipoServicio from the focused row.
            Ocultar("IdComanda"); Ocultar("TipoServicio"); Ocultar("StatusEntrega");
            Col("Folio", "Folio", 80); Col("Servicio", "Servicio", 90);
            Col("NombreCliente", "Cliente", 170); Col("Zona", "Zona", 120);
            Col("Repartidor", "Repartidor", 120); Col("Total", "Total", 90, "C2");
            Col("FechaApertura", "Apertura", 120, "g"); Col("Entrega", "Entrega", 90);
        }

        /// <summary>
        /// Col and Ocultar skip columns the query did not return instead of failing.
        /// </summary>
        private void Ocultar(string c) { if (_view.Columns[c] != null) _view.Columns[c].Visible = false; }

        private void Col(string c, string cap, int w, string fmt = "")
        {
            if (_view.Columns[c] == null) return;
            _view.Columns[c].Caption = cap; _view.Columns[c].Width = w;
            if (fmt != "") _view.Columns[c].DisplayFormat.FormatString = fmt;
        }

        private void NuevoPedido(int tipoServicio, int idPlataforma = 0, string nombrePlat = "")
        {
            // The register check comes before any capture dialog, so the cashier does not type
            // delivery details and only then find the register closed.
            if (!Cajas.CajaService.RequiereCajaAbierta(this)) { return; }

            string nombre = string.Empty, telefono = string.Empty, direccion = string.Empty;
            int? zona = null, repartidor = null;
            decimal cargo = 0;
            string referencia = null;
            string encabezado;
            switch (tipoServicio)
            {
                case ServicioDomicilio:
                    using (FrmCapturaDomicilio captura = new FrmCapturaDomicilio())
                    {
                        // Cancelling the capture dialog leaves without creating anything.
                        if (captura.ShowDialog(this) != DialogResult.OK) { return; }
                        nombre = captura.NombreCliente; telefono = captura.Telefono;
                        direccion = captura.Direccion;
                        zona = captura.IdZona; repartidor = captura.IdRepartidor;
                        cargo = captura.Cargo;
                        encabezado = "Domicilio · " + nombre;
                    }
                    break;

                case ServicioPlataforma:
                    // Sin plataforma no se abre el pedido.
                    if (idPlataforma <= 0) { return; }

                    // El número de orden de la plataforma, si se captura, queda
                    // en el nombre de la cuenta y en su referencia.
                    string plataforma = nombrePlat;
                    // Cancelling the order-number prompt aborts the new order; an accepted empty
                    // number still continues.
                    if (!PedirNumeroDeOrden(plataforma, out referencia)) { return; }

                    nombre = VentaPlataforma.NombreComanda(plataforma, referencia);
                    encabezado = "Plataforma · " + nombre;
                    break;

                default:
                    encabezado = "Para llevar";
                    break;
            }

            ResultadoContextoCaja caja = ContextoCaja.EfectivoOAvisar(this);
            if (caja == null) { return; }

            // Quién es responsable del pedido queda registrado en la cuenta.
            Restaurante.IdentidadMesero.Mesero mesero = IdentidadMesero.Atribuir(this, "¿Quién es responsable del pedido?", false);
            if (mesero == null) { return; }

            // .Value assumes that a non-null context always carries both the store and the
            // register.
            int idTienda = caja.IdTienda.Value, idCaja = caja.IdCaja.Value;
            // The order is saved before FrmComanda opens, so closing that form without adding
            // items still leaves an open order that appears in the grid.
            int idComanda = tipoServicio == ServicioPlataforma
                ? _service.AbrirComandaPlataforma(idPlataforma, mesero.IdMesero, idTienda, idCaja, "",
                    nombre, referencia)
                : _service.AbrirComandaSinMesa(tipoServicio, mesero.IdMesero, idTienda, idCaja,
                    nombre, telefono, direccion, repartidor, zona, cargo, "", true);

            // El mesero ya quedó anotado en la cuenta: no se le vuelve a preguntar.
            using (FrmComanda comanda = new FrmComanda(mesa: 0, idComanda: idComanda, encabezado: encabezado)
            { MeseroIdentificado = mesero })
            { comanda.ShowDialog(this); }

            // Reloading after the order form closes shows the new order and any total or status it
            // got.
            Cargar();
        }

        /// <summary>
        /// Pide el número de orden de la plataforma, que es opcional, hasta que sea
        /// válido o el cajero cancele.
        /// </summary>
        private bool PedirNumeroDeOrden(string plataforma, out string referencia)
        {
            referencia = null;
            string captura = string.Empty;

            // The loop repeats until Core accepts the number or the cashier cancels. The last text
            // is offered again, so it only needs correcting.
            for (;;)
            {
                // A new editor is built on every pass, so each prompt starts with the 60-character
                // limit and no leftover state.
                TextEdit editor = new TextEdit();
                editor.Properties.MaxLength = 60;

                object respuesta = XtraInputBox.Show(new XtraInputBoxArgs
                {
                    Caption = "Número de orden",
                    Prompt = "Número de orden de " + plataforma + " (opcional; el que trae la aplicación y " +
                        "dice el repartidor):",
                    Editor = editor,
                    DefaultResponse = captura,
                });

                // A null response is how the input box reports cancel.
                if (respuesta == null) { return false; }
                captura = respuesta.ToString() ?? string.Empty;

                // La validación del número la hace el Core.
                if (VentaPlataforma.Referencia(captura, out referencia, out string error)) { return true; }

                XtraMessageBox.Show(this, error, "Número de orden",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void AbrirSeleccionado()
        {
            int h = _view.FocusedRowHandle;
            // A negative handle means no data row is focused, whether the grid is empty or a
            // non-data row is focused.
            if (h < 0) { XtraMessageBox.Show("Seleccione un pedido."); return; }
            int idComanda = Convert.ToInt32(_view.GetRowCellValue(h, "IdComanda"));
            int tipo = Convert.ToInt32(_view.GetRowCellValue(h, "TipoServicio"));
            string nombre = (_view.GetRowCellValue(h, "NombreCliente"))?.ToString() ?? "";
            // This header has to match the one NuevoPedido builds for each service type.
            string encabezado = tipo == ServicioDomicilio ? "Domicilio · " + nombre :
                                 tipo == ServicioPlataforma ? "Plataforma · " + nombre : "Para llevar";
            // No MeseroIdentificado is passed here, unlike a new order, so FrmComanda handles
            // identifying the waiter for existing orders.
            using (FrmComanda comanda = new FrmComanda(mesa: 0, idComanda: idComanda, encabezado: encabezado)) { comanda.ShowDialog(this); }
            Cargar();
        }
    }
}
