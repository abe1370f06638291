// Stand-in for DevExpress (not served by any registry here): only the types and members 001_IxriZo calls.
using System.ComponentModel;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Mask;

namespace DevExpress.XtraEditors.Repository
{
    /// <summary>Ajustes de un editor; sirve también como editor de celda en rejillas.</summary>
    public partial class RepositoryItem : Component, ISupportInitialize
    {
        private bool _soloLectura;

        /// <summary>Editor dueño de estos ajustes (null en una rejilla).</summary>
        public BaseEdit OwnerEdit { get; internal set; }
        public string Name { get; set; }
        public object Tag { get; set; }
        public bool ReadOnly { get => _soloLectura; set { _soloLectura = value; Cambio(); } }
        public bool AutoHeight { get; set; } = true;
        public bool AllowFocused { get; set; } = true;
        public string NullText { get; set; } = "";
        public BorderStyles BorderStyle { get; set; }
        public FormatInfo DisplayFormat { get; } = new FormatInfo();
        public FormatInfo EditFormat { get; } = new FormatInfo();
        public AppearanceObject Appearance { get; } = new AppearanceObject();
        public AppearanceObject AppearanceReadOnly { get; } = new AppearanceObject();
        public AppearanceObject AppearanceFocused { get; } = new AppearanceObject();
        public AppearanceObject AppearanceDisabled { get; } = new AppearanceObject();
        public string EditorTypeName => GetType().Name.Replace("RepositoryItem", "");

        public event EventHandler EditValueChanged;
        public event ChangingEventHandler EditValueChanging;

        internal void RaiseEditValueChanged(object editor) => EditValueChanged?.Invoke(editor, EventArgs.Empty);

        /// <summary>Avisa al editor dueño que un ajuste cambió.</summary>
        protected void Cambio() => OwnerEdit?.AplicarPropiedades();

        /// <summary>Texto que mostraría el editor para un valor.</summary>
        public virtual string GetDisplayText(object editValue) =>
            editValue == null || editValue is DBNull ? NullText : DisplayFormat.GetDisplayText(editValue);

        public void BeginInit() { }
        public void EndInit() => Cambio();
    }

    /// <summary>Ajustes de la caja de texto.</summary>
    public partial class RepositoryItemTextEdit : RepositoryItem
    {
        private int _largo;
        private char _clave;
        private bool _claveSistema;
        private CharacterCasing _mayus;

        public int MaxLength { get => _largo; set { _largo = value; Cambio(); } }
        public char PasswordChar { get => _clave; set { _clave = value; Cambio(); } }
        public bool UseSystemPasswordChar { get => _claveSistema; set { _claveSistema = value; Cambio(); } }
        public CharacterCasing CharacterCasing { get => _mayus; set { _mayus = value; Cambio(); } }
        public MaskProperties Mask { get; } = new MaskProperties();
        public string EditMask { get => Mask.EditMask; set => Mask.EditMask = value; }
        public string NullValuePrompt { get; set; }
        public bool NullValuePromptShowForEmptyValue { get; set; }
        public bool ShowNullValuePromptWhenFocused { get; set; }
        public DefaultBoolean AllowNullInput { get; set; }
        public HorzAlignment TextAlignment { get; set; }
    }
}
