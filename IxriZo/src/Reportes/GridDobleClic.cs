namespace IxriZo.Reportes;

using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using IxriZo.Core.Reportes;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Doble clic sobre un renglon de una grid para consultar el documento o maestro referido.
///
/// <para>Es generico: se cablea una sola vez por grid y resuelve el tipo de renglon a partir de las columnas del propio
/// DataTable al momento del clic, asi que sirve igual para cualquier grid de reporte.</para>
///
/// <para>El mapeo columna -> ficha vive en <see cref="DestinoRenglon"/> (Core.Reportes), no aca.</para>
/// </summary>
internal static class GridDobleClic
{
    /// <summary>
    /// Both sets are static and keyed by view. Entries are removed on Disposed so closed grids are
    /// not kept alive.
    /// </summary>
    private static readonly HashSet<GridView> _cableados = new();
    private static readonly HashSet<GridView> _propios = new();

    /// <summary>Marca una grid como "de esta pantalla": el cableado generico se retira de ella y nadie mas la toca. Se llama ANTES de
    /// cablear, asi no quedan dos DoubleClick registrados sobre la misma grid.</summary>
    public static void Propio(GridView? gv)
    {
        if (gv is null) return;
        // Add is false for a view already marked, so the Disposed handler is attached only once.
        if (_propios.Add(gv))
            gv.Disposed += (_, _) => _propios.Remove(gv);
    }

    /// <summary>true si la grid ya tiene su propia logica de doble clic (no abre nada en las demas, ni se le cablea).</summary>
    public static bool EsPropio(GridView? gv) => gv is not null && _propios.Contains(gv);

    /// <summary>Cablea el doble clic generico en la grid, una sola vez por grid.</summary>
    public static void Aplicar(GridView? gv)
    {
        // A view not yet attached to a GridControl can't be hit-tested or given a form, so it is
        // skipped.
        if (gv?.GridControl is null) return;

        // Propiedad explicita: esa grid tiene su propia logica de doble clic y este cableado generico NO le abre nada.
        if (_propios.Contains(gv)) return;

        // En las grids de captura el DoubleClick lo maneja su propia pantalla.
        if (GridAccionesHelper.EsGridDeCaptura(gv)) return;

        // A second call for the same view stops here, so DoubleClick never fires Abrir twice.
        if (!_cableados.Add(gv)) return;

        // Disposal clears both sets, including a mark made later with Propio.
        gv.Disposed += (_, _) => { _cableados.Remove(gv); _propios.Remove(gv); };
        gv.DoubleClick += (_, __) =>
        {
            // Errors are logged and recorded, not thrown, so a failed open does not escape the
            // grid's event handler.
            try { Abrir(gv); }
            catch (Exception ex) { AppLogger.Debug($"[GridDobleClic] {ex}"); IxriZo.Diagnostico.ErroresUi.Registrar("GridDobleClic.Abrir", ex); }
        };
    }

    private static void Abrir(GridView gv)
    {
        // The row is found from the cursor position at the moment of the double click, because the
        // event carries no coordinates.
        GridHitInfo hit = gv.CalcHitInfo(gv.GridControl!.PointToClient(Cursor.Position));
        if (!hit.InRow && !hit.InRowCell) return;          // doble clic en el area vacia / en el encabezado: nada que hacer
        // Negative handles are not data rows, such as group rows or the new-item row, so
        // GetDataRow has nothing to return.
        if (hit.RowHandle < 0) return;

        DataRow? row = gv.GetDataRow(hit.RowHandle);
        if (row is null) return;

        // The route is chosen from the DataTable's column names at click time, so the same handler
        // serves any report grid.
        RutaRenglon ruta = DestinoRenglon.Resolver(row.Table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList());
        if (ruta.Clase == ClaseRenglon.Ninguno) return;                // la grid no tiene columnas referibles
        // A route can name a column this SELECT did not bring, so it is checked before reading.
        if (!row.Table.Columns.Contains(ruta.Columna)) return;         // el mapeo existe, el SELECT no trajo la columna

        // El DataRow trae el ID entero; no hay que ir a buscarlo al grid.
        object? valor = row[ruta.Columna];
        if (valor is null || valor == DBNull.Value) return;
        // The value goes through its string form, so int, long or "15" parse, but "15.0" or values
        // beyond int do not. Ids of 0 or less are ignored.
        if (!int.TryParse(Convert.ToString(valor), out int id) || id <= 0) return;

        // The owner form parents the dialog and the permission prompt. A grid outside any form
        // opens nothing.
        Form? owner = gv.GridControl!.FindForm();
        if (owner is null) return;

        if (ruta.Clase == ClaseRenglon.Movimiento)
            AbrirMovimiento(owner, ruta.Destino, id, row);
        else
            AbrirCatalogo(owner, ruta.Destino, id);
    }

    /// <summary>
    /// Una venta/compra/factura/etc. (<c>Clase = Movimiento</c>).
    ///
    /// <para>Las fichas con formulario propio se delegan a los mismos formularios que usan las pantallas de captura
    /// (Facturación CFDI, Orden de compra, Estado de cuenta).</para>
    ///
    /// <para>Cada ficha exige el permiso de ese formulario: sin el, doble clic no abre nada.</para>
    /// </summary>
    private static void AbrirMovimiento(Form owner, string destino, int id, DataRow? row)
    {
        // permiso + texto "para consultar X". El formulario solo se abre si RoleGuard.RequirePermission lo concede.
        (string permiso, string razon) = destino switch
        {
            "Factura" => ("FUNC_RPT_VENTAS", "Consultar la factura"),
            "OrdenCompra" => ("FUNC_COMPRAS_CREAR", "Consultar la orden de compra"),
            "Venta" => ("FUNC_RPT_VENTAS", "Consultar la venta"),
            "Compra" => ("FUNC_RPT_COMPRAS", "Consultar la compra"),
            "Cotizacion" => ("FUNC_VENTA_COTIZACION", "Consultar la cotización"),
            "Pedido" => ("FUNC_VENTA_PEDIDO", "Consultar el pedido"),
            "MovimientoInventario" => ("FUNC_RPT_INVENTARIO", "Consultar el movimiento de almacén"),
            "MovimientoCliente" => ("FUNC_CXC_VER_ESTADOS", "Consultar el estado de cuenta del cliente"),
            "MovimientoProveedor" => ("FUNC_CXP_VER_ESTADOS", "Consultar el estado de cuenta del proveedor"),
            "MovimientoCaja" => ("FUNC_RPT_CAJA", "Consultar el movimiento de caja"),
            "Gasto" => ("FUNC_RPT_GASTOS", "Consultar el gasto"),
            _ => (string.Empty, string.Empty)
        };
        // A destination not in the map opens nothing and asks for no permission.
        if (permiso.Length == 0) return;
        // The permission is asked before any form is built. If it is denied, no database or form
        // work happens.
        if (!IxriZo.Security.RoleGuard.RequirePermission(owner, permiso, razon)) return;

        switch (destino)
        {
            case "Factura":
                // La factura SIEMPRE en ventana de consulta.
                MostrarFactura(owner, id);
                break;

            case "OrdenCompra":
                using (var frm = new IxriZo.Compras.FrmOrdenCompra(id))
                    frm.ShowDialog(owner);
                break;

            case "MovimientoCliente":
                // Un movimiento de CxC se consulta como el estado de cuenta del cliente que lo origino.
                int idCliente = destino == "MovimientoCliente" && row is not null ? Entero(row, "IdCliente", "id_cliente") : id;
                // Entero returns 0 when the row has no usable client column, so nothing opens.
                if (idCliente <= 0) return;
                using (var frm = new IxriZo.Cobranza.FrmEstadoCuenta(idCliente, new IxriZo.Cobranza.CobranzaService()))
                    frm.ShowDialog(owner);
                break;

            case "MovimientoProveedor":
                int idProveedor = destino == "MovimientoProveedor" && row is not null ? Entero(row, "IdProveedor", "id_proveedor") : id;
                if (idProveedor <= 0) return;
                using (var frm = new IxriZo.Proveedores.FrmEstadoCuentaProveedor(idProveedor))
                    frm.ShowDialog(owner);
                break;

            default:
                // Venta, Compra, Cotizacion, Pedido, MovimientoInventario, MovimientoCaja y Gasto: vista del documento, si la conoce.
                if (!IxriZo.Consultas.FrmDocumentoVista.Conoce(destino)) return;
                using (var frm = new IxriZo.Consultas.FrmDocumentoVista(destino, id))
                    frm.ShowDialog(owner);
                break;
        }
    }

    /// <summary>Abre la factura en modo CONSULTA (sin alta, sin timbrar, sin cancelar).</summary>
    internal static void AbrirFactura(Form owner, int idFactura)
    {
        if (idFactura <= 0) return;
        if (!IxriZo.Security.RoleGuard.RequirePermission(owner, "FUNC_RPT_VENTAS", "Consultar la factura")) return;
        MostrarFactura(owner, idFactura);
    }

    /// <summary>Abre el documento de venta en consulta.</summary>
    internal static void AbrirVenta(Form owner, int idVenta)
    {
        if (idVenta <= 0) return;
        AbrirMovimiento(owner, "Venta", idVenta, null);
    }

    /// <summary>Abre la compra en consulta.</summary>
    internal static void AbrirCompra(Form owner, int idCompra)
    {
        if (idCompra <= 0) return;
        AbrirMovimiento(owner, "Compra", idCompra, null);
    }

    /// <summary>Abre el estado de cuenta del cliente en consulta.</summary>
    internal static void AbrirEstadoCuentaCliente(Form owner, int idCliente)
    {
        if (idCliente <= 0) return;
        AbrirMovimiento(owner, "MovimientoCliente", idCliente, null);
    }

    /// <summary>Ficha del cliente.</summary>
    internal static void AbrirFichaCliente(Form owner, int idCliente)
    {
        if (idCliente <= 0) return;
        AbrirCatalogo(owner, "Cliente", idCliente);
    }

    /// <summary>
    /// Abre la factura pendiente para su timbrado/alta, o la factura ya sellada en consulta.
    /// </summary>
    internal static void AbrirFacturaParaTimbrar(Form owner, int idFactura)
    {
        if (idFactura <= 0) return;
        if (!IxriZo.Security.RoleGuard.RequirePermission(owner, "FUNC_RPT_VENTAS", "Consultar la factura")) return;

        // Stamped or cancelled invoices take the read-only path and skip the editable form below.
        if (FacturaYaSellada(idFactura)) { MostrarFactura(owner, idFactura); return; }

        using var frm = new IxriZo.CFDI.FacturaCFDIFrm();
        // The invoice is loaded in Shown, after the form is visible, not in the constructor.
        frm.Shown += (_, _) => frm.CargarFacturaExistente(idFactura);
        frm.ShowDialog(owner);
    }

    /// <summary>
    /// Abre el complemento de pago de la referencia CFDI para consultarlo.
    /// </summary>
    internal static void AbrirComplemento(Form owner, int idPagoCfdi)
    {
        if (idPagoCfdi <= 0) return;
        if (!IxriZo.Security.RoleGuard.RequirePermission(owner, "FUNC_CFDI_COMPLEMENTO_PAGO", "Consultar el complemento de pago")) return;

        // ParaConsulta builds the payment form itself; it is disposed when the dialog closes.
        using var frm = IxriZo.CFDI.FrmPagosCFDI.ParaConsulta(idPagoCfdi);
        frm.ShowDialog(owner);
    }

    /// <summary>True si la factura ya esta timbrada o cancelada. Si no se pudo leer, devuelve TRUE: por la via segura - abrir la
    /// consulta - y no la pantalla que timbra.</summary>
    private static bool FacturaYaSellada(int idFactura)
    {
        try
        {
            // Each call opens its own connection and disposes it before returning, including on
            // failure.
            using var cnn = SqlConnectionFactory.OpenNew(nameof(FacturaYaSellada));

            // Las columnas se comprueban antes de usarse: las bases viejas pueden no traerlas.
            static bool Col(SqlConnection c, string col)
            {
                // COL_LENGTH returns NULL when dbo.Facturas has no such column, which makes this
                // 0. This lets the check run on any database without a schema error.
                using var q = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.Facturas', @c) IS NULL THEN 0 ELSE 1 END", c);
                q.Parameters.AddWithValue("@c", col);
                return Convert.ToInt32(q.ExecuteScalar() ?? 0) == 1;
            }

            bool tieneUuid = Col(cnn, "UUID");
            // A missing column is replaced by "1 = 0". The OR chain in sqlTimb stays valid SQL and
            // that test simply never matches.
            string timbrado = tieneUuid ? IxriZo.Core.Fiscal.ComplementoVigente.CondicionTimbradoSql("f") : "1 = 0";
            bool tieneCol = Col(cnn, "Cancelada");
            string cancelado = tieneCol ? "ISNULL(f.Cancelada, 0) = 1" : "1 = 0";
            bool tieneEst = Col(cnn, "Estatus");
            string estatus = tieneEst ? "UPPER(LTRIM(RTRIM(ISNULL(f.Estatus, N'')))) = N'TIMBRADA'" : "1 = 0";
            // Any one of stamped, cancelled or status TIMBRADA makes the invoice sealed. Example:
            // Cancelada = 1 with Estatus 'PENDIENTE' still gives 1.
            string sqlTimb = $"SELECT CASE WHEN {timbrado} OR {cancelado} OR {estatus} THEN 1 ELSE 0 END "
                           + $"FROM dbo.Facturas f WHERE f.IdFactura = @id";

            using var cmdT = new SqlCommand(sqlTimb, cnn);
            cmdT.Parameters.AddWithValue("@id", idFactura);

            object? r = cmdT.ExecuteScalar();
            // No row for that Id returns NULL, and so does a row whose condition is 0. Either way,
            // NULL or DBNull counts as sealed, so a missing invoice opens in read-only view and
            // never in the stamping screen.
            return r is null || r is DBNull || Convert.ToInt32(r) == 1;
        }
        catch (Exception ex)
        {
            // No se pudo leer: por la via segura, que es "consultar".
            AppLogger.Debug("[GridDobleClic.FacturaYaSellada] " + ex.Message);
            // Returning true here sends a read failure to the read-only view. It does not reach
            // the stamping screen in AbrirFacturaParaTimbrar.
            return true;
        }
    }

    private static void MostrarFactura(Form owner, int id)
    {
        using var frm = new IxriZo.CFDI.FacturaCFDIFrm();
        // This must run before ShowDialog. Loading happens in Shown, so the form is already
        // read-only when the data arrives.
        frm.ConfigurarModoSoloConsulta(); // ANTES del load: los campos fiscales no se prenden ni un instante
        frm.Shown += (_, _) => frm.CargarFacturaExistente(id);
        frm.ShowDialog(owner);
    }

    /// <summary>
    /// Abre la ficha del maestro para editarla (o darla de alta sin Id), con los mismos formularios que usa la pantalla del catalogo.
    /// </summary>
    internal static void AbrirFichaCatalogo(Form owner, string destino, int? id) => AbrirCatalogo(owner, destino, id);

    private static void AbrirCatalogo(Form owner, string destino, int? id)
    {
        // Articulo y Cliente distinguen alta de edicion; los demas piden el mismo permiso en ambos casos, y lo que no esta
        // en la lista cae al permiso del grupo de vistas "Catálogos".
        static (string permiso, string razon) PermisoTienda(string d, bool alta) => (d, alta) switch
        {
            ("Articulo", false) => ("FUNC_ART_EDITAR", "Editar el artículo"),
            ("Cliente", false) => ("FUNC_CLI_EDITAR", "Editar el cliente"),
            ("Proveedor", _) => ("FUNC_CXP_VER_ESTADOS", "Editar el proveedor"),  // sin FUNC_PROV propio: catalogo general
            ("Oferta", _) => ("FUNC_CFG_PRECIOS", "Editar la oferta"),
            ("PromocionAxB", _) => ("FUNC_CFG_PRECIOS", "Editar la promoción"),
            ("ListaPrecios", _) => ("FUNC_CFG_PRECIOS", "Editar la lista de precios"),
            ("FormaPago", _) => ("FUNC_CFG_FORMAS_PAGO", "Editar la forma de pago"),
            ("Cajero", _) => ("FUNC_CFG_USUARIOS", "Administrar usuarios"),
            ("Articulo", true) => ("FUNC_ART_CREAR", "Dar de alta un artículo"),
            ("Cliente", true) => ("FUNC_CLI_CREAR", "Dar de alta un cliente"),
            _ => (AccordionShellForm.PermisoDeGrupoVistas("Catálogos"),
                  alta ? "Dar de alta en el catálogo" : "Editar el catálogo"),
        };

        // El cajero no es un catalogo aparte: se abre el formulario de usuarios en la persona que le corresponde.
        if (destino == "Cajero")
        {
            // A cashier without an Id opens nothing; there is no new-record path for it.
            if (id.HasValue)
                AbrirCajero(owner, id.Value);
            return;
        }

        // No Id means a new record. Only Articulo and Cliente have a separate create permission.
        var (permiso, razon) = PermisoTienda(destino, !id.HasValue);
        if (!IxriZo.Security.RoleGuard.RequirePermission(owner, permiso, razon))
            return;

        Form? frm =
            destino switch
            {
                "Articulo" => new IxriZo.Articulos.AltaRapidaArticuloFrm(
                    id.HasValue ? IxriZo.Consultas.ModoCapturaConsulta.Editar : IxriZo.Consultas.ModoCapturaConsulta.Nuevo,
                    id),
                "Cliente" => id.HasValue ? new IxriZo.Clientes.AltaRapidaClienteFrm(id.Value) : new IxriZo.Clientes.AltaRapidaClienteFrm(),
                "Proveedor" => new IxriZo.Edicion.Personalizadas.FrmProveedores(id),
                "Familia" => new IxriZo.Edicion.Personalizadas.FrmFamilias(id),
                "Subfamilia" => new IxriZo.Edicion.Personalizadas.FrmSubFamilias(id),
                "Categoria" => new IxriZo.Edicion.Personalizadas.FrmCategorias(id),
                "Almacen" => new IxriZo.Edicion.Personalizadas.FrmAlmacenes(id),
                "Tienda" => new IxriZo.Edicion.Personalizadas.FrmTiendas(id),
                "Unidad" => new IxriZo.Edicion.Personalizadas.FrmUnidades(id),
                "FormaPago" => new IxriZo.Edicion.Personalizadas.FrmFormasdePago(id),
                "Caja" => new IxriZo.Edicion.Personalizadas.FrmCajas(id),
                "Vendedor" => new IxriZo.Edicion.Personalizadas.FrmVendedores(id),
                "EsquemaImpuesto" => new IxriZo.Edicion.Personalizadas.FrmEsquemasdeImpuesto(id),
                "ListaPrecios" => new IxriZo.Edicion.Personalizadas.FrmListasdePrecios(id),
                "TipoCredito" => new IxriZo.Edicion.Personalizadas.FrmTiposdeCredito(id),
                "Oferta" => new IxriZo.Precios.FrmOfertas(id),
                "PromocionAxB" => new IxriZo.Precios.FrmPromocionesAxB(id),
                _ => null
            };
        // A destination without a form here ends after the permission check, with nothing shown.
        if (frm is null) return;
        using (frm)
            frm.ShowDialog(owner);
    }

    /// <summary>
    /// El cajero en la ficha de catalogo = el formulario de usuarios abierto en su persona: la tabla <c>dbo.Cajeros</c> no guarda
    /// credenciales ni permisos de menu.
    ///
    /// <para>El Id que trae el renglon es el de <c>dbo.Cajeros</c>, no el de <c>Usuarios</c>; se resuelve con las llaves foraneas
    /// de la propia base (<see cref="UsuarioDelCajero"/>). Si no se puede, el formulario se abre sin elegir a nadie.</para>
    /// </summary>
    private static void AbrirCajero(Form owner, int idCajero)
    {
        int? idUsuario = null;
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew(nameof(AbrirCajero));
            // tx is null because this connection is opened here just for this lookup.
            idUsuario = UsuarioDelCajero(cnn, null, idCajero, out string? nota);
            if (nota is not null)
                AppLogger.Warn($"[GridDobleClic] Cajero {idCajero}: {nota}");
        }
        catch (Exception ex)
        {
            // On any failure idUsuario stays null, and the users form still opens below.
            AppLogger.Warn($"[GridDobleClic] Cajero {idCajero}: no se pudo resolver a la persona ({ex.Message}); se abre sin elegir a nadie.");
        }

        IxriZo.Security.FrmUsuariosPermisos.Abrir(owner, idUsuario);
    }

    /// <summary>
    /// El <c>IdUsuario</c> que corresponde al cajero <paramref name="idCajero"/>, o <c>null</c> si la BD no lo deja decidir.
    ///
    /// <para>El Id del cajero y el del usuario son cosas DISTINTAS. La relacion se lee de la BD: tiene que ser UNA llave foranea
    /// de una sola columna, desde <c>dbo.Cajeros</c> a <c>dbo.Usuarios(IdUsuario)</c>, y <c>dbo.Cajeros</c> debe tener una llave
    /// primaria de una sola columna para localizar el renglon del cajero.</para>
    /// </summary>
    /// <param name="cnn">Conexion abierta.</param>
    /// <param name="tx">Transaccion del llamador, o <c>null</c> para usar la conexion tal cual.</param>
    /// <param name="idCajero">Id del cajero en <c>dbo.Cajeros</c>.</param>
    /// <param name="nota">Por que no se pudo resolver, o <c>null</c>.</param>
    internal static int? UsuarioDelCajero(SqlConnection cnn, SqlTransaction? tx, int idCajero, out string? nota)
    {
        // Brackets quote a column name read from sys.columns. Any ']' in it is doubled, so "a]b"
        // becomes "[a]]b]". A name can't be passed as a parameter, which is why it is quoted here.
        static string Q(string identificador) => "[" + identificador.Replace("]", "]]") + "]";
        nota = null;

        using (var existe = new SqlCommand(
            "SELECT CASE WHEN OBJECT_ID(N'dbo.Cajeros', N'U') IS NULL THEN 0 ELSE 1 END", cnn, tx))
        {
            // With no dbo.Cajeros table, the grid Id is returned unchanged as the user Id and nota
            // stays null.
            if (Convert.ToInt32(existe.ExecuteScalar() ?? 0) == 0)
                return idCajero;   // no hay tabla de cajeros: el Id que trajo el grid es todo lo que existe
        }

        // 1) LA RELACION: una llave foranea de una sola columna de CAJEROS a USUARIOS.
        var fks = new List<(string columnaGrid, string aColumna)>();
        // The COUNT subquery keeps only constraints with exactly one column. A two-column key to
        // dbo.Usuarios never reaches fks.
        using (var cmd = new SqlCommand(@"
SELECT cp.name, cr.name
FROM sys.foreign_keys fk
INNER JOIN sys.foreign_key_columns fkc ON fkc.constraint_object_id = fk.object_id
INNER JOIN sys.columns cp ON cp.object_id = fkc.parent_object_id AND cp.column_id = fkc.parent_column_id
INNER JOIN sys.columns cr ON cr.object_id = fkc.referenced_object_id AND cr.column_id = fkc.referenced_column_id
WHERE fk.parent_object_id = OBJECT_ID(N'dbo.Cajeros', N'U') AND fk.referenced_object_id = OBJECT_ID(N'dbo.Usuarios', N'U')
  AND (SELECT COUNT(*) FROM sys.foreign_key_columns k WHERE k.constraint_object_id = fk.object_id) = 1;", cnn, tx))
        using (var dr = cmd.ExecuteReader())
            while (dr.Read()) fks.Add((dr.GetString(0), dr.GetString(1)));

        // Exactly one key is required. With 0 or 2 or more, no user is chosen and the caller opens
        // the form with no one selected.
        if (fks.Count != 1)
        {
            // 0 = no hay relacion; >1 = la BD dice dos cosas y no se elige una.
            nota = fks.Count == 0
                ? "dbo.Cajeros no tiene una llave foránea a dbo.Usuarios; no se sabe a qué persona corresponde el cajero."
                : "dbo.Cajeros tiene varias llaves foráneas a dbo.Usuarios; no se sabe cuál es la de la persona.";
            return null;
        }
        // A key to some other unique column of dbo.Usuarios carries that column's value, not
        // IdUsuario, so it is rejected.
        if (!string.Equals(fks[0].aColumna, "IdUsuario", StringComparison.OrdinalIgnoreCase))
        {
            // La llave apunta a otra columna de usuario: su valor NO es el Id de la persona.
            nota = $"La llave de dbo.Cajeros apunta a dbo.Usuarios({fks[0].aColumna}) y no a su IdUsuario; no se sabe a qué persona corresponde el cajero.";
            return null;
        }

        // 2) CAJERO -> RENGLON: una llave primaria COMPUESTA no identifica un renglon con un solo Id.
        var pkCols = new List<string>();
        // Included columns are filtered out, so only the primary key's own columns are counted. A
        // composite key gives a count of 2 or more.
        using (var pk = new SqlCommand(@"
SELECT c.name
FROM sys.indexes i
INNER JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.is_included_column = 0
INNER JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
WHERE i.object_id = OBJECT_ID(N'dbo.Cajeros', N'U') AND i.is_primary_key = 1;", cnn, tx))
        using (var dr = pk.ExecuteReader())
            while (dr.Read()) pkCols.Add(dr.GetString(0));
        if (pkCols.Count != 1)
        {
            nota = "dbo.Cajeros no tiene una llave primaria de una sola columna; no se sabe a qué persona corresponde el cajero.";
            return null;
        }

        // When the foreign key column is the primary key itself, the cashier Id already is the
        // user Id, and no extra query is needed.
        if (string.Equals(pkCols[0], fks[0].columnaGrid, StringComparison.OrdinalIgnoreCase))
            return idCajero;   // la llave foranea ES la primaria: el Id del cajero es el del usuario

        using var buscar = new SqlCommand(
            $"SELECT {Q(fks[0].columnaGrid)} FROM dbo.Cajeros WHERE {Q(pkCols[0])} = @id;", cnn, tx);
        buscar.Parameters.Add("@id", SqlDbType.Int).Value = idCajero;
        object? val = buscar.ExecuteScalar();
        // NULL covers both a missing cashier row and a row whose user column is empty.
        if (val is null || val == DBNull.Value)
        {
            nota = $"El cajero {idCajero} no está en dbo.Cajeros (o no tiene persona ligada).";
            return null;
        }
        return Convert.ToInt32(val);
    }

    /// <summary>
    /// Returns the first listed column that exists and holds a positive integer, otherwise 0.
    /// Example: IdCliente absent and id_cliente = 42 gives 42. IdCliente = 0 and id_cliente = 42
    /// also gives 42.
    /// </summary>
    private static int Entero(DataRow row, params string[] columnas)
    {
        foreach (string nombre in columnas)
        {
            if (!row.Table.Columns.Contains(nombre)) continue;
            object? v = row[nombre];
            if (v is not null && v != DBNull.Value && int.TryParse(Convert.ToString(v), out int n) && n > 0) return n;
        }
        return 0;
    }
}
