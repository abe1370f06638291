/*
 * Data models for lot and serial-number traceability: per-article control settings, global expiry
 * thresholds, lots and their movements, serial numbers, expiry and warranty alerts, and the rows
 * and results of lot and serial imports. Most types only hold data. Lote and NumeroSerie also have
 * computed properties. Lote derives its open state, consumed percentage, roll label and expiry
 * semaphore from its own quantities and dates. It passes day counts and level classification to
 * Inventario.LoteCaducado, with the current time from Configuracion.HorarioSistema. These values
 * are recomputed on every read, and each read asks the clock again.
 */
namespace IxriZo.Trazabilidad;

using Inventario = IxriZo.Core.Inventario;

/// <summary>
/// Control settings for one article. The schema puts a unique index on IdArticulo, so each article
/// has one row. The defaults here (30 and 7 alert days, 12 warranty months, every flag on) match
/// the column defaults of dbo.TrazabilidadConfig, where the warranty column is named MesesGarantia.
/// </summary>
public sealed class TrazabilidadConfig
{
    public int    IdConfig              { get; set; }
    public int    IdArticulo            { get; set; }
    public string ClaveArticulo         { get; set; } = "";
    public string NombreArticulo        { get; set; } = "";
    public TipoControlTrazabilidad TipoControl { get; set; }
    public bool  Activo                 { get; set; } = true;
    public int   DiasAlertaProximo      { get; set; } = 30;
    public int   DiasAlertaCritico      { get; set; } = 7;
    public bool  ControlSaldo           { get; set; } = true;
    public int   MesesGarantiaDefault   { get; set; } = 12;
    public bool  RequerirSerieEntrada   { get; set; } = true;
    public bool  RequerirSerieSalida    { get; set; } = true;
    public bool  ControlGarantia        { get; set; } = true;
    public DateTime FechaAlta           { get; set; }
    public string UsuarioAlta           { get; set; } = "";
}

/// <summary>
/// A named set of expiry thresholds in days. The defaults 60, 30 and 7 match the row the schema
/// seeds when it creates dbo.ConfiguracionCaducidad, but the seeded Nombre differs from the default
/// here.
/// </summary>
public sealed class ConfiguracionCaducidad
{
    public int    IdConfig              { get; set; }
    public string Nombre                { get; set; } = "Config Global";
    public int    DiasAlertaVerde       { get; set; } = 60;
    public int    DiasAlertaAmarillo    { get; set; } = 30;
    public int    DiasAlertaRojo        { get; set; } = 7;
    public bool   AplicaGlobal          { get; set; } = true;
    public DateTime FechaAlta           { get; set; }
}

/// <summary>
/// One received batch of an article. The schema keeps NumeroLote unique per article and Almacen,
/// not globally. CantidadActual is the remaining balance out of CantidadInicial, and it drives the
/// open/closed and consumed figures below.
/// </summary>
public sealed class Lote
{
    public int      IdLote          { get; set; }
    public int      IdArticulo      { get; set; }
    public string   ClaveArticulo   { get; set; } = "";
    public string   NombreArticulo  { get; set; } = "";
    public string   NumeroLote      { get; set; } = "";
    public DateTime FechaEntrada    { get; set; }
    public DateTime? FechaCaducidad { get; set; }
    public decimal  CantidadInicial { get; set; }
    public decimal  CantidadActual  { get; set; }
    public string   Almacen         { get; set; } = "";
    public int?     IdAlmacen       { get; set; }
    public int?     IdProveedor     { get; set; }
    public string   NombreProveedor { get; set; } = "";
    public string   Estado          { get; set; } = "ACTIVO";  // ACTIVO|AGOTADO|CADUCADO|BLOQUEADO
    /// <summary>
    /// A lot counts as open once anything has been taken from it. Initial 100 and current 40 is
    /// open. A current equal to the initial, or an initial of 0, is closed.
    /// </summary>
    public bool     EstaAbierto     => CantidadInicial > 0m && CantidadActual < CantidadInicial;
    public string   EstadoApertura  => EstaAbierto ? "Abierto" : "Cerrado";
    public string   Observaciones   { get; set; } = "";
    public DateTime FechaAlta       { get; set; }
    public string   UsuarioAlta     { get; set; } = "";
    // Tono: grupo de color con el que se despacha este lote especifico. Viaja con el lote; no
    // es un parametro del despacho.
    public string Tono { get; set; } = "";
    // Ancho del rollo en METROS. 0 = pintura en galon (sin ancho).
    public decimal Ancho { get; set; }
    /// <summary>
    /// Etiqueta legible del rollo para imprimir y para el captor: "Lote · Tono · Ancho". Solo
    /// agrega Tono y Ancho cuando existen, asi no aparecen separadores sueltos en piezas o galones.
    /// </summary>
    public string EtiquetaRollo
    {
        get
        {
            // Example: NumeroLote L-7, Tono A2 and Ancho 1.5 give "L-7 · A2 · 1.5 m", while an
            // empty Tono and Ancho 0 give just "L-7". The 0.## format drops trailing zeros, so
            // 1.250 prints as 1.25, with the current culture's decimal separator.
            var partes = new List<string> { NumeroLote };
            if (!string.IsNullOrWhiteSpace(Tono)) partes.Add(Tono);
            if (Ancho > 0m) partes.Add($"{Ancho:0.##} m");
            return string.Join(" · ", partes);
        }
    }

    /// <summary>
    /// Both delegate to Inventario.LoteCaducado and read the current time on every access.
    /// DiasRestantes returns int? because FechaCaducidad may be null. EstaCaducado also receives
    /// Estado along with the date.
    /// </summary>
    public int? DiasRestantes => Inventario.LoteCaducado.DiasRestantes(
        FechaCaducidad, Configuracion.HorarioSistema.Ahora());
    public bool EstaCaducado  => Inventario.LoteCaducado.EstaCaducado(
        FechaCaducidad, Estado, Configuracion.HorarioSistema.Ahora());
    /// <summary>
    /// The share of the initial quantity already used, rounded to one decimal. Initial 80 and
    /// current 20 give (1 - 0.25) * 100 = 75.0. An initial of 0 returns 0 instead of dividing by
    /// zero. A current above the initial gives a negative value.
    /// </summary>
    public decimal PorcentajeConsumido =>
        CantidadInicial > 0m ? Math.Round((1m - CantidadActual / CantidadInicial) * 100m, 1) : 0m;
    /// <summary>
    /// Classifies with the fixed arguments 7 and 30, which equal the DiasAlertaCritico and
    /// DiasAlertaProximo defaults but are not read from TrazabilidadConfig or
    /// ConfiguracionCaducidad. SemaforoDe then maps the resulting NivelCaducidad, and any level it
    /// does not list becomes Ok.
    /// </summary>
    public SemaforoCaducidad Semaforo => SemaforoDe(Inventario.LoteCaducado.Clasificar(
        FechaCaducidad, Estado, Configuracion.HorarioSistema.Ahora(), 7, 30));

    // Conversión del nivel ya clasificado al semáforo local (el modelo guarda SemaforoCaducidad,
    // un tipo distinto a NivelCaducidad). Función pura, sin base de datos.
    internal static SemaforoCaducidad SemaforoDe(Inventario.NivelCaducidad nivel) => nivel switch
    {
        Inventario.NivelCaducidad.SinFecha => SemaforoCaducidad.SinFecha,
        Inventario.NivelCaducidad.Proximo => SemaforoCaducidad.Proximo,
        Inventario.NivelCaducidad.Critico     => SemaforoCaducidad.Critico,
        Inventario.NivelCaducidad.Caducado => SemaforoCaducidad.Caducado,
        _                                  => SemaforoCaducidad.Ok,
    };
}

/// <summary>
/// One change to a lot's balance. Each row carries both the balance before (SaldoAnterior) and
/// after (SaldoActual) Cantidad was applied, so a row can be checked on its own.
/// </summary>
public sealed class MovimientoLote
{
    public int      IdMovLote          { get; set; }
    public int      IdLote             { get; set; }
    public int      IdArticulo         { get; set; }
    public string   NombreArticulo     { get; set; } = "";
    public string   TipoMovimiento     { get; set; } = "";  // ENTRADA|SALIDA|AJUSTE|CADUCADO|DEVOLUCION
    public decimal  Cantidad           { get; set; }
    public decimal  SaldoAnterior      { get; set; }
    public decimal  SaldoActual        { get; set; }
    public string   TipoDocumento      { get; set; } = "";
    public int?     IdDocumento        { get; set; }
    public DateTime Fecha              { get; set; }
    public string   Usuario            { get; set; } = "";
    public string   Observaciones      { get; set; } = "";
}

public sealed class EntradaLoteDto
{
    public int      IdArticulo    { get; set; }
    public string   NumeroLote    { get; set; } = "";
    /// <summary>
    /// Set when the DTO is constructed, to the date part of the system clock at that moment, not
    /// when the entry is saved.
    /// </summary>
    public DateTime FechaEntrada  { get; set; } = Configuracion.HorarioSistema.Ahora().Date;
    public DateTime? FechaCaducidad { get; set; }
    public decimal  Cantidad      { get; set; }
    public string   Almacen       { get; set; } = "";
    public int?     IdAlmacen     { get; set; }
    public int?     IdProveedor   { get; set; }
    public string   TipoDocumento { get; set; } = "COMPRA";
    public int?     IdDocumento   { get; set; }
    public string   Observaciones { get; set; } = "";
    public string   Usuario       { get; set; } = "";
    // Tono (color) y Ancho (m) del rollo. Ancho 0 = pintura en galon.
    public string   Tono          { get; set; } = "";
    public decimal  Ancho         { get; set; }
    // true cuando el captor deja el rollo entero: los metros capturados SON la cantidad inicial.
    public bool     EsPiezaUnica  { get; set; }
}

/// <summary>
/// A request to take Cantidad out of an existing lot identified by IdLote. TipoDocumento defaults
/// to VENTA, where EntradaLoteDto defaults to COMPRA.
/// </summary>
public sealed class SalidaLoteDto
{
    public int      IdLote        { get; set; }
    public decimal  Cantidad      { get; set; }
    public string   TipoDocumento { get; set; } = "VENTA";
    public int?     IdDocumento   { get; set; }
    public string   Observaciones { get; set; } = "";
    public string   Usuario       { get; set; } = "";
    /// <summary>Usuario que autoriza la venta de un lote caducado o vencido (imprime esa leyenda).</summary>
    public int?     IdUsuarioAutoriza { get; set; }
}

/// <summary>
/// One serialized unit, with its purchase, sale and warranty data on the same row. The schema keeps
/// the value in NumeroSerieVal, stored in the NumeroSerie column, unique per article.
/// </summary>
public sealed class NumeroSerie
{
    public int      IdSerie               { get; set; }
    public int      IdArticulo            { get; set; }
    public string   ClaveArticulo         { get; set; } = "";
    public string   NombreArticulo        { get; set; } = "";
    public string   NumeroSerieVal        { get; set; } = "";
    public string   Estado                { get; set; } = "DISPONIBLE";  // DISPONIBLE|VENDIDO|DEVUELTO|GARANTIA|DANIADO
    public DateTime? FechaEntrada         { get; set; }
    public int?     IdCompra              { get; set; }
    public int?     IdProveedor           { get; set; }
    public string   NombreProveedor       { get; set; } = "";
    public DateTime? FechaSalida          { get; set; }
    public int?     IdVenta               { get; set; }
    public int?     IdCliente             { get; set; }
    public string   NombreCliente         { get; set; } = "";
    public DateTime? FechaInicioGarantia  { get; set; }
    public DateTime? FechaFinGarantia     { get; set; }
    /// <summary>
    /// Days from today's date to the warranty end, truncated toward zero by the int cast. An end 10
    /// days ahead gives 10, an end already passed gives a negative number, and no end date gives
    /// null.
    /// </summary>
    public int?     DiasGarantia          => FechaFinGarantia.HasValue
        ? (int)(FechaFinGarantia.Value - Configuracion.HorarioSistema.Ahora().Date).TotalDays : null;
    public string   Observaciones         { get; set; } = "";
    public DateTime FechaAlta             { get; set; }
    public string   UsuarioAlta           { get; set; } = "";
}

/// <summary>
/// A flat snapshot of a lot for alert lists. Unlike on Lote, DiasRestantes and Semaforo here are
/// stored values set by whoever fills the object, not computed ones.
/// </summary>
public sealed class AlertaCaducidad
{
    public int      IdLote          { get; set; }
    public int      IdArticulo      { get; set; }
    public string   ClaveArticulo   { get; set; } = "";
    public string   NombreArticulo  { get; set; } = "";
    public string   NumeroLote      { get; set; } = "";
    public DateTime? FechaCaducidad { get; set; }
    public int      DiasRestantes   { get; set; }
    public decimal  CantidadActual  { get; set; }
    public string   Almacen         { get; set; } = "";
    public SemaforoCaducidad Semaforo { get; set; }
}

/// <summary>
/// A snapshot of a serial whose warranty is being reported. FechaFinGarantia is required here,
/// while NumeroSerie keeps it optional.
/// </summary>
public sealed class AlertaGarantia
{
    public int      IdSerie         { get; set; }
    public int      IdArticulo      { get; set; }
    public string   NombreArticulo  { get; set; } = "";
    public string   NumeroSerieVal  { get; set; } = "";
    public int?     IdCliente       { get; set; }
    public string   NombreCliente   { get; set; } = "";
    public DateTime FechaFinGarantia { get; set; }
    public int      DiasRestantes   { get; set; }
}

// ── Resultado de importación ─────────────────────────────────────────────────

public sealed class ImportResult
{
    /// <summary>
    /// Counters for one import run, with per-row detail in Errores and Advertencias. Both lists use
    /// ErrorImportacion, whose Tipo defaults to Error, so an entry added to Advertencias reads
    /// Error unless Tipo is set.
    /// </summary>
    public int TotalFilas               { get; set; }
    public int FilasInsertadas          { get; set; }
    public int FilasActualizadas        { get; set; }
    public int FilasIgnoradas           { get; set; }
    public int FilasConError            { get; set; }
    public int FilasConAdvertencia      { get; set; }
    public List<ErrorImportacion> Errores { get; set; } = new();
    public List<ErrorImportacion> Advertencias { get; set; } = new();
}

public sealed class ErrorImportacion
{
    public string Tipo       { get; set; } = "Error";   // "Error" | "Advertencia"
    public int    Fila       { get; set; }
    public string Campo      { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string Valor      { get; set; } = "";
}

// ── DTOs de importación ───────────────────────────────────────────────────────

public sealed class LoteImportDto
{
    /// <summary>
    /// One row of a lot import. Fila keeps the source row number for reporting, and both the
    /// article key and the numeric article id are carried side by side.
    /// </summary>
    public int      Fila             { get; set; }
    public string   ClaveArticulo    { get; set; } = "";
    public int      IdArticulo       { get; set; }
    public string   NumeroLote       { get; set; } = "";
    public DateTime FechaEntrada     { get; set; }
    public DateTime? FechaCaducidad  { get; set; }
    public string   FechaCaducidadIlegible { get; set; } = "";
    public decimal  CantidadInicial  { get; set; }
    public string   Almacen          { get; set; } = "";
    public int?     IdProveedor      { get; set; }
    public string   ClaveProveedor   { get; set; } = "";
    public string   Observaciones    { get; set; } = "";
    /// <summary>
    /// Each row starts as PENDIENTE, and MensajeEstado holds the text that goes with its status.
    /// </summary>
    public string   Estado           { get; set; } = "PENDIENTE";
    public string   MensajeEstado    { get; set; } = "";
}

public sealed class SerieImportDto
{
    /// <summary>
    /// The serial-import counterpart of LoteImportDto. The supplier and the purchase are given by
    /// key and number, and the warranty dates are optional.
    /// </summary>
    public int      Fila             { get; set; }
    public string   ClaveArticulo    { get; set; } = "";
    public int      IdArticulo       { get; set; }
    public string   NumeroSerie      { get; set; } = "";
    public DateTime FechaEntrada     { get; set; }
    public int?     IdProveedor      { get; set; }
    public string   ClaveProveedor   { get; set; } = "";
    public string   NumeroCompra     { get; set; } = "";
    public DateTime? FechaInicioGarantia { get; set; }
    public DateTime? FechaFinGarantia    { get; set; }
    public string   Observaciones    { get; set; } = "";
    public string   Estado           { get; set; } = "PENDIENTE";
    public string   MensajeEstado    { get; set; } = "";
}
