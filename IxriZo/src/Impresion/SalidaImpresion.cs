using System;
using System.Collections.Generic;
using IxriZo.Configuracion;
using IxriZo.Core.Impresion;
using IxriZo.Dispositivos.Opos;
using IxriZo.Helpers;

namespace IxriZo.Impresion;

/// <summary>
/// Cómo se imprime un documento: el papel, la impresora y las copias, junto con la decisión anotada
/// (<see cref="Resuelta"/>) de la que salieron.
/// </summary>
/// <param name="Formato">El papel con el que se imprime.</param>
/// <param name="Impresora">El nombre exacto en Windows, o <b>null</b> para la predeterminada.</param>
/// <param name="Copias">Las copias que hay que sacar.</param>
/// <param name="Resuelta">La decisión anotada (impresora, copias y motivo).</param>
public sealed record SalidaImpresion(FormatoImpresion Formato, string? Impresora, int Copias,
    ImpresoraResuelta Resuelta)
{
    /// <summary>
    /// Hay impresora por documento.
    /// </summary>
    public bool Hay => !string.IsNullOrWhiteSpace(Impresora);
}

/// <summary>
/// Resuelve la salida de un documento con <see cref="ImpresoraPorDocumento.Resolver"/> y, cuando hace
/// falta, le pregunta al operador el papel, la impresora o los dos.
/// </summary>
public static class SalidaImpresionUi
{
    /// <summary>
    /// Resuelve cómo sale el documento. Devuelve <b>null</b> si el operador cancela la pregunta.
    /// </summary>
    /// <param name="owner">La ventana desde la que se pregunta.</param>
    /// <param name="idDocumento">El documento en la tabla de impresoras.</param>
    /// <param name="formatoConfigurado">Con qué papel está configurado el documento.</param>
    /// <param name="formatoForzado">El papel ya decidido por la pantalla, que no se pregunta.</param>
    /// <param name="seraPrevia">En la vista previa no se pregunta la impresora.</param>
    /// <param name="tipoPreferido">El tipo de impresora preferido para el respaldo local.</param>
    /// <param name="copiasFijas">Las copias propias del documento, si las tiene.</param>
    /// <param name="ajustarPapel">Ajuste que se aplica al papel elegido.</param>
    public static SalidaImpresion? Resolver(System.Windows.Forms.IWin32Window? owner, string? idDocumento,
        FormatoImpresion formatoConfigurado, FormatoImpresion? formatoForzado = null, bool seraPrevia = false,
        bool saleSinImpresoraDeWindows = false, string? tipoPreferido = null, int? copiasFijas = null,
        Func<FormatoImpresion, FormatoImpresion>? ajustarPapel = null)
    {
        FormatoImpresion papel = formatoForzado ?? formatoConfigurado;
        TablaImpresoras tabla = ImpresoraPorDocumento.LeerTabla();

        ImpresoraResuelta FormatoResuelto(FormatoImpresion f) => ImpresoraPorDocumento.Resolver(
            idDocumento, papelImpreso: f, papelDelDocumento: formatoConfigurado,
            comoAntes: ImpresoraPorDocumento.ComoAntes(idDocumento, f, tipoPreferido), tabla, copiasFijas);

        // El papel de un tipo elegido: el de siempre si coincide, y con el ajuste de quien llama.
        FormatoImpresion FormatoDe(TipoFormatoImpresion tipo)
        {
            // The paper already in use or the configured one keeps its own settings; only a
            // different type builds a new default format.
            FormatoImpresion elegido = tipo == papel.Tipo ? papel
                : tipo == formatoConfigurado.Tipo ? formatoConfigurado
                : FormatoImpresion.De(tipo);
            return ajustarPapel is null ? elegido : ajustarPapel(elegido);
        }

        // La decisión con el papel de partida.
        ImpresoraResuelta decision = FormatoResuelto(papel);

        try
        {
            string? claveFormato = ClaveFormatoDe(idDocumento);
            IReadOnlyList<TipoFormatoImpresion> papelesPermitidos = claveFormato is not null
                ? PreguntaFormatoUi.Permitidos(claveFormato)
                : Array.Empty<TipoFormatoImpresion>();

            // El papel se pregunta sólo si no viene decidido, hay más de un papel admitido y el
            // documento lo pide.
            bool preguntarPapel = formatoForzado is null && claveFormato is not null
                                 && papelesPermitidos.Count > 1 && FormatoImpresion.PreguntaPapel(claveFormato);

            // La impresora se pregunta cuando la decisión lo pide, fuera de la vista previa.
            bool preguntarImpresora = decision.Preguntar && !seraPrevia && !saleSinImpresoraDeWindows;

            if (!preguntarPapel && !preguntarImpresora)
            {
                return Anotar(idDocumento, Salida(papel, decision));
            }

            string? nombre = DocumentosImpresion.Buscar(idDocumento)?.Nombre ?? idDocumento;

            if (!preguntarImpresora)
            {
                // Sólo el papel.
                FormatoImpresion? elegido = PreguntaFormatoUi.Preguntar(owner, claveFormato, formatoConfigurado,
                    "Elija el papel de: " + nombre + ".");
                if (elegido is null)
                {
                    // Cancelling returns null, which means "do not print", unlike an error, which
                    // still prints as configured.
                    return null;
                }

                FormatoImpresion v3Papel = FormatoDe(elegido.Tipo);
                return Anotar(idDocumento, Salida(v3Papel, FormatoResuelto(v3Papel)));
            }

            FrmPreguntaImpresion frm = new FrmPreguntaImpresion();
            try
            {
                // The form recomputes the decision for each paper type the operator picks, so its
                // suggested printer matches that paper.
                frm.Preparar(nombre, preguntarPapel ? papelesPermitidos : null,
                    formatoConfigurado.Tipo, papel.Tipo, tipo => FormatoResuelto(FormatoDe(tipo)));

                if ((owner is not null ? frm.ShowDialog(owner) : frm.ShowDialog()) != System.Windows.Forms.DialogResult.OK)
                {
                    return null;
                }

                // When only the printer was asked, the starting paper stays.
                FormatoImpresion papelElegido = preguntarPapel ? FormatoDe(frm.PapelElegido) : papel;
                ImpresoraResuelta resuelta = FormatoResuelto(papelElegido);

                return Anotar(idDocumento, new SalidaImpresion(papelElegido, frm.ImpresoraElegida, resuelta.Copias, resuelta));
            }
            finally
            {
                frm.Dispose();
            }
        }
        catch (Exception exc)
        {
            AppLogger.Warn($"[SalidaImpresion] no se pudo preguntar cómo imprimir «{idDocumento}»: sale como está configurado.", exc);
            // On any failure the document prints as configured, without asking and without the log
            // entry.
            return Salida(papel, decision);
        }
    }

    /// <summary>
    /// ¿La impresora está configurada en modo OPOS?
    /// </summary>
    public static bool ImpresoraEsOpos()
    {
        try
        {
            return OposDispositivos.ImpresoraEsOpos(new ConfigService());
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// ¿Toca vista previa? La de la caja o la del documento.
    /// </summary>
    public static bool PreviaDeCaja(string idDocumento)
        => TicketVenta.DebeMostrarVistaPrevia() || PrintCopiesHelper.SeraPrevia(idDocumento);

    /// <summary>
    /// La clave del papel de un documento. La cotización tiene su clave propia; las demás se leen de
    /// los documentos de impresión.
    /// </summary>
    internal static string? ClaveFormatoDe(string? idDocumento)
    {
        // The comparison ignores case, so "cotizacion" also gets the quote's own key.
        if (string.Equals(idDocumento, "COTIZACION", StringComparison.OrdinalIgnoreCase))
        {
            return "FORMATO_IMPRESION_COTIZACION";
        }

        return DocumentosImpresion.Buscar(idDocumento)?.ClaveFormato;
    }

    private static SalidaImpresion Salida(FormatoImpresion papel, ImpresoraResuelta r)
        => new(papel, r.Hay ? r.Impresora : null, r.Copias, r);

    /// <summary>
    /// Anota la decisión en la bitácora, con el motivo, y la devuelve tal cual.
    /// </summary>
    private static SalidaImpresion Anotar(string? idDocumento, SalidaImpresion salida)
    {
        AppLogger.Debug($"[SalidaImpresion] {idDocumento} en {FormatoImpresion.Etiqueta(salida.Formato.Tipo)} → " +
                        $"{(salida.Hay ? salida.Impresora : "predeterminada de Windows")} ×{salida.Copias}: {salida.Resuelta.Motivo}");
        return salida;
    }
}
