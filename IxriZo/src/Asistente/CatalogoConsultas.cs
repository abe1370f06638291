/*
 * Holds a fixed catalog of named, read-only query tools the assistant's model may call, each
 * pairing a name, a description, an optional permission and declared parameters with a delegate
 * that takes a dictionary of string arguments and returns a ResultadoConsulta carrying a summary,
 * a table, links, a short synthesis or an error. Buscar finds a tool by name. ResumenDelNegocio
 * reruns other tools through Observar to build a panorama. Most query methods open their own SQL
 * connection and probe the schema with TablaExiste, ColExiste and Col to pick table and column
 * names. They then append a franchise lock clause from a Candado helper, bind dates and counts as
 * SQL parameters, fill the table, word a summary, and hand any exception to r.Fallar. ComoSeHace
 * reads the embedded manual instead of the database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.CFDI;
using IxriZo.Cobranza;
using IxriZo.Core.Asistente;
using IxriZo.Core.Ayuda;
using IxriZo.Core.Cobranza;
using IxriZo.Core.Compras;
using IxriZo.Core.Datos;
using IxriZo.Core.Franquicias;
using IxriZo.Core.Impresion;
using IxriZo.Franquicias;
using IxriZo.Configuracion;
using IxriZo.Consultas;
using IxriZo.CuentasPorPagar;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Security;
using IxriZo.Trazabilidad;

namespace IxriZo.Asistente
{
    /// <summary>
    /// El catálogo cerrado de consultas de datos que el Asistente puede usar cuando la respuesta depende de datos reales.
    /// Cada consulta se parametriza en código (nunca SQL armado por el modelo) y es de solo lectura.
    ///
    /// No hay aquí una consulta por cada pregunta: si el usuario pide algo que se sale del catálogo, el Asistente responde que
    /// aún no cubre esa consulta (nunca inventa datos). Las respuestas "de procedimiento" las da el manual, con
    /// la herramienta <c>ComoSeHace</c>.
    /// </summary>
    public static class CatalogoConsultas
    {
        // Cuántas secciones del manual se le mandan al modelo.
        private const int SeccionesAlModelo = 3;
        // Cuántos renglones se listan en las carteras.
        private const int TopCartera = 10;

        /// <summary>Catálogo completo de herramientas, en el orden en que las expone al modelo.</summary>
        public static readonly List<HerramientaConsulta> Herramientas = new List<HerramientaConsulta>
        {
            new HerramientaConsulta
            {
                // Buscar matches Nombre case-insensitively and returns the first hit, so two
                // entries differing only in case would leave the second unreachable. Parametros
                // only describe arguments: each handler re-reads its own keys through FechaArg,
                // EnteroArg or TextoArg and applies its own fallback, such as TopCartera for top,
                // which agrees with the Default shown here. Permiso is the permission Observar
                // checks with RoleGuard before running a tool inside the panorama.
                Nombre = "VentasPorPeriodo",
                Descripcion = "Total e importe de ventas (no canceladas) entre dos fechas.",
                Parametros = new List<ParametroHerramienta>
                {
                    new ParametroHerramienta { Nombre="fechaInicio", Tipo="fecha", Requerido=true, Descripcion="Fecha inicial (YYYY-MM-DD)" },
                    new ParametroHerramienta { Nombre="fechaFin",    Tipo="fecha", Requerido=true, Descripcion="Fecha final (YYYY-MM-DD)" },
                },
                Ejecutar = VentasPorPeriodo,
            },
            new HerramientaConsulta
            {
                Nombre = "VentasPorDia",
                Descripcion = "Serie de ventas día por día (total e importe por fecha) entre dos fechas; útil para tendencia y mejor día.",
                Parametros = new List<ParametroHerramienta>
                {
                    new ParametroHerramienta { Nombre="fechaInicio", Tipo="fecha", Requerido=true, Descripcion="Fecha inicial (YYYY-MM-DD)" },
                    new ParametroHerramienta { Nombre="fechaFin",    Tipo="fecha", Requerido=true, Descripcion="Fecha final (YYYY-MM-DD)" },
                },
                Ejecutar = VentasPorDia,
            },
            new HerramientaConsulta
            {
                Nombre = "TopProductos",
                Descripcion = "Productos más vendidos por importe entre dos fechas.",
                Parametros = new List<ParametroHerramienta>
                {
                    new ParametroHerramienta { Nombre="fechaInicio", Tipo="fecha", Requerido=true, Descripcion="Fecha inicial (YYYY-MM-DD)" },
                    new ParametroHerramienta { Nombre="fechaFin",    Tipo="fecha", Requerido=true, Descripcion="Fecha final (YYYY-MM-DD)" },
                    new ParametroHerramienta { Nombre="top", Tipo="entero", Requerido=false, Descripcion="Cuántos (default 10)", Default="10" },
                },
                Ejecutar = TopProductos,
            },
            new HerramientaConsulta
            {
                Nombre = "TopProductosPorTienda",
                Descripcion = "Productos más vendidos POR TIENDA/sucursal entre dos fechas (top N por cada tienda). Se usa cuando pidan los más vendidos \"por tienda\" o comparar tiendas por producto.",
                Parametros = new List<ParametroHerramienta>
                {
                    new ParametroHerramienta { Nombre="fechaInicio", Tipo="fecha", Requerido=true, Descripcion="Fecha inicial (YYYY-MM-DD)" },
                    new ParametroHerramienta { Nombre="fechaFin",    Tipo="fecha", Requerido=true, Descripcion="Fecha final (YYYY-MM-DD)" },
                    new ParametroHerramienta { Nombre="top", Tipo="entero", Requerido=false, Descripcion="Cuántos por tienda (default 5)", Default="5" },
                },
                Ejecutar = TopProductosPorTienda,
            },
            new HerramientaConsulta
            {
                Nombre = "UtilidadPorArticulo",
                Descripcion = "Artículos que dan MÁS UTILIDAD (venta sin impuestos menos costo, con devoluciones netas) entre dos fechas, con margen %. Se usa para \"qué artículo deja más utilidad/ganancia\" o el más/menos rentable.",
                Permiso = "FUNC_RPT_UTILIDAD", PermisoDelegable = false,
                ParaQue = "ver la utilidad por artículo (el reporte «Utilidad por período»)",
                Parametros = new List<ParametroHerramienta>
                {
                    new ParametroHerramienta { Nombre="fechaInicio", Tipo="fecha", Requerido=true, Descripcion="Fecha inicial (YYYY-MM-DD)" },
                    new ParametroHerramienta { Nombre="fechaFin",    Tipo="fecha", Requerido=true, Descripcion="Fecha final (YYYY-MM-DD)" },
                    new ParametroHerramienta { Nombre="top", Tipo="entero", Requerido=false, Descripcion="Cuántos (default 10)", Default="10" },
                },
                Ejecutar = UtilidadPorArticulo,
            },
            new HerramientaConsulta
            {
                Nombre = "ProductosMenosVendidos",
                Descripcion = "Artículos MENOS vendidos (que SÍ tuvieron venta) por importe entre dos fechas. Se usa para \"el/los menos vendidos\". Para los que NO se han vendido nada, se usa ProductosSinVenta.",
                Parametros = new List<ParametroHerramienta>
                {
                    new ParametroHerramienta { Nombre="fechaInicio", Tipo="fecha", Requerido=true, Descripcion="Fecha inicial (YYYY-MM-DD)" },
                    new ParametroHerramienta { Nombre="fechaFin",    Tipo="fecha", Requerido=true, Descripcion="Fecha final (YYYY-MM-DD)" },
                    new ParametroHerramienta { Nombre="top", Tipo="entero", Requerido=false, Descripcion="Cuántos (default 10)", Default="10" },
                },
                Ejecutar = ProductosMenosVendidos,
            },
            new HerramientaConsulta
            {
                Nombre = "InventarioBajo",
                Descripcion = "Artículos con existencia por debajo o igual a su stock mínimo.",
                Parametros = new List<ParametroHerramienta>(),
                Ejecutar = (p) => InventarioBajo(),
            },
            new HerramientaConsulta
            {
                Nombre = "Caducidades",
                Descripcion = "Lotes por vencer en los próximos N días, con su valor en riesgo.",
                Parametros = new List<ParametroHerramienta>
                {
                    new ParametroHerramienta { Nombre="dias", Tipo="entero", Requerido=false, Descripcion="Horizonte en días (default 30)", Default="30" },
                },
                Ejecutar = Caducidades,
            },
            new HerramientaConsulta
            {
                Nombre = "ResumenDelDia",
                Descripcion = "Resumen de un día: número de tickets, total vendido y ticket promedio (default hoy).",
                Parametros = new List<ParametroHerramienta>
                {
                    new ParametroHerramienta { Nombre="fecha", Tipo="fecha", Requerido=false, Descripcion="Día a consultar (YYYY-MM-DD, default hoy)" },
                },
                Ejecutar = ResumenDelDia,
            },
            new HerramientaConsulta
            {
                Nombre = "VentasPorVendedor",
                Descripcion = "Ventas (importe y número) agrupadas por vendedor entre dos fechas.",
                Parametros = new List<ParametroHerramienta>
                {
                    new ParametroHerramienta { Nombre="fechaInicio", Tipo="fecha", Requerido=true, Descripcion="Fecha inicial (YYYY-MM-DD)" },
                    new ParametroHerramienta { Nombre="fechaFin",    Tipo="fecha", Requerido=true, Descripcion="Fecha final (YYYY-MM-DD)" },
                },
                Ejecutar = VentasPorVendedor,
            },
            new HerramientaConsulta
            {
                Nombre = "VentasPorFormaPago",
                Descripcion = "Ventas agrupadas por forma de pago (efectivo, tarjeta, etc.) entre dos fechas.",
                Parametros = new List<ParametroHerramienta>
                {
                    new ParametroHerramienta { Nombre="fechaInicio", Tipo="fecha", Requerido=true, Descripcion="Fecha inicial (YYYY-MM-DD)" },
                    new ParametroHerramienta { Nombre="fechaFin",    Tipo="fecha", Requerido=true, Descripcion="Fecha final (YYYY-MM-DD)" },
                },
                Ejecutar = VentasPorFormaPago,
            },
            new HerramientaConsulta
            {
                Nombre = "TopClientes",
                Descripcion = "Clientes que más compraron por importe entre dos fechas.",
                Parametros = new List<ParametroHerramienta>
                {
                    new ParametroHerramienta { Nombre="fechaInicio", Tipo="fecha", Requerido=true, Descripcion="Fecha inicial (YYYY-MM-DD)" },
                    new ParametroHerramienta { Nombre="fechaFin",    Tipo="fecha", Requerido=true, Descripcion="Fecha final (YYYY-MM-DD)" },
                    new ParametroHerramienta { Nombre="top", Tipo="entero", Requerido=false, Descripcion="Cuántos (default 10)", Default="10" },
                },
                Ejecutar = TopClientes,
            },
            new HerramientaConsulta
            {
                Nombre = "CuentasPorCobrar",
                Descripcion = "Cuánto deben en TOTAL los clientes (del libro de cuentas por cobrar), cuánto de eso está vencido y quiénes deben más.",
                Permiso = "FUNC_CXC_VER_ESTADOS",
                ParaQue = "consultar lo que deben los clientes (estados de cuenta)",
                Parametros = new List<ParametroHerramienta>(),
                Ejecutar = (Dictionary<string,string> _) => CuentasPorCobrar(),
            },
            new HerramientaConsulta
            {
                Nombre = "SaldoCliente",
                Descripcion = "Cuánto debe UN cliente (por nombre o clave): su saldo del libro, lo vencido, los documentos que debe, su último pago, su límite de crédito y si está bloqueado.",
                Permiso = "FUNC_CXC_VER_ESTADOS",
                ParaQue = "consultar lo que debe un cliente (su estado de cuenta)",
                Parametros = new List<ParametroHerramienta>
                {
                    new ParametroHerramienta { Nombre="cliente", Tipo="texto", Requerido=true, Descripcion="Nombre, parte del nombre o clave del cliente" },
                },
                Ejecutar = SaldoCliente,
            },
            new HerramientaConsulta
            {
                Nombre = "ExplicarFactura",
                Descripcion = "Qué pasó con UNA factura (CFDI), por su serie y folio o su UUID: si está timbrada o cancelada, su método (PUE o PPD), su cliente, el ticket que ampara, los complementos de pago que la cubren y lo que le falta, y por qué APARECE o NO APARECE en «Complemento de pago (REP)» —antes «Pagos CFDI»— para generarle su complemento de pago.",
                Permiso = "FUNC_RPT_VENTAS",
                ParaQue = "consultar una factura y sus complementos de pago",
                Parametros = new List<ParametroHerramienta>
                {
                    new ParametroHerramienta { Nombre="factura", Tipo="texto", Requerido=true,
                        Descripcion="Serie y folio de la factura TAL COMO LOS ESCRIBIÓ el usuario (p. ej. «A 846» o «A846»), solo el folio (846) o su folio fiscal (UUID)" },
                },
                Ejecutar = ExplicarFactura,
            },
            new HerramientaConsulta
            {
                Nombre = "CuentasPorPagar",
                Descripcion = "Cuánto se les debe en TOTAL a los proveedores (del libro de cuentas por pagar) y a cuál se le debe más.",
                Permiso = "FUNC_CXP_VER_ESTADOS",
                ParaQue = "consultar lo que se les debe a los proveedores (estados de cuenta)",
                Parametros = new List<ParametroHerramienta>(),
                Ejecutar = (Dictionary<string,string> _) => CuentasPorPagar(),
            },
            new HerramientaConsulta
            {
                Nombre = "ComprasPorPeriodo",
                Descripcion = "Total e importe de compras (no canceladas) entre dos fechas.",
                Permiso = "FUNC_RPT_COMPRAS",
                ParaQue = "ver el reporte de compras",
                Parametros = new List<ParametroHerramienta>
                {
                    new ParametroHerramienta { Nombre="fechaInicio", Tipo="fecha", Requerido=true, Descripcion="Fecha inicial (YYYY-MM-DD)" },
                    new ParametroHerramienta { Nombre="fechaFin",    Tipo="fecha", Requerido=true, Descripcion="Fecha final (YYYY-MM-DD)" },
                },
                Ejecutar = ComprasPorPeriodo,
            },
            new HerramientaConsulta
            {
                Nombre = "ProductosSinVenta",
                Descripcion = "Artículos activos que NO se han vendido en los últimos N días (lento movimiento).",
                Parametros = new List<ParametroHerramienta>
                {
                    new ParametroHerramienta { Nombre="dias", Tipo="entero", Requerido=false, Descripcion="Días sin venta (default 30)", Default="30" },
                },
                Ejecutar = ProductosSinVenta,
            },
            new HerramientaConsulta
            {
                Nombre = "ComparativoVentas",
                Descripcion = "Compara las ventas de un periodo contra el periodo inmediatamente anterior de igual duración (con % de variación).",
                Parametros = new List<ParametroHerramienta>
                {
                    new ParametroHerramienta { Nombre="fechaInicio", Tipo="fecha", Requerido=true, Descripcion="Fecha inicial (YYYY-MM-DD)" },
                    new ParametroHerramienta { Nombre="fechaFin",    Tipo="fecha", Requerido=true, Descripcion="Fecha final (YYYY-MM-DD)" },
                },
                Ejecutar = ComparativoVentas,
            },
            new HerramientaConsulta
            {
                Nombre = "TicketPromedio",
                Descripcion = "Ticket promedio, número de tickets y total vendido entre dos fechas.",
                Parametros = new List<ParametroHerramienta>
                {
                    new ParametroHerramienta { Nombre="fechaInicio", Tipo="fecha", Requerido=true, Descripcion="Fecha inicial (YYYY-MM-DD)" },
                    new ParametroHerramienta { Nombre="fechaFin",    Tipo="fecha", Requerido=true, Descripcion="Fecha final (YYYY-MM-DD)" },
                },
                Ejecutar = TicketPromedio,
            },
            new HerramientaConsulta
            {
                Nombre = "VentasPorHora",
                Descripcion = "Ventas por hora del día (horas pico) entre dos fechas.",
                Parametros = new List<ParametroHerramienta>
                {
                    new ParametroHerramienta { Nombre="fechaInicio", Tipo="fecha", Requerido=true, Descripcion="Fecha inicial (YYYY-MM-DD)" },
                    new ParametroHerramienta { Nombre="fechaFin",    Tipo="fecha", Requerido=true, Descripcion="Fecha final (YYYY-MM-DD)" },
                },
                Ejecutar = VentasPorHora,
            },
            new HerramientaConsulta
            {
                Nombre = "VentasPorCategoria",
                Descripcion = "Ventas agrupadas por categoría de artículo entre dos fechas.",
                Parametros = new List<ParametroHerramienta>
                {
                    new ParametroHerramienta { Nombre="fechaInicio", Tipo="fecha", Requerido=true, Descripcion="Fecha inicial (YYYY-MM-DD)" },
                    new ParametroHerramienta { Nombre="fechaFin",    Tipo="fecha", Requerido=true, Descripcion="Fecha final (YYYY-MM-DD)" },
                },
                Ejecutar = (p) => VentasPorAgrupador(p, "IdCategoria", "Categorias", "categoría"),
            },
            new HerramientaConsulta
            {
                Nombre = "VentasPorFamilia",
                Descripcion = "Ventas agrupadas por familia de artículo entre dos fechas.",
                Parametros = new List<ParametroHerramienta>
                {
                    new ParametroHerramienta { Nombre="fechaInicio", Tipo="fecha", Requerido=true, Descripcion="Fecha inicial (YYYY-MM-DD)" },
                    new ParametroHerramienta { Nombre="fechaFin",    Tipo="fecha", Requerido=true, Descripcion="Fecha final (YYYY-MM-DD)" },
                },
                Ejecutar = (p) => VentasPorAgrupador(p, "IdFamilia", "Familias", "familia"),
            },
            new HerramientaConsulta
            {
                Nombre = "VentasPorTienda",
                Descripcion = "Ventas agrupadas por tienda/sucursal entre dos fechas.",
                Parametros = new List<ParametroHerramienta>
                {
                    new ParametroHerramienta { Nombre="fechaInicio", Tipo="fecha", Requerido=true, Descripcion="Fecha inicial (YYYY-MM-DD)" },
                    new ParametroHerramienta { Nombre="fechaFin",    Tipo="fecha", Requerido=true, Descripcion="Fecha final (YYYY-MM-DD)" },
                },
                Ejecutar = VentasPorTienda,
            },
            new HerramientaConsulta
            {
                Nombre = "UtilidadPorPeriodo",
                Descripcion = "Utilidad bruta (venta sin impuestos menos costo, con devoluciones netas) y margen % entre dos fechas: la misma cifra del reporte «Utilidad por período», con el costo congelado de cada venta.",
                Permiso = "FUNC_RPT_UTILIDAD", PermisoDelegable = false,
                ParaQue = "ver la utilidad (el reporte «Utilidad por período»)",
                Parametros = new List<ParametroHerramienta>
                {
                    new ParametroHerramienta { Nombre="fechaInicio", Tipo="fecha", Requerido=true, Descripcion="Fecha inicial (YYYY-MM-DD)" },
                    new ParametroHerramienta { Nombre="fechaFin",    Tipo="fecha", Requerido=true, Descripcion="Fecha final (YYYY-MM-DD)" },
                },
                Ejecutar = UtilidadPorPeriodo,
            },
            new HerramientaConsulta
            {
                Nombre = "VentasCanceladas",
                Descripcion = "Número e importe de ventas CANCELADAS entre dos fechas.",
                Parametros = new List<ParametroHerramienta>
                {
                    new ParametroHerramienta { Nombre="fechaInicio", Tipo="fecha", Requerido=true, Descripcion="Fecha inicial (YYYY-MM-DD)" },
                    new ParametroHerramienta { Nombre="fechaFin",    Tipo="fecha", Requerido=true, Descripcion="Fecha final (YYYY-MM-DD)" },
                },
                Ejecutar = VentasCanceladas,
            },
            new HerramientaConsulta
            {
                Nombre = "FacturasPorPeriodo",
                Descripcion = "Facturas (CFDI) emitidas entre dos fechas: cuántas, importe y cuántas timbradas.",
                Parametros = new List<ParametroHerramienta>
                {
                    new ParametroHerramienta { Nombre="fechaInicio", Tipo="fecha", Requerido=true, Descripcion="Fecha inicial (YYYY-MM-DD)" },
                    new ParametroHerramienta { Nombre="fechaFin",    Tipo="fecha", Requerido=true, Descripcion="Fecha final (YYYY-MM-DD)" },
                },
                Ejecutar = FacturasPorPeriodo,
            },
            new HerramientaConsulta
            {
                Nombre = "ExistenciaArticulo",
                Descripcion = "Existencia actual (stock) de un artículo buscado por nombre o clave.",
                Parametros = new List<ParametroHerramienta>
                {
                    new ParametroHerramienta { Nombre="articulo", Tipo="texto", Requerido=true, Descripcion="Nombre o clave del artículo" },
                },
                Ejecutar = ExistenciaArticulo,
            },
            new HerramientaConsulta
            {
                Nombre = "PrecioArticulo",
                Descripcion = "Precio de venta y costo de un artículo buscado por nombre o clave (con margen).",
                Parametros = new List<ParametroHerramienta>
                {
                    new ParametroHerramienta { Nombre="articulo", Tipo="texto", Requerido=true, Descripcion="Nombre o clave del artículo" },
                },
                Ejecutar = PrecioArticulo,
            },
            new HerramientaConsulta
            {
                Nombre = "ValorInventario",
                Descripcion = "Valor total del inventario a costo (existencia × costo) y número de artículos.",
                Permiso = "FUNC_INV_COSTOS", PermisoDelegable = false,
                ParaQue = "ver los costos del inventario",
                Parametros = new List<ParametroHerramienta>(),
                Ejecutar = (p) => ValorInventario(),
            },
            new HerramientaConsulta
            {
                Nombre = "ListarReportes",
                Descripcion = "Lista los REPORTES/vistas ya definidos en el sistema que el usuario puede consultar (respeta permisos y su franquicia). Se usa cuando pregunten qué reportes hay o cuáles pueden ver.",
                Parametros = new List<ParametroHerramienta>(),
                Ejecutar = (p) => ListarReportes(),
            },
            new HerramientaConsulta
            {
                Nombre = "ConsultarReporte",
                Descripcion = "Ejecuta y resume un REPORTE/vista EXISTENTE del sistema por su nombre (p. ej. \"Cartera vencida por antigüedad\", \"Existencias críticas\", \"Estado de cuenta de clientes\"). Respeta permisos y el candado de tienda-franquicia. Si no se conoce el nombre exacto, primero se usa ListarReportes.",
                Parametros = new List<ParametroHerramienta>
                {
                    new ParametroHerramienta { Nombre="reporte", Tipo="texto", Requerido=true, Descripcion="Nombre (o parte) del reporte como aparece en el menú" },
                },
                Ejecutar = ConsultarReporte,
            },
            new HerramientaConsulta
            {
                Nombre = "ResumenDelNegocio",
                Descripcion = "Panorama rápido del negocio HOY (ventas de hoy y ayer, por cobrar, inventario bajo y caducidades). Se usa cuando pidan \"resumen del día\", \"cómo va el negocio\" o \"un panorama del negocio\".",
                Parametros = new List<ParametroHerramienta>(),
                Ejecutar = (p) => ResumenDelNegocio(),
            },
            new HerramientaConsulta
            {
                Nombre = "ComoSeHace",
                Descripcion = "Busca en el MANUAL cómo se hace algo en el sistema: dónde está una pantalla, qué pasos lleva una operación, qué significa un mensaje o por qué algo no cuadra. Se usa para toda pregunta de PROCEDIMIENTO (\"cómo doy de alta un artículo\", \"cómo hago el corte\", \"por qué no me deja\", \"dónde veo lo que me deben\"). NO se usa para preguntas de datos del negocio: ésas van por las otras herramientas.",
                Parametros = new List<ParametroHerramienta>
                {
                    new ParametroHerramienta { Nombre="pregunta", Tipo="texto", Requerido=true, Descripcion="La pregunta del usuario, con sus palabras" },
                },
                Ejecutar = ComoSeHace,
            },
        };

        // ------------------------------------------------------------------ ComoSeHace

        /// <summary>
        /// <b>"¿cómo se hace…?"</b>: el Asistente responde de procedimiento leyendo el manual del sistema.
        ///
        /// <para>
        /// De un tema que el usuario no tiene permitido no se entrega el texto: sólo su título, el motivo
        /// y a quién pedir el permiso.
        /// </para>
        /// </summary>
        private static ResultadoConsulta ComoSeHace(Dictionary<string, string> p)
        {
            // TryGetValue leaves pregunta null when the key is absent; the next line folds null to
            // an empty string, so a missing key and a blank question both get the same prompting
            // reply.
            string pregunta;
            p.TryGetValue("pregunta", out pregunta);
            pregunta = (pregunta ?? "").Trim();
            // An empty question is answered with a prompt in Resumen, not with Error, so the model
            // asks the user what they want to do instead of reporting a failure.
            if (pregunta.Length == 0) return new ResultadoConsulta { Resumen = "¿Qué desea hacer?" };

            // Checked before any search so that a caja without the embedded manual gets an Error
            // naming an installation problem rather than a search result.
            if (!IxriZo.Ayuda.AyudaManualEmbebido.Disponible)
                return new ResultadoConsulta { Error = "El manual no está disponible en esta caja (problema de instalación)." };

            // The help service gets the trimmed question and SeccionesAlModelo (3) as the number
            // of manual sections wanted; its result carries a Veredicto, a Motivo and Items, each
            // with a Seccion, a Permiso verdict and a Destino module name.
            var r = IxriZo.Ayuda.AyudaService.Preguntar(pregunta, SeccionesAlModelo);
            // Only the three "nothing usable" verdicts return early; Dudoso and the normal verdict
            // continue into the loop that writes out sections.
            switch (r.Veredicto)
            {
                // No results, an empty question and a missing index all return the service's own
                // Motivo as the summary with no Error, so the model can relay the explanation as
                // plain text.
                case AyudaBusqueda.Veredicto.SinResultados:
                case AyudaBusqueda.Veredicto.PreguntaVacia:
                case AyudaBusqueda.Veredicto.SinIndice:
                    return new ResultadoConsulta { Resumen = r.Motivo };
            }

            // The reply is assembled as a block of "### title" headings followed by body text, one
            // block per manual section, separated by blank lines.
            var sb = new System.Text.StringBuilder();
            // A weak match still returns its sections, but first writes an instruction telling the
            // model to present them as a suggestion and not as a sure answer.
            if (r.Veredicto == AyudaBusqueda.Veredicto.Dudoso)
                sb.AppendLine("(Coincidencia floja: ofrézcalo como sugerencia, no como respuesta segura.)").AppendLine();

            // Counts the sections the user may actually read; at the end it decides whether every
            // hit was blocked.
            int permitidas = 0;
            foreach (var it in r.Items)
            {
                // Only Permitido and Libre expose the section body; every other verdict,
                // NoDelegable included, goes to the blocked branch.
                bool permitido = it.Permiso.Veredicto == AyudaPermiso.Veredicto.Permitido
                              || it.Permiso.Veredicto == AyudaPermiso.Veredicto.Libre;
                // A blocked topic writes its title, a line telling the model not to explain it,
                // the permission Motivo and a hint about whom to ask, then skips the body
                // entirely.
                if (!permitido)
                {
                    // El texto del tema no se entrega: sólo el título y el motivo.
                    sb.AppendLine("### " + it.Seccion.Titulo);
                    // The body of a forbidden topic never reaches the model; only the title and
                    // the reason for the refusal do.
                    sb.AppendLine("ESTO NO SE PUEDE EXPLICAR AL USUARIO. " + it.Permiso.Motivo);
                    // NoDelegable means only the system administrator can grant the permission;
                    // any other blocked verdict tells the user which permission is missing and
                    // that a supervisor can authorize it from the F1 help.
                    sb.AppendLine(it.Permiso.Veredicto == AyudaPermiso.Veredicto.NoDelegable
                        ? "Indíquele que ese permiso solo lo concede el administrador del sistema."
                        : "Indíquele qué permiso le falta y que puede pedir la autorización de un supervisor desde la ayuda con F1. No describa el procedimiento.");
                    sb.AppendLine();
                    continue;
                }

                // Only readable sections are counted; blocked ones were skipped by the continue
                // above.
                permitidas++;
                // A readable section gets its title with its chapter in parentheses, then its full
                // body text.
                sb.AppendLine("### " + it.Seccion.Titulo + "  (" + it.Seccion.Capitulo + ")");
                sb.AppendLine(it.Seccion.Cuerpo);
                // A non-empty Destino adds a hint that the module can be opened with the
                // AbrirModulo action; an empty Destino means there is nothing to open and no hint
                // line is written.
                if (it.Destino.Length > 0)
                    sb.AppendLine("[Se puede abrir con la acción AbrirModulo, módulo: «" + it.Destino + "»]");
                sb.AppendLine();
            }

            // Error is set only when the search returned items and none was readable. For example,
            // two items both blocked give permitidas 0 and Items.Count 2, so Error is set while
            // Resumen still carries both titles and reasons. With zero items Error stays null.
            return new ResultadoConsulta
            {
                Resumen = sb.ToString().Trim(),
                // Si salieron temas pero a ninguno tiene permiso este usuario, se avisa.
                Error = permitidas == 0 && r.Items.Count > 0 ? "El usuario no tiene permiso para lo que preguntó." : null,
            };
        }

        // ------------------------------------------------------------------ consultas implementadas
        //
        // Catálogo de consultas que el Asistente SÍ existe para responder con datos reales. No hay aquí una consulta por cada
        // pregunta posible: si el usuario pide algo que se sale de este catálogo, el Asistente responde que aún no cubre esa
        // consulta (y qué sí puede pedir). Nunca inventa datos y nunca ejecuta SQL armado por el modelo.

        /// <summary>
        /// El saldo de UN cliente, del libro de cuentas por cobrar: lo que es su
        /// <see cref="IxriZo.Core.Cobranza.SaldoClienteResumen">estado de cuenta</see>, en prosa.
        ///
        /// Si el nombre que dio encaja con más de un cliente, no se adelanta con uno al azar:
        /// el resultado trae a CADA cliente encontrado, cada uno con su enlace.
        /// </summary>
        private static ResultadoConsulta SaldoCliente(Dictionary<string, string> p)
        {
            // Literal is set from the start because the texts returned here are meant to be shown
            // to the user as written, with their own links, whichever branch returns.
            var r = new ResultadoConsulta { Literal = true };

            // Lo que eligió el usuario pulsando un enlace: el cliente, y ya está.
            int idCliente = EnteroArg(p, "idCliente", 0);
            // An idCliente argument above zero, such as the one sent back by a link from
            // ElegirCliente, skips the name search entirely; EnteroArg turns a missing or
            // non-positive id into 0, which means "search by the cliente text".
            string cliente = TextoArg(p, "cliente");
            // When the user's store scope is restricted, not-found messages say the search only
            // looked among the clients of their stores, so "not found" is not read as "does not
            // exist at all".
            string fedCanal = FranquiciaReportGuard.AlcanceTiendas().Restringido
                ? " entre los clientes de sus tiendas" : "";

            try
            {
                // The search path runs only without a chosen id; with an id the method goes
                // straight to the account statement.
                if (idCliente <= 0)
                {
                    // Neither an id nor a name: an Error asking for the client's name or key.
                    if (string.IsNullOrWhiteSpace(cliente))
                    {
                        r.Error = "Indique el nombre o la clave del cliente."; return r;
                    }

                    // falloBusqueda tells a failed search apart from an empty one: a failure
                    // returns a retry Error, while zero matches returns a friendly not-found
                    // summary.
                    bool falloBusqueda;
                    var hallados = SaldoClienteService.Buscar(cliente, out falloBusqueda);
                    if (falloBusqueda)
                    {
                        r.Error = "No pude buscar al cliente en este momento; intente de nuevo.";
                        return r;
                    }
                    // No match at all: the summary repeats what was typed, adds the store-scope
                    // note, and suggests another part of the name or the key.
                    if (hallados.Count == 0)
                    {
                        r.Resumen = $"No encontré un cliente que se llame o tenga la clave «{cliente}»"
                                  + fedCanal + ". "
                                  + "Pruebe con otra parte del nombre o con su clave.";
                        return r;
                    }

                    // Si de entre los que encajaron está uno cuyo nombre o clave IGUALAN lo que se dio,
                    // ésa es la intención.
                    var exactos = hallados
                        .Where(h => Igual(h.Clave, cliente) || Igual(h.Nombre, cliente)).ToList();
                    // An exact match on key or name wins only when it is unique. For example,
                    // "Ana" matching Ana, Anabel and Mariana picks Ana; if two clients are both
                    // named exactly Ana, the count is 2 and, with three matches overall, the user
                    // is asked to choose. A single partial match is taken as is.
                    if (exactos.Count == 1) idCliente = exactos[0].IdCliente;
                    else if (hallados.Count == 1) idCliente = hallados[0].IdCliente;
                    else return ElegirCliente(r, cliente, hallados);
                }

                // The statement service returns null for a client it cannot read; that is reported
                // as not found, with the store-scope note.
                var res = SaldoClienteService.Consultar(idCliente);
                if (res == null) { r.Resumen = "No encontré ese cliente" + fedCanal + "."; return r; }

                // Text and links come straight from the statement service; the table is rebuilt
                // here from its Documentos.
                r.Resumen = res.Texto;
                r.Enlaces = res.Enlaces;
                r.Tabla = TablaDocumentos(res);
                // Sintesis is the one-line form that callers prefer over Resumen when only a short
                // line fits, as Observar does.
                r.Sintesis = "Saldo de un cliente consultado: " + TextoAsistente.Dinero(res.Saldo) + ".";
            }
            catch (Exception ex) { r.Fallar(ex); }

            // On an exception r.Fallar has already filled the result, so the same object is
            // returned on every path.
            return r;
        }

        /// <summary>
        /// Varios clientes encajaron con lo que se dio: se devuelven los candidatos, no se elige.
        /// Cada uno con el enlace que consulta su saldo, para que el usuario pulse el suyo.
        /// </summary>
        private static ResultadoConsulta ElegirCliente(
            ResultadoConsulta r, string cliente, List<SaldoClienteService.ClienteHallado> hallados)
        {
            // At most 12 candidates are listed, linked and tabled; any beyond that only trigger
            // the "Hay más" line asking for a longer name or the key.
            var muestra = hallados.Take(12).ToList();

            var sb = new System.Text.StringBuilder();
            // The count in the text is that of the listed sample, not of all matches: 30 matches
            // read "12 clientes", followed by the "Hay más" line.
            sb.Append($"Encontré {TextoAsistente.Cuenta(muestra.Count, "cliente", "clientes")} con «{cliente}». ¿De cuál desea saber?");
            foreach (var c in muestra)
            {
                // One bullet per candidate, with the key in parentheses only when it is non-empty,
                // so clients without a key do not show an empty "(clave )".
                sb.AppendLine().Append("• ").Append(c.Nombre);
                if (c.Clave.Length > 0) sb.Append(" (clave ").Append(c.Clave).Append(')');
            }
            // The extra line appears only when the sample was truncated.
            if (hallados.Count > muestra.Count)
                sb.AppendLine().Append("Hay más: escriba una parte más larga del nombre o su clave para acotar.");
            // The links added next carry the client id in both id slots and a zero amount; picking
            // one sends that id back to SaldoCliente as idCliente, which skips the search.
            r.Resumen = sb.ToString();

            // Los enlaces se ofrecen TODOS: el usuario no tiene por qué saberse el orden en que salieron.
            foreach (var c in muestra)
                r.Enlaces.Add(new Core.Asistente.EnlaceSugerido(
                    Core.Asistente.DestinoEnlace.ConsultarSaldoCliente,
                    "Cuánto me debe " + c.Nombre + (c.Clave.Length > 0 ? " (" + c.Clave + ")" : ""),
                    c.IdCliente, c.IdCliente, 0m,
                    c.Nombre + (c.Clave.Length > 0 ? " (clave " + c.Clave + ")" : "")));

            // The table mirrors the listed sample with name and key only, since no balance has
            // been read yet for any candidate.
            var tabla = new DataTable();
            tabla.Columns.Add("Cliente", typeof(string));
            tabla.Columns.Add("Clave", typeof(string));
            foreach (var c in muestra) tabla.Rows.Add(c.Nombre, c.Clave);
            r.Tabla = tabla;
            return r;
        }

        /// <summary>Los documentos que debe el cliente, en el orden en que los da su estado de cuenta.</summary>
        private static DataTable TablaDocumentos(IxriZo.Core.Cobranza.SaldoClienteResumen.Resultado res)
        {
            // Column order here must match the argument order of Rows.Add below.
            var t = new DataTable();
            t.Columns.Add("Documento", typeof(string));
            t.Columns.Add("Fecha", typeof(DateTime));
            t.Columns.Add("Vence", typeof(DateTime));
            t.Columns.Add("Original", typeof(decimal));
            t.Columns.Add("Le falta", typeof(decimal));
            t.Columns.Add("Días vencido", typeof(int));
            // A negative DiasVencido, meaning the document is not yet due, is shown as 0: a
            // document due in five days with DiasVencido -5 appears as 0 days overdue.
            foreach (var d in res.Documentos)
                t.Rows.Add(d.Documento, d.Fecha, d.Vence, d.Original, d.Pendiente, Math.Max(0, d.DiasVencido));
            return t;
        }

        /// <summary>Comparación sin espacios a los lados y sin distinguir mayúsculas.</summary>
        private static bool Igual(string a, string b)
            => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.CurrentCultureIgnoreCase);

        /// <summary>Total de la cartera de las cuentas por cobrar y la lista de quién debe, del libro de movimientos (<c>dbo.MovimientosClientes</c>).</summary>
        private static ResultadoConsulta CuentasPorCobrar()
        {
            // Literal is set because the summary is worded here with amounts and names that must
            // be shown as computed.
            var r = new ResultadoConsulta { Literal = true };
            try
            {
                // One connection serves every step, including the per-client ledger reads inside
                // the opening-balance loop.
                using (var cnn = SqlConnectionFactory.OpenNew("CuentasPorCobrar"))
                {
                    // Detectar reports whether the client ledger table exists and which optional
                    // columns it has, such as Concepto; without the ledger the method stops with
                    // an explanatory summary and no Error.
                    var esq = LibroClientesSql.Detectar(cnn);
                    if (!esq.Existe)
                    {
                        r.Resumen = "Esta base todavía no tiene el libro de movimientos de clientes (dbo.MovimientosClientes), que es de donde sale lo que cada quien debe.";
                        return r;
                    }

                    // Today's date on the system clock drives the aging of documents, the
                    // credit-term calculation and the date quoted in the text.
                    var hoy = HorarioSistema.Ahora().Date;
                    // The lock clause restricts clients through alias "c" to the user's stores;
                    // the same clause is reused for the opening-balance query so both sources
                    // cover the same clients.
                    string candado = SaldoClienteService.CandadoSusClientes(esq, "c");

                    // ---- Saldo de cada cliente según sus movimientos del libro. ----
                    string exprSaldo = CobranzaSaldoCalculo.ExpresionSaldoSql(
                        esq.Concepto ? "m.Concepto" : "CAST(NULL AS NVARCHAR(50))", "m.TipoMovimiento", "m.Monto");
                    // Keyed by IdCliente so that a pending opening balance found later can be
                    // added onto the same client's ledger balance instead of listing the client
                    // twice.
                    var porCliente = new Dictionary<int, (string Nombre, decimal Saldo)>();
                    // The inner query sums a signed amount per client over active movements (a
                    // NULL Activo counts as active). Without a Concepto column the saldo
                    // expression receives a typed NULL and works from TipoMovimiento alone. "WHERE
                    // 1 = 1" lets the lock clause, which begins with AND, be appended as is.
                    using (var cmdSaldos = new SqlCommand(@"
SELECT c.IdCliente, ISNULL(c.Nombre, N'') AS Nombre, s.Saldo
FROM (SELECT m.IdCliente, SUM(" + exprSaldo + @") AS Saldo
      FROM dbo.MovimientosClientes m
      WHERE ISNULL(m.Activo, 1) = 1
      GROUP BY m.IdCliente) s
JOIN dbo.Clientes c ON c.IdCliente = s.IdCliente
WHERE 1 = 1" + candado, cnn) { CommandTimeout = 90 })
                    using (var rdr = cmdSaldos.ExecuteReader())
                        while (rdr.Read())
                            porCliente[Convert.ToInt32(rdr["IdCliente"])]
                                = (rdr["Nombre"]?.ToString() ?? "", Convert.ToDecimal(rdr["Saldo"]));

                    // Lo que falta del saldo inicial de la ficha se suma con la MISMA receta que el
                    // estado de cuenta, para que lo que el asistente informa cuadre con el reporte.
                    foreach (var iniC in ClientesConSaldoInicial(cnn, candado))
                    {
                        // For each client whose file carries a positive opening balance, the
                        // statement engine is rerun to learn how much of that balance is still
                        // unpaid, so the total here matches the account-statement report.
                        int idC = iniC.IdCliente; string nomIni = iniC.Nombre; decimal mc = iniC.Inicial;
                        // Reads that client's ledger entries: one query per client with an opening
                        // balance.
                        var asientos = IxriZo.Cobranza.LibroClientesSql.Leer(cnn, esq, idC);
                        // The credit term is resolved for the client against the caja's global
                        // default and is passed to the engine with today's date.
                        var plazoI = IxriZo.Cobranza.DiasCreditoRepo.Resolver(idC, IxriZo.Cobranza.DiasCreditoRepo.GlobalDeLaCaja());
                        var resC = IxriZo.Core.Cobranza.SaldoClienteResumen.Calcular(new IxriZo.Core.Cobranza.SaldoClienteResumen.Datos
                        {
                            IdCliente = idC, Nombre = nomIni, Asientos = asientos,
                            SaldoInicialFicha = mc, Plazo = plazoI, Hoy = hoy,
                        });
                        // An opening balance already fully covered adds nothing and leaves the
                        // client's ledger balance untouched.
                        if (resC.SaldoInicialPendiente <= 0m) continue;
                        // When the client had no ledger movements, TryGetValue leaves cur at its
                        // default with a zero saldo, so the pending opening balance alone becomes
                        // their balance. For example, a ledger balance of 500 plus 200 pending
                        // gives 700.
                        porCliente.TryGetValue(idC, out var cur);
                        porCliente[idC] = (nomIni, cur.Saldo + resC.SaldoInicialPendiente);
                    }

                    // ---- La lista de quién debe: los que tienen saldo a favor no se cuentan como deuda. ----
                    var deudores = porCliente.Where(k => k.Value.Saldo > 0m).OrderByDescending(k => k.Value.Saldo).ThenBy(k => k.Value.Nombre).ToList();
                    // Positive balances are debts, sorted largest first and then by name; negative
                    // ones are credits in the client's favor, kept apart; zero balances appear in
                    // neither list.
                    var aFavor = porCliente.Where(k => k.Value.Saldo < 0m).ToList();
                    // The headline total adds only debts, so credits in favor do not reduce it.
                    decimal total = deudores.Sum(k => k.Value.Saldo);

                    // ---- Cuánto de eso está vencido: la misma regla de antigüedad de los reportes de cartera. ----
                    var cartera = LibroClientesSql.LeerCarteraPorCliente(cnn, esq, hoy, "");
                    // Overdue amounts come from the portfolio aging read with an empty filter and
                    // are summed only over debtors; a debtor absent from that aging contributes 0.
                    decimal vencido = deudores.Sum(k => cartera.TryGetValue(k.Key, out var c) ? c.Vencido : 0m);
                    // Counts debtors with some overdue amount, for the "de N clientes" part of the
                    // text.
                    int conVencido = deudores.Count(k => cartera.TryGetValue(k.Key, out var c) && c.Vencido > 0m);

                    // The table lists every debtor, while the text below names only the top
                    // TopCartera.
                    var dt = new DataTable();
                    dt.Columns.Add("Cliente", typeof(string));
                    dt.Columns.Add("Saldo", typeof(decimal));
                    dt.Columns.Add("Vencido", typeof(decimal));
                    dt.Columns.Add("Días del más atrasado", typeof(int));
                    foreach (var d in deudores)
                    {
                        cartera.TryGetValue(d.Key, out var cd);
                        // A debtor with no aging entry shows 0 overdue and 0 days.
                        dt.Rows.Add(d.Value.Nombre, d.Value.Saldo, cd?.Vencido ?? 0m, cd != null ? cd.DiasVencidoMax : 0);
                    }
                    r.Tabla = dt;

                    var sb = new System.Text.StringBuilder();
                    // With no debtors the text says nobody owes anything as of today; the credit
                    // line below can still be added.
                    if (deudores.Count == 0)
                        sb.Append($"Nadie le debe nada al {FormatoFechaDocumento.SoloFecha(hoy)} según el libro de cuentas por cobrar.");
                    else
                    {
                        // The headline gives total, debtor count and date, then either the overdue
                        // amount with its client count or "Nada está vencido".
                        sb.Append($"Le deben {TextoAsistente.Dinero(total)} entre {TextoAsistente.Cuenta(deudores.Count, "cliente", "clientes")} ")
                          .Append($"al {FormatoFechaDocumento.SoloFecha(hoy)}, según el libro de cuentas por cobrar. ");
                        sb.Append(vencido > 0m
                            ? $"Vencido: {TextoAsistente.Dinero(vencido)} de {TextoAsistente.Cuenta(conVencido, "cliente", "clientes")}."
                            : "Nada está vencido.");
                        // Names the TopCartera (10) largest debtors, each with its overdue amount
                        // and oldest days only when something is overdue.
                        sb.AppendLine().AppendLine().Append("Los que más deben:");
                        foreach (var d in deudores.Take(TopCartera))
                        {
                            cartera.TryGetValue(d.Key, out var cd);
                            sb.AppendLine().Append("• ").Append(d.Value.Nombre).Append(": ").Append(TextoAsistente.Dinero(d.Value.Saldo));
                            if (cd != null && cd.Vencido > 0m)
                                sb.Append($" (vencido {TextoAsistente.Dinero(cd.Vencido)}, el más atrasado {TextoAsistente.Cuenta(cd.DiasVencidoMax, "día", "días")})");
                        }
                        // With, say, 14 debtors the text lists 10 and adds "… y 4 clientes más".
                        if (deudores.Count > TopCartera)
                            sb.AppendLine().Append($"… y {TextoAsistente.Cuenta(deudores.Count - TopCartera, "cliente más", "clientes más")}: están en el detalle.");
                    }
                    // Credits are negative, so the sum is negated for the text: balances of -150
                    // and -50 read as 200 in the clients' favor.
                    if (aFavor.Count > 0)
                        sb.AppendLine().AppendLine().Append($"Además, {TextoAsistente.Cuenta(aFavor.Count, "cliente tiene", "clientes tienen")} ")
                          .Append($"{TextoAsistente.Dinero(-aFavor.Sum(k => k.Value.Saldo))} a su favor.");

                    r.Resumen = sb.ToString();
                    // This Sintesis is the line ResumenDelNegocio shows in its "Por cobrar" row.
                    r.Sintesis = deudores.Count == 0 ? "Por cobrar: nadie debe nada."
                        : $"Por cobrar: {TextoAsistente.Dinero(total)} de {TextoAsistente.Cuenta(deudores.Count, "cliente", "clientes")}; vencido {TextoAsistente.Dinero(vencido)}.";
                    // Estado de cuenta de cada uno de los que más deben: el usuario pulsa y le abre el detalle.
                    foreach (var d in deudores.Take(TopCartera))
                        r.Enlaces.Add(new Core.Asistente.EnlaceSugerido(
                            Core.Asistente.DestinoEnlace.EstadoCuentaCliente, "Estado de cuenta de " + d.Value.Nombre,
                            d.Key, d.Key, 0m, d.Value.Nombre));
                }
            }
            catch (Exception ex) { r.Fallar(ex); }
            // Every path, including the early return when the ledger is missing, yields this same
            // result object.
            return r;
        }

        /// <summary>
        /// Clientes con saldo inicial en su ficha, de la columna <c>SaldoInicial</c> o <c>saldo_inicial</c>
        /// (la que exista). Si no existe ninguna de las dos, la lista sale vacía.
        /// </summary>
        private static List<(int IdCliente, string Nombre, decimal Inicial)> ClientesConSaldoInicial(
            SqlConnection cnn, string candado)
        {
            // The opening-balance column is looked up by name, preferring SaldoInicial and then
            // saldo_inicial; only these two fixed names are ever put into the bracketed SQL.
            var lista = new List<(int, string, decimal)>();
            string col = ColExiste(cnn, "Clientes", "SaldoInicial") ? "SaldoInicial"
                       : ColExiste(cnn, "Clientes", "saldo_inicial") ? "saldo_inicial" : null;
            // Neither column exists: an empty list, so the caller adds nothing from opening
            // balances.
            if (col == null) return lista;
            // Only positive opening balances are read; the caller's lock clause, written for alias
            // "c", is appended to the WHERE.
            using (var cmd = new SqlCommand($@"
SELECT c.IdCliente, ISNULL(c.Nombre, N'') AS Nombre, c.[{col}] AS Inicial
FROM dbo.Clientes c
WHERE ISNULL(c.[{col}], 0) > 0{candado}", cnn))
            {
                cmd.CommandTimeout = 60;
                using (var rdr = cmd.ExecuteReader())
                    while (rdr.Read())
                        lista.Add((Convert.ToInt32(rdr["IdCliente"]), rdr["Nombre"]?.ToString() ?? "",
                                   Convert.ToDecimal(rdr["Inicial"])));
            }
            // Each tuple is (IdCliente, name with NULL folded to empty, opening balance).
            return lista;
        }

        /// <summary>
        /// Total de la cartera de las cuentas por pagar y la lista de a quién se le debe, del libro
        /// de movimientos con proveedor (<c>dbo.MovimientosProveedores</c>).
        ///
        /// Es la contraparte de <see cref="CuentasPorCobrar"/>: los saldos se calculan por condición
        /// (<see cref="CuentasPagarSaldoCalculo"/>) y el libro se acota con el candado de cuentas por pagar.
        /// </summary>
        private static ResultadoConsulta CuentasPorPagar()
        {
            // Literal is set because the summary is worded here from the computed balances.
            var r = new ResultadoConsulta { Literal = true };
            try
            {
                // El candado del libro entra a la consulta de saldos, para que cada tienda vea lo que ella misma asentó.
                CandadoCxP candado = CandadoCxP.Armar();
                // The lock is built before the connection is opened and resolved against it once
                // the tables are known to exist.
                using (var cnn = SqlConnectionFactory.OpenNew("CuentasPorPagar"))
                {
                    // Both the ledger and the suppliers table are needed for the join; if either
                    // is missing the method explains that and returns without an Error.
                    if (!TablaExiste(cnn, "MovimientosProveedores") || !TablaExiste(cnn, "Proveedores"))
                    {
                        r.Resumen = "Esta base todavía no tiene el libro de movimientos de proveedores (dbo.MovimientosProveedores), que es de donde sale lo que se les debe.";
                        return r;
                    }
                    // The resolved clauses give Libro, the filter appended to the ledger query,
                    // and Restringido, which adds the "only what your stores recorded" note to the
                    // text.
                    ClausulasCxP rutas = candado.Resolver(cnn);

                    // ---- Saldo de cada proveedor según sus movimientos (por Concepto si existe, si no por TipoMovimiento). ----
                    string exprSaldo = CuentasPagarSaldoCalculo.ExpresionSaldoSql(
                        ColExiste(cnn, "MovimientosProveedores", "Concepto") ? "mp.Concepto" : "CAST(NULL AS NVARCHAR(50))", "mp.TipoMovimiento", "mp.Monto");
                    // A plain list suffices here because, unlike receivables, nothing is merged
                    // into a supplier's balance after the query.
                    var porProveedor = new List<(int Id, string Nombre, decimal Saldo)>();
                    // The inner query sums signed amounts per supplier over active movements with
                    // the ledger lock inside its WHERE; zero balances are dropped in SQL by
                    // "s.Saldo <> 0".
                    using (var cmdSaldos = new SqlCommand($@"
SELECT p.IdProveedor, ISNULL(p.Nombre, N'') AS Nombre, s.Saldo
FROM (SELECT mp.IdProveedor, SUM({exprSaldo}) AS Saldo
      FROM dbo.MovimientosProveedores mp
      WHERE ISNULL(mp.Activo, 1) = 1{rutas.Libro}
      GROUP BY mp.IdProveedor) s
JOIN dbo.Proveedores p ON p.IdProveedor = s.IdProveedor
WHERE s.Saldo <> 0", cnn) { CommandTimeout = 90 })
                    using (var rdr = cmdSaldos.ExecuteReader())
                        while (rdr.Read())
                            porProveedor.Add((Convert.ToInt32(rdr["IdProveedor"]), rdr["Nombre"]?.ToString() ?? "",
                                              Convert.ToDecimal(rdr["Saldo"])));

                    // ---- La lista de a quién se le debe: los que están a favor no se cuentan como deuda. ----
                    var deudores = porProveedor.Where(x => x.Saldo > 0m).OrderByDescending(x => x.Saldo).ThenBy(x => x.Nombre).ToList();
                    // Positive balances are what the business owes; negative ones are amounts
                    // suppliers owe the business, reported separately.
                    var aFavor = porProveedor.Where(x => x.Saldo < 0m).ToList();
                    // Only debts enter the headline total.
                    decimal total = deudores.Sum(x => x.Saldo);

                    // ---- La fecha, en hora del sistema. ----
                    DateTime hoy = HorarioSistema.Ahora().Date;
                    // The note is added only when the ledger was restricted to the user's stores.
                    string caja = rutas.Restringido ? " (solo lo asentado en sus tiendas)" : "";

                    // The table lists every supplier owed, largest first.
                    var dt = new DataTable();
                    dt.Columns.Add("Proveedor", typeof(string));
                    dt.Columns.Add("Saldo", typeof(decimal));
                    foreach (var d in deudores)
                        dt.Rows.Add(d.Nombre, d.Saldo);
                    r.Tabla = dt;

                    var sb = new System.Text.StringBuilder();
                    // With no debts the text says nothing is owed as of today, with the store note
                    // when restricted.
                    if (deudores.Count == 0)
                        sb.Append($"No les debe nada a sus proveedores al {FormatoFechaDocumento.SoloFecha(hoy)} según el libro de cuentas por pagar{caja}.");
                    else
                    {
                        // The headline gives total, supplier count and date, then the TopCartera
                        // largest, with a "… y N proveedores más" line when there are more.
                        sb.Append($"Les debe {TextoAsistente.Dinero(total)} a {TextoAsistente.Cuenta(deudores.Count, "proveedor", "proveedores")} ")
                          .Append($"al {FormatoFechaDocumento.SoloFecha(hoy)}, según el libro de cuentas por pagar{caja}.");
                        sb.AppendLine().AppendLine().Append("A quién le debe más:");
                        foreach (var d in deudores.Take(TopCartera))
                            sb.AppendLine().Append("• ").Append(d.Nombre).Append(": ").Append(TextoAsistente.Dinero(d.Saldo));
                        if (deudores.Count > TopCartera)
                            sb.AppendLine().Append($"… y {TextoAsistente.Cuenta(deudores.Count - TopCartera, "proveedor más", "proveedores más")}: están en el detalle.");
                    }
                    // Negative balances are negated for the text: -300 reads as 300 in the
                    // business's favor.
                    if (aFavor.Count > 0)
                        sb.AppendLine().AppendLine().Append($"Además, {TextoAsistente.Cuenta(aFavor.Count, "proveedor le debe", "proveedores le deben")} ")
                          .Append($"{TextoAsistente.Dinero(-aFavor.Sum(x => x.Saldo))} (saldo a favor del negocio).");

                    r.Resumen = sb.ToString();
                    // Short form for callers that want one line.
                    r.Sintesis = deudores.Count == 0 ? "Por pagar: nada."
                        : $"Por pagar: {TextoAsistente.Dinero(total)} a {TextoAsistente.Cuenta(deudores.Count, "proveedor", "proveedores")}.";
                }
            }
            catch (Exception ex) { r.Fallar(ex); }
            return r;
        }

        public static HerramientaConsulta Buscar(string nombre)
        {
            // Case-insensitive exact match on Nombre; returns null for an unknown name, which
            // Observar treats as "skip this area".
            return Herramientas.FirstOrDefault(h => string.Equals(h.Nombre, nombre, StringComparison.OrdinalIgnoreCase));
        }

        // ------------------------------------------------------------------ consultas implementadas

        private static ResultadoConsulta VentasPorPeriodo(Dictionary<string, string> p)
        {
            var r = new ResultadoConsulta();
            DateTime fi, ff;
            // Both dates must parse; FechaArg puts today in the out value on failure but returns
            // false, so here a bad date always ends in an Error.
            if (!FechaArg(p, "fechaInicio", out fi) || !FechaArg(p, "fechaFin", out ff)) { r.Error = "Faltan fechas válidas."; return r; }

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("VentasPorPeriodo"))
                {
                    // Empty alias because this query names dbo.Ventas without an alias.
                    string cand = CandadoVentas(cnn, "");
                    // The range is half-open: Fecha at or after the start day and before the day
                    // after the end day, so a sale at any hour of the end day is included.
                    using (var cmd = new SqlCommand(
                        "SELECT COUNT(*) AS NumVentas, ISNULL(SUM(Total),0) AS Total FROM dbo.Ventas WHERE ISNULL(Cancelada,0)=0 AND Fecha >= @ini AND Fecha < DATEADD(DAY,1,@fin)" + cand, cnn))
                    {
                        cmd.Parameters.AddWithValue("@ini", fi.Date);
                        cmd.Parameters.AddWithValue("@fin", ff.Date);
                        // An aggregate without GROUP BY always returns exactly one row, so reading
                        // Rows[0] is valid even with no sales (0 and 0).
                        new SqlDataAdapter(cmd).Fill(r.Tabla);
                        var first = r.Tabla.Rows[0];
                        int numVentas = Convert.ToInt32(first["NumVentas"]);
                        decimal total = Convert.ToDecimal(first["Total"]);
                        // C2 formats the total in the current culture's currency.
                        r.Resumen = $"Del {fi:dd/MM/yyyy} al {ff:dd/MM/yyyy}: {numVentas:N0} venta(s) por {total:C2}.";
                    }
                }
            }
            catch (Exception ex) { r.Fallar(ex); }
            return r;
        }

        private static ResultadoConsulta TopProductos(Dictionary<string, string> p)
        {
            var r = new ResultadoConsulta();
            DateTime fi, ff;
            if (!FechaArg(p, "fechaInicio", out fi) || !FechaArg(p, "fechaFin", out ff)) { r.Error = "Faltan fechas válidas."; return r; }
            // The top count defaults to TopCartera (10); missing, non-numeric, zero or negative
            // values all fall back to it.
            int top = EnteroArg(p, "top", TopCartera);

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("TopProductos"))
                {
                    // Uses DetalleVentas when present, otherwise the snake_case detalle_ventas,
                    // without checking the second one exists.
                    string tDet = TablaExiste(cnn, "DetalleVentas") ? "DetalleVentas" : "detalle_ventas";
                    // Col returns the first candidate column present in the detail table, or the
                    // first candidate if none is.
                    string dCant = Col(cnn, tDet, "Cantidad", "cantidad");
                    string dArt = Col(cnn, tDet, "IdArticulo", "id_articulo", "articulo_id");
                    string dVta = Col(cnn, tDet, "IdVenta", "id_venta", "venta_id");
                    // Line amount in order of preference: the Importe column, else quantity ×
                    // PrecioUnitario, else quantity × Precio, else a literal 0. DetalleCols, used
                    // by the other product rankings, prefers Subtotal instead.
                    string importe = ColExiste(cnn, tDet, "Importe") ? "ISNULL(dv.[Importe],0)"
                        : ColExiste(cnn, tDet, "PrecioUnitario") ? ("ISNULL(dv.[" + dCant + "],0)*ISNULL(dv.[PrecioUnitario],0)")
                        : ColExiste(cnn, tDet, "Precio") ? ("ISNULL(dv.[" + dCant + "],0)*ISNULL(dv.[Precio],0)")
                        : "0";
                    // Alias "v." because the ranking SQL joins Ventas as v.
                    string cand = CandadoVentas(cnn, "v.");
                    // Decides whether combo pieces may be counted; TopProductosSql combines it
                    // with the detail's columns through ConPiezas.
                    bool conVistaPiezas = PiezasVendidasSql.UsarVista(cnn);

                    using (var cmd = new SqlCommand(TopProductosSql(tDet, dCant, dArt, dVta, importe, cand, conVistaPiezas), cnn))
                    {
                        // Sixty seconds for a join over the whole sales detail in the range.
                        cmd.CommandTimeout = 60;
                        cmd.Parameters.AddWithValue("@top", top);
                        cmd.Parameters.AddWithValue("@ini", fi.Date);
                        cmd.Parameters.AddWithValue("@fin", ff.Date);
                        new SqlDataAdapter(cmd).Fill(r.Tabla);
                        // The summary is built by a separate pure method so it can be checked
                        // without a database.
                        r.Resumen = ResumenTopProductos(r.Tabla, fi, ff);
                    }
                }
            }
            catch (Exception ex) { r.Fallar(ex); }
            return r;
        }

        private static ResultadoConsulta InventarioBajo()
        {
            var r = new ResultadoConsulta();
            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("InventarioBajo"))
                {
                    // A missing Existencia column becomes a literal 0.
                    string stAlias = ColExiste(cnn, "Existencias", "Existencia") ? "ISNULL(e.Existencia,0)" : "0";
                    // The minimum comes from Articulos.StockMinimo, else
                    // Existencias.ExistenciaMinima, else a literal 0; with 0 the "> 0" condition
                    // below leaves no rows.
                    string smAlias = ColExiste(cnn, "Articulos", "StockMinimo") ? "ISNULL(a.StockMinimo,0)"
                                    : (ColExiste(cnn, "Existencias", "ExistenciaMinima") ? "ISNULL(e.ExistenciaMinima,0)" : "0");
                    // The existences lock filters by warehouse; any motive other than Ninguno
                    // means there are no figures the user may see.
                    var (cand, motivo, nota) = CandadoExistencias(cnn);
                    if (motivo != Core.Franquicias.MotivoSinCifras.Ninguno)
                    {
                        // The notice explaining why there are no figures is shown as written and
                        // returned without running the query.
                        r.Literal = true;
                        r.Resumen = FranquiciaAlcance.Aviso(motivo);
                        return r;
                    }
                    // One row per article and warehouse, so an article low in two warehouses
                    // appears twice. Only articles with a positive minimum qualify: minimum 5 and
                    // existence 3 is listed, existence 5 is listed too, existence 6 is not.
                    using (var cmd = new SqlCommand($@"
SELECT ISNULL(a.Clave,'') AS Clave, ISNULL(a.Nombre,'') AS Articulo,
       {stAlias} AS Existencia, {smAlias} AS StockMinimo, e.IdAlmacen
FROM dbo.Articulos a
INNER JOIN dbo.Existencias e ON e.IdArticulo = a.IdArticulo
WHERE ISNULL(a.Activo,1)=1 AND {smAlias} > 0 AND {stAlias} <= {smAlias}" + cand + @"
ORDER BY a.Nombre", cnn) { CommandTimeout = 60 })
                    {
                        new SqlDataAdapter(cmd).Fill(r.Tabla);
                        // The count is of article-warehouse rows, with the store note when a lock
                        // applies.
                        r.Resumen = $"{r.Tabla.Rows.Count} artículo(s){nota} en o por debajo de su stock mínimo.";
                    }
                }
            }
            catch (Exception ex) { r.Fallar(ex); }
            return r;
        }

        private static ResultadoConsulta Caducidades(Dictionary<string, string> p)
        {
            var r = new ResultadoConsulta();
            // The horizon defaults to 30 days; invalid or non-positive values fall back to it.
            int dias = EnteroArg(p, "dias", 30);

            try
            {
                // Los lotes se acotan a las tiendas del usuario.
                var cand = CandadoLotes.Armar();
                // The dashboard service reads the lots expiring within the horizon under the
                // user's store lock and reports in SinLotes why there may be nothing to show.
                var lec = CaducidadTableroService.Consultar(dias, cand);
                // A reason other than Ninguno becomes a literal notice and no table.
                if (lec.SinLotes != Core.Franquicias.MotivoSinCifras.Ninguno)
                {
                    r.Literal = true;
                    r.Resumen = FranquiciaAlcance.Aviso(lec.SinLotes);
                    return r;
                }
                var detalle = lec.Lotes;
                // The value at risk is the lot's cost, so its visibility follows the costs
                // permission.
                bool veCostos = CostosVisibles.Permitido();

                var dt = new DataTable();
                dt.Columns.Add("Articulo", typeof(string));
                dt.Columns.Add("Lote", typeof(string));
                dt.Columns.Add("Caduca", typeof(string));
                dt.Columns.Add("DiasRestantes", typeof(int));
                dt.Columns.Add("Cantidad", typeof(decimal));
                // Without the permission the column does not exist at all, so the cost never
                // appears in the table.
                if (veCostos) dt.Columns.Add("ValorEnRiesgo", typeof(decimal));
                dt.Columns.Add("Almacen", typeof(string));
                decimal riesgo = 0m;
                foreach (var x in detalle)
                {
                    var row = dt.NewRow();
                    row["Articulo"] = x.Nombre; row["Lote"] = x.NumeroLote;
                    // A lot without an expiry date shows an empty text instead of failing on
                    // format.
                    row["Caduca"] = x.FechaCaducidad?.ToString("dd/MM/yyyy") ?? "";
                    row["DiasRestantes"] = x.DiasRestantes; row["Cantidad"] = x.Cantidad;
                    row["Almacen"] = x.Almacen;
                    // El valor en riesgo es el COSTO del lote: sin el permiso no se muestra.
                    if (veCostos) row["ValorEnRiesgo"] = x.ValorEnRiesgo;
                    dt.Rows.Add(row);
                    // The risk is added up either way but only quoted when costs are visible.
                    riesgo += x.ValorEnRiesgo;
                }
                r.Tabla = dt;
                // Without the costs permission the summary omits the value and, when there are
                // lots, says which permission would show it.
                r.Resumen = veCostos
                    ? $"{detalle.Count} lote(s){cand.DeSusTiendas} por vencer en {dias} días, valor en riesgo {riesgo:C2}."
                    : $"{detalle.Count} lote(s){cand.DeSusTiendas} por vencer en {dias} días."
                      + (detalle.Count > 0 ? " (El valor en riesgo no se muestra: verlo requiere el permiso FUNC_INV_COSTOS.)" : "");
            }
            catch (Exception ex) { r.Fallar(ex); }
            return r;
        }

        private static ResultadoConsulta ResumenDelDia(Dictionary<string, string> p)
        {
            var r = new ResultadoConsulta();
            DateTime dia;
            // No date or an unparseable one means today; FechaArg has already put today in dia in
            // that case.
            if (!FechaArg(p, "fecha", out dia)) dia = HorarioSistema.Ahora().Date;

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("ResumenDelDia"))
                {
                    // Empty alias because the query below has no table alias.
                    string cand = CandadoVentas(cnn, "");
                    // AVG(NULLIF(Total,0)) leaves zero-total tickets out of the average while
                    // COUNT keeps them: totals 100, 0 and 200 give 3 tickets, total 300, average
                    // 150.
                    using (var cmd = new SqlCommand(
                        "SELECT COUNT(*) AS Tickets, ISNULL(SUM(Total),0) AS Total, ISNULL(AVG(NULLIF(Total,0)),0) AS Promedio FROM dbo.Ventas WHERE ISNULL(Cancelada,0)=0 AND Fecha >= @d AND Fecha < DATEADD(DAY,1,@d)" + cand, cnn))
                    {
                        // A single @d bounds both ends, covering the whole day.
                        cmd.Parameters.AddWithValue("@d", dia.Date);
                        new SqlDataAdapter(cmd).Fill(r.Tabla);
                        // One aggregate row always comes back, even on a day without sales.
                        var first = r.Tabla.Rows[0];
                        int tickets = Convert.ToInt32(first["Tickets"]);
                        decimal total = Convert.ToDecimal(first["Total"]);
                        decimal promedio = Convert.ToDecimal(first["Promedio"]);
                        r.Resumen = $"{dia:dd/MM/yyyy}: {tickets:N0} ticket(s) por {total:C2} (ticket promedio {promedio:C2}).";
                    }
                }
            }
            catch (Exception ex) { r.Fallar(ex); }
            return r;
        }

        private static ResultadoConsulta VentasPorVendedor(Dictionary<string, string> p)
        {
            var r = new ResultadoConsulta();
            DateTime fi, ff;
            if (!FechaArg(p, "fechaInicio", out fi) || !FechaArg(p, "fechaFin", out ff)) { r.Error = "Faltan fechas válidas."; return r; }

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("VentasPorVendedor"))
                {
                    // Alias "v." because both variants below alias Ventas as v.
                    string cand = CandadoVentas(cnn, "v.");
                    string sql;
                    // With an IdVendedor column sales group by salesperson; without it they group
                    // by the user who recorded the sale.
                    if (ColExiste(cnn, "Ventas", "IdVendedor"))
                    {
                        // LEFT JOIN keeps sales with no salesperson under "(Sin vendedor)";
                        // grouping is by name, so two salespeople with the same name are merged.
                        sql = @"
SELECT ISNULL(ve.Nombre,'(Sin vendedor)') AS Vendedor, COUNT(*) AS Ventas, SUM(ISNULL(v.Total,0)) AS Total
FROM dbo.Ventas v LEFT JOIN dbo.Vendedores ve ON ve.IdVendedor = v.IdVendedor
WHERE ISNULL(v.Cancelada,0)=0 AND v.Fecha >= @ini AND v.Fecha < DATEADD(DAY,1,@fin)" + cand + @"
GROUP BY ve.Nombre ORDER BY Total DESC";
                    }
                    else
                    {
                        // The display column of Usuarios is chosen from Nombre, NombreCompleto or
                        // Usuario, first found.
                        string cuAlias = Col(cnn, "Usuarios", "Nombre", "NombreCompleto", "Usuario");
                        sql = $@"
SELECT ISNULL(u.[{cuAlias}],'(Sin usuario)') AS Vendedor, COUNT(*) AS Ventas, SUM(ISNULL(v.Total,0)) AS Total
FROM dbo.Ventas v LEFT JOIN dbo.Usuarios u ON u.IdUsuario = v.IdUsuario
WHERE ISNULL(v.Cancelada,0)=0 AND v.Fecha >= @ini AND v.Fecha < DATEADD(DAY,1,@fin){cand}
GROUP BY u.[{cuAlias}] ORDER BY Total DESC";
                    }
                    using (var cmd = new SqlCommand(sql, cnn) { CommandTimeout = 60 })
                    {
                        cmd.Parameters.AddWithValue("@ini", fi.Date);
                        cmd.Parameters.AddWithValue("@fin", ff.Date);
                        new SqlDataAdapter(cmd).Fill(r.Tabla);
                        // Results are ordered by total descending, so the first row is the leader
                        // quoted in the summary.
                        if (r.Tabla.Rows.Count > 0)
                        {
                            var first = r.Tabla.Rows[0];
                            r.Resumen = $"Ventas por vendedor del {fi:dd/MM/yyyy} al {ff:dd/MM/yyyy}: " +
                                        $"lidera \"{first["Vendedor"]}\" con {Convert.ToDecimal(first["Total"]):C2}.";
                        }
                        else
                            r.Resumen = "No hubo ventas en ese periodo.";
                    }
                }
            }
            catch (Exception ex) { r.Fallar(ex); }
            return r;
        }

        private static ResultadoConsulta VentasPorFormaPago(Dictionary<string, string> p)
        {
            var r = new ResultadoConsulta();
            DateTime fi, ff;
            if (!FechaArg(p, "fechaInicio", out fi) || !FechaArg(p, "fechaFin", out ff)) { r.Error = "Faltan fechas válidas."; return r; }

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("VentasPorFormaPago"))
                {
                    // The lock is inserted after the WHERE and before GROUP BY, so it narrows rows
                    // and not groups.
                    string cand = CandadoVentas(cnn, "v.");
                    const string sql = @"
SELECT ISNULL(fp.Nombre,'(Sin forma)') AS FormaPago, COUNT(*) AS Ventas, SUM(ISNULL(v.Total,0)) AS Total
FROM dbo.Ventas v LEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = v.IdFormaPago
WHERE ISNULL(v.Cancelada,0)=0 AND v.Fecha >= @ini AND v.Fecha < DATEADD(DAY,1,@fin)";
                    // Sales without a payment method are kept by the LEFT JOIN and grouped under
                    // "(Sin forma)".
                    using (var cmd = new SqlCommand(sql + cand + " GROUP BY fp.Nombre ORDER BY Total DESC", cnn) { CommandTimeout = 60 })
                    {
                        cmd.Parameters.AddWithValue("@ini", fi.Date);
                        cmd.Parameters.AddWithValue("@fin", ff.Date);
                        new SqlDataAdapter(cmd).Fill(r.Tabla);
                        // The summary only counts payment methods; the amounts stay in the table.
                        r.Resumen = r.Tabla.Rows.Count > 0
                            ? $"Ventas por forma de pago del {fi:dd/MM/yyyy} al {ff:dd/MM/yyyy} ({r.Tabla.Rows.Count} forma[s])."
                            : "No hubo ventas en ese periodo.";
                    }
                }
            }
            catch (Exception ex) { r.Fallar(ex); }
            return r;
        }

        private static ResultadoConsulta TopClientes(Dictionary<string, string> p)
        {
            var r = new ResultadoConsulta();
            DateTime fi, ff;
            if (!FechaArg(p, "fechaInicio", out fi) || !FechaArg(p, "fechaFin", out ff)) { r.Error = "Faltan fechas válidas."; return r; }
            // Defaults to TopCartera (10) clients.
            int top = EnteroArg(p, "top", TopCartera);

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("TopClientes"))
                {
                    string cand = CandadoVentas(cnn, "v.");
                    const string sql = @"
SELECT TOP (@top) ISNULL(c.Nombre,'') AS Cliente, COUNT(*) AS Compras, SUM(ISNULL(v.Total,0)) AS Total
FROM dbo.Ventas v INNER JOIN dbo.Clientes c ON c.IdCliente = v.IdCliente
WHERE ISNULL(v.Cancelada,0)=0 AND v.Fecha >= @ini AND v.Fecha < DATEADD(DAY,1,@fin)";
                    // INNER JOIN drops sales without a client, and grouping by name merges clients
                    // who share a name.
                    using (var cmd = new SqlCommand(sql + cand + " GROUP BY c.Nombre ORDER BY Total DESC", cnn) { CommandTimeout = 60 })
                    {
                        cmd.Parameters.AddWithValue("@top", top);
                        cmd.Parameters.AddWithValue("@ini", fi.Date);
                        cmd.Parameters.AddWithValue("@fin", ff.Date);
                        new SqlDataAdapter(cmd).Fill(r.Tabla);
                        // The first row is the top buyer because of ORDER BY Total DESC.
                        if (r.Tabla.Rows.Count > 0)
                        {
                            var first = r.Tabla.Rows[0];
                            r.Resumen = $"Top {r.Tabla.Rows.Count} clientes del {fi:dd/MM/yyyy} al {ff:dd/MM/yyyy}. " +
                                        $"El #1 es \"{first["Cliente"]}\" con {Convert.ToDecimal(first["Total"]):C2}.";
                        }
                        else
                            r.Resumen = "No hubo ventas a clientes en ese periodo.";
                    }
                }
            }
            catch (Exception ex) { r.Fallar(ex); }
            return r;
        }

        private static ResultadoConsulta ComprasPorPeriodo(Dictionary<string, string> p)
        {
            var r = new ResultadoConsulta();
            DateTime fi, ff;
            if (!FechaArg(p, "fechaInicio", out fi) || !FechaArg(p, "fechaFin", out ff)) { r.Error = "Faltan fechas válidas."; return r; }

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("ComprasPorPeriodo"))
                {
                    // Without a Compras table the answer is a plain summary saying there is no
                    // purchasing module.
                    if (!TablaExiste(cnn, "Compras")) { r.Resumen = "No hay módulo de compras."; return r; }
                    // Passes null when Compras has no IdTienda, the same convention CandadoVentas
                    // uses for a table without a store.
                    string cadTienda = ColExiste(cnn, "Compras", "IdTienda") ? "IdTienda" : null;
                    string candC = ReporteFiltros.CandadoFranquicia(cadTienda);
                    const string sql = @"
SELECT COUNT(*) AS NumCompras, ISNULL(SUM(Total),0) AS Total FROM dbo.Compras
WHERE ISNULL(Cancelada,0)=0 AND Fecha >= @ini AND Fecha < DATEADD(DAY,1,@fin)";
                    // The lock is appended at the end of the WHERE; this command keeps the default
                    // timeout.
                    using (var cmd = new SqlCommand(sql + candC, cnn))
                    {
                        cmd.Parameters.AddWithValue("@ini", fi.Date);
                        cmd.Parameters.AddWithValue("@fin", ff.Date);
                        new SqlDataAdapter(cmd).Fill(r.Tabla);
                        // The aggregate returns a single row even when there were no purchases.
                        var first = r.Tabla.Rows[0];
                        int num = Convert.ToInt32(first["NumCompras"]);
                        decimal total = Convert.ToDecimal(first["Total"]);
                        r.Resumen = $"Del {fi:dd/MM/yyyy} al {ff:dd/MM/yyyy}: {num:N0} compra(s) por {total:C2}.";
                    }
                }
            }
            catch (Exception ex) { r.Fallar(ex); }
            return r;
        }

        private static ResultadoConsulta ProductosSinVenta(Dictionary<string, string> p)
        {
            var r = new ResultadoConsulta();
            // Thirty days by default.
            int dias = EnteroArg(p, "dias", 30);

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("ProductosSinVenta"))
                {
                    // Same detail-table resolution as in TopProductos and DetalleCols.
                    string tDet = TablaExiste(cnn, "DetalleVentas") ? "DetalleVentas" : "detalle_ventas";
                    string dArt = Col(cnn, tDet, "IdArticulo", "id_articulo", "articulo_id");
                    string dVta = Col(cnn, tDet, "IdVenta", "id_venta", "venta_id");
                    string cand = CandadoVentas(cnn, "v."); // Sólo se considera lo vendido dentro del alcance del usuario.
                    // @DET, @DVTA, @DART and @CAND are plain text placeholders replaced before the
                    // command is built; @desde stays a real SQL parameter. An active article
                    // qualifies when no non-cancelled sale within the lock has it since @desde, so
                    // a sale in a store outside the user's scope does not count. TOP 500 caps the
                    // list.
                    string sql = @"
SELECT TOP 500 ISNULL(a.Clave,'') AS Clave, ISNULL(a.Nombre,'') AS Articulo
FROM dbo.Articulos a
WHERE ISNULL(a.Activo,1)=1
  AND NOT EXISTS (
      SELECT 1 FROM dbo.@DET dv
      INNER JOIN dbo.Ventas v ON v.IdVenta = dv.[@DVTA]
      WHERE dv.[@DART] = a.IdArticulo AND ISNULL(v.Cancelada,0)=0 AND v.Fecha >= @desde@CAND)
ORDER BY a.Nombre".Replace("@DET", tDet).Replace("@DVTA", dVta).Replace("@DART", dArt).Replace("@CAND", cand);
                    using (var cmd = new SqlCommand(sql, cnn) { CommandTimeout = 90 })
                    {
                        // The cutoff is midnight of today minus dias; with 30 it starts exactly
                        // thirty days back, and sales on or after that moment count as movement.
                        cmd.Parameters.AddWithValue("@desde", HorarioSistema.Ahora().Date.AddDays(-dias));
                        new SqlDataAdapter(cmd).Fill(r.Tabla);
                        // The count reflects the rows returned, so it tops out at 500.
                        r.Resumen = $"{r.Tabla.Rows.Count} artículo(s) activos sin venta en los últimos {dias} días.";
                    }
                }
            }
            catch (Exception ex) { r.Fallar(ex); }
            return r;
        }

        private static ResultadoConsulta ComparativoVentas(Dictionary<string, string> p)
        {
            var r = new ResultadoConsulta();
            DateTime fi, ff;
            if (!FechaArg(p, "fechaInicio", out fi) || !FechaArg(p, "fechaFin", out ff)) { r.Error = "Faltan fechas válidas."; return r; }
            // A reversed range is swapped so the day count and previous window are always computed
            // forward.
            if (ff < fi) { var t = ff; ff = fi; fi = t; }
            // Days are counted inclusively: from day 1 to day 7 is 7 days.
            int dias = (ff.Date - fi.Date).Days + 1;
            // The previous window ends the day before the start and spans the same number of days:
            // a current range of days 8 to 14 compares with days 1 to 7.
            DateTime finPrevio = fi.AddDays(-1), iniPrevio = finPrevio.AddDays(-(dias - 1));

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("ComparativoVentas"))
                {
                    // Empty alias because the query names Ventas without an alias.
                    string cand = CandadoVentas(cnn, "");
                    // One scan over both windows: the outer WHERE spans from the previous start to
                    // the current end, and conditional SUMs and COUNTs split rows into each
                    // period.
                    string sql = @"
SELECT
  ISNULL(SUM(CASE WHEN Fecha>=@ini  AND Fecha<DATEADD(DAY,1,@fin)  THEN Total END),0) AS ImpActual,
  COUNT(CASE WHEN Fecha>=@ini  AND Fecha<DATEADD(DAY,1,@fin)  THEN 1 END)            AS NumActual,
  ISNULL(SUM(CASE WHEN Fecha>=@pini AND Fecha<DATEADD(DAY,1,@pfin) THEN Total END),0) AS ImpPrevio,
  COUNT(CASE WHEN Fecha>=@pini AND Fecha<DATEADD(DAY,1,@pfin) THEN 1 END)            AS NumPrevio
FROM dbo.Ventas WHERE ISNULL(Cancelada,0)=0 AND Fecha>=@pini AND Fecha<DATEADD(DAY,1,@fin)" + cand;
                    using (var cmd = new SqlCommand(sql, cnn))
                    {
                        cmd.Parameters.AddWithValue("@ini", fi.Date);
                        cmd.Parameters.AddWithValue("@fin", ff.Date);
                        cmd.Parameters.AddWithValue("@pini", iniPrevio.Date);
                        cmd.Parameters.AddWithValue("@pfin", finPrevio.Date);
                        // A local table receives the raw row because r.Tabla gets its own two-row
                        // layout below.
                        var dt = new DataTable();
                        new SqlDataAdapter(cmd).Fill(dt);
                        decimal impAct = Convert.ToDecimal(dt.Rows[0]["ImpActual"]);
                        int numAct = Convert.ToInt32(dt.Rows[0]["NumActual"]);
                        decimal impPrev = Convert.ToDecimal(dt.Rows[0]["ImpPrevio"]);
                        int numPrev = Convert.ToInt32(dt.Rows[0]["NumPrevio"]);

                        // The table shows one row for the current period and one for the previous,
                        // with their date labels.
                        r.Tabla.Columns.Add("Periodo", typeof(string));
                        r.Tabla.Columns.Add("NumVentas", typeof(int));
                        r.Tabla.Columns.Add("Importe", typeof(decimal));
                        r.Tabla.Rows.Add($"Actual {fi:dd/MM/yyyy}–{ff:dd/MM/yyyy}", numAct, impAct);
                        r.Tabla.Rows.Add($"Anterior {iniPrevio:dd/MM/yyyy}–{finPrevio:dd/MM/yyyy}", numPrev, impPrev);

                        // The change is measured against the previous amount: 1000 before and 1200
                        // now gives +20.0%. With nothing before it reads 100% if there is any
                        // current sale and 0% otherwise.
                        decimal variacion = impPrev > 0m ? (impAct - impPrev) / impPrev * 100m : (impAct > 0m ? 100m : 0m);
                        r.Resumen = $"Actual {impAct:C2} ({numAct} venta[s]) vs anterior {impPrev:C2} ({numPrev}): {(variacion >= 0 ? "+" : "")}{variacion:N1}%.";
                    }
                }
            }
            catch (Exception ex) { r.Fallar(ex); }
            return r;
        }

        private static ResultadoConsulta TicketPromedio(Dictionary<string, string> p)
        {
            var r = new ResultadoConsulta();
            DateTime fi, ff;
            if (!FechaArg(p, "fechaInicio", out fi) || !FechaArg(p, "fechaFin", out ff)) { r.Error = "Faltan fechas válidas."; return r; }

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("TicketPromedio"))
                {
                    // Empty alias for the unaliased query.
                    string cand = CandadoVentas(cnn, "");
                    // Same averaging rule as ResumenDelDia: zero-total tickets are counted but
                    // left out of the average.
                    const string sql = @"
SELECT COUNT(*) AS Tickets, ISNULL(SUM(Total),0) AS Total,
       ISNULL(AVG(NULLIF(Total,0)),0) AS Promedio
FROM dbo.Ventas WHERE ISNULL(Cancelada,0)=0 AND Fecha >= @ini AND Fecha < DATEADD(DAY,1,@fin)";
                    using (var cmd = new SqlCommand(sql + cand, cnn))
                    {
                        cmd.Parameters.AddWithValue("@ini", fi.Date);
                        cmd.Parameters.AddWithValue("@fin", ff.Date);
                        new SqlDataAdapter(cmd).Fill(r.Tabla);
                        // One aggregate row always comes back.
                        var first = r.Tabla.Rows[0];
                        int tk = Convert.ToInt32(first["Tickets"]);
                        decimal tot = Convert.ToDecimal(first["Total"]);
                        decimal prom = Convert.ToDecimal(first["Promedio"]);
                        r.Resumen = $"Del {fi:dd/MM/yyyy} al {ff:dd/MM/yyyy}: {tk:N0} ticket(s), total {tot:C2}, ticket promedio {prom:C2}.";
                    }
                }
            }
            catch (Exception ex) { r.Fallar(ex); }
            return r;
        }

        private static ResultadoConsulta VentasPorHora(Dictionary<string, string> p)
        {
            var r = new ResultadoConsulta();
            DateTime fi, ff;
            if (!FechaArg(p, "fechaInicio", out fi) || !FechaArg(p, "fechaFin", out ff)) { r.Error = "Faltan fechas válidas."; return r; }

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("VentasPorHora"))
                {
                    // Uses a separate Hora column when Ventas has one, otherwise the hour of
                    // Fecha.
                    string horaCol = ColExiste(cnn, "Ventas", "Hora") ? "DATEPART(HOUR, v.Hora)" : "DATEPART(HOUR, v.Fecha)";
                    string cand = CandadoVentas(cnn, "v.");
                    // Groups by that hour expression and orders by hour, so the table reads from
                    // early to late.
                    string sql = $@"
SELECT {horaCol} AS Hora, COUNT(*) AS Ventas, SUM(ISNULL(v.Total,0)) AS Importe
FROM dbo.Ventas v
WHERE ISNULL(v.Cancelada,0)=0 AND v.Fecha >= @ini AND v.Fecha < DATEADD(DAY,1,@fin){cand}
GROUP BY {horaCol} ORDER BY Hora";
                    using (var cmd = new SqlCommand(sql, cnn) { CommandTimeout = 60 })
                    {
                        cmd.Parameters.AddWithValue("@ini", fi.Date);
                        cmd.Parameters.AddWithValue("@fin", ff.Date);
                        new SqlDataAdapter(cmd).Fill(r.Tabla);
                        if (r.Tabla.Rows.Count > 0)
                        {
                            // Picks the hour with the largest amount; ties keep the earliest hour
                            // because only a strictly greater amount replaces it. Hours 13 and 18
                            // both at 5000 report 13:00.
                            var pico = r.Tabla.Rows[0];
                            foreach (DataRow row in r.Tabla.Rows)
                                if (Convert.ToDecimal(row["Importe"]) > Convert.ToDecimal(pico["Importe"])) pico = row;
                            r.Resumen = $"Hora pico del {fi:dd/MM/yyyy} al {ff:dd/MM/yyyy}: {Convert.ToInt32(pico["Hora"]):00}:00 con {Convert.ToDecimal(pico["Importe"]):C2}.";
                        }
                        else
                            r.Resumen = "No hubo ventas en ese periodo.";
                    }
                }
            }
            catch (Exception ex) { r.Fallar(ex); }
            return r;
        }

        /// <summary>
        /// Shared by the category and family tools; idCol and tablaCat come from the catalog's
        /// literals and are interpolated into the SQL, while etiqueta only words the messages.
        /// </summary>
        private static ResultadoConsulta VentasPorAgrupador(Dictionary<string, string> p, string idCol, string tablaCat, string etiqueta)
        {
            var r = new ResultadoConsulta();
            DateTime fi, ff;
            if (!FechaArg(p, "fechaInicio", out fi) || !FechaArg(p, "fechaFin", out ff)) { r.Error = "Faltan fechas válidas."; return r; }

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("VentasPorAgrupador"))
                {
                    // Needs both the grouping column on Articulos and its catalog table; otherwise
                    // a plain summary says that grouping is not configured.
                    if (!ColExiste(cnn, "Articulos", idCol) || !TablaExiste(cnn, tablaCat))
                    { r.Resumen = "No hay " + etiqueta + " configurada en los artículos."; return r; }
                    // DetalleCols gives the detail table, its column names and the line amount
                    // expression, preferring Subtotal.
                    var (tDet, dCant, dArt, dVta, importe) = DetalleCols(cnn);
                    string cand = CandadoVentas(cnn, "v.");
                    // LEFT JOIN keeps articles without a group under "(Sin etiqueta)"; at most 50
                    // groups, largest amount first.
                    string sql = $@"
SELECT TOP 50 ISNULL(g.Nombre,'(Sin {etiqueta})') AS Grupo,
       SUM(ISNULL(dv.[{dCant}],0)) AS Unidades, SUM({importe}) AS Importe
FROM dbo.{tDet} dv
INNER JOIN dbo.Ventas v    ON dv.[{dVta}] = v.IdVenta
INNER JOIN dbo.Articulos a ON a.IdArticulo = dv.[{dArt}]
LEFT  JOIN dbo.{tablaCat} g ON g.{idCol} = a.{idCol}
WHERE ISNULL(v.Cancelada,0)=0 AND v.Fecha >= @ini AND v.Fecha < DATEADD(DAY,1,@fin){cand}
GROUP BY g.Nombre ORDER BY Importe DESC";
                    using (var cmd = new SqlCommand(sql, cnn) { CommandTimeout = 90 })
                    {
                        cmd.Parameters.AddWithValue("@ini", fi.Date);
                        cmd.Parameters.AddWithValue("@fin", ff.Date);
                        new SqlDataAdapter(cmd).Fill(r.Tabla);
                        // The first row, highest amount, is named as the leader.
                        r.Resumen = r.Tabla.Rows.Count > 0
                            ? $"Ventas por {etiqueta} del {fi:dd/MM/yyyy} al {ff:dd/MM/yyyy}: lidera \"{r.Tabla.Rows[0]["Grupo"]}\" con {Convert.ToDecimal(r.Tabla.Rows[0]["Importe"]):C2}."
                            : "No hubo ventas en ese periodo.";
                    }
                }
            }
            catch (Exception ex) { r.Fallar(ex); }
            return r;
        }

        private static ResultadoConsulta VentasPorTienda(Dictionary<string, string> p)
        {
            var r = new ResultadoConsulta();
            DateTime fi, ff;
            if (!FechaArg(p, "fechaInicio", out fi) || !FechaArg(p, "fechaFin", out ff)) { r.Error = "Faltan fechas válidas."; return r; }

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("VentasPorTienda"))
                {
                    // Names come from Tiendas only when that table has a Nombre column; otherwise
                    // the store is shown by its id.
                    bool conTienda = TablaExiste(cnn, "Tiendas") && ColExiste(cnn, "Tiendas", "Nombre");
                    string cand = CandadoVentas(cnn, "v.");
                    // Grouping by name and id keeps two stores with the same name apart; a sale
                    // whose store has no name falls back to the id as text, and a NULL store id
                    // becomes 0.
                    string sql = conTienda
                        ? "SELECT ISNULL(t.Nombre, CAST(ISNULL(v.IdTienda,0) AS nvarchar(20))) AS Tienda, COUNT(*) AS Ventas, SUM(ISNULL(v.Total,0)) AS Importe\r\n" +
                          "FROM dbo.Ventas v LEFT JOIN dbo.Tiendas t ON t.IdTienda = v.IdTienda\r\n" +
                          "WHERE ISNULL(v.Cancelada,0)=0 AND v.Fecha >= @ini AND v.Fecha < DATEADD(DAY,1,@fin)" + cand + "\r\n" +
                          "GROUP BY t.Nombre, v.IdTienda ORDER BY Importe DESC"
                        : "SELECT CAST(ISNULL(v.IdTienda,0) AS nvarchar(20)) AS Tienda, COUNT(*) AS Ventas, SUM(ISNULL(v.Total,0)) AS Importe\r\n" +
                          "FROM dbo.Ventas v WHERE ISNULL(v.Cancelada,0)=0 AND v.Fecha >= @ini AND v.Fecha < DATEADD(DAY,1,@fin)" + cand + "\r\n" +
                          "GROUP BY v.IdTienda ORDER BY Importe DESC";
                    using (var cmd = new SqlCommand(sql, cnn) { CommandTimeout = 60 })
                    {
                        cmd.Parameters.AddWithValue("@ini", fi.Date);
                        cmd.Parameters.AddWithValue("@fin", ff.Date);
                        new SqlDataAdapter(cmd).Fill(r.Tabla);
                        // The summary only counts stores; the amounts are in the table.
                        r.Resumen = r.Tabla.Rows.Count > 0
                            ? $"Ventas por tienda del {fi:dd/MM/yyyy} al {ff:dd/MM/yyyy} ({r.Tabla.Rows.Count} tienda[s])."
                            : "No hubo ventas en ese periodo.";
                    }
                }
            }
            catch (Exception ex) { r.Fallar(ex); }
            return r;
        }

        private static ResultadoConsulta VentasCanceladas(Dictionary<string, string> p)
        {
            var r = new ResultadoConsulta();
            DateTime fi, ff;
            if (!FechaArg(p, "fechaInicio", out fi) || !FechaArg(p, "fechaFin", out ff)) { r.Error = "Faltan fechas válidas."; return r; }

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("VentasCanceladas"))
                {
                    // Empty alias for the unaliased query.
                    string cand = CandadoVentas(cnn, "");
                    // The opposite filter from the other sales queries: only rows with Cancelada =
                    // 1.
                    const string sql = @"
SELECT COUNT(*) AS Canceladas, ISNULL(SUM(Total),0) AS Total FROM dbo.Ventas
WHERE ISNULL(Cancelada,0)=1 AND Fecha >= @ini AND Fecha < DATEADD(DAY,1,@fin)";
                    using (var cmd = new SqlCommand(sql + cand, cnn))
                    {
                        cmd.Parameters.AddWithValue("@ini", fi.Date);
                        cmd.Parameters.AddWithValue("@fin", ff.Date);
                        new SqlDataAdapter(cmd).Fill(r.Tabla);
                        // One aggregate row always comes back.
                        var first = r.Tabla.Rows[0];
                        int canc = Convert.ToInt32(first["Canceladas"]);
                        decimal tot = Convert.ToDecimal(first["Total"]);
                        r.Resumen = $"Del {fi:dd/MM/yyyy} al {ff:dd/MM/yyyy}: {canc:N0} venta(s) cancelada(s) por {tot:C2}.";
                    }
                }
            }
            catch (Exception ex) { r.Fallar(ex); }
            return r;
        }

        private static ResultadoConsulta FacturasPorPeriodo(Dictionary<string, string> p)
        {
            var r = new ResultadoConsulta();
            DateTime fi, ff;
            if (!FechaArg(p, "fechaInicio", out fi) || !FechaArg(p, "fechaFin", out ff)) { r.Error = "Faltan fechas válidas."; return r; }

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("FacturasPorPeriodo"))
                {
                    // Without a Facturas table the answer is a summary saying there is no
                    // invoicing module.
                    if (!TablaExiste(cnn, "Facturas")) { r.Resumen = "No hay módulo de facturación."; return r; }
                    // When an Estatus column exists, invoices marked cancelled, in either
                    // capitalization shown, are left out; without it every invoice in range
                    // counts.
                    string cad = ColExiste(cnn, "Facturas", "Estatus") ? "AND ISNULL(f.Estatus,'') NOT IN ('Cancelada','CANCELADA')" : "";
                    // An invoice counts as stamped when its UUID is non-empty and does not begin
                    // with "PEND-"; without a UUID column the stamped count is 0.
                    string timb = ColExiste(cnn, "Facturas", "UUID") ? "SUM(CASE WHEN ISNULL(f.UUID,'')<>'' AND f.UUID NOT LIKE 'PEND-%' THEN 1 ELSE 0 END)" : "0";
                    // Sólo se cuentan y suman las facturas de las tiendas del usuario.
                    string candFac = CfdiPendientesSql.CandadoDeFactura("f",
                        CfdiPendientesSql.OpcionesDeCandado(cnn));
                    // The invoice lock built from the schema's options is appended after the
                    // status filter.
                    using (var cmd = new SqlCommand($@"
SELECT COUNT(*) AS NumFacturas, ISNULL(SUM(f.Total),0) AS Total, {timb} AS Timbradas
FROM dbo.Facturas f WHERE f.Fecha >= @ini AND f.Fecha < DATEADD(DAY,1,@fin) {cad}{candFac}", cnn) { CommandTimeout = 60 })
                    {
                        cmd.Parameters.AddWithValue("@ini", fi.Date);
                        cmd.Parameters.AddWithValue("@fin", ff.Date);
                        new SqlDataAdapter(cmd).Fill(r.Tabla);
                        var first = r.Tabla.Rows[0];
                        int num = Convert.ToInt32(first["NumFacturas"]);
                        decimal tot = Convert.ToDecimal(first["Total"]);
                        int timbr = Convert.ToInt32(first["Timbradas"]);
                        // The store note is added to the text only when a franchise lock is in
                        // force.
                        string fedAviso = IxriZo.Core.Franquicias.AvisoCampana.DeSusTiendas(ReporteFiltros.HayCandadoDeFranquicia());
                        r.Resumen = $"Del {fi:dd/MM/yyyy} al {ff:dd/MM/yyyy}: {num:N0} factura(s){fedAviso} por {tot:C2}; {timbr} timbrada(s).";
                    }
                }
            }
            catch (Exception ex) { r.Fallar(ex); }
            return r;
        }

        private static ResultadoConsulta ExistenciaArticulo(Dictionary<string, string> p)
        {
            var r = new ResultadoConsulta();
            string art = TextoArg(p, "articulo");
            if (string.IsNullOrWhiteSpace(art)) { r.Error = "Indique el nombre o la clave del artículo."; return r; }

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("ExistenciaArticulo"))
                {
                    // Same existences lock as InventarioBajo; a motive other than Ninguno returns
                    // a literal notice and no query.
                    var (cand, motivo, nota) = CandadoExistencias(cnn);
                    if (motivo != Core.Franquicias.MotivoSinCifras.Ninguno)
                    {
                        r.Literal = true;
                        r.Resumen = FranquiciaAlcance.Aviso(motivo);
                        return r;
                    }
                    // The lock goes into the LEFT JOIN's ON clause, so an article with no
                    // existences in the user's warehouses still appears with 0 instead of
                    // disappearing. Existences are summed over warehouses, per key and name, at
                    // most 50 articles.
                    using (var cmd = new SqlCommand($@"
SELECT TOP 50 ISNULL(a.Clave,'') AS Clave, ISNULL(a.Nombre,'') AS Articulo, SUM(ISNULL(e.Existencia,0)) AS Existencia
FROM dbo.Articulos a LEFT JOIN dbo.Existencias e ON e.IdArticulo = a.IdArticulo{cand}
WHERE ISNULL(a.Activo,1)=1 AND (a.Nombre LIKE @q OR a.Clave LIKE @q)
GROUP BY a.Clave, a.Nombre ORDER BY a.Nombre", cnn) { CommandTimeout = 60 })
                    {
                        // The typed text becomes a "contains" LIKE pattern bound as a parameter,
                        // matched against both name and key.
                        cmd.Parameters.AddWithValue("@q", TextoBusqueda.ParametroLikeContiene(art));
                        new SqlDataAdapter(cmd).Fill(r.Tabla);
                        // Zero, one and many matches each get their own wording; a single match
                        // quotes its stock with two decimals.
                        if (r.Tabla.Rows.Count == 0) r.Resumen = $"No encontré artículos que coincidan con \"{art}\".";
                        else if (r.Tabla.Rows.Count == 1)
                            r.Resumen = $"\"{r.Tabla.Rows[0]["Articulo"]}\": {Convert.ToDecimal(r.Tabla.Rows[0]["Existencia"]):N2} en existencia{nota}.";
                        else
                            r.Resumen = $"{r.Tabla.Rows.Count} artículos coinciden con \"{art}\"; se muestran sus existencias{nota}.";
                    }
                }
            }
            catch (Exception ex) { r.Fallar(ex); }
            return r;
        }

        private static ResultadoConsulta PrecioArticulo(Dictionary<string, string> p)
        {
            var r = new ResultadoConsulta();
            string art = TextoArg(p, "articulo");
            if (string.IsNullOrWhiteSpace(art)) { r.Error = "Indique el nombre o la clave del artículo."; return r; }

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("PrecioArticulo"))
                {
                    // The price column is the first of PrecioVenta, PrecioBase or Precio present
                    // on Articulos.
                    string aPrecio = Col(cnn, "Articulos", "PrecioVenta", "PrecioBase", "Precio");
                    // El precio de lista sí se muestra; el COSTO y el margen son precios de compra: sin el
                    // permiso de inventario con costos no se muestran.
                    bool veCostos = CostosVisibles.Permitido();
                    // The cost is shown only with both the costs permission and a Costo column.
                    bool conCosto = veCostos && ColExiste(cnn, "Articulos", "Costo");
                    // Without them the Costo column is not even selected, so it never reaches the
                    // table.
                    string aCosto = conCosto ? ", ISNULL(a.Costo,0) AS Costo" : string.Empty;
                    using (var cmd = new SqlCommand($@"
SELECT TOP 50 ISNULL(a.Clave,'') AS Clave, ISNULL(a.Nombre,'') AS Articulo,
       ISNULL(a.[{aPrecio}],0) AS Precio{aCosto}
FROM dbo.Articulos a
WHERE ISNULL(a.Activo,1)=1 AND (a.Nombre LIKE @q OR a.Clave LIKE @q)
ORDER BY a.Nombre", cnn) { CommandTimeout = 60 })
                    {
                        cmd.Parameters.AddWithValue("@q", TextoBusqueda.ParametroLikeContiene(art));
                        new SqlDataAdapter(cmd).Fill(r.Tabla);
                        if (conCosto)
                        {
                            // Margin is measured over the selling price: price 100 and cost 60
                            // give 40.00%. A zero price gives 0 instead of dividing by zero.
                            r.Tabla.Columns.Add("Margen%", typeof(decimal));
                            foreach (DataRow row in r.Tabla.Rows)
                            {
                                decimal pv = Convert.ToDecimal(row["Precio"]), c = Convert.ToDecimal(row["Costo"]);
                                row["Margen%"] = pv > 0m ? Math.Round((pv - c) / pv * 100m, 2) : 0m;
                            }
                        }
                        // Zero, one and many matches each get their own wording; the single-match
                        // text quotes cost and margin only when they were selected.
                        if (r.Tabla.Rows.Count == 0) r.Resumen = $"No encontré artículos que coincidan con \"{art}\".";
                        else if (r.Tabla.Rows.Count == 1)
                        {
                            var row = r.Tabla.Rows[0];
                            r.Resumen = $"\"{row["Articulo"]}\": precio de lista {Convert.ToDecimal(row["Precio"]):C2}"
                                      + (conCosto ? $", costo {Convert.ToDecimal(row["Costo"]):C2} (margen {Convert.ToDecimal(row["Margen%"]):N1}%)." : ".");
                        }
                        else
                            r.Resumen = $"{r.Tabla.Rows.Count} artículos coinciden con \"{art}\"; se muestran " + (conCosto ? "precio y costo." : "sus precios.");
                        // Without the permission a note says which permission would show the cost,
                        // whenever there is at least one match.
                        if (!veCostos && r.Tabla.Rows.Count > 0)
                            r.Resumen += " (El costo no se muestra: verlo requiere el permiso FUNC_INV_COSTOS.)";
                    }
                }
            }
            catch (Exception ex) { r.Fallar(ex); }
            return r;
        }

        private static ResultadoConsulta ValorInventario()
        {
            var r = new ResultadoConsulta();
            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("ValorInventario"))
                {
                    // Without a Costo column there is nothing to value by, so a plain summary is
                    // returned.
                    if (!ColExiste(cnn, "Articulos", "Costo"))
                    { r.Resumen = "Los artículos no tienen costo configurado; no puedo valuar el inventario."; return r; }
                    // valuar: true makes the lock judge its motive as an inventory valuation
                    // instead of a stock listing.
                    var (cand, motivo, nota) = CandadoExistencias(cnn, valuar: true);
                    if (motivo != Core.Franquicias.MotivoSinCifras.Ninguno)
                    {
                        r.Literal = true;
                        r.Resumen = FranquiciaAlcance.Aviso(motivo);
                        return r;
                    }
                    // Existence times cost is summed over every article-warehouse row, while
                    // articles are counted once: 10 units and 4 units of one article at cost 5
                    // give a value of 70 and a count of 1.
                    using (var cmd = new SqlCommand($@"
SELECT COUNT(DISTINCT a.IdArticulo) AS Articulos,
       ISNULL(SUM(ISNULL(e.Existencia,0) * ISNULL(a.Costo,0)),0) AS Valor
FROM dbo.Articulos a INNER JOIN dbo.Existencias e ON e.IdArticulo = a.IdArticulo
WHERE ISNULL(a.Activo,1)=1" + cand, cnn) { CommandTimeout = 90 })
                    {
                        new SqlDataAdapter(cmd).Fill(r.Tabla);
                        var first = r.Tabla.Rows[0];
                        int num = Convert.ToInt32(first["Articulos"]);
                        decimal val = Convert.ToDecimal(first["Valor"]);
                        r.Resumen = $"Valor del inventario{nota} a costo: {val:C2} en {num:N0} artículo(s).";
                    }
                }
            }
            catch (Exception ex) { r.Fallar(ex); }
            return r;
        }

        private static ResultadoConsulta TopProductosPorTienda(Dictionary<string, string> p)
        {
            var r = new ResultadoConsulta();
            DateTime fi, ff;
            if (!FechaArg(p, "fechaInicio", out fi) || !FechaArg(p, "fechaFin", out ff)) { r.Error = "Faltan fechas válidas."; return r; }
            // Five products per store by default.
            int top = EnteroArg(p, "top", 5);

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("TopProductosPorTienda"))
                {
                    // Without a store on sales or a Tiendas table the ranking cannot be split, and
                    // the summary points to the plain top-products query.
                    if (!ColExiste(cnn, "Ventas", "IdTienda") || !TablaExiste(cnn, "Tiendas"))
                    { r.Resumen = "Este sistema no separa las ventas por tienda; puede consultar \"productos más vendidos\"."; return r; }

                    var (tDet, dCant, dArt, dVta, importe) = DetalleCols(cnn);
                    string cand = CandadoVentas(cnn, "v.");
                    // The combos variant is chosen inside the builder from UsarVista and the
                    // detail's columns.
                    string sql = TopProductosPorTiendaSql(tDet, dCant, dArt, dVta, importe, cand,
                        PiezasVendidasSql.UsarVista(cnn));
                    using (var cmd = new SqlCommand(sql, cnn) { CommandTimeout = 90 })
                    {
                        cmd.Parameters.AddWithValue("@top", top);
                        cmd.Parameters.AddWithValue("@ini", fi.Date);
                        cmd.Parameters.AddWithValue("@fin", ff.Date);
                        new SqlDataAdapter(cmd).Fill(r.Tabla);
                        // The summary receives the requested top, not the number of rows returned.
                        r.Resumen = ResumenTopPorTienda(r.Tabla, top, fi, ff);
                    }
                }
            }
            catch (Exception ex) { r.Fallar(ex); }
            return r;
        }

        private static ResultadoConsulta VentasPorDia(Dictionary<string, string> p)
        {
            var r = new ResultadoConsulta();
            DateTime fi, ff;
            if (!FechaArg(p, "fechaInicio", out fi) || !FechaArg(p, "fechaFin", out ff)) { r.Error = "Faltan fechas válidas."; return r; }

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("VentasPorDia"))
                {
                    // Alias "v." for the aliased query.
                    string cand = CandadoVentas(cnn, "v.");
                    const string sql = @"
SELECT CAST(v.Fecha AS date) AS Dia, COUNT(*) AS Ventas, SUM(ISNULL(v.Total,0)) AS Importe
FROM dbo.Ventas v
WHERE ISNULL(v.Cancelada,0)=0 AND v.Fecha >= @ini AND v.Fecha < DATEADD(DAY,1,@fin)";
                    // Groups by calendar day and orders by day, so the table is a time series.
                    using (var cmd = new SqlCommand(sql + cand + " GROUP BY CAST(v.Fecha AS date) ORDER BY Dia", cnn) { CommandTimeout = 60 })
                    {
                        cmd.Parameters.AddWithValue("@ini", fi.Date);
                        cmd.Parameters.AddWithValue("@fin", ff.Date);
                        new SqlDataAdapter(cmd).Fill(r.Tabla);
                        if (r.Tabla.Rows.Count > 0)
                        {
                            // One pass adds up the total and finds the best day; ties keep the
                            // earliest day because only a strictly greater amount replaces it.
                            var mejor = r.Tabla.Rows[0];
                            decimal tot = 0m;
                            foreach (DataRow row in r.Tabla.Rows) { tot += Convert.ToDecimal(row["Importe"]); if (Convert.ToDecimal(row["Importe"]) > Convert.ToDecimal(mejor["Importe"])) mejor = row; }
                            r.Resumen = $"Ventas por día del {fi:dd/MM/yyyy} al {ff:dd/MM/yyyy}: total {tot:C2}; " +
                                        $"mejor día {Convert.ToDateTime(mejor["Dia"]):dd/MM/yyyy} con {Convert.ToDecimal(mejor["Importe"]):C2}.";
                        }
                        else
                            r.Resumen = "No hubo ventas en ese periodo.";
                    }
                }
            }
            catch (Exception ex) { r.Fallar(ex); }
            return r;
        }

        private static ResultadoConsulta ProductosMenosVendidos(Dictionary<string, string> p)
        {
            var r = new ResultadoConsulta();
            DateTime fi, ff;
            if (!FechaArg(p, "fechaInicio", out fi) || !FechaArg(p, "fechaFin", out ff)) { r.Error = "Faltan fechas válidas."; return r; }
            // Defaults to TopCartera (10).
            int top = EnteroArg(p, "top", TopCartera);

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("ProductosMenosVendidos"))
                {
                    // Same detail-column resolution as the other product rankings.
                    var (tDet, dCant, dArt, dVta, importe) = DetalleCols(cnn);
                    string cand = CandadoVentas(cnn, "v.");
                    // The builder excludes articles whose net units are not positive.
                    string sql = ProductosMenosVendidosSql(tDet, dCant, dArt, dVta, importe, cand,
                        PiezasVendidasSql.UsarVista(cnn));
                    using (var cmd = new SqlCommand(sql, cnn) { CommandTimeout = 90 })
                    {
                        cmd.Parameters.AddWithValue("@top", top);
                        cmd.Parameters.AddWithValue("@ini", fi.Date);
                        cmd.Parameters.AddWithValue("@fin", ff.Date);
                        new SqlDataAdapter(cmd).Fill(r.Tabla);
                        // Worded by a pure method that the logic test can call without SQL.
                        r.Resumen = ResumenMenosVendidos(r.Tabla, fi, ff);
                    }
                }
            }
            catch (Exception ex) { r.Fallar(ex); }
            return r;
        }

        private static ResultadoConsulta ListarReportes()
        {
            var r = new ResultadoConsulta();
            try
            {
                // Listar supplies the name and module of each report that can be consulted.
                var lista = ReportesAsistenteService.Listar();
                var dt = new DataTable();
                dt.Columns.Add("Reporte", typeof(string));
                dt.Columns.Add("Módulo", typeof(string));
                foreach (var x in lista) dt.Rows.Add(x.Nombre, x.Modulo);
                r.Tabla = dt;
                // The example request uses the first report's name so the model can show a real
                // one.
                r.Resumen = lista.Count > 0
                    ? $"Puedo consultar {lista.Count} reporte(s) del sistema. Pídame uno por su nombre (p. ej. \"consultar {lista[0].Nombre}\")."
                    : "No hay reportes con consulta SQL disponibles para su usuario; los reportes de pantalla se abren con «abrir …».";
            }
            catch (Exception ex) { r.Fallar(ex); }
            return r;
        }

        private static ResultadoConsulta ConsultarReporte(Dictionary<string, string> p)
        {
            var r = new ResultadoConsulta();
            string reporte = TextoArg(p, "reporte");
            if (string.IsNullOrWhiteSpace(reporte)) { r.Error = "Indique el nombre del reporte a consultar."; return r; }

            try
            {
                // A null result means no consultable report matched the typed name.
                var vista = ReportesAsistenteService.Buscar(reporte);
                if (vista == null)
                {
                    var todos = ReportesAsistenteService.Listar();
                    // Up to 12 report names are offered as alternatives, or "(ninguno)".
                    string disp = todos.Count > 0 ? string.Join("; ", todos.Take(12).Select(x => x.Nombre)) : "(ninguno)";
                    r.Resumen = $"No encontré un reporte consultable que coincida con \"{reporte}\". Disponibles: {disp}.";
                    return r;
                }
                try
                {
                    // At most 1000 rows are requested from the report.
                    r.Tabla = ReportesAsistenteService.Ejecutar(vista, 1000);
                }
                catch (ReportesAsistenteService.ReporteNegadoException ex)
                {
                    // Falta el permiso, o este reporte no se ve en la franquicia del usuario: se le dice. No es un fallo.
                    r.Literal = true;
                    // A denied report, by permission or franchise, is told to the user as a
                    // literal message rather than as an Error.
                    r.Resumen = ex.Message;
                    return r;
                }
                // Row count or an explicit "no rows" note, naming the report and its module.
                r.Resumen = r.Tabla.Rows.Count > 0
                    ? $"Reporte \"{vista.Nombre}\" ({vista.Modulo}): {r.Tabla.Rows.Count} fila(s)."
                    : $"El reporte \"{vista.Nombre}\" no devolvió filas.";
            }
            catch (Exception ex) { r.Error = "No pude ejecutar el reporte: " + ex.Message; }
            // This method's outer catch writes Error with the exception message directly instead
            // of calling r.Fallar.
            return r;
        }

        private static ResultadoConsulta ResumenDelNegocio()
        {
            var r = new ResultadoConsulta();
            try
            {
                var dt = new DataTable();
                dt.Columns.Add("Área", typeof(string));
                dt.Columns.Add("Resumen", typeof(string));
                // Today on the system clock; yesterday is derived from it below.
                var hoy = HorarioSistema.Ahora().Date;
                // Dates are passed as yyyy-MM-dd text, which FechaArg parses with the invariant
                // culture on its first try.
                string S(DateTime d) => d.ToString("yyyy-MM-dd");
                // Each area is run through Observar in this order and becomes a row only if it
                // succeeds; a failing or forbidden area is simply absent.
                Observar(dt, "Ventas de hoy", "ResumenDelDia", new Dictionary<string, string> { { "fecha", S(hoy) } });
                Observar(dt, "Ventas de ayer", "ResumenDelDia", new Dictionary<string, string> { { "fecha", S(hoy.AddDays(-1)) } });
                // CuentasPorCobrar runs only if the user holds its permission, and contributes its
                // Sintesis line.
                Observar(dt, "Por cobrar", "CuentasPorCobrar", new Dictionary<string, string>());
                Observar(dt, "Inventario bajo", "InventarioBajo", new Dictionary<string, string>());
                // The expiry horizon here is seven days, not the tool's default 30.
                Observar(dt, "Caducidades 7d", "Caducidades", new Dictionary<string, string> { { "dias", "7" } });
                r.Tabla = dt;
                // The summary reports how many areas produced a row.
                r.Resumen = dt.Rows.Count > 0
                    ? $"Panorama del negocio al {hoy:dd/MM/yyyy} ({dt.Rows.Count} áreas)."
                    : "No hay datos suficientes para el panorama de hoy.";
            }
            catch (Exception ex) { r.Fallar(ex); }
            return r;
        }

        /// <summary>
        /// Corre una herramienta del catálogo para el panorama y agrega su síntesis como renglón.
        /// Se omite si el usuario no tiene el permiso de la herramienta, si falla o si no dice nada.
        /// </summary>
        private static void Observar(DataTable dt, string area, string herramienta, Dictionary<string, string> pars)
        {
            try
            {
                // A name missing from the catalog means no row for that area.
                var h = Buscar(herramienta);
                if (h == null) return;
                // Tools with a Permiso run only for users who hold it; tools without one always
                // run.
                if (!string.IsNullOrWhiteSpace(h.Permiso) && !RoleGuard.HasPermission(h.Permiso)) return;
                // The tool runs with the prepared arguments, as if the model had called it.
                var res = h.Ejecutar(pars);
                // The short Sintesis wins over Resumen; most tools set only Resumen, so their full
                // sentence is used.
                string texto = res?.Sintesis ?? res?.Resumen ?? "";
                // A result with an Error or no text adds no row.
                if (res?.Error == null && !string.IsNullOrWhiteSpace(texto))
                    dt.Rows.Add(area, texto);
            }
            catch
            {
            }
        }

        // ------------------------------------------------------------------ helpers de esquema y argumentos

        /// <summary>
        /// Candado de franquicia para consultar las VENTAS (<c>dbo.Ventas.IdTienda</c>). Si la tabla no tiene
        /// tienda, no hay nada que restringir.
        /// </summary>
        private static string CandadoVentas(SqlConnection cnn, string alias)
        {
            // Passes the store column with the caller's alias, or null when Ventas has no
            // IdTienda, in which case there is nothing to restrict.
            return ReporteFiltros.CandadoFranquicia(ColExiste(cnn, "Ventas", "IdTienda") ? alias + "IdTienda" : null);
        }

        /// <summary>
        /// Candado de franquicia para consultar EXISTENCIAS, que no tienen tienda pero sí almacén
        /// (<c>dbo.Existencias.IdAlmacen</c>), y para valuar el inventario. Devuelve el filtro, el motivo
        /// por el que no hay cifras que mostrar (si lo hay) y la nota de «de sus tiendas».
        /// </summary>
        private static (string cand, Core.Franquicias.MotivoSinCifras motivo, string nota) CandadoExistencias(
            SqlConnection cnn, bool valuar = false)
        {
            // No franchise lock: no filter, no motive and no note, so callers query everything.
            if (!ReporteFiltros.HayCandadoDeFranquicia())
                return (cand: string.Empty, motivo: Core.Franquicias.MotivoSinCifras.Ninguno, nota: string.Empty);

            // Existences have no store, only a warehouse; without IdAlmacen the lock gets no
            // column at all.
            bool tieneAlmacen = ColExiste(cnn, "Existencias", "IdAlmacen");
            // Only the warehouse column is given to the franchise lock.
            string cand = ReporteFiltros.CandadoFranquicia(null, null, tieneAlmacen ? "e.IdAlmacen" : null);
            // The warehouse count is treated as 0 when the lock comes back as the always-false
            // filter " AND 1=0", and as 1 otherwise.
            int aterrizados = cand != " AND 1=0" ? 1 : 0;

            // Valuation and stock listing each have their own rule for when there are no figures
            // to show.
            var motivo = valuar
                ? FranquiciaAlcance.SinInventario(true, aterrizados, tieneAlmacen)
                : FranquiciaAlcance.SinExistencias(true, aterrizados, tieneAlmacen);
            // The store note is always included here, since this point is reached only under a
            // lock.
            return (cand, motivo, AvisoCampana.DeSusTiendas(true));
        }

        /// <summary>
        /// ¿Se cuentan también las piezas vendidas dentro de combos? Sólo si la vista está habilitada
        /// y el detalle de ventas tiene las columnas con que unirla.
        /// </summary>
        private static bool ConPiezas(bool conVistaPiezas, string tDet, string dCant, string dArt, string dVta)
            => PiezasVendidasSql.Habilitada(conVistaPiezas)
               && PiezasVendidasSql.DetalleAdmiteVista(tDet, dVta, dArt, dCant);

        /// <summary>La unión del detalle con las piezas vendidas de cada renglón (alias <c>pv</c>).</summary>
        private static string UnirPiezas(string dCant, string dArt, string dVta)
            => PiezasVendidasSql.Unir(true, "dv." + "[" + dVta + "]", "dv.Linea", "dv." + "[" + dArt + "]",
                "dv." + "[" + dCant + "]", "pv");

        /// <summary>El top de productos más vendidos.</summary>
        internal static string TopProductosSql(string tDet, string dCant, string dArt, string dVta, string importe, string cand, bool conVistaPiezas)
        {
            // R wraps a line expression through DelRenglon with alias pv, so that quantities and
            // amounts are taken per piece row of the combos join.
            Func<string, string> R = e => PiezasVendidasSql.DelRenglon(e, "pv");
            // Combos variant: the article comes from pv.IdArticulo instead of the detail line, the
            // new piece columns are added, and HAVING keeps articles with some loose sale, so an
            // article sold only inside combos is not ranked.
            if (ConPiezas(conVistaPiezas, tDet, dCant, dArt, dVta))
                return $@"
SELECT TOP (@top) ISNULL(a.Nombre,'') AS Articulo,
       SUM({R("ISNULL(dv.[" + dCant + "],0)")}) AS Unidades,
       {PiezasVendidasSql.ColumnasNuevas("pv")},
       SUM({R(importe)})              AS Importe
FROM dbo.{tDet} dv
INNER JOIN dbo.Ventas v   ON dv.[{dVta}] = v.IdVenta
{UnirPiezas(dCant, dArt, dVta)}
INNER JOIN dbo.Articulos a ON a.IdArticulo = pv.IdArticulo
WHERE ISNULL(v.Cancelada,0)=0 AND v.Fecha >= @ini AND v.Fecha < DATEADD(DAY,1,@fin){cand}
GROUP BY a.Nombre
HAVING {PiezasVendidasSql.TieneVentaSuelta("pv")}
ORDER BY Importe DESC";
            // Plain variant: units and amount straight from the detail line, with the article
            // joined on the detail's article column.
            return $@"
SELECT TOP (@top) ISNULL(a.Nombre,'') AS Articulo,
       SUM(ISNULL(dv.[{dCant}],0)) AS Unidades,
       SUM({importe})              AS Importe
FROM dbo.{tDet} dv
INNER JOIN dbo.Ventas v   ON dv.[{dVta}] = v.IdVenta
INNER JOIN dbo.Articulos a ON a.IdArticulo = dv.[{dArt}]
WHERE ISNULL(v.Cancelada,0)=0 AND v.Fecha >= @ini AND v.Fecha < DATEADD(DAY,1,@fin){cand}
GROUP BY a.Nombre
ORDER BY Importe DESC";
        }

        /// <summary>El ranking de productos POR tienda.</summary>
        internal static string TopProductosPorTiendaSql(string tDet, string dCant, string dArt, string dVta, string importe, string cand, bool conVistaPiezas)
        {
            // Same per-line wrapping as in TopProductosSql.
            Func<string, string> R = e => PiezasVendidasSql.DelRenglon(e, "pv");
            // ROW_NUMBER partitioned by store ranks articles by amount within each store, and the
            // outer query keeps rn up to @top: with top 5 and three stores, up to 15 rows, ordered
            // by store then amount.
            if (ConPiezas(conVistaPiezas, tDet, dCant, dArt, dVta))
                return $@"
WITH x AS (
  SELECT ISNULL(t.Nombre, CAST(ISNULL(v.IdTienda,0) AS nvarchar(20))) AS Tienda,
         ISNULL(a.Nombre,'') AS Articulo,
         SUM({R("ISNULL(dv.[" + dCant + "],0)")}) AS Unidades,
         {PiezasVendidasSql.ColumnasNuevas("pv")},
         SUM({R(importe)}) AS Importe,
         ROW_NUMBER() OVER (PARTITION BY v.IdTienda ORDER BY SUM({R(importe)}) DESC) AS rn
  FROM dbo.{tDet} dv
  INNER JOIN dbo.Ventas v    ON dv.[{dVta}] = v.IdVenta
  {UnirPiezas(dCant, dArt, dVta)}
  INNER JOIN dbo.Articulos a ON a.IdArticulo = pv.IdArticulo
  LEFT  JOIN dbo.Tiendas t   ON t.IdTienda = v.IdTienda
  WHERE ISNULL(v.Cancelada,0)=0 AND v.Fecha >= @ini AND v.Fecha < DATEADD(DAY,1,@fin){cand}
  GROUP BY t.Nombre, v.IdTienda, a.Nombre
  HAVING {PiezasVendidasSql.TieneVentaSuelta("pv")})
SELECT Tienda, Articulo, Unidades, PiezasEnCombos, TotalPiezas, Importe FROM x WHERE rn <= @top ORDER BY Tienda, Importe DESC";
            // Plain per-store variant, without the piece columns.
            return $@"
WITH x AS (
  SELECT ISNULL(t.Nombre, CAST(ISNULL(v.IdTienda,0) AS nvarchar(20))) AS Tienda,
         ISNULL(a.Nombre,'') AS Articulo,
         SUM(ISNULL(dv.[{dCant}],0)) AS Unidades,
         SUM({importe}) AS Importe,
         ROW_NUMBER() OVER (PARTITION BY v.IdTienda ORDER BY SUM({importe}) DESC) AS rn
  FROM dbo.{tDet} dv
  INNER JOIN dbo.Ventas v    ON dv.[{dVta}] = v.IdVenta
  INNER JOIN dbo.Articulos a ON a.IdArticulo = dv.[{dArt}]
  LEFT  JOIN dbo.Tiendas t   ON t.IdTienda = v.IdTienda
  WHERE ISNULL(v.Cancelada,0)=0 AND v.Fecha >= @ini AND v.Fecha < DATEADD(DAY,1,@fin){cand}
  GROUP BY t.Nombre, v.IdTienda, a.Nombre)
SELECT Tienda, Articulo, Unidades, Importe FROM x WHERE rn <= @top ORDER BY Tienda, Importe DESC";
        }

        /// <summary>Los menos vendidos (con al menos una unidad vendida).</summary>
        internal static string ProductosMenosVendidosSql(string tDet, string dCant, string dArt, string dVta, string importe, string cand, bool conVistaPiezas)
        {
            // Same per-line wrapping as in TopProductosSql.
            Func<string, string> R = e => PiezasVendidasSql.DelRenglon(e, "pv");
            // Only articles with net units above zero are kept, and the order is by amount then
            // units ascending, so the lowest sellers that did sell come first.
            if (ConPiezas(conVistaPiezas, tDet, dCant, dArt, dVta))
                return $@"
SELECT TOP (@top) ISNULL(a.Nombre,'') AS Articulo,
       SUM({R("ISNULL(dv.[" + dCant + "],0)")}) AS Unidades,
       {PiezasVendidasSql.ColumnasNuevas("pv")},
       SUM({R(importe)}) AS Importe
FROM dbo.{tDet} dv
INNER JOIN dbo.Ventas v    ON dv.[{dVta}] = v.IdVenta
{UnirPiezas(dCant, dArt, dVta)}
INNER JOIN dbo.Articulos a ON a.IdArticulo = pv.IdArticulo
WHERE ISNULL(v.Cancelada,0)=0 AND v.Fecha >= @ini AND v.Fecha < DATEADD(DAY,1,@fin){cand}
GROUP BY a.Nombre
HAVING SUM({R("ISNULL(dv.[" + dCant + "],0)")}) > 0
ORDER BY Importe ASC, Unidades ASC";
            // Plain variant with the same HAVING and ascending order.
            return $@"
SELECT TOP (@top) ISNULL(a.Nombre,'') AS Articulo,
       SUM(ISNULL(dv.[{dCant}],0)) AS Unidades,
       SUM({importe}) AS Importe
FROM dbo.{tDet} dv
INNER JOIN dbo.Ventas v    ON dv.[{dVta}] = v.IdVenta
INNER JOIN dbo.Articulos a ON a.IdArticulo = dv.[{dArt}]
WHERE ISNULL(v.Cancelada,0)=0 AND v.Fecha >= @ini AND v.Fecha < DATEADD(DAY,1,@fin){cand}
GROUP BY a.Nombre
HAVING SUM(ISNULL(dv.[{dCant}],0)) > 0
ORDER BY Importe ASC, Unidades ASC";
        }

        private static decimal DecimalDe(DataRow fila, string columna)
        {
            // A missing column or a DBNull gives 0, so tables from the plain variants, which lack
            // the piece columns, are read without error.
            if (!fila.Table.Columns.Contains(columna) || fila[columna] == DBNull.Value) return 0m;
            // Invariant culture so the conversion does not depend on the machine's locale.
            return Convert.ToDecimal(fila[columna], System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// «; en total salieron 13 pieza(s) (de ellas, 3 en combos, cuyo importe está en el combo)», o
        /// vacío si ninguna salió dentro de un combo.
        /// </summary>
        private static string PiezasEnCombosDelArticulo(DataRow fila)
        {
            // Zero or missing pieces in combos means nothing extra to say, so an empty string is
            // returned.
            decimal enCombos = DecimalDe(fila, "PiezasEnCombos");
            if (enCombos <= 0m) return "";
            decimal total = DecimalDe(fila, "TotalPiezas");
            // For example, 13 total pieces with 3 in combos reads "en total salieron 13 pieza(s)
            // (de ellas, 3 en combos …)".
            return $"; en total salieron {total:#,##0.##} pieza(s) (de ellas, {enCombos:#,##0.##} en combos, cuyo importe está en el combo)";
        }

        /// <summary>
        /// El resumen del top de productos: el #1 con su importe y, si también salió en combos, sus piezas.
        /// Internal (no privado) para que la prueba de lógica pura le dé un <see cref="DataTable"/>
        /// armado sin SQL.
        /// </summary>
        internal static string ResumenTopProductos(DataTable tabla, DateTime ini, DateTime fin)
        {
            // An empty table means no sales in the period.
            if (tabla.Rows.Count == 0) return "No hubo ventas en ese periodo.";
            // The first row is the top seller because the query orders by amount descending.
            var first = tabla.Rows[0];
            return $"Top {tabla.Rows.Count} productos del {ini:dd/MM/yyyy} al {fin:dd/MM/yyyy}. " +
                   $"El #1 es \"{first["Articulo"]}\" con {Convert.ToDecimal(first["Importe"]):C2}{PiezasEnCombosDelArticulo(first)}.";
        }

        /// <summary>
        /// El resumen del top de productos por tienda. El conteo de tiendas sale de las filas que
        /// realmente se obtuvieron. Internal (no privado) por la prueba de lógica pura.
        /// </summary>
        internal static string ResumenTopPorTienda(DataTable tabla, int top, DateTime ini, DateTime fin)
        {
            // An empty table means no sales in the period.
            if (tabla.Rows.Count == 0) return "No hubo ventas en ese periodo.";
            // Distinct store labels among the returned rows give the store count in the text.
            var tiendas = new HashSet<string>();
            foreach (DataRow row in tabla.Rows)
                tiendas.Add(row["Tienda"]?.ToString() ?? "");
            // The text quotes the requested top, not how many rows each store actually had.
            string s = $"Top {top} productos por tienda del {ini:dd/MM/yyyy} al {fin:dd/MM/yyyy} ({tiendas.Count} tienda[s]).";

            // Si de los productos listados salieron piezas dentro de combos, se dice aparte.
            decimal enCombos = 0m;
            // Pieces sold in combos are added over every listed row; the sentence appears only
            // when the sum is positive.
            foreach (DataRow row in tabla.Rows) enCombos += DecimalDe(row, "PiezasEnCombos");
            if (enCombos > 0m)
                s += $" De los productos listados, {enCombos:#,##0.##} pieza(s) salieron dentro de combos (su importe está en el combo).";
            return s;
        }

        /// <summary>El resumen de los menos vendidos. Internal (no privado) por la prueba de lógica pura.</summary>
        internal static string ResumenMenosVendidos(DataTable tabla, DateTime ini, DateTime fin)
        {
            // An empty table means no article with sales in the period.
            if (tabla.Rows.Count == 0) return "No hubo ventas en ese periodo.";
            // The first row is the lowest seller because the query orders by amount ascending.
            var first = tabla.Rows[0];
            return $"Los {tabla.Rows.Count} MENOS vendidos (con venta) del {ini:dd/MM/yyyy} al {fin:dd/MM/yyyy}. " +
                   $"El más bajo es \"{first["Articulo"]}\" con {Convert.ToDecimal(first["Importe"]):C2}{PiezasEnCombosDelArticulo(first)}.";
        }

        internal static (string tDet, string dCant, string dArt, string dVta, string importe) DetalleCols(SqlConnection cnn)
        {
            // Same detail-table resolution as in TopProductos.
            string tDet = TablaExiste(cnn, "DetalleVentas") ? "DetalleVentas" : "detalle_ventas";
            string dCant = Col(cnn, tDet, "Cantidad", "cantidad");
            string dArt = Col(cnn, tDet, "IdArticulo", "id_articulo", "articulo_id");
            string dVta = Col(cnn, tDet, "IdVenta", "id_venta", "venta_id");
            // Line amount in order of preference: Subtotal, then Importe, then quantity ×
            // PrecioUnitario, else a literal 0.
            string dSub = ColExiste(cnn, tDet, "Subtotal") ? "ISNULL(dv.[Subtotal],0)"
                        : ColExiste(cnn, tDet, "Importe") ? "ISNULL(dv.[Importe],0)"
                        : ColExiste(cnn, tDet, "PrecioUnitario") ? ("ISNULL(dv.[" + dCant + "],0)*ISNULL(dv.[PrecioUnitario],0)")
                        : "0";
            return (tDet, dCant, dArt, dVta, dSub);
        }

        private static string TextoArg(Dictionary<string, string> p, string nombre)
        {
            // A missing key gives an empty string; a present value is trimmed, with null folded to
            // empty.
            string v; if (!p.TryGetValue(nombre, out v)) return ""; return (v ?? "").Trim();
        }

        private static bool FechaArg(Dictionary<string, string> p, string nombre, out DateTime fecha)
        {
            // The out value starts as today so it is defined even when parsing fails; callers that
            // want a default for a missing date rely on this.
            fecha = HorarioSistema.Ahora().Date;
            string v;
            // A missing key or blank text returns false.
            if (!p.TryGetValue(nombre, out v) || string.IsNullOrWhiteSpace(v)) return false;
            // Tries the invariant culture first, which takes yyyy-MM-dd, then Mexican Spanish for
            // day-first forms.
            return DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.None, out fecha)
                   || DateTime.TryParse(v, CultureInfo.GetCultureInfo("es-MX"), DateTimeStyles.None, out fecha);
        }

        private static int EnteroArg(Dictionary<string, string> p, string nombre, int def)
        {
            string v; int n;
            // Missing, non-numeric, zero or negative values all return the default: "0" for top
            // gives 10 when the default is TopCartera.
            if (!p.TryGetValue(nombre, out v) || !int.TryParse(v, out n) || n <= 0) return def;
            return n;
        }

        private static bool TablaExiste(SqlConnection cnn, string t)
        {
            using (var cmd = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(@o,'U') IS NULL THEN 0 ELSE 1 END", cnn))
            {
                // The dbo schema is prefixed, and type 'U' limits the check to user tables, so a
                // view of that name does not count.
                cmd.Parameters.AddWithValue("@o", "dbo." + t);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
        }

        private static bool ColExiste(SqlConnection cnn, string t, string col)
        {
            using (var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn))
            {
                // COL_LENGTH is NULL both when the column and when the table are missing, so
                // either case reads as false.
                cmd.Parameters.AddWithValue("@t", "dbo." + t);
                cmd.Parameters.AddWithValue("@c", col);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
        }

        private static string Col(SqlConnection cnn, string t, params string[] cands)
        {
            // Returns the first candidate column present, or falls back to the first candidate, so
            // the built SQL always names some column.
            var c = cands.FirstOrDefault(x => ColExiste(cnn, t, x));
            return c ?? cands[0];
        }

        // ------------------------------------------------------------------
        // Factura individual y sus complementos de pago — «por qué no me aparece en el REP».
        // La regla del diagnóstico vive en IxriZo.Core.Fiscal.DiagnosticoFacturaComplemento.

        /// <summary>
        /// «¿Qué le pasó a la factura A 846? ¿Hay REP? ¿Se canceló? ¿Aparece o no? ¿Por qué?» para
        /// UNA factura, buscada y leída con el candado de la tienda de la factura: si la factura es de
        /// otra franquicia, el resultado es el de una factura que no se encontró.
        /// </summary>
        private static ResultadoConsulta ExplicarFactura(Dictionary<string, string> p)
        {
            // El texto ya trae sus enlaces; se entrega tal cual (ver ResultadoConsulta.Literal).
            var r = new ResultadoConsulta { Literal = true };
            // An id above zero comes from a link this tool offered earlier and skips the folio
            // search.
            int idFactura = EnteroArg(p, "idFactura", 0);
            string buscada = TextoArg(p, "factura");
            // The store-scope note is added to not-found messages when the user is restricted to
            // their stores.
            string fedCanal = FranquiciaReportGuard.AlcanceTiendas().Restringido
                ? " entre las facturas de sus tiendas"
                : "";

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("ExplicarFactura"))
                {
                    // Detects which invoicing tables and columns this database has; without
                    // Facturas the method stops with a plain summary.
                    var esq = FacturaDiagnosticoService.Detectar(cnn, null);
                    if (!esq.Base.Facturas) { r.Resumen = "Esta base todavía no tiene facturas (dbo.Facturas)."; return r; }

                    Core.Fiscal.DiagnosticoFacturaComplemento.Datos dat;
                    Core.Fiscal.DiagnosticoFacturaComplemento.Resultado res;

                    // Dos caminos al mismo diagnóstico: por el texto con el que la buscó el usuario, o
                    // con el enlace que ella misma ofreció (el id de la factura).
                    if (idFactura <= 0)
                    {
                        // Interpret the typed text as series and folio, folio alone or UUID; when
                        // it cannot be searched, its Motivo is the answer.
                        var folio = Core.Fiscal.FolioFacturaBuscado.Interpretar(buscada);
                        if (!folio.SePuedeBuscar) { r.Resumen = folio.Motivo; return r; }

                        // The search receives CandadoFacturas as the lock builder, so only
                        // invoices from the user's stores are found.
                        var halladas = FacturaDiagnosticoService.Buscar(
                            cnn, null, esq, folio, CandadoFacturas);
                        // No match: suggests checking series and folio or asking by UUID.
                        if (halladas.Count == 0)
                        {
                            r.Resumen = $"No encontré la factura «{folio.Texto}»{fedCanal}. "
                                      + "Revise la serie y el folio (en Consulta de facturas se ven todas) o "
                                      + "pregúnteme por su folio fiscal (UUID).";
                            return r;
                        }
                        // Several matches: the user is asked to pick one rather than diagnosing an
                        // arbitrary one.
                        if (halladas.Count > 1) return ElegirFactura(r, folio.Texto, halladas);
                        idFactura = halladas[0].IdFactura;
                    }

                    // The lock applies again on reading, so an id from a link for another
                    // franchise's invoice reads as null, the same as not found.
                    dat = FacturaDiagnosticoService.Leer(cnn, null, esq, idFactura, CandadoFacturas);
                    if (dat == null) { r.Resumen = "No encontré esa factura" + fedCanal + "."; return r; }

                    // The diagnosis decides stamping, cancellation, payment method and why the
                    // invoice does or does not appear for a payment complement, and words the text
                    // and links.
                    res = Core.Fiscal.DiagnosticoFacturaComplemento.Diagnosticar(dat);

                    r.Resumen = res.Texto;
                    r.Enlaces = res.Enlaces;
                    // The table lists the complements and credit notes behind the diagnosis.
                    r.Tabla = TablaComplementosYNotas(res);
                }
            }
            catch (Exception ex) { r.Fallar(ex); }
            return r;
        }

        /// <summary>
        /// El candado de una consulta de FACTURAS: por la tienda de cada factura.
        /// </summary>
        private static string CandadoFacturas(string columnaTienda) => ReporteFiltros.CandadoFranquicia(columnaTienda);

        /// <summary>
        /// VARIAS facturas dan esa serie y folio: se nombran todas —cada una con el enlace que
        /// abre su «qué le pasó»— para que el usuario diga cuál.
        /// </summary>
        private static ResultadoConsulta ElegirFactura(
            ResultadoConsulta r, string texto, List<FacturaDiagnosticoService.Hallada> halladas)
        {
            // Se nombran hasta veinte; para el resto se le pide acotar escribiendo la serie y el folio completos.
            var muestra = halladas.Take(20).ToList();

            var sb = new System.Text.StringBuilder();
            // The count quotes the listed sample, capped at 20, not all matches.
            sb.Append($"Encontré {TextoAsistente.Cuenta(muestra.Count, "factura", "facturas")} con «{texto}». ¿De cuál desea saber?");
            foreach (var h in muestra)
            {
                // The same anchor labels the bullet and the link so the user can match them.
                string ancla = AnclaFactura(h);
                // Each bullet gives client or "sin cliente", date, total and the fiscal state with
                // payment method.
                sb.AppendLine().Append("• ").Append(ancla).Append(" — ")
                  .Append(string.IsNullOrWhiteSpace(h.Cliente) ? "sin cliente" : h.Cliente).Append(", ")
                  .Append(FormatoFechaDocumento.SoloFecha(h.Fecha)).Append(", ")
                  .Append(TextoAsistente.Dinero(h.Total)).Append(" (")
                  .Append(EstadoFactura(h)).Append(')');
                // The link carries the invoice id with zero for the other id and amount; picking
                // it sends the id back as idFactura.
                r.Enlaces.Add(new Core.Asistente.EnlaceSugerido(
                    Core.Asistente.DestinoEnlace.ConsultarFactura,
                    "Qué pasó con la factura " + h.Documento, h.IdFactura, 0, 0m, ancla));
            }
            // Only when the sample was truncated, the user is asked to type the full series and
            // folio.
            if (halladas.Count > muestra.Count)
                sb.AppendLine().Append("Hay más: escriba la serie y el folio completos para acotar.");
            r.Resumen = sb.ToString();

            // The table mirrors the sample with document, client, date, total and state.
            var t = new DataTable();
            t.Columns.Add("Factura", typeof(string));
            t.Columns.Add("Cliente", typeof(string));
            t.Columns.Add("Fecha", typeof(DateTime));
            t.Columns.Add("Total", typeof(decimal));
            t.Columns.Add("Estado", typeof(string));
            foreach (var h in muestra)
                t.Rows.Add(h.Documento, h.Cliente, h.Fecha, h.Total, EstadoFactura(h));
            r.Tabla = t;
            return r;
        }

        /// <summary>Cómo se nombra la factura: serie y folio, o sólo el folio (o su id si no tiene folio).</summary>
        private static string AnclaFactura(FacturaDiagnosticoService.Hallada h)
        {
            // Without a folio the internal id is used, prefixed with "#".
            string folio = string.IsNullOrWhiteSpace(h.Folio)
                ? "#" + h.IdFactura.ToString(CultureInfo.InvariantCulture)
                : h.Folio;
            // Series A and folio 846 give "Serie A, folio 846"; no series, no folio and id 12 give
            // "Folio #12".
            return string.IsNullOrWhiteSpace(h.Serie) ? "Folio " + folio : "Serie " + h.Serie + ", folio " + folio;
        }

        private static string EstadoFactura(FacturaDiagnosticoService.Hallada h)
        {
            string fiscal;
            // Maps the fiscal state to a short Spanish label.
            switch (h.Estado)
            {
                case Core.Reportes.EstadoFiscalFactura.Timbrada: fiscal = "timbrada"; break;
                case Core.Reportes.EstadoFiscalFactura.EnCancelacion: fiscal = "cancelación en proceso"; break;
                case Core.Reportes.EstadoFiscalFactura.Cancelada: fiscal = "cancelada"; break;
                // Any state not listed above reads as "sin timbrar".
                default: fiscal = "sin timbrar"; break;
            }
            // The payment method is trimmed and uppercased, with null treated as empty.
            string metodo = (h.MetodoPago ?? string.Empty).Trim().ToUpperInvariant();
            // A stamped PPD invoice reads "timbrada, PPD"; without a method only the fiscal label
            // remains.
            return metodo.Length == 0 ? fiscal : fiscal + ", " + metodo;
        }

        /// <summary>
        /// La tabla de los complementos de pago y las notas de crédito de la factura, con su estado
        /// y su folio fiscal cuando está timbrado.
        /// </summary>
        private static DataTable TablaComplementosYNotas(
            Core.Fiscal.DiagnosticoFacturaComplemento.Resultado res)
        {
            // The helper is declared before the columns but only called after they exist; its
            // argument order must match the column order below.
            var t = new DataTable();
            // A missing date is stored as DBNull, and the UUID is shown only when
            // ComplementoVigente.Timbrado accepts it, otherwise left empty.
            Action<string, string, DateTime?, decimal, string, string> poner = (documento, tipo, fecha, importe, uuid, estado) =>
                t.Rows.Add(documento, tipo, fecha.HasValue ? (object)fecha.Value : DBNull.Value, importe, estado,
                           IxriZo.Core.Fiscal.ComplementoVigente.Timbrado(uuid) ? uuid.Trim() : string.Empty);
            t.Columns.Add("Documento", typeof(string));
            t.Columns.Add("Tipo", typeof(string));
            t.Columns.Add("Fecha", typeof(DateTime));
            t.Columns.Add("Importe", typeof(decimal));
            t.Columns.Add("Estado", typeof(string));
            t.Columns.Add("Folio fiscal (UUID)", typeof(string));

            // Valid complements count toward the invoice, with a note when their cancellation is
            // in process.
            foreach (var c in res.Vigentes) poner(c.Documento, "Complemento de pago", c.FechaPago, c.Importe, c.Uuid,
                c.CancelacionEnProceso ? "Cuenta (cancelación en proceso)" : "Cuenta");
            // Cancelled complements are listed but marked as no longer counting.
            foreach (var c in res.Cancelados) poner(c.Documento, "Complemento de pago", c.FechaPago, c.Importe, c.Uuid,
                "Cancelado: ya no cuenta");
            // Unstamped complements show "Sin timbrar" with their status when they have one.
            foreach (var c in res.SinTimbrar) poner(c.Documento, "Complemento de pago", c.FechaPago, c.Importe, c.Uuid,
                ProyectoPendiente(c.Estatus));

            // For credit notes the amount shown is what Acredita says the note credits to this
            // invoice; they get the same three states as complements.
            foreach (var n in res.NotasVigentes) poner(n.Documento, "Nota de crédito", n.Fecha,
                Core.Fiscal.DiagnosticoFacturaComplemento.Acredita(n),
                n.Uuid, n.CancelacionEnProceso ? "Cuenta (cancelación en proceso)" : "Cuenta");
            foreach (var n in res.NotasCanceladas) poner(n.Documento, "Nota de crédito", n.Fecha,
                Core.Fiscal.DiagnosticoFacturaComplemento.Acredita(n),
                n.Uuid, "Cancelada: ya no cuenta");
            foreach (var n in res.NotasSinTimbrar) poner(n.Documento, "Nota de crédito", n.Fecha,
                Core.Fiscal.DiagnosticoFacturaComplemento.Acredita(n),
                n.Uuid, ProyectoPendiente(n.Estatus));
            // Complements come first, then credit notes, each grouped by state.
            return t;
        }

        /// <summary>«Sin timbrar», con su estatus entre paréntesis si lo tiene.</summary>
        internal static string ProyectoPendiente(string estatus)
        {
            // A blank status gives just "Sin timbrar"; "Borrador" gives "Sin timbrar (Borrador)".
            return string.IsNullOrWhiteSpace(estatus) ? "Sin timbrar" : "Sin timbrar (" + estatus.Trim() + ")";
        }

        // ------------------------------------------------------------------
        // Utilidad — la misma cifra del reporte «Utilidad por período» (dbo.fn_reporte_utilidad_periodo).

        /// <summary>
        /// El origen de la consulta de utilidad: la función para toda la caja o, si el usuario está
        /// acotado a unas tiendas, la función aplicada a cada una de ellas. <c>null</c> si está acotado
        /// y no tiene tiendas.
        /// </summary>
        private static string FuenteUtilidad()
        {
            // The store scope decides whether the utility function runs once for the whole caja or
            // once per store.
            var alcance = FranquiciaReportGuard.AlcanceTiendas();
            // Unrestricted users get a single call with no store filter.
            if (!alcance.Restringido)
                return "dbo.fn_reporte_utilidad_periodo(@ini, @fin, NULL, NULL, NULL, NULL) u";
            // A restricted user with no stores returns null, which the callers turn into an
            // explanatory summary.
            if (alcance.Tiendas.Count == 0) return null;
            // Store ids are sorted and turned into VALUES rows: stores 3 and 1 give "(VALUES (1),
            // (3)) tt(IdTienda)".
            string valores = string.Join(", ", alcance.Tiendas.OrderBy(t => t).Select(t => $"({t})"));
            // CROSS APPLY runs the function once per store and stacks the rows, so sums over alias
            // u add up all of the user's stores.
            return "(VALUES " + valores + ") tt(IdTienda) CROSS APPLY dbo.fn_reporte_utilidad_periodo(@ini, @fin, tt.IdTienda, NULL, NULL, NULL) u";
        }

        private static bool ExisteFuncionUtilidad(SqlConnection cnn)
        {
            // Without a type argument, any object named dbo.fn_reporte_utilidad_periodo counts as
            // present.
            using (var cmd = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(N'dbo.fn_reporte_utilidad_periodo') IS NULL THEN 0 ELSE 1 END", cnn))
            {
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
        }

        private static ResultadoConsulta UtilidadPorPeriodo(Dictionary<string, string> p)
        {
            var r = new ResultadoConsulta();
            DateTime fi, ff;
            // Both dates are required; a parse failure ends in an Error.
            if (!FechaArg(p, "fechaInicio", out fi) || !FechaArg(p, "fechaFin", out ff)) { r.Error = "Faltan fechas válidas."; return r; }

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("UtilidadPorPeriodo"))
                {
                    // Without the function a plain summary explains that it is created when the
                    // database is updated.
                    if (!ExisteFuncionUtilidad(cnn))
                    { r.Resumen = "Esta base todavía no tiene la función del reporte de utilidad (dbo.fn_reporte_utilidad_periodo); se crea al actualizar la base."; return r; }
                    // Null means a restricted user without stores.
                    string fuente = FuenteUtilidad();
                    if (fuente == null)
                    { r.Resumen = "Su usuario está acotado a una franquicia sin tiendas asignadas: no hay utilidad que mostrar."; return r; }
                    // One aggregate row with net sales, returns, cost and utility, each 0 when
                    // there are no rows.
                    using (var cmd = new SqlCommand(@"
SELECT ISNULL(SUM(u.VentaNeta), 0) AS Venta,
       ISNULL(SUM(u.Devuelto), 0)  AS Devuelto,
       ISNULL(SUM(u.Costo), 0)     AS Costo,
       ISNULL(SUM(u.Utilidad), 0)  AS Utilidad
FROM " + fuente, cnn) { CommandTimeout = 120 })
                    {
                        cmd.Parameters.AddWithValue("@ini", fi.Date);
                        cmd.Parameters.AddWithValue("@fin", ff.Date);
                        new SqlDataAdapter(cmd).Fill(r.Tabla);
                        var first = r.Tabla.Rows[0];
                        decimal venta = Convert.ToDecimal(first["Venta"]);
                        decimal devuelto = Convert.ToDecimal(first["Devuelto"]);
                        decimal costo = Convert.ToDecimal(first["Costo"]);
                        decimal utilidad = Convert.ToDecimal(first["Utilidad"]);
                        // The margin is over sales without taxes; zero sales give 0 instead of
                        // dividing.
                        decimal margen = venta > 0m ? utilidad / venta * 100m : 0m;
                        // The margin column is added after filling and set on the single row,
                        // rounded to two decimals.
                        r.Tabla.Columns.Add("Margen%", typeof(decimal));
                        first["Margen%"] = Math.Round(margen, 2);
                        // The text also gives the margin over cost when cost is positive: sales
                        // 1000, cost 600 and utility 400 read 40.0% on sales and 66.7% on cost.
                        r.Resumen = $"Del {fi:dd/MM/yyyy} al {ff:dd/MM/yyyy}: venta sin impuestos {venta:C2} (ya descontadas devoluciones por {devuelto:C2}), "
                                  + $"costo {costo:C2}, utilidad {utilidad:C2} (margen {margen:N1}% sobre la venta"
                                  + (costo > 0m ? $"; {utilidad / costo * 100m:N1}% sobre el costo" : "")
                                  + "). Es la misma cifra del reporte «Utilidad por período»: cada venta con el costo que tenía ese día.";
                    }
                }
            }
            catch (Exception ex) { r.Fallar(ex); }
            return r;
        }

        private static ResultadoConsulta UtilidadPorArticulo(Dictionary<string, string> p)
        {
            var r = new ResultadoConsulta();
            DateTime fi, ff;
            if (!FechaArg(p, "fechaInicio", out fi) || !FechaArg(p, "fechaFin", out ff)) { r.Error = "Faltan fechas válidas."; return r; }
            // Defaults to TopCartera (10) articles.
            int top = EnteroArg(p, "top", TopCartera);

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("UtilidadPorArticulo"))
                {
                    if (!ExisteFuncionUtilidad(cnn))
                    { r.Resumen = "Esta base todavía no tiene la función del reporte de utilidad (dbo.fn_reporte_utilidad_periodo); se crea al actualizar la base."; return r; }
                    string fuente = FuenteUtilidad();
                    if (fuente == null)
                    { r.Resumen = "Su usuario está acotado a una franquicia sin tiendas asignadas: no hay utilidad que mostrar."; return r; }
                    // Grouped by key and name across all stores in the source, ordered by utility
                    // descending, so the most profitable come first.
                    using (var cmd = new SqlCommand(@"
SELECT TOP (@top) ISNULL(u.Nombre, N'') AS Articulo,
       SUM(u.VentaNeta) AS Venta,
       SUM(u.Costo)     AS Costo,
       SUM(u.Utilidad)  AS Utilidad
FROM " + fuente + @"
GROUP BY u.Clave, u.Nombre
ORDER BY Utilidad DESC", cnn) { CommandTimeout = 120 })
                    {
                        cmd.Parameters.AddWithValue("@top", top);
                        cmd.Parameters.AddWithValue("@ini", fi.Date);
                        cmd.Parameters.AddWithValue("@fin", ff.Date);
                        new SqlDataAdapter(cmd).Fill(r.Tabla);
                        // The margin column is computed per row after filling.
                        r.Tabla.Columns.Add("Margen%", typeof(decimal));
                        foreach (DataRow row in r.Tabla.Rows)
                        {
                            // SUM over only NULLs yields NULL, so DBNull is read as 0 before
                            // computing the margin.
                            decimal venta = row["Venta"] is DBNull ? 0m : Convert.ToDecimal(row["Venta"]);
                            decimal utilidad = row["Utilidad"] is DBNull ? 0m : Convert.ToDecimal(row["Utilidad"]);
                            // A margin over sales, two decimals; zero or negative sales give 0.
                            row["Margen%"] = venta > 0m ? Math.Round(utilidad / venta * 100m, 2) : 0m;
                        }
                        // The first row is the article with the highest utility, quoted with its
                        // margin.
                        if (r.Tabla.Rows.Count > 0)
                        {
                            var first = r.Tabla.Rows[0];
                            r.Resumen = $"Top {r.Tabla.Rows.Count} por utilidad del {fi:dd/MM/yyyy} al {ff:dd/MM/yyyy} (venta sin impuestos, devoluciones netas, " +
                                        $"costo de cada venta). El #1 es \"{first["Articulo"]}\" con utilidad {Convert.ToDecimal(first["Utilidad"]):C2} (margen {Convert.ToDecimal(first["Margen%"]):N1}%).";
                        }
                        else
                            r.Resumen = "No hubo ventas en ese periodo.";
                    }
                }
            }
            catch (Exception ex) { r.Fallar(ex); }
            return r;
        }
    }
}
