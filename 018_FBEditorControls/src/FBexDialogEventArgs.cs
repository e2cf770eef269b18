/*
 * Routed event data for the dialogs' Action event: the event kind plus two optional untyped
 * objects that a custom form may attach, all set once in the constructor.
 */
using System.Windows;

namespace FBEditorControls
{
    public class FBexDialogEventArgs : RoutedEventArgs
    {
        public FBexDialogEventKind Kind { get; private set; }
        public object CustomFormEvent { get; private set; }
        public object CustomFormData { get; private set; }

        public FBexDialogEventArgs(RoutedEvent id, FBexDialogEventKind kind, object customFormEvent = null, object customFormData = null) : base(id)
        {
            Kind = kind;
            CustomFormEvent = customFormEvent;
            CustomFormData = customFormData;
        }
    }

}
