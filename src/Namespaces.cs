// Namespaces that OverlayWindow.cs imports; none of the types it uses lives in them.
namespace Obronex.Meter.Admin { }
namespace Obronex.Meter.Localization { }
