// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
namespace DevExpress.Skins
{
    /// <summary>Pieles de las ventanas: se anotan y no se dibujan.</summary>
    public static partial class SkinManager
    {
        public static bool FormSkinsEnabled { get; private set; }
        public static bool MdiFormSkinsEnabled { get; private set; }

        public static void EnableFormSkins() => FormSkinsEnabled = true;
        public static void EnableMdiFormSkins() => MdiFormSkinsEnabled = true;
    }
}
