using System.Collections.Generic;
using System.Data;
using IxriZo.Core.Documentos;
using IxriZo.Core.Produccion;
using IxriZo.Core.Reportes;

namespace IxriZo.Consultas.Documento
{
    /// <summary>
    /// La "foto" de un documento completo, con la verdad de SAE
    /// por delante: cabecero en la misma forma que la impresion oficial
    /// (ventas: tienda/serie/folio/fecha de ReimprimirEnVivo.TablasDocumento),
    /// la contraparte (cliente/embarque/proveedor), la factura ligada, las
    /// partidas del KARDEX con su titulo SEGUN SEA ("Productos" cargo /
    /// "Recibi" abono / "Bancos (SAE_CTKBCO)" corte)...
    ///
    /// Las LEYENDAS son calco literal de DetalleDocumentoConsulta.vb del SAE
    /// (`Me.ltxtTitulo.Text = tipoTransaccion & " " & Folio ...`); las reglas
    /// OPERATIVAS propias van en el panel amarillo y en Hechos, con su letrero.
    /// Inmutable: lo arma DocumentoService con la BD y lo pinta
    /// WinFormsDocumentoReporte.
    /// </summary>
    internal sealed class ReporteDocumento
    {
        /// <summary>La fila que se eligio entre varias (busqueda ambigua).</summary>
        public DocumentoEncontrado? Encontrado { get; init; }

        /// <summary>
        /// Factura que engloba al documento (cabecero de VENTAS; null si no
        /// se liquido o no hay CUEN_LIGA activa).
        /// </summary>
        public string? AvisoFactura { get; init; }

        /// <summary>
        /// IdFactura de esa factura, cuando la hay. La tabla de contraparte lo pinta como enlace que
        /// salta a la factura (`g:registrar-consulta:{Tipo;IdFactura}`),
        /// igual que el texto del aviso (`g:registrar-consulta-factura:{...}`).
        /// </summary>
        public int? IdFacturaLigada { get; init; }

        /// <summary>
        /// Mapa Hechos/Etiqueta: POR QUE LA MERCANCIA O EL DINERO SIGUE AHI
        /// (estatus+estado+POR QUE+lo que falta), con su letrero de
        /// procedencia de la asuncion cuando no hay bandera oficial. Viene
        /// con default vacio para que los tests del reporte solo armen lo suyo.
        /// </summary>
        public HechosDocumento Hechos { get; init; } = new HechosDocumento();

        /// <summary>
        /// Etiqueta del documento: titulo, linea de hallazgo y estado que
        /// usa la impresion. Vacia por default.
        /// </summary>
        public EtiquetaDocumento Etiqueta { get; init; } = new EtiquetaDocumento(string.Empty, string.Empty, string.Empty, JuicioEstado.Neutro);

        /// <summary>
        /// Lo que ocurrio entre el documento y su factura, con el historial
        /// de la factura: de CUEN_COBRO (entidad cobrada/abonada/saldada,
        /// vendedor desde VEND_VENDEDOR, inmune a la reasignacion de cliente)
        /// y, para de contado, de la cadena venta -A-> remision -C-> factura
        /// (espejo de la pasada de consolidacion del VB6, linea 15014).
        /// Null si no hay cobro ni liga advertida.
        /// </summary>
        public DataTable? Cobro { get; init; }

        /// <summary>
        /// Estado de cuenta del factor (cfd_factory_profiles): solo los
        /// perfiles FACTOR con SAE_IDCLIE y el CLIENTE=CONCEPTO=
        /// REF_CLIENTE=REFERENCIA=FACT_CONOC de la factura ("FACT_CONOC") —
        /// la misma vara de ConsultaFacturaForm.GetFactorRows, sin Nombre de
        /// Cliente (SAE no la consolida). Null si el receptor no es factor o
        /// sin match. Rotulo por filas: "Factor" / "Banco" /
        /// "Metodo de Pago".
        /// </summary>
        public DataTable? EstadoCuenta { get; init; }

        /// <summary>Comision del vendedor (COMI_VEND_COMISION), solo ventas.</summary>
        public ComisionDocumento? Comision { get; init; }

        /// <summary>
        /// Avisos y excepciones del documento: "Renglon con status n",
        /// "Cancelada" (tacha del visor), "No tiene
        /// impuestos"... Mismo patron que el panel amarillo del listado de
        /// facturas (InlayhintLeft reusable de ConsultaFacturaForm).
        /// </summary>
        public IReadOnlyList<string> Avisos { get; init; } = System.Array.Empty<string>();

        /// <summary>Cabecero del documento, en el orden del reporte impreso.</summary>
        public IReadOnlyList<RenglonEncabezado> Documento { get; init; } = System.Array.Empty<RenglonEncabezado>();

        /// <summary>Titulo de la seccion de contraparte ("Cliente", "Embarque", ...).</summary>
        public string TituloContraparte { get; init; } = string.Empty;

        /// <summary>Contraparte del documento (cliente / embarque / proveedor).</summary>
        public IReadOnlyList<RenglonEncabezado> Contraparte { get; init; } = System.Array.Empty<RenglonEncabezado>();

        /// <summary>
        /// Identidad fiscal-comercial de la FACTURA FINAL ligada al
        /// documento: Nombre, RFC, Dirección,
        /// Servicio y Uso CFDI, Forma y Método de Pago — contraparte
        /// SECUNDARIA a través de la liga (el "a quien" que pidio el usuario
        /// "abra la factura") sin retirar la contraparte DIRECTA de SAE
        /// (embarque/remision). Vacia si no hay factura ligada o el
        /// proveedor SAE no pudo leerla.
        /// </summary>
        public IReadOnlyList<RenglonEncabezado> Factura { get; init; } = System.Array.Empty<RenglonEncabezado>();

        /// <summary>
        /// Partidas exactas del KARDEX: renglon, unidades, articulo, modelo
        /// (descripcion), CODIGO DEL ALMACEN del renglon (el servicio
        /// aras + la forma del SAE añaden las columnas Codigo y Total sin
        /// caja — un ingreso AJUSTE no viaja almacen y se queda en blanco),
        /// precio FINAL (PRECIO_UNI con DESCUENTO_VALOR restado —
        /// InformacionDatosReimpresionVentas), total con su descuento y
        /// tipo de producto.
        /// </summary>
        public DataTable Partidas { get; init; } = new DataTable();

        /// <summary>
        /// Los columnas de las partidas con su etiqueta FIJA del SAE
        /// (la tabla rotulada): viajan DIRECTAMENTE al aspx aras (sin
        /// diccionario propio en Editor.js) y son el orden de las columnas del
        /// grid local. Es el REPORTE quien manda que "fecha" y "costo" no se
        /// despliegan en la partida de una FACTURA de cliente: aqui
        /// solo viajan las columnas que si le corresponden.
        /// </summary>
        public IReadOnlyList<ColumnaPartida> ColumnasPartidas { get; init; } = System.Array.Empty<ColumnaPartida>();

        /// <summary>
        /// Titulo de la seccion de partidas — lo de SAE (DetalleConcepto de
        /// DetalleDocumentoConsulta.vb): "Productos" cargo, "Recibi" abono,
        /// "Bancos (SAE_CTKBCO)" corte, "Concepto" ajuste.
        /// </summary>
        public string TituloPartidas { get; init; } = string.Empty;

        /// <summary>Totales del documento, en el orden del reporte impreso.</summary>
        public IReadOnlyList<RenglonEncabezado> Totales { get; init; } = System.Array.Empty<RenglonEncabezado>();
    }

    /// <summary>Comision del vendedor de un documento; Liquidado == null es "pendiente".</summary>
    internal sealed record ComisionDocumento(string Vendedor, decimal Importe, decimal? Liquidado, string Leyenda);
}
