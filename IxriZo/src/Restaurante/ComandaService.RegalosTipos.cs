using System.Collections.Concurrent;
using System.Data;
using Dapper;
using Microsoft.Data.SqlClient;
using IxriZo.Articulos;
using IxriZo.Configuracion;
using IxriZo.Core.Restaurante;
using IxriZo.Core.Ventas;
using IxriZo.Precios;
using IxriZo.Restaurante.Models;
using IxriZo.Servicios;

namespace IxriZo.Restaurante;

public sealed partial class ComandaService {
    // ---- Promociones: repreciar al escalón en la orden (lo que ve el cliente antes de cobrar es lo que se cobra) ----

    private void RepreciarComandaAlEscalon(SqlConnection cnn, SqlTransaction tx,
                                           List<PartidaPromo> ps, int? tipoServ, decimal tasa) {
        // Solo las líneas a precio de lista, normales: ni regalos, ni cortesías, ni con extras en
        // precio, ni las que ya traen precio cambiado por la pantalla (y que ese paso no ve).
        var aJuntar = ps.Where(p => p.PrecioDeLista && !p.EsRegalo && !p.EsCortesia && !p.ConExtras
                                    && p.Cantidad > 0m).ToList();
        if (aJuntar.Count == 0) return;

        var grupos = GruposVolumenRepo.Vigentes();
        var miembros = grupos.SelectMany(g => g.Miembros).ToList();

        // bg takes every line with quantity, regalos and cortesías included, so the volume tier is
        // counted on the whole order even though only aJuntar gets repriced.
        var bg = ps.Where(p => p.Cantidad > 0m)
            .Select((p, i) => new VolumenAgrupado.Renglon(
                i, p.IdArticulo, p.Cantidad, UnidadesArticulo.Obtener(p.IdArticulo).Salida)).ToList();
        var res = VolumenAgrupado.Calcular(bg,
            id => grupos.Count > 0
                ? VolumenAgrupado.GruposDe(AgrupadorArticulosRepo.Clasificacion(id), miembros)
                : Array.Empty<int>(),
            grupos.Select(g => new VolumenAgrupado.Grupo(g.Id, g.Orden)),
            GruposVolumenRepo.Traslape);

        var atado = new Dictionary<int, decimal>();
        foreach (var r in bg) {
            // Each renglon's index i counts only lines with Cantidad > 0, so it matches bg and not
            // ps. First throws if Calcular left out an index.
            var escalon = res.First(x => x.Indice == r.Indice).CantidadParaEscalon;
            // When one article shows up in several renglones, the largest CantidadParaEscalon
            // wins. For example, 3 and 5 give 5, not 8.
            atado[r.IdArticulo] = Math.Max(atado.TryGetValue(r.IdArticulo, out var a) ? a : 0m, escalon);
        }

        // A domicilio (tipo de servicio 3) el recargo se vuelve a sumar sobre el precio del escalón.
        var pctDom = tipoServ == 3 ? OpcionesRestauranteConfig.Numero("REST_DOMICILIO_RECARGO_PCT") : 0m;

        var precios = new PrecioService();
        foreach (var porArticulo in aJuntar.GroupBy(p => p.IdArticulo)) {
            // Articles Calcular left out fall back to the sum of their own eligible lines.
            var total = atado.TryGetValue(porArticulo.Key, out var e) ? e : porArticulo.Sum(p => p.Cantidad);
            var consulta = precios.ObtenerPrecioDetallado(porArticulo.Key, null, Program.IdCaja,
                                                          Program.IdTienda, total);
            var pnuevo = consulta.Precio;
            // When no price is found, or it is zero or negative, the whole article's lines stay as
            // they are.
            if (pnuevo <= 0) continue;

            // Una orden puede traer el mismo artículo en líneas sueltas: cada una queda a precio
            // propio y cada una suelta su recarga. Si de casualidad todas ya son del escalón, nada.
            foreach (var p in porArticulo) {
                var conRecarga = RecargoDomicilio.Aplicar(pnuevo,
                    RecargoDomicilio.PctParaRepreciar(p.RecargoPct, pctDom), tipoServ);
                // A difference of half a cent or less counts as already at the tier, which avoids
                // rewriting lines over rounding.
                if (Math.Abs(p.Precio - conRecarga) <= 0.005m) continue;
                // The discount scales with the price and keeps the same proportion. For example,
                // descuento 10 on 100 repriced to 90 gives 9. A line at price zero has its
                // discount cleared.
                var descNuevo = p.Precio > 0m
                    ? Math.Round(p.Descuento * conRecarga / p.Precio, 2, MidpointRounding.AwayFromZero)
                    : 0m;
                ReescribirLineaEnTx(cnn, tx, p.Id, p.IdArticulo, p.Cantidad, conRecarga, descNuevo, tasa);
                // Se guarda de qué lista y nivel salió el precio nuevo de la línea.
                GuardarListaPartidaEnTx(cnn, tx, p.Id, consulta.IdListaPrecio, consulta.NivelPrecio);
            }
        }
    }

    /// <summary>
    /// Parte una línea en dos: las <c>piezas</c> que se llevan, marcadas como regalo, y el resto.
    /// Si se llevan todas, la misma línea queda marcada como regalo.
    /// </summary>
    private void SacarRegaloComandaEnTx(SqlConnection cnn, SqlTransaction tx, int idComanda, PartidaPromo p,
                                        decimal piezas, int idPromocion, string leyenda, decimal tasa) {
        if (piezas <= 0m) return;
        // Clamping keeps piezas within the line. That makes the >= branch below cover the
        // whole-line case.
        if (piezas > p.Cantidad) piezas = p.Cantidad;   // tope defensivo

        int idRegalo;
        if (piezas >= p.Cantidad) {
            // Completa: marcar la misma fila, sin partirla.
            idRegalo = p.Id;
            using var u = new SqlCommand("UPDATE dbo.DetalleComandas SET EsRegalo=1, IdPromocionRegalo=@p, "
                                        + "IdDetalleOrigenRegalo=NULL WHERE IdDetalleComanda=@id", cnn, tx);
            u.Parameters.AddWithValue("@p", idPromocion);
            u.Parameters.AddWithValue("@id", p.Id);
            u.ExecuteNonQuery();
        } else {
            // Parcial: la fila se copia como regalo con las piezas que se llevan y la original se
            // queda con el resto.
            //
            // Las columnas no se escriben una por una: la lista sale del catálogo del sistema, así
            // la copia sigue a la tabla.
            var forzadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
                "Linea", "Cantidad", "EsRegalo", "IdPromocionRegalo", "IdDetalleOrigenRegalo",
                "Notas", "EsCortesia", "IdMotivoAjuste", "ImporteCortesia"
            };
            var copiables = new List<string>();
            using (var c = new SqlCommand(@"
SELECT c.name,
       CASE WHEN c.is_nullable = 1 OR c.default_object_id <> 0 THEN 1 ELSE 0 END,
       CASE WHEN EXISTS (SELECT 1 FROM sys.index_columns ic JOIN sys.indexes i ON i.object_id = ic.object_id AND i.index_id = ic.index_id
                         WHERE ic.object_id = c.object_id AND ic.column_id = c.column_id AND i.is_unique = 1) THEN 1 ELSE 0 END,
       TYPE_NAME(c.system_type_id)
FROM sys.columns c WHERE c.object_id = OBJECT_ID(N'dbo.DetalleComandas')
  AND c.is_identity = 0 AND c.is_computed = 0 ORDER BY c.column_id", cnn, tx))
            using (var r = c.ExecuteReader())
                while (r.Read()) {
                    var nombre = r.GetString(0);
                    var tipo = r.GetString(3);
                    // timestamp/rowversion se regeneran solos: ni se nombran en la copia.
                    if (tipo == "timestamp" || tipo == "rowversion") continue;
                    // Salvo las forzadas, se deja fuera lo que admite nulo o default y además está
                    // en un índice único: copiarlo chocaría con la fila original.
                    if (!forzadas.Contains(nombre) && r.GetInt32(1) == 1 && r.GetInt32(2) == 1) continue;
                    copiables.Add(nombre);
                }
            var colsCopia = string.Join(", ", copiables.Select(c => $"[{c}]"));
            var valsCopia = string.Join(", ", copiables.Select(c => Val(c)));
            // Overrides for the forced columns. Linea becomes the comanda's highest line plus one,
            // read under UPDLOCK/HOLDLOCK so two splits in the same transaction window can't take
            // the same number. Every column not listed copies itself from the source row.
            string Val(string c) => c switch {
                "Linea" => "(SELECT ISNULL(MAX(Linea),0)+1 FROM dbo.DetalleComandas WITH (UPDLOCK, HOLDLOCK) WHERE IdComanda=@c)",
                "Cantidad" => "@q", "EsRegalo" => "1", "IdPromocionRegalo" => "@p",
                "IdDetalleOrigenRegalo" => "@o",
                "Notas" => "LEFT(LTRIM(RTRIM(ISNULL(Notas,N'') + N' ' + @ley)), 4000)",
                "EsCortesia" => "0", "IdMotivoAjuste" => "NULL", "ImporteCortesia" => "0",
                _ => $"[{c}]"
            };
            // Takes the remaining columns from the original row, so the copy carries over price,
            // article and other data. SCOPE_IDENTITY returns the new regalo row's id. It would be
            // null if the catalog query found nothing copyable and the insert wrote no row.
            using (var i = new SqlCommand($@"INSERT INTO dbo.DetalleComandas ({colsCopia}) SELECT {valsCopia} FROM dbo.DetalleComandas WHERE IdDetalleComanda=@o;
                                                  SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn, tx)) {
                i.Parameters.AddWithValue("@c", idComanda);
                i.Parameters.AddWithValue("@q", piezas);
                i.Parameters.AddWithValue("@p", idPromocion);
                i.Parameters.AddWithValue("@o", p.Id);
                i.Parameters.AddWithValue("@ley", leyenda);
                idRegalo = Convert.ToInt32(i.ExecuteScalar());
            }

            // The original row keeps the rest along with the proportional share of its discount.
            // For example, 4 pieces with descuento 8, giving 1, leave 3 pieces with 6.
            var queda = p.Cantidad - piezas;
            var descQueda = p.Cantidad > 0m ? Math.Round(p.Descuento * queda / p.Cantidad, 2, MidpointRounding.AwayFromZero) : 0m;
            ReescribirLineaEnTx(cnn, tx, p.Id, p.IdArticulo, queda, p.Precio, descQueda, tasa);
        }

        // El regalo, descontado completo: queda en neto cero.
        var descRegalo = Math.Round(piezas * p.Precio, 2, MidpointRounding.AwayFromZero);
        // This runs in both branches: the whole-line regalo and the new copied row both end up at
        // net zero.
        ReescribirLineaEnTx(cnn, tx, idRegalo, p.IdArticulo, piezas, p.Precio, descRegalo, tasa);
    }

    /// <summary>
    /// Pasa a la venta las marcas de regalo de la comanda y registra los usos consumidos de cada
    /// promoción X/Y.
    /// </summary>
    private void SellarRegalosEnVentaEnTx(int idComanda, int idVenta, string referencia, SqlConnection cnn, SqlTransaction tx) {
        // Nothing is sealed if the comanda table lacks the promo columns.
        if (!ColumnasPromoComanda(cnn, tx)) return;
        using (var cmd = new SqlCommand(@"
IF COL_LENGTH('dbo.DetalleVentas','EsRegalo') IS NOT NULL AND COL_LENGTH('dbo.DetalleVentas','IdPromocionRegalo') IS NOT NULL
    EXEC sp_executesql N'UPDATE dv SET dv.EsRegalo = 1, dv.IdPromocionRegalo = dc.IdPromocionRegalo
                         FROM dbo.DetalleVentas dv
                         INNER JOIN dbo.DetalleComandas dc ON dc.IdComanda = @c AND dc.Linea = dv.Linea AND ISNULL(dc.Status,1) <> 5
                         WHERE dv.IdVenta = @v AND ISNULL(dc.IdPromocionRegalo,0) > 0', N'@c INT, @v INT', @c=@c, @v=@v", cnn, tx)) {
            cmd.Parameters.AddWithValue("@c", idComanda);
            cmd.Parameters.AddWithValue("@v", idVenta);
            cmd.ExecuteNonQuery();
        }

        var regalos = new List<(int IdPromo, int IdArt, decimal Cant)>();
        using (var cmd = new SqlCommand(@"SELECT IdPromocionRegalo, IdArticulo, Cantidad FROM dbo.DetalleComandas
                                             WHERE IdComanda=@c AND ISNULL(Status,1) <> 5 AND ISNULL(IdPromocionRegalo,0) > 0", cnn, tx)) {
            cmd.Parameters.AddWithValue("@c", idComanda);
            using var r = cmd.ExecuteReader();
            while (r.Read()) regalos.Add((r.GetInt32(0), r.GetInt32(1), Convert.ToDecimal(r.GetValue(2))));
        }

        // Usos por promoción: las piezas regaladas entre la diferencia de compra y regalo,
        // repartidos entre las líneas de regalo.
        var consumos = new List<PromocionesConsumoService.Consumo>();
        foreach (var porPromo in regalos.GroupBy(r => r.IdPromo)) {
            var p = PromocionesAxBService.ObtenerAB(porPromo.Key);
            // Promotions that can't be found, or where the second value isn't smaller than the
            // first, record no uses.
            if (!p.HasValue || p.Value.Item1 <= p.Value.Item2) continue;
            var unidadParaLlevar = p.Value.Item1 - p.Value.Item2;
            var regalosP = porPromo
                .Select((r, i) => new JuegoAxB.Regalo(i, r.IdArt, r.Cant))
                .ToList();
            // Uses are whole regalo pieces divided by the difference and rounded down. For
            // example, with difference 1 and 2.5 pieces, that gives 2 uses.
            var usos = (int)Math.Floor(regalosP.Sum(x => x.Piezas) / unidadParaLlevar);
            foreach (var (regaloIndex, piezas) in JuegoAxB.RepartirUsos(regalosP, usos, unidadParaLlevar)) {
                // The regaloIndex counts only within this promotion's group, not the whole
                // comanda.
                consumos.Add(new('A', porPromo.Key, regaloIndex, piezas));
            }
        }
        // ConsumirEnTx is called only when at least one use was found.
        if (consumos.Count > 0)
            PromocionesConsumoService.ConsumirEnTx(tx, idVenta, consumos, referencia, Program.UsuarioActual?.IdUsuario);
    }

    private readonly Dictionary<int, (string clasificacion, decimal iva)> _cacheIepsComanda = new();

    private static readonly ConcurrentDictionary<(int, int), (DateTime, (int, int, int)?)> _promoCache = new();

    /// <summary>Cierra como cancelada una comanda vacía (sin líneas activas), como una orden de
    /// mostrador que quedó sin captura. No toca la mesa. Devuelve si cerró algo.</summary>
    public bool DescartarSiVacia(int idComanda) {
        // Ids of zero or less never touch the database.
        if (idComanda <= 0) return false;
        using var cnn = Abrir();
        using var cmd = new SqlCommand($@"
                UPDATE mc
                SET    Status = {(int)StatusComanda.Cancelada}, FechaCierre = {HorarioSistema.SqlAhora()},
                       Observaciones = LEFT(ISNULL(mc.Observaciones, '') + ' | CANCELADA: ' + @m, 500)
                FROM   dbo.MaestroComandas mc
                WHERE  mc.IdComanda = @id AND {ComandaVacia.CondicionSql("mc")};", cnn);
        cmd.Parameters.AddWithValue("@id", idComanda);
        cmd.Parameters.AddWithValue("@m", "Orden de mostrador sin captura");
        // False when the id doesn't exist or the comanda still has lines.
        return cmd.ExecuteNonQuery() > 0;
    }

    private sealed class LineaComanda {
        public int IdComanda;
        public int IdArticulo;
        public int Status;
        public decimal Cantidad;
        public decimal Precio;
        public decimal Descuento;
        public decimal Total;
        public string Articulo = "";
    }

    public sealed record ListaCanal(int? IdLista, string Nombre, bool Activa);

    public sealed record CambioComponentesKit(decimal PrecioAnterior, decimal PrecioNuevo,
                                              decimal CargosAnteriores, decimal CargosNuevos);

    /// <summary>Un extra/modificador con su efecto de precio e insumo ya resueltos.</summary>
    public sealed class ModificadorAplicado {
        public int IdModificador { get; init; }
        public string Nombre { get; init; } = "";
        public TipoModificador Tipo { get; init; }
        public decimal PrecioExtra { get; init; }
        public bool AfectaInventario { get; init; }
        public int? IdArticuloInsumo { get; init; }
        public decimal CantidadDelta { get; init; }
    }

    public sealed class ResultadoCancelacionPartida {
        public IxriZo.Core.Restaurante.CancelacionPartida.Destino Destino { get; init; }

        public string FolioMerma { get; init; }

        /// <summary>
        /// A null or empty folio means no merma was recorded.
        /// </summary>
        public bool RegistroMerma => !string.IsNullOrEmpty(FolioMerma);

        public string AvisoExistencia { get; init; } = string.Empty;
    }

    public sealed class PagoVenta {
        public int IdFormaPago; public decimal Monto; public decimal Propina;
        public bool PropinaPorForma;
        public string Referencia = "";
    }

    /// <summary>
    /// Un descuento a la cuenta con su motivo, porcentaje, importe estimado y total resultante.
    /// </summary>
    public sealed class DescuentoCuentaPlan {
        public int IdMotivoAjuste { get; init; }
        public string Motivo { get; init; } = string.Empty;
        public decimal Porcentaje { get; init; }
        public bool RequiereAutorizacion { get; init; }
        public string Impedimento { get; init; } = string.Empty;
        public string Aviso { get; init; } = string.Empty;
        public decimal ImporteEstimado { get; init; }
        public decimal TotalDespues { get; init; }
    }
}
