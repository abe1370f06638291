using System.Text.Json;
using IxriZo.Configuracion;
using IxriZo.Core.Etiquetas;
using IxriZo.Helpers;

namespace IxriZo.Etiquetas
{
    /// <summary>
    /// Opciones de diseńo, impresora y plantillas de etiquetas.
    /// Se guardan como JSON en ConfiguracionSistema (clave "ETIQUETA_CONFIG").
    ///
    /// V591: la unidad real es <see cref="EtiquetaPlantilla"/>, un «tipo» de etiqueta con
    /// su nombre, su tamańo y su diseńo. Un negocio tiene varios (e.g. «precio», «caja»,
    /// «gondola», «mayoreo»). Las propiedades sueltas de abajo (<see cref="AnchoMm"/>,
    /// <see cref="FuenteClave"/>, <see cref="ModoHoja"/>...) se CONSERVAN por compatibilidad
    /// con el JSON ya guardado; al guardar reflejan la plantilla activa (<see cref="Actual()"/>).
    /// </summary>
    public class EtiquetaConfig
    {
        /// <summary>
        /// Key under which the whole catalog and the flat properties are stored as one JSON value;
        /// changing it orphans configurations already saved.
        /// </summary>
        private const string Clave = "ETIQUETA_CONFIG";

        /// <summary>Catálogo de plantillas. Nunca queda vacío después de <see cref="Cargar"/>.</summary>
        public List<EtiquetaPlantilla> Plantillas { get; set; } = new List<EtiquetaPlantilla>();

        /// <summary>
        /// Name of the active template, matched by Obtener ignoring case and surrounding spaces;
        /// GarantizarAlguna repoints it to the first template when empty or unknown.
        /// </summary>
        public string PlantillaActual { get; set; } = string.Empty;
        /// <summary>Plantilla del rollo. Vacía = la activa.</summary>
        public string PlantillaRollo { get; set; } = string.Empty;

        /// <summary>
        /// The flat properties from here down are what ALegacy reads to seed a template when the
        /// catalog is empty, and EspejarLegacy overwrites them from the active template on every
        /// save.
        /// </summary>
        public float AnchoMm { get; set; } = 60;
        public float AltoMm { get; set; } = 30;
        public float OffsetXMm { get; set; } = 2;
        public float OffsetYMm { get; set; } = 2;
        public string Impresora { get; set; } = string.Empty;
        public int CantidadDef { get; set; } = 1;

        // --- Qué datos se dibujan y con qué tamańo ---------------------------------
        public bool MostrarClave { get; set; } = true;
        public bool MostrarNombre { get; set; } = true;
        public bool MostrarPrecio { get; set; } = true;
        public bool MostrarCodigoBarras { get; set; } = true;

        public float FuenteClave { get; set; } = 7f;
        public float FuenteNombre { get; set; } = 8f;
        public float FuentePrecio { get; set; } = 10f;
        public float FuenteCodigoBarras { get; set; } = 6f;

        // --- Nuevos campos ------------------------------------------------
        public bool MostrarFamilia { get; set; } = false;
        public bool MostrarProveedor { get; set; } = false;
        public bool MostrarPrecioMayoreo { get; set; } = false;
        public float FuenteFamilia { get; set; } = 7f;
        public float FuenteProveedor { get; set; } = 7f;
        public float FuentePrecioMayoreo { get; set; } = 7f;

        // --- Impresión en hoja (varias etiquetas por hoja) -------------------------
        public bool ModoHoja { get; set; } = false;
        public string TamanoHoja { get; set; } = "Carta";
        public float MargenSupMm { get; set; } = 10;
        public float MargenIzqMm { get; set; } = 6;
        public float EspacioHMm { get; set; } = 2;
        public float EspacioVMm { get; set; } = 2;
        public int Columnas { get; set; } = 0;
        public int Filas { get; set; } = 0;

        // ---------------------------------------------------------------- acceso

        /// <summary>
        /// La plantilla activa. Garantiza que la lista no esté vacía y que
        /// <see cref="PlantillaActual"/> apunte a algo real, así el diseńador y la
        /// impresión jamás trabajan con null.
        /// </summary>
        public EtiquetaPlantilla Actual()
        {
            GarantizarAlguna();
            // The fallback to the first template covers a name set to something that is not in the
            // list between calls.
            return Obtener(PlantillaActual) ?? Plantillas[0];
        }

        /// <summary>Plantilla para imprimir rollo (cae a la activa si no se eligió otra).</summary>
        public EtiquetaPlantilla ParaRollo() => Obtener(PlantillaRollo) ?? Actual();

        /// <summary>Localiza una plantilla por nombre, sin distinguir mayúsculas ni espacios.</summary>
        public EtiquetaPlantilla Obtener(string nombre)
        {
            // Null, empty or blank names never match, so callers get null instead of an arbitrary
            // template.
            if (string.IsNullOrWhiteSpace(nombre)) return null;
            return Plantillas.FirstOrDefault(p =>
                string.Equals(p.Nombre?.Trim(), nombre.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Nombres del catálogo, para llenar combos.</summary>
        public IEnumerable<string> Nombres() { return Plantillas.Select(p => p.Nombre); }

        /// <summary>
        /// Devuelve un nombre que no exista aún ("Nombre", "Nombre (2)", ...). Así al
        /// duplicar o al renombrar nunca se cae en dos etiquetas con el mismo nombre, que
        /// es el error que el catálogo no debe tolerar.
        /// </summary>
        public string NombreUnico(string propuesto)
        {
            string basenombre = string.IsNullOrWhiteSpace(propuesto) ? "Etiqueta" : propuesto.Trim();
            // The trimmed proposal is used as is when free; otherwise the suffixes start at "
            // (2)", e.g. "Precio" taken gives "Precio (2)".
            if (Obtener(basenombre) == null) return basenombre;

            // After 498 taken candidates the loop gives up and a four-character random suffix is
            // appended instead, which is not checked against the catalog.
            for (int i = 2; i < 500; i++)
            {
                string cand = $"{basenombre} ({i})";
                if (Obtener(cand) == null) return cand;
            }

            return basenombre + " " + Guid.NewGuid().ToString("N").Substring(0, 4);
        }

        /// <summary>Agrega una plantilla al catálogo con un nombre garantizado único.</summary>
        public EtiquetaPlantilla Agregar(EtiquetaPlantilla p)
        {
            // The incoming template's own Nombre is overwritten, so the caller must read the name
            // back from the returned object.
            p.Nombre = NombreUnico(p.Nombre);
            Plantillas.Add(p);
            // Adding also makes the new template the active one.
            PlantillaActual = p.Nombre;
            return p;
        }

        /// <summary>Quita una plantilla. Nunca deja el catálogo vacío. True si la quitó.</summary>
        public bool Eliminar(string nombre)
        {
            EtiquetaPlantilla p = Obtener(nombre);
            // Refuses both unknown names and the last remaining template, keeping the catalog
            // non-empty.
            if (p == null || Plantillas.Count <= 1) return false;

            Plantillas.Remove(p);

            // Compares with the name passed in, not the stored one, using the same trim and case
            // rules as Obtener.
            if (string.Equals(PlantillaActual?.Trim(), nombre?.Trim(), StringComparison.OrdinalIgnoreCase))
                PlantillaActual = Plantillas[0].Nombre;

            return true;
        }

        // ------------------------------------------------------------- migración

        /// <summary>Si por alguna razón el catálogo quedó vacío, resembra desde el plano viejo.</summary>
        private void GarantizarAlguna()
        {
            // The seed is built from the flat properties, so an old JSON with no catalog becomes
            // one template with its saved settings.
            if (Plantillas.Count == 0)
                Plantillas.Add(EtiquetaLayout.Migrar(ALegacy()));

            // Runs even when templates exist, so a stale PlantillaActual is repaired on every
            // load, save and Actual() call.
            if (string.IsNullOrWhiteSpace(PlantillaActual) || Obtener(PlantillaActual) == null)
                PlantillaActual = Plantillas[0].Nombre;
        }

        /// <summary>Toma esta instancia (que puede ser un JSON de V591) como la forma de lectura.</summary>
        private EtiquetaLegacy ALegacy()
        {
            return new EtiquetaLegacy
            {
                AnchoMm = AnchoMm,
                AltoMm = AltoMm,
                OffsetXMm = OffsetXMm,
                OffsetYMm = OffsetYMm,
                Impresora = Impresora ?? string.Empty,
                CantidadDef = CantidadDef,
                MostrarClave = MostrarClave,
                MostrarNombre = MostrarNombre,
                MostrarPrecio = MostrarPrecio,
                MostrarCodigoBarras = MostrarCodigoBarras,
                MostrarFamilia = MostrarFamilia,
                MostrarProveedor = MostrarProveedor,
                MostrarPrecioMayoreo = MostrarPrecioMayoreo,
                FuenteClave = FuenteClave,
                FuenteNombre = FuenteNombre,
                FuentePrecio = FuentePrecio,
                FuenteCodigoBarras = FuenteCodigoBarras,
                FuenteFamilia = FuenteFamilia,
                FuenteProveedor = FuenteProveedor,
                FuentePrecioMayoreo = FuentePrecioMayoreo,
                ModoHoja = ModoHoja,
                TamanoHoja = TamanoHoja,
                MargenSupMm = MargenSupMm,
                MargenIzqMm = MargenIzqMm,
                EspacioHMm = EspacioHMm,
                EspacioVMm = EspacioVMm,
                Columnas = Columnas,
                Filas = Filas
            };
        }

        /// <summary>
        /// Vuelve a reflejar la plantilla activa en las propiedades planas: medidas,
        /// impresora, hoja y, por cada campo, si se dibuja y con qué tamańo de letra.
        /// </summary>
        private void EspejarLegacy()
        {
            // Actual() also runs GarantizarAlguna, so mirroring never sees an empty catalog.
            EtiquetaPlantilla p = Actual();

            AnchoMm = p.AnchoMm;
            AltoMm = p.AltoMm;
            OffsetXMm = p.OffsetXMm;
            OffsetYMm = p.OffsetYMm;
            Impresora = p.Impresora ?? string.Empty;
            CantidadDef = p.CantidadDef;
            ModoHoja = p.ModoHoja;
            TamanoHoja = p.TamanoHoja;
            MargenSupMm = p.MargenSupMm;
            MargenIzqMm = p.MargenIzqMm;
            EspacioHMm = p.EspacioHMm;
            EspacioVMm = p.EspacioVMm;
            Columnas = p.Columnas;
            Filas = p.Filas;

            // Visibility comes from whether a drawable element for the field exists; the font
            // falls back to the given default when none does.
            void Campo(EtiquetaCampo c, out bool mostrar, out float fuente, float ptsDefault)
            {
                EtiquetaElemento e = p.Dibujables().FirstOrDefault(x => x.Campo == c);
                mostrar = e != null;
                fuente = e?.FuentePts ?? ptsDefault;
            }

            Campo(EtiquetaCampo.Clave, out bool mClave, out float ptsClave, 7f); MostrarClave = mClave; FuenteClave = ptsClave;
            Campo(EtiquetaCampo.Nombre, out bool mNombre, out float ptsNombre, 8f); MostrarNombre = mNombre; FuenteNombre = ptsNombre;
            Campo(EtiquetaCampo.Precio, out bool mPrecio, out float ptsPrecio, 10f); MostrarPrecio = mPrecio; FuentePrecio = ptsPrecio;
            Campo(EtiquetaCampo.CodigoBarras, out bool mBarras, out float ptsBarras, 6f); MostrarCodigoBarras = mBarras; FuenteCodigoBarras = ptsBarras;
            Campo(EtiquetaCampo.Familia, out bool mFamilia, out float ptsFamilia, 7f); MostrarFamilia = mFamilia; FuenteFamilia = ptsFamilia;
            Campo(EtiquetaCampo.Proveedor, out bool mProveedor, out float ptsProveedor, 7f); MostrarProveedor = mProveedor; FuenteProveedor = ptsProveedor;

            // Mayoreo: solo cuenta si el elemento dibujable es de nivel 2 o mayor.
            EtiquetaElemento may = p.Dibujables().FirstOrDefault(e => e.Campo == EtiquetaCampo.PrecioNivel && e.Nivel >= 2);
            // A PrecioMayoreo element below level 2 leaves the flag false even if it is drawn.
            MostrarPrecioMayoreo = may != null;
            FuentePrecioMayoreo = may?.FuentePts ?? 7f;
        }

        // ------------------------------------------------------------ persistencia

        public static EtiquetaConfig Cargar()
        {
            var c = new EtiquetaConfig();
            try
            {
                // Any read or parse failure is only logged and leaves the defaults, so a corrupt
                // value yields a fresh single-template configuration.
                string json = new ConfigService().Get(Clave);
                if (!string.IsNullOrWhiteSpace(json))
                    c = JsonSerializer.Deserialize<EtiquetaConfig>(json) ?? new EtiquetaConfig();
            }
            catch (Exception ex) { AppLogger.Debug("[EtiquetaConfig] " + ex.Message); }

            // Seeding must come before normalizing so a migrated legacy template is normalized
            // too.
            c.GarantizarAlguna();

            // Migración: normaliza las medidas de todas las plantillas cargadas.
            foreach (EtiquetaPlantilla p in c.Plantillas) EtiquetaLayout.NormalizarTodos(p);

            return c;
        }

        public void Guardar()
        {
            try
            {
                // Order matters: seed, normalize, then mirror, so the flat properties reflect the
                // normalized active template.
                GarantizarAlguna();
                foreach (EtiquetaPlantilla p in Plantillas) EtiquetaLayout.NormalizarTodos(p);
                EspejarLegacy();
                // The whole object is serialized, catalog plus flat copy, so older readers of the
                // flat fields still get sensible values.
                string json = JsonSerializer.Serialize(this);
                new ConfigService().Set(Clave, json);
            }
            catch (Exception ex) { AppLogger.Debug("[EtiquetaConfig] " + ex.Message); }
        }
    }
}
