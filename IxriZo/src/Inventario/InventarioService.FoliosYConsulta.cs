namespace IxriZo.Inventario
{
    /// <summary>
    /// Servicio centralizado de inventario para registrar movimientos y actualizar
    /// el kardex y las existencias en las tablas IxriZo.
    ///
    /// Tablas utilizadas:
    ///   - movimientos_inventario : kardex detallado (cada entrada/salida/ajuste)
    ///   - Existencias       : saldo actual por artículo + almacén
    ///
    /// El tipo de movimiento se indica con un carácter:
    ///   C = Compra, D = Devolución, E = Ajuste de entrada, I = Inventario inicial
    ///   S = Ajuste de salida, M = Merma, W = Desperdicio
    ///   X / T = Transferencia
    ///
    /// Todas las operaciones se realizan dentro de una transacción del lado del cliente
    /// para garantizar consistencia entre el kardex y las existencias.
    /// </summary>
    public static partial class InventarioService
    {
        /// <summary>
        /// Genera el folio del movimiento (siguiente consecutivo atómico). Si no se puede,
        /// devuelve un folio de respaldo con la caja y la hora.
        /// </summary>
        private static string GenerarFolioMovimiento(string tipoMovimiento)
        {
            // The register context is required here. Any failure obtaining it happens outside the
            // try, so it propagates to the caller instead of producing a fallback folio.
            var contexto = IxriZo.Configuracion.ContextoCaja.EfectivoRequerido();
            int idCaja = contexto.IdCaja.Value;
            try
            {
                return new IxriZo.Servicios.FolioService()
                    .GenerarFolio(SerieFolioDeTipo(tipoMovimiento), idCaja, contexto.IdTienda.Value);
            }
            catch
            {
                // If the atomic counter cannot be used, the folio falls back to the register id,
                // clamped to at least 0 and padded to two digits, plus a timestamp to the second.
                // For example, register 3 at 14:05:09 gives "MI-03-" followed by the date and
                // "140509". Two fallbacks from the same register in the same second would produce
                // the same folio.
                return $"MI-{System.Math.Max(0, idCaja):D2}-{IxriZo.Configuracion.HorarioSistema.Ahora():yyyyMMddHHmmss}";
            }
        }

        // La serie del folio se deriva del tipo con un mapa cerrado; un tipo que
        // no está en el mapa usa la serie "I".
        internal static string SerieFolioDeTipo(string tipoMovimiento)
        {
            // A null type is looked up as an empty string, so it also gets series "I" instead of
            // throwing.
            return _serieFolioPorTipo.TryGetValue(tipoMovimiento ?? "", out var serie) ? serie : "I"; // "I" = inventario
        }

        /// <summary>
        /// El folio que tomaría el movimiento si se registrara en este momento: la serie del
        /// tipo de movimiento seguida del consecutivo siguiente de la caja. Sirve sólo para
        /// MOSTRARLO, de modo que el operador vea de entrada que el movimiento tendrá folio
        /// y cuál será.
        ///
        /// No reserva nada: el folio sólo se gasta al guardar (GenerarFolioMovimiento), y lo
        /// que se intercale antes se lo lleva otro movimiento. Si no se puede calcular
        /// devuelve null.
        /// </summary>
        public static string FolioPrevioMovimiento(string tipoMovimiento)
        {
            try
            {
                var contexto = IxriZo.Configuracion.ContextoCaja.EfectivoRequerido();
                // This reads the next number without consuming it. The real folio is taken only
                // when GenerarFolioMovimiento runs at save time, so the two can differ.
                return new IxriZo.Servicios.FolioService()
                    .ObtenerFolioSiguiente(SerieFolioDeTipo(tipoMovimiento), contexto.IdCaja.Value, contexto.IdTienda.Value);
            }
            catch (System.Exception ex)
            {
                // El folio se busca sólo para mostrarlo, así que caerse no es un error.
                IxriZo.Helpers.AppLogger.Debug("[InventarioService] vista previa del folio (" + tipoMovimiento + "): " + ex.Message);
                return null;
            }
        }

        // Consulta un movimiento por su folio: primero como compra y, si no lo es, en el
        // kardex (dbo.movimientos_inventario). Null si no encuentra nada.
        public static IxriZo.Inventario.InventarioService.MovimientoConsulta ConsultarMovimientoPorFolio(string folio)
        {
            // A null or whitespace folio returns null without opening a connection.
            folio = (folio ?? string.Empty).Trim();
            if (folio.Length == 0) return null;
            try
            {
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                // The same folio is looked up in purchases first. A purchase match wins, and the
                // ledger is consulted only when no purchase has that folio.
                var compra = ConsultarCompraPorFolio(cnn, folio); // Compra (tabla de compras, columnas distintas)
                return compra ?? ConsultarMovInvPorFolio(cnn, folio); // movimientos de inventario, si no
            }
            catch (System.Exception ex)
            {
                // Any database error is logged and reported as "not found" (null).
                IxriZo.Helpers.AppLogger.Debug("[InventarioService.ConsultarMovimientoPorFolio] " + ex.Message);
                return null;
            }
        }

        // Tabla de detalle del movimiento para la impresión.
        private static System.Data.DataTable NuevoDetalleImpresion()
        {
            return new System.Data.DataTable
            {
                Columns =
                {
                    { "IdArticulo", typeof(int) },
                    { "Clave", typeof(string) },
                    { "Nombre", typeof(string) },
                    { "Cantidad", typeof(decimal) },
                    { "Unidad", typeof(string) },
                    { "PrecioUnitario", typeof(decimal) },
                    { "Total", typeof(decimal) }
                }
            };
        }

        // El join/proyección de la unidad del artículo depende de si existe IdUnidad en BD:
        // si existe, join a dbo.Unidades y la columna Nombre; si no, sólo un valor vacío
        // con el mismo nombre.
        private static (string Join, string Unidad) SqlUnidadArticulo(Microsoft.Data.SqlClient.SqlConnection cnn)
        {
            using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.Articulos','IdUnidad') IS NULL " +
                "OR OBJECT_ID('dbo.Unidades','U') IS NULL OR COL_LENGTH('dbo.Unidades','Nombre') IS NULL THEN 0 ELSE 1 END", cnn))
            {
                // The unit join is used only when Articulos.IdUnidad, the Unidades table and its
                // Nombre column all exist. Either way the projection yields a string column, which
                // the caller aliases as Unidad.
                bool conUnidad = System.Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                return conUnidad
                    ? (" LEFT JOIN dbo.Unidades u ON u.IdUnidad = a.IdUnidad", "ISNULL(u.Nombre,'')")
                    : (string.Empty, "CAST('' AS NVARCHAR(50))");
            }
        }

        // Consulta de compra: respeta las columnas opcionales (UUID_CFDI, Ieps, Referencia,
        // Observaciones, Hora, Usuario capturó).
        private static IxriZo.Inventario.InventarioService.MovimientoConsulta ConsultarCompraPorFolio(
            Microsoft.Data.SqlClient.SqlConnection cnn, string folio)
        {
            bool conUuid;
            using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.Compras','UUID_CFDI') IS NULL THEN 0 ELSE 1 END", cnn))
            {
                conUuid = System.Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }

            bool conIeps;
            using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.Compras','Ieps') IS NULL THEN 0 ELSE 1 END", cnn))
            {
                conIeps = System.Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }


            bool conReferencia, conObservaciones, conHora, conCapturo;
            using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.Compras','Referencia') IS NULL THEN 0 ELSE 1 END, " +
                "       CASE WHEN COL_LENGTH('dbo.Compras','Observaciones') IS NULL THEN 0 ELSE 1 END, " +
                "       CASE WHEN COL_LENGTH('dbo.Compras','Hora') IS NULL THEN 0 ELSE 1 END, " +
                "       CASE WHEN COL_LENGTH('dbo.Compras','IdUsuario') IS NULL OR COL_LENGTH('dbo.Usuarios','Nombre') IS NULL THEN 0 ELSE 1 END", cnn))
            using (var rdr = cmd.ExecuteReader())
            {
                // This query always returns exactly one row, so a single Read is enough.
                rdr.Read();
                conReferencia = rdr.GetInt32(0) == 1;
                conObservaciones = rdr.GetInt32(1) == 1;
                conHora = rdr.GetInt32(2) == 1;
                conCapturo = rdr.GetInt32(3) == 1;
            }

            var selectUuid = conUuid ? ", c.UUID_CFDI" : ", CAST(NULL AS NVARCHAR(50)) AS UUID_CFDI";
            var selectIeps = conIeps ? ", c.Ieps" : ", CAST(NULL AS DECIMAL(18,2)) AS Ieps";
            var selectReferencia = conReferencia ? ", c.Referencia" : ", CAST(NULL AS NVARCHAR(120)) AS Referencia";
            // This item has no leading comma because, unlike the other optional columns, it sits
            // in the middle of the SELECT list after Total.
            var selectObservaciones = conObservaciones ? "c.Observaciones" : "CAST(NULL AS NVARCHAR(500)) AS Observaciones";
            var selectHora = conHora ? ", c.Hora" : ", CAST(NULL AS TIME) AS Hora";
            var selectCapturo = conCapturo ? ", uc.Nombre AS Capturo" : ", CAST(NULL AS NVARCHAR(200)) AS Capturo";
            var joinCapturo = conCapturo ? "LEFT JOIN dbo.Usuarios uc ON uc.IdUsuario = c.IdUsuario" : string.Empty;

            // Every optional column is projected under a fixed alias, real or as a typed NULL, so
            // that the reader below can index them by name whatever the schema.
            var sql =
                "\r\nSELECT TOP 1 c.IdCompra, c.Fecha, ISNULL(c.Subtotal,0) AS Subtotal, ISNULL(c.IVA,0) AS IVA,\r\n       ISNULL(c.Total,0) AS Total, " + selectObservaciones + ", ISNULL(c.IdProveedor,0) AS IdProveedor,\r\n       ISNULL(p.Nombre,'') AS Proveedor" + selectUuid + selectIeps + selectReferencia + selectHora + selectCapturo + "\r\nFROM dbo.Compras c\r\nLEFT JOIN dbo.Proveedores p ON p.IdProveedor = c.IdProveedor\r\n" + joinCapturo + "\r\nWHERE c.Folio = @f";

            var consulta = new IxriZo.Inventario.InventarioService.MovimientoConsulta
            {
                Folio = folio,
                TipoMovimiento = "Compra"
            };
            int idCompra;
            using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, cnn))
            {
                cmd.Parameters.AddWithValue("@f", folio);
                using (var rd = cmd.ExecuteReader())
                {
                    // A folio with no purchase returns null, which lets the caller fall through to
                    // the ledger lookup.
                    if (!rd.Read()) return null;
                    idCompra = System.Convert.ToInt32(rd["IdCompra"]);
                    consulta.Fecha = rd["Fecha"] == System.DBNull.Value
                        ? IxriZo.Configuracion.HorarioSistema.Ahora()
                        : System.Convert.ToDateTime(rd["Fecha"]);
                    // Hora del momento del movimiento, si la traen la fila y la columna.
                    if (rd["Fecha"] != System.DBNull.Value && rd["Hora"] is System.TimeSpan hora)
                        consulta.Fecha = consulta.Fecha.Date + hora;
                    consulta.Capturo = rd["Capturo"] == System.DBNull.Value ? null : rd["Capturo"]?.ToString();
                    consulta.Subtotal = System.Convert.ToDecimal(rd["Subtotal"]);
                    consulta.Impuestos = System.Convert.ToDecimal(rd["IVA"]);
                    consulta.Total = System.Convert.ToDecimal(rd["Total"]);
                    consulta.Observaciones = rd["Observaciones"]?.ToString();
                    consulta.Proveedor = rd["Proveedor"]?.ToString();
                    consulta.IdProveedor = rd["IdProveedor"] == System.DBNull.Value ? 0 : System.Convert.ToInt32(rd["IdProveedor"]);
                    consulta.UuidCfdi = rd["UUID_CFDI"] == System.DBNull.Value ? null : rd["UUID_CFDI"]?.ToString();
                    consulta.Ieps = rd["Ieps"] == System.DBNull.Value ? null : System.Convert.ToDecimal(rd["Ieps"]);
                    consulta.Referencia = IxriZo.Core.Compras.ReferenciaCompra.DeLaCompra(folio,
                        rd["Referencia"] == System.DBNull.Value ? null : rd["Referencia"]?.ToString());
                }
            }
            // Sin observaciones propias, se arman a partir de la compra.
            if (string.IsNullOrWhiteSpace(consulta.Observaciones))
                consulta.Observaciones = IxriZo.Core.Inventario.ObservacionMovimiento.DeLaCompra(
                    null, ObtenerObservacionesCompra(cnn, idCompra));
            // Cómo se pagó la compra. Se lee aparte y de forma tolerante.
            try
            {
                // Payment-method errors are logged and leave Pagos unset, so the purchase can
                // still be shown without them.
                consulta.Pagos = IxriZo.Compras.FormaPagoCompraService.ComoTablaDePagos(
                    IxriZo.Compras.FormaPagoCompraService.Leer(cnn, idCompra));
            }
            catch (System.Exception ex)
            {
                IxriZo.Helpers.AppLogger.Warn("[InventarioService.ConsultarCompraPorFolio] forma de pago de " + folio + ": " + ex.Message);
            }
            // El almacen al que entro el producto es el del MOVIMIENTO ligado a la compra.
            consulta.AlmacenOrigenId = IdAlmacenDeCompra(cnn, idCompra);
            consulta.AlmacenOrigen = NombreAlmacen(cnn, consulta.AlmacenOrigenId);

            var (joinUni, selectUni) = SqlUnidadArticulo(cnn);
            var det = NuevoDetalleImpresion();
            using (var c2 = new Microsoft.Data.SqlClient.SqlCommand(
                "\r\nSELECT dc.IdArticulo, ISNULL(a.Clave,'') AS Clave, ISNULL(a.Nombre,'') AS Nombre,\r\n       dc.Cantidad, " + selectUni + " AS Unidad, dc.PrecioUnitario,\r\n       ISNULL(dc.Total, dc.Cantidad*dc.PrecioUnitario) AS Total\r\nFROM dbo.DetalleCompras dc\r\nLEFT JOIN dbo.Articulos a ON a.IdArticulo = dc.IdArticulo" + joinUni + "\r\nWHERE dc.IdCompra = @id\r\nORDER BY dc.Linea", cnn))
            {
                c2.Parameters.AddWithValue("@id", idCompra);
                using (var rd = c2.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        // Values are added in the same order as the columns of
                        // NuevoDetalleImpresion. A missing article id becomes 0.
                        det.Rows.Add(
                            rd["IdArticulo"] == System.DBNull.Value ? 0 : System.Convert.ToInt32(rd["IdArticulo"]),
                            rd["Clave"]?.ToString() ?? "",
                            rd["Nombre"]?.ToString() ?? "",
                            System.Convert.ToDecimal(rd["Cantidad"]),
                            rd["Unidad"]?.ToString() ?? "",
                            System.Convert.ToDecimal(rd["PrecioUnitario"]),
                            System.Convert.ToDecimal(rd["Total"]));
                    }
                }
            }
            consulta.Detalle = det;
            return consulta;
        }

        // Consulta de movimiento de inventario por folio sobre dbo.movimientos_inventario:
        // cabecera (tipo, fecha, almacén origen/destino, observaciones) y detalle con
        // artículo, unidad de medida y precio. Retrocompatible: columnas opcionales
        // (referencia, usuario, precio) sólo si existen. Null si no encuentra nada.
        private static IxriZo.Inventario.InventarioService.MovimientoConsulta ConsultarMovInvPorFolio(
            Microsoft.Data.SqlClient.SqlConnection cnn, string folio)
        {
            // Si no existe la tabla de movimientos, no hay nada que consultar.
            using (var chk = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.movimientos_inventario','folio') IS NULL THEN 0 ELSE 1 END", cnn))
            {
                // Databases without the folio column in movimientos_inventario have no ledger to
                // search, so the result is null.
                if (System.Convert.ToInt32(chk.ExecuteScalar() ?? 0) != 1) return null;
            }

            // Columna Referencia: se lee si existe (retrocompatibilidad con clientes
            // que aún no corrieron la migración); si no, se omite.
            bool conRef;
            using (var chkR = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.movimientos_inventario','referencia') IS NULL THEN 0 ELSE 1 END", cnn))
            {
                conRef = System.Convert.ToInt32(chkR.ExecuteScalar() ?? 0) == 1;
            }
            var selRef = conRef
                ? ", mi.referencia"
                : ", CAST(NULL AS NVARCHAR(120)) AS referencia";

            // Capturo (usuario): se lee si existe la columna en movimientos_inventario
            // y la tabla Usuarios; si no, queda en NULL.
            bool conUsuario;
            using (var chkU = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.movimientos_inventario','usuario_id') IS NULL OR COL_LENGTH('dbo.Usuarios','Nombre') IS NULL THEN 0 ELSE 1 END", cnn))
            {
                conUsuario = System.Convert.ToInt32(chkU.ExecuteScalar() ?? 0) == 1;
            }
            var selUsuario = conUsuario
                ? ", (SELECT TOP 1 u.Nombre FROM dbo.Usuarios u WHERE u.IdUsuario = mi.usuario_id) AS capturo"
                : ", CAST(NULL AS NVARCHAR(200)) AS capturo";

            // A folio can span several ledger rows. The header is taken from the lowest id.
            string cabSql = @"
SELECT TOP 1 mi.tipo_movimiento, mi.fecha, mi.id_almacen, ISNULL(mi.id_almacen_destino,0) AS id_almacen_destino, mi.observaciones, ISNULL(mi.origen_documento, N'') AS origen_documento, ISNULL(mi.id_documento, 0) AS id_documento" + selRef + selUsuario + @"
FROM dbo.movimientos_inventario mi WHERE mi.folio = @f ORDER BY mi.id";

            var consulta = new IxriZo.Inventario.InventarioService.MovimientoConsulta { Folio = folio };
            string tipoChar;
            string origenDocumento;
            int idDocumento;
            int idAlmacen;
            int idAlmacenDestino;
            string observaciones;

            using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(cabSql, cnn))
            {
                cmd.Parameters.AddWithValue("@f", folio);
                using (var rd = cmd.ExecuteReader())
                {
                    if (!rd.Read()) return null;
                    tipoChar = (rd["tipo_movimiento"]?.ToString() ?? "").Trim();
                    consulta.Fecha = rd["fecha"] == System.DBNull.Value ? IxriZo.Configuracion.HorarioSistema.Ahora() : System.Convert.ToDateTime(rd["fecha"]);
                    idAlmacen = System.Convert.ToInt32(rd["id_almacen"]);
                    idAlmacenDestino = System.Convert.ToInt32(rd["id_almacen_destino"]);
                    observaciones = rd["observaciones"] == System.DBNull.Value ? null : rd["observaciones"]?.ToString();
                    origenDocumento = rd["origen_documento"]?.ToString() ?? string.Empty;
                    idDocumento = rd["id_documento"] == System.DBNull.Value ? 0 : System.Convert.ToInt32(rd["id_documento"]);
                    consulta.Referencia = IxriZo.Core.Compras.ReferenciaCompra.ParaGuardar(
                        rd["referencia"] == System.DBNull.Value ? null : rd["referencia"]?.ToString());
                    consulta.Capturo = rd["capturo"] == System.DBNull.Value ? null : rd["capturo"]?.ToString();
                }
            }

            // The type text must be resolved before the purchase check and the observation text
            // below, since DelKardex receives it.
            consulta.TipoMovimiento = CharATipoTexto(tipoChar, origenDocumento);

            // Un movimiento ligado a una compra toma de ella el folio de la compra y el
            // proveedor.
            if (idDocumento > 0 && string.Equals(origenDocumento.Trim(), "Compra", System.StringComparison.OrdinalIgnoreCase))
            {
                // Failing to read the linked purchase is only logged. The movement is still
                // returned without the purchase folio or supplier.
                try
                {
                    using var cmdC = new Microsoft.Data.SqlClient.SqlCommand(
                        @"
SELECT TOP 1 ISNULL(c.Folio, N'') AS Folio, ISNULL(c.IdProveedor, 0) AS IdProveedor,
       ISNULL((SELECT TOP 1 ISNULL(p.Nombre, N'') FROM dbo.Proveedores p WHERE p.IdProveedor = c.IdProveedor), N'') AS Proveedor
FROM dbo.Compras c WHERE c.IdCompra = @c", cnn);
                    cmdC.Parameters.AddWithValue("@c", idDocumento);
                    using var rdC = cmdC.ExecuteReader();
                    if (rdC.Read())
                    {
                        consulta.FolioCompra = rdC.GetString(0).Trim();
                        consulta.IdProveedor = System.Convert.ToInt32(rdC.GetValue(1));
                        var nomProv = rdC.GetString(2).Trim();
                        // An empty supplier name does not overwrite the consulta's Proveedor.
                        if (nomProv.Length > 0) consulta.Proveedor = nomProv;
                    }
                }
                catch (System.Exception ex)
                {
                    IxriZo.Helpers.AppLogger.Debug("[InventarioService] compra del movimiento " + folio + ": " + ex.Message);
                }
            }

            consulta.Observaciones = IxriZo.Core.Inventario.ObservacionMovimiento.DelKardex(consulta.TipoMovimiento, folio, observaciones);

            consulta.AlmacenOrigenId = idAlmacen;
            consulta.AlmacenOrigen = NombreAlmacen(cnn, idAlmacen);
            if (idAlmacenDestino > 0) consulta.AlmacenDestino = NombreAlmacen(cnn, idAlmacenDestino);

            // Precio de venta: sólo si la columna existe.
            bool conPrecio;
            using (var chkP = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.movimientos_inventario','precio_venta') IS NULL THEN 0 ELSE 1 END", cnn))
            {
                conPrecio = System.Convert.ToInt32(chkP.ExecuteScalar() ?? 0) == 1;
            }

            var (joinUni, selectUni) = SqlUnidadArticulo(cnn);

            var det = NuevoDetalleImpresion();
            string detSql = @"
SELECT mi.id_articulo AS IdArticulo, ISNULL(a.Clave,'') AS Clave, ISNULL(a.Nombre,'') AS Nombre, mi.cantidad AS Cantidad, " + selectUni + " AS Unidad" + (conPrecio ? ", ISNULL(mi.precio_venta,0) AS PrecioVenta" : "") + @"
FROM dbo.movimientos_inventario mi
LEFT JOIN dbo.Articulos a ON a.IdArticulo = mi.id_articulo" + joinUni + @"
WHERE mi.folio = @f AND mi.tipo_movimiento = @t
ORDER BY mi.id";
            using (var c2 = new Microsoft.Data.SqlClient.SqlCommand(detSql, cnn))
            {
                c2.Parameters.AddWithValue("@f", folio);
                c2.Parameters.AddWithValue("@t", tipoChar);
                using (var rd = c2.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        var cant = System.Convert.ToDecimal(rd["Cantidad"]);
                        // Without the price column, or when it is null, the price is 0, so the
                        // line total is 0. For example, 4 units at 12.50 give a total of 50.
                        var precio = conPrecio && rd["PrecioVenta"] != System.DBNull.Value ? System.Convert.ToDecimal(rd["PrecioVenta"]) : 0m;
                        det.Rows.Add(
                            rd["IdArticulo"] == System.DBNull.Value ? 0 : System.Convert.ToInt32(rd["IdArticulo"]),
                            rd["Clave"]?.ToString() ?? "",
                            rd["Nombre"]?.ToString() ?? "",
                            cant,
                            rd["Unidad"]?.ToString() ?? "",
                            precio,
                            cant * precio);
                    }
                }
            }
            consulta.Detalle = det;
            return consulta;
        }

        private static string CharATipoTexto(string tipoChar, string origenDocumento)
        {
            var tc = (tipoChar ?? string.Empty).Trim();
            // Los tipos con letra reconocible mandan; si no, un movimiento ligado a una
            // compra se lee como devolución a proveedor.
            bool tipoConocido = (tc == "C" || tc == "D" || tc == "P" || tc == "E" || tc == "I");
            if (!tipoConocido && string.Equals((origenDocumento ?? string.Empty).Trim(), "Compra", System.StringComparison.OrdinalIgnoreCase))
                return "Devolucion Proveedor";
            return tc switch
            {
                "C" => "Compra",
                "D" => "Devolucion",
                "E" => "Ajuste Entrada",
                "M" => "Merma",
                "S" => "Ajuste Salida",
                "W" => "Desperdicio",
                "X" => "Transferencia",
                "T" => "Transferencia",
                "I" => "Inventario Inicial",
                _ => "Movimiento"
            };
        }

        private static string NombreAlmacen(Microsoft.Data.SqlClient.SqlConnection cnn, int id)
        {
            // Ids of 0 or less mean there is no warehouse. Lookup errors also yield an empty name.
            if (id <= 0) return string.Empty;
            try
            {
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    "SELECT TOP 1 ISNULL(Nombre,'') FROM dbo.Almacenes WHERE IdAlmacen = @id", cnn);
                cmd.Parameters.AddWithValue("@id", id);
                return cmd.ExecuteScalar()?.ToString() ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        // Almacen de ENTRADA de una compra, leido de SUS movimientos de inventario: el
        // primer movimiento ligado a la compra por id_documento indica el almacen real.
        // Retorna 0 si la compra no tiene movimientos registrados.
        private static int IdAlmacenDeCompra(Microsoft.Data.SqlClient.SqlConnection cnn, int idCompra)
        {
            try
            {
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
SELECT TOP 1 mi.id_almacen
FROM dbo.movimientos_inventario mi
WHERE mi.id_documento = @id AND mi.origen_documento = 'Compra'
ORDER BY mi.id", cnn);
                cmd.Parameters.AddWithValue("@id", idCompra);
                // When no movement is linked, the scalar is null and this returns 0. Errors also
                // return 0.
                return System.Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Convierte un tipo de movimiento en texto al char usado en la BD ('\0' si no se reconoce).
        /// </summary>
        private static char TipoTextoAChar(string tipo)
            => tipo != null && _tipoChar.TryGetValue(tipo.Trim(), out var c) ? c : '\0';

        /// <summary>
        /// Registra un movimiento de inventario y actualiza las existencias.
        ///
        /// tipoMovimiento: carácter del tipo (el signo lo determina el tipo)
        /// idArticulo: ID del artículo
        /// idAlmacen: ID del almacén / tienda
        /// cantidad: cantidad a mover (siempre positiva; el signo se determina por el tipo)
        /// idDocumento: ID del documento origen (venta, compra, etc.) o null
        /// origenDocumento: texto del origen ("VentaPOS", "Compra", "Manual", etc.)
        /// idUsuario: quien realizó el movimiento (null = usuario actual)
        /// observaciones: notas adicionales
        /// trx: transacción existente (si la pasas, no abrimos otra y no confirmamos)
        /// </summary>
        /// <param name="cantidadAuxiliar">Cantidad en unidad auxiliar; se resuelve con
        /// <see cref="ResolverCantidadAuxiliar"/> y mueve la existencia auxiliar si la tabla la tiene.</param>
        /// <param name="referencia">Referencia del documento de origen (folio de la
        /// factura/nota que respalda el movimiento). Opcional; se guarda tal cual.</param>
        public static void RegistrarMovimiento(
            char tipoMovimiento, int idArticulo, int idAlmacen, decimal cantidad,
            int? idDocumento = null, string origenDocumento = null, int? idUsuario = null,
            string observaciones = null, Microsoft.Data.SqlClient.SqlTransaction trx = null,
            decimal? cantidadAuxiliar = null, int? idCausaMerma = null, string referencia = null,
            ConsumoOcurrido consumoOcurrido = null, string folio = null, int? idArticuloCompuesto = null)
        {
            // Quantity must be strictly positive. Direction comes only from the type's sign, so
            // zero or negative quantities are rejected before any connection is opened.
            if (cantidad <= 0m)
                throw new System.ArgumentException("La cantidad debe ser mayor a cero.", nameof(cantidad));

            char tipo = char.ToUpperInvariant(tipoMovimiento);
            // A type with no defined sign is rejected here, before any database work. Lowercase
            // letters are accepted because the type is uppercased first.
            int? signoTipo = IxriZo.Core.Inventario.TipoMovimientoInventario.Signo(tipo);
            if (!signoTipo.HasValue)
                throw new System.ArgumentException($"Tipo de movimiento no válido: '{tipoMovimiento}'.", nameof(tipoMovimiento));
            int signo = signoTipo.Value;

            // When a caller passes its own transaction, this method neither commits, rolls back
            // nor disposes it. The connection is taken from that transaction, so every step below
            // runs in the caller's unit of work, and any failure is rethrown for the caller to
            // handle.
            bool transaccionPropia = trx == null;
            var cnn = trx?.Connection ?? IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            var tx = trx ?? cnn.BeginTransaction();
            try
            {
                // If no user is given and there is no current user, the movement is recorded under
                // user id 1.
                int usuario = idUsuario ?? Program.UsuarioActual?.IdUsuario ?? 1;

                // Un compuesto que sale descuenta sus componentes en lugar de sí mismo.
                bool descontadoEnComponentes = false;
                // Only outgoing types (negative sign) try the component path. If the article is a
                // compound and its components were discounted instead, the article's own stock,
                // ledger row and equivalent-parent step are all skipped below.
                if (signo < 0)
                    descontadoEnComponentes = AplicarDescuentoCompuestoComponentes(tipo, idArticulo, idAlmacen, cantidad,
                        idDocumento, origenDocumento, usuario, observaciones, tx, referencia, consumoOcurrido, folio);

                bool manejaInventario = ArticuloManejaInventario(idArticulo, tx);
                if (!descontadoEnComponentes && manejaInventario)
                {
                    // The previous balance is read inside the same transaction so that the ledger
                    // row records the before and after values consistently with the update that
                    // follows. For example, a previous balance of 10 and an outgoing 3 (sign -1)
                    // gives a delta of -3 and a new balance of 7.
                    decimal existenciaAnterior = ObtenerExistenciaEnTrx(idArticulo, idAlmacen, tx);
                    decimal delta = cantidad * signo;
                    decimal existenciaNueva = existenciaAnterior + delta;
                    // Validation gets the previous balance and the positive quantity, not the
                    // delta. It runs before anything is written, so a rejected outgoing movement
                    // leaves no ledger row or stock change.
                    ValidarSalida(tipo, idArticulo, null, idAlmacen, existenciaAnterior, cantidad, tx, consumoOcurrido);

                    decimal? cantidadAux = ResolverCantidadAuxiliar(idArticulo, cantidad, cantidadAuxiliar);
                    decimal? auxAnterior = null;
                    decimal? auxNueva = null;
                    decimal? deltaAux = null;
                    // Auxiliary quantities are tracked only when they resolve to a value and the
                    // Existencias table has the auxiliary column. Otherwise all three auxiliary
                    // values stay null and only the main balance moves.
                    if (cantidadAux.HasValue && ExistenciasTieneColumnaAux(tx))
                    {
                        auxAnterior = ObtenerExistenciaAuxiliarEnTrx(idArticulo, idAlmacen, tx);
                        deltaAux = cantidadAux.Value * signo;
                        auxNueva = auxAnterior + deltaAux;
                    }

                    // The ledger row is inserted before the balance update, and both use the same
                    // previous and new values computed above.
                    InsertarMovimientoInventario(tipo, idArticulo, idAlmacen, cantidad, existenciaAnterior, existenciaNueva,
                        idDocumento, origenDocumento, usuario, observaciones, tx, cantidadAux, auxAnterior, auxNueva,
                        folio, null, idCausaMerma, null, referencia, idArticuloCompuesto);
                    ActualizarExistencias(idArticulo, idAlmacen, delta, tx, deltaAux, false);

                    // A 'D' return brings stock back in, so its cost is resolved again for that
                    // article and warehouse with the returned quantity.
                    if (tipo == 'D')
                        CostoSnapshotService.ReingresarResolviendoCosto(cnn, tx, idArticulo, idAlmacen, cantidad, 0m);

                    // Movements whose origin is "RetornoGenerico" skip the generic-composition
                    // step. Other movements on a generic article consume its composition when
                    // outgoing, and replenish it only on a 'D' return. Other incoming types leave
                    // the composition untouched.
                    if (!string.Equals(origenDocumento, "RetornoGenerico", System.StringComparison.OrdinalIgnoreCase)
                        && GenericoComposicionService.EsGenerico(cnn, tx, idArticulo))
                    {
                        if (signo < 0)
                            GenericoComposicionService.Consumir(cnn, tx, idArticulo, idAlmacen, cantidad);
                        else if (tipo == 'D')
                            GenericoComposicionService.Reponer(cnn, tx, idArticulo, idAlmacen, cantidad, usuario);
                    }
                }

                if (!descontadoEnComponentes)
                    AplicarDescuentoEquivalentePadre(tipo, idArticulo, idAlmacen, cantidad, idDocumento, origenDocumento,
                        usuario, observaciones, tx, referencia, consumoOcurrido, folio);

                if (transaccionPropia) tx.Commit();
            }
            catch
            {
                // Rollback errors are only logged, so the original exception is the one that
                // propagates.
                if (transaccionPropia)
                {
                    try { tx.Rollback(); }
                    catch (System.Exception ex)
                    {
                        IxriZo.Helpers.AppLogger.Debug("[InventarioService] " + ex.Message);
                    }
                }
                throw;
            }
            finally
            {
                // The connection is disposed only when this method opened it.
                if (transaccionPropia)
                {
                    tx.Dispose();
                    cnn.Dispose();
                }
            }
        }
    }
}
