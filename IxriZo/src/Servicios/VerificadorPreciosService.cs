/*
 * Resolves a scanned code to an article and builds a Resultado with its net price per level and
 * per quantity, the quantity or amount embedded in the code, and any discount offer or A×B
 * promotion that applies. Consultar is the entry point: it opens one connection and calls
 * BuscarArticulo, ObtenerImpuestos, CargarNiveles and CargarVolumen in that order, then works out
 * the scanned total and the offer texts. Most steps log and swallow their own exceptions, leaving
 * their fields at defaults. Anything that reaches the outer catch marks the result as not found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Articulos;
using IxriZo.Consultas;
using IxriZo.Core.Articulos;
using IxriZo.Helpers;
using IxriZo.Precios;
using IxriZo.Ventas;
using IxriZo.Core.Ventas;

namespace IxriZo.Servicios
{
    /// <summary>El cálculo del verificador de precios vive
    /// fuera de la ventana WinForms. Esta clase reúne la LÓGICA: consulta el
    /// artículo y sus precios (neto por nivel y por volumen), normaliza la
    /// cantidad escaneada y detecta la promoción/oferta que aplica.
    /// <c>frmVerificadorPrecios</c> queda solo con la presentación.</summary>
    public static class VerificadorPreciosService
    {
        /// <summary>
        /// One price level: PrecioBase as stored in the database, and PrecioNeto after the tax rule
        /// chosen in Consultar.
        /// </summary>
        public sealed class NivelInfo
        {
            public int Nivel;
            public decimal PrecioBase;
            public decimal PrecioNeto;
        }

        // Precio por cantidad: desde N piezas cada una baja al precio que
        // indique PreciosVolumen.
        public sealed class VolumenInfo
        {
            public decimal CantidadMinima;
            public decimal PrecioBase;
            public decimal PrecioNeto;
        }

        /// <summary>
        /// Mutable result that Consultar fills in step by step. BuscarArticulo copies the code data
        /// into it, and the loaders append to Niveles and Volumen.
        /// </summary>
        public sealed class Resultado
        {
            public bool Encontrado;
            public int IdArticulo;
            public string Clave = "";
            public string Nombre = "";
            public string Unidad = "";
            public List<NivelInfo> Niveles = new List<NivelInfo>();
            public List<VolumenInfo> Volumen = new List<VolumenInfo>();
            // Cantidad/total codificados en el código de barras
            public decimal CantidadEmbebida;
            /// <summary>
            /// When true, the code carries a money amount in MontoEmbebido instead of a quantity,
            /// and the scanned total is taken directly from that amount.
            /// </summary>
            public bool EsMonto;
            public decimal MontoEmbebido;
            /// <summary>
            /// Stays null unless a positive quantity can be derived and a level price exists; see
            /// the branch after the loaders in Consultar.
            /// </summary>
            public decimal? CantidadEscaneada;
            public decimal? TotalEscaneado;
            // Factor de conversión del código (EAN de empaque).
            public decimal FactorEquivalente = 1m;
            // Descripción del artículo desactivado que el código
            // resolvió, para avisarlo.
            public string AvisoDesactivado = "";
            // Promoción (oferta) que aplica a este artículo, si la hay.
            public string Oferta;
            // Promoción A×B (lleva X paga Y): aviso aparte de la
            // oferta de descuento.
            public string Promocion;
        }

        /// <summary>
        /// A null or whitespace code returns an unfound Resultado without touching the database.
        /// </summary>
        public static Resultado Consultar(string codigo, int idTienda, int idAlmacen)
        {
            var r = new Resultado();
            if (string.IsNullOrWhiteSpace(codigo)) return r;
            codigo = codigo.Trim();

            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                // An unresolved code returns here, where only AvisoDesactivado may be set.
                if (!BuscarArticulo(cnn, codigo, r)) return r;

                var (iva, iepsTasa, precioYaNeto) = ObtenerImpuestos(cnn, r.IdArticulo);
                // If the stored price already includes tax, it is only rounded to two decimals;
                // otherwise IVA and IEPS are applied. Both loaders receive this function, so
                // levels and volume prices follow the same rule.
                decimal Neto(decimal precioBase) => precioYaNeto
                    ? Math.Round(precioBase, 2)
                    : CalculosPrecio.AplicarImpuestos(precioBase, iva, iepsTasa);

                CargarNiveles(cnn, r, Neto);
                CargarVolumen(cnn, r, Neto);

                // Precio por cantidad y código trae cantidad/monto
                var precioBaseNivel1 = r.Niveles.Count > 0 ? r.Niveles[0].PrecioNeto : 0m;
                // precioBaseNivel1 is the net price of the lowest level number loaded, or 0 if
                // there are none. An embedded amount wins over any quantity logic.
                if (r.EsMonto && r.MontoEmbebido > 0)
                {
                    r.TotalEscaneado = Math.Round(r.MontoEmbebido, 2);
                }
                else
                {
                    // Example: with CantidadEmbebida 0 and FactorEquivalente 12, cantCodigo is 12.
                    // With CantidadEmbebida 2 and factor 6, it is 12 as well, and at a net price
                    // of 10.50 the total is 126.00. With factor 1 and no embedded quantity,
                    // cantCodigo stays 0.
                    var cantCodigo = r.CantidadEmbebida > 0 ? r.CantidadEmbebida : 0m;
                    // Un EAN de empaque trae su equivalencia, y el verificador
                    // muestra la conversión que aplica.
                    if (r.FactorEquivalente != 1m)
                        cantCodigo = (cantCodigo > 0 ? cantCodigo : 1m) * r.FactorEquivalente;
                    // Without a positive level price, CantidadEscaneada and TotalEscaneado remain
                    // null even when a quantity exists.
                    if (cantCodigo > 0 && precioBaseNivel1 > 0)
                    {
                        r.CantidadEscaneada = cantCodigo;
                        r.TotalEscaneado = Math.Round(precioBaseNivel1 * cantCodigo, 2);
                    }
                }

                // Cálculo de la promoción (oferta) que aplica, si la hay, con el
                // MISMO motor que el carrito en venta (OfertasService + OfertaDescuento).
                var nivelOferta = r.Niveles.Count > 0 ? r.Niveles[0].Nivel : 1;
                // The first loaded level drives the offer lookup. When there are no levels, or
                // that level is not positive, level 1 is used.
                if (nivelOferta <= 0) nivelOferta = 1;
                // El candado del artículo.
                bool noDescuento = false;
                // If the article cache lookup fails, noDescuento stays false, so offers are still
                // evaluated.
                try { noDescuento = ArticuloCache.Obtener(r.IdArticulo).NoPermiteDescuento; }
                catch (Exception exNoDesc) { AppLogger.Debug("[VerificadorPrecios] ficha: " + exNoDesc.Message); }

                bool hayOfertaMas = false;
                if (!noDescuento && OfertasCajaConfig.AplicaOfertas)
                {
                    try
                    {
                        var candidatas = OfertasService.ObtenerCandidatas(
                            r.IdArticulo, idTienda, idAlmacen, nivelOferta);
                        // Candidates get each level's net price from r.Niveles, and a level that
                        // was not loaded maps to 0.
                        OfertasService.HidratarNiveles(candidatas, n =>
                            r.Niveles.FirstOrDefault(x => x.Nivel == n)?.PrecioNeto ?? 0m);

                        // Sin totales fiscales por línea en el verificador.
                        var fiscal = new FiscalOferta(
                            TasaIva: 0m,
                            IepsTasa: 0m, IepsCuota: 0m, PrecioIncluyeImpuesto: false);

                        // Zero tax rates with PrecioIncluyeImpuesto false make Elegir work on
                        // precioBaseNivel1 as given, which is already net.
                        var oferta = OfertaDescuento.Elegir(candidatas, precioBaseNivel1, fiscal);
                        if (oferta != null)
                        {
                            // Setting this flag means the A×B promotion below is skipped when a
                            // discount offer was chosen.
                            hayOfertaMas = true;
                            var cand = candidatas.FirstOrDefault(c => c.IdOferta == oferta.IdOferta);
                            // Monto offers show the candidate's unit net discount, or 0 when no
                            // candidate matches the chosen IdOferta. Nivel offers show the final
                            // price and percentage. Any other type shows the candidate's
                            // percentage, falling back to DescuentoPct.
                            r.Oferta = oferta.Tipo == TipoDescuentoOferta.Monto
                                ? $"OFERTA: ${(cand?.MontoNetoUnitario ?? 0m):N2} de descuento"
                                : oferta.Tipo == TipoDescuentoOferta.Nivel
                                    ? $"OFERTA: ${oferta.PrecioBaseFinal:N2} ({oferta.DescuentoPct:N0}% menos)"
                                    : $"OFERTA: {(cand?.Porcentaje ?? oferta.DescuentoPct):N0}% de descuento";
                        }
                    }
                    catch (Exception ex) { AppLogger.Debug("[VerificadorPrecios] oferta: " + ex.Message); }
                }

                // Promoción A×B: el beneficio es por CANTIDAD del producto (lleva 4,
                // paga 3), así que el aviso no depende del precio neto (paridad
                // con el carrito en venta).
                if (!noDescuento && !hayOfertaMas && OfertasCajaConfig.AplicaPromociones)
                {
                    try
                    {
                        var ab = PromocionesAxBService.ObtenerPromocionAxB(
                            r.IdArticulo, idTienda, idAlmacen, nivelOferta);
                        // A promotion is shown only when a value was returned with A greater than
                        // 0, and B is printed as it came back.
                        if (ab.HasValue && ab.Value.A > 0)
                            r.Promocion = $"PROMOCIÓN: lleva {ab.Value.A}, paga {ab.Value.B}";
                    }
                    catch (Exception ex) { AppLogger.Debug("[VerificadorPrecios] promo: " + ex.Message); }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[VerificadorPrecios] " + ex.Message);
                // Encontrado is forced to false even when the article was found earlier, while
                // prices already loaded stay in the result.
                r.Encontrado = false;
            }

            return r;
        }

        // ---------- Acceso a datos

        private static bool BuscarArticulo(SqlConnection cnn, string codigo, Resultado r)
        {
            // Buscador UNIFICADO: mismo criterio que el mostrador y el capturista.
            var res = new ArticuloBuscadorPos.Resultado();
            // The resolver fills res, and this method copies its fields into r only on success.
            ArticuloBuscadorPos.Resolver(cnn, codigo, res);
            if (!res.Encontrado)
            {
                // Código inactivo — el verificador no tiene qué
                // mostrar como precio, pero avisa de qué artículo es.
                if (res.EquivalenteDesactivado)
                    r.AvisoDesactivado = CodigoEquivalente.AvisoDesactivado(
                        codigo, res.ClaveDesactivado, res.NombreDesactivado, conCamino: true);
                return false;
            }

            r.Encontrado = true;
            r.IdArticulo = res.IdArticulo;
            r.Clave = res.Clave;
            r.Nombre = res.Nombre;
            r.Unidad = res.Unidad;
            r.CantidadEmbebida = res.CantidadEmbebida;
            r.EsMonto = res.EsMonto;
            r.MontoEmbebido = res.MontoEmbebido;
            r.FactorEquivalente = res.FactorEquivalente;
            return true;
        }

        /// <summary>
        /// Returns tax rates as fractions plus whether the stored price already includes tax. When
        /// taxes are disabled it returns zeros and false, so Neto applies zero rates. A query
        /// failure returns the defaults read so far.
        /// </summary>
        private static (decimal iva, decimal iepsTasa, bool precioYaNeto) ObtenerImpuestos(SqlConnection cnn, int idArticulo)
        {
            decimal iva = 0m, iepsTasa = 0m;
            bool precioYaNeto = false;
            // Con los impuestos desactivados no se leen tasas del artículo.
            if (!PrecioNetoSqlHelper.ImpuestosHabilitados()) return (0m, 0m, false);
            try
            {
                // When the article has a tax scheme, the scheme's IVA takes precedence over the
                // article's own; without one, the article's IVA comes first. For IEPS the
                // article's rate always comes first.
                using var cmd = new SqlCommand(@"
SELECT TOP 1
       ISNULL(a.PrecioIncluyeImpuesto, 0) AS YaNeto,
       ISNULL(a.Exento, 0)                AS Exento,
       CASE WHEN a.IdEsquemaImpuesto IS NOT NULL
            THEN COALESCE(TRY_CONVERT(decimal(18,6), e.TasaIVA), TRY_CONVERT(decimal(18,6), a.TasaIVA))
            ELSE COALESCE(TRY_CONVERT(decimal(18,6), a.TasaIVA), TRY_CONVERT(decimal(18,6), e.TasaIVA)) END AS Iva,
       COALESCE(TRY_CONVERT(decimal(18,6), a.TasaIEPS), TRY_CONVERT(decimal(18,6), e.TasaIEPS)) AS Ieps
FROM dbo.Articulos a
LEFT JOIN dbo.EsquemasImpuesto e ON e.IdEsquemaImpuesto = a.IdEsquemaImpuesto
WHERE a.IdArticulo = @id", cnn);
                cmd.Parameters.AddWithValue("@id", idArticulo);
                using var rd = cmd.ExecuteReader();
                if (rd.Read())
                {
                    precioYaNeto = rd["YaNeto"] != DBNull.Value && Convert.ToInt32(rd["YaNeto"]) == 1;
                    // An exempt article keeps IVA at 0, but IEPS is still read below.
                    if (!(rd["Exento"] != DBNull.Value && Convert.ToInt32(rd["Exento"]) == 1))
                    {
                        if (rd["Iva"] != DBNull.Value)
                        {
                            iva = Convert.ToDecimal(rd["Iva"]);
                            // Rates above 1 are treated as percentages, so 16 becomes 0.16, while
                            // 0.16 is kept as it is.
                            if (iva > 1m) iva /= 100m;
                        }
                    }
                    if (rd["Ieps"] != DBNull.Value)
                    {
                        iepsTasa = Convert.ToDecimal(rd["Ieps"]);
                        if (iepsTasa > 1m) iepsTasa /= 100m;
                    }
                }
            }
            catch (Exception ex) { AppLogger.Debug("[VerificadorPrecios] impuestos: " + ex.Message); }
            return (iva, iepsTasa, precioYaNeto);
        }

        /// <summary>
        /// Adds one NivelInfo per price level using the lowest active price valid from one piece.
        /// If no such row exists, it falls back to the article's PrecioVenta.
        /// </summary>
        private static void CargarNiveles(SqlConnection cnn, Resultado r, Func<decimal, decimal> neto)
        {
            // Un precio por nivel: el menor de los renglones activos que aplican
            // desde una pieza (CantidadMinima <= 1).
            try
            {
                using var cmd = new SqlCommand(@"
SELECT NivelPrecio, MIN(Precio) AS Precio
FROM dbo.Precios
WHERE ArticuloId = @id AND ISNULL(Activo,1) = 1 AND ISNULL(CantidadMinima,1) <= 1
GROUP BY NivelPrecio
ORDER BY NivelPrecio", cnn);
                cmd.Parameters.AddWithValue("@id", r.IdArticulo);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    if (rd["Precio"] == DBNull.Value) continue;
                    var p = Convert.ToDecimal(rd["Precio"]);
                    // A null NivelPrecio is treated as level 1.
                    int nv = rd["NivelPrecio"] == DBNull.Value ? 1 : Convert.ToInt32(rd["NivelPrecio"]);
                    r.Niveles.Add(new NivelInfo { Nivel = nv, PrecioBase = p, PrecioNeto = neto(p) });
                }
            }
            catch (Exception ex) { AppLogger.Debug("[VerificadorPrecios] niveles: " + ex.Message); }

            // Sin precios declarados: el artículo se vende a PrecioVenta.
            if (r.Niveles.Count == 0)
            {
                try
                {
                    using var cmd = new SqlCommand("SELECT TOP 1 ISNULL(PrecioVenta,0) FROM dbo.Articulos WHERE IdArticulo=@id", cnn);
                    cmd.Parameters.AddWithValue("@id", r.IdArticulo);
                    var p = cmd.ExecuteScalar() is object v && v != DBNull.Value ? Convert.ToDecimal(v) : 0m;
                    // The fallback level is added only for a positive PrecioVenta, so an article
                    // with no price ends up with no levels.
                    if (p > 0) r.Niveles.Add(new NivelInfo { Nivel = 1, PrecioBase = p, PrecioNeto = neto(p) });
                }
                catch (Exception ex) { AppLogger.Debug("[VerificadorPrecios] base: " + ex.Message); }
            }
        }

        /// <summary>
        /// Loads active quantity breaks with a positive minimum, in ascending CantidadMinima. It
        /// does nothing when dbo.PreciosVolumen does not exist.
        /// </summary>
        private static void CargarVolumen(SqlConnection cnn, Resultado r, Func<decimal, decimal> neto)
        {
            try
            {
                if (!TablaExiste(cnn, "PreciosVolumen")) return;
                using var cmd = new SqlCommand(@"
SELECT CantidadMinima, Precio
FROM dbo.PreciosVolumen
WHERE IdArticulo = @id AND ISNULL(Activo,1) = 1 AND ISNULL(CantidadMinima,0) > 0
ORDER BY CantidadMinima", cnn);
                cmd.Parameters.AddWithValue("@id", r.IdArticulo);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    if (rd["Precio"] == DBNull.Value) continue;
                    var p = Convert.ToDecimal(rd["Precio"]);
                    decimal min = rd["CantidadMinima"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["CantidadMinima"]);
                    r.Volumen.Add(new VolumenInfo
                    {
                        CantidadMinima = min, PrecioBase = p, PrecioNeto = neto(p)
                    });
                }
            }
            catch (Exception ex) { AppLogger.Debug("[VerificadorPrecios] volumen: " + ex.Message); }
        }

        /// <summary>
        /// Checks with OBJECT_ID and type 'U' whether dbo.&lt;tabla&gt; exists as a user table, and
        /// returns false on any error.
        /// </summary>
        private static bool TablaExiste(SqlConnection cnn, string tabla)
        {
            try
            {
                using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL THEN 0 ELSE 1 END", cnn);
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }

    }
}
