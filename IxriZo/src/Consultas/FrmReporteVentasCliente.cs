using System.Data;
using Microsoft.Data.SqlClient;
using DevExpress.XtraEditors;
using IxriZo.Core.Cobranza;
using IxriZo.Core.Reportes;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Inventario;

namespace IxriZo.Consultas;

/// <summary>Ventas por cliente y, debajo, cada uno de sus documentos con sus movimientos:
/// pagos, cambio, devoluciones, reembolsos, vales, notas del libro de cuentas por cobrar y
/// facturas, con el saldo del documento después de cada uno.</summary>
public class FrmReporteVentasCliente : XtraForm
{
    private FiltroMovimientosBar _barra = null!;
    private VentasClienteSql.Esquema _esquema = null!;
    private VentasClienteSql.EsquemaArticulos _esquemaArticulos = null!;
    private int _idClientePublico;

    // Una constante para el estado vacío: Limpiar y el diseñador escriben el mismo texto.
    private const string TextoInicial = "Elija el periodo y presione Consultar (F5).";

    // Las claves de columna no se repiten a mano: están en la presentación y en la consulta.
    private const string ColId = "Id", ColPadre = "IdPadre", ColConcepto = "Concepto";
    private const string ColDocumento = "Documento", ColTipo = "Tipo", ColFecha = "Fecha";
    private const string ColDocs = "Documentos", ColCargo = "Cargo", ColAbono = "Abono", ColSaldo = "Saldo";
    private const string ColNeta = "VentaNeta", ColCredito = "Credito", ColTipoCliente = "TipoCliente";
    private const string ColCantidad = "Cantidad", ColPrecio = "Precio", ColDescuento = "Descuento", ColImporte = "Importe";
    internal const string ColIdVenta = "IdVenta";

    /// <summary>Una de las ventas que cuelgan de un cliente, con sus movimientos y el
    /// rótulo de cada uno.</summary>
    private sealed class VentaEnCurso
    {
        public long IdNodo;
        public long IdNodoCliente;
        public decimal Total;

        /// <summary>Fecha del documento, para situarlo en orden respecto de sus movimientos.</summary>
        public DateTime? Fecha;

        /// <summary>Lleva el movimiento y su rótulo juntos: el índice de uno es el del otro.</summary>
        public void Agregar(MovimientoVenta m, Rotulo r)
        {
            Movimientos.Add(m);
            Rotulos.Add(r);
        }

        /// <summary>Los movimientos del documento, en el orden en que se leyeron.</summary>
        public readonly List<MovimientoVenta> Movimientos = new();

        /// <summary>El rótulo de cada movimiento, por el MISMO índice. Vive aquí y no en un
        /// diccionario aparte: así un movimiento nunca se queda con el rótulo de otro.</summary>
        public readonly List<Rotulo> Rotulos = new();

        /// <summary>Los artículos de la venta.</summary>
        public readonly List<ArticuloVenta> Articulos = new();
    }

    /// <summary>Cómo se muestra un movimiento en el árbol: lo que se cobró o regresó en
    /// claro, el documento («Pago», «Factura»...) y si es cargo o abono.</summary>
    private readonly record struct Rotulo(string Concepto, string Documento, string Tipo);

    /// <summary>Un renglón de los artículos de una venta.</summary>
    internal readonly record struct ArticuloVenta(
        string Clave, string Nombre, decimal Cantidad, decimal Precio, decimal Descuento, decimal Importe);

    /// <summary>El resultado de leer el arbolito de una conexión, con su resumen.</summary>
    internal sealed class ArbolVentas
    {
        public DataTable Tabla { get; init; } = new();
        public int Clientes { get; init; }
        public int Ventas { get; init; }
        public decimal Cargos { get; init; }
        public decimal Abonos { get; init; }
        public decimal Saldo { get; init; }
        public decimal VentaNeta { get; init; }
        public decimal Credito { get; init; }
        public int Articulos { get; init; }
        public IReadOnlyList<string> Avisos { get; init; } = Array.Empty<string>();
        public string Resumen { get; init; } = string.Empty;
    }

    public FrmReporteVentasCliente() { InitializeComponent(); ConfigurarUi(); }

    private void ConfigurarUi()
    {
        _barra = FiltroMovimientosBar.Montar(this);

        // El árbol va al frente para que la barra de filtros no lo tape.
        arbol.BringToFront();
        _barra.Consultar += Consultar;
        _barra.Limpiado += Limpiar;

        // Las columnas de dinero llevan formato de moneda.
        var columnas = new[] { colCargo, colAbono, colSaldo, colVentaNeta, colCredito };
        foreach (var col in columnas)
        {
            col.Format.FormatType = DevExpress.Utils.FormatType.Numeric;
            col.Format.FormatString = "$#,##0.00";
        }
    }

    private void FrmReporteVentasCliente_Load(object? sender, EventArgs e)
    {
        ResolverEsquema();
        _barra.CargarCatalogos();
        ReporteFiltros.CargarClientes(lkpCliente);

        // El filtro de tipo de cliente solo se muestra si la base lo tiene; si no, se quita
        // con todo y su etiqueta y su columna.
        var hayTipo = TipoClienteReporte.Disponible;
        // The label, the combo and the column are hidden together, so no column is left showing
        // empty.
        lblTipoCliente.Visible = hayTipo;
        cboTipoCliente.Visible = hayTipo;
        colTipoCliente.Visible = hayTipo;
        if (hayTipo) TipoClienteReporte.CargarCombo(cboTipoCliente);
    }

    // =====================================================================
    //  Teclas
    // =====================================================================

    private void FrmReporteVentasCliente_KeyDown(object? sender, KeyEventArgs e)
    {
        // F5 lanza la consulta.
        if (e.KeyCode != Keys.F5) return;
        // The bar runs the query, the same path as its button. Handled stops the key from reaching
        // other controls.
        _barra.LanzarConsulta();
        e.Handled = true;
    }

    // =====================================================================
    //  Limpiar
    // =====================================================================

    private void Limpiar()
    {
        arbol.DataSource = null;
        lkpCliente.EditValue = null;
        // This matches the designer's default of true.
        chkPublico.Checked = true; // el estado inicial
        // The combo is reset only when it has items; on a database without client types it was
        // never filled.
        if (cboTipoCliente.Properties.Items.Count > 0) cboTipoCliente.SelectedIndex = 0;
        chkPorArticulo.Checked = false;
        lblEstado.Text = TextoInicial;
    }

    // =====================================================================
    //  Resolución del esquema
    // =====================================================================

    private void ResolverEsquema()
    {
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew("ResolverEsquema");
            _esquema = VentasClienteSql.Leer(cnn);
        }
        catch (Exception ex)
        {
            // A failure here is only logged. The form still opens, and the schema is read again on
            // the first query.
            AppLogger.Debug("[FrmReporteVentasCliente] esquema: " + ex.Message);
        }

        // El cliente predeterminado (público en general) se usa en el filtro: si no se
        // puede leer, se queda en 0 y el reporte no se cae.
        try
        {
            var svc = new Configuracion.ConfigService();
            var raw = (svc.Get("CLI_CLIENTE_PREDETERMINADO") ?? "").Trim();
            // A missing, non-numeric, zero or negative setting leaves 0, and the filter then has
            // no walk-in customer to tell apart.
            _idClientePublico = int.TryParse(raw, out var n) && n > 0 ? n : 0;
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[FrmReporteVentasCliente] cliente predeterminado: " + ex.Message);
        }

        // Without a schema the bar's extra filters stay hidden. ConstruirArbol will try to read
        // the schema again.
        if (_esquema is null) return;
        _barra.MostrarFiltros(
            tienda: _esquema.VentaTienda, almacen: _esquema.MovInv,
            caja: _esquema.VentaCaja, cajero: true, vendedor: _esquema.VentaVendedor);
    }

    // =====================================================================
    //  Consultar
    // =====================================================================

    private void Consultar()
    {
        try
        {
            Cursor = Cursors.WaitCursor;
            ConstruirArbol();
        }
        catch (Exception ex)
        {
            ErroresUi.Registrar("FrmReporteVentasCliente.Consultar", ex);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    private void ConstruirArbol()
    {
        using var cnn = SqlConnectionFactory.OpenNew("ConstruirArbol");

        // Si el esquema no se pudo leer al abrir, se lee ahora.
        var esq = _esquema ?? (_esquema = VentasClienteSql.Leer(cnn));

        // The WHERE text is built from three parts. The bar's own filters come first, then client,
        // walk-in customer and warehouse, then client type, and every query below reuses this
        // text.
        var filtroVentas = _barra.ConstruirWhere(esq.ColumnasBarra())
                         + VentasClienteSql.FiltroExtra(esq, ReporteFiltros.ClienteSeleccionado(lkpCliente),
                                                        chkPublico.Checked, _idClientePublico, _barra.AlmacenesSeleccionados())
                         + TipoClienteReporte.WherePorIdCliente("v.IdCliente", cboTipoCliente);

        // Solo si se pidió: la consulta de artículos toca DetalleVentas y el maestro, y es
        // más pesada que el resto. Sin la opción el arbolito se lee como siempre.
        var esqArt = chkPorArticulo.Checked ? (_esquemaArticulos ?? (_esquemaArticulos = VentasClienteSql.LeerArticulos(cnn))) : null;

        // The same callback adds the parameters to the sales query and to every query after it, so
        // each SQL built from this filter must accept the bar's parameters and the client-type
        // parameter.
        var datos = Leer(cnn, esq, filtroVentas, cmd => { _barra.AgregarParametros(cmd); TipoClienteReporte.AgregarParametro(cmd, cboTipoCliente); }, articulos: esqArt);

        // También se esconden al volver a apagar la casilla: si quedaran visibles con
        // celdas vacías se verían cuatro columnas sin nada.
        MostrarColumnasDeArticulo(chkPorArticulo.Checked);

        arbol.DataSource = datos.Tabla;
        // The tree starts collapsed, one line per client, and the columns are sized to the new
        // data.
        arbol.CollapseAll();
        arbol.BestFitColumns();
        lblEstado.Text = datos.Resumen;
    }

    /// <summary>Construye el árbol a partir de las ventas y de todo lo que las mueve: pagos,
    /// devoluciones, reembolsos, vales, pagos de movimientos de clientes, el libro de cuentas
    /// por cobrar y las facturas.</summary>
    /// <remarks>El saldo de cada documento sale de <see cref="SaldoDocumentoVenta.Recorrer"/>
    /// con el total, la fecha y los movimientos de la venta; el del cliente suma los de sus
    /// documentos.</remarks>
    internal static ArbolVentas Leer(
        SqlConnection cnn,
        VentasClienteSql.Esquema? esq,
        string filtro,
        Action<SqlCommand> parametros,
        SqlTransaction? trx = null,
        VentasClienteSql.EsquemaArticulos? articulos = null)
    {
        var tabla = NuevaTabla();
        // One counter numbers every node: clients, sales, article groups, articles and movements.
        // That keeps ColId unique across the whole table, which KeyFieldName and the ToDictionary
        // below both need. It starts at 1, and client rows leave IdPadre empty so they sit at the
        // root.
        long sigId = 1;
        var nodoCliente = new Dictionary<int, long>();        // IdCliente -> id de su nodo
        var filaCliente = new Dictionary<long, DataRow>();    // id de nodo -> su fila
        var extraPorVenta = new Dictionary<int, VentaEnCurso>();      // IdVenta -> su nodo
        var orden = new List<int>();                          // IdVenta, en el orden de lectura
        var avisos = new List<string>(); // lo que esta base no deja ver, para no engañar

        // ---- Las ventas ---------------------------------------------------
        using (var cmd = new SqlCommand(VentasClienteSql.Ventas(filtro), cnn, trx))
        {
            // Each query may take up to 180 seconds, since a long period can hold many sales.
            cmd.CommandTimeout = 180;
            parametros(cmd);
            using var dr = cmd.ExecuteReader();

            // El tipo de cliente se lee por nombre, no por índice: no todas las bases traen
            // la columna.
            int ixTipo = -1;
            // The column is matched without regard to case. -1 means this database does not return
            // it, and the type is left empty.
            for (int i = 0; i < dr.FieldCount; i++)
                if (string.Equals(dr.GetName(i), ColTipoCliente, StringComparison.OrdinalIgnoreCase)) ixTipo = i;

            while (dr.Read())
            {
                var idVenta = Convert.ToInt32(dr[ColIdVenta]);

                // El cliente se toma tal como quedó en la venta.
                int idCliente = Convert.ToInt32(dr["IdCliente"]);
                string cliente = Convert.ToString(dr["Cliente"]) ?? "";

                if (!nodoCliente.TryGetValue(idCliente, out long idNodoCliente))
                {
                    idNodoCliente = sigId++;
                    nodoCliente[idCliente] = idNodoCliente;

                    var f = tabla.NewRow();
                    f[ColId] = idNodoCliente;
                    f[ColConcepto] = cliente;
                    f[ColDocs] = 0;
                    f[ColCargo] = 0m; f[ColAbono] = 0m; f[ColSaldo] = 0m; f[ColNeta] = 0m; f[ColCredito] = 0m;
                    // The client type is taken from the first sale read for that client, and only
                    // on the client row.
                    if (ixTipo >= 0 && dr[ixTipo] != DBNull.Value)
                        f[ColTipoCliente] = Convert.ToString(dr[ixTipo]) ?? "";
                    tabla.Rows.Add(f);
                    filaCliente[idNodoCliente] = f;
                }

                var extra = new VentaEnCurso
                {
                    IdNodo = sigId++,
                    IdNodoCliente = idNodoCliente,
                    Total = dr["Total"] is DBNull ? 0m : Convert.ToDecimal(dr["Total"]),
                    Fecha = dr[ColFecha] is DBNull ? null : Convert.ToDateTime(dr[ColFecha]),
                };
                // The sale is kept by IdVenta so the later readers can find it, and orden keeps
                // the reading order for the final pass.
                extraPorVenta[idVenta] = extra;
                orden.Add(idVenta);

                // El Concepto es el folio de la venta.
                var row = tabla.NewRow();
                row[ColId] = extra.IdNodo;
                row[ColPadre] = idNodoCliente;
                row[ColConcepto] = Convert.ToString(dr["Folio"]) ?? "";
                row[ColDocumento] = "Nota de venta";
                // The sale row is labelled a cargo. Its amounts are filled only in the final pass,
                // after all of its movements have been read.
                row[ColTipo] = ColCargo;
                if (extra.Fecha.HasValue) row[ColFecha] = extra.Fecha.Value;
                row[ColDocs] = 0;
                row[ColIdVenta] = idVenta;
                tabla.Rows.Add(row);
            }
        }

        // With no sales nothing below could hang anywhere, so the other queries are skipped and
        // the totals stay at their defaults.
        if (extraPorVenta.Count == 0)
            return new ArbolVentas
            {
                Tabla = tabla,
                Resumen = "Sin ventas en el periodo con esos filtros.",
            };

        // ---- Los artículos de las ventas ------------------------------------
        if (articulos is not null)
        {
            string? avisoArt;
            // With the option on but no detail table, a warning replaces the breakdown. With the
            // table present, the reader may still add its own note about amounts.
            if (articulos.Disponible)
            {
                LeerArticulosDeVenta(cnn, trx, articulos, filtro, parametros, extraPorVenta);
                avisoArt = articulos.AvisoImporte;
            }
            else
            {
                avisoArt = "Esta base no guarda el renglón del ticket (dbo.DetalleVentas): no se puede " +
                           "desglosar por artículo.";
            }
            if (avisoArt is not null) avisos.Add(avisoArt);
        }

        // ---- Los pagos ----------------------------------------------------
        LeerPagos(cnn, trx, esq, filtro, parametros, extraPorVenta);

        // ---- Las devoluciones -----------------------------------------------
        LeerDevoluciones(cnn, trx, esq, filtro, parametros, extraPorVenta);

        // ---- Los reembolsos y los vales de devolución -----------------------
        var avisoReembolso = LeerReembolsos(cnn, trx, esq, filtro, parametros, extraPorVenta)
            ? null
            : "Esta base no liga el dinero de una devolución con su ticket: una devolución de contado " +
              "puede verse con saldo a favor del cliente.";
        if (avisoReembolso is not null) avisos.Add(avisoReembolso);
        LeerVales(cnn, trx, esq, filtro, parametros, extraPorVenta);

        // ---- Los pagos de movimientos de clientes ---------------------------
        LeerPagosMovimientoCliente(cnn, trx, esq, filtro, parametros, extraPorVenta);

        // ---- Los libros de cuentas por cobrar -------------------------------
        // Lo que mueve la deuda sin ser un pago ni una devolución: notas de crédito,
        // complementos de pago, bonificaciones, descuentos y otros cargos o abonos.
        var avisoLibro = LeerLibro(cnn, trx, esq, filtro, parametros, extraPorVenta)
            ? null
            : "Esta base no tiene el libro de cuentas por cobrar con su venta: no se ven notas de " +
              "crédito, complementos de pago ni ajustes.";
        if (avisoLibro is not null) avisos.Add(avisoLibro);

        // ---- El estado fiscal -----------------------------------------------
        var avisoCfdi = LeerCfdi(cnn, trx, esq, filtro, parametros, extraPorVenta)
            ? null
            : "Esta base no tiene cómo ligar una factura con su venta: no se ve si el ticket está " +
              "facturado.";
        if (avisoCfdi is not null) avisos.Add(avisoCfdi);

        // ---- El saldo de cada documento, y el del cliente -----------------
        // Al final, cuando ya están todos sus renglones: el saldo no se sabe hasta terminar
        // el documento, y el del cliente suma los saldos de sus documentos.
        var filas = tabla.AsEnumerable().ToDictionary(r => Convert.ToInt64(r[ColId]));
        decimal totCargos = 0, totAbonos = 0, totSaldo = 0, totNeta = 0, totCredito = 0;
        int totArticulos = 0;
        foreach (var idVenta in orden)
        {
            var venta = extraPorVenta[idVenta];

            // Each sale is walked on its own, from its total, its date and its movements. The
            // figures it returns are written to the sale row and then added to its client.
            var saldo = SaldoDocumentoVenta.Recorrer(venta.Total, venta.Fecha, venta.Movimientos);

            var fila = filas[venta.IdNodo];
            fila[ColCargo] = saldo.Cargos;
            fila[ColAbono] = saldo.Abonos;
            fila[ColSaldo] = saldo.SaldoFinal;
            fila[ColNeta] = saldo.VentaNeta;
            fila[ColCredito] = saldo.Credito;

            // Un nodo «Artículos» bajo la venta, antes de sus movimientos, con un hijo por
            // artículo.
            if (venta.Articulos.Count > 0)
            {
                decimal tCantidad = 0, tDescuento = 0, tImporte = 0;
                // The group node adds up quantity, discount and amount for the sale's articles.
                // The price is not summed, since adding unit prices means nothing.
                foreach (var a in venta.Articulos) { tCantidad += a.Cantidad; tDescuento += a.Descuento; tImporte += a.Importe; }

                var idArticulos = sigId++;
                var filaArt = tabla.NewRow();
                filaArt[ColId] = idArticulos;
                filaArt[ColPadre] = venta.IdNodo;
                filaArt[ColConcepto] = venta.Articulos.Count == 1 ? "Artículos (1)" : $"Artículos ({venta.Articulos.Count})";
                filaArt[ColDocumento] = "Artículos";
                filaArt[ColCantidad] = tCantidad; filaArt[ColDescuento] = tDescuento; filaArt[ColImporte] = tImporte;
                tabla.Rows.Add(filaArt);

                foreach (var a in venta.Articulos)
                {
                    var filaHijo = tabla.NewRow();
                    filaHijo[ColId] = sigId++; filaHijo[ColPadre] = idArticulos;
                    // An article without a key shows only its name.
                    filaHijo[ColConcepto] = a.Clave.Length > 0 ? a.Clave + " · " + a.Nombre : a.Nombre;
                    filaHijo[ColDocumento] = "Artículo";
                    filaHijo[ColCantidad] = a.Cantidad; filaHijo[ColPrecio] = a.Precio;
                    filaHijo[ColDescuento] = a.Descuento; filaHijo[ColImporte] = a.Importe;
                    tabla.Rows.Add(filaHijo);
                }
                // Only sales that had articles add to the count.
                totArticulos += venta.Articulos.Count;
            }

            // Un nodo por movimiento, en el orden del recorrido: así se ve qué se fue
            // cobrando después y el saldo tras cada uno.
            foreach (var r in saldo.Renglones)
            {
                // Rotulos and Movimientos are filled side by side by VentaEnCurso.Agregar, so
                // r.Indice, the position of the movement as it was read, picks out that movement's
                // own label even after the walk has reordered the rows by date.
                var rotulo = venta.Rotulos[r.Indice];

                var fila2 = tabla.NewRow();
                fila2[ColId] = sigId++;
                fila2[ColPadre] = venta.IdNodo;
                fila2[ColConcepto] = rotulo.Concepto;
                fila2[ColDocumento] = rotulo.Documento;
                fila2[ColTipo] = rotulo.Tipo;
                if (r.Movimiento.Fecha.HasValue) fila2[ColFecha] = r.Movimiento.Fecha.Value;
                // El efecto de CADA renglón aparte.
                fila2[ColCargo] = r.Efecto.Cargo;
                fila2[ColAbono] = r.Efecto.Abono;
                fila2[ColSaldo] = r.Saldo;
                // «Venta neta»: lo regresado, con su signo; un pago no la mueve.
                fila2[ColNeta] = -r.Efecto.Regresado;
                fila2[ColCredito] = r.Efecto.Credito;
                tabla.Rows.Add(fila2);
            }

            // Y el cliente suma su parte en su propia fila.
            var fCliente = filaCliente[venta.IdNodoCliente];
            // Client rows start at 0m when they are created, so each sale only adds its part.
            // ColDocs counts the sales added.
            fCliente[ColCargo] = Dec(fCliente[ColCargo]) + saldo.Cargos;
            fCliente[ColAbono] = Dec(fCliente[ColAbono]) + saldo.Abonos;
            fCliente[ColSaldo] = Dec(fCliente[ColSaldo]) + saldo.SaldoFinal;
            fCliente[ColNeta] = Dec(fCliente[ColNeta]) + saldo.VentaNeta;
            fCliente[ColCredito] = Dec(fCliente[ColCredito]) + saldo.Credito;
            fCliente[ColDocs] = Convert.ToInt32(fCliente[ColDocs]) + 1;

            totCargos += saldo.Cargos; totAbonos += saldo.Abonos; totSaldo += saldo.SaldoFinal;
            totNeta += saldo.VentaNeta; totCredito += saldo.Credito;
        }

        TipoClienteReporte.Canonizar(tabla, ColTipoCliente);

        // The article count is shown only when the breakdown could actually be read.
        var resumen = $"{nodoCliente.Count} cliente(s), {extraPorVenta.Count} venta(s)"
                    + (articulos is { Disponible: true } ? $", {totArticulos} artículo(s)" : "") + ".   "
                    + $"Cargos: {Dinero(totCargos)}   Abonos: {Dinero(totAbonos)}   Saldo: {Dinero(totSaldo)}   "
                    + $"Venta neta: {Dinero(totNeta)}   A crédito: {Dinero(totCredito)}";
        // The warnings go on their own line below the totals.
        if (avisos.Count > 0) resumen += Environment.NewLine + string.Join(" ", avisos);

        return new ArbolVentas
        {
            Tabla = tabla, Clientes = nodoCliente.Count, Ventas = extraPorVenta.Count,
            Cargos = totCargos, Abonos = totAbonos, Saldo = totSaldo,
            VentaNeta = totNeta, Credito = totCredito, Articulos = totArticulos,
            Avisos = avisos, Resumen = resumen,
        };
    }

    // =====================================================================
    //  Lectura y construcción de la tabla
    // =====================================================================

    private static DataTable NuevaTabla()
    {
        var t = new DataTable();
        t.Columns.AddRange(new[]
        {
            new DataColumn(ColId,       typeof(long)),
            new DataColumn(ColPadre,    typeof(long)),
            new DataColumn(ColConcepto, typeof(string)),
            new DataColumn(ColDocumento,typeof(string)),
            new DataColumn(ColTipo,     typeof(string)),
            new DataColumn(ColFecha,    typeof(DateTime)),
            new DataColumn(ColDocs,     typeof(int)),
            new DataColumn(ColCargo,    typeof(decimal)),
            new DataColumn(ColAbono,    typeof(decimal)),
            new DataColumn(ColSaldo,    typeof(decimal)),
            new DataColumn(ColNeta,     typeof(decimal)),
            new DataColumn(ColCredito,  typeof(decimal)),
            new DataColumn(ColIdVenta,  typeof(int)),
            new DataColumn(ColTipoCliente, typeof(string)),
            new DataColumn(ColCantidad, typeof(decimal)),
            new DataColumn(ColPrecio,   typeof(decimal)),
            new DataColumn(ColDescuento,typeof(decimal)),
            new DataColumn(ColImporte,  typeof(decimal)),
        });
        return t;
    }

    /// <summary>Lee una consulta de renglones y entrega cada uno a la venta que trae, si
    /// está en el árbol. Es la misma lectura para pagos, devoluciones, reembolsos, vales,
    /// libros, facturas y artículos.</summary>
    ///
    /// <remarks>Devuelve <c>false</c> si esta base no tiene consulta para ello.</remarks>
    private static bool LeerRenglones(
        SqlConnection cnn, SqlTransaction? trx, string? sql,
        Action<SqlCommand> parametros,
        Dictionary<int, VentaEnCurso> ventas,
        Action<SqlDataReader, VentaEnCurso> leer)
    {
        // A null query means this database has nothing to read for this kind of row. The caller
        // turns the false into a warning in the status line.
        if (sql is null) return false;

        using var cmd = new SqlCommand(sql, cnn, trx);
        cmd.CommandTimeout = 180;
        parametros(cmd);
        using var dr = cmd.ExecuteReader();

        while (dr.Read())
        {
            var idVenta = Convert.ToInt32(dr[ColIdVenta]);
            // A row whose sale is not in the tree, for example one outside the filter, is dropped
            // without a warning.
            if (ventas.TryGetValue(idVenta, out var extra)) leer(dr, extra);
        }
        return true;
    }

    /// <summary>Los cobros de cada venta, como nodos del árbol.</summary>
    private static void LeerPagos(
        SqlConnection cnn, SqlTransaction? trx, VentasClienteSql.Esquema? esq, string filtro,
        Action<SqlCommand> parametros, Dictionary<int, VentaEnCurso> ventas)
    {
        LeerRenglones(cnn, trx, VentasClienteSql.Pagos(esq, filtro), parametros, ventas, (dr, extra) =>
        {
            // Un pago devuelto no se cobró y no entra al reporte.
            var tipoPago = (Convert.ToString(dr["TipoPago"]) ?? "PAGO").Trim();
            // A returned payment was never collected, so it adds no row at all.
            if (tipoPago == "DEVUELTO") return;

            var esCredito = Convert.ToInt32(dr["EsCredito"]) == 1;
            var monto = dr["Monto"] is DBNull ? 0m : Convert.ToDecimal(dr["Monto"]);
            var forma = Convert.ToString(dr["Forma"]) ?? "";
            var referencia = (Convert.ToString(dr["Referencia"]) ?? "").Trim();
            DateTime? fecha = dr[ColFecha] is DBNull ? null : Convert.ToDateTime(dr[ColFecha]);
            var secuencia = Convert.ToInt64(dr["Secuencia"]);

            // The reference is appended only when there is one, so a row never ends in a dangling
            // separator.
            var forma_referencia = referencia.Length > 0 ? forma + " · " + referencia : forma;

            // La forma a crédito no es dinero que entró: se rotula como crédito otorgado.
            if (esCredito)
            {
                // Payment on credit is recorded as a VALE row with an empty type, so it is
                // labelled neither cargo nor abono.
                extra.Agregar(new MovimientoVenta(RenglonVenta.CreditoOtorgado, fecha, secuencia, monto, EsCargo: false),
                              new Rotulo(forma, "Crédito otorgado", ""));
                return;
            }
            // El cambio es dinero que salió.
            if (tipoPago == "CAMBIO")
            {
                extra.Agregar(new MovimientoVenta(RenglonVenta.CambioEntregado, fecha, secuencia, monto, EsCargo: false),
                              new Rotulo(forma_referencia, "Cambio entregado", ColAbono));
                return;
            }
            // An empty type counts as a plain payment. Any other type is shown by its own name in
            // capitals, for example "ANTICIPO" becomes "Anticipo".
            var esPago = tipoPago is "PAGO" or "";
            extra.Agregar(new MovimientoVenta(RenglonVenta.Cobro, fecha, secuencia, monto, EsCargo: false),
                          new Rotulo(forma_referencia, esPago ? "Pago" : Capitalizar(tipoPago), ColAbono));
        });
    }

    /// <summary>Las devoluciones de cada venta, ya valuadas, como nodos del árbol.</summary>
    private static void LeerDevoluciones(
        SqlConnection cnn, SqlTransaction? trx, VentasClienteSql.Esquema? esq, string filtro,
        Action<SqlCommand> parametros, Dictionary<int, VentaEnCurso> ventas)
    {
        // This reader requires a schema here. It is skipped when the database has no inventory
        // movements, or when the probe finds no kardex.
        if (!esq!.MovInv) return;

        var col = DevolucionValuacionService.Sondear(cnn, trx);
        if (col is not { Kardex: true }) return;

        foreach (var (idVenta, devs) in DevolucionValuacionService.ValuarHistorial(
                     cnn, trx, col,
                     VentasClienteSql.VentasDelFiltro(filtro),
                     parametros, 180))
        {
            if (!ventas.TryGetValue(idVenta, out var extra)) continue;

            // Un nodo por folio de devolución, con la suma de sus renglones.
            foreach (var grupo in devs.GroupBy(d => d.Movimiento.Folio))
            {
                // The first movement of the group gives the id used as the sequence for ordering.
                var movimiento = grupo.First().Movimiento;
                var fecha = grupo.Min(d => d.Movimiento.Fecha);
                var importe = grupo.Sum(d => d.ImporteConRespaldo);

                var etiqueta = string.IsNullOrWhiteSpace(grupo.Key) ? "Devolución"
                    : grupo.Key;

                extra.Agregar(new MovimientoVenta(RenglonVenta.Devolucion, fecha, movimiento.Id, importe, EsCargo: false),
                              new Rotulo(etiqueta, "Devolución", ColAbono));
            }
        }
    }

    /// <summary>Los artículos de cada venta, para el desglose «por artículo».</summary>
    private static void LeerArticulosDeVenta(
        SqlConnection cnn, SqlTransaction? trx, VentasClienteSql.EsquemaArticulos articulos,
        string filtro, Action<SqlCommand> parametros, Dictionary<int, VentaEnCurso> ventas)
    {
        LeerRenglones(cnn, trx, VentasClienteSql.Articulos(articulos, filtro), parametros, ventas, (dr, extra) =>
        {
            extra.Articulos.Add(new ArticuloVenta(
                (Convert.ToString(dr["Clave"]) ?? "").Trim(),
                (Convert.ToString(dr["Articulo"]) ?? "").Trim(),
                dr[ColCantidad] is DBNull ? 0m : Convert.ToDecimal(dr[ColCantidad]),
                dr[ColPrecio] is DBNull ? 0m : Convert.ToDecimal(dr[ColPrecio]),
                dr[ColDescuento] is DBNull ? 0m : Convert.ToDecimal(dr[ColDescuento]),
                dr[ColImporte] is DBNull ? 0m : Convert.ToDecimal(dr[ColImporte])));
        });
    }

    /// <summary>El dinero que se le regresó al cliente por una devolución. <c>true</c> si
    /// esta base lo liga a su ticket.</summary>
    private static bool LeerReembolsos(
        SqlConnection cnn, SqlTransaction? trx, VentasClienteSql.Esquema? esq, string filtro,
        Action<SqlCommand> parametros, Dictionary<int, VentaEnCurso> ventas)
    {
        return LeerRenglones(cnn, trx, VentasClienteSql.Reembolsos(esq, filtro), parametros, ventas, (dr, extra) =>
        {
            var forma = Convert.ToString(dr["Forma"]) ?? "";
            var monto = dr["Monto"] is DBNull ? 0m : Convert.ToDecimal(dr["Monto"]);
            var fecha = dr[ColFecha] is DBNull ? null : (DateTime?)Convert.ToDateTime(dr[ColFecha]);

            extra.Agregar(new MovimientoVenta(RenglonVenta.Reembolso, fecha, Convert.ToInt64(dr["Secuencia"]), monto, EsCargo: false),
                          new Rotulo(forma, "Reembolso", ColAbono));
        });
    }

    private static void LeerVales(
        SqlConnection cnn, SqlTransaction? trx, VentasClienteSql.Esquema? esq, string filtro,
        Action<SqlCommand> parametros, Dictionary<int, VentaEnCurso> ventas)
    {
        LeerRenglones(cnn, trx, VentasClienteSql.Vales(esq, filtro), parametros, ventas, (dr, extra) =>
        {
            var codigo = (Convert.ToString(dr["Codigo"]) ?? "").Trim();
            var fecha = dr[ColFecha] is DBNull ? null : (DateTime?)Convert.ToDateTime(dr[ColFecha]);
            var importe = dr[ColImporte] is DBNull ? 0m : Convert.ToDecimal(dr[ColImporte]);

            // Returned vouchers are always labelled abono, with "Vale" standing in when no code is
            // present.
            extra.Agregar(new MovimientoVenta(RenglonVenta.ValeDevolucion, fecha, Convert.ToInt64(dr["Secuencia"]), importe, EsCargo: false),
                          // El vale no trae forma de cobro: se rotula con su código.
                          new Rotulo(codigo.Length > 0 ? codigo : "Vale", "Vale de devolución", ColAbono));
        });
    }

    /// <summary>Los pagos de los movimientos de clientes, como nodos del árbol.</summary>
    private static void LeerPagosMovimientoCliente(
        SqlConnection cnn, SqlTransaction? trx, VentasClienteSql.Esquema? esq, string filtro,
        Action<SqlCommand> parametros, Dictionary<int, VentaEnCurso> ventas)
    {
        LeerRenglones(cnn, trx, VentasClienteSql.PagosMovimientoCliente(esq, filtro), parametros, ventas, (dr, extra) =>
        {
            extra.Agregar(new MovimientoVenta(RenglonVenta.PagoMovimientoCliente, dr[ColFecha] is DBNull ? null : (DateTime?)Convert.ToDateTime(dr[ColFecha]),
                                              Convert.ToInt64(dr["Secuencia"]), dr["Monto"] is DBNull ? 0m : Convert.ToDecimal(dr["Monto"]), EsCargo: false),
                          new Rotulo(Convert.ToString(dr["Forma"]) ?? "", "Pago (Movimientos de clientes)", ColAbono));
        });
    }

    /// <summary>Las partidas del libro de cuentas por cobrar que cuelgan de cada venta:
    /// complementos de pago, notas de crédito, descuentos, bonificaciones y otros cargos o
    /// abonos. <c>true</c> si esta base tiene el libro ligado a su venta.</summary>
    private static bool LeerLibro(
        SqlConnection cnn, SqlTransaction? trx, VentasClienteSql.Esquema? esq, string filtro,
        Action<SqlCommand> parametros, Dictionary<int, VentaEnCurso> ventas)
    {
        return LeerRenglones(cnn, trx, VentasClienteSql.Libro(esq, filtro), parametros, ventas, (dr, extra) =>
        {
            var concepto = (Convert.ToString(dr[ColConcepto]) ?? "").Trim();
            var tipoMov = (Convert.ToString(dr["TipoMovimiento"]) ?? "").Trim();
            var referencia = (Convert.ToString(dr["Referencia"]) ?? "").Trim();
            var fecha = dr[ColFecha] is DBNull ? null : (DateTime?)Convert.ToDateTime(dr[ColFecha]);
            var secuencia = Convert.ToInt64(dr["Secuencia"]);
            var monto = dr["Monto"] is DBNull ? 0m : Convert.ToDecimal(dr["Monto"]);
            var naturaleza = CobranzaSaldoCalculo.Clasificar(concepto, tipoMov);

            // Lo que no mueve el saldo no se cuelga.
            if (naturaleza == CobranzaSaldoCalculo.Naturaleza.Neutro) return;

            // Only two concepts have their own kind of row. Everything else from the ledger is
            // handled as other income.
            var renglon = concepto switch
            {
                "ComplementoPago" => RenglonVenta.ComplementoPago,
                "NotaCredito" => RenglonVenta.NotaCredito,
                _ => RenglonVenta.AjusteLibro,
            };
            var nombre = NombreDelConcepto(concepto);
            var esCargo = naturaleza == CobranzaSaldoCalculo.Naturaleza.Cargo;

            // Among these readers only the ledger passes llevaAlCliente as true, and only for
            // entries classified as cargo. The label's type follows the same classification.
            extra.Agregar(new MovimientoVenta(renglon, fecha, secuencia, monto, EsCargo: esCargo),
                          new Rotulo(referencia.Length > 0 ? referencia : nombre, nombre, esCargo ? ColCargo : ColAbono));
        });
    }

    /// <summary>Las facturas y notas de crédito fiscales de cada venta. <c>true</c> si esta
    /// base liga la factura con su venta.</summary>
    private static bool LeerCfdi(
        SqlConnection cnn, SqlTransaction? trx, VentasClienteSql.Esquema? esq, string filtro,
        Action<SqlCommand> parametros, Dictionary<int, VentaEnCurso> ventas)
    {
        return LeerRenglones(cnn, trx, VentasClienteSql.Cfdi(esq, filtro), parametros, ventas, (dr, extra) =>
        {
            var esNc = Convert.ToInt32(dr["EsNc"]) == 1;
            var esGlobal = Convert.ToInt32(dr["EsGlobal"]) == 1;

            // Invoices carry an empty type: they record that the sale was invoiced, and their
            // label is neither cargo nor abono.
            extra.Agregar(new MovimientoVenta(esNc ? RenglonVenta.NotaCreditoCfdi : RenglonVenta.Factura,
                                              dr[ColFecha] is DBNull ? null : (DateTime?)Convert.ToDateTime(dr[ColFecha]),
                                              Convert.ToInt64(dr["Secuencia"]), dr["Total"] is DBNull ? 0m : Convert.ToDecimal(dr["Total"]),
                                              EsCargo: false),
                          new Rotulo(Convert.ToString(dr[ColDocumento]) ?? "",
                                     esNc ? "Nota de crédito (CFDI)" : esGlobal ? "Factura global" : "Factura", ""));
        });
    }

    /// <summary>
    /// Unknown concepts are shown exactly as stored.
    /// </summary>
    private static string NombreDelConcepto(string concepto) => concepto switch
    {
        "ComplementoPago" => "Complemento de pago",
        "NotaCredito" => "Nota de crédito",
        "Descuento" => "Descuento",
        "Bonificacion" => "Bonificación",
        "OtrosAbonos" => "Otros abonos",
        "OtrosCargos" => "Otros cargos",
        _ => concepto
    };

    /// <summary>Pasa la primera letra a mayúscula y deja el resto en minúsculas
    /// (<c>EFECTIVO</c> a <c>Efectivo</c>). No valida la cadena: tan solo la presenta, y si
    /// llega vacía la devuelve igual.</summary>
    private static string Capitalizar(string s) => s.Length == 0
        ? s
        : char.ToUpperInvariant(s[0]) + s[1..].ToLowerInvariant();

    /// <summary>Un valor del árbol como decimal, con el faltante en cero.</summary>
    private static decimal Dec(object? v) => v is null || v == DBNull.Value ? 0m : Convert.ToDecimal(v);

    /// <summary>
    /// Invariant culture keeps the symbol and separators the same whatever the machine's regional
    /// settings are, matching the "$#,##0.00" used in the columns.
    /// </summary>
    private static string Dinero(decimal v) => v.ToString("$#,##0.00", System.Globalization.CultureInfo.InvariantCulture);

    // =====================================================================
    //  Artículos
    // =====================================================================

    /// <summary>Muestra u oculta las columnas de los artículos.</summary>
    ///
    /// <remarks>
    /// Se ocultan al volver a apagar la casilla, porque se quedarían vacías.
    /// </remarks>
    private void MostrarColumnasDeArticulo(bool mostrar)
    {
        foreach (var col in new[] { colCantidad, colPrecio, colDescuento, colImporte })
            col.Visible = mostrar;
    }

    private void Arbol_CustomDrawNodeCell(object? sender, DevExpress.XtraTreeList.CustomDrawNodeCellEventArgs e)
    {
        if (e.Column == null) return;

        // En las columnas de importe y cantidad los ceros se dejan en blanco.
        var mostrarCiega = e.Column.FieldName switch
        {
            ColCargo or ColAbono or ColNeta or ColDescuento or ColDocs or ColCredito
                or ColImporte or ColCantidad or ColPrecio => true,
            _ => false,
        };
        if (!mostrarCiega) return;

        var valor = e.Node?.GetValue(e.Column);
        // Only a real zero is blanked. An empty cell, and any non-zero value, keeps its normal
        // text.
        if (valor is null || valor == DBNull.Value || Dec(valor) != 0m) return;
        e.CellText = string.Empty;
    }

    protected override void Dispose(bool disposing)
    {
        // Only the designer's container is released here. The connections are disposed by their
        // using blocks.
        if (disposing && components is not null) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        arbol = new DevExpress.XtraTreeList.TreeList();
        colConcepto = new DevExpress.XtraTreeList.Columns.TreeListColumn();
        colDocumento = new DevExpress.XtraTreeList.Columns.TreeListColumn();
        colTipo = new DevExpress.XtraTreeList.Columns.TreeListColumn();
        colFecha = new DevExpress.XtraTreeList.Columns.TreeListColumn();
        colDocumentos = new DevExpress.XtraTreeList.Columns.TreeListColumn();
        colCargo = new DevExpress.XtraTreeList.Columns.TreeListColumn();
        colAbono = new DevExpress.XtraTreeList.Columns.TreeListColumn();
        colSaldo = new DevExpress.XtraTreeList.Columns.TreeListColumn();
        colVentaNeta = new DevExpress.XtraTreeList.Columns.TreeListColumn();
        colCredito = new DevExpress.XtraTreeList.Columns.TreeListColumn();
        colTipoCliente = new DevExpress.XtraTreeList.Columns.TreeListColumn();
        colCantidad = new DevExpress.XtraTreeList.Columns.TreeListColumn();
        colPrecio = new DevExpress.XtraTreeList.Columns.TreeListColumn();
        colDescuento = new DevExpress.XtraTreeList.Columns.TreeListColumn();
        colImporte = new DevExpress.XtraTreeList.Columns.TreeListColumn();
        flujoFiltros = new FlowLayoutPanel();
        lblCliente = new LabelControl();
        lkpCliente = new LookUpEdit();
        chkPublico = new CheckEdit();
        lblTipoCliente = new LabelControl();
        cboTipoCliente = new ComboBoxEdit();
        chkPorArticulo = new CheckEdit();
        lblEstado = new LabelControl();
        ((System.ComponentModel.ISupportInitialize)arbol).BeginInit();
        flujoFiltros.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)lkpCliente.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)chkPublico.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)cboTipoCliente.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)chkPorArticulo.Properties).BeginInit();
        SuspendLayout();
        // 
        // arbol
        // 
        arbol.Columns.AddRange(new DevExpress.XtraTreeList.Columns.TreeListColumn[] { colConcepto, colDocumento, colTipo, colFecha, colDocumentos, colCargo, colAbono, colSaldo, colVentaNeta, colCredito, colTipoCliente, colCantidad, colPrecio, colDescuento, colImporte });
        arbol.Dock = DockStyle.Fill;
        arbol.KeyFieldName = ColId;
        arbol.Location = new Point(0, 30);
        arbol.Name = "arbol";
        // Solo lectura: un reporte no edita, y sin esto se podía renombrar un cliente desde aquí.
        arbol.OptionsBehavior.Editable = false;
        arbol.OptionsBehavior.PopulateServiceColumns = false;
        arbol.OptionsFind.AllowFindPanel = true;
        arbol.OptionsView.ShowIndicator = false;
        arbol.ParentFieldName = "IdPadre";
        arbol.Size = new Size(1280, 634);
        arbol.TabIndex = 1;
        arbol.CustomDrawNodeCell += Arbol_CustomDrawNodeCell;
        // 
        // colConcepto
        // 
        colConcepto.Caption = "Cliente / documento";
        colConcepto.FieldName = ColConcepto;
        colConcepto.Name = "colConcepto";
        colConcepto.OptionsColumn.AllowEdit = false;
        colConcepto.Visible = true;
        colConcepto.VisibleIndex = 0;
        colConcepto.Width = 260;
        // 
        // colDocumento
        // 
        colDocumento.Caption = ColDocumento;
        colDocumento.FieldName = ColDocumento;
        colDocumento.Name = "colDocumento";
        colDocumento.OptionsColumn.AllowEdit = false;
        colDocumento.Visible = true;
        colDocumento.VisibleIndex = 1;
        colDocumento.Width = 150;
        // 
        // colTipo
        // 
        colTipo.Caption = ColTipo;
        colTipo.FieldName = ColTipo;
        colTipo.Name = "colTipo";
        colTipo.OptionsColumn.AllowEdit = false;
        colTipo.Visible = true;
        colTipo.VisibleIndex = 2;
        colTipo.Width = 60;
        // 
        // colFecha
        // 
        colFecha.Caption = ColFecha;
        colFecha.FieldName = ColFecha;
        colFecha.Format.FormatString = "dd/MM/yyyy hh:mm tt";
        colFecha.Format.FormatType = DevExpress.Utils.FormatType.DateTime;
        colFecha.Name = "colFecha";
        colFecha.OptionsColumn.AllowEdit = false;
        colFecha.Visible = true;
        colFecha.VisibleIndex = 3;
        colFecha.Width = 130;
        // 
        // colDocumentos
        // 
        colDocumentos.Caption = ColDocs;
        colDocumentos.FieldName = ColDocs;
        colDocumentos.Format.FormatString = "#,##0";
        colDocumentos.Format.FormatType = DevExpress.Utils.FormatType.Numeric;
        colDocumentos.Name = "colDocumentos";
        colDocumentos.OptionsColumn.AllowEdit = false;
        colDocumentos.Visible = true;
        colDocumentos.VisibleIndex = 4;
        colDocumentos.Width = 75;
        // 
        // colCargo
        // 
        colCargo.Caption = ColCargo;
        colCargo.FieldName = ColCargo;
        colCargo.Name = "colCargo";
        colCargo.OptionsColumn.AllowEdit = false;
        colCargo.Visible = true;
        colCargo.VisibleIndex = 5;
        colCargo.Width = 95;
        // 
        // colAbono
        // 
        colAbono.Caption = ColAbono;
        colAbono.FieldName = ColAbono;
        colAbono.Name = "colAbono";
        colAbono.OptionsColumn.AllowEdit = false;
        colAbono.ToolTip = "Lo que baja lo que se debe de la venta. En negativo, el dinero que se le regresó al cliente (el cambio, el reembolso o el vale de una devolución).";
        colAbono.Visible = true;
        colAbono.VisibleIndex = 6;
        colAbono.Width = 95;
        // 
        // colSaldo
        // 
        colSaldo.Caption = ColSaldo;
        colSaldo.FieldName = ColSaldo;
        colSaldo.Name = "colSaldo";
        colSaldo.OptionsColumn.AllowEdit = false;
        colSaldo.ToolTip = "Lo que falta cobrar de la venta DESPUÉS de cada renglón, en orden de fecha, como un estado de cuenta bancario; en negativo, lo que se le debe al cliente por ella. El renglón de la venta dice en qué quedó y el del cliente suma sus ventas del periodo. No es el saldo de su cuenta: ése lo da Clientes → Estado de cuenta.";
        colSaldo.Visible = true;
        colSaldo.VisibleIndex = 7;
        colSaldo.Width = 95;
        // 
        // colVentaNeta
        // 
        colVentaNeta.Caption = "Venta neta";
        colVentaNeta.FieldName = ColNeta;
        colVentaNeta.Name = "colVentaNeta";
        colVentaNeta.OptionsColumn.AllowEdit = false;
        colVentaNeta.ToolTip = "Lo que de verdad se vendió: la venta menos lo que regresó (devoluciones y notas de crédito). Un pago no la baja.";
        colVentaNeta.Visible = true;
        colVentaNeta.VisibleIndex = 8;
        colVentaNeta.Width = 95;
        //
        // colCredito
        //
        colCredito.Caption = "Crédito";
        colCredito.FieldName = ColCredito;
        colCredito.Name = "colCredito";
        colCredito.OptionsColumn.AllowEdit = false;
        colCredito.ToolTip = "Cuánto se fió al vender: el total menos lo cobrado el mismo día. Es informativo y no suma a Cargo ni a Abono.";
        colCredito.Visible = true;
        colCredito.VisibleIndex = 9;
        colCredito.Width = 95;
        // 
        // flujoFiltros
        // 
        flujoFiltros.AutoSize = true;
        flujoFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flujoFiltros.Controls.Add(lblCliente);
        flujoFiltros.Controls.Add(lkpCliente);
        flujoFiltros.Controls.Add(chkPublico);
        flujoFiltros.Controls.Add(lblTipoCliente);
        flujoFiltros.Controls.Add(cboTipoCliente);
        flujoFiltros.Controls.Add(chkPorArticulo);
        flujoFiltros.Dock = DockStyle.Top;
        flujoFiltros.Location = new Point(0, 0);
        flujoFiltros.Name = "flujoFiltros";
        flujoFiltros.Padding = new Padding(5, 2, 5, 2);
        flujoFiltros.Size = new Size(1280, 30);
        flujoFiltros.TabIndex = 0;
        //
        // lblCliente
        //
        lblCliente.Margin = new Padding(3, 7, 3, 3);
        lblCliente.Name = "lblCliente";
        lblCliente.Size = new Size(37, 13);
        lblCliente.TabIndex = 0;
        lblCliente.Text = "Cliente:";
        //
        // lkpCliente
        //
        lkpCliente.Margin = new Padding(3);
        lkpCliente.Name = "lkpCliente";
        lkpCliente.Properties.NullText = "(Todos los clientes)";
        lkpCliente.Size = new Size(240, 20);
        lkpCliente.TabIndex = 1;
        lkpCliente.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        //
        // chkPublico
        //
        chkPublico.EditValue = true;
        chkPublico.Margin = new Padding(12, 3, 3, 3);
        chkPublico.Name = "chkPublico";
        chkPublico.Properties.Caption = "Incluir público en general";
        chkPublico.Size = new Size(190, 20);
        chkPublico.TabIndex = 2;
        chkPublico.ToolTip = "Los tickets sin cliente identificado. Se agrupan en un solo renglón; en una tienda de mostrador son la mayoría y pueden tapar a los clientes con nombre.";
        //
        // colTipoCliente
        //
        colTipoCliente.Caption = "Tipo de cliente";
        colTipoCliente.FieldName = ColTipoCliente;
        colTipoCliente.Name = "colTipoCliente";
        colTipoCliente.OptionsColumn.AllowEdit = false;
        colTipoCliente.ToolTip = "El tipo capturado en la ficha del cliente. Solo en su renglón: sus documentos son del mismo cliente.";
        colTipoCliente.Visible = true;
        colTipoCliente.VisibleIndex = 10;
        colTipoCliente.Width = 110;
        //
        // colCantidad
        //
        colCantidad.Caption = "Cantidad";
        colCantidad.FieldName = ColCantidad;
        colCantidad.Format.FormatString = "#,##0.####";
        colCantidad.Format.FormatType = DevExpress.Utils.FormatType.Numeric;
        colCantidad.Name = "colCantidad";
        colCantidad.OptionsColumn.AllowEdit = false;
        colCantidad.ToolTip = "Las piezas del renglón del ticket. Solo en los artículos y en su nodo.";
        colCantidad.Width = 80;
        //
        // colPrecio
        //
        colPrecio.Caption = "Precio";
        colPrecio.FieldName = ColPrecio;
        colPrecio.Name = "colPrecio";
        colPrecio.OptionsColumn.AllowEdit = false;
        colPrecio.ToolTip = "El precio unitario con que se vendió, tal como el ticket lo congeló.";
        colPrecio.Width = 90;
        //
        // colDescuento
        //
        colDescuento.Caption = "Descuento";
        colDescuento.FieldName = ColDescuento;
        colDescuento.Name = "colDescuento";
        colDescuento.OptionsColumn.AllowEdit = false;
        colDescuento.ToolTip = "Lo que se rebajó en ese renglón.";
        colDescuento.Width = 90;
        //
        // colImporte
        //
        colImporte.Caption = "Importe";
        colImporte.FieldName = ColImporte;
        colImporte.Name = "colImporte";
        colImporte.OptionsColumn.AllowEdit = false;
        colImporte.ToolTip = "Lo que costó ese renglón. NO suma a Cargo ni a Abono: el cargo de la venta ya es su total, y sumarlo otra vez cobraría dos veces el mismo documento.";
        colImporte.Width = 95;
        // 
        // lblTipoCliente
        // 
        lblTipoCliente.Margin = new Padding(12, 7, 3, 3);
        lblTipoCliente.Name = "lblTipoCliente";
        lblTipoCliente.Size = new Size(73, 13);
        lblTipoCliente.TabIndex = 3;
        lblTipoCliente.Text = "Tipo de cliente:";
        // 
        // cboTipoCliente
        // 
        cboTipoCliente.Margin = new Padding(3);
        cboTipoCliente.Name = "cboTipoCliente";
        cboTipoCliente.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
        cboTipoCliente.Size = new Size(150, 20);
        cboTipoCliente.TabIndex = 4;
        cboTipoCliente.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        //
        // chkPorArticulo
        //
        chkPorArticulo.Margin = new Padding(12, 3, 3, 3);
        chkPorArticulo.Name = "chkPorArticulo";
        chkPorArticulo.Properties.Caption = "Incluir por artículo";
        chkPorArticulo.Size = new Size(150, 20);
        chkPorArticulo.TabIndex = 5;
        chkPorArticulo.ToolTip = "Cuelga de cada documento un nodo «Artículos» con lo que el cliente se llevó, con su cantidad, su precio, su descuento y su importe. Es una consulta más y muchos renglones, así que se pide cuando hace falta.";
        //
        // lblEstado
        //
        lblEstado.Appearance.ForeColor = SystemColors.GrayText;
        lblEstado.Appearance.Options.UseForeColor = true;
        lblEstado.Appearance.Options.UseTextOptions = true;
        lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblEstado.Dock = DockStyle.Bottom;
        lblEstado.Location = new Point(0, 664);
        lblEstado.Name = "lblEstado";
        lblEstado.Padding = new Padding(8, 4, 8, 4);
        lblEstado.Size = new Size(1280, 36);
        lblEstado.TabIndex = 2;
        lblEstado.Text = TextoInicial;
        // 
        // FrmReporteVentasCliente
        //
        AutoScaleDimensions = new SizeF(6F, 13F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(1280, 700);
        Controls.Add(arbol);
        Controls.Add(lblEstado);
        Controls.Add(flujoFiltros);
        KeyPreview = true;
        Name = "FrmReporteVentasCliente";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Ventas por cliente y sus documentos";
        WindowState = FormWindowState.Maximized;
        Load += FrmReporteVentasCliente_Load;
        KeyDown += FrmReporteVentasCliente_KeyDown;
        ((System.ComponentModel.ISupportInitialize)arbol).EndInit();
        flujoFiltros.ResumeLayout(false);
        flujoFiltros.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)lkpCliente.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)chkPublico.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)cboTipoCliente.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)chkPorArticulo.Properties).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }

    private System.ComponentModel.IContainer? components = null;

    private DevExpress.XtraTreeList.TreeList arbol;
    private DevExpress.XtraTreeList.Columns.TreeListColumn colConcepto;
    private DevExpress.XtraTreeList.Columns.TreeListColumn colDocumento;
    private DevExpress.XtraTreeList.Columns.TreeListColumn colTipo;
    private DevExpress.XtraTreeList.Columns.TreeListColumn colFecha;
    private DevExpress.XtraTreeList.Columns.TreeListColumn colDocumentos;
    private DevExpress.XtraTreeList.Columns.TreeListColumn colCargo;
    private DevExpress.XtraTreeList.Columns.TreeListColumn colAbono;
    private DevExpress.XtraTreeList.Columns.TreeListColumn colSaldo;
    private DevExpress.XtraTreeList.Columns.TreeListColumn colVentaNeta;
    private DevExpress.XtraTreeList.Columns.TreeListColumn colCredito;
    private DevExpress.XtraTreeList.Columns.TreeListColumn colTipoCliente;
    private DevExpress.XtraTreeList.Columns.TreeListColumn colCantidad;
    private DevExpress.XtraTreeList.Columns.TreeListColumn colPrecio;
    private DevExpress.XtraTreeList.Columns.TreeListColumn colDescuento;
    private DevExpress.XtraTreeList.Columns.TreeListColumn colImporte;

    // ---- Filtros -------------------------------------------------------
    private System.Windows.Forms.FlowLayoutPanel flujoFiltros;
    private DevExpress.XtraEditors.LabelControl lblCliente;
    private DevExpress.XtraEditors.LookUpEdit lkpCliente;
    private DevExpress.XtraEditors.CheckEdit chkPublico;
    private DevExpress.XtraEditors.LabelControl lblTipoCliente;
    private DevExpress.XtraEditors.ComboBoxEdit cboTipoCliente;
    private DevExpress.XtraEditors.CheckEdit chkPorArticulo;

    // ---- Cierre ----------------------------------------------------------
    private DevExpress.XtraEditors.LabelControl lblEstado;
}
