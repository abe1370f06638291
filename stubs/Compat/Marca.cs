// Compat: placeholder until the compat types land.
namespace IxriZo.Compat { internal static class Marca { } }
