using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace IxriZo.Core.Contabilidad
{
    /// <summary>La DIOT del periodo: el desglose de las compras, los renglones por tercero y el archivo de 54 campos.</summary>
    public static partial class DiotCalculo
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Reparte una compra por tasa. Con renglones, cada uno va a su tasa por su IVA: exento, sin IVA a tasa 0,
        /// un IVA del 8 % de su base (subtotal más IEPS) a tasa 8 y lo demás a tasa 16; el IEPS no entra al valor.
        /// Sin renglones se reparte el encabezado como un gasto.
        /// </summary>
        public static DesgloseDiot DesglosarCompra(EncabezadoCompraDiot encabezado, IReadOnlyList<RenglonCompraDiot>? renglones)
        {
            if (renglones == null || renglones.Count == 0)
                return DesglosarGasto(encabezado.Subtotal, encabezado.Impuestos, encabezado.Total);
            decimal v16 = 0m, i16 = 0m, v8 = 0m, i8 = 0m, t0 = 0m, ex = 0m;
            foreach (var r in renglones)
            {
                if (r.Exento) { ex += r.Subtotal; continue; }
                if (r.Impuestos <= 0m) { t0 += r.Subtotal; continue; }
                var baseIva = r.Subtotal + (r.Ieps ?? 0m);
                if (Math.Abs(r.Impuestos - baseIva * 0.08m) <= Math.Max(0.05m, baseIva * 0.0005m))
                { v8 += r.Subtotal; i8 += r.Impuestos; }
                else
                { v16 += r.Subtotal; i16 += r.Impuestos; }
            }
            return new DesgloseDiot(R(v16), R(i16), R(v8), R(i8), R(t0), R(ex), null);
        }

        /// <summary>
        /// Arma la DIOT: cada documento entra por lo PAGADO (su parte del total, en pesos) y se agrupa por tercero y
        /// tipo de operación. Su IVA acreditable se parte con la proporción propia del documento o la del mes (sin
        /// proporción, todo es exclusivo de actividades gravadas); el del gasto no deducible va como «no cumple
        /// requisitos» y el de uso exclusivo en exentas o no objeto, a su campo. Las devoluciones restan de su renglón.
        /// Un proveedor nacional sin RFC válido, o un documento sin total o sin pago, queda fuera con su motivo.
        /// </summary>
        public static Diot Construir(IReadOnlyList<CompraDiot> documentos, IReadOnlyList<DevolucionDiot> devoluciones, decimal? proporcion)
        {
            var descartes = new List<DescarteDiot>();
            var partes = new List<(DocumentoDiot Doc, IvaPropioDiot Propio, IvaUsoExclusivo Exentas, IvaUsoExclusivo NoObjeto)>();
            var terceros = new Dictionary<string, RenglonDiot>(StringComparer.Ordinal);

            // La clave del renglón: tipo de tercero, tipo de operación y RFC (o, del extranjero, su número fiscal o
            // su nombre). null si el proveedor nacional no tiene un RFC válido.
            string? Tercero(bool extranjero, string? rfc, string? proveedor, string? nif, string? pais, string? lugar, TipoOperacionDiot op)
            {
                var tipo = extranjero ? TipoTercero.Extranjero : TipoTercero.Nacional;
                var r = (rfc ?? "").Trim().ToUpperInvariant();
                string id;
                if (!extranjero)
                {
                    if (!RfcTieneForma(r)) return null;
                    id = r;
                }
                else
                {
                    id = (nif ?? "").Trim().ToUpperInvariant();
                    if (id.Length == 0) id = (proveedor ?? "").Trim().ToUpperInvariant();
                }
                var clave = $"{(int)tipo:00}|{(int)op:00}|{id}";
                if (!terceros.ContainsKey(clave))
                    terceros[clave] = new RenglonDiot(tipo, r, (proveedor ?? "").Trim(), 0m, 0m, 0m, 0m, 0m, 0m, op,
                        NumIdFiscal: (nif ?? "").Trim(), PaisResidencia: (pais ?? "").Trim().ToUpperInvariant(),
                        Clave: clave, LugarJurisdiccion: (lugar ?? "").Trim());
                return clave;
            }

            foreach (var c in documentos ?? Array.Empty<CompraDiot>())
            {
                var clave = Tercero(c.EsExtranjero, c.Rfc, c.Proveedor, c.NumIdFiscal, c.PaisResidencia, c.LugarJurisdiccion, c.Operacion);
                if (clave == null)
                {
                    descartes.Add(new DescarteDiot(c.IdCompra, c.Folio ?? "",
                        $"{c.Documento} de {c.Proveedor}: el proveedor no tiene un RFC válido ({c.Rfc}) y sin él no se puede declarar. Corríjalo en el catálogo de proveedores.", c.Pagado));
                    continue;
                }
                if (c.Total <= 0m || c.Pagado <= 0m)
                {
                    descartes.Add(new DescarteDiot(c.IdCompra, c.Folio ?? "",
                        $"{c.Documento} de {c.Proveedor} sin total o sin pago en el periodo: no hay nada que declarar.", c.Pagado));
                    continue;
                }
                // La parte pagada del documento; pagado en otra moneda, lo que el pago fue en pesos.
                decimal f = Math.Min(1m, c.Pagado / c.Total) * (c.PagadoAlTipoDeCambio is decimal tc ? tc / c.Pagado : 1m);
                decimal p = c.ProporcionPropia ?? proporcion ?? 1m;
                decimal v16 = c.BaseTasa16 * f, v8 = c.BaseTasa8 * f, t0 = c.BaseTasa0 * f, ex = c.BaseExenta * f;
                decimal i16 = c.Iva16 * f, i8 = c.Iva8 * f, imp = c.Importacion * f, iImp = c.IvaImportacion * f;
                decimal intangible = 0m, iInt = 0m, impEx = 0m, noObj = 0m, na16 = 0m, na8 = 0m, naInt = 0m;
                if (c.ServicioExtranjero) { intangible = v16 + v8; iInt = i16 + i8; v16 = v8 = i16 = i8 = 0m; }
                if (c.ImportacionExenta) { impEx = t0 + ex; t0 = ex = 0m; }
                if (c.NoObjeto) { noObj = t0 + ex; t0 = ex = 0m; }
                IvaUsoExclusivo ue = default, un = default;
                if (c.IvaNoAcreditable) { na16 = i16; na8 = i8; naInt = iInt; i16 = i8 = iInt = 0m; }
                else if (UsoExclusivoDe(c.UsoExclusivo) is string uso)
                {
                    var u = new IvaUsoExclusivo(i16, i8, iImp, iInt);
                    if (uso == "UE") ue = u; else un = u;
                    i16 = i8 = iImp = iInt = 0m;
                }
                var doc = new DocumentoDiot(clave, c.Documento, c.IdCompra, c.Folio, c.Fecha, c.Uuid, null,
                    c.Total, c.PagadoAlTipoDeCambio ?? c.Pagado, p,
                    v16, 0m, i16, v8, 0m, i8, na16, na8, imp, iImp, t0, ex, c.IvaRetenido * f,
                    intangible, iInt, naInt, 0m, impEx, noObj, ue.Total, un.Total, c.ProporcionPropia);
                partes.Add((doc, Partir(i16, i8, iImp, iInt, p), ue, un));
            }

            foreach (var d in devoluciones ?? Array.Empty<DevolucionDiot>())
            {
                var clave = Tercero(d.EsExtranjero, d.Rfc, d.Proveedor, d.NumIdFiscal, d.PaisResidencia, d.LugarJurisdiccion, d.Operacion);
                if (clave == null)
                {
                    descartes.Add(new DescarteDiot(d.IdDocumento, d.Folio ?? "",
                        $"{d.Documento} de {d.Proveedor}: el proveedor no tiene un RFC válido ({d.Rfc}) y sin él no se puede declarar. Corríjalo en el catálogo de proveedores.", d.Base16 + d.Base8 + d.Iva16 + d.Iva8));
                    continue;
                }
                // La devolución resta: su base va a los campos de devoluciones y su IVA, en negativo, al IVA del renglón.
                decimal p = proporcion ?? 1m;
                decimal dv16 = d.Base16, dv8 = d.Base8, dImp = 0m, dInt = 0m, i16 = -d.Iva16, i8 = -d.Iva8, iInt = 0m;
                decimal na16 = 0m, na8 = 0m, naInt = 0m;
                if (d.DeImportacion) { dImp = dv16 + dv8; dv16 = dv8 = 0m; }
                if (d.DeServicioExtranjero) { dInt = dv16 + dv8; iInt = i16 + i8; dv16 = dv8 = i16 = i8 = 0m; }
                IvaUsoExclusivo ue = default, un = default;
                if (d.IvaNoAcreditable) { na16 = i16; na8 = i8; naInt = iInt; i16 = i8 = iInt = 0m; }
                else if (UsoExclusivoDe(d.UsoExclusivo) is string uso)
                {
                    var u = new IvaUsoExclusivo(i16, i8, 0m, iInt);
                    if (uso == "UE") ue = u; else un = u;
                    i16 = i8 = iInt = 0m;
                }
                var doc = new DocumentoDiot(clave, d.Documento, d.IdDocumento, d.Folio, d.Fecha, d.Uuid, d.UuidNota,
                    0m, 0m, p, 0m, dv16, i16, 0m, dv8, i8, na16, na8, 0m, 0m, 0m, 0m, -d.IvaRetenido,
                    0m, iInt, naInt, dImp, 0m, 0m, ue.Total, un.Total, null, dInt);
                partes.Add((doc, Partir(i16, i8, 0m, iInt, p), ue, un));
            }

            var renglones = new List<RenglonDiot>();
            foreach (var g in partes.GroupBy(x => x.Doc.Clave ?? "").OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                decimal S(Func<DocumentoDiot, decimal> campo) => g.Sum(x => campo(x.Doc));
                var fila = terceros[g.Key] with
                {
                    BaseTasa16 = S(x => x.Valor16), BaseTasa8 = S(x => x.Valor8), BaseTasa0 = S(x => x.Tasa0),
                    BaseExenta = S(x => x.Exento), IvaRetenido = S(x => x.IvaRetenido), Importacion = S(x => x.Importacion),
                    Iva16 = S(x => x.Iva16), Iva8 = S(x => x.Iva8), Devolucion16 = S(x => x.Devolucion16),
                    Devolucion8 = S(x => x.Devolucion8), NoAcreditable16 = S(x => x.NoAcreditable16),
                    NoAcreditable8 = S(x => x.NoAcreditable8), IvaImportacion = S(x => x.IvaImportacion),
                    DevolucionImportacion = S(x => x.DevolucionImportacion), Intangible = S(x => x.Intangible),
                    IvaIntangible = S(x => x.IvaIntangible), NoAcreditableIntangible = S(x => x.NoAcreditableIntangible),
                    ImportacionExenta = S(x => x.ImportacionExenta), NoObjeto = S(x => x.NoObjeto),
                    Proporcion = proporcion,
                    NoAcreditableExentas = g.Aggregate(default(IvaUsoExclusivo), (a, x) => a + x.Exentas),
                    NoAcreditableNoObjeto = g.Aggregate(default(IvaUsoExclusivo), (a, x) => a + x.NoObjeto),
                    Propio = g.Aggregate(default(IvaPropioDiot), (a, x) => a + x.Propio),
                    DevolucionIntangible = S(x => x.DevolucionIntangible),
                };
                // Un renglón que en pesos enteros queda todo en cero no se declara.
                if (Renglon54(fila, RegionTasa8.Norte, true).Skip(7).Take(46).All(t => t.Length == 0)) continue;
                renglones.Add(fila);
            }

            decimal total = renglones.Sum(r => EnteroPublico(r.BaseTasa16) + EnteroPublico(r.BaseTasa8)
                + EnteroPublico(r.Importacion) + EnteroPublico(r.Intangible) + EnteroPublico(r.BaseTasa0)
                + EnteroPublico(r.BaseExenta) + EnteroPublico(r.ImportacionExenta) + EnteroPublico(r.NoObjeto));
            return new Diot(renglones, total, descartes,
                renglones.Count == 0 ? "Ningún documento del periodo llegó a la declaración." : "",
                null, partes.Select(x => x.Doc).ToList(), proporcion is decimal pm && pm < 1m ? pm : null);
        }

        /// <summary>El IVA acreditable de cada tasa, partido con la proporción p.</summary>
        private static IvaPropioDiot Partir(decimal iva16, decimal iva8, decimal importacion, decimal intangible, decimal p)
            => new(IvaPartido.Con(iva16, p), IvaPartido.Con(iva8, p), IvaPartido.Con(importacion, p), IvaPartido.Con(intangible, p));

        /// <summary>Los nombres de los 54 campos del formato de carga masiva de la DIOT 2025, en orden.</summary>
        public static IReadOnlyList<string> NombresCampos54 { get; } = new[]
        {
            "Tipo de tercero", "Tipo de operación", "RFC", "Número de identificación fiscal",
            "Nombre del extranjero", "País o jurisdicción de residencia fiscal", "Lugar de la jurisdicción fiscal",
            "Valor pagado RFN 8 %", "Devoluciones RFN 8 %", "Valor pagado RFS 8 %", "Devoluciones RFS 8 %",
            "Valor pagado 16 %", "Devoluciones 16 %", "Valor pagado importación bienes tangibles",
            "Devoluciones importación bienes tangibles", "Valor pagado importación intangibles y servicios",
            "Devoluciones importación intangibles y servicios",
            "IVA exclusivo de gravadas RFN", "IVA proporcional RFN", "IVA exclusivo de gravadas RFS", "IVA proporcional RFS",
            "IVA exclusivo de gravadas 16 %", "IVA proporcional 16 %",
            "IVA exclusivo de gravadas importación tangibles", "IVA proporcional importación tangibles",
            "IVA exclusivo de gravadas importación intangibles", "IVA proporcional importación intangibles",
            "IVA no acreditable por proporción RFN", "IVA no acreditable sin requisitos RFN",
            "IVA no acreditable exentas RFN", "IVA no acreditable no objeto RFN",
            "IVA no acreditable por proporción RFS", "IVA no acreditable sin requisitos RFS",
            "IVA no acreditable exentas RFS", "IVA no acreditable no objeto RFS",
            "IVA no acreditable por proporción 16 %", "IVA no acreditable sin requisitos 16 %",
            "IVA no acreditable exentas 16 %", "IVA no acreditable no objeto 16 %",
            "IVA no acreditable por proporción importación tangibles", "IVA no acreditable sin requisitos importación tangibles",
            "IVA no acreditable exentas importación tangibles", "IVA no acreditable no objeto importación tangibles",
            "IVA no acreditable por proporción importación intangibles", "IVA no acreditable sin requisitos importación intangibles",
            "IVA no acreditable exentas importación intangibles", "IVA no acreditable no objeto importación intangibles",
            "IVA retenido", "Importación exenta", "Exentos", "Tasa 0 %", "No objeto en territorio nacional",
            "No objeto sin establecimiento en territorio nacional", "Manifiesto de efectos fiscales",
        };

        /// <summary>Si el campo (1 a 54) es un importe: del 8 al 53.</summary>
        public static bool EsImporte(int campo) => campo >= 8 && campo <= 53;

        /// <summary>
        /// Los 54 campos de un renglón, como van al archivo: claves de dos dígitos, importes en pesos enteros (vacíos
        /// si son cero) con punto invariante. El 8 % va a la región dada; el IVA acreditable, partido por la proporción
        /// (18 a 27), y el no acreditable en grupos de cuatro por tasa: proporción, sin requisitos, exentas, no objeto.
        /// El campo 54 es 01 si se manifiesta que se dio efectos fiscales a los comprobantes, 02 si no.
        /// </summary>
        public static string[] Renglon54(RenglonDiot r, RegionTasa8 region, bool manifiesto)
        {
            var v = Enumerable.Repeat("", 54).ToArray();
            bool ext = r.Tipo == TipoTercero.Extranjero;
            string Texto(string? s) => (s ?? "").Replace('|', ' ').Trim();
            void Pon(int campo, decimal importe)
            {
                var e = EnteroPublico(importe);
                v[campo - 1] = e == 0m ? "" : e.ToString("0", Inv);
            }
            void Grupo(int campo, decimal proporcional, decimal requisitos, decimal exentas, decimal noObjeto)
            {
                Pon(campo, proporcional); Pon(campo + 1, requisitos); Pon(campo + 2, exentas); Pon(campo + 3, noObjeto);
            }

            v[0] = ((int)r.Tipo).ToString("00", Inv);
            v[1] = ((int)r.Operacion).ToString("00", Inv);
            v[2] = ext ? "" : Texto(r.Rfc);
            if (ext)
            {
                v[3] = Texto(r.NumIdFiscal);
                v[4] = Texto(r.Proveedor);
                v[5] = Texto(r.PaisResidencia);
                v[6] = Texto(r.LugarJurisdiccion);
            }
            int sur = region == RegionTasa8.Sur ? 2 : 0;
            Pon(8 + sur, r.BaseTasa8); Pon(9 + sur, r.Devolucion8);
            Pon(12, r.BaseTasa16); Pon(13, r.Devolucion16);
            Pon(14, r.Importacion); Pon(15, r.DevolucionImportacion);
            Pon(16, r.Intangible); Pon(17, r.DevolucionIntangible);

            var p = r.Propio.Entero();
            Pon(18 + sur, p.Iva8.Exclusivo); Pon(19 + sur, p.Iva8.Proporcional);
            Pon(22, p.Iva16.Exclusivo); Pon(23, p.Iva16.Proporcional);
            Pon(24, p.Importacion.Exclusivo); Pon(25, p.Importacion.Proporcional);
            Pon(26, p.Intangible.Exclusivo); Pon(27, p.Intangible.Proporcional);

            Grupo(region == RegionTasa8.Sur ? 32 : 28, p.Iva8.NoAcreditable, r.NoAcreditable8,
                r.NoAcreditableExentas.Iva8, r.NoAcreditableNoObjeto.Iva8);
            Grupo(36, p.Iva16.NoAcreditable, r.NoAcreditable16, r.NoAcreditableExentas.Iva16, r.NoAcreditableNoObjeto.Iva16);
            Grupo(40, p.Importacion.NoAcreditable, 0m, r.NoAcreditableExentas.Importacion, r.NoAcreditableNoObjeto.Importacion);
            Grupo(44, p.Intangible.NoAcreditable, r.NoAcreditableIntangible,
                r.NoAcreditableExentas.Intangible, r.NoAcreditableNoObjeto.Intangible);

            Pon(48, r.IvaRetenido);
            Pon(49, r.ImportacionExenta);
            Pon(50, r.BaseExenta);
            Pon(51, r.BaseTasa0);
            // Lo no objeto del extranjero es el de quien no tiene establecimiento en territorio nacional.
            Pon(ext ? 53 : 52, r.NoObjeto);
            v[53] = manifiesto ? "01" : "02";
            return v;
        }

        /// <summary>
        /// El archivo de carga masiva de la DIOT 2025: un renglón por tercero, sus 54 campos separados por «|».
        /// Vacío, con el motivo, si el ejercicio es anterior a 2025 (va en el formato anterior) o no hay renglones.
        /// </summary>
        public static string GenerarTxt2025(Diot diot, int ejercicio, RegionTasa8 region, bool manifiesto, out string motivo)
        {
            motivo = "";
            if (ejercicio < 2025)
            {
                motivo = $"El archivo de 54 campos es el formato de la DIOT de 2025 en adelante: el ejercicio {ejercicio} se declara con el formato anterior.";
                return "";
            }
            if (diot == null || !diot.Emite)
            {
                motivo = "No hay renglones que declarar en el periodo.";
                return "";
            }
            var sb = new StringBuilder();
            foreach (var r in diot.Renglones)
                sb.Append(string.Join("|", Renglon54(r, region, manifiesto))).Append("\r\n");
            return sb.ToString();
        }
    }
}
