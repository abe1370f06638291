/*
 * Adds three independent features to the system configuration form. One button compares the
 * canonical and legacy inventory movement logs and tells the user whether legacy writing can be
 * turned off. Another reads an image file the user picks, stores it as the POS logo and shows a
 * preview. A lookup supplies help text for each block of the printed economic proposal. Both
 * handlers catch any exception and show its message in an error dialog, so no exception escapes
 * the form.
 */
namespace IxriZo.Configuracion;

using System;
using System.IO;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Articulos;
using IxriZo.Core.Impresion;
using IxriZo.Inventario;
using IxriZo.Ventas;

public partial class FrmConfigurarSistema : XtraForm
{
    private void BtnMovVerificarParidad_Click(object sender, System.EventArgs e)
    {
        try
        {
            // The argument 7 goes to the service, but the message reads the window length back
            // from r.DiasReciente, so the text follows whatever window the service reports.
            var r = InventarioService.ResumenParidadBitacora(7);

            // A missing table prints «no existe» instead of a count. N0 prints counts with culture
            // group separators, for example 12345 as 12,345. The trailing blank lines separate the
            // figures from the verdict appended below.
            string detalle = $"""
                Bitácora canónica (movimientos_inventario): {(r.CanonicoExiste ? r.CanonicoTotal.ToString("N0") : "no existe")}
                Bitácora legacy   (MovimientosAlmacen):     {(r.LegacyExiste ? r.LegacyTotal.ToString("N0") : "no existe")}

                Últimos {r.DiasReciente} días (ambas debieron escribirse en paralelo):
                   canónica: {r.CanonicoReciente:N0}
                   legacy:   {r.LegacyReciente:N0}


                """;

            // The same flag picks both this verdict and the dialog icon, so Information always
            // comes with the safe-to-disable text and Warning with the keep-legacy text.
            string veredicto = r.SeguroApagarLegacy
                ? "La bitácora canónica está al día. Es SEGURO apagar la escritura legacy:\ndesmarque la casilla de arriba y guarde la configuración."
                : "La bitácora canónica aún NO iguala a la legacy en la ventana reciente.\nMantenga la escritura legacy activa hasta validar la paridad.";

            XtraMessageBox.Show(detalle + veredicto,
                "Paridad de bitácora de inventario",
                System.Windows.Forms.MessageBoxButtons.OK,
                r.SeguroApagarLegacy
                    ? System.Windows.Forms.MessageBoxIcon.Information
                    : System.Windows.Forms.MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show("No se pudo verificar la paridad:\n" + ex.Message,
                "Paridad de bitácora", System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Error);
        }
    }

    private void BtnSubirLogoPOS_Click(object sender, EventArgs e)
    {
        using var dlg = new OpenFileDialog();
        dlg.Title = "Seleccionar logo personalizado para el POS";
        dlg.Filter = "Imágenes|*.jpg;*.jpeg;*.png;*.bmp;*.gif|Todos los archivos|*.*";

        // Cancelling returns before any file is read, leaving the stored logo and the preview
        // unchanged.
        if (dlg.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;

        try
        {
            // The logo is saved before the preview is rebuilt, so an exception while reading or
            // saving leaves the previous preview image in place.
            byte[] bytes = File.ReadAllBytes(dlg.FileName);
            PosMiniaturasService.GuardarLogoPersonalizado(bytes);
            _picLogoPOSPreview.Image = ArticulosImagenesService.AImage(bytes);
            XtraMessageBox.Show("Logo guardado correctamente.", "Logo POS",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show("Error al guardar el logo: " + ex.Message,
                "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// The discard arm answers for every value not matched above, so the signer-title text is what
    /// any unlisted block receives.
    /// </summary>
    private static string ToolTipDelBloque(BloquePropuesta bloque) => bloque switch
    {
        BloquePropuesta.Ciudad =>
            "Va antes de la fecha: «CDMX a 21 de agosto del 2026». Vacia, sale solo la fecha.",
        BloquePropuesta.Titulo =>
            "El encabezado del papel, centrado. Por omision «PROPUESTA ECONOMICA».",
        BloquePropuesta.Presentacion =>
            "Los parrafos que van despues de «PRESENTE:» y antes de la tabla.",
        BloquePropuesta.NotaTabla =>
            "El renglon en cursiva bajo la tabla: moneda, aclaraciones. Cuidado con escribir que los precios no incluyen IVA — este formato SI imprime los impuestos y el total, asi que el papel se contradiria.",
        BloquePropuesta.Condiciones =>
            "Cumplimiento y tiempos de entrega. El pago va en el campo de abajo.",
        BloquePropuesta.CondicionesPago =>
            "Se imprime SOLO cuando la cotizacion no trae su propia condicion pactada: esa manda, o el papel diria dos cosas distintas del mismo cobro. Escriba el contenido, no el rotulo: el sistema pone «Condiciones de pago:» encima.",
        BloquePropuesta.Terminos =>
            "El recuadro con los terminos y condiciones adicionales.",
        BloquePropuesta.Despedida =>
            "El parrafo de cierre, antes de «ATENTAMENTE» y la linea de firma.",
        BloquePropuesta.FirmaNombre =>
            "Quien firma. Vacio: bajo la linea sale solo la razon social del negocio, que sale de la configuracion. El sistema NO inventa un nombre.",
        _ =>
            "El cargo de quien firma (por ejemplo «Representante legal»). Vacio no imprime ese renglon."
    };
}
