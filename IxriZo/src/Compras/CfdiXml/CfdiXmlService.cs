/*
 * Turns a stamped CFDI 4.0 invoice XML into a purchase in the WMS database. ParsearXmlAsync reads
 * the file into a CfdiComprobante, and ConvertirAPesos can restate it in pesos.
 * BuscarProveedorAsync finds the supplier by RFC. BuscarCoincidenciasAsync links each concept to
 * an article: first by code, then through AI suggestions, then by SAT key or description.
 * GuardarMapeosAsync learns the supplier's codes, UuidYaImportadoAsync checks for duplicates, and
 * GenerarCompraAsync writes the header, lines, inventory, import log and payables in one
 * transaction. Optional columns are probed at run time, and a lock-guarded static article catalog
 * is cached for 15 minutes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Clientes;
using IxriZo.Compras;
using IxriZo.Configuracion;
using IxriZo.Servicios;
using IxriZo.CFDI;
using IxriZo.Cajas;
using IxriZo.CuentasPorPagar;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Core.Articulos;
using IxriZo.Core.Compras;
using IxriZo.Core.Datos;
using IxriZo.Proveedores;

namespace IxriZo.Compras.CfdiXml
{
    // =========================================================================
    // CfdiXmlService — parsea un XML CFDI 4.0 y genera la compra del WMS
    // =========================================================================
    public sealed class CfdiXmlService
    {
        private const int CodigosPorConsulta = 400;

        /// <summary>
        /// Namespace of the CFDI 4 elements. Element lookups prefix it, while the attributes read
        /// from those elements are unqualified.
        /// </summary>
        private static readonly XNamespace NsCfdi =
            "http://www.sat.gob.mx/cfd/4";
        /// <summary>
        /// Namespace of the stamp element, which is only looked for as a child of Complemento.
        /// </summary>
        private static readonly XNamespace NsTfd =
            "http://www.sat.gob.mx/TimbreFiscalDigital";

        // Caché del catálogo de artículos (rara vez cambia): evita releer la
        // tabla completa en cada XML importado. TTL 15 min; se invalida con
        // InvalidarCatalogoCacheArticulos.
        private static List<ArticuloInfo> _catalogoCache = null;
        /// <summary>
        /// Expiry is compared against DateTime.UtcNow; MinValue makes the cache count as expired
        /// until the first load.
        /// </summary>
        private static DateTime _catalogoCacheExpira = DateTime.MinValue;
        /// <summary>
        /// Guards the list and its expiry together, so a reader never pairs a new list with an old
        /// expiry or the reverse.
        /// </summary>
        private static readonly object _catalogoLock = new();

        /// <summary>
        /// Reexpresa el CFDI en pesos usando el tipo de cambio, para que el WMS
        /// (en MXN) reciba un comprobante cuadrado: encabezado en $ y cada
        /// renglón en $. Las cantidades y los NO de parte no se tocan.
        /// El UUID sigue siendo el del CFDI original — la conversión es interna.
        /// </summary>
        internal static void ConvertirAPesos(CfdiComprobante cfdi, decimal tipoCambio,
                                             MonedaProveedor.FuenteTipoCambio fuente)
        {
            // Makes the conversion idempotent: without this guard a second call would multiply
            // every amount by the rate again.
            if (cfdi.ConvertidoAPesos) return;
            // A zero or negative rate is rejected before any field is touched, so the comprobante
            // is left unchanged.
            if (tipoCambio <= 0)
                throw new ArgumentOutOfRangeException(nameof(tipoCambio), "El tipo de cambio debe ser mayor a cero.");

            // One amount set per concept, in Conceptos order. The IEPS figure is passed only when
            // it is a per-unit quota, which is a currency amount; a Tasa is a plain ratio and is
            // sent as 0 so it is never scaled.
            var conceptos = cfdi.Conceptos.Select(c => new MonedaProveedor.ConceptoImportes(
                c.ValorUnitario, c.Importe, c.Descuento,
                c.IvaImporte, c.IepsImporte, c.RetencionImporte,
                c.IepsEsCuota ? c.IepsTasaOCuota : 0m)).ToList();

            // Header and lines are converted in one call, so the converted lines can be balanced
            // against the converted header rather than each being rounded on its own.
            var enPesos = MonedaProveedor.ConvertirComprobante(
                new MonedaProveedor.ComprobanteImportes(
                    cfdi.SubTotal, cfdi.TotalImpuestosTrasladados,
                    cfdi.TotalImpuestosRetenidos, cfdi.Total),
                conceptos, tipoCambio);

            // The results are copied back by index, which relies on enPesos.Conceptos having the
            // same count and order as cfdi.Conceptos.
            for (int i = 0; i < cfdi.Conceptos.Count; i++)
            {
                var c = cfdi.Conceptos[i];
                var d = enPesos.Conceptos[i];
                c.ValorUnitario     = d.ValorUnitario;
                c.Importe           = d.Importe;
                c.Descuento         = d.Descuento;
                c.IvaImporte        = d.Iva;
                c.IepsImporte       = d.Ieps;
                c.RetencionImporte  = d.Retencion;
                // Only a quota is rewritten; a rate keeps its original value because it is
                // unitless.
                if (c.IepsEsCuota) c.IepsTasaOCuota = d.IepsCuota;
            }

            cfdi.SubTotal                  = enPesos.Encabezado.SubTotal;
            cfdi.TotalImpuestosTrasladados = enPesos.Encabezado.Trasladados;
            cfdi.TotalImpuestosRetenidos   = enPesos.Encabezado.Retenidos;
            cfdi.Total                     = enPesos.Encabezado.Total;
            // TotalMoneda keeps the total in the invoice's own currency. InsertarCabecera, the
            // payable entry and the import log read it later.
            cfdi.TotalMoneda               = enPesos.TotalMoneda;
            cfdi.TipoCambioAplicado        = tipoCambio;
            cfdi.FuenteTipoCambio          = MonedaProveedor.Texto(fuente);
            // The flag is set after every amount is replaced. InsertarCabecera and
            // GenerarCompraInterno check it to decide whether to write currency columns and
            // currency data on the payable.
            cfdi.ConvertidoAPesos          = true;
        }

        // ---------------------------------------------------------------------
        // 1. Parsear XML CFDI 4.0
        // ---------------------------------------------------------------------
        public async Task<CfdiComprobante> ParsearXmlAsync(string rutaArchivo)
        {
            // Parsing runs on the thread pool. File and XML errors surface as exceptions when the
            // task is awaited.
            return await Task.Run(() => ParsearXmlInterno(rutaArchivo));
        }

        private static CfdiComprobante ParsearXmlInterno(string rutaArchivo)
        {
            // Raw bytes are read instead of text so TextoDelXml can later decode them with the
            // encoding the document itself declares.
            return ParsearBytes(File.ReadAllBytes(rutaArchivo));
        }

        internal static CfdiComprobante ParsearXmlTexto(string xml)
        {
            // Lets an XML already held in memory go through the same byte-based path as a file.
            return ParsearBytes(System.Text.Encoding.UTF8.GetBytes(xml));
        }

        /// <summary>
        /// Order matters here. The document is loaded, then the root and version are checked, then
        /// header and tax totals are read. Next the UUID is required, then the concepts are read
        /// and at least one is required. Only then is the Recibido snapshot built, so a rejected
        /// document never gets one.
        /// </summary>
        private static CfdiComprobante ParsearBytes(byte[] bytes)
        {
            XDocument doc;
            // Loading from a stream lets XDocument pick the encoding from the BOM or the XML
            // declaration.
            using (var fs = new MemoryStream(bytes))
                doc = XDocument.Load(fs);

            // An empty or root-less document stops here with a readable message instead of a null
            // reference later.
            var root = doc.Root
                ?? throw new InvalidOperationException("El archivo XML no tiene elemento raíz.");

            // Verificar que es CFDI
            if (root.Name.LocalName != "Comprobante")
                throw new InvalidOperationException(
                    $"El XML no es un comprobante CFDI (elemento raíz: '{root.Name.LocalName}').");

            // A missing Version becomes "", which fails the check below and produces an error that
            // shows an empty version.
            string version = (string)root.Attribute("Version") ?? "";
            if (!version.StartsWith("4"))
                throw new InvalidOperationException(
                    $"Solo se soporta CFDI versión 4.0 (versión encontrada: {version}).");

            // A missing section yields null. Every attribute read below uses ?. and ??, so that
            // section's fields become "" instead of throwing.
            var emisor    = root.Element(NsCfdi + "Emisor");
            var receptor  = root.Element(NsCfdi + "Receptor");
            var conceptos = root.Element(NsCfdi + "Conceptos");
            var complemto = root.Element(NsCfdi + "Complemento");
            // Null when Complemento is missing or has no stamp; the UUID check further down then
            // rejects the document.
            var tfd       = complemto?.Element(NsTfd + "TimbreFiscalDigital");

            // Moneda defaults to MXN when absent. DecimalAttr returns 0 for a missing or
            // unparseable TipoCambio, and the pattern turns anything not above zero into null:
            // TipoCambio="17.25" gives 17.25, while "0" or no attribute gives null.
            var cfdi = new CfdiComprobante
            {
                Version      = version,
                Fecha        = (string)root.Attribute("Fecha") ?? "",
                Serie        = (string)root.Attribute("Serie") ?? "",
                Folio        = (string)root.Attribute("Folio") ?? "",
                SubTotal     = DecimalAttr(root, "SubTotal"),
                Total        = DecimalAttr(root, "Total"),
                Moneda       = (string)root.Attribute("Moneda") ?? "MXN",
                TipoCambioXml = DecimalAttr(root, "TipoCambio") is var tc && tc > 0 ? tc : (decimal?)null,
                FormaPago    = (string)root.Attribute("FormaPago") ?? "",
                MetodoPago   = (string)root.Attribute("MetodoPago") ?? "",
                EmisorRFC    = (string)emisor?.Attribute("Rfc") ?? "",
                EmisorNombre = (string)emisor?.Attribute("Nombre") ?? "",
                EmisorRegimen= (string)emisor?.Attribute("RegimenFiscal") ?? "",
                ReceptorRFC  = (string)receptor?.Attribute("Rfc") ?? "",
                ReceptorNombre=(string)receptor?.Attribute("Nombre") ?? "",
                UUID         = (string)tfd?.Attribute("UUID") ?? "",
                FechaTimbrado= (string)tfd?.Attribute("FechaTimbrado") ?? "",
                NoCertificadoSAT = (string)tfd?.Attribute("NoCertificadoSAT") ?? "",
            };

            // Header tax totals are optional; without the Impuestos element all of them stay 0.
            var impuestosEl = root.Element(NsCfdi + "Impuestos");
            if (impuestosEl != null)
            {
                // Missing totals read as 0, so a document without retentions has
                // TotalImpuestosRetenidos = 0.
                cfdi.TotalImpuestosTrasladados = DecimalAttr(impuestosEl, "TotalImpuestosTrasladados");
                cfdi.TotalImpuestosRetenidos   = DecimalAttr(impuestosEl, "TotalImpuestosRetenidos");

                // Transfers are summed per tax code because one tax can appear once per rate. Two
                // IVA transfers of 160.00 and 0.00 give IvaTrasladadoComprobante = 160.00. Codes
                // other than 002 and 003 are ignored.
                var traslados = impuestosEl.Element(NsCfdi + "Traslados")
                                          ?.Elements(NsCfdi + "Traslado");
                if (traslados != null)
                    foreach (var t in traslados)
                    {
                        string imp = (string)t.Attribute("Impuesto") ?? "";
                        if (imp == "002") cfdi.IvaTrasladadoComprobante += DecimalAttr(t, "Importe");
                        else if (imp == "003") cfdi.IepsTrasladadoComprobante += DecimalAttr(t, "Importe");
                    }

                // Retentions are split into IVA (002), ISR (001) and IEPS (003) totals; any other
                // code is not counted.
                var retenciones = impuestosEl.Element(NsCfdi + "Retenciones")
                                            ?.Elements(NsCfdi + "Retencion");
                if (retenciones != null)
                    foreach (var r in retenciones)
                    {
                        string imp = (string)r.Attribute("Impuesto") ?? "";
                        if (imp == "002") cfdi.IvaRetenidoComprobante += DecimalAttr(r, "Importe");
                        else if (imp == "001") cfdi.IsrRetenidoComprobante += DecimalAttr(r, "Importe");
                        else if (imp == "003") cfdi.IepsRetenidoComprobante += DecimalAttr(r, "Importe");
                    }
            }

            // Header-level discount; 0 when the attribute is absent.
            cfdi.DescuentoComprobante = DecimalAttr(root, "Descuento");
            // Missing TipoDeComprobante is stored as "".
            cfdi.TipoComprobante = (string)root.Attribute("TipoDeComprobante") ?? "";

            // The local-taxes complement is matched by local name only, so it is found whatever
            // namespace prefix it uses.
            var implocDeFactura = complemto != null
                ? complemto.Elements().FirstOrDefault(e => e.Name.LocalName == "ImpuestosLocales")
                : null;
            // Records whether local taxes exist, separately from their amounts, which can
            // legitimately be 0.
            cfdi.ImpuestosLocales = implocDeFactura != null;
            if (implocDeFactura != null)
            {
                // The attribute names keep the spelling the complement uses, with a lowercase
                // "de"; missing values read as 0.
                cfdi.LocalesTrasladados = DecimalAttr(implocDeFactura, "TotaldeTraslados");
                cfdi.LocalesRetenidos = DecimalAttr(implocDeFactura, "TotaldeRetenciones");
            }

            // Unstamped documents are rejected before the concepts are read, since the UUID drives
            // duplicate checks and all later registrations.
            if (string.IsNullOrWhiteSpace(cfdi.UUID))
                throw new InvalidOperationException(
                    "El XML no contiene el Timbre Fiscal Digital (UUID). Verifique que sea un CFDI timbrado.");

            // Parsear conceptos
            if (conceptos != null)
            {
                // Only direct Concepto children in the CFDI namespace are read; each one becomes
                // one CfdiConcepto, keeping document order.
                foreach (var conceptoEl in conceptos.Elements(NsCfdi + "Concepto"))
                {
                    var c = new CfdiConcepto
                    {
                        ClaveProdServ    = (string)conceptoEl.Attribute("ClaveProdServ") ?? "",
                        NoIdentificacion = (string)conceptoEl.Attribute("NoIdentificacion") ?? "",
                        Cantidad         = DecimalAttr(conceptoEl, "Cantidad"),
                        ClaveUnidad      = (string)conceptoEl.Attribute("ClaveUnidad") ?? "",
                        Unidad           = (string)conceptoEl.Attribute("Unidad") ?? "",
                        Descripcion      = (string)conceptoEl.Attribute("Descripcion") ?? "",
                        ValorUnitario    = DecimalAttr(conceptoEl, "ValorUnitario"),
                        Importe          = DecimalAttr(conceptoEl, "Importe"),
                        Descuento        = DecimalAttr(conceptoEl, "Descuento"),
                    };

                    // Impuestos del concepto
                    ParsearImpuestosConcepto(conceptoEl, c);

                    // The concept's position in this list is its index everywhere later, including
                    // ConvertirAPesos and the AI suggestion indices.
                    cfdi.Conceptos.Add(c);
                }
            }

            // An empty or missing Conceptos element aborts the parse, so callers can assume at
            // least one concept.
            if (cfdi.Conceptos.Count == 0)
                throw new InvalidOperationException("El CFDI no contiene conceptos.");

            // Para el rechazo y el duplicado: lo que SÍ entendimos del
            // comprobante, se guarda aparte.
            // El UUID se normaliza igual que cuando se guarda.
            cfdi.Recibido = new CfdiRecibido(
                UuidCfdi.Normalizar(cfdi.UUID) ?? cfdi.UUID,
                version,
                (string)root.Attribute("TipoDeComprobante") ?? "",
                cfdi.EmisorRFC, cfdi.EmisorNombre, cfdi.EmisorRegimen,
                cfdi.ReceptorRFC, cfdi.ReceptorNombre,
                (string)receptor?.Attribute("UsoCFDI") ?? "",
                cfdi.Serie, cfdi.Folio,
                FechaCfdi(cfdi.Fecha), FechaCfdi(cfdi.FechaTimbrado),
                cfdi.NoCertificadoSAT,
                cfdi.SubTotal, DecimalAttr(root, "Descuento"),
                cfdi.TotalImpuestosTrasladados, cfdi.TotalImpuestosRetenidos, cfdi.Total,
                cfdi.Moneda, cfdi.TipoCambioXml,
                cfdi.MetodoPago, cfdi.FormaPago,
                TextoDelXml(bytes, doc));

            // A fully populated comprobante with at least one concept and a non-blank UUID.
            return cfdi;
        }

        /// <summary>Fecha del CFDI; null si no se puede leer.</summary>
        private static DateTime? FechaCfdi(string texto)
            => DateTime.TryParse(texto, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out var f) ? f : null;

        /// <summary>
        /// El XML tal como se leyó del disco, para guardarlo íntegro.
        ///
        /// No es <c>doc.ToString()</c>: eso regeneraría el documento con su
        /// propio encoding, y un CFDI guardado así no casa byte a byte con el del
        /// emisor.
        /// </summary>
        private static string TextoDelXml(byte[] bytes, XDocument doc)
        {
            // Fallback decoding is UTF-8 without a BOM, used when there is no declaration or its
            // encoding name is unknown.
            System.Text.Encoding enc = new System.Text.UTF8Encoding(false);
            // Null when the document has no declaration or the declaration has no encoding
            // attribute.
            var decl = doc.Declaration?.Encoding;
            if (!string.IsNullOrWhiteSpace(decl))
            {
                // Encoding.GetEncoding throws ArgumentException for a name it cannot resolve; that
                // case keeps the UTF-8 fallback.
                try { enc = System.Text.Encoding.GetEncoding(decl); }
                catch (ArgumentException) { /* encoding no soportado: queda UTF-8 */ }
            }
            using var ms = new MemoryStream(bytes);
            // A byte order mark at the start of the bytes takes precedence over the encoding
            // chosen above.
            using var sr = new StreamReader(ms, enc, detectEncodingFromByteOrderMarks: true);
            // The returned text is the source file decoded as is, not re-serialized, so whitespace
            // and attribute order are preserved.
            return sr.ReadToEnd();
        }

        /// <summary>
        /// Reads one concept's taxes into its CfdiConcepto. A concept without Impuestos keeps zero
        /// taxes and TieneIeps = false.
        /// </summary>
        private static void ParsearImpuestosConcepto(XElement concepto, CfdiConcepto c)
        {
            var imps = concepto.Element(NsCfdi + "Impuestos");
            // No taxes on this concept; every tax field keeps its default.
            if (imps == null) return;

            var traslados = imps.Element(NsCfdi + "Traslados");
            if (traslados != null)
            {
                foreach (var t in traslados.Elements(NsCfdi + "Traslado"))
                {
                    string impuesto = (string)t.Attribute("Impuesto") ?? "";
                    // A missing TipoFactor is read as "Tasa", so IEPS is treated as a rate unless
                    // the attribute says "Cuota".
                    string tipoFac  = (string)t.Attribute("TipoFactor") ?? "Tasa";
                    decimal tasa    = DecimalAttr(t, "TasaOCuota");
                    decimal importe = DecimalAttr(t, "Importe");
                    // Rate and amount are assigned, not added. If a concept lists two IVA
                    // transfers, only the last one's rate and amount remain.
                    if (impuesto == "002")
                    {
                        c.IvaTasa    = tasa;
                        c.IvaImporte = importe;
                    }
                    else if (impuesto == "003")
                    {
                        c.TieneIeps       = true;
                        // Case-insensitive: "Cuota" and "CUOTA" both mark the IEPS figure as a
                        // per-unit amount, which ConvertirAPesos then converts.
                        c.IepsEsCuota     = string.Equals(tipoFac, "Cuota", StringComparison.OrdinalIgnoreCase);
                        c.IepsTasaOCuota  = tasa;
                        c.IepsImporte     = importe;
                    }
                }
            }

            var retenciones = imps.Element(NsCfdi + "Retenciones");
            if (retenciones != null)
            {
                // All retentions are summed into one amount regardless of tax code: ISR 10.00 plus
                // IVA 10.67 gives RetencionImporte = 20.67.
                foreach (var r in retenciones.Elements(NsCfdi + "Retencion"))
                    c.RetencionImporte += DecimalAttr(r, "Importe");
            }
        }

        // ---------------------------------------------------------------------
        // 2. Buscar proveedor por RFC
        //
        // Con columnas opcionales: las distintas versiones del WMS usan
        // nombres diferentes.
        // ---------------------------------------------------------------------
        public async Task<ProveedorInfo> BuscarProveedorAsync(string rfc)
        {
            // Runs the synchronous lookup on the thread pool; a null result means no usable
            // supplier was found.
            return await Task.Run(() => BuscarProveedorInterno(rfc));
        }

        private static ProveedorInfo BuscarProveedorInterno(string rfc)
        {
            // A blank RFC returns null without touching the database.
            if (string.IsNullOrWhiteSpace(rfc)) return null;

            // Each lookup opens its own connection, disposed when the method returns.
            using var cnn = SqlConnectionFactory.OpenNew();
            // Column names are probed in the listed order and the first existing one wins; a
            // schema with no RFC column returns null.
            string colRFC = ResolverColumna("Proveedores", "RFC", "rfc", "Rfc", "rfc_proveedor");
            if (colRFC == null) return null;

            string sqlId     = ResolverColumna("Proveedores", "IdProveedor", "id", "id_proveedor");
            string sqlNombre = ResolverColumna("Proveedores", "Nombre", "nombre");
            string sqlClave  = ResolverColumna("Proveedores", "Clave", "clave", "Codigo", "codigo");
            // The id and name columns are required; only the key column may be missing.
            if (sqlId == null || sqlNombre == null) return null;

            // Without a key column, an empty literal is selected as Clave so the reader below
            // always finds that column.
            string selectClave = sqlClave != null
                ? $"[{sqlId}] AS IdProveedor, [{sqlNombre}] AS Nombre, [{colRFC}] AS RFC, [{sqlClave}] AS Clave"
                : $"[{sqlId}] AS IdProveedor, [{sqlNombre}] AS Nombre, [{colRFC}] AS RFC, '' AS Clave";

            // Both sides are trimmed and uppercased, so " abc010101xyz " matches "ABC010101XYZ". A
            // null Activo counts as active, and TOP 1 returns at most one supplier.
            using var cmd = new SqlCommand($@"
SELECT TOP 1 {selectClave}
FROM   dbo.Proveedores
WHERE  UPPER(LTRIM(RTRIM([{colRFC}]))) = UPPER(LTRIM(RTRIM(@RFC)))
  AND  ISNULL(Activo, 1) = 1", cnn);

            // The parameter is normalized the same way in C#; the SQL trims and uppercases it
            // again.
            cmd.Parameters.AddWithValue("@RFC", rfc.Trim().ToUpperInvariant());
            using var rd = cmd.ExecuteReader();
            // Only the first row is read; no row means null.
            if (rd.Read())
                return new ProveedorInfo
                {
                    IdProveedor = Convert.ToInt32(rd["IdProveedor"]),
                    Nombre      = rd["Nombre"]?.ToString() ?? "",
                    RFC         = rd["RFC"]?.ToString() ?? "",
                    Clave       = rd["Clave"]?.ToString() ?? "",
                };
            return null;
        }

        // ---------------------------------------------------------------------
        // 3. Buscar coincidencias: por código, luego la IA y al final por
        //    parecido (clave SAT y descripción).
        // ---------------------------------------------------------------------
        public async Task<List<ConceptoMapeado>> BuscarCoincidenciasAsync(
            List<CfdiConcepto> conceptos, int idProveedor,
            List<ArticuloInfo> catalogo = null)
        {
            // A null list becomes empty. One ConceptoMapeado is created per concept, in the same
            // order, and that order is kept in the returned list.
            var mapeos = (conceptos ?? new List<CfdiConcepto>())
                .Select(c => new ConceptoMapeado { ConceptoXml = c })
                .ToList();

            // The code pass runs first on its own connection without a transaction. It sets
            // BuscarConIA, which decides which rows may go on to the later steps.
            await Task.Run(() =>
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                LigarPorCodigo(cnn, null, mapeos, idProveedor);
            });

            // 1) Sin código: la IA intenta ligarlo, antes de resolver por texto.
            // Lo que ligó queda marcado con Estado = SugerenciaIA ya desde aquí.
            if (catalogo != null && catalogo.Count > 0)
            {
                // Only rows the code decision allowed to continue, and that are still unlinked,
                // are sent for AI suggestions.
                var sinMapear = mapeos
                    .Where(m => m.BuscarConIA && m.IdArticulo <= 0)
                    .ToList();
                // The AI step runs only when a non-empty catalog was supplied and there is
                // something to link.
                if (sinMapear.Count > 0)
                    await AplicarSugerenciasIAAsync(sinMapear, catalogo, idProveedor);
            }

            // Lo que sigue sin mapear → búsqueda por parecido en artículos.
            var pendientes = mapeos.Where(m => m.BuscarConIA && m.IdArticulo <= 0).ToList();
            // Recomputed after the AI step: rows the AI linked now have IdArticulo > 0 and drop
            // out of the similarity search.
            if (pendientes.Count > 0)
            {
                // The similarity search opens a new connection; rows that still match nothing stay
                // unlinked.
                await Task.Run(() =>
                {
                    using var cnn = SqlConnectionFactory.OpenNew();
                    // A null transaction makes every query run on its own.
                    AplicarParecidos(cnn, null, pendientes);
                });
            }

            // Rows keep their input order. Unlinked rows have IdArticulo <= 0 and are skipped by
            // GenerarCompraInterno and GuardarMapeosInterno.
            return mapeos;
        }

        /// <summary>Qué columnas y tablas opcionales tiene el esquema para ligar
        /// un concepto.</summary>
        internal sealed record EsquemaLiga(bool CodigoProveedor, bool Activo, bool CodigoBarras,
                                           bool EnBaja, bool Descontinuado, bool Tallas,
                                           ColumnasEquivalente Equivalentes)
        {
            /// <summary>Las columnas de artículo que entregan los SELECT. Sin la
            /// columna en el esquema, <c>Activo</c>/<c>EnBaja</c>/<c>Descontinuado</c>
            /// llevan un valor fijo.</summary>
            public string ColumnasArticulo =>
                "a.IdArticulo, ISNULL(a.Clave, N'') AS Clave, ISNULL(a.Nombre, N'') AS Nombre, " +
                (Activo         ? "CAST(ISNULL(a.Activo, 1) AS BIT)"         : "CAST(1 AS BIT)")         + " AS Activo, " +
                (EnBaja         ? "CAST(ISNULL(a.EnBaja, 0) AS BIT)"         : "CAST(0 AS BIT)")         + " AS EnBaja, " +
                (Descontinuado  ? "CAST(ISNULL(a.Descontinuado, 0) AS BIT)"  : "CAST(0 AS BIT)")         + " AS Descontinuado";

            /// <summary>El filtro "se compra": activo, no en baja y no
            /// descontinuado.</summary>
            public string FiltroSeCompra =>
                (Activo        ? "ISNULL(a.Activo, 1) = 1"         : "1 = 1") +
                (EnBaja        ? " AND ISNULL(a.EnBaja, 0) = 0"        : "") +
                (Descontinuado ? " AND ISNULL(a.Descontinuado, 0) = 0" : "");
        }

        /// <summary>Liga los conceptos por su código: NO de parte del proveedor,
        /// clave, código de barras, talla o equivalente. Los códigos se consultan en
        /// lotes; la decisión por renglón la toma <see cref="LigaConceptoXml"/>.</summary>
        internal static void LigarPorCodigo(SqlConnection cnn, SqlTransaction tx,
                                            IReadOnlyList<ConceptoMapeado> mapeos, int idProveedor)
        {
            // Trimmed, non-empty codes deduplicated ordinally, so each distinct code is sent only
            // once even when several concepts share it.
            var codigos = mapeos
                .Select(m => (m.ConceptoXml.NoIdentificacion ?? "").Trim())
                .Where(c => c.Length > 0)
                .Distinct(StringComparer.Ordinal)
                .ToList();

            // Hits grouped by the code the SQL returns (k.c), which is the same trimmed text that
            // was sent as a parameter, so the keys match the lookups below.
            var hallados = new Dictionary<string, List<LigaConceptoXml.Hallazgo>>(StringComparer.Ordinal);

            // With no codes there is no schema probe and no query, but every row still gets a
            // decision below with no hits.
            if (codigos.Count > 0)
            {
                // The schema is probed once per call; every batch reuses the result.
                var esq = SondearEsquemaLiga(cnn, tx);

                // Batches of CodigosPorConsulta: 950 codes give starts at 0, 400 and 800, with
                // batch sizes 400, 400 and 150.
                for (int inicio = 0; inicio < codigos.Count; inicio += CodigosPorConsulta)
                {
                    var lote = codigos.Skip(inicio).Take(CodigosPorConsulta).ToList();
                    // ConsultasPorCodigo is a lazy iterator; each query it yields for this batch
                    // size runs against the same batch, adding hits from every lookup route.
                    foreach (var sql in ConsultasPorCodigo(esq, lote.Count, idProveedor))
                        LeerHallazgos(cnn, tx, sql, lote, idProveedor, hallados);
                }
            }

            // Every row gets a decision, including rows with no code. Rows sharing a code share
            // the same list of hits.
            foreach (var c in mapeos)
            {
                string no = (c.ConceptoXml.NoIdentificacion ?? "").Trim();
                hallados.TryGetValue(no, out var aciertos);
                // TryGetValue leaves aciertos null when nothing was found, so Decidir receives
                // null for unmatched or empty codes.
                var d = LigaConceptoXml.Decidir(no, aciertos);
                AplicarDecision(c, d);
            }
        }

        /// <summary>Aplica a un renglón la decisión de la liga por código; sólo
        /// un resultado ligado le asigna el artículo.</summary>
        internal static void AplicarDecision(ConceptoMapeado m, LigaConceptoXml.Decision d)
        {
            // Explanation and flags are copied whatever the result, so unlinked rows still say why
            // and whether they may go to the AI step.
            m.ComoSeLigo     = d.Explicacion;
            m.BuscarConIA    = d.PuedeIrALaIA;
            m.AprenderCodigo = d.AprenderCodigo;
            // Anything other than a linked result with a chosen candidate leaves the article
            // fields unchanged.
            if (d.Resultado != LigaConceptoXml.Resultado.Ligado || d.Elegido == null) return;

            var a = d.Elegido.Articulo;
            // Score 3 with Automatico, the highest: the SAT key gives 2, the description 1 and the
            // AI 0.
            AsignarArticulo(m, new ArticuloInfo
            {
                IdArticulo = a.IdArticulo, Clave = a.Clave, Nombre = a.Nombre,
            }, 3, EstadoMapeo.Automatico);
            // Marks links found through this supplier's own code; GuardarMapeosInterno skips
            // relearning those.
            m.PorCodigoProveedor = a.Via == CodigoOrdenCompra.Via.CodigoProveedor;
            // Size data is only present when the hit came from the size query; other routes leave
            // IdArticuloTalla null and Talla "".
            m.IdArticuloTalla    = d.Elegido.IdArticuloTalla;
            m.Talla              = (d.Elegido.Talla ?? "").Trim();
        }

        /// <summary>Qué columnas hay y cuáles no, sondeado con UNA sola consulta al
        /// servidor.</summary>
        internal static EsquemaLiga SondearEsquemaLiga(SqlConnection cnn, SqlTransaction tx)
        {
            // Each expression yields one 0/1 column. The order is fixed because index i feeds the
            // i-th positional argument of EsquemaLiga below.
            var s = new[]
            {
                "CASE WHEN OBJECT_ID('dbo.ArticulosProveedor','U') IS NOT NULL " +
                    "AND COL_LENGTH('dbo.ArticulosProveedor','CodigoProveedor') IS NOT NULL THEN 1 ELSE 0 END",
                "CASE WHEN COL_LENGTH('dbo.Articulos','Activo') IS NULL         THEN 0 ELSE 1 END",
                "CASE WHEN COL_LENGTH('dbo.Articulos','CodigoBarras') IS NULL   THEN 0 ELSE 1 END",
                "CASE WHEN COL_LENGTH('dbo.Articulos','EnBaja') IS NULL         THEN 0 ELSE 1 END",
                "CASE WHEN COL_LENGTH('dbo.Articulos','Descontinuado') IS NULL  THEN 0 ELSE 1 END",
                // COMPLETA o nada: articuloTalla sin su catálogo no enlaza.
                "CASE WHEN COL_LENGTH('dbo.ArticulosTalla','IdArticuloTalla') IS NOT NULL " +
                    "AND COL_LENGTH('dbo.ArticulosTalla','IdArticulo') IS NOT NULL " +
                    "AND COL_LENGTH('dbo.ArticulosTalla','IdTalla') IS NOT NULL " +
                    "AND COL_LENGTH('dbo.ArticulosTalla','CodigoBarras') IS NOT NULL " +
                    "AND COL_LENGTH('dbo.ArticulosTalla','Activo') IS NOT NULL " +
                    "AND COL_LENGTH('dbo.Tallas','IdTalla') IS NOT NULL " +
                    "AND COL_LENGTH('dbo.Tallas','Valor') IS NOT NULL " +
                    "THEN 1 ELSE 0 END"
            };

            // One flag per expression, filled in the same order as the array.
            var v = new bool[s.Length];
            // All probes run in one SELECT, so the schema costs a single round trip.
            using (var cmd = new SqlCommand("SELECT " + string.Join(", ", s), cnn, tx))
            {
                cmd.CommandTimeout = 30;
                using var rd = cmd.ExecuteReader();
                // A SELECT without FROM always returns exactly one row, so the result of Read is
                // not checked.
                rd.Read();
                // Each column becomes true only when it equals 1.
                for (int i = 0; i < s.Length; i++) v[i] = Convert.ToInt32(rd[i]) == 1;
            }

            // Equivalents are detected separately. Their detection can return null, which
            // ConsultasPorCodigo treats as having no equivalents table.
            return new EsquemaLiga(v[0], v[1], v[2], v[3], v[4], v[5],
                                   IxriZo.Articulos.EquivalentesService.Detectar(cnn, tx));
        }

        /// <summary>Una consulta por cada vía de búsqueda del código. Talla siempre
        /// vacía (CAST) salvo en la consulta por talla.</summary>
        internal static IEnumerable<string> ConsultasPorCodigo(EsquemaLiga esq, int cuantos, int idProveedor)
        {
            // Builds a derived table with one row per parameter. For cuantos = 3 it is "(VALUES
            // (@k0), (@k1), (@k2)) AS k(c)". The parameter count must match the batch that
            // LeerHallazgos binds.
            var valores = "(VALUES " + string.Join(", ", Enumerable.Range(0, cuantos).Select(i => $"(@k{i})")) + ") AS k(c)";
            // Every query selects the same article columns, so LeerHallazgos can read all of them
            // with one routine.
            var cols = esq.ColumnasArticulo;
            // Una sentencia por vía: cada SELECT lleva sus propios JOIN y las
            // tablas opcionales sólo se tocan cuando el esquema las tiene.

            const int PorTabla = (int)CodigoOrdenCompra.Via.CodigoProveedor;

            // The supplier-code route runs only when the table and its column exist and a supplier
            // id is known. Both sides are uppercased and the table side is trimmed, so "ab-1"
            // matches " AB-1". This is the only query that uses @Prov.
            if (esq.CodigoProveedor && idProveedor > 0) yield return
$@"SELECT k.c AS Codigo, {PorTabla} AS Via, {cols}, CAST(NULL AS INT) AS IdArticuloTalla, CAST(N'' AS NVARCHAR(100)) AS Talla, CAST(1 AS DECIMAL(18,4)) AS Factor, 1 AS EsActivo
FROM {valores}
JOIN dbo.ArticulosProveedor ap ON ap.IdProveedor = @Prov
     AND UPPER(LTRIM(RTRIM(ISNULL(ap.CodigoProveedor, N'')))) = UPPER(k.c)
JOIN dbo.Articulos a ON a.IdArticulo = ap.IdArticulo";

            // The key route always runs. The barcode part is joined with UNION ALL only when the
            // column exists, and both parts carry the same route value.
            const int PorClave = (int)CodigoOrdenCompra.Via.ClaveOCodigoBarras;
            yield return
$@"SELECT k.c AS Codigo, {PorClave} AS Via, {cols}, CAST(NULL AS INT) AS IdArticuloTalla, CAST(N'' AS NVARCHAR(100)) AS Talla, CAST(1 AS DECIMAL(18,4)) AS Factor, 1 AS EsActivo
FROM {valores}
JOIN dbo.Articulos a ON LTRIM(RTRIM(ISNULL(a.Clave, N''))) = k.c" +
(esq.CodigoBarras ? $@"
UNION ALL
SELECT k.c AS Codigo, {PorClave} AS Via, {cols}, CAST(NULL AS INT) AS IdArticuloTalla, CAST(N'' AS NVARCHAR(100)) AS Talla, CAST(1 AS DECIMAL(18,4)) AS Factor, 1 AS EsActivo
FROM {valores}
JOIN dbo.Articulos a ON LTRIM(RTRIM(ISNULL(a.CodigoBarras, N''))) = k.c" : "");

            // The size route runs only when the whole size schema checked by the probe exists. It
            // is the only query that returns a size id and its value.
            const int PorTalla = (int)CodigoOrdenCompra.Via.Talla;
            if (esq.Tallas) yield return
$@"SELECT k.c AS Codigo, {PorTalla} AS Via, {cols},
       at.IdArticuloTalla, CONVERT(NVARCHAR(100), ISNULL(t.Valor, N'')) AS Talla, CAST(1 AS DECIMAL(18,4)) AS Factor, 1 AS EsActivo
FROM {valores}
JOIN dbo.ArticulosTalla at ON at.Activo = 1 AND LTRIM(RTRIM(ISNULL(at.CodigoBarras, N''))) = k.c
JOIN dbo.Tallas t ON t.IdTalla = at.IdTalla
JOIN dbo.Articulos a ON a.IdArticulo = at.IdArticulo";

            // Equivalentes: el factor de presentación sale de la tabla, si la
            // tiene; si no, 1.
            var eq = esq.Equivalentes;
            // Without an equivalents table there is no fourth query.
            if (eq != null)
            {
                // The presentation factor comes from the table's column when it has one. A null in
                // that column becomes 1, and a table without the column uses a fixed 1.
                var nf = eq.Factor == null
                    ? "CAST(1 AS DECIMAL(18,4))" : $"CAST(ISNULL(e.[{eq.Factor}], 1) AS DECIMAL(18,4))";
                // Returns the same column list as the other routes. EsActivo comes from the
                // equivalent row itself, not from the article.
                yield return
$@"SELECT k.c AS Codigo, {(int)CodigoOrdenCompra.Via.CodigoEquivalente} AS Via, {cols},
       CAST(NULL AS INT) AS IdArticuloTalla, CAST(N'' AS NVARCHAR(100)) AS Talla, {nf} AS Factor,
       {CodigoEquivalente.ExpresionActivo(eq)} AS EsActivo
FROM {valores}
JOIN dbo.[{eq.Tabla}] e ON LTRIM(RTRIM(CONVERT(NVARCHAR(400), e.[{eq.Codigo}]))) = k.c
JOIN dbo.Articulos a ON a.IdArticulo = e.[{eq.Articulo}]";
            }
        }

        /// <summary>Lee una consulta y agrega sus filas a los aciertos por código.
        /// Todas las consultas entregan las mismas columnas, así que la lectura es
        /// la misma para todas. Un factor nulo o no positivo cuenta como 1.</summary>
        private static void LeerHallazgos(SqlConnection cnn, SqlTransaction tx, string sql,
                                          IReadOnlyList<string> lote, int idProveedor,
                                          Dictionary<string, List<LigaConceptoXml.Hallazgo>> hallados)
        {
            // Each query gets 60 seconds, since one statement may carry up to 400 codes.
            using var cmd = new SqlCommand(sql, cnn, tx) { CommandTimeout = 60 };
            // Parameters are named @k0..@k{n-1} to match the VALUES list built for the same batch
            // size.
            for (int i = 0; i < lote.Count; i++)
                cmd.Parameters.Add(new SqlParameter("@k" + i, System.Data.SqlDbType.NVarChar,
                                                    CodigosPorConsulta) { Value = lote[i] });
            // @Prov is bound only when the text contains it, which is only the supplier-code
            // query.
            if (sql.Contains("@Prov", StringComparison.Ordinal))
                cmd.Parameters.Add(new SqlParameter("@Prov", System.Data.SqlDbType.Int) { Value = idProveedor });

            // The columns are read by name, which works because every query returns the same
            // aliases.
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // Becomes the grouping key; it echoes the code as sent.
                string codigo = rd["Codigo"]?.ToString() ?? "";
                // A DBNull factor becomes 1; zero or negative factors are also replaced with 1
                // below.
                decimal factor = rd["Factor"] == DBNull.Value ? 1m : Convert.ToDecimal(rd["Factor"]);
                // Flags read as DBNull count as false for Activo, EnBaja and Descontinuado, but as
                // active for the code's own EsActivo.
                var h = new LigaConceptoXml.Hallazgo
                {
                    Articulo = new CodigoOrdenCompra.Candidato
                    {
                        IdArticulo    = Convert.ToInt32(rd["IdArticulo"]),
                        Clave         = rd["Clave"]?.ToString() ?? "",
                        Nombre        = rd["Nombre"]?.ToString() ?? "",
                        Via           = (CodigoOrdenCompra.Via)Convert.ToInt32(rd["Via"]),
                        Activo        = rd["Activo"] != DBNull.Value && Convert.ToBoolean(rd["Activo"]),
                        EnBaja        = rd["EnBaja"] != DBNull.Value && Convert.ToBoolean(rd["EnBaja"]),
                        Descontinuado = rd["Descontinuado"] != DBNull.Value && Convert.ToBoolean(rd["Descontinuado"]),
                    },
                    Factor            = factor <= 0 ? 1m : factor,
                    IdArticuloTalla   = rd["IdArticuloTalla"] == DBNull.Value ? (int?)null : Convert.ToInt32(rd["IdArticuloTalla"]),
                    Talla             = rd["Talla"]?.ToString() ?? "",
                    CodigoActivo      = rd["EsActivo"] == DBNull.Value || Convert.ToInt32(rd["EsActivo"]) == 1,
                };
                // Hits accumulate per code across queries and batches: a code found both as a key
                // and as a barcode ends up with two entries, and Decidir chooses among them.
                if (!hallados.TryGetValue(codigo, out var arts)) hallados[codigo] = arts = new List<LigaConceptoXml.Hallazgo>();
                arts.Add(h);
            }
        }

        /// <summary>Ligas POR PARECIDO de los renglones pendientes: primero la
        /// clave SAT (sólo si casa UN solo artículo que se compra), luego la
        /// descripción. Un renglón que no encaja en ninguna no se liga.</summary>
        internal static void AplicarParecidos(SqlConnection cnn, SqlTransaction tx,
                                              IReadOnlyList<ConceptoMapeado> pendientes)
        {
            // A null result, meaning no SAT key column, skips the SAT step for every row, leaving
            // only the description search.
            var claveSat = ResolverColumna("Articulos",
                "ClaveProdServSAT", "ClaveProdServ", "ClaveSATProducto",
                "clave_prod_serv_sat", "clave_prod_serv");

            // The schema is probed again here, since this runs separately from LigarPorCodigo.
            var esqLiga = SondearEsquemaLiga(cnn, tx);

            foreach (var m in pendientes)
            {
                // Concepts without a ClaveProdServ go straight to the description search.
                string sat = (m.ConceptoXml.ClaveProdServ ?? "").Trim();
                if (sat.Length > 0 && claveSat != null)
                {
                    // TOP 2 is enough to tell "exactly one" from "several" without reading every
                    // match; only purchasable articles count.
                    var porSat = LeerArticulos(cnn, tx, $@"SELECT TOP 2 {esqLiga.ColumnasArticulo}
FROM dbo.Articulos a
WHERE a.[{claveSat}] = @ClaveSAT AND {esqLiga.FiltroSeCompra}",
                        new SqlParameter("@ClaveSAT", System.Data.SqlDbType.NVarChar, 50) { Value = sat });
                    // Two rows mean the key is ambiguous, and the row falls through to the
                    // description search.
                    if (porSat.Count == 1)
                    {
                        // SAT-key links get score 2 and are marked partial for the operator to
                        // confirm.
                        AsignarArticulo(m, porSat[0], score: 2, EstadoMapeo.AutomaticoParcial);
                        m.ComoSeLigo = LigaConceptoXml.PorClaveSat(sat);
                        // A SAT-key link skips the description search for this row.
                        continue;
                    }
                }

                // A concept with neither a unique SAT match nor a description stays unlinked.
                string desc = (m.ConceptoXml.Descripcion ?? "").Trim();
                if (desc.Length == 0) continue;

                // Only the first three words are searched: "TORNILLO HEXAGONAL 1/4 X 2" gives
                // "TORNILLO HEXAGONAL 1/4".
                var fragmento = string.Join(" ", desc.Split(' ',
                    StringSplitOptions.RemoveEmptyEntries).Take(3));

                // Contains-match on the name. An article whose name equals the full description
                // sorts first, then the rest alphabetically, and TOP 1 keeps one.
                var porDescripcion = LeerArticulos(cnn, tx, $@"SELECT TOP 1 {esqLiga.ColumnasArticulo}
FROM dbo.Articulos a
WHERE a.Nombre LIKE @Fragmento AND {esqLiga.FiltroSeCompra}
ORDER BY CASE WHEN a.Nombre = @Exacto THEN 0 ELSE 1 END, a.Nombre",
                    new SqlParameter("@Fragmento", System.Data.SqlDbType.NVarChar, 4000)
                        { Value = TextoBusqueda.ParametroLikeContiene(fragmento) },
                    new SqlParameter("@Exacto", System.Data.SqlDbType.NVarChar, 4000) { Value = desc });
                // Any hit at all links the row, since TOP 1 returns at most one.
                if (porDescripcion.Count == 1)
                {
                    // Description links get score 1, the lowest automatic score.
                    AsignarArticulo(m, porDescripcion[0], score: 1, EstadoMapeo.AutomaticoParcial);
                    m.ComoSeLigo = "Parecido: la descripción";
                }
            }
        }

        /// <summary>
        /// Reads only id, key and name; the state columns the SELECTs also return are ignored here.
        /// </summary>
        private static List<ArticuloInfo> LeerArticulos(SqlConnection cnn, SqlTransaction tx,
                                                        string sql, params SqlParameter[] ps)
        {
            var lista = new List<ArticuloInfo>();
            using var cmd = new SqlCommand(sql, cnn, tx) { CommandTimeout = 30 };
            // The parameters belong to this command from now on.
            cmd.Parameters.AddRange(ps);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                lista.Add(new ArticuloInfo
                {
                    IdArticulo = Convert.ToInt32(rd["IdArticulo"]),
                    Clave      = rd["Clave"]?.ToString() ?? "",
                    Nombre     = rd["Nombre"]?.ToString() ?? "",
                });
            return lista;
        }

        /// <summary>
        /// Sets the article fields, score and state. ComoSeLigo is left to each caller.
        /// </summary>
        private static void AsignarArticulo(ConceptoMapeado mapeado, ArticuloInfo art,
                                            int score, EstadoMapeo estado)
        {
            mapeado.IdArticulo        = art.IdArticulo;
            mapeado.ClaveArticulo     = art.Clave;
            mapeado.NombreArticulo    = art.Nombre;
            mapeado.ScoreCoincidencia = score;
            mapeado.Estado            = estado;
        }

        /// <summary>
        /// Para cada concepto SIN artículo, pide sugerencia a Claude con el
        /// catálogo de artículos del sistema. Sólo acepta sugerencias cuyo
        /// idArticulo existe REALMENTE en el catálogo.
        /// </summary>
        private static async Task AplicarSugerenciasIAAsync(List<ConceptoMapeado> sinMapear,
                                                            List<ArticuloInfo> catalogo,
                                                            int idProveedor)
        {
            // The whole AI step is best-effort: on any exception, links already assigned in the
            // loop stay and the remaining rows stay unlinked.
            try
            {
                // A new service per call; when it reports no configuration the step is skipped
                // silently.
                var ia = new IAMapeoService();
                if (!ia.EstaConfigurada) return;

                // Each suggestion refers to a row by its position in sinMapear, not in the full
                // list.
                var sugerencias = await ia.SugerirMultiplesAsync(sinMapear, catalogo);
                // Nothing suggested: nothing is assigned and nothing is logged.
                if (sugerencias.Count == 0) return;

                foreach (var sug in sugerencias)
                {
                    // Validar índice fuera de rango
                    if (sug.Indice < 0 || sug.Indice >= sinMapear.Count) continue;
                    // Suggestions with a zero or negative article id are ignored.
                    if (sug.IdArticulo <= 0) continue;

                    // Validar que el idArticulo sugerido existe REALMENTE en el catálogo
                    var art = catalogo.FirstOrDefault(a => a.IdArticulo == sug.IdArticulo);
                    // An article id missing from the supplied catalog is dropped, so the AI cannot
                    // link to an article the caller did not offer.
                    if (art == null) continue;

                    // sinMapear holds the same objects as the caller's full list, so these changes
                    // show there too. A later suggestion for the same index overwrites an earlier
                    // one.
                    var mapeado = sinMapear[sug.Indice];
                    mapeado.IdArticulo        = art.IdArticulo;
                    mapeado.ClaveArticulo     = art.Clave;
                    mapeado.NombreArticulo    = art.Nombre;
                    // Score 0 with SugerenciaIA, which keeps AI links apart from the automatic
                    // ones for the operator.
                    mapeado.ScoreCoincidencia = 0;
                    mapeado.Estado            = EstadoMapeo.SugerenciaIA;
                    mapeado.Confianza         = sug.Confianza;
                    mapeado.Razon             = sug.Razon;
                    mapeado.ComoSeLigo        = LigaConceptoXml.SugerenciaIA(sug.Razon);
                }

                // Registrar en IAMapeoLog
                var sugeridas = sinMapear.Where(m => m.Estado == EstadoMapeo.SugerenciaIA).ToList();
                // Only rows that ended up with an AI link are logged.
                if (sugeridas.Count > 0)
                    await RegistrarEnIALogAsync(sugeridas, idProveedor);
            }
            catch (Exception ex)
            {
                // Best-effort: IA fallida/sin respuesta → los conceptos sin mapear
                // siguen; el operador los liga manualmente.
                AppLogger.Debug("[CfdiXmlService] " + ex.Message);
            }
        }

        /// <summary>Registra en IAMapeoLog todos los mapeos sugeridos por la IA.</summary>
        private static async Task RegistrarEnIALogAsync(List<ConceptoMapeado> sugeridas, int idProveedor)
        {
            // Logging never fails the import: every error is only written to the debug log.
            try
            {
                // Skipped when the log table is absent, detected through its IdLog column.
                if (!MovimientosClientesService.ColumnaExiste("IAMapeoLog", "IdLog")) return;

                // Model name and user are read once, before the background work; 0 is stored when
                // no user is signed in.
                string modelo    = Config.ZaltanexConfig.ClaudeModelo;
                int idUsuario = Program.UsuarioActual?.IdUsuario ?? 0;
                await Task.Run(() =>
                {
                    // One connection for all inserts, without a transaction, so each row is
                    // committed on its own.
                    using var cnn = SqlConnectionFactory.OpenNew();
                    foreach (var m in sugeridas)
                    {
                        // A failed row is logged and the loop moves on to the next one.
                        try
                        {
                            using var cmd = new SqlCommand(@"
INSERT INTO dbo.IAMapeoLog
    (IdProveedor, DescripcionXml, CodProveedor, ClaveSAT,
     IdArticuloSugerido, NombreArticuloSug, Confianza, Razon, Modelo, IdUsuario)
VALUES
    (@IdProv, @Desc, @CodProv, @ClaveSAT,
     @IdArtSug, @NombreArt, @Confianza, @Razon, @Modelo, @IdUsuario)", cnn);

                            cmd.Parameters.AddWithValue("@IdProv",    idProveedor);
                            // Null text fields are sent as DBNull, since AddWithValue cannot bind
                            // a null reference.
                            cmd.Parameters.AddWithValue("@Desc",      (object)m.ConceptoXml.Descripcion ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@CodProv",   (object)m.ConceptoXml.NoIdentificacion ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@ClaveSAT",  (object)m.ConceptoXml.ClaveProdServ ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@IdArtSug",  m.IdArticulo);
                            cmd.Parameters.AddWithValue("@NombreArt", (object)m.NombreArticulo ?? DBNull.Value);
                            // The confidence is cast to decimal before binding.
                            cmd.Parameters.AddWithValue("@Confianza", (decimal)m.Confianza);
                            cmd.Parameters.AddWithValue("@Razon",     (object)m.Razon ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@Modelo",    (object)modelo ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@IdUsuario", idUsuario);
                            cmd.ExecuteNonQuery();
                        }
                        catch (Exception ex) { AppLogger.Debug("[CfdiXmlService] " + ex.Message); }
                    }
                });
            }
            catch (Exception ex) { AppLogger.Debug("[CfdiXmlService] " + ex.Message); } // no crítico
        }

        /// <summary>El resultado de <see cref="GuardarMapeosAsync"/>.</summary>
        public sealed record AprendizajeMapeos(int CodigosGuardados, int CodigosLiberados, int Fallidos, string NoSeGuardoPorque)
        {
            /// <summary>Una línea, para la caja de aviso y para las listas de la
            /// vista: una sola forma de decir esto.</summary>
            public string Texto()
            {
                // A refusal message replaces the whole summary, whatever the counters say.
                if (NoSeGuardoPorque != null) return NoSeGuardoPorque;

                // The count picks singular, plural or "nothing new": 3 gives "Se guardaron 3
                // códigos del proveedor...".
                string t = CodigosGuardados switch
                {
                    0 => "No hubo códigos nuevos del proveedor que guardar.",
                    1 => "Se guardó 1 código del proveedor: en su próxima factura ese concepto se ligará solo.",
                    _ => $"Se guardaron {CodigosGuardados} códigos del proveedor: en su próxima factura esos conceptos se ligarán solos.",
                };
                // Freed codes are appended only when there were some, again choosing singular or
                // plural.
                if (CodigosLiberados > 0)
                    t += CodigosLiberados == 1
                        ? " Se le quitó ese código a 1 artículo que lo tenía (queda en la bitácora)."
                        : $" Se les quitó el código a {CodigosLiberados} artículos que lo tenían (queda en la bitácora).";
                // Failures are appended last, pointing to the manual capture screen.
                if (Fallidos > 0)
                    t += $" {Fallidos} no se pudieron guardar; se pueden capturar en «Artículos por proveedor».";
                return t;
            }
        }

        /// <summary>
        /// Guarda los mapeos exitosos en ArticulosProveedor (código prov)
        /// y la clave SAT del artículo.
        /// </summary>
        public async Task<AprendizajeMapeos> GuardarMapeosAsync(
            int idProveedor, List<ConceptoMapeado> mapeos)
        {
            // Runs the learning on the thread pool and returns the summary to show the user.
            return await Task.Run(() => GuardarMapeosInterno(idProveedor, mapeos));
        }

        private static AprendizajeMapeos GuardarMapeosInterno(
            int idProveedor, List<ConceptoMapeado> mapeos)
        {
            // Una tienda de tablas locales (oficina) no corrige el catálogo central:
            // el NO de parte del proveedor se aprende en oficina.
            if (Sincronizacion.SiempreLocalTienda.EdicionDe("ArticulosProveedor")
                != Core.Sincronizacion.EdicionEnTienda.Libre)
                return new AprendizajeMapeos(0, 0, 0,
                    "Los códigos del proveedor no se guardaron: en esta tienda los administra la oficina central.");

            // Code learning requires the CodigoProveedor column; without it only SAT keys are
            // saved.
            bool tieneColPart = MovimientosClientesService.ColumnaExiste("ArticulosProveedor", "CodigoProveedor");
            // First existing SAT key column name; null disables SAT key saving.
            string nombreCol  = ResolverColumna("Articulos",
                "ClaveProdServSAT", "ClaveProdServ", "ClaveSATProducto",
                "clave_prod_serv_sat", "clave_prod_serv");

            // Guardados and liberados count only committed rows; fallidos counts rows that were
            // rolled back.
            int guardados = 0, liberados = 0, fallidos = 0;

            using var cnn = SqlConnectionFactory.OpenNew();

            // The supplier name only feeds the audit texts, so it is looked up only when learning
            // is possible.
            string nombreProv = "";
            if (tieneColPart && idProveedor > 0)
            {
                using var cmdN = new SqlCommand(
                    "SELECT ISNULL(Nombre, N'') FROM dbo.Proveedores WHERE IdProveedor = @p", cnn);
                cmdN.Parameters.Add(new SqlParameter("@p", System.Data.SqlDbType.Int) { Value = idProveedor });
                // A missing supplier yields null from ExecuteScalar, which becomes "".
                nombreProv = cmdN.ExecuteScalar()?.ToString() ?? "";
            }

            // A null list learns nothing and returns zero counts.
            foreach (var m in mapeos ?? new List<ConceptoMapeado>())
            {
                // Unlinked rows are skipped for both the code and the SAT key.
                if (m.IdArticulo <= 0) continue;
                // Lo que ya se ligó solo por el código de este proveedor no se
                // vuelve a aprender.
                if (m.PorCodigoProveedor && m.Estado == EstadoMapeo.Automatico) continue;

                // NormalizarCodigo can return null; such codes are not learned.
                var codigo = ArticulosPorProveedorConsulta.NormalizarCodigo(m.ConceptoXml.NoIdentificacion);

                // CADA renglón aparte: si uno falla, los que sí pasan se guardan.
                if (tieneColPart && idProveedor > 0 && m.AprenderCodigo && codigo != null
                    && ArticulosPorProveedorConsulta.ValidarCodigo(codigo) == null)
                {
                    // One transaction per row on the shared connection, so a failing row does not
                    // undo the others.
                    using var trx = cnn.BeginTransaction();
                    try
                    {
                        // The cost stored with the code is the row's net unit cost after its
                        // discount.
                        var (g, l) = AprenderCodigo(cnn, trx, idProveedor, nombreProv,
                            m.IdArticulo, CodigoEquivalente.Describir(m.ClaveArticulo, m.NombreArticulo), codigo,
                            RenglonNeto(m.ConceptoXml).CostoUnitario);
                        // The counters are updated only after the commit succeeds.
                        trx.Commit();
                        guardados += g;
                        liberados += l;
                    }
                    catch (Exception ex)
                    {
                        // A rollback error is only logged, so the original failure is still the
                        // one counted and reported.
                        try { trx.Rollback(); }
                        catch (Exception exRb) { AppLogger.Debug("[CfdiXmlService] rollback: " + exRb.Message); }
                        // The failed row is counted so the summary can tell the user to capture it
                        // by hand.
                        fallidos++;
                        AppLogger.Warn($"[CfdiXmlService] No se aprendió el código «{codigo}» del proveedor {idProveedor} " +
                                       $"para el artículo {m.IdArticulo}: {ex.Message}");
                    }
                }

                // The SAT key is saved independently of the code step: outside its transaction, on
                // another connection, even when learning failed.
                if (nombreCol != null && !string.IsNullOrWhiteSpace(m.ConceptoXml.ClaveProdServ))
                    GuardarClaveSat(m.IdArticulo, m.ConceptoXml.ClaveProdServ.Trim(), nombreCol);
            }

            // A null reason means the summary text is built from the counters.
            return new AprendizajeMapeos(guardados, liberados, fallidos, null);
        }

        /// <summary>Aprende UN código del proveedor dentro de la transacción dada.
        /// Un NO de parte le llega a UN solo artículo de ese proveedor: si otro lo
        /// tenía, se le quita. El aprendizaje y cada código quitado quedan en la
        /// bitácora.</summary>
        /// <returns>cuántos códigos guardó (0 o 1) y a cuántos artículos les quitó
        /// el código.</returns>
        internal static (int Guardados, int Liberados) AprenderCodigo(SqlConnection cnn, SqlTransaction trx,
            int idProveedor, string proveedor, int idArticulo, string articulo, string codigo,
            decimal ultimoCosto)
        {
            // Previous code for this article and supplier pair; null when there is no row or the
            // code is NULL.
            string codigoAnterior = null;
            // UPDLOCK with HOLDLOCK keeps the row, or the gap where it would be, locked until the
            // transaction ends, so two imports learning the same pair run one after the other.
            using (var cmd = new SqlCommand(@"
SELECT CONVERT(NVARCHAR(100), CodigoProveedor) FROM dbo.ArticulosProveedor WITH (UPDLOCK, HOLDLOCK)
WHERE IdArticulo = @a AND IdProveedor = @p", cnn, trx))
            {
                cmd.Parameters.Add(new SqlParameter("@a", System.Data.SqlDbType.Int) { Value = idArticulo });
                cmd.Parameters.Add(new SqlParameter("@p", System.Data.SqlDbType.Int) { Value = idProveedor });
                var v = cmd.ExecuteScalar();
                // DBNull and a missing row both become null, which the audit text treats as "had
                // no code".
                codigoAnterior = v == null || v == DBNull.Value ? null : v.ToString();
            }

            // El código le llega a UN artículo: si otro de este mismo proveedor lo
            // tenía, se le quita antes de ponérselo a éste.
            var liberadode = new List<(int IdArticulo, string Articulo, string Codigo)>();
            // Finds the same supplier's other articles that already carry this code, ignoring case
            // and surrounding spaces, and locks them for the update below.
            using (var cmd = new SqlCommand(@"
SELECT ap.IdArticulo, ISNULL(a.Clave, N'') AS Clave, ISNULL(a.Nombre, N'') AS Nombre,
       CONVERT(NVARCHAR(100), ap.CodigoProveedor) AS Codigo
FROM   dbo.ArticulosProveedor ap WITH (UPDLOCK, HOLDLOCK)
LEFT   JOIN dbo.Articulos a ON a.IdArticulo = ap.IdArticulo
WHERE  ap.IdProveedor = @p
  AND  ap.IdArticulo <> @a
  AND  UPPER(LTRIM(RTRIM(ap.CodigoProveedor))) = UPPER(@c)
ORDER  BY ap.IdArticulo;", cnn, trx))
            {
                // Binds @p, @a and @c with the types shared by all three statements.
                ParametrosCodigo(cmd, idProveedor, idArticulo, codigo);
                using var rd = cmd.ExecuteReader();
                // Each freed article is kept with its description and old code for its audit
                // entry.
                while (rd.Read())
                    liberadode.Add((
                        Convert.ToInt32(rd["IdArticulo"]),
                        CodigoEquivalente.Describir(rd["Clave"]?.ToString() ?? "", rd["Nombre"]?.ToString() ?? ""),
                        rd["Codigo"] == DBNull.Value ? null : rd["Codigo"].ToString()));
            }

            // The update runs only when there is something to free. It uses the same predicate as
            // the SELECT, so exactly the locked rows are cleared.
            if (liberadode.Count > 0)
            {
                using var cmd = new SqlCommand(@"
UPDATE dbo.ArticulosProveedor SET CodigoProveedor = NULL
WHERE  IdProveedor = @p AND IdArticulo <> @a AND UPPER(LTRIM(RTRIM(CodigoProveedor))) = UPPER(@c);", cnn, trx);
                ParametrosCodigo(cmd, idProveedor, idArticulo, codigo);
                cmd.ExecuteNonQuery();
            }

            // Upsert of this pair: an existing row gets the new code and last cost; a new row is
            // inserted with delivery time 0.
            using (var cmd = new SqlCommand(@"
IF EXISTS (SELECT 1 FROM dbo.ArticulosProveedor
           WHERE IdArticulo = @a AND IdProveedor = @p)
    UPDATE dbo.ArticulosProveedor
    SET    CodigoProveedor = @c,
           UltCosto        = @uc
    WHERE  IdArticulo = @a AND IdProveedor = @p;
ELSE
    INSERT INTO dbo.ArticulosProveedor
           (IdArticulo, IdProveedor, CodigoProveedor, UltCosto, TiemEntrega)
    VALUES (@a, @p, @c, @uc, 0);", cnn, trx))
            {
                ParametrosCodigo(cmd, idProveedor, idArticulo, codigo);
                // The cost is bound as decimal(18,4), so four decimal places are kept.
                cmd.Parameters.Add(new SqlParameter("@uc", System.Data.SqlDbType.Decimal)
                    { Precision = 18, Scale = 4, Value = ultimoCosto });
                cmd.ExecuteNonQuery();
            }

            // A null message means no learning is logged or counted, even though the upsert above
            // already ran.
            string mensaje = ArticulosPorProveedorConsulta.DetalleBitacoraCodigo(articulo, proveedor, codigoAnterior, codigo);
            if (mensaje != null)
                AuditLogService.LogEnTrx(cnn, trx, "Compras", "CodigoProveedorAprendido",
                    mensaje + " Al importar una factura XML.",
                    "ArticuloProveedor", $"{idArticulo}-{idProveedor}", "Info", "CfdiXmlService");

            // One audit entry per article whose code was taken away, inside the same transaction.
            foreach (var lib in liberadode)
                AuditLogService.LogEnTrx(cnn, trx, "Compras", "CodigoProveedorLiberado",
                    ArticulosPorProveedorConsulta.DetalleBitacoraLiberado(lib.Articulo, proveedor, lib.Codigo, articulo),
                    "ArticuloProveedor", $"{lib.IdArticulo}-{idProveedor}", "Info", "CfdiXmlService");
            // Moving code "AB-1" from article 12 to article 40 returns (1, 1).
            return (mensaje != null ? 1 : 0, liberadode.Count);
        }

        /// <summary>
        /// Binds the parameters shared by the lookup, release and upsert statements; the code is
        /// sent as NVarChar(100).
        /// </summary>
        private static void ParametrosCodigo(SqlCommand cmd, int idProveedor, int idArticulo, string codigo)
        {
            cmd.Parameters.Add(new SqlParameter("@p", System.Data.SqlDbType.Int) { Value = idProveedor });
            cmd.Parameters.Add(new SqlParameter("@a", System.Data.SqlDbType.Int) { Value = idArticulo });
            cmd.Parameters.Add(new SqlParameter("@c", System.Data.SqlDbType.NVarChar, 100) { Value = codigo });
        }

        /// <summary>
        /// The SAT key is written best-effort, on its own connection and outside any transaction;
        /// errors are only logged.
        /// </summary>
        private static void GuardarClaveSat(int idArticulo, string claveSat, string nombreCol)
        {
            try
            {
                // Sólo se llena si el artículo no tiene clave o tiene la genérica 01010101.
                string sql = $@"
UPDATE dbo.Articulos
SET    [{nombreCol}] = @ClaveSAT
WHERE  IdArticulo = @IdArticulo
  AND  (ISNULL([{nombreCol}], '') = '' OR [{nombreCol}] = '01010101')";

                using var cnn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(sql, cnn);
                // The key arrives already trimmed by the caller.
                cmd.Parameters.AddWithValue("@ClaveSAT", claveSat);
                cmd.Parameters.AddWithValue("@IdArticulo", idArticulo);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { AppLogger.Debug("[CfdiXmlService] " + ex.Message); } // best-effort
        }

        // ---------------------------------------------------------------------
        // 4. Verificar UUID duplicado
        // ---------------------------------------------------------------------
        /// <summary>
        /// ¿Este UUID ya fue importado (en ImportacionesCFDI o en una compra)?
        /// </summary>
        public async Task<bool> UuidYaImportadoAsync(string uuid)
        {
            // A blank UUID returns false without querying.
            return await Task.Run(() =>
            {
                if (string.IsNullOrWhiteSpace(uuid)) return false;
                int count = 0;
                using var cnn = SqlConnectionFactory.OpenNew();
                // Two counts come back as two rows. The purchase count ignores empty UUIDs, so an
                // empty parameter cannot match the purchases that have none.
                using var cmd = new SqlCommand(@"
SELECT COUNT(1) FROM dbo.ImportacionesCFDI WHERE UUID = @UUID
UNION ALL
SELECT COUNT(1) FROM dbo.Compras WHERE ISNULL(UUID_CFDI,'') = @UUID AND ISNULL(UUID_CFDI,'') <> ''", cnn);
                // The UUID is compared exactly as passed.
                cmd.Parameters.AddWithValue("@UUID", uuid);
                using var rd = cmd.ExecuteReader();
                while (rd.Read()) count += Convert.ToInt32(rd[0]);
                // The two rows are summed: 0 in the import log and 1 in purchases gives true.
                return count > 0;
            });
        }

        // ---------------------------------------------------------------------
        // 5. Generar compra desde CFDI + mapeos
        // ---------------------------------------------------------------------
        public async Task<int> GenerarCompraAsync(
            CfdiComprobante cfdi, int idProveedor,
            int idAlmacen, List<ConceptoMapeado> mapeos)
        {
            // Runs the whole purchase on the thread pool; any failure rolls back and is rethrown
            // to the awaiting caller.
            return await Task.Run(() =>
                GenerarCompraInterno(cfdi, idProveedor,
                                     idAlmacen, mapeos));
        }

        private static int GenerarCompraInterno(
            CfdiComprobante cfdi, int idProveedor,
            int idAlmacen, List<ConceptoMapeado> mapeos)
        {
            // Defaults to user 1 when nobody is signed in; the AI log uses 0 in the same case.
            int idUsuario = Program.UsuarioActual?.IdUsuario ?? 1;
            // Null when the CFDI's payment-form key does not resolve to a local payment form.
            int? idFormaPago = ResolverIdFormaPago(cfdi.FormaPago);

            // Forma y método de pago se deciden juntos.
            var plan = PagoCompraCfdi.Planear(
                cfdi.MetodoPago, cfdi.Total, cfdi.Fecha,
                HorarioSistema.Ahora(), ContadoEstadoCuentaConfig.Activa,
                FormaDelXml(cfdi.FormaPago, idFormaPago));

            // Un plan rechazado no guarda nada.
            if (plan.Rechazada) throw new InvalidOperationException(plan.Motivo);

            // Sin forma de pago o con fecha dudosa: queda el aviso en el log.
            if (plan.SinForma || plan.FechaRecortada || !plan.FechaLegible)
                AppLogger.Warn("[CfdiXmlService] CFDI " + cfdi.UUID + ": " + plan.Motivo);

            // The connection opens only after planning, so a rejected plan never touches the
            // database.
            using var cnn = SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();
            try
            {
                // The folio is taken inside the transaction, so a rollback also undoes whatever
                // GenerarFolioEnTx changed.
                string folio = GenerarFolioCompra(cnn, trx);

                // The header carries the plan's opening balance and document date, not the XML's
                // raw values.
                int idCompra = InsertarCabecera(cfdi, idProveedor, folio, idUsuario,
                    idFormaPago,
                    plan.SaldoInicial, plan.FechaDocumento, trx);

                // Detalle + inventario
                int linea = 1;
                // Inventory lines are collected here and applied after every detail line has been
                // written.
                var lineasInv = new List<InventarioService.LineaMovimiento>();
                foreach (var m in mapeos)
                {
                    // Unlinked concepts are left out of the purchase entirely.
                    if (m.IdArticulo <= 0) continue;

                    // Net base and unit cost after the row's discount feed the detail line, the
                    // inventory cost and the supplier cost.
                    var neto = RenglonNeto(m.ConceptoXml);
                    decimal subtotal = neto.BaseNeta;

                    // linea++ passes the current number and then advances it for the next linked
                    // row.
                    InsertarDetalleCompra(idCompra, linea++, m, subtotal, trx, idAlmacen);

                    lineasInv.Add(new InventarioService.LineaMovimiento
                    {
                        IdArticulo     = m.IdArticulo,
                        Clave          = m.ClaveArticulo,
                        Nombre         = m.NombreArticulo,
                        Cantidad       = m.ConceptoXml.Cantidad,
                        CostoUnitario  = neto.CostoUnitario,
                    });

                    // The supplier's cost for this article is recorded inside the same
                    // transaction.
                    CostoProveedorService.RegistrarCostoDeCompra(
                        trx, idProveedor, m.IdArticulo, neto.CostoUnitario);
                }

                // The movement reference is built from the CFDI's series, folio and UUID in the
                // same way as the header's Referencia.
                RegistrarMovimientoInventario(lineasInv, idAlmacen, idCompra,
                    $"Compra CFDI {cfdi.UUID}", trx,
                    Core.Compras.ReferenciaCompra.ParaGuardar(
                        Core.Compras.ReferenciaCompra.DelCfdi(cfdi.Serie, cfdi.Folio, cfdi.UUID)));

                // Registers the received CFDI and the import log; a UUID already taken throws here
                // and the whole purchase rolls back.
                RegistrarImportacion(cfdi, idProveedor, idCompra, idUsuario, trx);

                // CxP y pago de contado van en la MISMA transacción que la compra.
                try
                {
                    // The payable charge is the CFDI total, already in pesos when it was
                    // converted. A payment form is attached only for cash purchases, and
                    // foreign-currency data only when the CFDI was converted. The short reference
                    // uses up to the first 8 characters of the UUID.
                    IxriZo.Proveedores.MovimientosProveedoresService.RegistrarMovimiento(
                        idProveedor,
                        plan.ConceptoCargo,
                        cfdi.Total,
                        idCompra,
                        plan.EsContado ? idFormaPago : null,
                        "CFDI " + cfdi.UUID.Substring(0, Math.Min(8, cfdi.UUID.Length)),
                        "Importado desde XML. UUID: " + cfdi.UUID,
                        idUsuario,
                        null,
                        trx,
                        plan.FechaDelPar,
                        null,
                        true,
                        null,
                        cfdi.ConvertidoAPesos
                            ? MonedaProveedor.EnMoneda.De(cfdi.Moneda, cfdi.TipoCambioAplicado, cfdi.TotalMoneda)
                            : null);

                    // The cash payment is written only when the plan asks for it, in pesos at rate
                    // 1 and with the same paired date as the charge.
                    if (plan.RegistraPago)
                        MovimientosProveedoresService.RegistrarPago(
                            idProveedor, plan.MontoPago,
                            idFormaPago, idCompra,
                            "CFDI " + cfdi.UUID.Substring(0, Math.Min(8, cfdi.UUID.Length)),
                            "Pago de contado (PUE). UUID: " + cfdi.UUID,
                            idUsuario, null, 1m, "MXN",
                            plan.ConceptoAbono, trx, plan.FechaDelPar, true);
                }
                catch (SqlException ex) when (ex.Number == 208)
                {
                    // Error 208 is SQL Server's "invalid object name": without the
                    // supplier-movements table the purchase still commits, just without payable
                    // entries.
                    AppLogger.Debug("[CfdiXmlService] MovimientosProveedores no disponible (208): " + ex.Message);
                }

                // Header, lines, inventory, costs, import log and payables all become visible
                // together.
                trx.Commit();
                // The new purchase id.
                return idCompra;
            }
            catch
            {
                // Any exception undoes everything written so far, including the folio and the
                // registrations.
                trx.Rollback();
                // The original exception reaches the caller unchanged.
                throw;
            }
        }

        /// <summary>
        /// Inserts the purchase header with only the columns this schema has and returns the new
        /// id. The CFDI identity is checked here but only logged, never enforced.
        /// </summary>
        private static int InsertarCabecera(
            CfdiComprobante cfdi, int idProveedor,
            string folio, int idUsuario, int? idFormaPago, decimal saldoPendiente,
            DateTime fechaDoc, SqlTransaction trx)
        {
            // Columnas opcionales según versión del esquema
            bool tieneUUID  = MovimientosClientesService.ColumnaExiste("Compras", "UUID_CFDI",   trx);
            // Each optional column is probed inside the transaction, so the check sees the same
            // connection state as the insert.
            bool tieneFPago = MovimientosClientesService.ColumnaExiste("Compras", "IdFormaPago", trx);
            bool tieneIeps  = MovimientosClientesService.ColumnaExiste("Compras", "Ieps",        trx);
            bool tieneTienda= MovimientosClientesService.ColumnaExiste("Compras", "IdTienda",    trx);
            bool tieneVence = MovimientosClientesService.ColumnaExiste("Compras", "FechaVencimiento", trx);

            // Each column fragment has a parameter fragment that must be added in the same
            // position in VALUES; swapping one pair would put values into the wrong columns.
            string uuidCol   = tieneUUID  ? ", UUID_CFDI"   : "";
            string uuidVal   = tieneUUID  ? ", @UUID_CFDI"  : "";
            string iepsCol   = tieneIeps  ? ", Ieps"        : "";
            string iepsVal   = tieneIeps  ? ", @Ieps"       : "";
            string fpCol     = tieneFPago ? ", IdFormaPago" : "";
            string fpVal     = tieneFPago ? ", @IdFormaPago": "";
            string tiendaCol = tieneTienda? ", IdTienda"    : "";
            string tiendaVal = tieneTienda? ", @IdTienda"   : "";
            string vencCol   = tieneVence ? ", FechaVencimiento" : "";
            string vencVal   = tieneVence ? ", @FechaVencimiento" : "";

            // Moneda/TipoCambio sólo si el CFDI se convirtió y el esquema trae las
            // columnas: esquemas viejos insertan como antes.
            bool tieneMoneda = cfdi.ConvertidoAPesos
                && MovimientosClientesService.ColumnaExiste("Compras", "Moneda", trx)
                && MovimientosClientesService.ColumnaExiste("Compras", "FuenteTipoCambio", trx);
            // Currency columns are written only for converted CFDIs, and only if both Moneda and
            // FuenteTipoCambio exist.
            string monedaCol = tieneMoneda ? ", Moneda, TipoCambio, TotalMoneda, FuenteTipoCambio" : "";
            string monedaVal = tieneMoneda ? ", @Moneda, @TipoCambioMon, @TotalMoneda, @FuenteTC" : "";

            // SCOPE_IDENTITY returns the id generated by this INSERT.
            string sql = $@"
INSERT INTO dbo.Compras
    (Folio, Fecha, Hora, IdProveedor, IdUsuario,
     Subtotal, IVA, Total, SaldoPendiente,
     Referencia, Estatus, Observaciones {uuidCol}{fpCol}{iepsCol}{tiendaCol}{vencCol}{monedaCol})
VALUES
    (@Folio, @Fecha, @Hora, @IdProveedor, @IdUsuario,
     @Subtotal, @IVA, @Total, @SaldoPendiente,
     @Referencia, @Estatus, @Obs {uuidVal}{fpVal}{iepsVal}{tiendaVal}{vencVal}{monedaVal});
SELECT CAST(SCOPE_IDENTITY() AS INT);";

            // El descuento de los conceptos entra en la identidad del comprobante,
            // que se valida con tolerancia de 0.05.
            decimal descuentoConceptos = 0m;
            // The header discount attribute is not used here; the identity check uses the sum of
            // the line discounts.
            foreach (var c in cfdi.Conceptos) descuentoConceptos += c.Descuento;

            // Checks the CFDI identity Total = SubTotal − Descuento + Trasladados − Retenidos
            // within 0.05: 1000 − 50 + 152 − 0 = 1102 is valid against a Total of 1102.03.
            var imp = CxpImporteCalculo.Calcular(
                cfdi.SubTotal, descuentoConceptos,
                cfdi.TotalImpuestosTrasladados, cfdi.TotalImpuestosRetenidos, cfdi.Total, 0.05m);
            // The header's IVA column receives the transferred-tax total as returned by Calcular.
            decimal ivaComprobante = imp.Trasladados;
            // A mismatch is only logged; the header is still inserted with the CFDI's own Total.
            if (!imp.IdentidadValida)
                AppLogger.Warn($"[CfdiXmlService] Importe CFDI {cfdi.UUID}: la identidad del comprobante no cuadra " +
                    $"(SubTotal={cfdi.SubTotal}, Desc={descuentoConceptos}, Trasl={cfdi.TotalImpuestosTrasladados}, " +
                    $"Ret={cfdi.TotalImpuestosRetenidos}, Total={cfdi.Total}). Se usa el Total del CFDI para CxP.");

            using var cmd = new SqlCommand(sql, trx.Connection, trx);
            if (tieneMoneda)
            {
                cmd.Parameters.AddWithValue("@Moneda", MonedaProveedor.Normalizar(cfdi.Moneda));
                cmd.Parameters.AddWithValue("@TipoCambioMon", cfdi.TipoCambioAplicado);
                cmd.Parameters.AddWithValue("@TotalMoneda", (object)cfdi.TotalMoneda ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@FuenteTC", (object)cfdi.FuenteTipoCambio ?? DBNull.Value);
            }
            cmd.Parameters.AddWithValue("@Folio",           folio);
            // The plan's document date is split into a date column and a time column.
            cmd.Parameters.AddWithValue("@Fecha",           fechaDoc.Date);
            cmd.Parameters.AddWithValue("@Hora",            fechaDoc.TimeOfDay);
            cmd.Parameters.AddWithValue("@IdProveedor",     idProveedor);
            cmd.Parameters.AddWithValue("@IdUsuario",       idUsuario);
            cmd.Parameters.AddWithValue("@Subtotal",        cfdi.SubTotal);
            cmd.Parameters.AddWithValue("@IVA",             ivaComprobante);
            // IEPS is the sum over concepts flagged TieneIeps; it is computed only when the column
            // exists.
            if (tieneIeps)
            {
                decimal iepsTot = 0m;
                foreach (var c in cfdi.Conceptos) if (c.TieneIeps) iepsTot += c.IepsImporte;
                cmd.Parameters.AddWithValue("@Ieps", iepsTot);
            }
            cmd.Parameters.AddWithValue("@Total",           cfdi.Total);
            cmd.Parameters.AddWithValue("@SaldoPendiente",  saldoPendiente);
            // The status follows from the pending balance, so a cash purchase starting at 0 gets a
            // settled status.
            cmd.Parameters.AddWithValue("@Estatus",         EstatusCompra.De(saldoPendiente, false));
            // Built from series, folio and UUID; a null reference is stored as DBNull.
            cmd.Parameters.AddWithValue("@Referencia",      (object)Core.Compras.ReferenciaCompra.ParaGuardar(
                                                               Core.Compras.ReferenciaCompra.DelCfdi(cfdi.Serie, cfdi.Folio, cfdi.UUID)) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Obs",             "Importado desde XML CFDI. UUID: " + cfdi.UUID);
            // The UUID is stored normalized, as it is in ImportacionesCFDI, falling back to the
            // raw text.
            if (tieneUUID)
                cmd.Parameters.AddWithValue("@UUID_CFDI",   (object)(Core.Compras.UuidCfdi.Normalizar(cfdi.UUID) ?? cfdi.UUID));
            if (tieneFPago)
                cmd.Parameters.AddWithValue("@IdFormaPago", idFormaPago.HasValue ? (object)idFormaPago.Value : DBNull.Value);
            // The store id is written only when positive, otherwise NULL.
            if (tieneTienda)
                cmd.Parameters.AddWithValue("@IdTienda",    Program.IdTienda > 0 ? (object)Program.IdTienda : DBNull.Value);
            // The due date is computed for this supplier from the document date inside the
            // transaction; null becomes DBNull.
            if (tieneVence)
                cmd.Parameters.Add("@FechaVencimiento", System.Data.SqlDbType.Date).Value =
                    (object)IxriZo.CuentasPorPagar.VencimientoCompra.Para(idProveedor, fechaDoc.Date, trx) ?? DBNull.Value;

            // ExecuteScalar returns the id produced by the trailing SELECT.
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        // Base neta y costo unitario del renglón, ya con su descuento.
        private static CxpImporteCalculo.RenglonNeto RenglonNeto(CfdiConcepto c)
            => CxpImporteCalculo.Renglon(c.Cantidad, c.ValorUnitario, c.Importe, c.Descuento);

        /// <summary>
        /// Inserts one purchase line. The optional columns are probed again on every call.
        /// </summary>
        private static void InsertarDetalleCompra(
            int idCompra, int linea, ConceptoMapeado m,
            decimal subtotal, SqlTransaction trx, int idAlmacen)
        {
            // Columnas opcionales: versiones viejas del WMS no las traen y el
            // INSERT fijo abortaba toda la importación en esos esquemas.
            bool tieneIeps = MovimientosClientesService.ColumnaExiste("DetalleCompras", "Ieps", trx);
            // The warehouse is stored only when a positive id was given and the column exists.
            bool tieneAlm  = idAlmacen > 0 &&
                             MovimientosClientesService.ColumnaExiste("DetalleCompras", "IdAlmacen", trx);
            // Column and parameter fragments are appended in the same order, IEPS before
            // warehouse.
            string iepsCol = (tieneIeps ? ", Ieps" : "") + (tieneAlm ? ", IdAlmacen" : "");
            string iepsVal = (tieneIeps ? ", @Ieps" : "") + (tieneAlm ? ", @IdAlmacen" : "");

            string sql = $@"
INSERT INTO dbo.DetalleCompras
    (IdCompra, Linea, IdArticulo, Cantidad,
     PrecioUnitario, Descuento, Subtotal, IVA, Total{iepsCol})
VALUES
    (@IdCompra, @Linea, @IdArticulo, @Cantidad,
     @Precio, @Descuento, @Subtotal, @IVA, @Total{iepsVal})";

            decimal ivaImporte  = m.ConceptoXml.IvaImporte;
            decimal iepsImporte = m.ConceptoXml.TieneIeps ? m.ConceptoXml.IepsImporte : 0m;
            // The line's IVA column holds IVA plus IEPS, the line's total transferred tax.
            decimal impTraslados = ivaImporte + iepsImporte;

            using var cmd = new SqlCommand(sql, trx.Connection, trx);
            cmd.Parameters.AddWithValue("@IdCompra",    idCompra);
            cmd.Parameters.AddWithValue("@Linea",       linea);
            cmd.Parameters.AddWithValue("@IdArticulo",  m.IdArticulo);
            cmd.Parameters.AddWithValue("@Cantidad",    m.ConceptoXml.Cantidad);
            cmd.Parameters.AddWithValue("@Precio",      m.ConceptoXml.ValorUnitario);
            cmd.Parameters.AddWithValue("@Descuento",   m.ConceptoXml.Descuento);
            cmd.Parameters.AddWithValue("@Subtotal",    subtotal);
            cmd.Parameters.AddWithValue("@IVA",         impTraslados);
            // The line total is rounded to cents away from zero: 100.125 + 16.02 = 116.145 becomes
            // 116.15.
            cmd.Parameters.AddWithValue("@Total",       Math.Round(subtotal + impTraslados, 2, MidpointRounding.AwayFromZero));
            if (tieneIeps)
                cmd.Parameters.AddWithValue("@Ieps", iepsImporte);
            if (tieneAlm)
                cmd.Parameters.AddWithValue("@IdAlmacen", idAlmacen);
            cmd.ExecuteNonQuery();
        }

        private static void RegistrarMovimientoInventario(
            List<InventarioService.LineaMovimiento> lineas,
            int idAlmacen, int idCompra,
            string observaciones, SqlTransaction trx,
            string referencia = null)
        {
            // With no linked lines there is no movement and no cost update.
            if (lineas.Count == 0) return;
            int idUsuario = Program.UsuarioActual?.IdUsuario ?? 1;

            // For each line the article cost is updated before the stock movement; a zero cost
            // leaves the cost untouched but still moves stock.
            foreach (var l in lineas)
            {
                // El costo del artículo se actualiza con el de esta compra.
                if (l.CostoUnitario > 0m)
                    CostosService.ActualizarCostoPorCompra(l.IdArticulo, idAlmacen, l.Cantidad,
                        l.CostoUnitario, trx, null);

                // Movement type 'C' tied to this purchase id, carrying the same reference as the
                // header.
                InventarioService.RegistrarMovimiento(
                    'C', l.IdArticulo, idAlmacen,
                    l.Cantidad, idCompra, "Compra",
                    idUsuario, observaciones, trx,
                    null, null, referencia);
            }
        }

        /// <summary>
        /// Registra la importación del CFDI (<c>dbo.ImportacionesCFDI</c> y el
        /// CFDI recibido) dentro de una transacción ya abierta.
        /// </summary>
        public static void RegistrarImportacionEnTransaccion(
            CfdiComprobante cfdi, int idProveedor, int idCompra,
            int idUsuario, SqlTransaction trx)
            => RegistrarImportacion(cfdi, idProveedor, idCompra, idUsuario, trx);

        /// <summary>
        /// Registers the received CFDI and then the import log, both inside the caller's
        /// transaction.
        /// </summary>
        private static void RegistrarImportacion(CfdiComprobante cfdi, int idProveedor,
                                                  int idCompra, int idUsuario, SqlTransaction trx)
        {
            // El CFDI recibido se registra primero: un UUID ocupado detiene la compra.
            var rec = cfdi.Recibido;
            // Only a valid normalized UUID is registered; a CFDI without a snapshot skips straight
            // to the log insert.
            if (rec != null && Core.Compras.UuidCfdi.EsValido(rec.Uuid))
            {
                // A non-null result means the UUID is already taken, and its reason becomes the
                // error message.
                var ocupado = CfdiRecibidosService.RegistrarEnTx(trx, rec.Uuid, rec, idUsuario, idCompra);
                if (ocupado != null)
                    throw new InvalidOperationException(ocupado.Value.Motivo(rec.Uuid) +
                        " No se generó la compra.");
            }

            // The timestamp comes from an SQL fragment supplied by HorarioSistema, so it is
            // evaluated by the server.
            string sql = @"
INSERT INTO dbo.ImportacionesCFDI
    (UUID, Fecha, IdProveedor, IdCompra, RfcEmisor,
     NombreEmisor, TotalCFDI, IdUsuario, Observaciones)
VALUES
    (@UUID, " + IxriZo.Configuracion.HorarioSistema.SqlAhora() + @", @IdProveedor, @IdCompra, @RfcEmisor,
     @Nombre, @Total, @IdUsuario, @Obs)";
            try
            {
                using var cmd = new SqlCommand(sql, trx.Connection, trx);
                // The UUID is stored normalized, the same way as in the purchase header.
                cmd.Parameters.AddWithValue("@UUID", Core.Compras.UuidCfdi.Normalizar(cfdi.UUID) ?? cfdi.UUID);
                cmd.Parameters.AddWithValue("@IdProveedor", idProveedor);
                cmd.Parameters.AddWithValue("@IdCompra", idCompra);
                cmd.Parameters.AddWithValue("@RfcEmisor", cfdi.EmisorRFC);
                cmd.Parameters.AddWithValue("@Nombre", cfdi.EmisorNombre);
                // The total logged is the invoice's own, taken from the snapshot made before
                // conversion; without a snapshot it uses the original-currency total, and
                // otherwise the current Total.
                cmd.Parameters.AddWithValue("@Total",  (object)(cfdi.Recibido?.Total ?? cfdi.TotalMoneda ?? cfdi.Total));
                cmd.Parameters.AddWithValue("@IdUsuario", idUsuario);
                // Series and folio are joined without a separator: series A and folio 123 give
                // "CFDI A123".
                cmd.Parameters.AddWithValue("@Obs", $"CFDI {cfdi.Serie}{cfdi.Folio} del {cfdi.Fecha}");
                cmd.ExecuteNonQuery();
            }
            catch (SqlException ex) when (ex.Number == 2601 || ex.Number == 2627)
            {
                // A unique-key violation (2601 or 2627) means another import of this UUID won the
                // race; the exception makes the caller roll back the whole purchase.
                throw new InvalidOperationException(
                    $"Este CFDI ya fue importado anteriormente. No se generó la compra.\n\n" +
                    $"UUID   : {cfdi.UUID}\n" +
                    $"CFDI   : {cfdi.Serie}{cfdi.Folio}\n" +
                    $"Emisor : {cfdi.EmisorNombre}\n\n" +
                    $"Busque la compra ya registrada con ese UUID antes de volver a intentarlo " +
                    $"(pudo importarla otra caja mientras usted mapeaba los artículos).", ex);
            }
            catch (SqlException ex) when (ex.Number == 208)
            {
                // A missing ImportacionesCFDI table (208) is tolerated and the purchase continues
                // without a log row.
                AppLogger.Debug("[CfdiXmlService] ImportacionesCFDI no disponible (208): " + ex.Message);
            }
            catch (Exception ex)
            {
                // Any other failure of the log insert is only warned about; the purchase is not
                // stopped.
                AppLogger.Warn("[CfdiXmlService] No se pudo registrar la bitácora ImportacionesCFDI del UUID " +
                             cfdi.UUID + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Maps the CFDI payment-form key to a local id, or null.
        /// </summary>
        private static int? ResolverIdFormaPago(string claveSAT) => FormaPagoSat.ResolverId(claveSAT);

        /// <summary>
        /// A resolved positive id brings its name and supplier flags. Anything else is passed on as
        /// an unresolved form with only the raw key.
        /// </summary>
        internal static PagoCompraCfdi.FormaDelXml FormaDelXml(string claveSat, int? idFormaPago)
            => idFormaPago is int id && id > 0
                ? new PagoCompraCfdi.FormaDelXml(claveSat, true, FormasPagoFlags.NombreDe(id), FormasPagoFlags.CasillasProveedor(id))
                : new PagoCompraCfdi.FormaDelXml(claveSat, false, null, null);

        // ---------------------------------------------------------------------
        // Catálogo de artículos (con caché)
        // ---------------------------------------------------------------------
        public async Task<List<ArticuloInfo>> CargarCatalogoArticulosAsync()
        {
            // Caché en memoria: el catálogo rara vez cambia y no se relee por
            // cada XML importado.
            lock (_catalogoLock)
            {
                // A hit returns a copy, so callers can change their list without touching the
                // cache.
                if (_catalogoCache != null && DateTime.UtcNow < _catalogoCacheExpira)
                    return new List<ArticuloInfo>(_catalogoCache);
            }

            // On a miss, concurrent callers may each query the table; whichever finishes last
            // fills the cache.
            var lista = await Task.Run(() =>
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                var l = new List<ArticuloInfo>();
                // Only active articles, with a NULL Activo counted as active, sorted by name; a
                // null cost becomes 0.
                using var cmd = new SqlCommand(@"
SELECT IdArticulo, Clave, Nombre, ISNULL(Costo,0) AS Costo
FROM   dbo.Articulos
WHERE  ISNULL(Activo,1) = 1
ORDER  BY Nombre", cnn);
                cmd.CommandTimeout = 30;
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                    l.Add(new ArticuloInfo
                    {
                        IdArticulo = Convert.ToInt32(rd["IdArticulo"]),
                        Clave      = rd["Clave"]?.ToString() ?? "",
                        Nombre     = rd["Nombre"]?.ToString() ?? "",
                        Costo      = Convert.ToDecimal(rd["Costo"]),
                    });
                return l;
            });

            // The fresh list is stored with an expiry 15 minutes from now, in UTC like the check
            // above.
            lock (_catalogoLock)
            {
                _catalogoCache       = lista;
                _catalogoCacheExpira = DateTime.UtcNow.AddMinutes(15);
            }
            // The caller gets its own copy, never the cached instance.
            return new List<ArticuloInfo>(lista);
        }

        public static void InvalidarCatalogoCacheArticulos()
        {
            // Clearing both fields under the lock makes the next load query the database.
            lock (_catalogoLock)
            {
                _catalogoCache = null;
                _catalogoCacheExpira = DateTime.MinValue;
            }
        }

        // ---------------------------------------------------------------------
        // Helpers privados
        // ---------------------------------------------------------------------
        private static string GenerarFolioCompra(SqlConnection cnn, SqlTransaction trx)
        {
            // Read outside the try, so a failure here propagates and rolls back the purchase
            // instead of getting a fallback folio.
            int idCaja = ContextoCaja.IdCajaRequerida;
            try
            {
                // Draws a "C" folio for the current till inside the purchase transaction.
                return new FolioService().GenerarFolioEnTx(cnn, trx, "C", idCaja);
            }
            catch
            {
                // If the folio service fails for any reason, the folio becomes "CX-" followed by
                // 14 digits of the system time, down to the second.
                return "CX-" + HorarioSistema.Ahora().ToString("yyyyMMddHHmmss");
            }
        }

        /// <summary>Resuelve la primera columna existente entre una lista de candidatos.</summary>
        private static string ResolverColumna(string tabla, params string[] candidatos)
        {
            // The candidates are tried in order and the first existing column wins; null when none
            // exists. At least one candidate is required.
            if (MovimientosClientesService.ColumnaExiste(tabla, candidatos[0])) return candidatos[0];
            return candidatos.Skip(1).FirstOrDefault(c => MovimientosClientesService.ColumnaExiste(tabla, c));
        }

        private static decimal DecimalAttr(XElement el, string attrName)
        {
            // Invariant culture with NumberStyles.Any, so "1,234.50" reads as 1234.50. A missing
            // or unparseable value gives 0, which cannot be told apart from an explicit 0.
            return decimal.TryParse(
                (string)el.Attribute(attrName),
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var v) ? v : 0m;
        }
    }
}
