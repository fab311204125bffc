// The namespace that OverlayStreamCompatibility.cs and TargetHealthDisplay.cs import; none of the
// types they use lives in it.
namespace Obronex.Meter.OverlayStream { }
