// Namespaces that a using directive names (in 001, 003 and 007) while nothing in them is used.
// A namespace exists only when it holds a type, so each gets an empty internal marker.
namespace WelviNia.Defs.BackupsContent { internal static class NamespaceMarker { } }
namespace WelviNia.Defs.Connection { internal static class NamespaceMarker { } }
namespace WelviNia.Defs.Entities { internal static class NamespaceMarker { } }
namespace WelviNia.Defs.Job.Maintenance { internal static class NamespaceMarker { } }
namespace WelviNia.Defs.Job.Rules { internal static class NamespaceMarker { } }
namespace WelviNia.Defs.Job.Rules.New { internal static class NamespaceMarker { } }
namespace WelviNia.Defs.Local { internal static class NamespaceMarker { } }
namespace WelviNia.Defs.Messages { internal static class NamespaceMarker { } }
namespace WelviNia.Defs.Service.Exceptions { internal static class NamespaceMarker { } }
namespace WelviNia.Defs.Users { internal static class NamespaceMarker { } }
