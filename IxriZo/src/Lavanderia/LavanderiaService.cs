/*
 * Reads and writes laundry orders in SQL Server: catalogs, tariff and price lookup, order intake,
 * deposits, checkout into a sale, status moves, and the list queries behind the screens. The
 * arithmetic lives in the planners and VentaCalculo; this class gathers rows, hands them over, and
 * stores the outcome. Order intake prices and validates every line before opening a connection,
 * then issues the folio and inserts header, lines and history in one transaction. Deposits,
 * deposit cancellation, checkout and status moves each open their own connection and transaction
 * and lock the order row with UPDLOCK, HOLDLOCK first, so concurrent tills wait on each other.
 * IdVenta on the order marks it as paid, the Anticipo column mirrors the sum of active deposits,
 * and most reads go through Consultar, which turns any failure into an empty table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using IxriZo.Core.Restaurante;
using Microsoft.Data.SqlClient;
using IxriZo.Articulos;
using IxriZo.Cajas;
using IxriZo.Clientes;
using IxriZo.Configuracion;
using IxriZo.Core.Cobranza;
using IxriZo.Core.Configuracion;
using IxriZo.Core.Lavanderia;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;
using IxriZo.Servicios;

namespace IxriZo.Lavanderia
{
    /// <summary>
    /// Operaciones de la lavandería. La matemática vive en <c>Core.Lavanderia</c>; aquí solo
    /// se lee y se guarda, y casi todo en una transacción con rollback.
    /// <list type="bullet">
    /// <item>Totales: <c>VentaCalculo</c>, con el IVA de cada artículo leído de <c>ArticuloCache</c>.</item>
    /// <item>Folio: <c>FolioService.GenerarFolioEnTx</c>, serie L.</item>
    /// <item>El cobro genera la venta en <c>Ventas</c>/<c>DetalleVentas</c>/<c>Pagos</c>.</item>
    /// </list>
    /// Las columnas opcionales se comprueban antes de usarlas (<see cref="ColumnaExiste"/>).
    /// </summary>
    public static class LavanderiaService
    {
        /// <summary>Serie de folio de las órdenes de lavandería.</summary>
        public const string TipoFolio = "L";

        /// <summary>
        /// Clave de configuración de la forma de pago con la que se aplica el anticipo.
        /// </summary>
        public const string ClaveFormaAnticipo = "LAV_FORMA_ANTICIPO";

        /// <summary>
        /// Libera las órdenes de una venta cancelada. <c>@ven</c> &gt; 0 = esa venta;
        /// <c>@ven</c> ≤ 0 = todas las órdenes ligadas a ventas canceladas. Deja una entrada en
        /// el historial de cada orden liberada y devuelve cuántas fueron.
        /// </summary>
        internal const string SqlLiberarOrdenes = @"
IF OBJECT_ID('dbo.LavOrdenes','U') IS NULL OR OBJECT_ID('dbo.LavOrdenHistorial','U') IS NULL
   OR COL_LENGTH('dbo.Ventas','Cancelada') IS NULL
BEGIN
    SELECT 0;
    RETURN;
END
EXEC sp_executesql N'
DECLARE @lib TABLE (IdOrden INT);
UPDATE o SET o.IdVenta = NULL
OUTPUT inserted.IdOrden INTO @lib
  FROM dbo.LavOrdenes o
 WHERE (@ven > 0 AND o.IdVenta = @ven)
    OR (@ven <= 0 AND EXISTS (SELECT 1 FROM dbo.Ventas v
                               WHERE v.IdVenta = o.IdVenta AND ISNULL(v.Cancelada, 0) = 1));
INSERT INTO dbo.LavOrdenHistorial (IdOrden, IdEstatus, IdUsuario, Nota)
SELECT IdOrden, NULL, @usu, @nota FROM @lib;
SELECT COUNT(*) FROM @lib;',
N'@ven INT, @usu INT, @nota NVARCHAR(200)', @ven, @usu, @nota;";

        #region Disponibilidad

        /// <summary>
        /// Sondeo liviano del módulo: solo <c>OBJECT_ID</c> de las tablas núcleo.
        /// </summary>
        internal static ResultadoSonda SondearEsquema()
        {
            // The probe query yields 1 only when both LavOrdenes and LavTiposServicio exist; the
            // other module tables (detail, deposits, history, statuses) are not part of this
            // check.
            return SondaEsquema.Preguntar(
                "LavanderiaService",
                "SELECT CASE WHEN OBJECT_ID(N'dbo.LavOrdenes', N'U') IS NOT NULL " +
                "AND OBJECT_ID(N'dbo.LavTiposServicio', N'U') IS NOT NULL THEN 1 ELSE 0 END");
        }

        /// <summary>
        /// <c>True</c> si el esquema del módulo está instalado.
        /// </summary>
        public static bool EsquemaDisponible()
        {
            // Keeps only the Disponible flag of the probe result and drops everything else it
            // carries.
            return SondearEsquema().Disponible;
        }

        #endregion

        #region Catálogos

        /// <summary>
        /// Estatus del flujo, en orden. El nombre se muestra; los flags deciden el comportamiento.
        /// </summary>
        public static DataTable ObtenerEstatus(bool soloActivos = true)
        {
            // The active filter treats a NULL Activo as active; passing false removes the WHERE
            // and lists every row. Because Consultar swallows errors, a missing table or a lost
            // connection returns an empty table instead of throwing.
            return Consultar(@"
SELECT IdEstatus, Nombre, Orden, EsInicial, EsListo, EsEntregado, EsCancelado, Color, Activo
  FROM dbo.LavEstatusOrden
 " + (soloActivos ? "WHERE ISNULL(Activo,1) = 1" : "") + @"
 ORDER BY Orden, Nombre");
        }

        public static DataTable ObtenerTiposServicio(bool soloActivos = true)
        {
            // Same active rule as the status catalog; the columns returned are the ones
            // ObtenerTarifaConOrigen reads one service at a time.
            return Consultar(@"
SELECT IdTipoServicio, Nombre, ModoCobro, IdArticulo, CantidadMinima, EscalonCantidad,
       ModoRedondeo, RecargoExpressPct, RecargoExpressFijo, ConceptoExpress, DiasPromesa, Activo
  FROM dbo.LavTiposServicio
 " + (soloActivos ? "WHERE ISNULL(Activo,1) = 1" : "") + @"
 ORDER BY Nombre");
        }

        /// <summary>
        /// Los servicios y si cada uno trae receta, para el aviso de insumos. Si la base no tiene
        /// la tabla de artículos compuestos, ningún servicio trae receta.
        /// </summary>
        public static List<AvisoInsumosLavanderia.Servicio> ServiciosParaAvisoInsumos()
        {
            // Unlike the catalog readers, this method opens its own connection and has no
            // try/catch, so connection or query errors reach the caller instead of becoming an
            // empty list.
            List<AvisoInsumosLavanderia.Servicio> servicios = new List<AvisoInsumosLavanderia.Servicio>();
            using (SqlConnection cnn = SqlConnectionFactory.OpenNew("ServiciosParaAvisoInsumos"))
            {
                bool tieneCompuestos;
                // Asks first whether ArticulosCompuestos exists and passes the answer to
                // SqlServicios, so the query it builds can be shaped for either kind of database.
                using (SqlCommand cmdCm = new SqlCommand(
                    "SELECT CASE WHEN OBJECT_ID(N'dbo.ArticulosCompuestos', N'U') IS NULL THEN 0 ELSE 1 END", cnn))
                    tieneCompuestos = Convert.ToInt32(cmdCm.ExecuteScalar()) == 1;

                // TieneReceta counts as true only when the column comes back as a set SQL bit; an
                // int, a NULL or any other type reads as false. A NULL name becomes an empty
                // string.
                using (SqlCommand cmd = new SqlCommand(AvisoInsumosLavanderia.SqlServicios(tieneCompuestos), cnn))
                using (SqlDataReader rdr = cmd.ExecuteReader())
                    while (rdr.Read())
                        servicios.Add(new AvisoInsumosLavanderia.Servicio(
                            Convert.ToString(rdr["Nombre"]) ?? "",
                            rdr["TieneReceta"] is bool tr && tr));
            }
            return servicios;
        }

        /// <summary>Escalones de precio por cantidad de un servicio.</summary>
        public static DataTable ObtenerRangos(int idTipoServicio)
        {
            // Ranges come back ordered by their starting quantity, ascending, which is the order
            // in which ObtenerTarifaConOrigen builds its RangoPrecio list.
            return Consultar(@"
SELECT IdRango, IdTipoServicio, DesdeCantidad, PrecioUnitario
  FROM dbo.LavServicioRangos
 WHERE IdTipoServicio = @id
 ORDER BY DesdeCantidad", ("@id", idTipoServicio));
        }

        public static DataTable ObtenerTiposPrenda(bool soloActivos = true)
        {
            // Same active filter as the other catalogs; the ORDER BY is appended on the same line
            // after the optional WHERE.
            return Consultar(@"
SELECT IdTipoPrenda, Nombre, Activo FROM dbo.LavTiposPrenda
 " + (soloActivos ? "WHERE ISNULL(Activo,1) = 1" : "") + @" ORDER BY Nombre");
        }

        public static DataTable ObtenerDefectos(bool soloActivos = true)
        {
            return Consultar(@"
SELECT IdDefecto, Nombre, Activo FROM dbo.LavDefectos
 " + (soloActivos ? "WHERE ISNULL(Activo,1) = 1" : "") + @" ORDER BY Nombre");
        }

        /// <summary>
        /// Lugares donde se aparta la ropa (anaquel, rack, bodega). Cada orden guarda su propio lugar.
        /// </summary>
        public static DataTable ObtenerUbicaciones(bool soloActivos = true)
        {
            return Consultar(@"
SELECT IdUbicacion, Nombre, Activo FROM dbo.LavUbicaciones
 " + (soloActivos ? "WHERE ISNULL(Activo,1) = 1" : "") + @" ORDER BY Nombre");
        }

        #endregion

        #region Precios

        /// <summary>
        /// La tarifa de un servicio: sus datos y sus escalones. <c>null</c> si no está.
        /// </summary>
        public static TarifaServicio ObtenerTarifa(int idTipoServicio, int? idCliente = null, decimal cantidad = 1m)
        {
            // Drops the origin; callers that must tell a service with no price source apart from
            // other outcomes use ObtenerTarifaConOrigen instead.
            return ObtenerTarifaConOrigen(idTipoServicio, idCliente, cantidad).Tarifa;
        }

        /// <summary>
        /// La tarifa y, aparte, de dónde salieron sus escalones (propios o precio de lista del
        /// artículo). <c>null</c> si no está o si no se pudo leer.
        /// </summary>
        public static (TarifaServicio Tarifa, IxriZo.Core.Lavanderia.CobroLavanderiaPlan.OrigenTarifa Origen)
            ObtenerTarifaConOrigen(int idTipoServicio, int? idCliente = null, decimal cantidad = 1m)
        {
            // Any exception raised inside, including from the list price lookup or the planner, is
            // logged at debug level and answered with (null, SinPrecio), the same result as a
            // service that does not exist.
            try
            {
                // Consultar returns an empty table on failure, so a read error also ends in the
                // not-found branch just below.
                DataTable tipo = Consultar(@"
SELECT Nombre, ModoCobro, CantidadMinima, EscalonCantidad, ModoRedondeo,
       RecargoExpressPct, RecargoExpressFijo, ConceptoExpress, IdArticulo
  FROM dbo.LavTiposServicio WHERE IdTipoServicio = @id", ("@id", idTipoServicio));
                if (tipo.Rows.Count == 0) return (null, IxriZo.Core.Lavanderia.CobroLavanderiaPlan.OrigenTarifa.SinPrecio);
                DataRow r = tipo.Rows[0];

                // Each range row becomes a RangoPrecio; NULL quantities or prices read as 0
                // through Dec.
                List<RangoPrecio> rangos = new List<RangoPrecio>();
                DataTable tabla = ObtenerRangos(idTipoServicio);
                for (int i = 0; i < tabla.Rows.Count; i++)
                {
                    DataRow rg = tabla.Rows[i];
                    rangos.Add(new RangoPrecio(Dec(rg["DesdeCantidad"]), Dec(rg["PrecioUnitario"])));
                }

                // El precio de lista del artículo solo se consulta si el servicio no tiene
                // escalones propios.
                decimal precioDeLista = 0m;
                // A NULL IdArticulo reads as 0, which skips the list price lookup.
                int idArticuloL = Ent(r["IdArticulo"], 0);
                // Example: a service with no rows in LavServicioRangos and IdArticulo 15 asks
                // PrecioDeLista for article 15 with the caller's client and quantity; a service
                // with two ranges never asks, so its article's list price plays no part.
                if (rangos.Count == 0 && idArticuloL > 0)
                    precioDeLista = PrecioDeLista(idArticuloL, idCliente, cantidad);

                // RangosDelServicio chooses between the service's own ranges and the list price
                // and reports which one it used; precioDeLista is 0 whenever own ranges exist or
                // the article lookup found nothing.
                var (vigentes, origen) = IxriZo.Core.Lavanderia.CobroLavanderiaPlan.RangosDelServicio(
                    rangos, precioDeLista);

                // ModoCobro and ModoRedondeo fall back to 1 when NULL; numeric columns fall back
                // to 0 and text columns to an empty string through the helpers at the end of the
                // class.
                TarifaServicio tarifa = new TarifaServicio(
                    Txt(r["Nombre"]),
                    (ModoCobro)Ent(r["ModoCobro"], 1),
                    vigentes,
                    Dec(r["CantidadMinima"]),
                    Dec(r["EscalonCantidad"]),
                    (ModoRedondeoCantidad)Ent(r["ModoRedondeo"], 1),
                    3,
                    Dec(r["RecargoExpressPct"]),
                    Dec(r["RecargoExpressFijo"]),
                    Txt(r["ConceptoExpress"]));
                return (tarifa, origen);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[LavanderiaService] tarifa: " + ex.Message);
            }
            return (null, IxriZo.Core.Lavanderia.CobroLavanderiaPlan.OrigenTarifa.SinPrecio);
        }

        /// <summary>
        /// El precio de lista de un artículo para este cliente y esta tienda, a través de
        /// <see cref="IxriZo.Servicios.PrecioService"/>.
        ///
        /// Nunca lanza: si no hay conexión o el servicio falla, devuelve 0 (= "no hay precio de
        /// lista", y entonces el servicio solo se puede cobrar con sus escalones propios).
        /// </summary>
        public static decimal PrecioDeLista(int idArticulo, int? idCliente, decimal cantidad)
        {
            // Non-positive article ids return 0 at once, without creating a PrecioService.
            if (idArticulo <= 0) return 0m;
            try
            {
                IxriZo.Servicios.PrecioService precios = new IxriZo.Servicios.PrecioService();
                // A client id of 0 or less goes as null and a non-positive quantity as 1; the till
                // and store come from Program rather than from the caller's arguments.
                return precios.ObtenerPrecio(idArticulo,
                    idCliente.HasValue && idCliente.Value > 0 ? idCliente : null,
                    Program.IdCaja, Program.IdTienda,
                    cantidad > 0 ? cantidad : 1m);
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[LavanderiaService] precio de lista del artículo {idArticulo}: {ex.Message}");
                return 0m;
            }
        }

        #endregion

        #region Estatus

        /// <summary>
        /// El estatus de una orden, como el que entiende el planificador. <c>null</c> si no existe
        /// (se borró del catálogo).
        /// </summary>
        public static EstadoOrden? ObtenerEstado(int idEstatus)
        {
            // The row is read even when marked inactive, so an order whose status was later
            // deactivated still resolves; only a deleted row, or a failed read through Consultar,
            // gives null.
            DataTable t = Consultar(@"
SELECT IdEstatus, Nombre, Orden, EsInicial, EsListo, EsEntregado, EsCancelado
  FROM dbo.LavEstatusOrden WHERE IdEstatus = @id", ("@id", idEstatus));
            return t.Rows.Count == 0 ? (EstadoOrden?)null : ADeEstado(t.Rows[0]);
        }

        /// <summary>
        /// El estatus con el que nace una orden: el marcado como inicial, o el primero activo del
        /// flujo. <c>null</c> si el catálogo está vacío.
        /// </summary>
        public static EstadoOrden? ObtenerEstadoInicial()
        {
            // Candidates are active statuses that are neither cancelled nor delivered; the one
            // flagged EsInicial sorts first, then the lowest Orden. Example: with Recepción at
            // Orden 1 unflagged and Lavado at Orden 2 flagged, Lavado is chosen; with no flag
            // anywhere, Recepción wins.
            DataTable t = Consultar(@"
SELECT TOP 1 IdEstatus, Nombre, Orden, EsInicial, EsListo, EsEntregado, EsCancelado
  FROM dbo.LavEstatusOrden
 WHERE ISNULL(Activo,1) = 1 AND ISNULL(EsCancelado,0) = 0 AND ISNULL(EsEntregado,0) = 0
 ORDER BY CASE WHEN ISNULL(EsInicial,0) = 1 THEN 0 ELSE 1 END, Orden");
            return t.Rows.Count == 0 ? (EstadoOrden?)null : ADeEstado(t.Rows[0]);
        }

        private static EstadoOrden ADeEstado(DataRow r)
        {
            // NULL flags read as false and a NULL Orden or id as 0.
            return new EstadoOrden(
                Ent(r["IdEstatus"], 0), Txt(r["Nombre"]), Ent(r["Orden"], 0),
                Bit(r["EsInicial"]), Bit(r["EsListo"]), Bit(r["EsEntregado"]), Bit(r["EsCancelado"]));
        }

        #endregion

        #region Totales y órdenes

        /// <summary>
        /// Subtotal / IVA / Total de las partidas de una orden, calculados con
        /// <c>VentaCalculo</c> como una venta sin descuentos.
        ///
        /// La tasa de IVA y los datos IEPS de cada artículo se leen de <c>ArticuloCache</c>.
        /// </summary>
        /// <param name="renglones">IdArticulo, cantidad y precio de cada partida ya resuelta.</param>
        public static (decimal Subtotal, decimal Iva, decimal Total) CalcularTotales(
            IEnumerable<(int IdArticulo, decimal Cantidad, decimal PrecioUnitario)> renglones)
        {
            // Builds one VentaCalculo input per usable line, always with discount 0, so the order
            // is priced like a sale without discounts.
            List<VentaCalculo.LineaInput> lineas = new List<VentaCalculo.LineaInput>();
            foreach (var r in renglones)
            {
                // Lines with zero or negative quantity are dropped before any cache lookup and
                // never reach the calculator.
                if (r.Cantidad <= 0m) continue;
                ArticuloSnapshot snap = ArticuloCache.Obtener(r.IdArticulo);
                // Exempt articles get rate 0; otherwise the schema rate is used, or 0 when the
                // cache holds none.
                decimal tasaIva = snap.Exento ? 0m : (snap.TasaIvaEsquema ?? 0m);
                // The IEPS type is Cuota or Tasa according to IepsEsCuota only when the article
                // has IEPS; otherwise an empty type and a value of 0 are passed.
                string iepsTipo = snap.TieneIeps ? (snap.IepsEsCuota ? "Cuota" : "Tasa") : string.Empty;
                decimal iepsValor = snap.TieneIeps ? snap.IepsTasaOCuota : 0m;
                lineas.Add(new VentaCalculo.LineaInput(
                    r.Cantidad, r.PrecioUnitario, 0m, tasaIva, iepsTipo,
                    iepsValor, snap.PrecioIncluyeImpuesto));
            }
            // With no usable line the result is all zeros and VentaCalculo is not called.
            if (lineas.Count == 0) return (0m, 0m, 0m);

            VentaCalculo.Resultado totales = VentaCalculo.Calcular(lineas);
            // Total and combined taxes are rounded to cents separately, half away from zero, and
            // the subtotal is derived as their difference so the three add up exactly. Example:
            // Total 116.005 and Iva 16.0004 with no IEPS give total 116.01, taxes 16.00, subtotal
            // 100.01. The tax returned as Iva includes IEPS.
            decimal total = Math.Round(totales.Total, 2, MidpointRounding.AwayFromZero);
            decimal impuestos = Math.Round(totales.Iva + totales.Ieps, 2, MidpointRounding.AwayFromZero);
            decimal subtotal = total - impuestos;
            // Clamped at 0 for the case where rounded taxes exceed the rounded total.
            if (subtotal < 0) subtotal = 0m;
            return (subtotal, impuestos, total);
        }

        /// <summary>
        /// Recalcula Subtotal/IVA/Total de una orden a partir de sus partidas activas.
        /// </summary>
        public static (decimal Subtotal, decimal Iva, decimal Total) CalcularTotalesDeOrden(int idOrden)
        {
            // Reads only active detail rows, surcharge rows included, so the result matches what
            // CobrarOrden recomputes at checkout; a NULL article id becomes 0.
            List<(int, decimal, decimal)> renglones = new List<(int, decimal, decimal)>();
            DataTable t = Consultar(@"
SELECT IdArticulo, Cantidad, PrecioUnitario
  FROM dbo.LavOrdenDetalle
 WHERE IdOrden = @id AND ISNULL(Activo,1) = 1", ("@id", idOrden));
            for (int i = 0; i < t.Rows.Count; i++)
            {
                DataRow r = t.Rows[i];
                renglones.Add((Ent(r["IdArticulo"], 0), Dec(r["Cantidad"]), Dec(r["PrecioUnitario"])));
            }
            return CalcularTotales(renglones);
        }

        /// <summary>
        /// Graba la orden. Si algo falla, no queda nada a medias: la orden y sus partidas se
        /// insertan en una sola transacción.
        /// </summary>
        /// <param name="partidas">Lo que se cobrará, ya con cantidad capturada.</param>
        /// <param name="motivo">Por qué no se guardó (vacío si se guardó bien).</param>
        /// <returns>IdOrden, o 0 si no se guardó.</returns>
        public static int CrearOrden(int? idCliente, string nombreCliente, string telefono,
            DateTime? fechaPrometida, bool express, int? idUbicacion, string observaciones,
            IReadOnlyList<PartidaCaptura> partidas,
            int idTienda, int idCaja, int idUsuario, out string folio, out string motivo)
        {
            // Both outputs are cleared up front so every early return leaves them empty unless a
            // reason is set.
            folio = string.Empty;
            motivo = string.Empty;
            if (partidas == null || partidas.Count == 0)
            {
                motivo = "La orden no tiene ninguna partida";
                return 0;
            }

            // Resolved before any pricing; a failed status read lands in this branch too, since
            // ObtenerEstadoInicial goes through Consultar.
            EstadoOrden? inicial = ObtenerEstadoInicial();
            if (inicial == null)
            {
                motivo = "No hay ningún estatus configurado: revise Catálogos → Estatus";
                return 0;
            }

            // Todo el cálculo antes de abrir la conexión y generar el folio: lo que falla aquí no
            // consume un folio, y el cajero ve el motivo de inmediato.
            List<(PartidaCaptura Partida, TarifaServicio Tarifa, CobroServicio Cobro)> calculados
                = new List<(PartidaCaptura, TarifaServicio, CobroServicio)>();

            foreach (PartidaCaptura p in partidas)
            {
                // The tariff is resolved per line with that line's captured quantity, so a
                // quantity-dependent list price is looked up for that amount; each call opens its
                // own connections.
                var tj = ObtenerTarifaConOrigen(p.IdTipoServicio, idCliente, p.CantidadCapturada);
                TarifaServicio tarifa = tj.Tarifa;
                IxriZo.Core.Lavanderia.CobroLavanderiaPlan.OrigenTarifa origen = tj.Origen;
                if (tarifa == null)
                {
                    motivo = "El servicio de la partida «" + p.Descripcion + "» ya no existe en el catálogo";
                    return 0;
                }
                // Calcular turns the captured quantity into one or more renglones for this line; a
                // result with HayCobro false stops the whole order, not just the line.
                CobroServicio cobro = LavanderiaTarifaCalculo.Calcular(p.CantidadCapturada, tarifa, express);
                if (!cobro.HayCobro)
                {
                    // When the tariff has no price source the message points to both places where
                    // a price can be entered; otherwise the calculator's own reason is shown with
                    // the service's concept.
                    motivo = origen == IxriZo.Core.Lavanderia.CobroLavanderiaPlan.OrigenTarifa.SinPrecio
                        ? "«" + tarifa.Concepto + "» " +
                          "no tiene escalones de precio y su artículo no tiene precio en la lista. " +
                          "Captúrelo en Lavandería → Servicios y tarifas, o en la ficha del artículo."
                        : "«" + tarifa.Concepto + "»: " + cobro.MotivoSinCobro;
                    return 0;
                }
                calculados.Add((p, tarifa, cobro));
            }

            // Insumos: si falta existencia en el almacén de la caja, se detiene antes de abrir la
            // transacción y de generar el folio.
            int almacenIns = InsumosLavanderia.Activo()
                ? (Inventario.AlmacenPredeterminado.DeLaCaja ?? 0) : 0;
            if (almacenIns > 0)
            {
                List<Inventario.ExistenciaSalidaService.RenglonSalida> reqs
                    = new List<Inventario.ExistenciaSalidaService.RenglonSalida>();
                foreach (var cp in calculados)
                {
                    PartidaCaptura p = cp.Partida;
                    CobroServicio cobro = cp.Cobro;
                    foreach (RenglonLavanderia r in cobro.Renglones)
                    {
                        // Surcharge rows pass a captured quantity of 0 and RenglonConsumo decides
                        // through ParaInsumos how much stock each row needs; only rows with an
                        // article and a positive requirement are checked.
                        InsumosLavanderia.RenglonConsumo cons = new InsumosLavanderia.RenglonConsumo(
                            p.IdArticulo, r.Concepto, r.Cantidad,
                            r.EsRecargoExpress ? 0m : cobro.CantidadCapturada,
                            r.EsRecargoExpress);
                        if (p.IdArticulo > 0 && cons.ParaInsumos > 0m)
                            reqs.Add(new Inventario.ExistenciaSalidaService.RenglonSalida
                                { IdArticulo = p.IdArticulo, Cantidad = cons.ParaInsumos });
                    }
                }
                bool sinDatosF;
                // Only listed shortfalls stop the order; the sinDatosF output is not read
                // afterwards.
                IReadOnlyList<Core.Inventario.FaltanteExistencia> fal =
                    Inventario.ExistenciaSalidaService.Faltantes(almacenIns, reqs, null, out sinDatosF);
                if (fal.Count > 0)
                {
                    motivo = Core.Inventario.ExistenciaSalida.Aviso(fal, "recibir esta orden");
                    return 0; // Nada guardado, nada cobrado, folio sin quemar.
                }
            }

            // Renglones REALES a facturar: el servicio más el recargo Express cuando aplica.
            List<(int IdArticulo, decimal Cantidad, decimal Precio)> paraTotales
                = new List<(int, decimal, decimal)>();
            // Each renglón keeps its line's article with its own quantity and unit value, so a
            // surcharge row is taxed with the service article's rates.
            foreach (var cp in calculados)
            {
                PartidaCaptura p = cp.Partida;
                CobroServicio cobro = cp.Cobro;
                foreach (RenglonLavanderia r in cobro.Renglones)
                    paraTotales.Add((p.IdArticulo, r.Cantidad, r.ValorUnitario));
            }
            // Totals are computed from the same renglones inserted below, so header and detail
            // describe the same amounts.
            var (subtotal, iva, total) = CalcularTotales(paraTotales);

            using (SqlConnection cnn = SqlConnectionFactory.OpenNew("CrearOrden"))
            {
                // Default isolation; the order does not exist yet, so there is no row to lock.
                SqlTransaction trx = cnn.BeginTransaction();
                try
                {
                    try
                    {
                        // Generated on this connection and transaction, and only after all
                        // validation passed, so orders rejected above do not consume a folio.
                        folio = new FolioService().GenerarFolioEnTx(cnn, trx, TipoFolio, idCaja);
                    }
                    catch (Exception ex)
                    {
                        // Rolls back and returns here directly; the finally further down still
                        // disposes the transaction.
                        try { trx.Rollback(); } catch { }
                        motivo = "No se pudo generar el folio: " + ex.Message;
                        folio = string.Empty;
                        return 0;
                    }

                    int idOrden;
                    // FechaRecepcion comes from the server clock expression SqlAhora instead of a
                    // parameter; Descuento and Anticipo start at 0 and Activo at 1, and OUTPUT
                    // INSERTED.IdOrden returns the new id in the same round trip.
                    using (SqlCommand cmd = new SqlCommand(@"
INSERT INTO dbo.LavOrdenes
    (Folio, IdTienda, IdCaja, IdCliente, NombreCliente, TelefonoCliente,
     FechaRecepcion, FechaPrometida, IdEstatus, EsExpress, IdUbicacion, Observaciones,
     Subtotal, Descuento, IVA, Total, Anticipo, IdUsuarioRecibe, Activo)
OUTPUT INSERTED.IdOrden
VALUES (@fol, @tie, @caj, @cli, @nom, @tel,
        " + HorarioSistema.SqlAhora() + @", @prom, @est, @exp, @ubi, @obs,
        @sub, 0, @iva, @tot, 0, @usu, 1)", cnn, trx))
                    {
                        cmd.Parameters.AddWithValue("@fol", folio);
                        // Non-positive store, till, client and user ids are stored as NULL rather
                        // than 0.
                        cmd.Parameters.AddWithValue("@tie", idTienda > 0 ? (object)idTienda : DBNull.Value);
                        cmd.Parameters.AddWithValue("@caj", idCaja > 0 ? (object)idCaja : DBNull.Value);
                        cmd.Parameters.AddWithValue("@cli", idCliente.HasValue && idCliente.Value > 0 ? (object)idCliente.Value : DBNull.Value);
                        cmd.Parameters.AddWithValue("@nom", (nombreCliente ?? string.Empty).Trim());
                        cmd.Parameters.AddWithValue("@tel", (object)telefono ?? DBNull.Value);
                        // Typed explicitly as DateTime so a missing promise date still travels as
                        // a DateTime NULL.
                        cmd.Parameters.Add("@prom", SqlDbType.DateTime).Value = fechaPrometida.HasValue ? (object)fechaPrometida.Value : DBNull.Value;
                        cmd.Parameters.AddWithValue("@est", inicial.Value.Id);
                        cmd.Parameters.AddWithValue("@exp", express);
                        cmd.Parameters.AddWithValue("@ubi", idUbicacion.HasValue && idUbicacion.Value > 0 ? (object)idUbicacion.Value : DBNull.Value);
                        cmd.Parameters.AddWithValue("@obs", (object)observaciones ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@sub", subtotal);
                        cmd.Parameters.AddWithValue("@iva", iva);
                        cmd.Parameters.AddWithValue("@tot", total);
                        cmd.Parameters.AddWithValue("@usu", idUsuario > 0 ? (object)idUsuario : DBNull.Value);
                        idOrden = Convert.ToInt32(cmd.ExecuteScalar());
                    }

                    int linea = 1;
                    foreach (var oj in calculados)
                    {
                        PartidaCaptura p = oj.Partida;
                        CobroServicio cobro = oj.Cobro;
                        foreach (RenglonLavanderia r in cobro.Renglones)
                        {
                            using (SqlCommand cmd = new SqlCommand(@"
INSERT INTO dbo.LavOrdenDetalle
    (IdOrden, Linea, IdTipoServicio, IdArticulo, Descripcion,
     CantidadCapturada, Cantidad, PrecioUnitario, Importe, EsRecargoExpress, Notas, Activo)
VALUES (@ord, @lin, @srv, @art, @des, @cap, @can, @pre, @imp, @exp, @not, 1)", cnn, trx))
                            {
                                cmd.Parameters.AddWithValue("@ord", idOrden);
                                cmd.Parameters.AddWithValue("@lin", linea++);
                                cmd.Parameters.AddWithValue("@srv", p.IdTipoServicio > 0 ? (object)p.IdTipoServicio : DBNull.Value);
                                cmd.Parameters.AddWithValue("@art", p.IdArticulo);
                                // Descriptions are cut to 200 characters with Recortar before
                                // insertion.
                                cmd.Parameters.AddWithValue("@des", Recortar(r.Concepto, 200));
                                // Surcharge rows store 0 as captured quantity, so each partida's
                                // captured amount is recorded once, on its service row.
                                cmd.Parameters.AddWithValue("@cap", r.EsRecargoExpress ? 0m : cobro.CantidadCapturada);
                                cmd.Parameters.AddWithValue("@can", r.Cantidad);
                                cmd.Parameters.AddWithValue("@pre", r.ValorUnitario);
                                cmd.Parameters.AddWithValue("@imp", r.Importe);
                                cmd.Parameters.AddWithValue("@exp", r.EsRecargoExpress);
                                cmd.Parameters.AddWithValue("@not", (object)p.Notas ?? DBNull.Value);
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }

                    // The history entry with the initial status and note Recepción is written in
                    // the same transaction, so it exists only if the order does.
                    InsertarHistorial(cnn, trx, idOrden, inicial.Value.Id, idUsuario, "Recepción");
                    trx.Commit();
                    return idOrden;
                }
                catch (Exception ex)
                {
                    // Any failure after the folio rolls back header, lines and history; folio is
                    // cleared so the caller does not show a number that was not saved.
                    try { trx.Rollback(); } catch { }
                    AppLogger.Debug("[LavanderiaService] CrearOrden: " + ex.Message);
                    folio = string.Empty;
                    motivo = ex.Message;
                    return 0;
                }
                finally { trx.Dispose(); }
            }
        }

        #endregion

        #region Anticipos

        /// <summary>
        /// Forma de pago con la que se aplica el anticipo al cobrar (<c>LAV_FORMA_ANTICIPO</c>);
        /// 0 = no configurada.
        /// </summary>
        public static int FormaAplicacionAnticipo()
        {
            try
            {
                int n;
                // Empty, non-numeric or non-positive values read as 0, and so does any exception
                // from ConfigService.
                return int.TryParse(new Configuracion.ConfigService().Get(ClaveFormaAnticipo), out n) && n > 0
                    ? n : 0;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[LavanderiaService] forma anticipo: " + ex.Message);
                return 0;
            }
        }

        public static bool GuardarFormaAplicacionAnticipo(System.Windows.Forms.IWin32Window dueno,
            int idFormaPago, AlcanceConfiguracion.Alcance alcance)
        {
            AlcanceConfiguracion.Plan plan;
            // A form of 0 or less is saved as an empty string, which FormaAplicacionAnticipo reads
            // back as 0; numbers are written with invariant culture. The resulting plan is
            // discarded and only the success flag is returned.
            return AlcanceConfigUi.Guardar(dueno, new[] {
                    new KeyValuePair<string, string>(ClaveFormaAnticipo,
                        idFormaPago > 0 ? idFormaPago.ToString(System.Globalization.CultureInfo.InvariantCulture) : "") },
                alcance, "Lavandería → Configuración", null, out plan);
        }

        public static List<AnticipoOrden> ObtenerAnticipos(int idOrden)
        {
            List<AnticipoOrden> resultado = new List<AnticipoOrden>();
            // Includes cancelled deposits with Activo false; a read failure yields an empty list.
            DataTable t = Consultar(@"
SELECT IdAnticipo, IdFormaPago, Monto, Activo
  FROM dbo.LavOrdenAnticipos
 WHERE IdOrden = @id
 ORDER BY IdAnticipo", ("@id", idOrden));
            for (int i = 0; i < t.Rows.Count; i++)
            {
                DataRow r = t.Rows[i];
                resultado.Add(new AnticipoOrden(Ent(r["IdAnticipo"], 0), Ent(r["IdFormaPago"], 0),
                    Dec(r["Monto"]), Bit(r["Activo"])));
            }
            return resultado;
        }

        /// <summary>
        /// Anticipos de una orden, ya armados para pintar: la forma de pago (nombre), la
        /// fecha, el usuario que lo recibió y el motivo si se canceló. Incluye los activos y
        /// los cancelados.
        /// </summary>
        public static DataTable ObtenerAnticiposDetalle(int idOrden)
        {
            // The LEFT JOINs keep deposits whose payment form or user row no longer exists, with
            // NULL names.
            return Consultar(@"
SELECT a.IdAnticipo, a.Fecha, a.IdFormaPago, f.Nombre AS FormaPago, a.Monto, a.Referencia,
       a.Activo, a.MotivoCancelacion, u.Nombre AS Usuario
  FROM dbo.LavOrdenAnticipos a
  LEFT JOIN dbo.FormasPago f ON f.IdFormaPago = a.IdFormaPago
  LEFT JOIN dbo.Usuarios   u ON u.IdUsuario   = a.IdUsuario
 WHERE a.IdOrden = @id
 ORDER BY a.IdAnticipo", ("@id", idOrden));
        }

        /// <summary>
        /// Registra un anticipo (todo o parte del total de la orden) y lo anota como movimiento
        /// de caja: todavía no hay venta, pero el dinero entra a la caja.
        /// </summary>
        /// <returns>IdAnticipo, o 0 si no se guardó.</returns>
        public static int RegistrarAnticipo(int idOrden, int idFormaPago, decimal monto,
            string referencia, int idTienda, int idCaja, int idUsuario, out string motivo)
        {
            // Wraps the single payment in a one-item array; a null reference becomes an empty
            // string.
            return RegistrarAnticipo(idOrden, new[] {
                new PagoLavanderia { IdFormaPago = idFormaPago, Monto = monto, Referencia = referencia ?? string.Empty }
            }, idTienda, idCaja, idUsuario, out motivo);
        }

        /// <summary>
        /// Registra un anticipo en una o varias formas de pago. Mantiene un registro por forma
        /// para el corte y la reimpresión, en una sola transacción.
        /// </summary>
        public static int RegistrarAnticipo(int idOrden, IReadOnlyList<PagoLavanderia> pagos,
            int idTienda, int idCaja, int idUsuario, out string motivo)
        {
            motivo = string.Empty;
            List<PagoLavanderia> validos = new List<PagoLavanderia>();
            // The configured application form is read once, before the loop, and turned into a
            // per-payment flag below.
            int formaAntRegistrar = FormaAplicacionAnticipo();
            foreach (PagoLavanderia p in pagos ?? Array.Empty<PagoLavanderia>())
            {
                // Zero or negative amounts are skipped silently, but any positive amount without a
                // payment form rejects the whole deposit.
                if (p.Monto <= 0) continue;
                if (p.IdFormaPago <= 0)
                {
                    motivo = "Elija la forma de pago del anticipo";
                    return 0;
                }
                string referencia = p.Referencia ?? string.Empty;
                // The rule receives five flags: customer-credit form, a MONEDERO: reference, a
                // HABITACION: reference, a points form, and the form configured for applying
                // deposits; any non-null reason rejects the whole batch.
                string motivoForma = Core.Lavanderia.CobroLavanderiaPlan.MotivoFormaNoAdmitidaEnAnticipo(
                    FormasPagoFlags.EsCreditoClientes(p.IdFormaPago),
                    referencia.StartsWith("MONEDERO:", StringComparison.Ordinal),
                    EsCargoHabitacion(referencia),
                    FormasPagoFlags.EsPorPuntos(p.IdFormaPago),
                    formaAntRegistrar > 0 && p.IdFormaPago == formaAntRegistrar);
                if (motivoForma != null)
                {
                    motivo = motivoForma;
                    return 0;
                }
                validos.Add(p);
            }
            // Reached when pagos was null or empty, or every amount was zero or negative.
            if (validos.Count == 0)
            {
                motivo = "El anticipo no trae ningún importe.";
                return 0;
            }

            using (SqlConnection cnn = SqlConnectionFactory.OpenNew("RegistrarAnticipo"))
            {
                // ReadCommitted plus UPDLOCK, HOLDLOCK on the order row holds the lock until
                // commit; CobrarOrden and CambiarEstatus lock the same row, so a deposit cannot
                // interleave with a checkout or a status move.
                SqlTransaction trx = cnn.BeginTransaction(IsolationLevel.ReadCommitted);
                try
                {
                    // La orden se lee con UPDLOCK: dos anticipos simultáneos sobre la misma orden
                    // se serializan y el segundo ve los ya aplicados.
                    decimal total;
                    int? venta;
                    using (SqlCommand cmd = new SqlCommand(@"
SELECT ISNULL(Total,0), IdVenta FROM dbo.LavOrdenes WITH (UPDLOCK, HOLDLOCK) WHERE IdOrden = @id", cnn, trx))
                    {
                        cmd.Parameters.AddWithValue("@id", idOrden);
                        using (SqlDataReader rdr = cmd.ExecuteReader())
                        {
                            // The reader is closed before the rollback so the connection has no
                            // pending reader.
                            if (!rdr.Read())
                            {
                                rdr.Close();
                                trx.Rollback();
                                motivo = "La orden ya no existe";
                                return 0;
                            }
                            total = rdr.GetDecimal(0);
                            venta = rdr.IsDBNull(1) ? (int?)null : rdr.GetInt32(1);
                        }
                    }

                    // Una orden ya cobrada no admite anticipos.
                    if (venta.HasValue)
                    {
                        // FolioDeVenta reuses this transaction's connection to put the sale's
                        // folio in the message.
                        motivo = "Esta orden ya se cobró (venta " + FolioDeVenta(venta.Value, trx) +
                                 "). No admite anticipos.";
                        trx.Rollback();
                        return 0;
                    }
                    List<AnticipoOrden> anticipos = LeerAnticiposEnTrx(cnn, trx, idOrden);
                    // yaAnticipado holds only the sum of the new payments; existing deposits reach
                    // PuedeAnticipar through the list read just above. Example: total 300, an
                    // active deposit of 100 and new payments of 150 and 50 give yaAnticipado 200.
                    decimal yaAnticipado = 0m;
                    foreach (PagoLavanderia p in validos) yaAnticipado += p.Monto;
                    string puede = AnticipoLavanderiaPlan.PuedeAnticipar(total, anticipos, yaAnticipado);
                    if (puede != null)
                    {
                        trx.Rollback();
                        motivo = puede;
                        return 0;
                    }

                    // The open cash session is looked up once and shared by every movement of this
                    // deposit; it may be null.
                    int? caja = CajaService.ObtenerAperturaEnTrx(cnn, trx, idTienda, idCaja);
                    int idPrimerAnticipo = 0;
                    foreach (PagoLavanderia pago in validos)
                    {
                        // Each payment gets its own Incremento cash movement tagged with the order
                        // id and origin LavOrden, and its deposit row stores that movement's id,
                        // or NULL when the id is not positive.
                        int idMovimiento = CajaService.InsertarMovimientoCajaEnTrx(cnn, trx,
                            "Incremento", pago.Monto,
                            $"Anticipo de lavandería (orden {idOrden})", idTienda,
                            idCaja > 0 ? (int?)idCaja : null, caja, idUsuario,
                            HorarioSistema.AhoraServidor(cnn, trx), pago.IdFormaPago, idOrden, "LavOrden").Item1;
                        using (SqlCommand cmd = new SqlCommand(@"
INSERT INTO dbo.LavOrdenAnticipos
    (IdOrden, IdFormaPago, Monto, Fecha, IdUsuario, IdTienda, IdCaja, IdMovimientoCaja, Referencia, Activo)
OUTPUT INSERTED.IdAnticipo
VALUES (@ord, @fp, @mon, " + HorarioSistema.SqlAhora() + @", @usu, @tie, @caj, @mov, @ref, 1)", cnn, trx))
                        {
                            cmd.Parameters.AddWithValue("@ord", idOrden);
                            cmd.Parameters.AddWithValue("@fp", pago.IdFormaPago);
                            cmd.Parameters.AddWithValue("@mon", pago.Monto);
                            cmd.Parameters.AddWithValue("@usu", idUsuario > 0 ? (object)idUsuario : DBNull.Value);
                            cmd.Parameters.AddWithValue("@tie", idTienda > 0 ? (object)idTienda : DBNull.Value);
                            cmd.Parameters.AddWithValue("@caj", idCaja > 0 ? (object)idCaja : DBNull.Value);
                            cmd.Parameters.AddWithValue("@mov", idMovimiento > 0 ? (object)idMovimiento : DBNull.Value);
                            // References are cut to 100 characters; a null reference becomes empty
                            // through Recortar.
                            cmd.Parameters.AddWithValue("@ref", Recortar(pago.Referencia, 100));
                            idPrimerAnticipo = Convert.ToInt32(cmd.ExecuteScalar());
                        }
                    }
                    // The mirror is recomputed after all inserts, so Anticipo on the order equals
                    // the sum of active deposits including these.
                    ActualizarEspejoAnticipo(cnn, trx, idOrden);
                    // Status 0 is stored as NULL, and the amount is formatted with the current
                    // culture's currency format.
                    InsertarHistorial(cnn, trx, idOrden, 0, idUsuario, $"Anticipo {yaAnticipado:C2}");
                    trx.Commit();
                    return idPrimerAnticipo;
                }
                catch (Exception ex)
                {
                    try { trx.Rollback(); } catch { }
                    AppLogger.Debug("[LavanderiaService] RegistrarAnticipo: " + ex.Message);
                    motivo = ex.Message;
                    return 0;
                }
                finally { trx.Dispose(); }
            }
        }

        /// <summary>
        /// Cancela un anticipo (cliente se arrepintió, error de captura). Deja el movimiento de
        /// caja original y registra un retiro en el turno vigente. No se puede si la orden ya
        /// se cobró.
        /// </summary>
        public static bool CancelarAnticipo(int idAnticipo, string motivoCancelacion,
            int idTienda, int idCaja, int idUsuario, out string motivo)
        {
            motivo = string.Empty;
            using (SqlConnection cnn = SqlConnectionFactory.OpenNew("CancelarAnticipo"))
            {
                // Locks the deposit row first and the order row second, both until commit.
                SqlTransaction trx = cnn.BeginTransaction(IsolationLevel.ReadCommitted);
                try
                {
                    int idOrden;
                    int idFormaPago;
                    decimal monto;
                    bool activo;
                    using (SqlCommand cmd = new SqlCommand(@"
SELECT IdOrden, IdFormaPago, Monto, Activo
  FROM dbo.LavOrdenAnticipos WITH (UPDLOCK, HOLDLOCK) WHERE IdAnticipo = @id", cnn, trx))
                    {
                        cmd.Parameters.AddWithValue("@id", idAnticipo);
                        using (SqlDataReader rdr = cmd.ExecuteReader())
                        {
                            if (!rdr.Read())
                            {
                                rdr.Close();
                                trx.Rollback();
                                motivo = "El anticipo ya no existe";
                                return false;
                            }
                            idOrden = rdr.GetInt32(0);
                            idFormaPago = rdr.GetInt32(1);
                            monto = rdr.GetDecimal(2);
                            activo = rdr.GetBoolean(3);
                        }
                    }
                    // A second cancellation is rejected before anything touches the cash box.
                    if (!activo)
                    {
                        trx.Rollback();
                        motivo = "Este anticipo ya estaba cancelado";
                        return false;
                    }

                    // Si la orden ya se cobró, el dinero del anticipo se aplicó a la venta.
                    using (SqlCommand cmd = new SqlCommand(
                        "SELECT IdVenta FROM dbo.LavOrdenes WITH (UPDLOCK, HOLDLOCK) WHERE IdOrden = @id", cnn, trx))
                    {
                        cmd.Parameters.AddWithValue("@id", idOrden);
                        object v = cmd.ExecuteScalar();
                        if (v != null && v != DBNull.Value)
                        {
                            motivo = "La orden ya se cobró (venta " + FolioDeVenta(Convert.ToInt32(v), trx) +
                                     ") y este anticipo se aplicó en ella. Para devolverlo hay que cancelar la venta, no el anticipo.";
                            trx.Rollback();
                            return false;
                        }
                    }

                    // The withdrawal uses the deposit's original payment form and amount but goes
                    // into the session open now, which may differ from the one that took the
                    // money.
                    int? caja = CajaService.ObtenerAperturaEnTrx(cnn, trx, idTienda, idCaja);
                    int idMovimiento = CajaService.InsertarMovimientoCajaEnTrx(cnn, trx,
                        "Retiro", monto,
                        $"Cancelación de anticipo de lavandería (orden {idOrden})", idTienda,
                        idCaja > 0 ? (int?)idCaja : null, caja, idUsuario,
                        HorarioSistema.AhoraServidor(cnn, trx), idFormaPago, idOrden, "LavOrden").Item1;
                    // The Activo = 1 condition turns the update into a no-op if another
                    // transaction cancelled the deposit first; zero rows then rolls back the
                    // withdrawal inserted just above.
                    using (SqlCommand cmd = new SqlCommand(@"
UPDATE dbo.LavOrdenAnticipos
   SET Activo = 0, FechaCancelacion = " + HorarioSistema.SqlAhora() + @",
       MotivoCancelacion = @mot, IdMovimientoCajaCancel = @mov
 WHERE IdAnticipo = @id AND Activo = 1", cnn, trx))
                    {
                        cmd.Parameters.AddWithValue("@mot", Recortar(motivoCancelacion, 200));
                        cmd.Parameters.AddWithValue("@mov", idMovimiento > 0 ? (object)idMovimiento : DBNull.Value);
                        cmd.Parameters.AddWithValue("@id", idAnticipo);
                        if (cmd.ExecuteNonQuery() == 0)
                        {
                            trx.Rollback();
                            motivo = "Otra caja canceló este anticipo en este momento.";
                            return false;
                        }
                    }
                    // The mirror is recomputed so the order's Anticipo drops by the cancelled
                    // amount.
                    ActualizarEspejoAnticipo(cnn, trx, idOrden);
                    InsertarHistorial(cnn, trx, idOrden, 0, idUsuario, $"Anticipo cancelado {monto:C2} — {motivoCancelacion}");
                    trx.Commit();
                    return true;
                }
                catch (Exception ex)
                {
                    try { trx.Rollback(); } catch { }
                    AppLogger.Debug("[LavanderiaService] CancelarAnticipo: " + ex.Message);
                    motivo = ex.Message;
                    return false;
                }
                finally { trx.Dispose(); }
            }
        }

        /// <summary>Anticipos de la orden (activos y cancelados), leídos dentro de la transacción.</summary>
        private static List<AnticipoOrden> LeerAnticiposEnTrx(SqlConnection cnn, SqlTransaction trx, int idOrden)
        {
            // Runs on the caller's transaction so it sees rows written earlier in it; there is no
            // ORDER BY, so rows come in whatever order the server returns.
            List<AnticipoOrden> anticipos = new List<AnticipoOrden>();
            using (SqlCommand cmd = new SqlCommand(@"
SELECT IdAnticipo, IdFormaPago, Monto, Activo
  FROM dbo.LavOrdenAnticipos WHERE IdOrden = @id", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@id", idOrden);
                using (SqlDataReader rdr = cmd.ExecuteReader())
                    while (rdr.Read())
                        anticipos.Add(new AnticipoOrden(rdr.GetInt32(0), rdr.GetInt32(1),
                            rdr.GetDecimal(2), rdr.GetBoolean(3)));
            }
            return anticipos;
        }

        /// <summary>Recalcula la columna Anticipo de la orden con la suma de sus anticipos activos.</summary>
        private static void ActualizarEspejoAnticipo(SqlConnection cnn, SqlTransaction trx, int idOrden)
        {
            // Setting the column from SUM instead of adding or subtracting keeps it right however
            // many deposits changed; ISNULL turns no active deposits into 0.
            using (SqlCommand cmd = new SqlCommand(@"
UPDATE dbo.LavOrdenes
   SET Anticipo = ISNULL((SELECT SUM(Monto) FROM dbo.LavOrdenAnticipos
                           WHERE IdOrden = @id AND Activo = 1), 0)
 WHERE IdOrden = @id", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@id", idOrden);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Cobra una orden: genera la venta (serie T) con sus partidas y sus pagos, aplica los
        /// anticipos, el crédito, el monedero, el cargo a habitación y los puntos, descuenta los
        /// insumos y liga la venta a la orden. Todo en una transacción; la orden se lee con
        /// UPDLOCK para que dos cajas no la cobren a la vez.
        /// </summary>
        /// <returns>IdVenta, o 0 si no se cobró.</returns>
        public static int CobrarOrden(int idOrden, IReadOnlyList<PagoLavanderia> pagos,
            int idTienda, int idCaja, int idUsuario,
            out decimal totalCobrado, out string folioVenta, out string motivo,
            bool creditoSobreLimiteAutorizado = false, string observaciones = null)
        {
            totalCobrado = 0m;
            folioVenta = string.Empty;
            motivo = string.Empty;
            // A null pagos is treated as no payments, which can still succeed when deposits cover
            // the whole total.
            if (pagos == null) pagos = Array.Empty<PagoLavanderia>();
            // The counter client id is resolved before the transaction and later handed to
            // ClienteDeLaVenta together with the order's own client.
            int idClienteMostrador = ClienteMostrador.IdPredeterminado();

            using (SqlConnection cnn = SqlConnectionFactory.OpenNew("CobrarOrden"))
            {
                SqlTransaction trx = cnn.BeginTransaction(IsolationLevel.ReadCommitted);
                try
                {
                    int? idVentaPrevia = null;
                    int? idCliente = null;
                    decimal totalRecibo;
                    string folioOrden;
                    // The same locked read used by deposits and status moves: a second till
                    // reaching this point waits until the first commits, then sees IdVenta set and
                    // stops below.
                    using (SqlCommand cmd = new SqlCommand(@"
SELECT IdVenta, IdCliente, ISNULL(Total,0), Folio
  FROM dbo.LavOrdenes WITH (UPDLOCK, HOLDLOCK) WHERE IdOrden = @id", cnn, trx))
                    {
                        cmd.Parameters.AddWithValue("@id", idOrden);
                        using (SqlDataReader rdr = cmd.ExecuteReader())
                        {
                            if (!rdr.Read())
                            {
                                rdr.Close();
                                trx.Rollback();
                                motivo = "La orden ya no existe";
                                return 0;
                            }
                            if (!rdr.IsDBNull(0)) idVentaPrevia = rdr.GetInt32(0);
                            if (!rdr.IsDBNull(1)) idCliente = rdr.GetInt32(1);
                            totalRecibo = rdr.GetDecimal(2);
                            folioOrden = rdr.IsDBNull(3) ? string.Empty : rdr.GetString(3);
                        }
                    }
                    if (idVentaPrevia.HasValue)
                    {
                        motivo = "Esta orden ya fue cobrada en otra caja (venta " + FolioDeVenta(idVentaPrevia.Value, trx) +
                                 "). No se generó una segunda venta. Verifique el ticket antes de volver a cobrar.";
                        trx.Rollback();
                        return 0;
                    }

                    List<(int IdArticulo, string Descripcion, decimal Cantidad, decimal PrecioUnitario,
                        decimal CantidadCapturada, bool EsRecargoExpress)> partidas
                        = new List<(int, string, decimal, decimal, decimal, bool)>();
                    // Active lines in Linea order; this order is kept for the per-line totals,
                    // their adjustment and the DetalleVentas inserts.
                    using (SqlCommand cmd = new SqlCommand(@"
SELECT IdArticulo, Descripcion, Cantidad, PrecioUnitario,
       ISNULL(CantidadCapturada,0), ISNULL(EsRecargoExpress,0)
  FROM dbo.LavOrdenDetalle
 WHERE IdOrden = @id AND ISNULL(Activo,1) = 1
 ORDER BY Linea", cnn, trx))
                    {
                        cmd.Parameters.AddWithValue("@id", idOrden);
                        using (SqlDataReader rdr = cmd.ExecuteReader())
                            while (rdr.Read())
                                partidas.Add((rdr.GetInt32(0), rdr.IsDBNull(1) ? string.Empty : rdr.GetString(1),
                                    rdr.GetDecimal(2), rdr.GetDecimal(3), rdr.GetDecimal(4), rdr.GetBoolean(5)));
                    }
                    if (partidas.Count == 0)
                    {
                        trx.Rollback();
                        motivo = "La orden no tiene partidas que cobrar";
                        return 0;
                    }

                    List<(int, decimal, decimal)> renglones = new List<(int, decimal, decimal)>();
                    foreach (var pt in partidas)
                        renglones.Add((pt.IdArticulo, pt.Cantidad, pt.PrecioUnitario));
                    // Totals are recomputed from current article tax data instead of trusting the
                    // stored header.
                    var (subtotal, iva, total) = CalcularTotales(renglones);

                    // A stored total of 0 skips the comparison. Example: stored 116.00 and
                    // recomputed 116.01 differ by exactly 0.01 and pass; 116.02 is rejected and
                    // nothing is charged.
                    if (totalRecibo > 0m && Math.Abs(total - totalRecibo) > 0.01m)
                    {
                        trx.Rollback();
                        motivo = $"El total de la orden {folioOrden} ya no coincide con el del recibo: el recibo " +
                                 $"dice {totalRecibo:C2} y hoy el cálculo da {total:C2}.\n\n" +
                                 "Suele pasar cuando alguien cambió el esquema de impuestos del artículo del servicio después de recibir la ropa. Revise el artículo antes de cobrar: no se cobró nada.";
                        return 0;
                    }
                    totalCobrado = total;

                    List<AnticipoOrden> anticipos = LeerAnticiposEnTrx(cnn, trx, idOrden);
                    // Read through ConfigService outside the transaction; 0 means no form
                    // configured for applying deposits.
                    int formaAnticipo = FormaAplicacionAnticipo();
                    bool formaAnticipoEsEfectivo = formaAnticipo > 0 && CajaService.EsFormaPagoEfectivo(formaAnticipo);

                    // fiado adds up positive payments made with a customer-credit form that are
                    // not room charges, and porCobrar is what deposits and other payments must
                    // cover. Example: total 500 with 200 on credit leaves 300.
                    decimal fiado = 0m;
                    foreach (PagoLavanderia p in pagos)
                        if (p.Monto > 0m && EsCreditoDeLaOrden(p)) fiado += p.Monto;
                    decimal porCobrar = total - fiado;

                    // Credit payments stay out of this list; references are collected in the same
                    // order as pagosOrden so they can be paired back after planning.
                    List<RenglonPagoOrden> pagosOrden = new List<RenglonPagoOrden>();
                    List<string> referencias = new List<string>();
                    foreach (PagoLavanderia p in pagos)
                    {
                        if (p.Monto <= 0m || EsCreditoDeLaOrden(p)) continue;
                        pagosOrden.Add(new RenglonPagoOrden(p.IdFormaPago, p.Monto, false));
                        referencias.Add(p.Referencia ?? string.Empty);
                    }

                    // Half a cent of tolerance: 499.996 on credit against a total of 500 still
                    // counts as fully on credit.
                    bool todoFiado = fiado > 0m && porCobrar <= 0.005m;
                    PlanCobroOrden plan;
                    if (todoFiado)
                    {
                        decimal anticipado = 0m;
                        foreach (AnticipoOrden a in anticipos)
                            if (a.Activo) anticipado += a.Monto;
                        // Full credit cannot be combined with deposits or with other payments; the
                        // message gives the balance that could be credited instead.
                        if (anticipado > 0m || pagosOrden.Count > 0)
                        {
                            trx.Rollback();
                            motivo = anticipado > 0m
                                ? $"Esta orden ya tiene {anticipado:C2} de anticipo: solo se puede fiar el saldo ({Math.Max(0m, total - anticipado):C2}), no el total."
                                : "Lo fiado ya cubre el total: no hay nada que cobrar con otra forma.";
                            return 0;
                        }
                        // An empty plan, so no Pagos rows are written later.
                        plan = new PlanCobroOrden(0m, 0m, 0m, Array.Empty<RenglonPagoOrden>(), string.Empty);
                    }
                    else
                    {
                        // PlanearCobro decides how porCobrar is met by the active deposits and the
                        // payments given; an invalid plan carries its own reason.
                        plan = AnticipoLavanderiaPlan.PlanearCobro(porCobrar, anticipos, pagosOrden,
                            formaAnticipo, formaAnticipoEsEfectivo);
                        if (!plan.EsValido)
                        {
                            trx.Rollback();
                            motivo = plan.Motivo;
                            return 0;
                        }
                    }

                    // Cada renglón del plan conserva la referencia de su pago (vacía en los anticipos).
                    List<string> refsPlan = new List<string>(plan.Renglones.Count);
                    // Pairs references by position: rows that apply a deposit get an empty
                    // reference and the n-th other row takes the n-th collected reference; if
                    // there are more such rows than references, the extras get empty ones.
                    int siguiente = 0;
                    foreach (RenglonPagoOrden r in plan.Renglones)
                        refsPlan.Add(r.EsAplicacionAnticipo || siguiente >= referencias.Count
                            ? string.Empty : referencias[siguiente++]);

                    // Every positive plan row, deposit applications included, goes in as a
                    // non-credit line flagged when its reference is a room charge; credit payments
                    // are appended afterwards with the credit flag set.
                    List<CuentaCreditoPlan.LineaCobro> lineasCredito = new List<CuentaCreditoPlan.LineaCobro>();
                    for (int i = 0; i < plan.Renglones.Count; i++)
                    {
                        RenglonPagoOrden r = plan.Renglones[i];
                        if (r.Monto > 0m)
                            lineasCredito.Add(new CuentaCreditoPlan.LineaCobro(r.IdFormaPago, r.Monto, false,
                                EsCargoHabitacion(refsPlan[i])));
                    }
                    foreach (PagoLavanderia p in pagos)
                        if (p.Monto > 0m && EsCreditoDeLaOrden(p))
                            lineasCredito.Add(new CuentaCreditoPlan.LineaCobro(p.IdFormaPago, p.Monto, true, false));

                    // Credit needs a real client: with nothing on credit this is true, otherwise
                    // the order must have a client id above 0 that is not the anonymous counter
                    // client.
                    bool clienteAdmiteCredito = fiado <= 0m
                        || (idCliente.HasValue && idCliente.Value > 0 && !ClienteMostrador.EsAnonimo(idCliente.Value, trx));
                    CuentaCreditoPlan.Plan planCredito = CuentaCreditoPlan.Planear(total, lineasCredito, clienteAdmiteCredito);
                    if (!planCredito.SePuede)
                    {
                        trx.Rollback();
                        motivo = CuentaCreditoPlan.Describir(planCredito.Impedimento) +
                                 " La ropa NO se ha entregado ni se generó la venta.";
                        return 0;
                    }
                    decimal credito = planCredito.Credito;
                    // Only the amount the plan assigns to credit is checked against the client's
                    // limit, inside this transaction; creditoSobreLimiteAutorizado skips the check
                    // once approval was given.
                    if (credito > 0m && !creditoSobreLimiteAutorizado)
                    {
                        CandadoCreditoCobro.Veredicto veredicto =
                            LimiteCreditoCliente.RevisarEnTransaccion(idCliente.GetValueOrDefault(), credito, trx);
                        if (veredicto.RequiereAutorizacion)
                        {
                            trx.Rollback();
                            motivo = veredicto.Motivo;
                            return 0;
                        }
                    }

                    // Forma de pago de la venta: la del pago más grande; si todo se fía, la del crédito.
                    int idFormaVenta = formaAnticipo;
                    // Starts from the configured deposit form and takes the largest non-deposit
                    // row, keeping the first on ties. Example: cash 50 and card 80 give card; a
                    // plan made only of deposit applications keeps the deposit form.
                    decimal mayor = -1m;
                    foreach (RenglonPagoOrden r in plan.Renglones)
                    {
                        if (!r.EsAplicacionAnticipo && r.Monto > mayor)
                        {
                            mayor = r.Monto;
                            idFormaVenta = r.IdFormaPago;
                        }
                    }
                    if (todoFiado)
                    {
                        // With everything on credit the first positive credit payment supplies the
                        // form.
                        foreach (PagoLavanderia p in pagos)
                        {
                            if (p.Monto > 0m && EsCreditoDeLaOrden(p))
                            {
                                idFormaVenta = p.IdFormaPago;
                                break;
                            }
                        }
                    }
                    else if (idFormaVenta <= 0)
                    {
                        // When neither a payment nor a configured deposit form gave a form, the
                        // first plan row supplies it.
                        idFormaVenta = plan.Renglones[0].IdFormaPago;
                    }

                    bool ventasTieneCaja;
                    // Databases without Ventas.IdCaja are supported: the column and value
                    // fragments are spliced into the INSERT only when the column exists.
                    using (SqlCommand cmd = new SqlCommand(
                        "SELECT CASE WHEN COL_LENGTH('dbo.Ventas','IdCaja') IS NULL THEN 0 ELSE 1 END", cnn, trx))
                        ventasTieneCaja = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                    string colCaja = ventasTieneCaja ? ", IdCaja" : "";
                    string valCaja = ventasTieneCaja ? ", @caj" : "";
                    // The fragment returns column text, value text, a parameter name and an
                    // optional value; the parameter is added only when a value is present.
                    var turnoVenta = CajaService.FragmentoTurnoVenta(cnn, trx, idTienda, idCaja);

                    // The sale folio comes from series T, inside this transaction and only after
                    // every plan and credit check passed.
                    folioVenta = new FolioService().GenerarFolioEnTx(cnn, trx, "T", idCaja);

                    int idVenta;
                    // Fecha and Hora are both cut from the server clock expression; SaldoPendiente
                    // stores the credited amount, Descuento and Cancelada start at 0, and
                    // SCOPE_IDENTITY returns the new IdVenta.
                    using (SqlCommand cmd = new SqlCommand($@"
INSERT INTO dbo.Ventas
    (Folio, Fecha, Hora, IdTienda, IdCliente, IdFormaPago,
     IdUsuario, Subtotal, Descuento, IVA, Total, SaldoPendiente, Cancelada{colCaja}{turnoVenta.Item1})
VALUES
    (@fol, CAST({HorarioSistema.SqlAhora()} AS DATE), CAST({HorarioSistema.SqlAhora()} AS TIME),
     @tie, @cli, @fp, @usu, @sub, 0, @iva, @tot, @saldo, 0{valCaja}{turnoVenta.Item2});
SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn, trx))
                    {
                        if (turnoVenta.Item4.HasValue)
                            cmd.Parameters.AddWithValue(turnoVenta.Item3, turnoVenta.Item4.Value);
                        cmd.Parameters.AddWithValue("@fol", folioVenta);
                        cmd.Parameters.AddWithValue("@tie", idTienda > 0 ? (object)idTienda : DBNull.Value);
                        cmd.Parameters.AddWithValue("@cli", CobroLavanderiaPlan.ClienteDeLaVenta(idCliente, idClienteMostrador));
                        cmd.Parameters.AddWithValue("@fp", idFormaVenta);
                        cmd.Parameters.AddWithValue("@usu", idUsuario > 0 ? (object)idUsuario : DBNull.Value);
                        cmd.Parameters.AddWithValue("@sub", subtotal);
                        cmd.Parameters.AddWithValue("@iva", iva);
                        cmd.Parameters.AddWithValue("@tot", total);
                        cmd.Parameters.AddWithValue("@saldo", credito);
                        if (ventasTieneCaja)
                            cmd.Parameters.AddWithValue("@caj", idCaja > 0 ? (object)idCaja : DBNull.Value);
                        idVenta = Convert.ToInt32(cmd.ExecuteScalar());
                    }

                    // Observations are written in a separate update only when non-blank and the
                    // column exists, trimmed in code and cut to 1000 characters by SQL.
                    if (!string.IsNullOrWhiteSpace(observaciones) && ColumnaExiste(cnn, trx, "Ventas", "Observaciones"))
                    {
                        using (SqlCommand cmd = new SqlCommand(
                            "UPDATE dbo.Ventas SET Observaciones = LEFT(@o, 1000) WHERE IdVenta = @v", cnn, trx))
                        {
                            cmd.Parameters.AddWithValue("@o", observaciones.Trim());
                            cmd.Parameters.AddWithValue("@v", idVenta);
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // Both origin columns must exist; the sale then points back to this order with
                    // type LAVANDERIA.
                    if (ColumnaExiste(cnn, trx, "Ventas", "DocumentoOrigenId") &&
                        ColumnaExiste(cnn, trx, "Ventas", "TipoDocumentoOrigen"))
                    {
                        using (SqlCommand cmd = new SqlCommand(@"
UPDATE dbo.Ventas
   SET DocumentoOrigenId = @ord, TipoDocumentoOrigen = @tipo
 WHERE IdVenta = @ven", cnn, trx))
                        {
                            cmd.Parameters.AddWithValue("@ord", idOrden);
                            cmd.Parameters.AddWithValue("@tipo", "LAVANDERIA");
                            cmd.Parameters.AddWithValue("@ven", idVenta);
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // With consumables off, or without a default warehouse for the till, no
                    // warehouse, cost snapshot or CostoUnitario is used for any line.
                    bool insumosActivos = InsumosLavanderia.Activo();
                    int almacen = insumosActivos ? (Inventario.AlmacenPredeterminado.DeLaCaja ?? 0) : 0;
                    bool conAlmacen = insumosActivos && almacen > 0;
                    bool conSnapshot = conAlmacen && Inventario.CostoSnapshotService.TablaTieneSnapshot(cnn, trx, "DetalleVentas");
                    bool conCostoUnitario = conAlmacen && ColumnaExiste(cnn, trx, "DetalleVentas", "CostoUnitario");
                    string colsSnap = conSnapshot ? ", CostoUltimoSnap, CostoPromedioSnap, CostoPepsSnap" : "";
                    string valsSnap = conSnapshot ? ", @cu, @cp, @cx" : "";

                    List<InsumosLavanderia.RenglonConsumo> consumos = new List<InsumosLavanderia.RenglonConsumo>(partidas.Count);
                    List<CobroLavanderiaPlan.TotalesRenglon> totalesRenglon = new List<CobroLavanderiaPlan.TotalesRenglon>(partidas.Count);
                    // Per-line totals use the same CalcularTotales as the header, one line at a
                    // time, so each line is rounded on its own before Cuadrar reconciles them with
                    // the header.
                    foreach (var pt in partidas)
                    {
                        var (subRenglon, ivaRenglon, totRenglon) = CalcularTotales(new[] { (pt.IdArticulo, pt.Cantidad, pt.PrecioUnitario) });
                        totalesRenglon.Add(new CobroLavanderiaPlan.TotalesRenglon(subRenglon, ivaRenglon, totRenglon));
                    }
                    // Los renglones se ajustan para que sumen exactamente el IVA y el total de la venta.
                    IReadOnlyList<CobroLavanderiaPlan.TotalesRenglon> cuadrados = CobroLavanderiaPlan.Cuadrar(totalesRenglon, iva, total);
                    // Checked once per sale rather than once per line.
                    bool conTasaLinea = ColumnaExiste(cnn, trx, "DetalleVentas", "TasaIvaLinea");

                    int linea = 1;
                    foreach (var pt in partidas)
                    {
                        // Indexed by linea - 1, which relies on Cuadrar returning one entry per
                        // partida in the same order.
                        CobroLavanderiaPlan.TotalesRenglon tr = cuadrados[linea - 1];
                        // The rate to stamp may be null and is then stored as NULL when
                        // TasaIvaLinea exists.
                        decimal? tasa = ArticuloCache.TasaIvaParaSellar(pt.IdArticulo);
                        InsumosLavanderia.RenglonConsumo consumo = new InsumosLavanderia.RenglonConsumo(
                            pt.IdArticulo, pt.Descripcion, pt.Cantidad, pt.CantidadCapturada, pt.EsRecargoExpress);
                        consumos.Add(consumo);

                        // Costs are captured only when snapshot columns exist, for the quantity
                        // consumables need; otherwise the default snapshot with zero costs is
                        // used.
                        Core.Inventario.CostoSnapshot costo = conSnapshot
                            ? Inventario.CostoSnapshotService.Capturar(cnn, trx, pt.IdArticulo, almacen, consumo.ParaInsumos, true)
                            : default(Core.Inventario.CostoSnapshot);
                        // CostoUnitario is written only for recipe-based costs with a positive
                        // average.
                        bool conCosto = conCostoUnitario && costo.DeReceta && costo.Promedio > 0m;
                        string colCosto = conCosto ? ", CostoUnitario" : "";
                        string valCosto = conCosto ? ", @cl" : "";

                        // The INSERT text grows with the optional columns, and each optional
                        // parameter is added under the same condition as its column, so columns
                        // and parameters stay in step.
                        using (SqlCommand cmd = new SqlCommand($@"
INSERT INTO dbo.DetalleVentas
    (IdVenta, Linea, IdArticulo, Cantidad, PrecioUnitario, Descuento, Subtotal, IVA, Total, Descripcion{(conTasaLinea ? ", TasaIvaLinea" : "")}{colCosto}{colsSnap})
VALUES (@ven, @lin, @art, @can, @pre, 0, @sub, @iva, @tot, @des{(conTasaLinea ? ", @tasa" : "")}{valCosto}{valsSnap})", cnn, trx))
                        {
                            if (conTasaLinea)
                                cmd.Parameters.AddWithValue("@tasa", tasa.HasValue ? (object)tasa.Value : DBNull.Value);
                            if (conCosto)
                                cmd.Parameters.AddWithValue("@cl", costo.Promedio);
                            if (conSnapshot)
                            {
                                // Zero costs are stored as NULL rather than 0.
                                cmd.Parameters.AddWithValue("@cu", costo.Ultimo > 0m ? (object)costo.Ultimo : DBNull.Value);
                                cmd.Parameters.AddWithValue("@cp", costo.Promedio > 0m ? (object)costo.Promedio : DBNull.Value);
                                cmd.Parameters.AddWithValue("@cx", costo.Peps > 0m ? (object)costo.Peps : DBNull.Value);
                            }
                            cmd.Parameters.AddWithValue("@ven", idVenta);
                            cmd.Parameters.AddWithValue("@lin", linea++);
                            cmd.Parameters.AddWithValue("@art", pt.IdArticulo);
                            cmd.Parameters.AddWithValue("@can", pt.Cantidad);
                            cmd.Parameters.AddWithValue("@pre", pt.PrecioUnitario);
                            cmd.Parameters.AddWithValue("@sub", tr.Subtotal);
                            cmd.Parameters.AddWithValue("@iva", tr.Iva);
                            cmd.Parameters.AddWithValue("@tot", tr.Total);
                            cmd.Parameters.AddWithValue("@des", Recortar(pt.Descripcion, 200));
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // Runs inside the sale transaction and returns a warning text, empty when
                    // there is nothing to report; nothing is deducted when consumables are off.
                    string avisoInsumos = insumosActivos
                        ? InsumosLavanderia.Descontar(trx, consumos, almacen, idVenta, idUsuario)
                        : string.Empty;

                    // Checked once and reused for every payment row below.
                    bool pagosTieneCaja = ColumnaExiste(cnn, trx, "Pagos", "IdCaja");

                    // Monedero y cargo a habitación: se aplican antes de grabar los pagos.
                    Dictionary<string, decimal> monederos = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < plan.Renglones.Count; i++)
                    {
                        RenglonPagoOrden r = plan.Renglones[i];
                        if (r.Monto <= 0m) continue;
                        string referencia = refsPlan[i];
                        if (referencia.StartsWith("MONEDERO:", StringComparison.Ordinal))
                        {
                            string codigo = referencia.Substring("MONEDERO:".Length).Trim();
                            monederos[codigo] = (monederos.TryGetValue(codigo, out decimal acumulado) ? acumulado : 0m) + r.Monto;
                            // The reference is replaced by a readable label before it is stored in
                            // Pagos.
                            refsPlan[i] = "Monedero " + codigo;
                        }
                        else if (EsCargoHabitacion(referencia))
                        {
                            // The text after HABITACION: must be an integer stay id; a bad value
                            // throws, and the catch at the end rolls everything back and returns
                            // the message.
                            if (!int.TryParse(referencia.Substring("HABITACION:".Length), out int idEstancia))
                                throw new InvalidOperationException("Cargo a habitación: la estancia elegida no es válida. No se cobró nada.");
                            (int, string)? estancia = IxriZo.Restaurante.HabitacionesService.ResolverParaCargo(idEstancia, trx);
                            if (!estancia.HasValue)
                                throw new InvalidOperationException("La estancia elegida para el cargo a habitación ya no está abierta. No se cobró nada.");
                            int idClienteEstancia = estancia.Value.Item1;
                            string habitacion = estancia.Value.Item2;
                            MovimientosClientesService.RegistrarMovimiento(idClienteEstancia, "Venta", r.Monto,
                                idVenta, null, null, folioVenta,
                                "Cargo a habitación " + habitacion + " — orden de lavandería " + folioOrden,
                                idUsuario > 0 ? idUsuario : (int?)null, trx, null, true, null);
                            refsPlan[i] = "Habitación " + habitacion;
                        }
                    }

                    foreach (KeyValuePair<string, decimal> kv in monederos)
                    {
                        // Each wallet is re-read inside the transaction; a missing or inactive
                        // wallet throws and undoes the whole sale.
                        MonederoRow monedero = MonederoService.BuscarPorCodigo(kv.Key, trx);
                        if (monedero == null || !monedero.Activo)
                            throw new InvalidOperationException("El monedero '" + kv.Key + "' ya no está disponible. No se cobró nada.");
                        MonederoService.Consumir(monedero.IdMonedero, kv.Value, idVenta,
                            idUsuario > 0 ? idUsuario : (int?)null,
                            "Venta " + folioVenta + " — orden de lavandería " + folioOrden, null, trx);
                    }

                    // One Pagos row per positive plan row; deposit applications carry the fixed
                    // reference Anticipo aplicado and the others their rewritten reference, cut to
                    // 100 characters. Currency is the literal MXN.
                    for (int i = 0; i < plan.Renglones.Count; i++)
                    {
                        RenglonPagoOrden r = plan.Renglones[i];
                        if (r.Monto <= 0m) continue;
                        string refPago = r.EsAplicacionAnticipo ? "Anticipo aplicado" : refsPlan[i];
                        // The shift fragment is requested for each row, with a null till when
                        // idCaja is not positive.
                        var turnoPago = CajaService.FragmentoTurnoPago(cnn, trx, idTienda, idCaja > 0 ? idCaja : (int?)null);
                        string columnas = "IdVenta, IdFormaPago, IdUsuario, Monto, Moneda, Referencia, Tipo, Fecha";
                        string valores = "@ven, @fp, @usu, @mon, 'MXN', @ref, 'Pago', " + HorarioSistema.SqlAhora();
                        if (pagosTieneCaja)
                        {
                            columnas += ", IdCaja";
                            valores += ", @caja";
                        }
                        columnas += turnoPago.Item1;
                        valores += turnoPago.Item2;
                        using (SqlCommand cmd = new SqlCommand($"INSERT INTO dbo.Pagos ({columnas}) VALUES ({valores})", cnn, trx))
                        {
                            if (turnoPago.Item4.HasValue)
                                cmd.Parameters.AddWithValue(turnoPago.Item3, turnoPago.Item4.Value);
                            cmd.Parameters.AddWithValue("@ven", idVenta);
                            cmd.Parameters.AddWithValue("@fp", r.IdFormaPago);
                            cmd.Parameters.AddWithValue("@usu", idUsuario > 0 ? (object)idUsuario : DBNull.Value);
                            cmd.Parameters.AddWithValue("@mon", r.Monto);
                            cmd.Parameters.AddWithValue("@ref", Recortar(refPago, 100));
                            if (pagosTieneCaja)
                                cmd.Parameters.AddWithValue("@caja", idCaja > 0 ? (object)idCaja : DBNull.Value);
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // Crédito: los asientos en la cuenta del cliente.
                    if (credito > 0m && idCliente.HasValue && idCliente.Value > 0)
                    {
                        // Each entry's concept, amount and form come from the credit plan; entries
                        // go to the order's client only.
                        foreach (CuentaCreditoPlan.Asiento asiento in planCredito.Asientos)
                        {
                            // Anything not classified as Abono counts as a charge and is tied to
                            // the sale id; abonos carry no sale id and a payment text.
                            bool esCargo = CobranzaSaldoCalculo.Clasificar(asiento.Concepto) != CobranzaSaldoCalculo.Naturaleza.Abono;
                            MovimientosClientesService.RegistrarMovimiento(idCliente.Value, asiento.Concepto, asiento.Monto,
                                esCargo ? idVenta : (int?)null, null,
                                asiento.IdFormaPago > 0 ? asiento.IdFormaPago : (int?)null,
                                folioVenta,
                                esCargo ? "Cargo por orden de lavandería " + folioOrden : "Pago de orden de lavandería",
                                idUsuario > 0 ? idUsuario : (int?)null, trx, null, true, null);
                        }
                    }

                    // Puntos: si no se pueden acumular, la venta se guarda igual y se avisa.
                    string avisoPuntos = string.Empty;
                    if (idCliente.HasValue && idCliente.Value > 0)
                    {
                        // Points errors are caught here so the sale still commits; the warning is
                        // returned through motivo after the commit.
                        try
                        {
                            if (PuntosClientesService.Habilitado() && PuntosClientesService.ClienteAcumula(idCliente.Value, trx))
                            {
                                // When ExcluirCredito is on, the credited amount is passed as
                                // excluded from the points base.
                                decimal excluido = PuntosClientesService.ExcluirCredito() ? credito : 0m;
                                PuntosClientesService.AcumularPorVenta(cnn, trx, idVenta, idCliente.Value, 0m, excluido,
                                    "ACUM-" + folioVenta, "Puntos por la orden de lavandería " + folioOrden,
                                    idUsuario > 0 ? idUsuario : (int?)null, null);
                            }
                        }
                        catch (Exception ex)
                        {
                            AppLogger.Error($"[Puntos.Lavandería] venta {folioVenta} (IdVenta={idVenta}), cliente {idCliente}: no se acumularon. La venta SÍ se guarda.", ex);
                            avisoPuntos = $"No se pudieron acumular los puntos de la venta {folioVenta}: {ex.Message}\n" +
                                          "El cobro SÍ quedó. Se pueden abonar a mano desde Clientes → Puntos de Clientes.";
                        }
                    }

                    // A second barrier after the locked read: zero rows means another transaction
                    // already set IdVenta, and the rollback undoes this sale, its lines, payments
                    // and movements.
                    using (SqlCommand cmd = new SqlCommand(@"
UPDATE dbo.LavOrdenes
   SET IdVenta = @ven
 WHERE IdOrden = @id AND IdVenta IS NULL", cnn, trx))
                    {
                        cmd.Parameters.AddWithValue("@ven", idVenta);
                        cmd.Parameters.AddWithValue("@id", idOrden);
                        if (cmd.ExecuteNonQuery() == 0)
                        {
                            trx.Rollback();
                            folioVenta = string.Empty;
                            motivo = "Otra caja cobró esta orden en este momento. No se generó una segunda venta.";
                            return 0;
                        }
                    }

                    // Only a single-line version of the consumables warning goes into the history
                    // note.
                    InsertarHistorial(cnn, trx, idOrden, 0, idUsuario, "Cobro — venta " + folioVenta +
                        (avisoInsumos.Length > 0 ? " — " + PrimeraLinea(avisoInsumos) : ""));
                    trx.Commit();
                    // On success motivo may still hold consumables or points warnings, joined by a
                    // blank line when both exist; callers judge success by the returned id, not by
                    // an empty motivo.
                    motivo = avisoInsumos.Length > 0 && avisoPuntos.Length > 0
                        ? avisoInsumos + "\n\n" + avisoPuntos
                        : avisoInsumos + avisoPuntos;
                    return idVenta;
                }
                catch (Exception ex)
                {
                    // Thrown exceptions, including the wallet and room-charge ones above, roll
                    // back everything and return 0 with the exception message.
                    try { trx.Rollback(); } catch { }
                    AppLogger.Debug("[LavanderiaService] CobrarOrden: " + ex.Message);
                    folioVenta = string.Empty;
                    motivo = ex.Message;
                    return 0;
                }
                finally { trx.Dispose(); }
            }
        }

        /// <summary>Prefijo de la referencia que indica un cargo a la estancia de un hotel.</summary>
        internal static bool EsCargoHabitacion(string referencia)
        {
            // Ordinal, case-sensitive prefix test; null is treated as empty and gives false.
            return (referencia ?? string.Empty).StartsWith("HABITACION:", StringComparison.Ordinal);
        }

        /// <summary>
        /// A customer-credit form whose reference is a room charge counts as a room charge, not as
        /// credit on the order's client.
        /// </summary>
        private static bool EsCreditoDeLaOrden(PagoLavanderia p)
        {
            // Fiar a cuenta = crédito a CLIENTE; el cargo a habitación va por Referencia.
            return FormasPagoFlags.EsCreditoClientes(p.IdFormaPago) && !EsCargoHabitacion(p.Referencia);
        }

        /// <summary>
        /// ¿Existe la columna en esta base? Hay bases sin actualizar, y una columna ausente
        /// tumbaría todo el INSERT. Ante cualquier error responde que no.
        /// </summary>
        private static bool ColumnaExiste(SqlConnection cnn, SqlTransaction trx, string tabla, string columna)
        {
            // trx may be null when the connection has no transaction; the table name is prefixed
            // with dbo., and any error counts as a missing column.
            try
            {
                using (SqlCommand cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                    cmd.Parameters.AddWithValue("@c", columna);
                    return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
                }
            }
            catch { return false; }
        }

        #endregion

        #region Estatus de una orden

        /// <summary>
        /// Pasa la orden de un estatus a otro, según la matriz de
        /// <see cref="LavOrdenEstadoPlan"/>: listo, entregado, regreso y cancelado.
        /// Registra el paso en la bitácora.
        /// </summary>
        public static TransicionPlan CambiarEstatus(int idOrden, int idEstatusDestino, int idUsuario,
            string nota = null, bool permiteEntregaConSaldo = false, bool autorizado = false)
        {
            // The destination is read with its own connection before the lock is taken; the
            // current status below is read the same way, outside the transaction.
            EstadoOrden? destinoR = ObtenerEstado(idEstatusDestino);
            if (destinoR == null) return new TransicionPlan(false, false, false, false, "El estatus destino ya no existe");
            EstadoOrden destino = destinoR.Value;

            using (SqlConnection cnn = SqlConnectionFactory.OpenNew("CambiarEstatus"))
            {
                SqlTransaction trx = cnn.BeginTransaction();
                try
                {
                    // La orden se lee con UPDLOCK, igual que en el cobro: si otra caja la está
                    // cobrando, este cambio espera y planea contra la orden ya cobrada.
                    int idActual;
                    decimal totalVivo;
                    decimal anticipo;
                    bool cobrada;
                    using (SqlCommand cmd = new SqlCommand(@"
SELECT ISNULL(IdEstatus,0), ISNULL(Total,0), ISNULL(Anticipo,0),
       CASE WHEN IdVenta IS NULL THEN 0 ELSE 1 END
  FROM dbo.LavOrdenes WITH (UPDLOCK, HOLDLOCK)
 WHERE IdOrden = @id", cnn, trx))
                    {
                        cmd.Parameters.AddWithValue("@id", idOrden);
                        using (SqlDataReader rdr = cmd.ExecuteReader())
                        {
                            if (!rdr.Read())
                            {
                                rdr.Close();
                                trx.Rollback();
                                return new TransicionPlan(false, false, false, false, "La orden ya no existe");
                            }
                            idActual = rdr.GetInt32(0);
                            totalVivo = rdr.GetDecimal(1);
                            anticipo = rdr.GetDecimal(2);
                            cobrada = rdr.GetInt32(3) == 1;
                        }
                    }
                    EstadoOrden? actualR = ObtenerEstado(idActual);
                    if (actualR == null)
                    {
                        trx.Rollback();
                        return new TransicionPlan(false, false, false, false,
                            "La orden tiene un estatus que ya no está en el catálogo");
                    }
                    EstadoOrden actual = actualR.Value;

                    // Saldo = total de la orden menos lo anticipado, nunca negativo.
                    decimal saldo = Math.Max(0m, totalVivo - anticipo);
                    // permiteEntregaConSaldo is passed through untouched; whether a balance blocks
                    // delivery is decided by the planner.
                    ContextoOrden contexto = new ContextoOrden(saldo, cobrada, permiteEntregaConSaldo);
                    TransicionPlan plan = LavOrdenEstadoPlan.Planear(actual, destino, contexto);
                    // Plans with no change, not allowed or needing payment move nothing; they are
                    // returned with their flags and reason for the screen.
                    if (plan.SinCambio || !plan.Permitida || plan.RequiereCobro)
                    {
                        // Nada se mueve: el plan lleva el motivo para el mensaje de la pantalla.
                        trx.Rollback();
                        return plan;
                    }
                    if (plan.RequiereAutorizacion && !autorizado)
                    {
                        // Se devuelve el plan con su motivo para que la pantalla pida la autorización.
                        trx.Rollback();
                        return plan;
                    }

                    // Delivery date and user are set only when the destination is a delivered
                    // status; other moves keep the previous values, so leaving a delivered status
                    // does not clear them.
                    using (SqlCommand cmd = new SqlCommand(@"
UPDATE dbo.LavOrdenes
   SET IdEstatus = @est,
       FechaEntrega     = CASE WHEN @esEntrega = 1 THEN " + HorarioSistema.SqlAhora() + @" ELSE FechaEntrega END,
       IdUsuarioEntrega = CASE WHEN @esEntrega = 1 THEN @usu ELSE IdUsuarioEntrega END
 WHERE IdOrden = @id", cnn, trx))
                    {
                        cmd.Parameters.AddWithValue("@est", destino.Id);
                        cmd.Parameters.AddWithValue("@esEntrega", destino.EsEntregado);
                        cmd.Parameters.AddWithValue("@usu", idUsuario > 0 ? (object)idUsuario : DBNull.Value);
                        cmd.Parameters.AddWithValue("@id", idOrden);
                        cmd.ExecuteNonQuery();
                    }
                    // The note falls back to the planner's reason when the caller gave none or
                    // only blanks.
                    InsertarHistorial(cnn, trx, idOrden, destino.Id, idUsuario,
                        string.IsNullOrWhiteSpace(nota) ? plan.Motivo : nota);
                    trx.Commit();
                    return plan;
                }
                catch (Exception ex)
                {
                    try { trx.Rollback(); } catch { }
                    AppLogger.Debug("[LavanderiaService] CambiarEstatus: " + ex.Message);
                    // Errors come back as a plan that is neither allowed nor changed, carrying the
                    // exception message.
                    return new TransicionPlan(false, false, false, false, ex.Message);
                }
                finally { trx.Dispose(); }
            }
        }

        #endregion

        #region Consultas

        /// <summary>
        /// Órdenes activas por entregar, y las entregadas que quedaron sin cobrar, de la tienda
        /// dada. Marca las vencidas y arrastra el nombre del estatus y de la ubicación.
        /// </summary>
        /// <param name="filtroTexto">Folio, cliente o teléfono; vacío = todas.</param>
        public static DataTable ObtenerPendientes(int idTienda, string filtroTexto = null)
        {
            // The text filter matches folio, name or phone anywhere, with the trimmed value
            // wrapped in %; one parameter serves the three conditions.
            string extra = string.IsNullOrWhiteSpace(filtroTexto)
                ? ""
                : " AND (o.Folio LIKE @txt OR o.NombreCliente LIKE @txt OR ISNULL(o.TelefonoCliente,'') LIKE @txt)";
            List<(string, object)> pars = new List<(string, object)> { ("@tie", idTienda) };
            if (!string.IsNullOrWhiteSpace(filtroTexto)) pars.Add(("@txt", "%" + filtroTexto.Trim() + "%"));

            // idTienda 0 or less lists every store; otherwise that store's orders plus those with
            // no store. Delivered orders appear only while unpaid with more than half a cent
            // owing.
            return Consultar($@"
SELECT o.IdOrden, o.Folio, o.NombreCliente, o.TelefonoCliente,
       o.FechaRecepcion, o.FechaPrometida, o.EsExpress, o.FechaEntrega,
       CASE WHEN o.FechaEntrega IS NOT NULL THEN ISNULL(e.Nombre, N'') + N' — sin cobrar'
            ELSE e.Nombre END AS Estatus,
       e.Color AS ColorEstatus, o.IdEstatus,
       u.Nombre AS Ubicacion,
       o.Total, o.Anticipo,
       -- Ya cobrada (tiene venta) = saldo cero, aunque siga pendiente de ENTREGAR. Restar el
       -- anticipo del total daría un saldo fantasma sobre una orden que ya se pagó completa.
       CASE WHEN o.IdVenta IS NULL THEN o.Total - o.Anticipo ELSE 0 END AS Saldo,
       o.IdVenta,
       CASE WHEN o.FechaPrometida IS NOT NULL AND o.FechaPrometida < {HorarioSistema.SqlAhora()}
            THEN 1 ELSE 0 END AS Vencida
  FROM dbo.LavOrdenes o
  LEFT JOIN dbo.LavEstatusOrden e ON e.IdEstatus  = o.IdEstatus
  LEFT JOIN dbo.LavUbicaciones  u ON u.IdUbicacion = o.IdUbicacion
 WHERE ISNULL(o.Activo,1) = 1
   -- Lo que falta ENTREGAR, y además lo ENTREGADO SIN COBRAR: la orden cuya venta se canceló
   -- después de entregar la ropa vuelve a deber (V610) y este es el único lugar donde se cobra.
   AND (o.FechaEntrega IS NULL
        OR (o.IdVenta IS NULL AND ISNULL(o.Total,0) - ISNULL(o.Anticipo,0) > 0.005))
   AND (@tie <= 0 OR ISNULL(o.IdTienda, @tie) = @tie){extra}
 ORDER BY o.FechaPrometida, o.FechaRecepcion", pars.ToArray());
        }

        /// <summary>Partidas de una orden (no borradas).</summary>
        public static DataTable ObtenerDetalle(int idOrden)
        {
            // Inactive lines are hidden; surcharge rows are listed with their own line numbers.
            return Consultar(@"
SELECT Linea, Descripcion, CantidadCapturada, Cantidad, PrecioUnitario, Importe,
       EsRecargoExpress, Notas
  FROM dbo.LavOrdenDetalle
 WHERE IdOrden = @id AND ISNULL(Activo,1) = 1
 ORDER BY Linea", ("@id", idOrden));
        }

        /// <summary>Consulta base de todas las órdenes, activas y canceladas, para el buscador.</summary>
        public static string SqlConsultaOrdenes
        {
            get
            {
                // Ends in WHERE 1=1 so callers can append conditions beginning with AND. Situacion
                // checks inactive first, then delivered, then overdue against the server clock,
                // otherwise pending.
                return @"
SELECT o.IdOrden, o.Folio, o.FechaRecepcion, o.FechaPrometida, o.FechaEntrega,
       o.NombreCliente, o.TelefonoCliente,
       e.Nombre AS Estatus, ub.Nombre AS Ubicacion,
       o.EsExpress, o.Subtotal, o.IVA, o.Total, o.Anticipo,
       CASE WHEN o.IdVenta IS NULL THEN o.Total - o.Anticipo ELSE 0 END AS Saldo,
       o.IdVenta, v.Folio AS FolioVenta,
       t.Nombre AS Tienda,
       ur.Nombre AS Recibio, ue.Nombre AS Entrego,
       o.Observaciones,
       CASE WHEN o.Activo = 0 THEN 'Cancelada'
            WHEN o.FechaEntrega IS NOT NULL THEN 'Entregada'
            WHEN o.FechaPrometida IS NOT NULL AND o.FechaPrometida < " + HorarioSistema.SqlAhora() + @" THEN 'Vencida'
            ELSE 'Pendiente' END AS Situacion
  FROM dbo.LavOrdenes o
  LEFT JOIN dbo.LavEstatusOrden e  ON e.IdEstatus   = o.IdEstatus
  LEFT JOIN dbo.LavUbicaciones  ub ON ub.IdUbicacion = o.IdUbicacion
  LEFT JOIN dbo.Ventas          v  ON v.IdVenta      = o.IdVenta
  LEFT JOIN dbo.Tiendas         t  ON t.IdTienda     = o.IdTienda
  LEFT JOIN dbo.Usuarios        ur ON ur.IdUsuario   = o.IdUsuarioRecibe
  LEFT JOIN dbo.Usuarios        ue ON ue.IdUsuario   = o.IdUsuarioEntrega
 WHERE 1=1";
            }
        }

        /// <summary>
        /// Consulta de órdenes con su propia conexión: <paramref name="where"/> se agrega a
        /// <see cref="SqlConsultaOrdenes"/> y <paramref name="ponerParametros"/> llena sus parámetros.
        /// </summary>
        public static DataTable ConsultarOrdenes(string where, Action<SqlCommand> ponerParametros)
        {
            // where is concatenated as given, so it must begin with AND and use only parameters
            // that ponerParametros adds; the delegate is called unconditionally. Results come
            // newest reception first, then highest id.
            using (SqlConnection cnn = SqlConnectionFactory.OpenNew("ConsultarOrdenes"))
            using (SqlCommand cmd = new SqlCommand(SqlConsultaOrdenes + where + " ORDER BY o.FechaRecepcion DESC, o.IdOrden DESC", cnn))
            {
                ponerParametros(cmd);
                return IxriZo.Consultas.ConsultaSqlDiag.Llenar(cmd, "ConsultarOrdenes");
            }
        }

        /// <summary>
        /// Datos del cliente registrado para arrastrarlos a una orden (nombre + teléfono).
        /// Devuelve strings vacíos si el cliente no existe.
        /// </summary>
        public static (string Nombre, string Telefono) ObtenerCliente(int idCliente)
        {
            // ISNULL keeps the phone as an empty string; a missing client or a failed read yields
            // two empty strings.
            DataTable t = Consultar(@"
SELECT Nombre, ISNULL(Telefono, N'') AS Telefono FROM dbo.Clientes WHERE IdCliente = @id",
                ("@id", idCliente));
            if (t.Rows.Count > 0) return (Txt(t.Rows[0]["Nombre"]), Txt(t.Rows[0]["Telefono"]));
            return (string.Empty, string.Empty);
        }

        /// <summary>Orden con sus datos de encabezado, para el recibo. Vacía si no existe.</summary>
        public static DataTable ObtenerParaRecibo(int idOrden)
        {
            // Read through Consultar, so a failed read also gives an empty table.
            return Consultar(@"
SELECT o.IdOrden, o.Folio, o.NombreCliente, o.TelefonoCliente,
       o.FechaRecepcion, o.FechaPrometida, o.EsExpress, o.Observaciones,
       o.Subtotal, o.IVA, o.Total, o.Anticipo, o.IdVenta,
       u.Nombre AS Ubicacion,
       us.Nombre AS Recibio
  FROM dbo.LavOrdenes o
  LEFT JOIN dbo.LavUbicaciones u  ON u.IdUbicacion = o.IdUbicacion
  LEFT JOIN dbo.Usuarios       us ON us.IdUsuario  = o.IdUsuarioRecibe
 WHERE o.IdOrden = @id", ("@id", idOrden));
        }

        /// <summary>Bitácora de movimientos de la orden: quién, cuándo y a qué estatus.</summary>
        public static DataTable ObtenerHistorial(int idOrden)
        {
            // Sorted by date with the history id as tiebreak, so entries written at the same
            // instant keep insertion order.
            return Consultar(@"
SELECT h.Fecha, e.Nombre AS Estatus, us.Nombre AS Usuario, h.Nota
  FROM dbo.LavOrdenHistorial h
  LEFT JOIN dbo.LavEstatusOrden e  ON e.IdEstatus = h.IdEstatus
  LEFT JOIN dbo.Usuarios        us ON us.IdUsuario = h.IdUsuario
 WHERE h.IdOrden = @id
 ORDER BY h.Fecha, h.IdHistorial", ("@id", idOrden));
        }

        /// <summary>
        /// Entrada de bitácora SIN cambiar el estatus: una nota que no es un paso del flujo
        /// ("aviso al cliente llamado") va con el MISMO estatus de la orden, solo que con nota.
        /// </summary>
        public static void AnotarEnHistorial(int idOrden, int idUsuario, string nota)
        {
            // INSERT ... SELECT copies the order's current status; with no such order no row is
            // produced and the method throws. It uses no transaction and lets connection errors
            // reach the caller.
            using (SqlConnection cnn = SqlConnectionFactory.OpenNew("AnotarEnHistorial"))
            using (SqlCommand cmd = new SqlCommand(@"
INSERT INTO dbo.LavOrdenHistorial (IdOrden, IdEstatus, IdUsuario, Nota)
SELECT @ord, IdEstatus, @usu, @not FROM dbo.LavOrdenes WHERE IdOrden = @ord", cnn))
            {
                cmd.Parameters.AddWithValue("@ord", idOrden);
                cmd.Parameters.AddWithValue("@usu", idUsuario > 0 ? (object)idUsuario : DBNull.Value);
                cmd.Parameters.AddWithValue("@not", Recortar(nota, 200));
                if (cmd.ExecuteNonQuery() == 0)
                    throw new InvalidOperationException(
                        "La orden " + idOrden + " no existe: la nota no se pudo anotar en su historial.");
            }
        }

        /// <summary>
        /// Libera las órdenes ligadas a una venta cancelada: vuelven a deber su saldo y los
        /// anticipos siguen aplicables. Corre con <see cref="SqlLiberarOrdenes"/>.
        /// </summary>
        /// <param name="idVenta">Venta cancelada; ≤ 0 no libera nada.</param>
        /// <param name="trx">
        /// Obligatoria: la transacción de la cancelación, con su conexión.
        /// </param>
        /// <param name="idUsuario">Quién canceló, para el historial de la orden.</param>
        /// <returns>Órdenes liberadas.</returns>
        public static int LiberarOrdenesDeVentaCanceladaEnTx(SqlTransaction trx, int idVenta,
            int? idUsuario)
        {
            // Without a transaction or with a non-positive id it runs nothing and returns 0, so
            // from here the batch only takes its single-sale branch.
            if (trx?.Connection == null || idVenta <= 0) return 0;

            // The batch returns 0 when LavOrdenes, LavOrdenHistorial or Ventas.Cancelada is
            // missing; the work sits inside sp_executesql so a missing Cancelada column does not
            // stop the batch from compiling. Freed orders get IdVenta NULL, are captured through
            // OUTPUT, and each gets a history row with NULL status.
            using (SqlCommand cmd = new SqlCommand(SqlLiberarOrdenes, trx.Connection, trx))
            {
                cmd.Parameters.AddWithValue("@ven", idVenta);
                cmd.Parameters.AddWithValue("@usu",
                    idUsuario.HasValue && idUsuario.Value > 0 ? (object)idUsuario.Value : DBNull.Value);
                // The folio is looked up on the same transaction, so the sale being cancelled in
                // it is still found.
                cmd.Parameters.AddWithValue("@nota", "Se canceló la venta " + FolioDeVenta(idVenta, trx) +
                    ": la orden vuelve a deber su saldo (los anticipos siguen aplicables)");
                object v = cmd.ExecuteScalar();
                // The count of freed orders, or 0 from the early SELECT when a table or column is
                // missing.
                return v == null || v == DBNull.Value ? 0 : Convert.ToInt32(v);
            }
        }

        private static void InsertarHistorial(SqlConnection cnn, SqlTransaction trx, int idOrden,
            int idEstatus, int idUsuario, string nota)
        {
            using (SqlCommand cmd = new SqlCommand(@"
INSERT INTO dbo.LavOrdenHistorial (IdOrden, IdEstatus, IdUsuario, Nota)
VALUES (@ord, @est, @usu, @not)", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@ord", idOrden);
                // Status 0 and user 0 are stored as NULL; a blank note is stored as NULL and
                // longer notes are cut to 200 characters.
                cmd.Parameters.AddWithValue("@est", idEstatus > 0 ? (object)idEstatus : DBNull.Value);
                cmd.Parameters.AddWithValue("@usu", idUsuario > 0 ? (object)idUsuario : DBNull.Value);
                cmd.Parameters.AddWithValue("@not", string.IsNullOrWhiteSpace(nota) ? (object)DBNull.Value : Recortar(nota, 200));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// El saldo pendiente de una orden, releído de la base de datos: el de la pantalla
        /// puede estar desactualizado.
        ///
        /// Con la orden ya COBRADA (tiene IdVenta) el saldo es CERO aunque el anticipo no cubriera
        /// el total. <c>null</c> si la orden no existe o la lectura falla.
        /// </summary>
        public static decimal? SaldoDeOrden(int idOrden)
        {
            try
            {
                // Sums active deposits directly instead of relying on the mirrored Anticipo
                // column.
                DataTable t = Consultar(@"
SELECT o.IdVenta, ISNULL(o.Total,0) AS Total,
       ISNULL((SELECT SUM(a.Monto) FROM dbo.LavOrdenAnticipos a WHERE a.IdOrden = o.IdOrden AND a.Activo = 1), 0) AS Anticipado
  FROM dbo.LavOrdenes o WHERE o.IdOrden = @id", ("@id", idOrden));
                if (t.Rows.Count == 0) return null;
                DataRow r = t.Rows[0];
                // A linked sale means paid in full. Example: total 300 with 100 anticipated and no
                // sale gives 200; the same order with a sale gives 0.
                if (r["IdVenta"] != DBNull.Value) return 0m;
                return Math.Max(0m, Dec(r["Total"]) - Dec(r["Anticipado"]));
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[LavanderiaService] saldo de la orden {idOrden}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// El folio de una venta para los mensajes; si no se encuentra, <c>#IdVenta</c>.
        /// Usa la conexión de <paramref name="trx"/> si la hay.
        /// </summary>
        public static string FolioDeVenta(int idVenta, SqlTransaction trx = null)
        {
            try
            {
                // Opens and disposes its own connection only when no transaction is given; with
                // one it reuses that transaction's connection and passes the transaction to the
                // command.
                bool propia = trx?.Connection == null;
                SqlConnection cnn = trx?.Connection ?? SqlConnectionFactory.OpenNew("FolioDeVenta");
                try
                {
                    using (SqlCommand cmd = new SqlCommand("SELECT Folio FROM dbo.Ventas WHERE IdVenta = @v", cnn, trx))
                    {
                        cmd.Parameters.AddWithValue("@v", idVenta);
                        string f = Convert.ToString(cmd.ExecuteScalar()) ?? "";
                        // A missing or blank folio becomes # followed by the id, for example #42.
                        return f.Trim().Length > 0 ? f.Trim() : "#" + idVenta;
                    }
                }
                finally { if (propia) cnn.Dispose(); }
            }
            catch { return "#" + idVenta; } // sin nombre de folio, el diagnóstico sigue
        }

        /// <summary>
        /// La venta ya cobrada de una orden, o null si todavía no. Con ella se conoce
        /// que una orden está CERRADA y ya no se le aplican saldos ni anticipos.
        /// </summary>
        public static int? VentaDeOrden(int idOrden)
        {
            try
            {
                // Consultar already absorbs read errors; the catch covers the conversion of the
                // value.
                DataTable t = Consultar("SELECT IdVenta FROM dbo.LavOrdenes WHERE IdOrden = @id",
                    ("@id", idOrden));
                return t.Rows.Count > 0 && t.Rows[0][0] != DBNull.Value
                    ? (int?)Convert.ToInt32(t.Rows[0][0]) : null;
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[LavanderiaService] venta de la orden {idOrden}: {ex.Message}");
                return null;
            }
        }

        /// <summary>Cliente de la orden (0 si la orden no tiene de quién cobrar).</summary>
        public static int ClienteDeOrden(int idOrden)
        {
            // ISNULL gives 0 for orders without a client, and a missing order or failed read also
            // gives 0.
            DataTable t = Consultar("SELECT ISNULL(IdCliente, 0) FROM dbo.LavOrdenes WHERE IdOrden = @id",
                ("@id", idOrden));
            return t.Rows.Count > 0 ? Ent(t.Rows[0][0], 0) : 0;
        }

        /// <summary>
        /// Ropa sin recoger: órdenes activas, sin fecha de entrega y cuyo estatus no es de
        /// cancelación. Trae si el estatus es «listo», cuándo quedó lista, el saldo y los avisos
        /// enviados al cliente.
        /// </summary>
        /// <param name="idTienda">0 = todas; si no, las de la tienda + las sin tienda asignada.</param>
        /// <param name="fallo">True si la lectura falló (distinto de una lista vacía).</param>
        public static DataTable ObtenerRopaSinRecoger(int idTienda, out bool fallo)
        {
            DataTable t = new DataTable();
            // fallo stays false both on success and on an empty result; only an exception sets it.
            fallo = false;
            try
            {
                using (SqlConnection cnn = SqlConnectionFactory.OpenNew("ObtenerRopaSinRecoger"))
                {
                    // Columnas opcionales de los avisos al cliente.
                    bool hayContador = ColumnaExiste(cnn, null, "LavOrdenes", "AvisosEnviados");
                    bool hayUltimoAviso = ColumnaExiste(cnn, null, "LavOrdenes", "FechaUltimoAviso");
                    string aviSel = hayContador ? "ISNULL(o.AvisosEnviados, 0)" : "0";
                    string aviUlt = hayUltimoAviso ? "o.FechaUltimoAviso" : "CAST(NULL AS DATETIME)";
                    // Franquicias: limita a las tiendas permitidas.
                    string franq = IxriZo.Franquicias.FranquiciaReportGuard.ClausulaTiendaIn("o.IdTienda");

                    // The store filter and the franchise clause are text spliced into the query;
                    // FechaLista is NULL when the order never reached a ready status.
                    SqlDataAdapter da = new SqlDataAdapter($@"
SELECT o.IdOrden, o.Folio,
       o.NombreCliente, ISNULL(o.TelefonoCliente, N'') AS TelefonoCliente,
       o.FechaRecepcion, o.FechaPrometida,
       ISNULL(e.Nombre, N'(sin estatus)')  AS Estatus,
       CAST(ISNULL(e.EsListo, 0) AS BIT)   AS EsListo,
       ISNULL(ub.Nombre, N'')              AS Ubicacion,
       o.Total, o.Anticipo,
       CASE WHEN o.IdVenta IS NULL THEN o.Total - o.Anticipo ELSE 0 END AS Saldo,
       {aviSel}      AS AvisosEnviados,
       {aviUlt}  AS FechaUltimoAviso,
       ISNULL(t.Nombre, N'')               AS Tienda,
       -- Cuándo quedó lista. Se toma el ÚLTIMO paso a un estatus con EsListo: si la prenda se
       -- reprocesó y volvió a quedar lista, la espera del cliente arranca de nuevo — entre una
       -- cosa y otra la ropa NO estaba disponible para recoger.
       (SELECT MAX(h.Fecha)
          FROM dbo.LavOrdenHistorial h
          INNER JOIN dbo.LavEstatusOrden he ON he.IdEstatus = h.IdEstatus
         WHERE h.IdOrden = o.IdOrden AND ISNULL(he.EsListo, 0) = 1) AS FechaLista
  FROM dbo.LavOrdenes o
  LEFT JOIN dbo.LavEstatusOrden e  ON e.IdEstatus    = o.IdEstatus
  LEFT JOIN dbo.LavUbicaciones  ub ON ub.IdUbicacion = o.IdUbicacion
  LEFT JOIN dbo.Tiendas         t  ON t.IdTienda     = o.IdTienda
 WHERE o.FechaEntrega IS NULL
   AND ISNULL(o.Activo, 1) = 1
   AND ISNULL(e.EsCancelado, 0) = 0
   {(idTienda > 0 ? "AND (o.IdTienda = @tie OR o.IdTienda IS NULL)" : "")}
   {franq}
 ORDER BY o.FechaRecepcion", cnn);
                    try
                    {
                        // The parameter is added only when the store condition was written into
                        // the query.
                        if (idTienda > 0) da.SelectCommand.Parameters.AddWithValue("@tie", idTienda);
                        da.Fill(t);
                    }
                    finally { da.Dispose(); }
                }
            }
            catch (Exception ex)
            {
                // Fallo de lectura ≠ lista vacía.
                fallo = true;
                AppLogger.Debug("[LavanderiaService] ObtenerRopaSinRecoger: " + ex.Message);
            }
            return t;
        }

        /// <summary>
        /// Registra que se avisó al cliente. Falla en silencio: un error aquí no
        /// debe detener al cajero.
        /// </summary>
        public static void ContarAviso(int idOrden)
        {
            try
            {
                using (SqlConnection cnn = SqlConnectionFactory.OpenNew("ContarAviso"))
                {
                    // Nothing is counted when the counter column is missing; the last-notice date
                    // is set only when its column exists too. A missing order updates no row and
                    // raises nothing.
                    if (!ColumnaExiste(cnn, null, "LavOrdenes", "AvisosEnviados")) return;
                    string aviUlt = ColumnaExiste(cnn, null, "LavOrdenes", "FechaUltimoAviso")
                        ? ", FechaUltimoAviso = " + HorarioSistema.SqlAhora() : "";
                    using (SqlCommand cmd = new SqlCommand(@"
UPDATE dbo.LavOrdenes
   SET AvisosEnviados = ISNULL(AvisosEnviados, 0) + 1" + aviUlt + @"
 WHERE IdOrden = @id", cnn))
                    {
                        cmd.Parameters.AddWithValue("@id", idOrden);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[LavanderiaService] ContarAviso: " + ex.Message);
            }
        }

        #endregion

        #region Lectura/escritura genérica

        /// <summary>
        /// Lee con su propia conexión. Si la consulta falla, lo anota en el log y devuelve la
        /// tabla vacía.
        /// </summary>
        private static DataTable Consultar(string sql, params (string Param, object Valor)[] pars)
        {
            // Parameters are added with AddWithValue, so their SQL types follow the .NET values.
            // Errors are logged at debug level only and the caller receives an empty table,
            // indistinguishable from a query with no rows.
            DataTable t = new DataTable();
            try
            {
                using (SqlConnection cnn = SqlConnectionFactory.OpenNew("Consultar"))
                using (SqlDataAdapter da = new SqlDataAdapter(sql, cnn))
                {
                    foreach (var p in pars) da.SelectCommand.Parameters.AddWithValue(p.Param, p.Valor);
                    da.Fill(t);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[LavanderiaService] consulta: " + ex.Message);
            }
            return t;
        }

        #endregion

        #region Helpers privados

        /// <summary>
        /// Null becomes empty and longer strings are cut to max characters: a 250-character note
        /// with max 200 keeps its first 200.
        /// </summary>
        private static string Recortar(string s, int max)
        {
            if (s == null) s = string.Empty;
            return s.Length > max ? s.Substring(0, max) : s;
        }

        /// <summary>
        /// Junta en una sola línea un texto con saltos de línea, para la bitácora.
        /// </summary>
        private static string PrimeraLinea(string s)
        {
            // Splits on CR and LF, drops empty pieces and joins with spaces, so "Faltan 2
            // kg\r\nRevise almacén" becomes "Faltan 2 kg Revise almacén".
            return string.Join(" ", (s ?? string.Empty).Split(new[] { '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries)).Trim();
        }

        /// <summary>
        /// NULL and DBNull become an empty string; any other value uses its ToString.
        /// </summary>
        private static string Txt(object o) { return o == null || o == DBNull.Value ? string.Empty : o.ToString() ?? string.Empty; }

        /// <summary>
        /// NULL and DBNull become 0; other values go through Convert.ToDecimal.
        /// </summary>
        private static decimal Dec(object o) { return o == null || o == DBNull.Value ? 0m : Convert.ToDecimal(o); }

        /// <summary>
        /// NULL and DBNull return def, the caller's fallback, rather than 0.
        /// </summary>
        private static int Ent(object o, int def) { return o == null || o == DBNull.Value ? def : Convert.ToInt32(o); }

        /// <summary>
        /// NULL and DBNull read as false; other values go through Convert.ToBoolean.
        /// </summary>
        private static bool Bit(object o) { return o != null && o != DBNull.Value && Convert.ToBoolean(o); }

        #endregion
    }
}
