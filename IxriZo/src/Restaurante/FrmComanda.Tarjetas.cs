using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Helpers;
using IxriZo.Sincronizacion;
using IxriZo.Articulos;
using IxriZo.Core.Restaurante;
using static IxriZo.Helpers.Diseno;
using Microsoft.Data.SqlClient;

namespace IxriZo.Restaurante
{
    public partial class FrmComanda : XtraForm
    {
        /// <summary>
        /// Reparte el ancho del formulario: una cuadrícula de artículos de ancho FIJO
        /// (depende de la escala) y los agrupadores (categorías / familias), que
        /// absorben el espacio libre. Si el usuario movió el divisor, se respeta su ancho.
        /// </summary>
        private void AjustarAnchoArticulos()
        {
            // Layout math needs a real client area. While minimized or at zero size the widths
            // would come out meaningless, so nothing is touched.
            if (WindowState == FormWindowState.Minimized || ClientSize.Width <= 0 ||
                ClientSize.Height <= 0)
                return;

            // Tamaño general de la pantalla → por cuánto se agrandan paneles, divisor,
            // la fila de botones de abajo y las tarjetas (no suma columnas).
            float esc = RepartoPantallaComanda.Escala(ClientSize.Width, ClientSize.Height,
                _tamanoTarjetas);
            // Tiles, mode row and group area are rebuilt only when the scale actually changes.
            // Plain resizes at the same scale skip straight to the width split.
            if (esc != _escala)
            {
                _escala = esc;
                RedimensionarTarjetas();
                ReacomodarModos();
                // This runs after RedimensionarTarjetas and ReacomodarModos because it reads the
                // new _escala for the mode band and the article minimum height.
                AjustarAreaAgrupadores();   // la banda y la escala de dibujo dependen de esto
            }

            // The scale step above still runs with a manual width. Only the automatic article
            // width is skipped.
            if (_anchoManual) return;   // el usuario jaló el divisor: respetar su elección

            int anchoArt = RepartoPantallaComanda.AnchoArticulos(ClientSize.Width,
                splitter1.Width, _escala);
            if (pnlIzq.Width == anchoArt) return;

            // The flag is up only while this method sets the width. The finally clears it even if
            // the assignment throws.
            _ajustandoAncho = true;
            try { pnlIzq.Width = anchoArt; }
            finally { _ajustandoAncho = false; }
        }

        /// <summary>Re-acomoda y reescala la fila de botones de modo + título
        /// al cambiar la escala.</summary>
        private void ReacomodarModos()
        {
            // Steps map to fonts: 3 → Cifra, 2 → Realce, 1 → CuerpoFuerte, anything else →
            // NotaFuerte.
            int paso     = RepartoPantallaComanda.PasoTipografico(_escala);
            var fuenteTit = paso == 3 ? Tipo.Cifra :
                            paso == 2 ? Tipo.Realce :
                            paso == 1 ? Tipo.CuerpoFuerte : Tipo.NotaFuerte;

            int anchoModo = RepartoPantallaComanda.AnchoModo(_escala);
            int altoModo  = RepartoPantallaComanda.AltoModo(_escala);
            int pasoModo  = RepartoPantallaComanda.PasoModo(_escala);
            int x         = RepartoPantallaComanda.InicioModo(_escala);

            lblCategoriaTitulo.Appearance.Font = fuenteTit;
            lblCategoriaTitulo.Appearance.Options.UseFont = true;
            // This centers the title on the mode buttons, which sit at y = 2. Example: row 40
            // high, label 20 high gives y = 12.
            lblCategoriaTitulo.Location = new Point(8, 2 + (altoModo - lblCategoriaTitulo.Height) / 2);

            foreach (var b in _btnsModo)
            {
                b.Font = fuenteTit;
                b.Size = new Size(anchoModo, altoModo);
                b.Location = new Point(x, 2);
                // Buttons go left to right from InicioModo, one PasoModo apart, independent of
                // anchoModo.
                x += pasoModo;
            }
        }

        /// <summary>Aplica el tamaño de tarjeta de la escala actual a los botones de
        /// artículo existentes y los repinta.</summary>
        private void RedimensionarTarjetas()
        {
            // Tile height depends on _reservarFotoCarga from the last article load.
            var nuevo = new Size(RepartoPantallaComanda.AnchoTarjeta(_escala),
                                 RepartoPantallaComanda.AltoTarjeta(_escala, _reservarFotoCarga));

            flowArticulos.SuspendLayout();
            foreach (Control c in flowArticulos.Controls)
            {
                // Only buttons get resized. The empty-list label keeps its AutoSize.
                if (c is not Button b) continue;   // skip la etiqueta "sin artículos"
                b.Size = nuevo;
                b.Invalidate();
            }
            flowArticulos.ResumeLayout();
        }

        /// <summary>Aplica el tamaño actual de los botones de agrupador y los repinta.</summary>
        private void RedimensionarAgrupadores()
        {
            var nuevo = new Size(_cuadricula.AnchoBoton, _cuadricula.AltoBoton);
            flowCategorias.SuspendLayout();
            foreach (Control c in flowCategorias.Controls)
            {
                if (c is not Button b) continue;
                b.Size = nuevo;
                b.Invalidate();
            }
            flowCategorias.ResumeLayout();
        }

        /// <summary>Alto de una fila de agrupador.</summary>
        private int AltoFilaAgrupador => _cuadricula.AltoFila;

        private void AjustarAreaAgrupadores()
        {
            int banda  = RepartoPantallaComanda.FranjaModo(_escala);
            int altoIzq = pnlIzq.ClientSize.Height;
            // With no height yet, _cuadricula and the panel sizes keep their previous values.
            if (altoIzq <= 0) return;

            // The arrow lane scales with the screen. Example: at 1.25 it is 60 px.
            int anchoFlechas = (int)Math.Round(48f * _escala);   // carril de las flechas

            // Padding del flow y barra de scroll cuentan contra el ancho de la tira.
            var pad = flowCategorias.Padding;
            // The strip width subtracts arrows, padding and a scrollbar. Example: 400 client
            // width, 48 arrows, 6 padding and 17 scrollbar leave 329.
            int anchoTira = pnlGrupos.ClientSize.Width - anchoFlechas - pad.Horizontal
                          - SystemInformation.VerticalScrollBarWidth;

            // banda + 8 reserves the mode row plus the same 8 px used for pnlCategoriasWrap. The
            // article minimum keeps the grid visible below.
            var m = CuadriculaGruposComanda.Calcular(_cuadriculaOp, _escala,
                                                     anchoTira, altoIzq,
                                                     banda + 8,
                                                     AltoMinimoArticulos());
            // Compare before _cuadricula is overwritten, otherwise the check would always be
            // false.
            bool recalc = (m.AnchoBoton != _cuadricula.AnchoBoton ||
                           m.AltoBoton != _cuadricula.AltoBoton ||
                           m.EscalaDibujo != _cuadricula.EscalaDibujo);
            _cuadricula = m;

            pnlGrupos.Height = m.AltoArea;

            pnlFlechasGrupos.Width = anchoFlechas;
            // The up arrow takes half the area height.
            btnGruposArriba.Height = m.AltoArea / 2;

            // Must match the banda + 8 reserve passed to Calcular, or the wrap and the computed
            // area disagree.
            pnlCategoriasWrap.Height = banda + m.AltoArea + 8;

            // Buttons are resized only when size or drawing scale changed. Height-only area
            // changes need no repaint of each button.
            if (recalc) RedimensionarAgrupadores();
        }

        /// <summary>
        /// Alto mínimo que deben tener tarjetas + controles acoplados arriba/abajo para
        /// que el grid siga viéndose. Los grupos reparten el resto.
        /// </summary>
        private int AltoMinimoArticulos()
        {
            int arriba = 0;
            foreach (Control c in pnlIzq.Controls)
            {
                // The groups wrap is the area being sized and flowArticulos is the grid itself, so
                // neither counts as docked overhead.
                if (ReferenceEquals(c, pnlCategoriasWrap) ||
                    ReferenceEquals(c, flowArticulos)) continue;
                if (c.Dock == DockStyle.Top || c.Dock == DockStyle.Bottom)
                    arriba += c.Height;
            }
            // reservarFoto: true sizes for the tallest tile, so the groups never squeeze the grid
            // even when the current load has no photos.
            return arriba + RepartoPantallaComanda.AltoTarjeta(_escala, conFoto: true) + 8
                   + flowArticulos.Padding.Vertical;
        }

        /// <summary>Resalta con azul el botón de modo activo y deja los demás apagados.</summary>
        private void MarcarModoActivo()
        {
            foreach (var b in _btnsModo)
            {
                // Every mode button must carry a ModoAgrupacion in Tag, or the cast throws.
                bool activo = (ModoAgrupacion)b.Tag == _modoAgrupacion;
                b.BackColor = activo ? Paleta.Azul : Paleta.Superficie;
                b.ForeColor = activo ? Color.White : Paleta.Texto;
                b.FlatAppearance.BorderColor = activo ? Paleta.Azul : Paleta.Separador;
            }
        }

        private void CargarMeseroComanda()
        {
            try
            {
                using var cn = new SqlConnection(ConexionRouter.CadenaActiva());
                cn.Open();
                using var cmd = new SqlCommand(@"
                    SELECT mc.IdMesero,
                           RTRIM(m.Nombre + ' ' + ISNULL(m.Apellidos,'')) AS NombreCompleto
                    FROM   dbo.MaestroComandas mc
                    INNER JOIN dbo.Meseros m ON m.IdMesero = mc.IdMesero
                    WHERE  mc.IdComanda = @id", cn);
                cmd.Parameters.AddWithValue("@id", _idComanda);
                using var r = cmd.ExecuteReader();
                // If the query returns no row, _idMesero and _nombreMesero keep their previous
                // values.
                if (r.Read())
                {
                    _idMesero     = Convert.ToInt32(r["IdMesero"]);
                    _nombreMesero = r["NombreCompleto"]?.ToString() ?? "";
                }
            }
            catch (Exception ex) { AppLogger.Debug("[FrmComanda] " + ex.Message); }

            // This runs even when the query failed, since errors above are only logged.
            PintarQuienAtiende();
        }

        private void CargarCategorias()
        {
            try
            {
                var (tabla, colId, familias, _) = Agrup();
                // Cached photos are set aside and the cache emptied so PrecargarFotos fills it
                // fresh for this group set; the old photos are disposed once their buttons are gone.
                var fotosViejas = _fotoCat.Values.ToList();
                _fotoCat.Clear();

                using var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
                cnn.Open();

                string filtroV = MenuTouchSql.FiltroVisibleTouch(cnn, tabla, "b", null);
                var cfgCat = MenuTouchCajaConfig.ParaAgrupador(tabla, "b", "b.ColorBoton");

                using var cmd = new SqlCommand(MenuTouchSql.Categorias(tabla, colId, filtroV, cfgCat), cnn);
                cfgCat.AgregarParametros(cmd);

                using var da = new SqlDataAdapter(cmd);
                var dt = new DataTable();
                da.Fill(dt);

                PrecargarFotos(cnn, tabla, colId, "Imagen",
                    dt.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["Id"])), _fotoCat);

                flowCategorias.SuspendLayout();
                // Old buttons are disposed here, and their context menus go with them through the
                // Disposed handler.
                ControlesUi.VaciarYLiberar(flowCategorias, this);
                foreach (var img in fotosViejas) img?.Dispose();

                // Botones fijos al inicio: Frecuentes y Todas.
                flowCategorias.Controls.Add(CrearBotonCategoria(-2, "⭐  Frecuentes", Paleta.Naranja, null));
                flowCategorias.Controls.Add(CrearBotonCategoria(-1, "🍽  Todas", Paleta.Gris, null));

                int idx = 0;
                foreach (DataRow row in dt.Rows)
                {
                    int id = Convert.ToInt32(row["Id"]);
                    string nombre = row["Nombre"]?.ToString() ?? "";
                    // Color guardado del botón; si está vacío, toca la paleta.
                    Color accent = LeerColor(row["ColorBoton"]) ?? _paletaCategoria[idx % _paletaCategoria.Length];
                    flowCategorias.Controls.Add(CrearBotonCategoria(id, nombre, accent, _fotoCat.GetValueOrDefault(id)));
                    idx++;
                }

                flowCategorias.ResumeLayout();

                // Selecciona el botón de la categoría actual; si no hay, Frecuentes.
                var primerBtn = flowCategorias.Controls.OfType<Button>()
                    .FirstOrDefault(b => b.Tag is int i && i == _idCategoriaActual && i != 0);

                // ForzarCobro entra sin grupo para que se vean todos.
                if (primerBtn == null && !ForzarCobro)
                    primerBtn = flowCategorias.Controls.OfType<Button>()
                        .FirstOrDefault(b => b.Tag is int i && i == -2);   // Frecuentes

                // Without a match (or under ForzarCobro) no articles load until the user picks a
                // group.
                if (primerBtn == null)
                {
                    // Sin grupo elegido: pedir que se elija uno.
                    _idCategoriaActual = 0;
                    MostrarAvisoElegirGrupo();
                }
                else
                {
                    _idCategoriaActual = (int)primerBtn.Tag;
                    flowCategorias.ScrollControlIntoView(primerBtn);   // llevarlo a la vista
                    MarcarCategoriaActiva(primerBtn);
                    // Articles load only after a group button is selected and highlighted.
                    CargarArticulos();
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al cargar categorías: " + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>Crea el botón de un agrupador; los agrupadores reales llevan menú
        /// para personalizar color y foto.</summary>
        private Button CrearBotonCategoria(int idCategoria, string nombre, Color color, Image foto,
                                           string tabla = null, string colId = null)
        {
            var btn = CrearTileAgrupador(idCategoria, nombre, color, foto);
            btn.Click += (s, e) => TocarAgrupador(btn);
            // Personalizable como los botones de agrupador (color + foto).
            if (idCategoria > 0)
            {
                var (tb, ci, _, _) = Agrup();
                string t = tabla ?? tb, c = colId ?? ci;
                AsignarMenu(btn, () => CambiarColor(btn, t, c, idCategoria),
                                 () => CambiarFotoCategoria(t, c, idCategoria, btn),
                                 () => QuitarFotoCategoria(t, c, idCategoria, btn));
            }
            return btn;
        }

        /// <summary>
        /// Botón de agrupador en dibujo propio: acento, nombre y foto (si hay); se
        /// resalta cuando es la categoría actual.
        /// </summary>
        private Button CrearTileAgrupador(int tag, string nombre, Color color, Image foto)
        {
            var btn = new Button
            {
                Text = nombre,
                Tag = tag,
                Size = new Size(_cuadricula.AnchoBoton, _cuadricula.AltoBoton),
                FlatStyle = FlatStyle.Flat,
                BackColor = Paleta.Superficie,
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                Margin = new Padding(3),
                TextAlign = ContentAlignment.MiddleCenter,
            };
            var acentoCat = AcentoDeTile(color);
            // The highlight and drawing scale are read at paint time from _idCategoriaActual and
            // _cuadricula. Invalidate is enough to update them, but the photo and accent stay
            // fixed from creation.
            btn.Paint += (_, e) => PintarTileCategoria(e.Graphics, btn.ClientRectangle,
                btn.Text, acentoCat, foto,
                btn.Tag is int t && t == _idCategoriaActual, _cuadricula.EscalaDibujo);
            btn.FlatAppearance.BorderSize = 0;
            return btn;
        }

        /// <summary>Repinta los botones de agrupador para resaltar la categoría activa.</summary>
        private void MarcarCategoriaActiva(Button btnActivo)
        {
            foreach (Control c in flowCategorias.Controls)
                if (c is Button b) b.Invalidate();
        }

        /// <summary>Mensaje cuando aún no se eligió ningún grupo.</summary>
        private void MostrarAvisoElegirGrupo()
        {
            flowArticulos.SuspendLayout();
            ControlesUi.VaciarYLiberar(flowArticulos, this);
            flowArticulos.Controls.Add(new Label
            {
                Text      = "Elija un grupo de arriba, escanee el código o escriba para buscar.",
                ForeColor = Color.Gray,
                Font      = Tipo.Cuerpo,
                AutoSize  = true,
                Margin    = new Padding(10)
            });
            flowArticulos.ResumeLayout();
        }

        private void CargarArticulos()
        {
            try
            {
                using var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
                cnn.Open();

                // Con el botón "Platillos" prendido se muestran solo artículos marcados
                // como platillo.
                string filtroPlatillo = _filtrarPlatillos ? "AND ISNULL(a.EsPlatillo,0) = 1" : "";
                // Filtro del catálogo de la tienda.
                string filtroTienda = CatalogoTiendaConfig.ClausulaSql("a");
                // Filtro por familia abierta o categoría actual.
                var fp = CartaFamilias.FiltroArticulos(Agrup().Item3,
                                                       _idFamiliaAbierta, _idCategoriaActual);

                var cfgArt = MenuTouchCajaConfig.ParaArticulos("a", "a.ColorBoton");
                // Expresión de precio con la lista de precios de la comanda.
                string exprPrecio = PrecioCartaComanda.ExpresionBotones(
                    cnn, "a", _idListaPrecioComanda, Program.IdCaja, Program.IdTienda);

                using var cmd = new SqlCommand(
                    fp.Frecuentes
                        ? MenuTouchSql.ArticulosFrecuentes(exprPrecio, "",
                            filtroPlatillo + filtroTienda,
                            MenuTouchSql.DesdeFrecuentesSql(),
                            cfgArt, cfgArt.Color)
                        : MenuTouchSql.Articulos(fp.Acotado, fp.Columna ?? "",
                            filtroPlatillo, filtroTienda,
                            cfgArt, exprPrecio), cnn);
                // The @idCat parameter is added only for a scoped query. Frecuentes and unscoped
                // queries don't reference it.
                if (fp.Acotado) cmd.Parameters.Add("@idCat", SqlDbType.Int).Value = fp.Id;
                cfgArt.AgregarParametros(cmd);

                using var da = new SqlDataAdapter(cmd);
                var dt = new DataTable();
                da.Fill(dt);

                // Tabla de fotos de botón (la crea si falta).
                if (!_tablaImgAsegurada)
                {
                    // The schema check runs once per form instance. Later reloads skip it.
                    ArticulosSchemaHelper.AsegurarTablaImagenes();
                    _tablaImgAsegurada = true;
                }

                // Only the main photo (Principal = 1) is loaded, preferring the thumbnail over the
                // full image.
                PrecargarFotos(cnn, "ArticulosImagenes", "IdArticulo", "ISNULL(Miniatura, Imagen)",
                    dt.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["IdArticulo"])),
                    _fotoArt, "Principal = 1");

                // Marcas fiscales en un round-trip aparte (si falla, se sigue adelante).
                bool hayFoto;
                try
                {
                    // Failure here is only logged. The tiles still load without fiscal marks.
                    PrecargarFiscal(cnn, dt.Rows.Cast<DataRow>()
                        .Select(r => Convert.ToInt32(r["IdArticulo"])));
                }
                catch (Exception ex) { AppLogger.Debug("[FrmComanda] fiscal botones: " + ex.Message); }

                // This is computed after the photo precache. Tile height reserves a photo slot for
                // all tiles, or none, so the grid stays uniform.
                hayFoto = dt.Rows.Cast<DataRow>()
                    .Any(r => _fotoArt.GetValueOrDefault(Convert.ToInt32(r["IdArticulo"])) != null);
                // Se reserva el hueco de foto solo si algún artículo tiene foto.
                _reservarFotoCarga = hayFoto;

                flowArticulos.SuspendLayout();
                ControlesUi.VaciarYLiberar(flowArticulos, this);

                // The empty message is added first, and the loop below adds nothing when there are
                // no rows.
                if (dt.Rows.Count == 0)
                {
                    var lbl = new Label
                    {
                        Text = fp.Frecuentes
                            ? "Sin ventas en los últimos 90 días. " +
                              "Elija un grupo de arriba o escriba para buscar."
                            : "Sin artículos en este grupo",
                        ForeColor = Color.Gray,
                        Font = Tipo.Cuerpo,
                        AutoSize = true,
                        Margin   = new Padding(10)
                    };
                    flowArticulos.Controls.Add(lbl);
                }

                foreach (DataRow row in dt.Rows)
                {
                    int id = Convert.ToInt32(row["IdArticulo"]);
                    string nombre = row["Nombre"]?.ToString() ?? "";
                    string clave = row["Clave"]?.ToString() ?? "";
                    // A null price counts as 0, which the tile then shows with no price text.
                    decimal precio = row["PrecioVenta"] == DBNull.Value ? 0m : Convert.ToDecimal(row["PrecioVenta"]);
                    // The surcharge depends on the service type of the order. The net price is
                    // derived from the surcharged price, not the base.
                    decimal precioMostrar = RecargoDomicilio.Aplicar(precio, _recargoDomicilioPct, _tipoServicioComanda);
                    decimal precioNeto = PrecioNetoArticulo(id, precioMostrar);
                    Color? colorBoton = LeerColor(row["ColorBoton"]);

                    // The base price goes into the button Tag, while the tile displays the
                    // surcharged net price.
                    var btn = CrearBotonArticulo(id, nombre, clave, precio, precioNeto, colorBoton, _fotoArt.GetValueOrDefault(id), reservarFoto: hayFoto);
                    flowArticulos.Controls.Add(btn);
                }

                flowArticulos.ResumeLayout();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al cargar artículos: " + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private Button CrearBotonArticulo(int idArticulo, string nombre, string clave, decimal precio, decimal precioMostrar,
                                          Color? colorBoton = null, Image foto = null, bool reservarFoto = false)
        {
            // Acento de la tira: el ColorBoton del artículo en BD o, sin color, la paleta.
            Color accent = colorBoton ?? _paletaCategoria[Math.Abs(idArticulo) % _paletaCategoria.Length];
            // Tag holds id, name and base price, in that order, as an object array.
            var btn = new Button
            {
                Tag = new object[] { idArticulo, nombre, precio },
                Size = new Size(RepartoPantallaComanda.AnchoTarjeta(_escala),
                                RepartoPantallaComanda.AltoTarjeta(_escala, reservarFoto)),
                // El color de la barra se dibuja encima, en el Paint de abajo.
                FlatStyle = FlatStyle.Flat,
                BackColor = Paleta.Fondo,
                ForeColor = Paleta.Texto,
                Cursor = Cursors.Hand,
                Margin = new Padding(4),
                TextAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(4)
            };
            btn.FlatAppearance.BorderSize = 0;

            // The saved color and the palette color both pass through AcentoDeTile before
            // painting.
            accent = AcentoDeTile(accent);

            // Botón de dibujo propio: foto, nombre y precio; se resalta al pasar el ratón.
            bool resaltado = false;
            // Example: 12.5 shows as "$12.50". A zero or negative price shows nothing. N2 follows
            // the current culture's separators.
            string txtPrecio = precioMostrar > 0 ? $"${precioMostrar:N2}" : "";
            btn.Paint += (s, e) => PintarTileArticulo(e.Graphics, btn.ClientRectangle,
                nombre, txtPrecio, accent, foto, resaltado, _escala);
            // Each button has its own resaltado captured by these handlers, so hover on one tile
            // doesn't affect others.
            btn.MouseEnter += (s, e) => { resaltado = true; btn.Invalidate(); };
            btn.MouseLeave += (s, e) => { resaltado = false; btn.Invalidate(); };
            btn.Click += BtnArticulo_Click;
            AsignarMenu(btn, () => CambiarColor(btn, "Articulos", "IdArticulo", idArticulo),
                             () => CambiarFotoArticulo(idArticulo),
                             () => QuitarFotoArticulo(idArticulo));
            return btn;
        }

        /// <summary>Lee el color guardado en BD (entero ARGB); null si no hay.</summary>
        private static Color? LeerColor(object val) =>
            val != null && val != DBNull.Value ? Color.FromArgb(Convert.ToInt32(val)) : (Color?)null;

        /// <summary>Escala la imagen al rectángulo destino conservando proporción.</summary>
        private static RectangleF RectFit(Image img, RectangleF dest)
        {
            // A zero-sized image would divide by zero below, so it just fills the destination.
            if (img.Width <= 0 || img.Height <= 0) return dest;
            // The smaller ratio keeps the whole image inside. Example: 200x100 into 100x100 gives
            // factor 0.5, a 100x50 image centered 25 px down.
            float factor = Math.Min(dest.Width / img.Width, dest.Height / img.Height);
            float ancho = img.Width * factor;
            float alto = img.Height * factor;
            return new RectangleF(dest.X + (dest.Width - ancho) / 2f,
                                  dest.Y + (dest.Height - alto) / 2f, ancho, alto);
        }

        // ── Caché de fotos ──
        private void PrecargarFotos(SqlConnection cnn, string tabla, string colId, string colImg,
            IEnumerable<int> ids, Dictionary<int, Image> cache, string extraWhere = "") =>
            MenuTouchFotos.Precargar(cnn, tabla, colId, colImg, ids, cache, extraWhere);

        /// <summary>Clic derecho sobre un botón → menú para personalizar color y foto.</summary>
        private void AsignarMenu(Button btn, Action cambiarColor, Action cambiarFoto, Action quitarFoto)
        {
            // Each button gets its own menu, disposed together with the button below.
            var menu = new ContextMenuStrip();
            menu.Items.Add("🎨  Cambiar color…", null, (_, __) => Proteger(cambiarColor));
            menu.Items.Add("🖼  Cambiar foto…", null, (_, __) => Proteger(cambiarFoto));
            menu.Items.Add("✖  Quitar foto", null, (_, __) => Proteger(quitarFoto));
            btn.ContextMenuStrip = menu;
            // El botón se recrea en cada recarga: liberar su menú con él.
            btn.Disposed += (_, __) => menu.Dispose();
        }

        /// <summary>Personalizar el botón requiere el permiso de edición de artículos.</summary>
        private void Proteger(Action accion)
        {
            // The permission is checked on every menu action. If denied, the action doesn't run.
            if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_ART_EDITAR", "Personalizar botón")) return;
            // Errors from the action are shown to the user and not rethrown.
            try { accion(); }
            catch (Exception ex) { XtraMessageBox.Show(ex.Message, "Personalizar", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }
}
