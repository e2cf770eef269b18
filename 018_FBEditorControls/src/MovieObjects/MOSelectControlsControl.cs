/*
 * Routed event arguments that carry which MOBaseControlActionKind an action was. The kind is fixed
 * in the constructor and can be read but not set from outside.
 */
using System.Windows;

using FBEditorControls;
using FBEditorCore;

namespace FBEditorControls.MovieObjects
{
    public class MOBaseControlActionEventArgs : RoutedEventArgs
    {
        public MOBaseControlActionKind Kind
        {
            get;
            private set;
        }

        public bool Result { get; private set; }

        public MOBaseControlActionEventArgs(RoutedEvent id, MOBaseControlActionKind kind)
            : base(id)
        {
            this.Kind = kind;
        }
    }
}
