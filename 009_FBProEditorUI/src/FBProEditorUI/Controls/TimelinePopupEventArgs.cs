/*
 * Routed event data that carries the object a timeline popup concerns and its popup kind, both set
 * only in the constructor.
 */
using FBProEditorUI.MovieObjects;
using System;
using System.Windows;

namespace FBProEditorUI.Controls
{
	public class TimelinePopupEventArgs : RoutedEventArgs
	{
		public Object Object { get; private set; }
		public TimelinePopupKind Kind { get; private set; }

		public TimelinePopupEventArgs(RoutedEvent id, Object obj, TimelinePopupKind kind)
			: base(id)
		{
			this.Object = obj;
			this.Kind = kind;
		}
	}
}
