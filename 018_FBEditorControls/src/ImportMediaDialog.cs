/*
 * Lets the user choose which video and audio tracks of a media file to import. The constructor
 * wraps every track in an ImportMediaInfo row, with all rows selected at first, and binds the list
 * to lvItems. Toggling a row calls back into the owning dialog, which keeps OK enabled only while
 * at least one row is selected. After the dialog closes with a true result, GetSelectedTracks
 * returns the chosen track objects in list order, with video rows before audio rows.
 */
using FBMediaInfoCore;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Syncfusion.Windows.Shared;

namespace FBEditorControls
{
    public class ImportMediaInfo : DependencyObject
    {
        public  TMediaTrackInfoCore TrackInfo;
        private ImportMediaDialog Owner;
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(ImportMediaInfo));
        /// <summary>
        /// Defaults to true. The constructor's initializers also set true, so the effective value
        /// does not change and the callback does not fire while the dialog's Items list is still
        /// unset.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register("IsSelected", typeof(bool), typeof(ImportMediaInfo), new PropertyMetadata(true, OnIsSelectedChanged));

        public ImportMediaInfo(ImportMediaDialog owner)
        {
            this.Owner = owner;
        }
        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }
        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        private static void OnIsSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as ImportMediaInfo;
            // Owner is the dialog passed to the constructor, so every change to a row is reported
            // back to that dialog.
            item.Owner.OnItemChanged(item);
        }
    }

    public partial class ImportMediaDialog : ChromelessWindow
    {
        private List<ImportMediaInfo> Items;

        public ImportMediaDialog(TFBMediaInformationCore mediaInfo)
        {
            this.InitializeComponent();
            this.AllowsTransparency = true;

            var tracks1 = mediaInfo.VideoTracks.Select(x => new ImportMediaInfo(this) { TrackInfo = x, Title = string.Format("{0} ({1})", x.mttType, x.mtfFormat), IsSelected = true });
            var tracks2 = mediaInfo.AudioTracks.Select(x => new ImportMediaInfo(this) { TrackInfo = x, Title = string.Format("{0} ({1})", x.mttType, x.mtfFormat), IsSelected = true });

            // Each row is a new object and rows compare by reference, so Union drops nothing here;
            // it only concatenates video rows followed by audio rows.
            this.Items = tracks1.Union(tracks2).ToList();
            this.lvItems.ItemsSource = this.Items;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        public void OnItemChanged(ImportMediaInfo item)
        {
            // OK stays enabled while any row is selected; unchecking the last row disables it.
            this.btnOK.IsEnabled = this.Items.Any(x => x.IsSelected);
        }

        public TMediaTrackInfoCore[] GetSelectedTracks()
        {
            // Returns the track objects themselves for the selected rows, in list order; the
            // result is empty if nothing is selected.
            return this.Items.Where(x => x.IsSelected).Select(x => x.TrackInfo).ToArray();
        }
    }
}
