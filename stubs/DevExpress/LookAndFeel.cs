// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
using System.ComponentModel;

namespace DevExpress.LookAndFeel
{
    public enum LookAndFeelStyle { Flat = 0, Skin = 4 }

    /// <summary>Estilo visual (piel); se guarda y no se dibuja.</summary>
    public partial class UserLookAndFeel
    {
        public static UserLookAndFeel Default { get; } = new UserLookAndFeel();

        public string SkinName { get; set; } = "";
        public LookAndFeelStyle Style { get; set; } = LookAndFeelStyle.Skin;
        public bool UseDefaultLookAndFeel { get; set; } = true;


        public void SetSkinStyle(string skin) => SkinName = skin;
    }

    /// <summary>Componente con el estilo por omisión de la aplicación.</summary>
    public partial class DefaultLookAndFeel : Component
    {
        public DefaultLookAndFeel() { }
        public DefaultLookAndFeel(IContainer contenedor) { contenedor?.Add(this); }

        public UserLookAndFeel LookAndFeel => UserLookAndFeel.Default;
    }

    /// <summary>Colores del estilo visual; sin pieles, los del sistema.</summary>
    public static partial class LookAndFeelHelper
    {
        public static Color GetSystemColor(UserLookAndFeel lookAndFeel, Color color) => color;
    }
}
