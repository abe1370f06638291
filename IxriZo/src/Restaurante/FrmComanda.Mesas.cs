using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;
using IxriZo.Impresion;
using IxriZo.Security;
using IxriZo.Sincronizacion;
using IxriZo.Ventas;
using Microsoft.Data.SqlClient;

namespace IxriZo.Restaurante;

/// <summary>
/// Toma de pedido de restaurante (Tablet / Escritorio).
/// </summary>
public partial class FrmComanda : XtraForm
{
    /// <summary>
    /// Pinta un tile de artículo con diseño charola: fondo claro, foto arriba
    /// (si existe) y nombre abajo centrado. Comparte paleta y
    /// tipografía con los tiles de categoría.
    /// </summary>
    internal static void PintarTileArticulo(Graphics g, Rectangle area, string nombre, string precio, Color acento, Image foto, bool resaltado,
        float escala = 1f)
    {
        // The tile area is rescaled first so every offset below (the 4 px band, the 54 px photo,
        // the 19 px price strip) is measured in the scaled space.
        area = Escalar(g, area, escala);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        Rectangle r = new(0, 0, area.Width - 1, area.Height - 1);
        Color fondo = resaltado ? Diseno.Tinte(acento, .07f) : Diseno.Paleta.Superficie;
        // Más levantado que un tile común.
        Diseno.Tarjeta(g, r, 10, fondo, resaltado ? Elevacion.Alta : Elevacion.Baja, null, false);

        using GraphicsPath camino = Diseno.Camino(r, 10);
        // The clip to the rounded path is saved and restored around the band and photo only, so
        // the accent strip and photo corners follow the card's rounding while the text drawn later
        // is not clipped.
        GraphicsState estado = g.Save();
        g.SetClip(camino, System.Drawing.Drawing2D.CombineMode.Intersect);

        // Tira de acento arriba.
        using (SolidBrush banda = new(acento)) g.FillRectangle(banda, r.X, r.Y, r.Width, 4);
        int yArea = r.Y + 8;
        if (foto != null)
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            // The photo is fitted, not cropped: a 200x100 image in a box 80 wide and 54 high
            // scales by min(0.4, 0.54) = 0.4 to 80x40 and is centred with 7 px above and below.
            g.DrawImage(foto, RectEncajar(foto, new RectangleF(r.X + 6, r.Y + 10, r.Width - MargenBarra, 54)));
            // With a photo the name starts below it (10 + 54 + 2 px gap); without one it starts 8
            // px from the top.
            yArea = r.Y + 66;
        }

        // Restoring the graphics state also undoes the interpolation mode change, so later drawing
        // is unaffected.
        g.Restore(estado);

        using SolidBrush brochaTexto = new(Diseno.Paleta.Texto);
        // Precio abajo del nombre, en su propia franja.
        RectangleF areaTexto = new(
            r.X + 4,
            yArea,
            r.Width - 8,
            r.Bottom - yArea - 20);
        g.DrawString(nombre, Diseno.Tipo.Realce, brochaTexto, areaTexto, SfCentro);

        // An empty or null price leaves only the name on the tile.
        if (string.IsNullOrEmpty(precio))
        {
            return;
        }

        using SolidBrush brochaVerde = new(Diseno.Paleta.Verde);
        RectangleF areaPrecio = new(
            r.X + 4,
            r.Bottom - 19,
            r.Width - 8,
            17);
        g.DrawString(precio, Diseno.Tipo.CuerpoFuerte, brochaVerde, areaPrecio, SfCentroUnaLinea);
    }

    /// <summary>Escala la imagen para que quepa entera dentro de <paramref name="dest"/>, conservando proporción. Centrada.</summary>
    private static RectangleF RectEncajar(Image img, RectangleF dest)
    {
        // A zero-sized image would divide by zero in the scale, so the destination is returned
        // untouched.
        if (img.Width <= 0 || img.Height <= 0) return dest;
        float escala = Math.Min(dest.Width / img.Width, dest.Height / img.Height);
        float w = img.Width * escala, h = img.Height * escala;
        return new RectangleF(dest.X + (dest.Width - w) / 2f, dest.Y + (dest.Height - h) / 2f, w, h);
    }

    /// <summary>Escala la imagen para cubrir el área pedida conservando proporción; el exceso se recorta al dibujar (object-fit: cover, como CSS).</summary>
    private static RectangleF RectCubrir(Image img, RectangleF dest)
    {
        if (img.Width <= 0 || img.Height <= 0) return dest;
        // Max instead of Min makes the image overflow one side: 200x100 into 80x54 scales by
        // max(0.4, 0.54) = 0.54 to 108x54, spilling 14 px on each side for the caller's clip to
        // cut.
        float escala = Math.Max(dest.Width / img.Width, dest.Height / img.Height);
        float w = img.Width * escala, h = img.Height * escala;
        return new RectangleF(dest.X + (dest.Width - w) / 2f, dest.Y + (dest.Height - h) / 2f, w, h);
    }

    private void TocarAgrupador(Button btn)
    {
        // Buttons whose Tag is not an int are ignored.
        if (btn.Tag is not int idGrupo) return;
        // En modo por familia el id es de una familia; CargarArticulos filtra por
        // subfamilia. Por eso se abren primero sus subfamilias y el click solo
        // toma efecto una vez elegida una de ellas.
        if (idGrupo > 0 && _modoAgrupacion == ModoAgrupacion.Familia
            && _idFamiliaAbierta == null
            && AbrirSubfamilias(idGrupo, btn.Text))
        {
            return;
        }
        _idCategoriaActual = idGrupo;
        MarcarCategoriaActiva(btn);
        CargarArticulos();
    }

    /// <summary>Muestra las subfamilias de una familia y deja abierto su nivel.</summary>
    /// <returns>true si se abrio el nivel de subfamilias; false si no habia que
    /// abrirlo y el click se procesa el flujo normal.</returns>
    /// <remarks>
    /// Solo corresponde en modo "por familia". En modo "subfamilia" la grilla
    /// ya es plana y el id es de subfamilia desde el principio.
    /// </remarks>
    private bool AbrirSubfamilias(int idFamilia, string nombreFamilia)
    {
        DataTable subfams;
        Image[] fotosViejas;
        try
        {
            // A fresh connection is opened per call and disposed at the end of the try, after the
            // photos are loaded.
            using var conn = new SqlConnection(ConexionRouter.CadenaActiva());
            conn.Open();
            subfams = MenuTouchSql.LeerSubfamiliasDeFamilia(conn, idFamilia);

            // When this says no, nothing has been cleared yet, so the current tiles and photos
            // stay intact.
            if (!CartaFamilias.AbreSubfamilias(true, false, true, subfams.Rows.Count))
            {
                return false;
            }

            // Los tiles de este nivel usan las fotos de subfamilia; se
            // recargan aqui. Se reusa el mismo diccionario; las fotos viejas se
            // liberan cuando ya no hay tiles que las pinten.
            fotosViejas = _fotoCat.Values.ToArray();
            _fotoCat.Clear();
            PrecargarFotos(conn, "Subfamilias", "IdSubfamilia", "Imagen", subfams.Rows
                .Cast<DataRow>().Select(r => Convert.ToInt32(r["Id"])), _fotoCat, "");
        }
        catch (Exception ex)
        {
            // Failures only reach the debug log; returning false lets the click continue as a
            // normal selection.
            AppLogger.Debug($"[FrmComanda] subfamilias de la familia {idFamilia}: {ex.Message}");
            return false;
        }

        // State is set only after the data and photos have loaded, so a failure leaves the family
        // level as it was.
        _idFamiliaAbierta = idFamilia;
        // -1 stands for the "whole family" option added below, which becomes the selection on
        // entering the level.
        _idCategoriaActual = -1;

        // Layout is suspended while every tile is rebuilt to avoid one relayout per control added.
        flowCategorias.SuspendLayout();
        // Vacia Y LIBERA los tiles de categoria: reentrar a esta vista repite
        // el proceso y dejar los viejos colgados acumularia controles.
        IxriZo.Helpers.ControlesUi.VaciarYLiberar(flowCategorias, this);
        foreach (Image imgVieja in fotosViejas) imgVieja?.Dispose();

        // Boton para regresar a la lista de familias. Va primero y lleva el
        // centinela en Tag, no un id que CargarArticulos pudiera confundir
        // con una subfamilia.
        var btnRegresar = CrearTileAgrupador(TagRegresarFamilias, "◀  Familias",
            Diseno.Paleta.Texto, null);
        // The return tile gets its own handler, not the shared category click, so its sentinel Tag
        // never reaches the article load.
        btnRegresar.Click += (_, _) => RegresarAFamilias();
        flowCategorias.Controls.Add(btnRegresar);

        // Despues: la opcion de mostrar todo lo de la familia, sin elegir
        // subfamilia.
        flowCategorias.Controls.Add(CrearBotonCategoria(-1,
            "🍽  Toda la familia\n" + nombreFamilia, Diseno.Paleta.Gris, null, null, null));

        int i = 0;
        foreach (DataRow fila in subfams.Rows)
        {
            int id = Convert.ToInt32(fila["Id"]);
            string nombre = fila["Nombre"]?.ToString() ?? "";
            // The row's own button colour wins; otherwise the palette is cycled by position, so
            // with 5 colours the sixth subfamily reuses the first colour.
            Color color = LeerColor(fila["ColorBoton"])
                          ?? _paletaCategoria[i % _paletaCategoria.Length];
            flowCategorias.Controls.Add(CrearBotonCategoria(id, nombre, color,
                _fotoCat.GetValueOrDefault(id), "Subfamilias", "IdSubfamilia"));
            i++;
        }

        flowCategorias.ResumeLayout();
        // The list is rebuilt from scratch, so scrolling goes back to the top.
        flowCategorias.AutoScrollPosition = new Point(0, 0);
        CargarArticulos();
        return true;
    }

    /// <summary>Vuelve de las subfamilias al nivel de las familias.</summary>
    private void RegresarAFamilias()
    {
        // The family that was open becomes the current category, so the family list reloads with
        // it selected; 0 if none was open.
        int familia = _idFamiliaAbierta ?? 0;
        _idFamiliaAbierta = null;
        _idCategoriaActual = familia;
        CargarCategorias();
    }

    /// <summary>Retrocede una pantalla de agrupadores.</summary>
    private void btnGruposArriba_Click(object sender, EventArgs e) => DesplazarGrupos(-1);

    /// <summary>Avanza una pantalla de agrupadores.</summary>
    private void btnGruposAbajo_Click(object sender, EventArgs e) => DesplazarGrupos(+1);

    private void DesplazarGrupos(int sentido)
    {
        // All group tiles share this height, which lets scroll positions be handled as whole rows.
        int alto = AltoFilaAgrupador;
        // Cuantos agrupadores caben a lo alto dejan ver ENTEROS, asi cada pulsacion
        // avanza una pantalla y no una fila a medio cortar.
        int visibles = Math.Max(1, flowCategorias.ClientSize.Height / alto);
        // La pantalla conserva una fila de solape, como en cualquier carrusel, para no
        // perder de vista la serie a la que se acaba de regresar (o avanzar).
        int pasoPx = Math.Max(1, visibles - 1) * alto;

        var vs = flowCategorias.VerticalScroll;
        // AutoScrollPosition reads back negative, so its sign is flipped to get the pixel offset
        // before adding the step.
        int destino = -flowCategorias.AutoScrollPosition.Y + sentido * pasoPx;

        // El alto de los agrupadores es el mismo en todos, asi que se alinea la
        // posicion al multiplo mas cercano y la fila nunca queda cortada.
        destino = (int)Math.Round(destino / (double)alto) * alto;
        // Clamped to the scrollbar range so the first or last page never scrolls past its end.
        destino = Math.Max(vs.Minimum, Math.Min(vs.Maximum, destino));

        flowCategorias.AutoScrollPosition = new Point(0, destino);
    }

    // ── Botones de mesa / cerrar ventana ──

    /// <summary>Operaciones: el botón "Mesa" de la barra lleva un menú.</summary>
    private void ConstruirBotonesDeMesa()
    {
        try
        {
            // «La mesa» y «✕ Cerrar» van a los extremos de la barra: son las dos
            // acciones que no pertenecen al pedido —moverse de mesa y salir sin
            // capturar—.
            _btnMesa = BotonFilaMesa("🪑  Mesa", GrupoBarra.Mesa,
                EstiloBoton.Tinte, Diseno.Paleta.Azul);
            _btnMesa.Click += (_, _) => MostrarMenuMesa();

            _btnCerrarVentana = BotonFilaMesa("✕  Cerrar", GrupoBarra.Terminar,
                EstiloBoton.Neutro, null);
            // Closing the form does not close the account; the tooltip states this for staff.
            _btnCerrarVentana.ToolTip = "Sale de la captura. La cuenta sigue ABIERTA y la mesa ocupada.";
            _btnCerrarVentana.Click += (_, _) => Close();

            ActualizarTextoMesa();
        }
        catch (Exception ex) { AppLogger.Debug("[FrmComanda] botones de mesa: " + ex.Message); }
    }

    /// <summary>Construye un botón de la barra y lo coloca en su grupo.</summary>
    private SimpleButton BotonFilaMesa(string texto, GrupoBarra grupo,
        EstiloBoton estilo, Color? acento)
    {
        var b = new SimpleButton { Text = texto };
        // El acento lo aporta quien llama; el tamaño de letra es de botón de acción.
        Diseno.Boton(b, estilo, acento, Diseno.Tipo.Realce);
        AgregarABarra(b, grupo, 0);
        return b;
    }

    /// <summary>
    /// Refresca el texto del botón de mesa con la mesa actual y las unidas.
    /// </summary>
    private void ActualizarTextoMesa()
    {
        // A ticket with no table (id 0 or less) keeps its current label.
        if (_idMesa <= 0) return;
        try
        {
            var unidas = _service.ObtenerMesasUnidas(_idComanda);

            // Excluir la mesa principal de la lista de unidas por si viene contaminada
            unidas.Remove(_numMesa);

            string sufijo = unidas.Count > 0
                ? "  (+" + string.Join(", ", unidas) + ")"
                : "";
            _textoMesaBase = "Mesa " + _numMesa + sufijo;
            lblMesa.Text = _textoMesaBase;
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[FrmComanda] texto mesa: " + ex.Message);
        }
    }

    /// <summary>
    /// Menú de operaciones de la mesa: cambiar de mesa, unir, separar,
    /// mesero y comensales. Se muestra con el menú táctil.
    /// </summary>
    private void MostrarMenuMesa()
    {
        var menu = new ContextMenuStrip();
        // Changing, joining and separating only make sense for a ticket tied to a table; waiter
        // and guest count are always offered.
        if (_idMesa > 0)
        {
            menu.Items.Add("Cambiar de mesa...", null,
                (_, _) => OpCambiarDeMesa());
            menu.Items.Add("Unir otra mesa a esta cuenta...", null,
                (_, _) => OpUnirMesa());
            menu.Items.Add("Separar mesas unidas", null,
                (_, _) => OpSepararMesas());
            menu.Items.Add(new ToolStripSeparator());
        }
        menu.Items.Add("Cambiar mesero...", null,
            (_, _) => OpCambiarMesero());
        menu.Items.Add("Comensales...", null,
            (_, _) => OpComensales());
        FrmMenuTactil.Mostrar(this, "La mesa", menu);
    }

    private void OpCambiarDeMesa()
    {
        if (!RoleGuard.RequirePermission(this, "FUNC_REST_TRANSFERIR_MESA",
                "Cambiar la cuenta de mesa")) return;

        int? mesaNueva = PedirMesa("Cambiar de mesa",
            "Mover esta cuenta a:", soloLibres: true);
        if (mesaNueva == null) return;

        try
        {
            // Both price lists are read before the move, because after it the account and the new
            // table can no longer be told apart.
            var (idListaLlevada, folioLlevada) = _service.ListaDeComanda(_idComanda);
            var (idListaEnMesaNueva, folioEnMesaNueva) = _service.ListaActivaDeMesa(mesaNueva.Value);
            _service.CambiarMesa(_idComanda, _idMesa, mesaNueva.Value);
            // The local id changes only after the service call succeeds; on an exception the form
            // still shows the old table.
            _idMesa = mesaNueva.Value;
            // If the number cannot be read, the old number is kept in the title and label.
            _numMesa = TextoNumeroMesa(mesaNueva.Value);
            Text = "Comanda – Mesa " + _numMesa;
            ActualizarTextoMesa();
            RefrescarEstadoTiempo();

            // Si la lista de la cuenta y la de la mesa destino no coinciden, se
            // avisa qué pasó.
            string aviso = PantallaComanda.AvisoListaCambioMesa(idListaLlevada, folioLlevada,
                idListaEnMesaNueva, folioEnMesaNueva, _numMesa);
            if (aviso != null)
            {
                XtraMessageBox.Show(this, aviso, "Cambiar de mesa", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(ex.Message, "Cambiar de mesa",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void OpUnirMesa()
    {
        int? otra = PedirMesa("Unir mesa",
            "Unir a esta cuenta la mesa:\n(si tiene consumo, se pasa a esta cuenta)",
            soloLibres: false);
        if (otra == null) return;

        try
        {
            // A missing acting user is sent as 0.
            var r = _service.UnirMesaAComanda(_idComanda, otra.Value, IdUsuarioActor ?? 0);

            // A join that moved nothing shows no message; the ticket and label are still
            // refreshed.
            if (r.PartidasMovidas > 0)
            {
                XtraMessageBox.Show(
                    $"Se unió la mesa y se pasaron {r.PartidasMovidas} partida(s) de la cuenta " +
                    $"{r.FolioAbsorbido} ({r.ImporteAbsorbido:C2}){(r.RelojesMovidos > 0 ? ", incluido su tiempo de mesa" : "")}.",
                    "Mesas unidas", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            CargarDetalleComanda();
            ActualizarTextoMesa();
            RefrescarEstadoTiempo();
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(ex.Message, "Unir mesa",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void OpSepararMesas()
    {
        if (XtraMessageBox.Show(
                "Las mesas unidas volverán a quedar LIBRES.\n\n" +
                "El consumo NO se reparte: se queda completo en esta cuenta. ¿Continuar?",
                "Separar mesas", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        try
        {
            // Zero means there were no joined tables, which is reported as information, not as an
            // error.
            int n = _service.SepararMesas(_idComanda);
            XtraMessageBox.Show(
                n > 0 ? $"Se liberaron {n} mesa(s)." : "Esta cuenta no tiene mesas unidas.",
                "Separar mesas", MessageBoxButtons.OK, MessageBoxIcon.Information);
            ActualizarTextoMesa();
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(ex.Message, "Separar mesas",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void OpCambiarMesero()
    {
        // The authoriser id from the permission check is passed on so the change records who
        // approved it as well as who did it.
        var (ok, idAutoriza) = PermisoConAutorizante(
            this, "FUNC_REST_CAMBIAR_MESERO", "Pasar la cuenta a otro mesero");
        if (!ok) return;

        // Se pregunta a quién se pasa la cuenta.
        var nuevo = IdentidadMesero.Atribuir(
            this, "¿A quién se pasa la cuenta de " + _nombreMesero + "?", true);
        if (nuevo == null) return;
        // Choosing the current waiter changes nothing and skips the service call.
        if (nuevo.IdMesero == _idMesero)
        {
            XtraMessageBox.Show("La cuenta ya es de " + nuevo.Nombre + ".",
                "Cambiar mesero", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            _service.CambiarMesero(_idComanda, nuevo.IdMesero, IdUsuarioActor, idAutoriza);
            // The acting user is released before the new waiter is adopted, so the form never
            // holds both.
            SoltarActor();
            AdoptarActor(nuevo.Usuario);

            // La entrada de supervisor del mesero anterior ya no cuenta.
            _entroSupervisor = false;

            CargarMeseroComanda();
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(ex.Message, "Cambiar mesero",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void OpComensales()
    {
        // Whole numbers 1 to 99, starting at 1; cancelling returns null and changes nothing.
        int? n = FrmTecladoNumerico.PedirEntero(this, "¿Cuántas personas?", 1, 1, 99);
        if (n == null) return;
        // The VAT rate goes along with the count.
        try { _service.ActualizarComensales(_idComanda, n.Value, _tasaIva); }
        catch (Exception ex)
        {
            XtraMessageBox.Show(ex.Message, "Comensales",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Catálogo de mesas de esta sucursal. <paramref name="soloLibres"/> deja fuera
    /// las que ya tienen cuenta (para cambiar de mesa).</summary>
    private int? PedirMesa(string titulo, string etiqueta, bool soloLibres)
    {
        DataTable dt;
        try { dt = _service.ObtenerMesasParaOperacion(_idComanda); }
        catch (Exception ex)
        {
            XtraMessageBox.Show(ex.Message, titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }

        if (soloLibres)
        {
            // Clone copies only the columns, so the filtered table keeps the shape the lookup
            // expects.
            var libres = dt.Clone();
            foreach (DataRow r in dt.Rows)
                if (Convert.ToInt32(r["Ocupada"]) == 0) libres.ImportRow(r);
            dt = libres;
        }

        return PedirDeTabla(titulo, etiqueta, dt, "IdMesa", "Texto");
    }

    /// <summary>Diálogo con una lista desplegable sobre <paramref name="dt"/>; devuelve
    /// el id elegido, o null si no hay opciones o se cancela.</summary>
    private int? PedirDeTabla(string titulo, string etiqueta, DataTable dt, string colId, string colTexto)
    {
        // An empty list is reported and treated like a cancel, so callers only need to check for
        // null.
        if (dt.Rows.Count == 0)
        {
            XtraMessageBox.Show("No hay opciones disponibles.", titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }

        using var dlg = new XtraForm
        {
            Text = titulo,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(420, 150),
        };

        var lbl = new LabelControl
        {
            Text = etiqueta,
            Location = new Point(14, 12),
            AutoSizeMode = LabelAutoSizeMode.None,
            Size = new Size(392, 34),
        };

        var lista = new LookUpEdit { Location = new Point(14, 54), Width = 392 };
        lista.Properties.DataSource = dt;
        lista.Properties.DisplayMember = colTexto;
        lista.Properties.ValueMember = colId;
        lista.Properties.ShowHeader = false;
        lista.Properties.NullText = "";
        // The first row is preselected so Accept always has a value unless the user clears it.
        lista.EditValue = dt.Rows[0][colId];

        var btnAceptar = new SimpleButton
        {
            Text = "Aceptar",
            Location = new Point(220, 100),
            Size = new Size(90, 32),
            DialogResult = DialogResult.OK,
        };
        var btnCancelar = new SimpleButton
        {
            Text = "Cancelar",
            Location = new Point(316, 100),
            Size = new Size(90, 32),
            DialogResult = DialogResult.Cancel,
        };

        dlg.Controls.AddRange(new Control[] { lbl, lista, btnAceptar, btnCancelar });
        dlg.AcceptButton = btnAceptar;
        dlg.CancelButton = btnCancelar;

        // A cleared selection is handled like a cancel.
        if (dlg.ShowDialog(this) != DialogResult.OK || lista.EditValue == null)
            return null;

        return Convert.ToInt32(lista.EditValue);
    }

    /// <summary>Número visible de la mesa; si no se puede leer, se conserva el actual.</summary>
    private string TextoNumeroMesa(int idMesa)
    {
        try
        {
            using var conn = new SqlConnection(ConexionRouter.CadenaActiva());
            conn.Open();
            using var cmd = new SqlCommand("SELECT Numero FROM dbo.Mesas WHERE IdMesa = @id", conn);
            cmd.Parameters.AddWithValue("@id", idMesa);
            // A missing row (null scalar) or any failure keeps the current number.
            return cmd.ExecuteScalar()?.ToString() ?? _numMesa;
        }
        catch
        {
            return _numMesa;
        }
    }

    // ── Observaciones del cliente para toda la mesa ──

    private void ConstruirObsCliente()
    {
        // Does nothing if the option is off or the button already exists, so calling again adds no
        // second button.
        if (!_obsCliente || _btnObsCliente != null) return;

        _btnObsCliente = Boton("📝  Obs. de la mesa", Diseno.Paleta.Gris, OpObsCliente);
        AgregarABarra(_btnObsCliente, GrupoBarra.Orden, MedirBoton("📝  Obs. de la mesa"));
        RefrescarObsCliente();
    }

    private void RefrescarObsCliente()
    {
        if (!_obsCliente || _idComanda <= 0) return;

        try
        {
            _obsGuardada = _service.LeerObservacionesComanda(_idComanda);
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[Comanda] leer observaciones: " + ex.Message);
            // On a read failure the saved text is emptied and the label says why instead of
            // showing stale notes.
            _obsGuardada = "";
            lblObsCliente.Text = "Obs. del cliente: (no se pudieron leer)";
            lblObsCliente.Visible = true;
            return;
        }

        PintarObsCliente();
    }

    private void PintarObsCliente()
    {
        string rotulo = ObservacionesMesa.Rotulo(_obsGuardada);
        lblObsCliente.Text = rotulo;
        lblObsCliente.ToolTip = ObservacionesMesa.DelCliente(_obsGuardada);
        // An empty label is hidden.
        lblObsCliente.Visible = rotulo.Length > 0;
    }

    private void lblObsCliente_Click(object sender, EventArgs e)
    {
        if (_obsCliente) OpObsCliente();
    }

    private void OpObsCliente()
    {
        if (_idComanda <= 0) return;

        string actual = ObservacionesMesa.DelCliente(_obsGuardada);
        string texto = XtraInputBox.Show(
            "Lo que el cliente pidió para toda la mesa (hasta 300 letras).\n" +
            "Déjelo vacío para quitarlo.",
            "Observaciones de la mesa", actual);
        // Null means the box was cancelled; an empty string means remove the notes, which is still
        // saved.
        if (texto == null) return;

        try
        {
            // The service returns the text as stored, which the label shows instead of what was
            // typed.
            _obsGuardada = _service.GuardarObservacionesComanda(_idComanda, texto, IdUsuarioActor);
            PintarObsCliente();

            string capturado = (texto ?? "").Trim();
            // The cut-off notice appears only when normalising shortened the text and it was over
            // 300 characters, so trimming alone raises no notice.
            if (ObservacionesMesa.Normalizar(texto).Length < capturado.Length && capturado.Length > 300)
            {
                XtraMessageBox.Show("Se guardaron las primeras 300 letras.", "Observaciones de la mesa",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(ex.Message, "Observaciones de la mesa",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // After a failed save the stored notes are read again so the label matches the
            // database.
            RefrescarObsCliente();
        }
    }

    /// <summary>Tras capturar, ordena o surte lo pendiente según la configuración.</summary>
    private void OrdenarTrasCapturar()
    {
        AccionAlCapturar accion = OrdenadoAutomatico.AlCapturar(
            OpcionesRestauranteConfig.Casilla("REST_ORDENA_AL_CAPTURAR"),
            OpcionesRestauranteConfig.Casilla("REST_SURTE_AL_CAPTURAR"),
            RoleGuard.HasPermission("FUNC_REST_ORDENAR"),
            RoleGuard.HasPermission("FUNC_REST_SURTIR"));
        // Nothing is sent when the configuration or the user's permissions say so, or when nothing
        // is pending.
        if (accion == AccionAlCapturar.Nada || ContarPendientesDeEnviar() == 0) return;

        EnviarSinPreguntar(surtir: accion == AccionAlCapturar.OrdenarYSurtir, cuando: "al capturar");
    }

    /// <summary>
    /// Manda lo pendiente a cocina sin preguntar, con revisión de existencia;
    /// si <paramref name="surtir"/>, además marca como entregado lo enviado.
    /// </summary>
    private bool EnviarSinPreguntar(bool surtir, string cuando)
    {
        try
        {
            // Stock is checked as items are sent; what lacks inventory comes back in Retenidos and
            // is not sent.
            ResultadoEnvioCocina resultado = _service.EnviarConExistencia(_idComanda, AlmacenDeLaComanda, AlcanceEnvioCocina.TiemposLlamados);
            List<int> seEnviaron = resultado.Enviados;

            // Ticket de cocina solo de LO QUE SE ENVIÓ; si no se envió nada, no se imprime.
            List<string> aviso = seEnviaron.Count > 0
                ? new ComandaPrintService().ImprimirComanda(_idComanda, true, false, seEnviaron, null)
                : [];

            // Only what was actually sent is marked delivered; held items stay pending.
            if (surtir && seEnviaron.Count > 0)
            {
                _service.MarcarEntregados(_idComanda, seEnviaron);

                // La etiqueta de surtido; un fallo se dice aparte y no frena nada.
                if (OpcionesRestauranteConfig.Casilla("REST_TICKET_SURTIDO"))
                {
                    string no = EtiquetaSurtidoPrintService.ImprimirSurtido(seEnviaron);
                    // An empty string from the label print means it worked.
                    if (no.Length > 0) aviso.Add("✗ " + no);
                }
            }

            if (seEnviaron.Count > 0)
                CargarDetalleComanda();

            // Solo se muestran los fallos (✗).
            List<string> fallos = aviso.FindAll(x => x.StartsWith("✗", StringComparison.Ordinal));
            if (fallos.Count > 0)
                XtraMessageBox.Show("Se envió a cocina, pero el papel no salió completo:\n\n" + string.Join("\n", fallos), "Enviar a cocina", MessageBoxButtons.OK, MessageBoxIcon.Warning);

            // Lo retenido por falta de inventario se avisa aparte.
            if (resultado.Retenidos.Count > 0)
                XtraMessageBox.Show(resultado.AvisoRetenidos(cuando), "Sin inventario suficiente", MessageBoxButtons.OK, MessageBoxIcon.Warning);

            // True means the send call did not fail even if nothing went out; false only on an
            // exception.
            return true;
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show("No se pudo enviar a cocina: " + ex.Message, "Enviar a cocina",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }
}
