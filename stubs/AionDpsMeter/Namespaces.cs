// Stands in for the missing AionDpsMeter library: its namespaces that the program imports without using a type, and the types it only aliases.
namespace AionDpsMeter.Core.Logging { public sealed class FileLogger; }
namespace AionDpsMeter.Services.Services.PacketProcessing { public sealed class PacketContext; public sealed class PacketProcessor; }
namespace AionDpsMeter.Core.Services { internal static class Namespace; }
namespace AionDpsMeter.Solo { internal static class Namespace; }
namespace AionDpsMeter.Services.Services.Abstractions { internal static class Namespace; }
namespace AionDpsMeter.Services.Services.Roster { internal static class Namespace; }
namespace AionDpsMeter.Services.Services.Site { internal static class Namespace; }
namespace AionDpsMeter.Services.Services.SkillCatalog { internal static class Namespace; }
namespace AionDpsMeter.Services.Services.Combat { internal static class Namespace; }
namespace AionDpsMeter.Services.Services.Packet { internal static class Namespace; }
namespace AionDpsMeter.Services.Services.Snapshot { internal static class Namespace; }
namespace AionDpsMeter.Services.Services.Data { internal static class Namespace; }
namespace AionDpsMeter.Services.Services.Display { internal static class Namespace; }
namespace AionDpsMeter.Services.Services.Memory { internal static class Namespace; }
namespace AionDpsMeter.Services.Services.Updates { internal static class Namespace; }
