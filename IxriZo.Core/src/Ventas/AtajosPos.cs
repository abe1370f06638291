using System.Collections.Generic;

namespace IxriZo.Core.Ventas;

/// <summary>
/// La tabla de las teclas de la venta, como DATO.
/// </summary>
public static class AtajosPos
{
    /// <summary>
    /// Firma: un FRAGMENTO que debe figurar tal cual en la fuente del formulario.
    /// </summary>
    public sealed record Atajo(string Tecla, string Accion, string Firma);

    /// <summary>Las teclas de la venta, en el orden en que se leen.</summary>
    public static IReadOnlyList<Atajo> Todos { get; } = new[]
    {
        new Atajo("Insert", "Cobrar: pasa a la pestaña Pagos. En una cotización o un pedido, guarda el documento", "Keys.Insert"),
        new Atajo("Esc", "Cancelar la venta completa (pregunta antes y pide el permiso de borrar partidas). " +
                         "Sin artículos capturados, salir del punto de venta", "Keys.Escape"),
        new Atajo("F1", "Ayuda", "Keys.F1"),
        new Atajo("Ctrl+F1", "Esta lista de teclas", "Keys.Control | Keys.F1"),
        new Atajo("F2", "Retiros e incrementos de caja (y gastos)", "Keys.F2"),
        new Atajo("F3", "Acciones rápidas: Reimprimir un ticket, Facturar un ticket, Facturar varios tickets, " +
                        "Complemento de pago (REP) y Buscar y administrar facturas. En la ventana de una " +
                        "cotización, F3 abre la Consulta de Cotizaciones para reimprimirlas", "Keys.F3"),
        new Atajo("F4", "Movimientos al almacén, abierto en Devolución", "Keys.F4"),
        new Atajo("F5", "Cobranza: cobrarle a un cliente lo que debe", "Keys.F5"),
        new Atajo("F6", "Buscar cliente; si no existe, se da de alta ahí mismo con + Nuevo cliente", "Keys.F6"),
        new Atajo("F7", "Capturar SKU: regresa a la captura para seguir escaneando", "Keys.F7"),
        new Atajo("F8", "Cantidad previa (o monto previo, según configuración)", "Keys.F8"),
        new Atajo("F9", "Localizar cotización (también las ventas suspendidas)", "Keys.F9"),
        new Atajo("F10", "Abrir cajón", "Keys.F10"),
        new Atajo("F11", "Suspender la venta", "Keys.F11"),
        new Atajo("F12", "Alta de artículo", "Keys.F12"),
        new Atajo("Supr", "Borrar la partida seleccionada", "Keys.Delete"),
        new Atajo("Enter (sobre una partida)", "Editar la partida seleccionada (también con doble clic). " +
                        "El clic derecho sobre una partida enseña lo que se le puede hacer, con su tecla",
                        "EditarPartidaSeleccionada();"),
        new Atajo("Ctrl+B", "Búsqueda de artículos (lo mismo que el botón de la lupa o Alt+B)",
                        "e.Control && e.KeyCode == Keys.B"),
        new Atajo("Ctrl+O", "Observaciones del documento", "e.Control && e.KeyCode == Keys.O"),
        new Atajo("Ctrl+Shift+O", "Observación de la partida seleccionada", "e.Control && e.Shift && e.KeyCode == Keys.O"),
        new Atajo("Ctrl+P", "Canjear puntos", "e.Control && e.KeyCode == Keys.P"),
        new Atajo("Ctrl+R", "Recargas y pagos de servicios. Solo en la venta: en cotizaciones y pedidos " +
                            "no se ofrece", "e.Control && e.KeyCode == Keys.R"),
        new Atajo("Ctrl+Shift+R", "Marcar o desmarcar la partida seleccionada como regalo",
                        "e.Control && e.Shift && e.KeyCode == Keys.R"),
        new Atajo("Ctrl+U", "Cambiar la línea entre unidad de venta y unidad de compra (si está habilitado)",
                        "e.Control && e.KeyCode == Keys.U"),
        new Atajo("Alt+V", "Verificador de precios", "e.Alt && e.KeyCode == Keys.V"),
        new Atajo("Alt+F", "Captura de faltantes", "e.Alt && e.KeyCode == Keys.F"),
        new Atajo("Alt+C / Alt+N / Alt+E / Alt+A", "Cobrar / buscar cliente / eliminar la partida / cancelar la venta",
                        "Keys.A => EjecutarAccionAtajo(ManejarEscapeBase)"),
        new Atajo("Re Pág / Av Pág", "Primer / último renglón", "Keys.PageDown"),
    };
}
