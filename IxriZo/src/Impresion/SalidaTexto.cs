using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Core.Dispositivos;
using IxriZo.Core.Impresion;
using IxriZo.Dispositivos.Opos;
using IxriZo.Helpers;
using IxriZo.Restaurante;

namespace IxriZo.Impresion;

/// <summary>
/// La salida en TEXTO: por OPOS, como ESC/POS crudo a una impresora de Windows
/// (<see cref="ModoImpresora.Texto"/>) o dibujada por el driver.
/// </summary>
public static class SalidaTexto
{
    /// <summary>
    /// Imprime el papel ya armado.
    /// </summary>
    /// <remarks>
    /// <paramref name="cuerpo"/> es el texto del documento <b>sin márgenes</b>; aquí se decora
    /// (<see cref="IxriZo.Core.Impresion.PapelTexto.Decorar"/>) y, si se pide, se muestra antes en
    /// vista previa.
    /// </remarks>
    public static ResultadoTexto Imprimir(IWin32Window? owner, ModoImpresora modo,
        IReadOnlyList<string> cuerpo, OpcionesPapelTexto? opciones, int columnas, string impresora,
        int copias, bool previa, string titulo, out string motivo,
        string? folioCodigo = null, string? qrDatos = null, IReadOnlyList<string>? lineasQr = null,
        bool respaldoPorDriver = false)
    {
        motivo = string.Empty;

        if (cuerpo is null || cuerpo.Count == 0)
        {
            motivo = "No hay nada que imprimir.";
            return ResultadoTexto.Fallo;
        }

        // Entre una y diez copias.
        copias = Math.Clamp(copias, 1, 10);

        OpcionesPapelTexto op = opciones ?? OpcionesPapelTexto.Ninguna;
        int finales = Math.Clamp(op.LineasFinales, 0, 20);
        // Trailing blank lines are removed from decoration here and passed separately, so each
        // path feeds the paper once, after the QR code.
        IReadOnlyList<string> cuerpoDecorado = PapelTexto.Decorar(cuerpo, op with { LineasFinales = 0 }, columnas);

        // La previa muestra el papel completo y avisa lo que la pantalla no puede mostrar.
        if (previa)
        {
            List<string> muestra = new List<string>(cuerpoDecorado);
            // QR lines are shown only when there is QR data, just as when printing.
            if (!string.IsNullOrWhiteSpace(qrDatos) && lineasQr is not null)
            {
                muestra.AddRange(lineasQr);
            }
            for (int i = 0; i < finales; i++)
            {
                muestra.Add(string.Empty);
            }

            // In automatic mode the preview needs no warning; in the other modes the barcode and
            // QR are drawn by the printer and cannot be shown.
            string? aviso = modo != ModoImpresora.Windows && (!string.IsNullOrWhiteSpace(folioCodigo) || !string.IsNullOrWhiteSpace(qrDatos))
                ? "El código de barras del folio y el QR los dibuja la impresora: aquí no se ven." : null;
            if (copias > 1)
            {
                aviso = (aviso is null ? string.Empty : aviso + " ") + $"Salen {copias} copias.";
            }

            if (!FrmPreviaTexto.Mostrar(owner, titulo, muestra, aviso))
            {
                return ResultadoTexto.Cancelado;
            }
        }

        try
        {
            switch (modo)
            {
                case ModoImpresora.Opos:
                    {
                        ConfigService config = new ConfigService();
                        string nombre = OposDispositivos.ImpresoraNombre(config);
                        string progId = OposDispositivos.ImpresoraProgId(config);
                        for (int i = 0; i < copias; i++)
                        {
                            if (!OposPosPrinterDevice.ImprimirTicketTexto(
                                    nombre, progId, cuerpoDecorado, qrDatos, lineasQr, folioCodigo, finales))
                            {
                                motivo = $"La impresora OPOS «{nombre}» no respondió.";
                                // If at least one copy has already printed, the result counts as
                                // printed so the document is not reported as failed; the shortfall
                                // goes to the log.
                                if (i > 0)
                                {
                                    AppLogger.Warn($"[SalidaTexto] {titulo}: salieron {i} de {copias} copias. {motivo}");
                                    return ResultadoTexto.Impreso;
                                }
                                return ResultadoTexto.Fallo;
                            }
                        }
                        return ResultadoTexto.Impreso;
                    }

                case ModoImpresora.Texto:
                    {
                        if (string.IsNullOrWhiteSpace(impresora))
                        {
                            motivo = "El modo «Solo texto» necesita una impresora de Windows y este documento no tiene ninguna asignada. Asígnela en Configuración → Impresión → Configurar impresoras.";
                            return ResultadoTexto.Fallo;
                        }

                        // El ticket lleva la secuencia inicial; las copias se repiten y la final va al cierre.
                        byte[] imagenEscPos = TicketEscPos.Componer(
                            cuerpoDecorado, folioCodigo, qrDatos, lineasQr, finales,
                            SecuenciasImpresora.Bytes(SecuenciasImpresora.ClaveInicial));
                        List<byte> bytes = new List<byte>();
                        bytes.AddRange(TicketEscPos.ComponerCopias(imagenEscPos, copias));
                        bytes.AddRange(SecuenciasImpresora.Bytes(SecuenciasImpresora.ClaveFinal));
                        // Every copy goes in one raw job, so a failure means no copy was confirmed
                        // and the driver fallback prints all of them again.
                        if (!RawPrinterHelper.SendBytesToPrinter(impresora, bytes.ToArray(), "IxriZo " + titulo, out string msgRaw))
                        {
                            // Si se pidió, el texto se dibuja por el driver.
                            if (respaldoPorDriver)
                            {
                                AppLogger.Warn($"[SalidaTexto] {titulo}: el texto crudo a «{impresora}» falló ({msgRaw}); se dibuja por el driver.");
                                return PorDriver(cuerpoDecorado, lineasQr, qrDatos, finales, impresora, copias, out motivo);
                            }

                            motivo = $"No se pudo imprimir en «{impresora}»: {msgRaw}";
                            return ResultadoTexto.Fallo;
                        }
                        return ResultadoTexto.Impreso;
                    }

                default:
                    // Automatic mode and any other mode fall back to drawing through the driver.
                    return PorDriver(cuerpoDecorado, lineasQr, qrDatos, finales, impresora, copias, out motivo);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"[SalidaTexto] {titulo}: {ex.Message}");
            motivo = $"No se pudo imprimir: {ex.Message}";
            return ResultadoTexto.Fallo;
        }
    }

    /// <summary>Aviso de un documento que no se imprimió.</summary>
    /// <remarks>
    /// Usa <b>XtraMessageBox</b>; si no se puede mostrar, queda en la bitácora.
    /// </remarks>
    public static void Avisar(IWin32Window? owner, string titulo, string motivo)
    {
        try
        {
            XtraMessageBox.Show(owner, $"{motivo}{Environment.NewLine}{Environment.NewLine}El documento ya está guardado: se puede reimprimir cuando se resuelva.",
                "No se imprimió: " + titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception exc)
        {
            AppLogger.Warn($"[SalidaTexto] {titulo}: {motivo} ({exc.Message})");
        }
    }

    /// <summary>
    /// Respaldo GDI: imprime el papel ya decorado por el driver de Windows, una vez por copia, con las
    /// secuencias inicial y final alrededor.
    /// </summary>
    private static ResultadoTexto PorDriver(IReadOnlyList<string> lineas, IReadOnlyList<string>? lineasQr,
        string? qrDatos, int finales, string? impresora, int copias, out string motivo)
    {
        motivo = string.Empty;
        List<string> todo = new List<string>(lineas);
        if (!string.IsNullOrWhiteSpace(qrDatos) && lineasQr is not null)
        {
            todo.AddRange(lineasQr);
        }

        string completo = string.Join("\n", todo);
        string nombre = impresora ?? string.Empty;
        // Start and end sequences go as separate raw jobs around the copies, not inside each one.
        SecuenciasImpresora.Inicial(nombre);
        for (int i = 0; i < copias; i++)
        {
            if (!RawPrinterHelper.ImprimirTextoGdi(nombre, completo, out motivo, finales))
            {
                // A copy that fails stops the loop, and the end sequence is not sent.
                return ResultadoTexto.Fallo;
            }
        }
        SecuenciasImpresora.Final(nombre);
        return ResultadoTexto.Impreso;
    }
}

/// <summary>
/// Las secuencias de escape que se mandan a las impresoras, configurables desde Configuración →
/// Impresión → Configurar impresoras.
/// </summary>
public static class SecuenciasImpresora
{
    /// <summary>Se manda al ABRIR una impresora de Windows.</summary>
    public const string ClaveInicial = "DEV_ESCAPE_INICIAL";

    /// <summary>Se manda al CERRAR una impresora de Windows.</summary>
    public const string ClaveFinal = "DEV_ESCAPE_FINAL";

    /// <summary>Manda la secuencia inicial a la impresora.</summary>
    public static void Inicial(string impresora)
    {
        Enviar(impresora, ClaveInicial, "Secuencia inicial");
    }

    /// <summary>Manda la secuencia final a la impresora.</summary>
    public static void Final(string impresora)
    {
        Enviar(impresora, ClaveFinal, "Secuencia final");
    }

    /// <summary>
    /// Los bytes de la secuencia configurada en <paramref name="clave"/>; vacío si no hay o no es válida.
    /// </summary>
    public static byte[] Bytes(string clave)
    {
        try
        {
            SecuenciaLeida leida = SecuenciaEscape.Leer(
                new ConfigService().Get(clave) ?? string.Empty);
            if (leida.Invalida)
            {
                // Una secuencia mal escrita no se manda.
                AppLogger.Warn($"[SecuenciasImpresora] {clave}: {leida.Motivo}");
                return Array.Empty<byte>();
            }

            // A valid but empty setting gives no bytes, so nothing is added to the ticket.
            return leida.Hay ? leida.Bytes.ToArray() : Array.Empty<byte>();
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[SecuenciasImpresora] {clave}: {ex.Message}");
            return Array.Empty<byte>();
        }
    }

    /// <summary>
    /// Manda la secuencia configurada en <paramref name="clave"/> a la impresora de Windows indicada.
    /// </summary>
    private static void Enviar(string impresora, string clave, string nombreDoc)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(impresora))
            {
                // With no printer name there is nowhere to send, so the sequence is skipped
                // without logging.
                return;
            }

            SecuenciaLeida leida = SecuenciaEscape.Leer(
                new ConfigService().Get(clave) ?? string.Empty);
            if (leida.Invalida)
            {
                // Una secuencia mal escrita no se manda.
                AppLogger.Warn($"[SecuenciasImpresora] {clave}: {leida.Motivo}");
                return;
            }

            if (leida.Hay && !RawPrinterHelper.SendBytesToPrinter(impresora,
                    leida.Bytes.ToArray(), nombreDoc, out string msg))
            {
                // Sólo se anota: no impide la impresión.
                AppLogger.Warn($"[SecuenciasImpresora] {clave}: {msg}");
            }
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[SecuenciasImpresora] {clave}: {ex.Message}");
        }
    }
}
