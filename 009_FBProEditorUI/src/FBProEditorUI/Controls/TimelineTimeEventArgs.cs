/*
 * Routed event data that holds a timeline time and its kind, both set only in the constructor.
 */
using System.Windows;

namespace FBProEditorUI.Controls
{
	public class TimelineTimeEventArgs : RoutedEventArgs
	{
		public double Time { get; private set; }
		public TimelineTimeKind Kind { get; private set; }

		public TimelineTimeEventArgs(RoutedEvent id, double time, TimelineTimeKind kind)
			: base(id)
		{
			this.Time = time;
			this.Kind = kind;
		}
	}
}
