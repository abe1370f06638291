namespace IxriZo.Core.Mensajeria;

/// <summary>Por dónde se manda un mensaje de WhatsApp.</summary>
public enum ViaWhatsApp
{
    /// <summary>No se puede mandar.</summary>
    NoSePuede,
    /// <summary>Se abre el chat para que el usuario lo mande.</summary>
    AbrirChat,
    /// <summary>Se manda solo.</summary>
    Automatico
}
