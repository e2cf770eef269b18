/*
 * Carry the data of the Timeline's two bubbling routed events. TimelineTimeEventArgs holds a time
 * and what changed; the Timeline always fills in the current playhead position.
 * TimelinePopupEventArgs holds an arbitrary object together with its kind.
 */
using FBEditorCore;
using FBTypesCore;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Panel = System.Windows.Controls.Panel;

namespace FBEditorControls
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

    public class TimelinePopupEventArgs : RoutedEventArgs
    {
        public object Object { get; private set; }
        public TimelinePopupKind Kind { get; private set; }

        public TimelinePopupEventArgs(RoutedEvent id, object obj, TimelinePopupKind kind)
            : base(id)
        {
            this.Object = obj;
            this.Kind = kind;
        }
    }
}
