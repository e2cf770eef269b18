/*
 * Templated side-panel dialogs built on the FBexDialogBase show/hide event model. SideDialogBase
 * exposes header, note and layout values as dependency properties for its default style, turns
 * VerticalContentAlignment into three row lengths, and wires an optional CloseButton to Cancel.
 * SideDialogWithButtons sets up to two template buttons from a SideDialogButtons mode, optional
 * captions and a cancel flag. A click hides the dialog and raises the event kind stored in the
 * button's Tag. Button state set before the template exists is kept in fields and applied in
 * OnApplyTemplate.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FBEditorControls
{
    public class SideDialogBase : FBexDialogBase
    {
        #region Dependency properties

        public static readonly DependencyProperty NoteProperty =
            DependencyProperty.Register("Note", typeof(string), typeof(SideDialogBase));

        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register("Header", typeof(string), typeof(SideDialogBase));

        public static readonly DependencyProperty HeaderIconProperty =
            DependencyProperty.Register("HeaderIcon", typeof(string), typeof(SideDialogBase));

        public static readonly DependencyProperty HeaderIconFontSizeProperty =
            DependencyProperty.Register("HeaderIconFontSize", typeof(double), typeof(SideDialogBase));

        public static readonly DependencyProperty HeaderIconFontFamilyProperty =
            DependencyProperty.Register("HeaderIconFontFamily", typeof(FontFamily), typeof(SideDialogBase));

        public static readonly DependencyProperty HeaderPathVisibilityProperty =
            DependencyProperty.Register("HeaderPathVisibility", typeof(Visibility), typeof(SideDialogBase), new PropertyMetadata(Visibility.Collapsed));

        public static readonly DependencyProperty HeaderPathStyleProperty =
            DependencyProperty.Register("HeaderPathStyle", typeof(Style), typeof(SideDialogBase));

        public static readonly DependencyProperty HeaderPathWidthProperty =
            DependencyProperty.Register("HeaderPathWidth", typeof(double), typeof(SideDialogBase));

        public static readonly DependencyProperty PanelOpacityProperty =
            DependencyProperty.Register("PanelOpacity", typeof(double), typeof(SideDialogBase));

        /// <summary>
        /// The three default lengths, 0*, 1* and 0*, equal the Stretch case of
        /// VerticalContentAlignmentChanged. They must match, because a property-changed callback
        /// does not run for the default value, Stretch.
        /// </summary>
        public static readonly DependencyProperty SpaceTopGridLengthProperty =
            DependencyProperty.Register("SpaceTopGridLength", typeof(GridLength), typeof(SideDialogBase), new PropertyMetadata(new GridLength(0, GridUnitType.Star)));

        public static readonly DependencyProperty ContentGridLengthProperty =
            DependencyProperty.Register("ContentGridLength", typeof(GridLength), typeof(SideDialogBase), new PropertyMetadata(new GridLength(1, GridUnitType.Star)));

        public static readonly DependencyProperty SpaceBottomGridLengthProperty =
            DependencyProperty.Register("SpaceBottomGridLength", typeof(GridLength), typeof(SideDialogBase), new PropertyMetadata(new GridLength(0, GridUnitType.Star)));

        public string Note
        {
            get { return (string)GetValue(SideDialogBase.NoteProperty); }
            set { SetValue(SideDialogBase.NoteProperty, value); }
        }

        public string Header
        {
            get { return (string)GetValue(SideDialogBase.HeaderProperty); }
            set { SetValue(SideDialogBase.HeaderProperty, value); }
        }

        public string HeaderIcon
        {
            get { return (string)GetValue(SideDialogBase.HeaderIconProperty); }
            set { SetValue(SideDialogBase.HeaderIconProperty, value); }
        }

        /// <summary>
        /// Lets XAML give this value in font-size syntax, including units such as pt.
        /// </summary>
        [TypeConverter(typeof(FontSizeConverter))]
        public double HeaderIconFontSize
        {
            get { return (double)GetValue(SideDialogBase.HeaderIconFontSizeProperty); }
            set { SetValue(SideDialogBase.HeaderIconFontSizeProperty, value); }
        }

        [TypeConverter(typeof(System.Windows.Media.FontFamilyConverter))]
        public FontFamily HeaderIconFontFamily
        {
            get { return (FontFamily)GetValue(SideDialogBase.HeaderIconFontFamilyProperty); }
            set { SetValue(SideDialogBase.HeaderIconFontFamilyProperty, value); }
        }

        public Visibility HeaderPathVisibility
        {
            get { return (Visibility)GetValue(SideDialogBase.HeaderPathVisibilityProperty); }
            set { SetValue(SideDialogBase.HeaderPathVisibilityProperty, value); }
        }

        public Style HeaderPathStyle
        {
            get { return (Style)GetValue(SideDialogBase.HeaderPathStyleProperty); }
            set { SetValue(SideDialogBase.HeaderPathStyleProperty, value); }
        }

        public double HeaderPathWidth
        {
            get { return (double)GetValue(SideDialogBase.HeaderPathWidthProperty); }
            set { SetValue(SideDialogBase.HeaderPathWidthProperty, value); }
        }

        public double PanelOpacity
        {
            get { return (double)GetValue(SideDialogBase.PanelOpacityProperty); }
            set { SetValue(SideDialogBase.PanelOpacityProperty, value); }
        }

        public GridLength SpaceTopGridLength
        {
            get { return (GridLength)GetValue(SideDialogBase.SpaceTopGridLengthProperty); }
            set { SetValue(SideDialogBase.SpaceTopGridLengthProperty, value); }
        }

        public GridLength ContentGridLength
        {
            get { return (GridLength)GetValue(SideDialogBase.ContentGridLengthProperty); }
            set { SetValue(SideDialogBase.ContentGridLengthProperty, value); }
        }

        public GridLength SpaceBottomGridLength
        {
            get { return (GridLength)GetValue(SideDialogBase.SpaceBottomGridLengthProperty); }
            set { SetValue(SideDialogBase.SpaceBottomGridLengthProperty, value); }
        }

        #endregion Dependency properties

        /// <summary>
        /// Binds the type to a default style keyed by SideDialogBase, and makes
        /// VerticalContentAlignment default to Stretch with a callback that re-splits the row
        /// lengths.
        /// </summary>
        static SideDialogBase()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SideDialogBase), new FrameworkPropertyMetadata(typeof(SideDialogBase)));
            Control.VerticalContentAlignmentProperty.OverrideMetadata(typeof(SideDialogBase),
                new FrameworkPropertyMetadata(VerticalAlignment.Stretch, VerticalContentAlignmentChanged));
        }

        /// <summary>
        /// Maps the alignment onto a spacer, content, spacer split. When these lengths size grid
        /// rows, the star spacers share the leftover height and an Auto content row takes only what
        /// it needs. Top puts all the slack below, Bottom puts it all above, Center halves it, and
        /// Stretch gives it all to the content.
        /// </summary>
        private static void VerticalContentAlignmentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SideDialogBase control = d as SideDialogBase;
            switch ((VerticalAlignment)e.NewValue)
            {
                case VerticalAlignment.Top:
                    control.SpaceTopGridLength = new GridLength(0, GridUnitType.Star);
                    control.ContentGridLength = GridLength.Auto;
                    control.SpaceBottomGridLength = new GridLength(1, GridUnitType.Star);
                    break;
                case VerticalAlignment.Center:
                    control.SpaceTopGridLength = new GridLength(1, GridUnitType.Star);
                    control.ContentGridLength = GridLength.Auto;
                    control.SpaceBottomGridLength = new GridLength(1, GridUnitType.Star);
                    break;
                case VerticalAlignment.Stretch:
                    control.SpaceTopGridLength = new GridLength(0, GridUnitType.Star);
                    control.ContentGridLength = new GridLength(1, GridUnitType.Star);
                    control.SpaceBottomGridLength = new GridLength(0, GridUnitType.Star);
                    break;
                case VerticalAlignment.Bottom:
                    control.SpaceTopGridLength = new GridLength(1, GridUnitType.Star);
                    control.ContentGridLength = GridLength.Auto;
                    control.SpaceBottomGridLength = new GridLength(0, GridUnitType.Star);
                    break;
            }

        }

        /// <summary>
        /// A template without a CloseButton is allowed. The click goes through OnAction, so Cancel
        /// is raised once and the collapse does not raise a second one.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            Button closeButton = this.Template.FindName("CloseButton", this) as Button;
            if (closeButton != null)
            {
                closeButton.Click += (d, e) =>
                {
                    OnAction(FBexDialogEventKind.Cancel);
                };
            }
        }
    }

    /// <summary>
    /// Adds two configurable action buttons. Enabled flags and captions may be set before the
    /// template is applied; they are stored and pushed to the buttons once OnApplyTemplate finds
    /// them.
    /// </summary>
    public class SideDialogWithButtons : SideDialogBase
    {
        private bool _Button1Enabled = true;
        public bool Button1Enabled
        {
            get
            {
                return _Button1Enabled;
            }
            set
            {
                _Button1Enabled = value;
                // Null until OnApplyTemplate runs; the stored flag is applied there.
                if (button1 != null)
                {
                    button1.IsEnabled = _Button1Enabled;
                }
            }
        }
        private bool _Button2Enabled = true;
        public bool Button2Enabled
        {
            get
            {
                return _Button2Enabled;
            }
            set
            {
                _Button2Enabled = value;
                if (button2 != null)
                {
                    button2.IsEnabled = _Button2Enabled;
                }
            }
        }

        private string[] buttonNames;

        /// <summary>
        /// Replacing the captions re-runs UpdateButtons, which leaves buttons that are not yet
        /// found untouched. Index 0 captions button1 and index 1 captions button2, so the array
        /// needs two items whenever the second button is configured.
        /// </summary>
        public string[] ButtonNames
        {
            get { return buttonNames; }
            set
            {
                buttonNames = value;
                UpdateButtons();
            }
        }


        private Button button1;
        private Button button2;
        private StackPanel pnlButtons;
        private Border borderNote;
        private bool showCancelButton;
        private SideDialogButtons buttons;

        /// <summary>
        /// Only stores the settings; the buttons are configured when the template is applied.
        /// </summary>
        public SideDialogWithButtons(SideDialogButtons buttons, string[] buttonNames = null, bool showCancelButton = false)
        {
            this.showCancelButton = showCancelButton;
            this.buttons = buttons;
            this.buttonNames = buttonNames;
        }


        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();


            // The template must supply Buttons named button1 and button2. Both are dereferenced
            // right away, and each gets the enabled flag stored by its property.
            button1 = this.Template.FindName("button1", this) as Button;
            button1.IsEnabled = _Button1Enabled;
            button2 = this.Template.FindName("button2", this) as Button;
            button2.IsEnabled = _Button2Enabled;

            pnlButtons = this.Template.FindName("pnlButtons", this) as StackPanel;
            borderNote = this.Template.FindName("borderNote", this) as Border;

            // Both buttons share one handler; the Tag set in UpdateButton tells them apart.
            button1.Click += Button_Click;
            button2.Click += Button_Click;

            // Runs again now that the buttons exist, since any earlier call found them null.
            UpdateButtons();
        }

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			var btn = sender as Button;
			// Unboxes the FBexDialogEventKind stored by UpdateButton. OnAction then hides the
			// dialog and raises that kind as the Action event.
			OnAction((FBexDialogEventKind)btn.Tag);
		}

		/// <summary>
		/// Skips a missing button. Making a button visible also shows pnlButtons, so the panel
		/// appears once at least one button is configured.
		/// </summary>
		private void UpdateButton(Button btn, string caption, FBexDialogEventKind kind, bool isDefault = false)
		{
			if (btn != null)
			{
				btn.Content = caption;
				btn.Tag = kind;
				btn.IsDefault = isDefault;
				btn.Visibility = Visibility.Visible;
				pnlButtons.Visibility = Visibility.Visible;
			}
		}
        /// <summary>
        /// Only the two listed modes touch the buttons, and they only ever make them visible. Other
        /// values leave the buttons as the template defines them.
        /// </summary>
        private void UpdateButtons()
        {
            switch (buttons)
            {
                case SideDialogButtons.OkCancel:
                    // button1 becomes the default button, so Enter triggers Ok.
                    UpdateButton(button1, buttonNames != null ? buttonNames[0] : Properties.Resources.OK,
                        FBexDialogEventKind.Ok, true);
                    // In OkCancel mode the second button is configured only when showCancelButton
                    // was passed; otherwise it is left as the template defines it.
                    if (showCancelButton)
                    {
                        UpdateButton(button2, buttonNames != null ? buttonNames[1] : Properties.Resources.CANCEL_U,
                            FBexDialogEventKind.Cancel);
                        // The style is looked up by key in the application resources after
                        // UpdateButton; in OkCustom mode the same button gets FBXButton instead.
                        if (button2 != null)
                            button2.Style = Application.Current.Resources["FBexBtnGray"] as Style; 
                    }
                    break;
                case SideDialogButtons.OkCustom:
                    UpdateButton(button1, buttonNames != null ? buttonNames[0] : Properties.Resources.OK, 
                        FBexDialogEventKind.Ok, true);
                    // OkCustom always shows the second button. It still raises Cancel, with its
                    // caption taken from buttonNames[1] if captions were given.
                    UpdateButton(button2, buttonNames != null ? buttonNames[1] : Properties.Resources.CANCEL_U, 
                        FBexDialogEventKind.Cancel);
                    if (button2 != null)
                        button2.Style = Application.Current.Resources["FBXButton"] as Style;
                    break;
                default:
                    break;
            }
        }

    }
}
