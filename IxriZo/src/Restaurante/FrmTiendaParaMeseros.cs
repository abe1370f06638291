using IxriZo.Helpers;

namespace IxriZo.Restaurante;

/// <summary>
/// ¿A qué tienda van los usuarios que se van a marcar como meseros y todavía no tienen tienda?
/// <para>
/// Sin una, no salen en la lista de meseros de ninguna caja. La elección vale para todos los usuarios
/// que pasaron por esta pregunta; «Cualquier tienda» solo se ofrece cuando la base la admite.
/// </para>
/// </summary>
public sealed partial class FrmTiendaParaMeseros : DevExpress.XtraEditors.XtraForm
{
    /// <summary>Texto que describe a dónde van los que se marcan.</summary>
    public string Destino { get; private set; } = string.Empty;

    public FrmTiendaParaMeseros()
    {
        // Styles are applied after InitializeComponent, once the buttons and labels exist.
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        IxriZo.Helpers.Diseno.Boton(btnAceptar, IxriZo.Helpers.EstiloBoton.Relleno, IxriZo.Helpers.Diseno.Paleta.Verde);
        IxriZo.Helpers.Diseno.Boton(btnCancelar, IxriZo.Helpers.EstiloBoton.Neutro);
        IxriZo.Helpers.Diseno.Rotulo(lblMensaje, IxriZo.Helpers.Diseno.Tipo.Cuerpo, IxriZo.Helpers.Diseno.Paleta.Texto);
        IxriZo.Helpers.Diseno.Rotulo(lblNota, IxriZo.Helpers.Diseno.Tipo.Nota, IxriZo.Helpers.Diseno.Paleta.TextoSecundario);
    }

    /// <summary>Tienda elegida; null = «Cualquier tienda».</summary>
    public int? IdTiendaElegida { get; private set; }

    /// <summary>true = que salgan en todas las tiendas. Solo puede ser true si la opción se ofreció.</summary>
    public bool CualquierTienda { get; private set; }

    /// <param name="tiendas">Las tiendas del equipo.</param>
    /// <param name="propuesta">
    /// Tienda que se preselecciona. Se preselecciona, pero el diálogo no se cierra solo: quien elige confirma.
    /// </param>
    /// <param name="ofrecerTodas">true = la opción «Cualquier tienda» queda disponible; si no, no se agrega.</param>
    /// <param name="cuantos">Cuántos usuarios no tienen tienda, para el texto.</param>
    public void Preparar(System.Collections.Generic.IEnumerable<MesasTiendaService.OpcionTienda> tiendas, int? propuesta, bool ofrecerTodas, int cuantos)
    {
        // Cleared first so that calling Preparar again does not duplicate the options.
        cboDestino.Properties.Items.Clear();

        int seleccionado = -1;
        foreach (MesasTiendaService.OpcionTienda t in tiendas ?? System.Array.Empty<MesasTiendaService.OpcionTienda>())
        {
            if (t.IdTienda is not int idReal) continue;   // la opción «todas» no es una tienda: va aparte, al final
            int fila = cboDestino.Properties.Items.Add(t);
            // A null propuesta never matches. If an id repeats, the last matching row is the one
            // preselected.
            if (idReal == propuesta) seleccionado = fila;
        }

        // The «todas» option always goes last, and only when offered, whatever tiendas holds.
        if (ofrecerTodas)
            cboDestino.Properties.Items.Add(new MesasTiendaService.OpcionTienda(null, "(Cualquier tienda: salen en todas las cajas)", true, true));

        // Se preselecciona la propuesta, pero se confirma con el botón o con Enter.
        cboDestino.SelectedIndex = seleccionado >= 0 ? seleccionado : -1;

        // The count uses invariant grouping: 1234 gives «1,234 de los usuarios…».
        string quienes = cuantos == 1 ? "1 de los usuarios que se van a marcar no tiene tienda" : cuantos.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " de los usuarios que se van a marcar no tienen tienda";
        lblMensaje.Text = quienes + ": sin una, no salen en la lista de meseros de ninguna caja. ¿A dónde van?";
        // When the option is offered, the designer's note stays as it is.
        if (!ofrecerTodas)
            lblNota.Text = "Los que ya tienen tienda la conservan. «Cualquier tienda» se ofrece cuando la base tenga la actualización 1.9.320.76.";
    }

    private void btnAceptar_Click(object sender, System.EventArgs e)
    {
        // With nothing chosen the dialog stays open. Enter also lands here, since btnAceptar is
        // the AcceptButton.
        if (cboDestino.SelectedItem is not MesasTiendaService.OpcionTienda op)
        {
            DevExpress.XtraEditors.XtraMessageBox.Show(this, "Elija a qué tienda van, o «Cualquier tienda».", Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }

        CualquierTienda = op.EsTodas;
        // For the «todas» option the id is always null, whatever the option carries.
        IdTiendaElegida = op.EsTodas ? null : op.IdTienda;
        Destino = op.EsTodas ? "disponibles en cualquier tienda" : $"en «{op.Nombre}»";
        // Setting DialogResult closes the modal dialog with the values above already set.
        DialogResult = System.Windows.Forms.DialogResult.OK;
    }
}
