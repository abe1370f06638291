// Stand-in for DevExpress: placeholder until the stand-in types land.
namespace DevExpress { internal static class StandIn { } }
