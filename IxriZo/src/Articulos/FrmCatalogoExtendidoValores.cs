using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Articulos;
using IxriZo.Edicion;
using IxriZo.Helpers;
using IxriZo.Reportes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Articulos
{
	/// <summary>
	/// Captura de los valores de un catálogo extendido. El catálogo es uno de los que
	/// el usuario creó; aquí da de alta, cambia, desactiva o borra sus valores.
	///
	/// <para>El recorrido va sobre los valores que enseña la tabla —los inactivos se ven o no
	/// según «Ver inactivos»—. El dato se escribe con <c>CatalogosExtendidosRepo.GuardarValor</c>.</para>
	///
	/// <para>La descripción es lo que se elige en la ficha del artículo y lo que se lee en las
	/// listas y en los reportes. «Guardar y crear otro» deja dicho qué quedó guardado. Un valor
	/// en uso en algún artículo o con hijos no se borra: se ofrece desactivarlo.</para>
	///
	/// <para>Los valores de un catálogo con padre son hijos de un valor del catálogo padre:
	/// «Hombre» no tiene los mismos «Nivel 4 de Pantalón» que «Mujer». La ficha solo ofrece los
	/// del valor elegido arriba. Así, en el valor se elige de cuál es; en la lista se ve.</para>
	/// </summary>
	public sealed class FrmCatalogoExtendidoValores : DevExpress.XtraEditors.XtraForm
	{
		CatalogoCrudBar _barra;
		HuellaPantalla _huella;
		DataTable _tabla;

		int _idCatalogo;
		int? _idValorPadreFijo;
		bool _entregar;

		IReadOnlyList<ValorExt> _valores = Array.Empty<ValorExt>();

		/// <summary>
		/// Valores del catálogo padre, todos: la lista de «Hijo de» se arma con los activos y
		/// con el inactivo del que ya cuelga el valor en pantalla.
		/// </summary>
		IReadOnlyList<ValorExt> _valoresPadre = Array.Empty<ValorExt>();

		CatalogoExt _catalogo;
		CatalogoExt _catalogoPadre;
		int? _idActual;
		int? _padreParaNuevo;
		string _descripcionGuardado;
		bool _moviendoFoco;

		System.ComponentModel.IContainer components;
		LabelControl lblIntro;
		GridControl _grid;
		GridView _view;
		CheckEdit chkVerInactivos;
		TableLayoutPanel tblCaptura;
		LabelControl lblClave;
		TextEdit txtClave;
		LabelControl lblDescripcion;
		TextEdit txtDescripcion;
		LabelControl lblHijoDe;
		SearchLookUpEdit slueHijoDe;
		GridView slueHijoDeVista;
		LabelControl lblOpciones;
		FlowLayoutPanel flpOpciones;
		CheckEdit chkActivo;
		LabelControl lblOrden;
		SpinEdit spnOrden;
		LabelControl lblNota;

		/// <summary>
		/// Con un valor de padre fijo solo se ven y se dan de alta los valores que cuelgan de él.
		/// <paramref name="entregar"/> hace que el valor guardado se entregue a quien abrió la ventana.
		/// </summary>
		public void Preparar(int idCatalogo, int? idValorPadreFijo = null, bool entregar = false)
		{
			_idCatalogo = idCatalogo;
			_idValorPadreFijo = idValorPadreFijo;
			_entregar = entregar;
		}

		/// <summary>
		/// El valor que se guardó con esta ventana, para que el dueño lo elija en seguida. Con
		/// «Guardar y crear otro» la ventana sigue abierta: manda el último guardado.
		/// </summary>
		public int? IdValorEntregado { get; private set; }

		const string TextoSinLectura = "No se pudieron leer los valores del catálogo. No se pudo consultar la base de datos. Revise la red de la tienda o que el servidor esté encendido, y vuelva a intentarlo.";
		const int AnchoMaximoEtiquetaHijoDe = 200;
		public FrmCatalogoExtendidoValores()
		{
			InitializeComponent();
			ConfigurarUi();
		}

		internal int IdCatalogo { get { return _idCatalogo; } }

		internal CatalogoCrudBar Barra { get { return _barra; } }

		internal int? IdEnPantalla { get { return _idActual; } }

		/// <summary>
		/// This reads _huella directly, so it assumes ConfigurarUi has already created it.
		/// </summary>
		internal bool HayCambios { get { return _huella.HayCambios(); } }

		void ConfigurarUi()
		{
			_barra = CatalogoCrudBar.Montar(this, new CatalogoCrudOpciones
			{
				Tabla = "CatalogosExtendidosValores",
				Navegan = new Control[]
				{
					chkVerInactivos
				},
				IdActual = () => _idActual,
				Guardar = GuardarFicha,
				Ir = IrA,
				Anterior = id => Vecino(id, -1),
				Siguiente = id => Vecino(id, +1),
				Total = () => Claves().Count,
				Eliminar = Eliminar,
				// El borrado se comprueba en PuedeEliminar, que consulta la base y ofrece
				// desactivar lo que no se puede borrar.
				PuedeEliminar = PuedeEliminar,
				HayCambios = () => _huella?.HayCambios() ?? false,
				DescripcionGuardado = () => _descripcionGuardado,
				EntregaAlGuardar = () => _entregar
			});
			// The bar, the grid and the inactives check are left out of the baseline, so
			// navigating or filtering does not mark the capture as changed.
			_huella = new HuellaPantalla(this,
				c => _barra.Contiene(c) || c == _grid || c == chkVerInactivos);

			GridViewHelper.ReforzarSeleccion(_view, ElegirRenglonDeLaTabla);

			// El padre se busca por su clave y por su descripción.
			DesplegableColumnasBusqueda.Configurar(slueHijoDe.Properties, "Buscar por clave o descripción",
				new DesplegableColumnasBusqueda.Columna("Clave", "Clave", 120),
				new DesplegableColumnasBusqueda.Columna("Descripcion", "Descripción", 280));
			slueHijoDe.Properties.ValueMember = "Id";
			slueHijoDe.Properties.DisplayMember = "Texto";

			lblIntro.Appearance.ForeColor = Ventas.TemaTouch.TextoTenue;
			// «Hijo de (Hombre):» lleva «(» y «)» y textos del usuario: sin mnemónicos.
			lblHijoDe.UseMnemonic = false;
			lblIntro.UseMnemonic = false;
			lblNota.UseMnemonic = false;
			lblNota.Appearance.ForeColor = Ventas.TemaTouch.TextoTenue;

			TablaAcomodo.AjustarRenglonesAlEditor(this);
			UiReflujo.ScrollCuandoNoCabe(this, 120);

			Shown += (_, __) =>
			{
				// The baseline is taken again on Shown, after layout and the first load have set
				// the editors.
				_huella.Tomar();
				_barra.Refrescar();
			};
		}

		void FrmCatalogoExtendidoValores_Load(object sender, EventArgs e)
		{
			try
			{
				// ¿Tiene la base las tablas? Sin ellas no hay nada que capturar y la lectura
				// fallaría con un mensaje confuso: se avisa y se sale.
				var esquema = CatalogosExtendidosRepo.SondearEsquema();
				if (!esquema.Disponible)
				{
					SondaEsquema.Avisar(this, esquema, "FrmCatalogoExtendidoValores.Esquema",
						"Esta base todavía no tiene los catálogos extendidos (V741). Se crean en Administración → Verificar/Reparar tablas.",
						Text, MessageBoxIcon.Information);
					// The close is posted rather than called, so the form closes after Load has
					// returned and not from inside it.
					BeginInvoke(new Action(Close));
					return;
				}

				// Apagados, no hay nada que capturar.
				if (!CatalogosExtendidosConfig.Activo)
				{
					Avisar("Los catálogos extendidos están apagados en esta caja. Se encienden en Configuración del Sistema → Artículos e inventario → Catálogos, con la casilla «Catálogos extendidos en artículos».",
						MessageBoxIcon.Information);
					BeginInvoke(new Action(Close));
					return;
				}

				// Sin lectura completa no hay nada que enseñar: se avisa y se sale.
				if (!Leer())
				{
					Avisar(TextoSinLectura, MessageBoxIcon.Warning);
					BeginInvoke(new Action(Close));
					return;
				}

				// The read can succeed and still not find this catalog, when it was deleted after
				// the window was opened.
				if (_catalogo == null)
				{
					Avisar("El catálogo ya no existe: otro usuario pudo borrarlo. Vuelva a consultar.",
						MessageBoxIcon.Warning);
					BeginInvoke(new Action(Close));
					return;
				}

				Text = "Valores de: " + _catalogo.Descripcion;

				// «Hijo de» solo se ve si el catálogo tiene padre.
				bool hayPadre = _catalogoPadre != null;
				lblHijoDe.Visible = hayPadre;
				slueHijoDe.Visible = hayPadre;
				lblHijoDe.Text = hayPadre ? $"Hijo de ({_catalogoPadre.Descripcion}):" : string.Empty;
				AjustarEtiquetaHijoDe();
				lblIntro.Text = hayPadre
					? $"Los valores de «{_catalogo.Descripcion}» que se pueden elegir en la ficha del artículo. Cada uno es hijo de un valor de «{_catalogoPadre.Descripcion}»: en la ficha solo se ofrecen los del valor elegido ahí."
					: $"Los valores de «{_catalogo.Descripcion}» que se pueden elegir en la ficha del artículo.";

				RellenarTabla();
				// When the window was opened to hand back a value, it starts on a new blank value
				// rather than on the first row.
				IrA(_entregar ? (int?)null : PrimeraClave());
				_barra.Refrescar();
			}
			catch (Exception ex)
			{
				Avisar("No se pudieron leer los valores del catálogo: " + ex.Message, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// «Hijo de (catálogo):» crece con el nombre del catálogo: pasado de 200 px se parte en
		/// renglones. Un renglón que cabe queda igual.
		/// </summary>
		void AjustarEtiquetaHijoDe()
		{
			lblHijoDe.AutoSizeMode = LabelAutoSizeMode.Default;
			// The size is measured with auto-size back on Default, so a short caption goes back to
			// a single line after a long one was wrapped.
			if (lblHijoDe.GetPreferredSize(Size.Empty).Width <= AnchoMaximoEtiquetaHijoDe)
				return;

			lblHijoDe.AutoSizeMode = LabelAutoSizeMode.Vertical;
			lblHijoDe.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
			lblHijoDe.Width = AnchoMaximoEtiquetaHijoDe;
		}

		/// <summary>
		/// Lee de la base los catálogos y sus valores, y separa los del catálogo y los de su padre.
		///
		/// <c>false</c> cuando no se obtuvieron datos completos.
		/// </summary>
		bool Leer()
		{
			bool hayError;
			var (catalogos, valores) = CatalogosExtendidosRepo.LeerAhora(out hayError);
			if (hayError)
				return false;

			_catalogo = catalogos.FirstOrDefault(c => c.Id == _idCatalogo);
			int? idPadre = _catalogo?.IdPadre;
			// With no parent, idPadre is null and no catalog matches, so _catalogoPadre stays
			// null.
			_catalogoPadre = catalogos.FirstOrDefault(c => c.Id == idPadre);
			_valores = valores.Where(v => v.IdCatalogo == _idCatalogo).ToList();
			_valoresPadre = _catalogoPadre == null
				? Array.Empty<ValorExt>()
				: valores.Where(v => v.IdCatalogo == _catalogoPadre.Id).ToList();
			return true;
		}

		void Cargar(int? seleccionar)
		{
			if (!Leer())
			{
				Avisar("No se pudieron leer los valores del catálogo. No se pudo consultar la base de datos. Revise la red de la tienda o que el servidor esté encendido, y vuelva a intentarlo. Lo que se ve en esta ventana puede no estar al día: ciérrela y vuelva a abrirla.",
					MessageBoxIcon.Warning);
				return;
			}
			RellenarTabla();
			IrA(seleccionar);
			_barra.Refrescar();
		}

		void RellenarTabla()
		{
			var t = new DataTable();
			t.Columns.Add("Id", typeof(int));
			t.Columns.Add("Clave", typeof(string));
			t.Columns.Add("Descripcion", typeof(string));
			t.Columns.Add("HijoDe", typeof(string));
			t.Columns.Add("ActivoTexto", typeof(string));
			t.Columns.Add("Activo", typeof(bool));

			foreach (var v in _valores)
			{
				// Both filters must match the ones in Claves and Vecino, because the walk only
				// visits the rows built here.
				if (!chkVerInactivos.Checked && !v.Activo)
					continue;
				// Con padre fijo solo salen los valores que cuelgan de él.
				if (_idValorPadreFijo.HasValue && v.IdValorPadre != _idValorPadreFijo.Value)
					continue;

				int? idPadre = v.IdValorPadre;
				var padre = idPadre == null ? null : _valoresPadre.FirstOrDefault(p => p.Id == idPadre.Value);
				t.Rows.Add(v.Id, v.Clave, v.Descripcion,
					padre == null ? string.Empty : padre.Clave + " · " + padre.Descripcion,
					v.Activo ? "Sí" : "No", v.Activo);
			}

			_tabla = t;
			// El enlace del grid enfoca el primer renglón por su cuenta: no cuenta como elegido.
			_moviendoFoco = true;
			try
			{
				_grid.DataSource = t;

				foreach (GridColumn col in _view.Columns)
					col.VisibleIndex = -1;

				// Solo las columnas que se enseñan, en su orden.
				int orden = 0;
				Columna("Clave", "Clave", orden++, 140);
				Columna("Descripcion", "Descripción", orden++, 260);
				// The "Hijo de" column exists only when the catalog has a parent; its width
				// matches the label limit.
				if (_catalogoPadre != null)
					Columna("HijoDe", $"Hijo de ({_catalogoPadre.Descripcion})", orden++, AnchoMaximoEtiquetaHijoDe);
				Columna("ActivoTexto", "Activo", orden, 60);
			}
			finally
			{
				_moviendoFoco = false;
			}
		}

		void Columna(string campo, string titulo, int orden, int ancho)
		{
			var col = _view.Columns[campo];
			if (col == null) return;
			col.Caption = titulo;
			col.VisibleIndex = orden;
			// The minimum width is the lesser of 50 and the width: 140 gives 50, while a width of
			// 40 keeps its own 40.
			col.MinWidth = Math.Min(ancho, 50);
			col.Width = ancho;
		}

		/// <summary>
		/// Los valores inactivos se ven atenuados.
		/// </summary>
		void _view_RowCellStyle(object sender, RowCellStyleEventArgs e)
		{
			if (_view.GetRowCellValue(e.RowHandle, "Activo") is bool activo && !activo)
				e.Appearance.ForeColor = Ventas.TemaTouch.TextoTenue;
		}

		/// <summary>
		/// Mover el cursor de la tabla es ir al otro valor: el recorrido y la captura se mueven
		/// juntos.
		/// </summary>
		void _view_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
			=> ElegirRenglonDeLaTabla();

		/// <summary>
		/// Lo que pasa al marcar un renglón de la tabla, venga de donde venga. Si la barra no deja
		/// ir al valor, el cursor vuelve al que está en pantalla. <c>_moviendoFoco</c> distingue
		/// los movimientos hechos por el código.
		/// </summary>
		void ElegirRenglonDeLaTabla()
		{
			if (_moviendoFoco || _tabla == null)
				return;

			int handle = _view.FocusedRowHandle;
			if (handle < 0) return;

			var fila = _view.GetDataRow(handle);
			if (fila == null) return;

			int clave = Convert.ToInt32(fila["Id"], CultureInfo.InvariantCulture);
			// Refocusing the same value does nothing, so refreshing the grid does not reload the
			// capture.
			if (clave == _idActual) return;

			// When the bar refuses the move, the cursor goes back to the value on screen, so the
			// grid and the capture never point at different values.
			if (!_barra.IrA(clave))
				EnfocarRenglon(_idActual);
		}

		/// <summary>
		/// Cambia qué renglones enseña la tabla; se vuelve a enfocar el valor en pantalla, o
		/// ninguno si ya no se ve.
		/// </summary>
		void chkVerInactivos_CheckedChanged(object sender, EventArgs e)
		{
			RellenarTabla();
			// The value on screen may have just been hidden; EnfocarRenglon then leaves no row
			// focused, while the capture stays as it is.
			EnfocarRenglon(_idActual);
			_barra.Refrescar();
		}

		List<int> Claves()
		{
			var claves = new List<int>();
			if (_tabla == null)
				return claves;

			foreach (DataRow fila in _tabla.Rows)
				claves.Add(Convert.ToInt32(fila["Id"], CultureInfo.InvariantCulture));
			return claves;
		}

		int? PrimeraClave()
		{
			var claves = Claves();
			return claves.Count > 0 ? claves[0] : (int?)null;
		}

		/// <summary>
		/// Vecino en el recorrido: avanzar desde un valor que ya no aparece en la tabla entra por
		/// el extremo que toca según la dirección.
		/// </summary>
		int? Vecino(int? id, int direccion)
		{
			var claves = Claves();
			if (claves.Count == 0)
				return null;

			// Example with keys [3, 7, 9]: id 5, which is not in the table, gives 3 for +1 and 9
			// for -1. Id 9 with +1 gives null, so walking never wraps past either end.
			int pos = id == null ? -1 : claves.IndexOf(id.Value);
			if (pos < 0)
				return direccion > 0 ? claves[0] : claves[claves.Count - 1];

			int entrar = pos + direccion;
			return entrar < 0 || entrar >= claves.Count ? (int?)null : claves[entrar];
		}

		void EnfocarRenglon(int? clave)
		{
			if (_tabla == null) return;

			_moviendoFoco = true;
			try
			{
				// int.MinValue stands for no row when the key is null or is not in the table, for
				// example after hiding inactives. The selection is then cleared as well, so no
				// stale row stays highlighted.
				int handle = int.MinValue;
				if (clave != null)
				{
					var claveVal = clave.Value;
					for (int i = 0; i < _tabla.Rows.Count; i++)
						if (Convert.ToInt32(_tabla.Rows[i]["Id"], CultureInfo.InvariantCulture) == claveVal)
						{
							handle = _view.GetRowHandle(i);
							break;
						}
				}
				_view.FocusedRowHandle = handle;
				if (handle == int.MinValue)
					_view.ClearSelection();
			}
			finally
			{
				_moviendoFoco = false;
			}
		}

		void IrA(int? clave)
		{
			// Only a key that the table currently shows is loaded. A key filtered out by "Ver
			// inactivos" or by the fixed parent opens a blank new value instead.
			ValorExt actual = clave == null || !Claves().Contains(clave.Value)
				? null
				: _valores.FirstOrDefault(x => x.Id == clave.Value);

			_idActual = actual?.Id;

			CargarOpcionesDePadre(actual);

			txtClave.Text = actual?.Clave ?? string.Empty;
			txtDescripcion.Text = actual?.Descripcion ?? string.Empty;
			// «Hijo de»: el del valor; en uno nuevo, el padre fijo o el del último guardado.
			slueHijoDe.EditValue = _catalogoPadre == null
				? null
				: (object)(actual != null ? actual.IdValorPadre : _idValorPadreFijo ?? _padreParaNuevo);
			// Con padre fijo no se cambia.
			slueHijoDe.Enabled = _catalogoPadre != null && !_idValorPadreFijo.HasValue;
			chkActivo.Checked = actual?.Activo ?? true;
			spnOrden.Value = actual?.Orden ?? 0;

			lblNota.Text = Nota(actual);

			EnfocarRenglon(_idActual);
			// The baseline is taken after every field has been filled, so the loaded values
			// themselves never count as changes.
			_huella.Tomar();

			// Un valor nuevo arranca en la clave.
			if (actual == null)
				ActiveControl = txtClave;
		}

		/// <summary>
		/// «Hijo de» ofrece solo los valores del catálogo padre activos, o el inactivo del que ya
		/// cuelga el valor o el padre fijo: un valor nuevo no puede nacer de un valor dado de baja,
		/// pero un valor viejo sigue viéndose con su dueño.
		/// </summary>
		void CargarOpcionesDePadre(ValorExt v)
		{
			var t = new DataTable();
			t.Columns.Add("Id", typeof(int));
			t.Columns.Add("Clave", typeof(string));
			t.Columns.Add("Descripcion", typeof(string));
			t.Columns.Add("Texto", typeof(string));
			t.Columns.Add("TextoBuscable", typeof(string));

			foreach (var p in _valoresPadre)
			{
				// An inactive parent is kept in the list only when it is the current parent or the
				// fixed one. Without this, the lookup could not show the stored parent, and saving
				// would lose it.
				if (!p.Activo && p.Id != v?.IdValorPadre && p.Id != _idValorPadreFijo)
					continue;

				t.Rows.Add(p.Id, p.Clave, p.Descripcion, p.Clave + " · " + p.Descripcion,
					DesplegableColumnasBusqueda.TextoBuscable(p.Clave, p.Descripcion));
			}

			slueHijoDe.Properties.DataSource = t;
		}

		string Nota(ValorExt v)
		{
			if (_catalogo == null)
				return string.Empty;

			// Sin un valor del padre activo no hay de dónde colgar: se dice antes de pedir el dato.
			if (_catalogoPadre != null && !_valoresPadre.Any(p => p.Activo))
				return $"Primero capture los valores de «{_catalogoPadre.Descripcion}»: cada valor de «{_catalogo.Descripcion}» es hijo de uno de ellos.";

			if (_valores.Count == 0)
				return "Todavía no hay valores en «" + _catalogo.Descripcion +
					"». Los que dé de alta aquí se podrán elegir en la ficha del artículo.";

			return v == null
				? (_catalogoPadre == null
					? "Valor nuevo: su clave y su descripción."
					: "Valor nuevo: su clave, su descripción y de qué valor de «" + _catalogoPadre.Descripcion + "» es hijo.")
				: "La descripción es lo que se elige en la ficha del artículo y lo que se lee en la lista y en los reportes; cambiarla no mueve lo ya asignado.";
		}

		// --- guardar -------------------------------------------------

		/// <summary>
		/// Guarda lo que está en la captura. Si se guardó, vuelve a leer y deja en pantalla el
		/// valor guardado.
		/// </summary>
		bool GuardarFicha()
		{
			// The parent is read only when "Hijo de" holds an int. An empty lookup, or a catalog
			// without a parent, saves null.
			int? idPadre = _catalogoPadre != null && slueHijoDe.EditValue is int i ? i : (int?)null;

			var valor = new ValorExt(
				_idActual ?? 0, _idCatalogo, txtClave.Text, txtDescripcion.Text,
				idPadre, (int)spnOrden.Value, chkActivo.Checked);

			int idActual = _idActual ?? 0;
			var actual = _idActual == null
				? null
				: _valores.FirstOrDefault(x => x.Id == idActual);

			int idNuevo = CatalogosExtendidosRepo.GuardarValor(valor, out string? error, actual);

			// -1: se avisa y se vuelve a leer lo que hay en la base.
			if (idNuevo == -1)
			{
				Avisar(error!, MessageBoxIcon.Warning);
				Cargar(_idActual);
				return false;
			}

			if (idNuevo <= 0)
			{
				Avisar(error!, MessageBoxIcon.Warning);
				// When the catalog has a parent and no "Hijo de" was chosen, the missing parent is
				// taken as the cause and that field gets focus; otherwise the key does.
				Control foco = _catalogoPadre != null && idPadre == null ? slueHijoDe : txtClave;
				ActiveControl = foco;
				return false;
			}

			IdValorEntregado = idNuevo;
			// The next new value starts under the same parent as the one just saved, which speeds
			// up entering several children of the same parent in a row.
			_padreParaNuevo = idPadre;
			_descripcionGuardado =
				$"Valor guardado: {CatalogosExtendidos.NormalizarClave(valor.Clave)} · {valor.Descripcion.Trim()}.";
			Cargar(idNuevo);
			return true;
		}

		/// <summary>
		/// Antes de borrar se comprueba en la base que el valor en pantalla no esté en uso en
		/// algún artículo ni tenga hijos. Si lo está, se ofrece desactivarlo.
		/// </summary>
		bool PuedeEliminar()
		{
			if (_idActual == null)
				return false;

			int id = _idActual.Value;
			ValorExt actual = _valores.FirstOrDefault(x => x.Id == id);
			if (actual == null)
				return false;

			// The cursor is restored in finally, so a failing query does not leave the wait cursor
			// behind.
			var anterior = Cursor.Current;
			Cursor.Current = Cursors.WaitCursor;
			int articulos, hijos;
			try
			{
				articulos = CatalogosExtendidosRepo.ArticulosQueUsanValor(id);
				hijos = CatalogosExtendidosRepo.HijosDeValor(id);
			}
			finally
			{
				Cursor.Current = anterior;
			}

			// The repository counts come back as int.MaxValue when the query could not be made.
			// That case must be checked before RevisarBorradoValor; otherwise a failed lookup
			// would read as "in use" and the user would be offered deactivation for no real
			// reason.
			if (articulos == int.MaxValue || hijos == int.MaxValue)
			{
				Avisar("No se pudo comprobar si el valor está en uso. No se pudo consultar la base de datos. Revise la red de la tienda o que el servidor esté encendido, y vuelva a intentarlo.", MessageBoxIcon.Warning);
				return false;
			}

			// RevisarBorradoValor decides from the two counts. The database is asked at the moment
			// of deleting, because the lists in memory may already be out of date.
			var dictamen = CatalogosExtendidos.RevisarBorradoValor(actual, articulos, hijos);
			if (dictamen.Valido)
				return true;

			// Ya desactivado: no hay nada más que ofrecer.
			if (!actual.Activo)
			{
				Avisar(dictamen.Motivo + " Ya está desactivado: no se ofrece en la ficha del artículo.",
					MessageBoxIcon.Warning);
				return false;
			}

			if (CatalogoCrudBar.Preguntar(this, dictamen.Motivo + Environment.NewLine + Environment.NewLine +
			                    "¿Desactivarlo ahora?", "No se puede eliminar",
			                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
				return false;

			// The copy differs from the stored value only in Activo. `actual` goes along as the
			// previous state, just as in GuardarFicha. The table is reread whether or not the save
			// worked, so the screen shows what the database holds.
			if (CatalogosExtendidosRepo.GuardarValor(actual with { Activo = false }, out string? error, actual) <= 0)
				Avisar(error!, MessageBoxIcon.Warning);

			Cargar(id);
			// Always false, even after deactivating: the bar must not go on to delete a value that
			// was only deactivated.
			return false;
		}

		/// <summary>
		/// Borra el valor y deja en pantalla su vecino. Si la base no lo borra, avisa y vuelve a
		/// leer.
		/// </summary>
		bool Eliminar(int id)
		{
			if (id <= 0) return false;
			// The neighbour must be worked out before the delete, because Cargar rebuilds the
			// table without the id. With keys [3, 7, 9], deleting 9 gives +1 → null, then -1 → 7;
			// deleting the only row leaves null, and the screen opens a new blank value.
			int? adonde = Vecino(id, +1) ?? Vecino(id, -1);

			if (!CatalogosExtendidosRepo.BorrarValor(id, out string? error))
			{
				Avisar(error!, MessageBoxIcon.Warning);
				Cargar(id);
				return false;
			}

			Cargar(adonde);
			return true;
		}

		void Avisar(string texto, MessageBoxIcon icono)
			=> CatalogoCrudBar.Preguntar(this, texto, Text, MessageBoxButtons.OK, icono);

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}

		void InitializeComponent()
		{
			lblIntro = new LabelControl();
			_grid = new GridControl();
			_view = new GridView();
			chkVerInactivos = new CheckEdit();
			tblCaptura = new TableLayoutPanel();
			lblClave = new LabelControl();
			txtClave = new TextEdit();
			lblDescripcion = new LabelControl();
			txtDescripcion = new TextEdit();
			lblHijoDe = new LabelControl();
			slueHijoDe = new SearchLookUpEdit();
			slueHijoDeVista = new GridView();
			lblOpciones = new LabelControl();
			flpOpciones = new FlowLayoutPanel();
			chkActivo = new CheckEdit();
			lblOrden = new LabelControl();
			spnOrden = new SpinEdit();
			lblNota = new LabelControl();
			((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
			((System.ComponentModel.ISupportInitialize)_view).BeginInit();
			((System.ComponentModel.ISupportInitialize)chkVerInactivos.Properties).BeginInit();
			tblCaptura.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)txtClave.Properties).BeginInit();
			((System.ComponentModel.ISupportInitialize)txtDescripcion.Properties).BeginInit();
			((System.ComponentModel.ISupportInitialize)slueHijoDe.Properties).BeginInit();
			((System.ComponentModel.ISupportInitialize)slueHijoDeVista).BeginInit();
			flpOpciones.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)chkActivo.Properties).BeginInit();
			((System.ComponentModel.ISupportInitialize)spnOrden.Properties).BeginInit();
			SuspendLayout();
			//
			// lblIntro
			//
			lblIntro.Appearance.Options.UseTextOptions = true;
			lblIntro.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
			lblIntro.AutoSizeMode = LabelAutoSizeMode.Vertical;
			lblIntro.Dock = DockStyle.Top;
			lblIntro.Location = new Point(16, 16);
			lblIntro.Name = "lblIntro";
			lblIntro.Padding = new Padding(0, 0, 0, 8);
			lblIntro.Size = new Size(688, 21);
			lblIntro.TabIndex = 0;
			lblIntro.Text = "Los valores que se pueden elegir en la ficha del artículo para este catálogo.";
			//
			// _grid
			//
			_grid.Dock = DockStyle.Fill;
			_grid.Location = new Point(16, 37);
			_grid.MainView = _view;
			_grid.Name = "_grid";
			_grid.Size = new Size(688, 297);
			_grid.TabIndex = 1;
			_grid.ViewCollection.AddRange(new BaseView[] { _view });
			//
			// _view
			//
			_view.GridControl = _grid;
			_view.Name = "_view";
			_view.OptionsBehavior.Editable = false;
			_view.OptionsView.ShowGroupPanel = false;
			_view.OptionsView.ShowIndicator = false;
			_view.FocusedRowChanged += _view_FocusedRowChanged;
			_view.RowCellStyle += _view_RowCellStyle;
			//
			// chkVerInactivos
			//
			chkVerInactivos.Dock = DockStyle.Bottom;
			chkVerInactivos.Location = new Point(16, 334);
			chkVerInactivos.Name = "chkVerInactivos";
			chkVerInactivos.Properties.Caption = "Ver inactivos";
			chkVerInactivos.Size = new Size(688, 26);
			chkVerInactivos.TabIndex = 2;
			chkVerInactivos.CheckedChanged += chkVerInactivos_CheckedChanged;
			//
			// tblCaptura
			//
			tblCaptura.AutoSize = true;
			tblCaptura.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			tblCaptura.ColumnCount = 2;
			tblCaptura.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			tblCaptura.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
			tblCaptura.Controls.Add(lblClave, 0, 0);
			tblCaptura.Controls.Add(txtClave, 1, 0);
			tblCaptura.Controls.Add(lblDescripcion, 0, 1);
			tblCaptura.Controls.Add(txtDescripcion, 1, 1);
			tblCaptura.Controls.Add(lblHijoDe, 0, 2);
			tblCaptura.Controls.Add(slueHijoDe, 1, 2);
			tblCaptura.Controls.Add(lblOpciones, 0, 3);
			tblCaptura.Controls.Add(flpOpciones, 1, 3);
			tblCaptura.Controls.Add(lblNota, 1, 4);
			tblCaptura.Dock = DockStyle.Bottom;
			tblCaptura.Location = new Point(16, 360);
			tblCaptura.Name = "tblCaptura";
			tblCaptura.Padding = new Padding(0, 8, 0, 0);
			tblCaptura.RowCount = 5;
			tblCaptura.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			tblCaptura.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			tblCaptura.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			tblCaptura.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			tblCaptura.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			tblCaptura.Size = new Size(688, 164);
			tblCaptura.TabIndex = 3;
			//
			// lblClave
			//
			lblClave.Anchor = AnchorStyles.Left;
			lblClave.Location = new Point(0, 16);
			lblClave.Margin = new Padding(0, 4, 16, 4);
			lblClave.Name = "lblClave";
			lblClave.Size = new Size(31, 13);
			lblClave.TabIndex = 0;
			lblClave.Text = "Clave:";
			//
			// txtClave
			//
			txtClave.Anchor = AnchorStyles.Left;
			txtClave.Location = new Point(74, 12);
			txtClave.Margin = new Padding(0, 4, 0, 4);
			txtClave.Name = "txtClave";
			txtClave.Properties.CharacterCasing = CharacterCasing.Upper;
			txtClave.Properties.MaxLength = 20;
			txtClave.Size = new Size(200, 20);
			txtClave.TabIndex = 1;
			//
			// lblDescripcion
			//
			lblDescripcion.Anchor = AnchorStyles.Left;
			lblDescripcion.Location = new Point(0, 44);
			lblDescripcion.Margin = new Padding(0, 4, 16, 4);
			lblDescripcion.Name = "lblDescripcion";
			lblDescripcion.Size = new Size(58, 13);
			lblDescripcion.TabIndex = 2;
			lblDescripcion.Text = "Descripción:";
			//
			// txtDescripcion
			//
			txtDescripcion.Dock = DockStyle.Fill;
			txtDescripcion.Location = new Point(74, 40);
			txtDescripcion.Margin = new Padding(0, 4, 0, 4);
			txtDescripcion.Name = "txtDescripcion";
			txtDescripcion.Properties.MaxLength = 100;
			txtDescripcion.Size = new Size(614, 20);
			txtDescripcion.TabIndex = 3;
			//
			// lblHijoDe
			//
			lblHijoDe.Anchor = AnchorStyles.Left;
			lblHijoDe.Location = new Point(0, 72);
			lblHijoDe.Margin = new Padding(0, 4, 16, 4);
			lblHijoDe.Name = "lblHijoDe";
			lblHijoDe.Size = new Size(38, 13);
			lblHijoDe.TabIndex = 4;
			lblHijoDe.Text = "Hijo de:";
			//
			// slueHijoDe
			//
			slueHijoDe.Anchor = AnchorStyles.Left;
			slueHijoDe.Location = new Point(74, 68);
			slueHijoDe.Margin = new Padding(0, 4, 0, 4);
			slueHijoDe.Name = "slueHijoDe";
			slueHijoDe.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
			slueHijoDe.Properties.NullText = "";
			slueHijoDe.Properties.PopupView = slueHijoDeVista;
			slueHijoDe.Size = new Size(360, 20);
			slueHijoDe.TabIndex = 5;
			//
			// slueHijoDeVista
			//
			slueHijoDeVista.FocusRectStyle = DrawFocusRectStyle.RowFocus;
			slueHijoDeVista.Name = "slueHijoDeVista";
			slueHijoDeVista.OptionsSelection.EnableAppearanceFocusedCell = false;
			slueHijoDeVista.OptionsView.ShowGroupPanel = false;
			//
			// lblOpciones
			//
			lblOpciones.Anchor = AnchorStyles.Left;
			lblOpciones.Location = new Point(0, 104);
			lblOpciones.Margin = new Padding(0, 4, 16, 4);
			lblOpciones.Name = "lblOpciones";
			lblOpciones.Size = new Size(48, 13);
			lblOpciones.TabIndex = 6;
			lblOpciones.Text = "Opciones:";
			//
			// flpOpciones
			//
			flpOpciones.AutoSize = true;
			flpOpciones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			flpOpciones.Controls.Add(chkActivo);
			flpOpciones.Controls.Add(lblOrden);
			flpOpciones.Controls.Add(spnOrden);
			flpOpciones.Dock = DockStyle.Fill;
			flpOpciones.Location = new Point(74, 92);
			flpOpciones.Margin = new Padding(0);
			flpOpciones.Name = "flpOpciones";
			flpOpciones.Size = new Size(614, 30);
			flpOpciones.TabIndex = 7;
			//
			// chkActivo
			//
			chkActivo.EditValue = true;
			chkActivo.Anchor = AnchorStyles.Left;
			chkActivo.Location = new Point(0, 4);
			chkActivo.Margin = new Padding(0, 4, 24, 4);
			chkActivo.Name = "chkActivo";
			chkActivo.Properties.Caption = "Activo";
			chkActivo.Size = new Size(70, 22);
			chkActivo.TabIndex = 0;
			//
			// lblOrden
			//
			lblOrden.Anchor = AnchorStyles.Left;
			lblOrden.Location = new Point(94, 8);
			lblOrden.Margin = new Padding(0, 4, 8, 4);
			lblOrden.Name = "lblOrden";
			lblOrden.Size = new Size(32, 13);
			lblOrden.TabIndex = 1;
			lblOrden.Text = "Orden:";
			//
			// spnOrden
			//
			spnOrden.EditValue = 0m;
			spnOrden.Anchor = AnchorStyles.Left;
			spnOrden.Location = new Point(134, 4);
			spnOrden.Margin = new Padding(0, 4, 0, 4);
			spnOrden.Name = "spnOrden";
			spnOrden.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
			spnOrden.Properties.IsFloatValue = false;
			spnOrden.Properties.MaxValue = 99999m;
			spnOrden.Properties.MinValue = 0m;
			spnOrden.Size = new Size(88, 20);
			spnOrden.TabIndex = 2;
			//
			// lblNota
			//
			lblNota.Appearance.Options.UseTextOptions = true;
			lblNota.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
			lblNota.AutoSizeMode = LabelAutoSizeMode.Vertical;
			lblNota.Dock = DockStyle.Fill;
			lblNota.Location = new Point(74, 130);
			lblNota.Margin = new Padding(0, 8, 0, 8);
			lblNota.Name = "lblNota";
			lblNota.Size = new Size(614, 13);
			lblNota.TabIndex = 8;
			//
			// FrmCatalogoExtendidoValores
			//
			AutoScaleDimensions = new SizeF(6f, 13f);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(720, 600);
			Controls.Add(_grid);
			Controls.Add(chkVerInactivos);
			Controls.Add(tblCaptura);
			Controls.Add(lblIntro);
			MinimizeBox = false;
			MinimumSize = new Size(560, 440);
			Name = "FrmCatalogoExtendidoValores";
			Padding = new Padding(16);
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Valores del catálogo";
			Load += FrmCatalogoExtendidoValores_Load;
			((System.ComponentModel.ISupportInitialize)_grid).EndInit();
			((System.ComponentModel.ISupportInitialize)_view).EndInit();
			((System.ComponentModel.ISupportInitialize)chkVerInactivos.Properties).EndInit();
			tblCaptura.ResumeLayout(false);
			tblCaptura.PerformLayout();
			((System.ComponentModel.ISupportInitialize)txtClave.Properties).EndInit();
			((System.ComponentModel.ISupportInitialize)txtDescripcion.Properties).EndInit();
			((System.ComponentModel.ISupportInitialize)slueHijoDe.Properties).EndInit();
			((System.ComponentModel.ISupportInitialize)slueHijoDeVista).EndInit();
			flpOpciones.ResumeLayout(false);
			flpOpciones.PerformLayout();
			((System.ComponentModel.ISupportInitialize)chkActivo.Properties).EndInit();
			((System.ComponentModel.ISupportInitialize)spnOrden.Properties).EndInit();
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
