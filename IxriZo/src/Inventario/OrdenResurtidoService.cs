using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Inventario;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Inventario;

public static class OrdenResurtidoService
{
    private static bool? _soportaCadena;

    // ----------------------------------------------------------
    //  ¿Hay quien sirva esto?
    // ----------------------------------------------------------

    /// <summary>¿Las tablas nuevas existen en esta base?</summary>
    public static bool EsquemaDisponible(SqlConnection cnn, SqlTransaction? trx = null)
    {
        try
        {
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(N'dbo.OrdenesResurtido','U') IS NULL " +
                "          OR OBJECT_ID(N'dbo.DetalleOrdenResurtido','U') IS NULL " +
                "         THEN 0 ELSE 1 END", cnn, trx);
            // Any error, including no permission on OBJECT_ID, is treated as tables not existing.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        catch { return false; }
    }

    /// <summary>
    /// ¿Esta base ya tiene la lista cerrada? Se prueba UNA vez y se recuerda:
    /// no tiene sentido preguntárselo por cada renglón del padre.
    /// </summary>
    internal static bool SoportaCadena(SqlConnection cnn)
    {
        // The answer is cached process-wide in a static field; after a migration the app must
        // restart before the delivery chain is detected, and a failed probe also stays cached as
        // false.
        if (_soportaCadena.HasValue) return _soportaCadena.Value;
        try
        {
            using var cmd = new SqlCommand(@"
SELECT CASE WHEN COL_LENGTH('dbo.Transferencias','IdOrdenResurtido')      IS NOT NULL
             AND COL_LENGTH('dbo.DetalleTransferencias','CantidadRecibida') IS NOT NULL
             AND COL_LENGTH('dbo.DetalleTransferencias','CantidadMerma')    IS NOT NULL
            THEN 1 ELSE 0 END", cnn);
            _soportaCadena = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[OrdenResurtidoService.SoportaCadena] " + ex.Message);
            _soportaCadena = false;
        }
        return _soportaCadena.Value;
    }

    /// <summary>
    /// Cuánto del renglón está físicamente en camino o ya en la sucursal.
    /// Lo devuelto cuenta junto con la merma cuando la base ya lo registra.
    /// </summary>
    internal static string CubiertoSql(SqlConnection cnn, string aliasDetalle, string paramOrden)
    {
        // Sin la cadena de entrega no hay nada de esto que sumar: lo que se manda
        // se da por entregado, como se hizo siempre.
        if (!SoportaCadena(cnn))
            return $"ISNULL({aliasDetalle}.CantidadSurtida,0)";

        // La devolución sólo existe desde la migración 006: sin ella, lo devuelto no suma.
        bool conDevolucion = Consultas.ReporteFiltros.ColExiste(
            cnn, "DetalleTransferencias", "CantidadDevuelta");
        // Waste and returns count together as lost; covered is then worked out from shipped and
        // this lost amount.
        string merma = conDevolucion
            ? "(ISNULL(dt.CantidadMerma,0) + ISNULL(dt.CantidadDevuelta,0))"
            : "ISNULL(dt.CantidadMerma,0)";

        // Sólo cuentan los traspasos ligados a esta orden.
        return $@"ISNULL((SELECT SUM({CadenaResurtido.CubiertoSql("ISNULL(dt.Cantidad,0)", merma)})
                             FROM dbo.DetalleTransferencias dt
                             JOIN dbo.Transferencias tr ON tr.IdTransferencia = dt.IdTransferencia
                             WHERE tr.IdOrdenResurtido = {paramOrden}
                               AND dt.IdArticulo = {aliasDetalle}.IdArticulo), 0)";
    }

    /// <summary>
    /// Looks the column up by name with ignore-case, so a missing column or NULL reads as 0 instead
    /// of throwing.
    /// </summary>
    private static decimal Num(SqlDataReader rd, string col)
    {
        for (int i = 0; i < rd.FieldCount; i++)
            if (string.Equals(rd.GetName(i), col, StringComparison.OrdinalIgnoreCase))
                return rd.IsDBNull(i) ? 0m : Convert.ToDecimal(rd.GetValue(i));
        return 0m;
    }

    /// <summary>El folio de la orden, para ponérselo al traspaso al capturarlo.</summary>
    public static string FolioDe(int idOrden)
    {
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew(nameof(FolioDe));
            using var cmd = new SqlCommand(
                "SELECT ISNULL(Folio, '') FROM dbo.OrdenesResurtido WHERE IdOrdenResurtido = @id", cnn);
            cmd.Parameters.AddWithValue("@id", idOrden);
            // An order not found and a read error both give an empty folio.
            return Convert.ToString(cmd.ExecuteScalar())?.Trim() ?? "";
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[OrdenResurtidoService.FolioDe] " + ex.Message);
            return "";
        }
    }

    // ----------------------------------------------------------
    //  Crear
    // ----------------------------------------------------------

    /// <param name="idAlmacenSolicita">El almacén que pide.</param>
    /// <param name="idAlmacenSurte">De dónde se manda. Puede ser null: entonces hay que
    /// capturarlo antes de surtir.</param>
    public static int Crear(int idAlmacenSolicita, int? idAlmacenSurte,
                            string? observaciones,
                            IEnumerable<(int idArticulo, decimal cantidad)> lineas, int idUsuario)
    {
        using var cnn = SqlConnectionFactory.OpenNew(nameof(Crear));
        using var trx = cnn.BeginTransaction();
        try
        {
            int idOrden;
            const string SQL =
@"INSERT INTO dbo.OrdenesResurtido
   (Folio, IdAlmacenSolicita, IdAlmacenSurte, IdUsuario, Observaciones, Estatus)
VALUES (@f, @sol, @sur, @u, @obs, @e);
SELECT SCOPE_IDENTITY();";
            using (var cmd = new SqlCommand(SQL, cnn, trx))
            {
                // El folio lo arma la app con la fecha y hora.
                cmd.Parameters.AddWithValue("@f", $"OR-{HorarioSistema.Ahora():yyyyMMddHHmmss}");
                cmd.Parameters.AddWithValue("@sol", idAlmacenSolicita);
                cmd.Parameters.AddWithValue("@sur", idAlmacenSurte ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@u", idUsuario);
                cmd.Parameters.AddWithValue("@obs", observaciones ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@e", "Pendiente");
                idOrden = Convert.ToInt32(cmd.ExecuteScalar());
            }

            int renglones = 0;
            // A null list is treated as empty and ends in the no-lines error below rather than a
            // NullReferenceException.
            foreach (var (idArticulo, cantidad) in lineas ?? Array.Empty<(int, decimal)>())
            {
                // Non-positive article ids or quantities are dropped without error; if every line
                // is dropped, the order is refused.
                if (idArticulo <= 0 || cantidad <= 0) continue;
                const string SQLD =
@"INSERT INTO dbo.DetalleOrdenResurtido (IdOrdenResurtido, IdArticulo, CantidadPedida)
VALUES (@o, @a, @q)";
                using var cmd = new SqlCommand(SQLD, cnn, trx);
                cmd.Parameters.AddWithValue("@o", idOrden);
                cmd.Parameters.AddWithValue("@a", idArticulo);
                cmd.Parameters.AddWithValue("@q", cantidad);
                cmd.ExecuteNonQuery();
                renglones++;
            }

            // Una orden de cero renglones no le sirve a nadie y se queda colgada de Pendiente.
            if (renglones == 0)
                throw new InvalidOperationException("La orden no tiene renglones.");

            trx.Commit();
            return idOrden;
        }
        catch
        {
            // Rollback errors are swallowed so the original exception is the one that reaches the
            // caller.
            try { trx.Rollback(); } catch { }
            throw;
        }
    }

    // ----------------------------------------------------------
    //  Leer la orden y sus renglones
    // ----------------------------------------------------------

    public static List<RenglonOrden> Renglones(int idOrden, out string estatus,
        out int idAlmacenSurte, out int idAlmacenSolicita)
        => Renglones(idOrden, out estatus, out idAlmacenSurte, out idAlmacenSolicita, out _);

    /// <summary>
    /// <paramref name="falloConsulta"/> distingue "la orden no tiene renglones" de
    /// "no se pudo leer": la pantalla no debe cerrar en silencio una bajada que
    /// simplemente falló.
    /// </summary>
    public static List<RenglonOrden> Renglones(int idOrden, out string estatus,
        out int idAlmacenSurte, out int idAlmacenSolicita, out bool falloConsulta)
    {
        estatus = "";
        idAlmacenSurte = 0;
        idAlmacenSolicita = 0;
        falloConsulta = false;
        var lista = new List<RenglonOrden>();
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew(nameof(Renglones));
            if (!EsquemaDisponible(cnn)) return lista;

            using (var cc = new SqlCommand(
                "SELECT ISNULL(Estatus,''), ISNULL(IdAlmacenSurte,0), IdAlmacenSolicita " +
                "  FROM dbo.OrdenesResurtido WHERE IdOrdenResurtido = @id", cnn))
            {
                cc.Parameters.AddWithValue("@id", idOrden);
                using var cr = cc.ExecuteReader();
                // If the order row does not exist, status and warehouses stay empty and zero; the
                // detail query then returns no lines and this is not flagged as a failure.
                if (cr.Read())
                {
                    estatus = cr.GetString(0);
                    idAlmacenSurte = cr.GetInt32(1);
                    idAlmacenSolicita = cr.GetInt32(2);
                }
            }

            // Lo devuelto, si la base lo registra, cuenta como perdido para la orden
            // y se descuenta de lo que llega bueno.
            bool conDevolucion = SoportaCadena(cnn) && Consultas.ReporteFiltros.ColExiste(
                cnn, "DetalleTransferencias", "CantidadDevuelta");
            // Returned units are added to lost and taken off arrived, so a unit that came back
            // counts once, as lost, and never as received.
            string sumaCubierto = conDevolucion ? " + ISNULL(dt.CantidadDevuelta,0)"  : "";
            string restaLlega   = conDevolucion ? " - ISNULL(dt.CantidadDevuelta,0)" : "";

            // SoportaCadena is cached after the first call, so calling it three times here costs a
            // single schema query per process.
            string camino = SoportaCadena(cnn)
                ? $@"
CROSS APPLY (
    SELECT NumLigas   = COUNT(*),
           Embarcado  = SUM(ISNULL(dt.Cantidad,0)),
           Recibido   = SUM(ISNULL(dt.CantidadRecibida,
                                    ISNULL(dt.Cantidad,0) - ISNULL(dt.CantidadMerma,0){restaLlega})),
           Perdido    = SUM(ISNULL(dt.CantidadMerma,0){sumaCubierto})
      FROM dbo.DetalleTransferencias dt
      JOIN dbo.Transferencias tr ON tr.IdTransferencia = dt.IdTransferencia
     WHERE tr.IdOrdenResurtido = @id AND dt.IdArticulo = d.IdArticulo
) x"
                : "";
            string columnas = SoportaCadena(cnn)
                ? @"
     , Embarcado = CASE WHEN x.NumLigas > 0 THEN ISNULL(x.Embarcado,0) ELSE ISNULL(d.CantidadSurtida,0) END
     , Recibido  = CASE WHEN x.NumLigas > 0 THEN ISNULL(x.Recibido,0)  ELSE ISNULL(d.CantidadSurtida,0) END
     , Perdido   = CASE WHEN x.NumLigas > 0 THEN ISNULL(x.Perdido,0)   ELSE 0 END"
                : "";

            // El renglón sin traspasos ligados se lee como antes: lo surtido cuenta
            // como embarcado y recibido, y no hay pérdida.
            using var cmd = new SqlCommand($@"
SELECT d.IdDetalleOrdenResurtido, d.IdArticulo,
       ISNULL(a.Clave,'')  AS Clave,
       ISNULL(a.Nombre,'') AS Nombre,
       ISNULL(d.CantidadPedida,0)  AS Pedido,
       ISNULL(d.CantidadSurtida,0) AS Surtido,
       Disponible = ISNULL((SELECT SUM(ISNULL(e.Existencia,0)) FROM dbo.Existencias e
                            WHERE e.IdArticulo = d.IdArticulo AND e.IdAlmacen = @surte), 0){columnas}
FROM dbo.DetalleOrdenResurtido d
LEFT JOIN dbo.Articulos a ON a.IdArticulo = d.IdArticulo{camino}
WHERE d.IdOrdenResurtido = @id
ORDER BY d.IdDetalleOrdenResurtido", cnn);
            cmd.Parameters.AddWithValue("@id", idOrden);
            // idAlmacenSurte is 0 when the order has no supplying warehouse, so Disponible then
            // sums no stock and comes out as 0.
            cmd.Parameters.AddWithValue("@surte", idAlmacenSurte);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var idArt = rd.GetInt32(1);
                lista.Add(new RenglonOrden
                {
                    IdDetalle = rd.GetInt32(0),
                    IdArticulo = idArt,
                    Clave = rd.GetString(2),
                    Descripcion = rd.GetString(3),
                    Pedido = rd.GetDecimal(4),
                    Surtido = rd.GetDecimal(5),
                    Disponible = rd.GetDecimal(6),
                    // Si el artículo admite sacarse sin existencia, puede surtirse
                    // aunque el almacén que surte no tenga.
                    PermiteSinExistencia = ExistenciaSalidaConfig.PermiteSacarSinExistencia(idArt)
                });

                // An empty columns string means the delivery chain columns are missing, and Num
                // would return 0 for every chain value.
                if (columnas.Length == 0)
                {
                    // Sin la cadena de entrega (el .007 no está aplicado todavía),
                    // lo que para el almacén mostrador ya era lo mismo de siempre:
                    // todo lo que se manda se da por recibido.
                    lista[^1].Recibido = lista[^1].Surtido;
                }
                else
                {
                    var r = Core.Inventario.CadenaResurtido.Renglon(
                        lista[^1].Pedido, new[]
                        {
                            new Core.Inventario.EnvioResurtido(
                                Num(rd, "Embarcado"), Num(rd, "Recibido"), Num(rd, "Perdido"))
                        });
                    lista[^1].Recibido  = r.Recibido;
                    lista[^1].EnCamino  = r.EnCamino;
                    lista[^1].Perdido   = r.Perdido;
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[OrdenResurtidoService.Renglones] " + ex.Message);
            falloConsulta = true;
        }
        return lista;
    }

    // ----------------------------------------------------------
    //  Surtir: crea el traspaso por la fachada oficial y liga los renglones
    // ----------------------------------------------------------

    public static (int renglones, decimal piezas, string estatusNuevo, string folioTraspaso) Surtir(
        int idOrden, IEnumerable<RenglonOrden> renglones, int idUsuario)
    {
        // Only the IdDetalle and SurteAhora of each captured line are used; quantities ordered,
        // covered and available come from the fresh read below, so a stale screen cannot send more
        // than the order allows.
        var capturado = new List<RenglonOrden>(renglones ?? Array.Empty<RenglonOrden>());

        // Se leen los renglones de la ORDEN (no los capturados): el surtido se
        // valida contra de verdad, porque la pantalla no siempre tiene el dato fresco.
        var lineas = Renglones(idOrden, out var estatus, out var almSur, out var almSol);

        // Lo pendiente de todos los renglones decide si todavía se puede surtir.
        decimal personaPide = 0;
        // Pending of all lines is summed; PuedeSurtir decides from status and that total, so an
        // order with nothing pending is refused before any transfer is made.
        foreach (var l in lineas) personaPide += l.Pendiente;
        var (puede, motivo) = OrdenResurtido.PuedeSurtir(estatus, personaPide);
        if (!puede) throw new InvalidOperationException(motivo);

        // Checked before creating the transfer, because nothing should leave stock without a
        // source warehouse.
        if (almSur <= 0)
            throw new InvalidOperationException(
                "Esta orden no dice de qué almacén se surte. Capture el almacén que " +
                "surte antes de mandarla.");

        // Se arma el traspaso: sale de LO SURTIBLE de la orden (no de lo capturado).
        var lineasTr = new List<InventarioService.LineaTransferencia>();
        var tocados = new List<(int idDetalle, decimal q)>();
        decimal piezasTotales = 0;
        foreach (var c in capturado)
        {
            var l = lineas.Find(x => x.IdDetalle == c.IdDetalle);
            // A captured line whose IdDetalle no longer belongs to this order is skipped silently
            // instead of failing the whole shipment.
            if (l == null) continue;
            // Lo cubierto es lo recibido más lo que va en camino.
            var plan = Core.Inventario.OrdenResurtido.Surtir(
                new Core.Inventario.RenglonSurtido(l.Pedido, l.Recibido + l.EnCamino, l.Disponible,
                                                   c.SurteAhora, l.PermiteSinExistencia));
            // Lines the plan reduces to zero (nothing pending or no stock) are dropped, so the
            // transfer only carries positive quantities.
            if (plan.Surte <= 0) continue;
            lineasTr.Add(new InventarioService.LineaTransferencia
            { IdArticulo = l.IdArticulo, Cantidad = plan.Surte });
            tocados.Add((l.IdDetalle, plan.Surte));
            piezasTotales += plan.Surte;
        }

        // Refuses before the facade is called, so an empty transfer is never created.
        if (lineasTr.Count == 0)
            throw new InvalidOperationException(
                "No hay nada que mandar: o no se capturó ninguna cantidad, o el almacén " +
                "que surte no tiene existencia.");

        // El traspaso pasa por la fachada OFICIAL: jamás se reimplementa.
        var tr = InventarioService.CrearTransferencia(almSur, almSol, lineasTr,
            $"Resurtido de la orden {idOrden}", "Resurtido");

        // Como la fachada ya tocó las existencias, un fallo aquí significa que la
        // mercancía SALIÓ del almacén y la orden no registró lo surtido.
        using var cnn = SqlConnectionFactory.OpenNew(nameof(Surtir));
        // The transfer already exists and stock has left the warehouse before this transaction
        // opens, so a rollback here only undoes the order side; the catch turns any failure into a
        // message naming the transfer folio so nobody sends it twice.
        using var trx = cnn.BeginTransaction();
        try
        {
            // Se liga el traspaso a la orden: así se puede ver de cuál es,
            // quién lo recibió y cuánto llegó en buen estado.
            if (SoportaCadena(cnn) && tr.IdTransferencia > 0)
            {
                // The IS NULL guard keeps a transfer already linked to another order from being
                // moved over; if it is already linked, the update touches zero rows and the order
                // still records what was sent.
                const string SQLL = @"UPDATE dbo.Transferencias SET IdOrdenResurtido = @o
WHERE IdTransferencia = @t AND IdOrdenResurtido IS NULL";
                using var lig = new SqlCommand(SQLL, cnn, trx);
                lig.Parameters.AddWithValue("@o", idOrden);
                lig.Parameters.AddWithValue("@t", tr.IdTransferencia);
                lig.ExecuteNonQuery();
            }

            foreach (var (idDet, q) in tocados)
            {
                const string SQLD =
@"UPDATE dbo.DetalleOrdenResurtido
   SET CantidadSurtida = ISNULL(CantidadSurtida,0) + @q
 WHERE IdDetalleOrdenResurtido = @id";
                using var cmd = new SqlCommand(SQLD, cnn, trx);
                cmd.Parameters.AddWithValue("@q", q);
                cmd.Parameters.AddWithValue("@id", idDet);
                cmd.ExecuteNonQuery();
            }

            decimal faltanPedidas = 0, yaCubierto = 0;
            // Lo que falta se mide por renglón contra lo ya cubierto por los traspasos.
            string cubierto = CubiertoSql(cnn, "d", "@id");
            const string SQLT = @"
SELECT ISNULL(SUM(CASE WHEN ISNULL(d.CantidadPedida,0) - ({0}) > 0
                       THEN ISNULL(d.CantidadPedida,0) - ({0}) ELSE 0 END), 0),
       ISNULL(SUM(ISNULL(d.CantidadSurtida,0)), 0)
  FROM dbo.DetalleOrdenResurtido d
 WHERE d.IdOrdenResurtido = @id";
            // The {0} placeholder is filled with SQL text built here, not user input; CubiertoSql
            // is repeated twice in the expression.
            using (var cmdT = new SqlCommand(string.Format(SQLT, cubierto), cnn, trx))
            {
                cmdT.Parameters.AddWithValue("@id", idOrden);
                using var rdT = cmdT.ExecuteReader();
                if (rdT.Read()) { faltanPedidas = rdT.GetDecimal(0); yaCubierto = rdT.GetDecimal(1); }
            }
            // The new status is computed after the quantities are updated in the same transaction,
            // so it reflects this shipment.
            string nuevo = OrdenResurtido.EstatusTras(faltanPedidas, yaCubierto);

            const string SQLO = @"UPDATE dbo.OrdenesResurtido SET Estatus = @e WHERE IdOrdenResurtido = @id";
            using (var cmdO = new SqlCommand(SQLO, cnn, trx))
            {
                cmdO.Parameters.AddWithValue("@e", nuevo);
                cmdO.Parameters.AddWithValue("@id", idOrden);
                cmdO.ExecuteNonQuery();
            }

            trx.Commit();
            return (tocados.Count, piezasTotales, nuevo, tr.Folio ?? string.Empty);
        }
        catch
        {
            try { trx.Rollback(); } catch { }
            // El traspaso ya existe: el mensaje lo dice para que no se mande otra vez.
            throw new InvalidOperationException(
                "El traspaso " + (tr.Folio ?? "") + " SÍ se creó y la mercancía salió del " +
                "almacén, pero la orden no pudo registrar lo surtido. Anótelo a mano o la " +
                "sucursal volverá a pedirlo.");
        }
    }

    /// <summary>
    /// Cerrar SIN surtir — la orden se va al historial y no molesta más. Exige motivo:
    /// cerrar sin dejar explicación es exactamente como se pierde el rastro.
    /// </summary>
    public static void Cerrar(int idOrden, string motivo, int idUsuario)
    {
        if (string.IsNullOrWhiteSpace(motivo))
            throw new ArgumentException("Cerrar una orden sin surtir exige decir por qué.", nameof(motivo));

        using var cnn = SqlConnectionFactory.OpenNew(nameof(Cerrar));
        string SQL =
@"UPDATE dbo.OrdenesResurtido
   SET Estatus = @e, FechaCierre = " + HorarioSistema.SqlAhora() + @", MotivoCierre = @m
 WHERE IdOrdenResurtido = @id AND Estatus IN (@p, @pa)";
        using var cmd = new SqlCommand(SQL, cnn);
        cmd.Parameters.AddWithValue("@e", "Cerrada");
        cmd.Parameters.AddWithValue("@m", motivo.Trim());
        cmd.Parameters.AddWithValue("@id", idOrden);
        cmd.Parameters.AddWithValue("@p", "Pendiente");
        cmd.Parameters.AddWithValue("@pa", "Parcial");

        // Cerrar una orden que ya se cerró, o una "surtida" de verdad, no tiene
        // ningún sentido: se le dice a la persona en vez de fingir que pasó algo.
        if (cmd.ExecuteNonQuery() == 0)
            throw new InvalidOperationException("Esta orden ya no está abierta: no se puede cerrar.");
    }
}
