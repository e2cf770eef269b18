using System.Windows;

namespace FBProEditorUI.Controls
{
    /// <summary>
    /// Videoコントロールでのイベント情報
    /// </summary>
    public class VideoTimeEventArgs : RoutedEventArgs
    {
        /// <summary>
        /// 時刻
        /// </summary>
        public double Time { get; private set; }

        /// <summary>
        /// インスタンスの初期化を行う。
        /// </summary>
        /// <param name="id">ルーテッドイベント情報</param>
        /// <param name="time">時刻</param>
        public VideoTimeEventArgs( RoutedEvent id, double time )
            :
            base( id )
        {
            // Stored unchanged; no range or unit check is done here, so the raiser defines both.
            this.Time = time;
        }
    }
}
