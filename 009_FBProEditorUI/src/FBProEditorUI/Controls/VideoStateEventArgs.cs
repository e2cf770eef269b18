using System.Windows;

namespace FBProEditorUI.Controls
{
    /// <summary>
    /// Routed event data for a playback state change. Kind, Result and Data are set once at
    /// construction and are read-only to handlers.
    /// </summary>
    public class VideoStateEventArgs : RoutedEventArgs
    {
        /// <summary>
        /// 状態の種類を取得する。
        /// </summary>
        public VideoStateKind Kind { get; private set; }
        /// <summary>
        /// 操作結果を取得する。
        /// </summary>
        public bool Result { get; private set; }
        /// <summary>
        /// 受け渡すデータを取得する。
        /// </summary>
        public object Data { get; private set; }

        /// <summary>
        /// 初期化を行う。
        /// </summary>
        /// <param name="id">イベントのID。</param>
        /// <param name="kind">状態の種類。</param>
        /// <param name="result">操作結果。</param>
        /// <param name="data">渡すデータ。</param>
        public VideoStateEventArgs( RoutedEvent id, VideoStateKind kind, bool result, object data )
            :
            base( id )
        {
            // Data is stored as given and may be null; handlers cast it according to Kind.
            this.Kind = kind;
            this.Result = result;
            this.Data = data;
        }
    }
}
