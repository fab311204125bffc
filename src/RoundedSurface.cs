/*
 * Clips an element to a rounded rectangle of the given radius and rebuilds the clip on load and on
 * every resize; while either size is zero, no clip is set.
 */
using System.Windows;
using System.Windows.Media;

namespace Obronex.Meter;

static class RoundedSurface
{
	internal static void Apply(FrameworkElement element, double radius = 12)
	{
		element.ClipToBounds = true;
		void SetClip()
		{
			if (element.ActualWidth > 0 && element.ActualHeight > 0)
				element.Clip = new RectangleGeometry(new Rect(0, 0, element.ActualWidth, element.ActualHeight), radius, radius);
		}
		element.SizeChanged += (_, _) => SetClip();
		element.Loaded += (_, _) => SetClip();
	}
}
