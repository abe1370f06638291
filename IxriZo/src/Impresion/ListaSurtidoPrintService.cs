using System;
using System.Collections.Generic;
using DevExpress.XtraReports.UI;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Impresion;
using IxriZo.Dispositivos.Opos;
using IxriZo.Helpers;

namespace IxriZo.Impresion
{
    /// <summary>
    /// Impresión de la lista de surtido interna de una orden de surtimiento. Es un
    /// papel interno para el bodeguero, no va al cliente.
    /// </summary>
    public sealed class ListaSurtidoPrintService
    {
        /// <summary>
        /// Arma el cuerpo de la lista de surtido a partir de la orden ya cargada.
        /// <paramref name="porRecorrido"/> pide al Core el orden por recorrido de la bodega.
        /// </summary>
        public IReadOnlyList<string> Armar(int idOrden, int idAlmacenSurte, int idAlmacenPide, IReadOnlyList<LineaSurtido> lineas, bool porRecorrido, FormatoImpresion? formato = null)
            => ListaSurtido.Armar(DatosDeOrden(idOrden, idAlmacenSurte, idAlmacenPide, lineas, porRecorrido, formato ?? FormatoImpresion.Para("FORMATO_IMPRESION_LISTA_SURTIDO")));

        private static DatosListaSurtido DatosDeOrden(int idOrden, int idAlmacenSurte, int idAlmacenPide, IReadOnlyList<LineaSurtido> lineas, bool porRecorrido, FormatoImpresion formato) => new DatosListaSurtido
        {
            IdOrden = idOrden,
            Fecha = IxriZo.Configuracion.HorarioSistema.Ahora(),
            AlmacenSurte = NombreAlmacen(idAlmacenSurte),
            AlmacenPide = NombreAlmacen(idAlmacenPide),
            Usuario = Program.UsuarioActual?.NombreCompleto ?? Program.UsuarioActual?.Usuario ?? string.Empty,
            Columnas = formato.Columnas,
            PorRecorrido = porRecorrido,
            Lineas = lineas ?? Array.Empty<LineaSurtido>(),
        };

        /// <summary>
        /// Imprime la lista de surtido interna de una ORDEN DE VENTA. Es el mismo cuerpo que
        /// arma <c>Imprimir</c>; cambia solo el encabezado: aquí no hay almacén que pide,
        /// porque lo que se surte es para una venta. <paramref name="para"/> lleva quién la
        /// pide.
        /// </summary>
        public bool ImprimirDeVenta(string folio, string para, int idAlmacen, IReadOnlyList<LineaSurtido> lineas, bool porRecorrido, out string motivo)
        {
            motivo = string.Empty;
            SalidaImpresion? salida = ResolverSalida();
            // With no output resolved, the method returns true with an empty motivo. That counts
            // as nothing to print, not as a failure.
            if (salida == null) return true;
            var d = new DatosListaSurtido
            {
                Titulo = "ORDEN DE SURTIMIENTO",
                Folio = folio ?? string.Empty,
                Fecha = IxriZo.Configuracion.HorarioSistema.Ahora(),
                AlmacenSurte = NombreAlmacen(idAlmacen),
                AlmacenPide = para ?? string.Empty,
                Usuario = Program.UsuarioActual?.NombreCompleto ?? Program.UsuarioActual?.Usuario ?? string.Empty,
                Columnas = salida.Formato.Columnas,
                PorRecorrido = porRecorrido,
                Lineas = lineas ?? Array.Empty<LineaSurtido>(),
            };
            return ImprimirPapel(d, salida, "Venta " + folio, out motivo);
        }

        public bool Imprimir(int idOrden, int idAlmacenSurte, int idAlmacenPide, IReadOnlyList<LineaSurtido> lineas, bool porRecorrido, out string motivo)
        {
            motivo = string.Empty;
            SalidaImpresion? salida = ResolverSalida();
            // Same rule as the sales variant: no resolved output means true and no message.
            if (salida == null) return true;
            // The folio is built with the invariant culture, giving for example "Orden 1234". The
            // print log key for the same order then never depends on regional number formatting.
            return ImprimirPapel(DatosDeOrden(idOrden, idAlmacenSurte, idAlmacenPide, lineas, porRecorrido, salida.Formato), salida, "Orden " + idOrden.ToString(System.Globalization.CultureInfo.InvariantCulture), out motivo);
        }

        /// <summary>La salida de la lista de surtido y la impresora de su papel.</summary>
        private static SalidaImpresion? ResolverSalida()
        {
            FormatoImpresion formato = FormatoImpresion.Para("FORMATO_IMPRESION_LISTA_SURTIDO");
            return SalidaImpresionUi.Resolver(null, "LISTA_SURTIDO", formato, null,
                saleSinImpresoraDeWindows: formato.EsTermico && SalidaImpresionUi.ImpresoraEsOpos(), copiasFijas: null);
        }

        /// <summary>
        /// El cuerpo ya armado se manda a imprimir: el papel de hoja o etiqueta por la ruta
        /// gráfica; el de rollo como texto, y si el OPOS falla, de respaldo el reporte gráfico
        /// o Windows.
        /// </summary>
        private static bool ImprimirPapel(DatosListaSurtido d, SalidaImpresion salida, string folio, out string motivo)
        {
            motivo = string.Empty;
            ModoImpresora modo = OposDispositivos.ImpresoraModo(new IxriZo.Configuracion.ConfigService());
            var registro = new RegistroImpresion("LISTA_SURTIDO", folio);
            bool esReimpresion = false;
            try
            {
                // If the print log cannot be read, the error is only logged and the list prints as
                // a first print (EsReimpresion false).
                esReimpresion = BitacoraImpresionService.VecesImpreso("LISTA_SURTIDO", folio, null, true) > 0;
            }
            catch (System.Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[ListaSurtido] bitácora: " + ex.Message);
            }
            var ctx = new ContextoImpresion { EsReimpresion = esReimpresion };
            // With no resolved printer, thermal paper borrows the ticket roll printer. Sheet paper
            // keeps null here.
            string destino = salida.Hay ? salida.Impresora : (salida.Formato.EsTermico ? ImpresoraPorDocumento.DelTicketEnRollo() : null);
            bool previa = PrintCopiesHelper.SeraPrevia("LISTA_SURTIDO");

            // Papel LITOGRÁFICO (hoja o etiqueta): la rejilla no cabe en líneas de texto; el Core
            // sigue armando los datos y el reporte maqueta el diseño. El camino de texto
            // (debajo) queda para el papel en rollo.
            if (SalidaGrafica.EsGrafico(salida.Formato, destino))
                return ImprimirGrafico(d, salida, destino, registro, ctx, previa, out motivo);

            IReadOnlyList<string> lineas = ListaSurtido.Armar(d);
            // An empty body is a failure with a message. An unresolved output, by contrast,
            // returns true.
            if (lineas.Count == 0) { motivo = "No hay nada que imprimir."; return false; }

            OpcionesPapelTexto opciones = OpcionesDocumento.ParaTexto("LISTA_SURTIDO", ctx);

            // The text path may override the mode read from configuration and the destination, and
            // may force Windows.
            var seleccion = SalidaGrafica.CaminoTexto(destino); modo = seleccion.Modo; string destinoDirecto = seleccion.Impresora;
            ResultadoTexto res = SalidaTexto.Imprimir(null, modo, lineas, opciones,
                salida.Formato.Columnas, destinoDirecto, salida.Copias, previa: previa,
                titulo: "Lista de surtido", motivo: out motivo,
                respaldoPorDriver: seleccion.SeConvirtio);

            // The fallback applies only when OPOS fails. A failure in Windows mode goes straight
            // to returning false.
            if (res == ResultadoTexto.Fallo && modo == ModoImpresora.Opos)
            {
                IxriZo.Helpers.AppLogger.Warn("[ListaSurtido] OPOS: " + motivo);
                // Si el driver no es solo texto, se reintenta como reporte gráfico.
                if (!SalidaGrafica.DriverSoloTexto(destino)) return ImprimirGrafico(d, salida, destino, registro, ctx, previa: false, out motivo);
                // Driver solo texto: se reintenta en Windows.
                modo = ModoImpresora.Windows;
                // The OPOS destination is mapped to its Windows printer name for the retry.
                destinoDirecto = SalidaGrafica.ImpresoraDeWindows(destino);
                // The retry skips the preview, since the user already confirmed or skipped it on
                // the first attempt.
                res = SalidaTexto.Imprimir(null, modo, lineas, opciones,
                    salida.Formato.Columnas, destinoDirecto, salida.Copias, previa: false,
                    titulo: "Lista de surtido", motivo: out motivo,
                    respaldoPorDriver: true);
            }
            // Imprimió (sea en OPOS o en Windows): se registra como salió, no como se pidió.
            if (res == ResultadoTexto.Impreso)
                BitacoraImpresionService.Registrar(registro, modo == ModoImpresora.Opos ? null : destinoDirecto, salida.Copias, esPrevia: false);
            // A cancel from the preview is not an error. The message is cleared and the method
            // returns true.
            if (res == ResultadoTexto.Cancelado) motivo = string.Empty;
            return res != ResultadoTexto.Fallo;
        }

        /// <summary>
        /// La lista de surtido como reporte gráfico, con los mismos datos estructurados que
        /// arma el Core.
        /// </summary>
        internal static DevExpress.XtraReports.UI.XtraReport ReporteGrafico(DatosListaSurtido d, FormatoImpresion formato, PapelEstructuradoReport.Estilo estilo, string nombre)
            => PapelEstructuradoReport.Crear(ListaSurtido.Estructurado(d), formato, estilo, nombre);

        private static bool ImprimirGrafico(DatosListaSurtido d, SalidaImpresion salida, string? impresora, RegistroImpresion registro, ContextoImpresion ctx, bool previa, out string motivo)
        {
            motivo = string.Empty;
            try
            {
                var estilo = PapelEstructuradoReport.Estilo.DeLaCaja(salida.Formato);
                SalidaGrafica.Imprimir(ReporteGrafico(d, salida.Formato, estilo, "Lista de surtido " + registro.Folio),
                    salida, impresora, "LISTA_SURTIDO", registro, ctx, previa);
                // True means the report was handed to the graphic output without throwing.
                return true;
            }
            catch (System.Exception ex)
            {
                // The exception is recorded with the folio and printer. The user sees only the
                // incident id.
                string id = IxriZo.Diagnostico.ErroresUi.Registrar("ListaSurtidoPrintService.ConDiseno", ex, "Folio=" + registro.Folio + "; Impresora=" + impresora);
                motivo = "No se pudo imprimir la lista de surtido (incidente " + id + ").";
                return false;
            }
        }

        /// <summary>Nombre legible del almacén (columna <c>Nombre</c> de dbo.Almacenes).</summary>
        private static string NombreAlmacen(int idAlmacen)
        {
            // Zero or negative ids return an empty name without opening a connection.
            if (idAlmacen <= 0) return string.Empty;
            try
            {
                using SqlConnection cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                using SqlCommand cmd = new SqlCommand("SELECT TOP 1 ISNULL(Nombre,'') FROM dbo.Almacenes WHERE IdAlmacen = @a", cn);
                cmd.Parameters.AddWithValue("@a", idAlmacen);
                // A NULL row or a missing row both end as an empty string, because the query
                // returns '' for NULL and the cast gives null for no row.
                string n = cmd.ExecuteScalar() as string ?? string.Empty;
                // An empty name falls back to the id, for example "Almacen 7". A query error gives
                // the same text.
                return n.Length > 0 ? n : "Almacen " + idAlmacen;
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[ListaSurtido] almacen: " + ex.Message);
                return "Almacen " + idAlmacen;
            }
        }
    }
}
