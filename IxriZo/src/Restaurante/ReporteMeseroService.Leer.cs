using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;

namespace IxriZo.Restaurante;

internal static partial class ReporteMeseroService
{
    /// <summary>
    /// Lee el reporte de un mesero en la ventana (Hasta exclusivo): sus cuentas cobradas con sus pagos,
    /// los conteos, la comisión devengada, la venta por categoría o por artículo si se piden, y las
    /// transferencias. Un bloque que no se puede leer queda marcado y el resto se imprime igual.
    /// </summary>
    internal static DatosReporteMesero Leer(int idMesero, int idTienda, VentanaReporteMesero v, bool porCategoria, bool porArticulo)
    {
        // One connection serves every block below. Tabla binds each command to it, so all reads
        // share it and it is closed once, when the method returns.
        using var cnn = SqlConnectionFactory.OpenNew("ReporteMeseroService.Leer");
        // The schema is probed once. Every SQL fragment below branches on these flags, so the same
        // report runs whether or not the base has store, cancellation or ticket-link columns.
        var esq = EsquemaReporteMesero.Sondear(cnn, null);
        // Comandas del mesero cerradas en la ventana (y de su tienda, si la base la guarda).
        string delMesero = " AND mc.IdMesero = @m AND mc.FechaCierre >= @desde AND mc.FechaCierre < @hasta"
            + (esq.HayTienda && idTienda > 0 ? " AND mc.IdTienda = @t" : "");
        string viva = ReportesRestauranteFrm.CondicionVentaViva(esq.LigaPorComanda, esq.HayCancelada);
        // With the ticket link, a ticket without IdVenta takes the IdVenta of one Ventas row that
        // carries its IdComanda. That id is what payments and commissions are matched against
        // below.
        string idVenta = esq.LigaPorComanda
            ? "COALESCE(mc.IdVenta, (SELECT TOP 1 vl.IdVenta FROM dbo.Ventas vl WHERE vl.IdComanda = mc.IdComanda))"
            : "mc.IdVenta";

        // Every call adds the same four parameters (@m, @t, @desde, @hasta), even when the SQL
        // uses fewer of them. A prebuilt command (the commission query) keeps its @v parameters
        // and gets these four on top, so its builder must not add them itself.
        DataTable Tabla(string sql, SqlCommand? armado = null)
        {
            using var cmd = armado ?? new SqlCommand();
            cmd.CommandText = sql; cmd.Connection = cnn; cmd.CommandTimeout = 90;
            cmd.Parameters.AddWithValue("@m", idMesero);
            cmd.Parameters.AddWithValue("@t", idTienda);
            cmd.Parameters.AddWithValue("@desde", v.Desde);
            cmd.Parameters.AddWithValue("@hasta", v.Hasta);
            var dt = new DataTable();
            new SqlDataAdapter(cmd).Fill(dt);
            return dt;
        }
        // Bloque turns any exception into NoSePudoLeer after logging it, so one failing block
        // never stops the others. A block that fails halfway keeps whatever it had already
        // assigned or added.
        EstadoBloque Bloque(string que, Action leer)
        {
            try { leer(); return EstadoBloque.Legible; }
            catch (Exception ex) { AppLogger.Warn($"[ReporteMesero] {que}: {ex.Message}"); return EstadoBloque.NoSePudoLeer; }
        }
        // Null and DBNull read as zero, so a missing sum or count never throws.
        static decimal Dec(object o) => o == null || o == DBNull.Value ? 0m : Convert.ToDecimal(o);
        static int Ent(object o) => o == null || o == DBNull.Value ? 0 : Convert.ToInt32(o);

        // The name falls back to "#" plus the id when it is missing or blank. The store stays
        // empty when idTienda is 0 or cannot be read.
        string mesero = "#" + idMesero, tienda = "";
        // Names are read outside Bloque: a failure only logs at debug level and keeps the
        // fallbacks.
        try
        {
            var dt = Tabla("SELECT RTRIM(ISNULL(Nombre, N'')" + (esq.HayApellidos ? " + N' ' + ISNULL(Apellidos, N'')" : "") + ") FROM dbo.Meseros WHERE IdMesero = @m");
            if (dt.Rows.Count > 0 && dt.Rows[0][0] is string n && n.Trim().Length > 0) mesero = n.Trim();
            if (idTienda > 0) tienda = Convert.ToString(Tabla("SELECT Nombre FROM dbo.Tiendas WHERE IdTienda = @t").Rows.Cast<DataRow>().FirstOrDefault()?[0]) ?? "";
        }
        catch (Exception ex) { AppLogger.Debug("[ReporteMesero] nombres: " + ex.Message); }

        int comensales = 0, abiertas = 0, cobradas = 0, canceladas = 0;
        // The outer filter uses the closing date, or the opening date while the ticket is still
        // open. So cancelled tickets (6) and open ones are counted when they fall in the window by
        // that date. Diners and closed tickets also require status 5 with a closing date inside
        // the window.
        var estadoConteos = Bloque("conteos", () =>
        {
            // Las abiertas son las que se abrieron en la ventana y siguen así al imprimir.
            var r = Tabla($@"SELECT
    ISNULL(SUM(CASE WHEN mc.Status = 5 AND mc.FechaCierre >= @desde AND mc.FechaCierre < @hasta THEN mc.NumPersonas END), 0),
    COUNT(CASE WHEN mc.Status NOT IN (5, 6) THEN 1 END),
    COUNT(CASE WHEN mc.Status = 5 AND mc.FechaCierre >= @desde AND mc.FechaCierre < @hasta THEN 1 END),
    COUNT(CASE WHEN mc.Status = 6 THEN 1 END)
FROM dbo.MaestroComandas mc
WHERE mc.IdMesero = @m AND ISNULL(mc.FechaCierre, mc.FechaApertura) >= @desde AND ISNULL(mc.FechaCierre, mc.FechaApertura) < @hasta{(esq.HayTienda && idTienda > 0 ? " AND mc.IdTienda = @t" : "")}").Rows[0];
            comensales = Ent(r[0]); abiertas = Ent(r[1]); cobradas = Ent(r[2]); canceladas = Ent(r[3]);
        });

        var tickets = new List<TicketMesero>();
        var ventas = new List<int>();
        var nombresForma = new Dictionary<int, string>();
        var estadoTickets = Bloque("cuentas", () =>
        {
            var cuentas = Tabla($@"SELECT {idVenta} AS IdVenta, ISNULL(mc.Folio, N'') AS Folio, ISNULL(CAST(ms.Numero AS NVARCHAR(20)), N'') AS Mesa,
       mc.FechaCierre, ISNULL(mc.Subtotal, 0) - ISNULL(mc.Descuento, 0) AS Subtotal, ISNULL(mc.Descuento, 0) AS Descuento,
       ISNULL(mc.IVA, 0) AS IVA, ISNULL(mc.Total, 0) AS Total
FROM dbo.MaestroComandas mc
LEFT JOIN dbo.Mesas ms ON ms.IdMesa = mc.IdMesa
WHERE mc.Status = 5{delMesero}{viva}
ORDER BY mc.FechaCierre");
            // Payments get the same waiter and window filters plus status 5, so every payment row
            // can be matched to a ticket by IdVenta.
            var pagos = Tabla(ReporteMeseroSql.PropinasGrid(esq, " AND mc.Status = 5" + delMesero));
            // Every form name seen is kept, even for payments whose ticket does not appear in
            // cuentas.
            foreach (DataRow p in pagos.Rows) nombresForma[Ent(p["IdFormaPago"])] = Convert.ToString(p["Forma"]) ?? "";
            foreach (DataRow c in cuentas.Rows)
            {
                int id = Ent(c["IdVenta"]);
                // A ticket with no resolvable sale (id 0) is still listed, but with no payments.
                // It is also left out of the commission lookup.
                if (id > 0) ventas.Add(id);
                // The id > 0 test keeps payment rows with a zero IdVenta from attaching to a
                // ticket whose sale is also 0.
                var suyos = pagos.Rows.Cast<DataRow>().Where(p => Ent(p["IdVenta"]) == id && id > 0)
                    .Select(p => new PagoTicket(Ent(p["IdFormaPago"]), Dec(p["Monto"]), Dec(p["Propina"]),
                        FormasPagoFlags.EsCreditoClientes(Ent(p["IdFormaPago"])),
                        pagos.Columns.Contains("PorForma") && Convert.ToBoolean(p["PorForma"])))
                    .ToList();
                tickets.Add(new TicketMesero(Convert.ToString(c["Folio"]) ?? "", Convert.ToString(c["Mesa"]) ?? "",
                    Convert.ToDateTime(c["FechaCierre"]), Dec(c["Subtotal"]), Dec(c["Descuento"]), Dec(c["IVA"]), Dec(c["Total"]), suyos));
            }
        });

        decimal comision = 0m;
        bool configurada = false;
        // NoLegible here means the base has no commissions at all, which is different from a read
        // that failed.
        var estadoComision = !esq.HayComisiones ? EstadoBloque.NoLegible : Bloque("comisión", () =>
        {
            // With no rules table, the commission counts as configured; with one, at least one
            // active rule is needed.
            configurada = !esq.HayReglasComision || Ent(Tabla("SELECT COUNT(*) FROM dbo.ComisionReglas WHERE Activo = 1").Rows[0][0]) > 0;
            // With no sales, the query is skipped because an empty IN () is not valid SQL; the
            // commission stays 0.
            if (ventas.Count > 0)
            {
                // A fresh command holds the @v parameters; Tabla then binds it and adds the shared
                // ones.
                var cmd = new SqlCommand();
                comision = Dec(Tabla(ReporteMeseroSql.Comision(cmd, ventas), cmd).Rows[0][0]);
            }
        });

        List<RenglonVentaAgrupada> Agrupar(string clave, string join, string etiqueta)
        {
            // Lines with dc.Status 5 are left out. Subtotal is each line's Total minus its IVA,
            // summed.
            var dt = Tabla($@"SELECT {etiqueta} AS Nombre, SUM(dc.Cantidad) AS Cantidad, SUM(dc.Total - dc.IVA) AS Subtotal,
       SUM(dc.IVA) AS IVA, SUM(dc.Total) AS Total
FROM dbo.DetalleComandas dc
INNER JOIN dbo.MaestroComandas mc ON mc.IdComanda = dc.IdComanda
INNER JOIN dbo.Articulos a ON a.IdArticulo = dc.IdArticulo{join}
WHERE mc.Status = 5 AND dc.Status <> 5{delMesero}{viva}
GROUP BY {clave}, {etiqueta}
ORDER BY SUM(dc.Total) DESC");
            return dt.Rows.Cast<DataRow>().Select(r => new RenglonVentaAgrupada(Convert.ToString(r["Nombre"]) ?? "",
                Dec(r["Cantidad"]), Dec(r["Subtotal"]), Dec(r["IVA"]), Dec(r["Total"]))).ToList();
        }

        var categorias = new List<RenglonVentaAgrupada>();
        // The category block is read only when asked for and when the schema yields a grouping
        // (key, join, label).
        var estadoCategorias = !porCategoria || esq.Categoria is not { } cat ? EstadoBloque.NoLegible
            : Bloque("categorías", () => categorias = Agrupar(cat.Item1, cat.Item2, cat.Item3));
        var articulos = new List<RenglonVentaAgrupada>();
        var estadoArticulos = !porArticulo ? EstadoBloque.NoLegible
            : Bloque("artículos", () => articulos = Agrupar("a.IdArticulo", "", "ISNULL(a.Nombre, N'')"));

        // «CambiarMesero» se anota con el mesero que entrega; la comanda queda con el que recibe.
        var transferencias = new List<TransferenciaMesero>();
        var estadoTransferencias = !esq.HayBitacora ? EstadoBloque.NoLegible : Bloque("transferencias", () =>
        {
            // The log row carries the waiter who handed the ticket over. When @m handed it over,
            // Otro is the ticket's current waiter; when @m received it, Otro is the logged waiter.
            // The second branch excludes rows already caught by the first. The date filter uses
            // the log date, not the closing date, and 'S/Mesa' becomes a null table.
            var dt = Tabla($@"SELECT b.Fecha, ISNULL(mc.Folio, CAST(b.IdComanda AS NVARCHAR(20))) AS Folio, NULLIF(b.Referencia, N'S/Mesa') AS Mesa,
       CASE WHEN b.IdMesero = @m THEN 1 ELSE 0 END AS Entrego,
       CASE WHEN b.IdMesero = @m THEN mr.Nombre ELSE me.Nombre END AS Otro
FROM dbo.BitacoraComandaAcciones b
INNER JOIN dbo.MaestroComandas mc ON mc.IdComanda = b.IdComanda
LEFT JOIN dbo.Meseros me ON me.IdMesero = b.IdMesero
LEFT JOIN dbo.Meseros mr ON mr.IdMesero = mc.IdMesero
WHERE b.Accion = N'CambiarMesero' AND b.Fecha >= @desde AND b.Fecha < @hasta
  AND (b.IdMesero = @m OR (mc.IdMesero = @m AND ISNULL(b.IdMesero, 0) <> @m)){(esq.HayTienda && idTienda > 0 ? " AND mc.IdTienda = @t" : "")}");
            transferencias = dt.Rows.Cast<DataRow>().Select(r => new TransferenciaMesero(Convert.ToDateTime(r["Fecha"]),
                Convert.ToString(r["Folio"]) ?? "", r["Mesa"] as string, Ent(r["Entrego"]) == 1, r["Otro"] as string)).ToList();
        });

        // Impreso is server time, the same clock as the charges.
        return new DatosReporteMesero
        {
            Tienda = tienda,
            Mesero = mesero,
            IdMesero = idMesero,
            Desde = v.Desde,
            Hasta = v.Hasta,
            VentanaConHora = v.ConHora,
            Impreso = AhoraServidor(),
            Comensales = comensales,
            Abiertas = abiertas,
            Cobradas = cobradas,
            Canceladas = canceladas,
            EstadoConteos = estadoConteos,
            EstadoTickets = estadoTickets,
            Tickets = tickets,
            NombresForma = nombresForma,
            EstadoComision = estadoComision,
            ComisionConfigurada = configurada,
            Comision = comision,
            EstadoCategorias = estadoCategorias,
            EstadoArticulos = estadoArticulos,
            Categorias = categorias,
            Articulos = articulos,
            EstadoTransferencias = estadoTransferencias,
            Transferencias = transferencias,
        };
    }
}
