// Namespaces that a using directive names (in 003) while nothing in them is used.
// A namespace exists only when it holds a type, so each gets an empty internal marker.
namespace WelviNia.Defs.Job.Maintenance { internal static class NamespaceMarker { } }
namespace WelviNia.Defs.Local { internal static class NamespaceMarker { } }
