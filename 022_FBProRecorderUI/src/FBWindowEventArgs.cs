using System.Windows;

namespace FBProRecorderUI
{
    //Class that is used by FBWindowEvent to stash the kind and result of the event.
    public class FBWindowEventArgs : RoutedEventArgs
    {
        public FBWindowEventKind Kind { get; private set; }
        public bool Result { get; set; }
        public object Data { get; set; }
        public FBWindowEventArgs(RoutedEvent id, FBWindowEventKind kind, object data = null)
            :base(id)
        {
            Kind = kind;
            // Result starts true, so handlers only need to set it to refuse the event.
            Result = true;
            Data = data;
        }
    }
}
