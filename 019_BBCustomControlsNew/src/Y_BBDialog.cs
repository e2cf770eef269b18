using PrideVex;
using System;
using System.Reflection;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using BBLogLibraryCore;

namespace BBCustomControlsNew
{
    /// <summary>
    /// Clasa pentru customizarea optiunilor pentru dialog
    /// </summary>
    public class BBDialogOptions : BBDialogBaseOptions
    {
        //Definim mesajul care va fi afisat
        public string Text = "";

        //Definim butoanele dialogului
        public BBMessageBoxButtons Buttons;

        //Definim iconita dialogului
        public BBMessageBoxIcon Icon;

        //Definim butonul implicit
        public BBMessageBoxButton DefaultButton;

        //Definim numele butoanelor
        public string Button1Name;
        public string Button2Name;
        public string Button3Name;

        //Definim stilurile butoanelor
        public BBMessageBoxButtonStyle? Button1Style;
        public BBMessageBoxButtonStyle? Button2Style;
        public BBMessageBoxButtonStyle? Button3Style;

        //Definim stilurile butoanelor custom, daca store este definit atunci nu se va mai tine cont de valoarea celalalta (ex: Button1Style)
        public Style Button1CustomStyle;    
        public Style Button2CustomStyle;
        public Style Button3CustomStyle;

        //Definim daca se afiseaza optiunea a nu se mai afisa acest mesaj
        public bool DontShowAgainVisible;

        //Definim ce text se va afisa in dreptul chexkboxului dontshowagain
        public string DontShowAgainText;

        //Definim alinierea butoanelor
        public HorizontalAlignment ButtonsAlignment = HorizontalAlignment.Right;

        //Definim latimea maxima a textului
        public double MaxTextWidth;
        /// <summary>
        /// When true, the title close button and every close without a result yield XClose. When
        /// false, they act like the last visible button.
        /// </summary>
        public bool HandleXClose;

        /// <summary>
        /// Unset fields keep these defaults: empty Text, right-aligned buttons, MaxTextWidth 0 (no
        /// limit), and null names and styles that fall back to per-layout defaults.
        /// </summary>
        public BBDialogOptions() { }
    }

    /// <summary>
    /// Clasa pentru dialog
    /// </summary>
    public class BBDialog : BBDialogBase
    {
        //Delgatii pentru intoarceri de apel
        public delegate void BeforeActionEventDelegate(BBDialogResult kind, out bool cancelAction);
        /// <summary>
        /// Handlers must assign cancelAction. Setting it to true keeps the dialog open or blocks
        /// the link.
        /// </summary>
        public delegate void BeforeNavigateEventDelegate(string navigateAction, out bool cancelAction);

        //Textul care va fi afisat
        protected TextBlock textMessage;

        //Panel pentru text
        protected StackPanel panelTextMessage;

        //CheckBox pentru DontShowAgain
        protected CheckBox cbxDontShowAgain;

        //StackPanel care gazduieste butoanele
        protected StackPanel pnlButtons;

        //Butoanele
        protected Button button1, button2, button3;

        //Controalele pentru iconite
        protected FrameworkElement ctrlInfo, ctrlError, ctrlWarning, ctrlSuccess;

        //Override pentru proprietatea Options
        internal new BBDialogOptions Options
        {
            // Shadows the base property but shares the BaseOptions storage. Returns null if
            // BaseOptions holds another options type.
            get { return BaseOptions as BBDialogOptions; }
            set { BaseOptions = value; }
        }

        //Rezultatul dialogului
        public BBDialogResult? ModalResult { get; internal set; }

        //Daca a fost bifata optiunea dontshowagain
        public bool IsDontShowAgainSet { get; internal set; }

        // Number of the button that closed the dialog: 1 to 3, or 0 for the title close button.
        private int clickedButton;

        //Intorcatorul de apel in momentul excutiei actiunii
        public BeforeActionEventDelegate BeforeActionEvent { get; set; }

        //Intorcatorul de apel in momentul excutiei navigate
        public BeforeNavigateEventDelegate BeforeNavigateEvent { get; set; }

        // Takes its own style (the message layout) from Themes/Generic.xaml.
        static BBDialog()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BBDialog), new FrameworkPropertyMetadata(typeof(BBDialog)));
        }

        /// <summary>
        /// Starts with default options so Options is set before the template is applied.
        /// </summary>
        public BBDialog()
        {
            Options = new BBDialogOptions();
        }

        public BBDialog(BBDialogOptions opt)
        {
            Options = opt;
        }

        //Metoda care se executa la click pe unul dintre butoane
        protected void OnButtonClick(object sender, RoutedEventArgs e)
        {
            // Read before the result is decided, so the checkbox state is recorded even when
            // BeforeActionEvent later cancels.
            IsDontShowAgainSet = cbxDontShowAgain.IsChecked.Value;
            clickedButton = sender == button1 ? 1 : sender == button2 ? 2 : sender == button3 ? 3 : 0;

            //Daca butonul pentru close din titlu este activ (Options.HandleXClose==false) si s-a apasat butonul pentru close titlu atunci nu se
            //tine cont de optiunile de mai sus, rezultatul final va fi XClose
            if (Options.HandleXClose && sender == btnClose)
                ModalResult = BBDialogResult.XClose;
            else
            {
                //ex 1 se apasa butonul Abort atunci sender == button1
                //ex 2 se apasa butonul YesOnly atunci sender == button1
                //ex 3 se apasa butonul Retry atunci sender == button2 => optiunile pentru separarea textului sunt Abort Retry Ignore si Retry Cancel
                //ex 4 se apasa butonul Cancel atunci sender == button2
                //ex 5 se apasa butonul No atunci sender == button2 => optiunile pentru separarea textului sunt Yes/No si Yes/No/Cancel
                //ex 6 se apasa butonul Cancel atunci sender == button3
                switch (Options.Buttons)
                {
                    // In multi-button layouts, any sender other than button1 or button2 falls to
                    // the last choice: Ignore, Cancel or No. This includes the title close button
                    // when HandleXClose is false.
                    case BBMessageBoxButtons.AbortRetryIgnore: //Abort, Retry, Ignore
                        if (sender == button1) ModalResult = BBDialogResult.Abort;
                        else if (sender == button2) ModalResult = BBDialogResult.Retry;
                        else ModalResult = BBDialogResult.Ignore;
                        break;
                    // Single-button layouts ignore the sender, so the title close button also
                    // yields Close or OK.
                    case BBMessageBoxButtons.Close: //Close
                        ModalResult = BBDialogResult.Close;
                        break;
                    case BBMessageBoxButtons.OK: //OK
                        ModalResult = BBDialogResult.OK;
                        break;
                    case BBMessageBoxButtons.OKCancel: //OK / Cancel
                        if (sender == button1) ModalResult = BBDialogResult.OK;
                        else ModalResult = BBDialogResult.Cancel;
                        break;
                    case BBMessageBoxButtons.RetryCancel: //Retry / Cancel
                        if (sender == button1) ModalResult = BBDialogResult.Retry;
                        else ModalResult = BBDialogResult.Cancel;
                        break;
                    case BBMessageBoxButtons.YesNo: //Yes / No
                        if (sender == button1) ModalResult = BBDialogResult.Yes;
                        else ModalResult = BBDialogResult.No;
                        break;
                    case BBMessageBoxButtons.YesNoCancel: //Yes / No / Cancel
                        if (sender == button1) ModalResult = BBDialogResult.Yes;
                        else if (sender == button2) ModalResult = BBDialogResult.No;
                        else ModalResult = BBDialogResult.Cancel;
                        break;
                }
            }

            //Daca exista intorcator de apel atunci il executam si verificam daca s-a anulat actiunea
            bool cancelAction = false;

            // Relies on the switch above having set ModalResult, so Buttons must be one of the
            // listed layouts. A cancelled action resets ModalResult to null and leaves the window
            // open, so the next close attempt goes through OnClosing again.
            BeforeActionEvent?.Invoke(ModalResult.Value, out cancelAction);

            //Daca actiunea a fost anulata atunci continuam dialogul
            if (cancelAction)
                ModalResult = null;
            //Daca s-a continuat actiunea se inchide dialogul
            else
                Close();
        }

        //Metoda care se executa la click pe un text care contine linkuri
        protected bool NavigateCallback(string link)
        {
            // With no handler subscribed the link proceeds. Returns true only when the handler
            // vetoes navigation.
            bool cancelAction = false;

            BeforeNavigateEvent?.Invoke(link, out cancelAction);

            return cancelAction;
        }

        //Meotda care intoarce stilul pentru buton
        private static Style GetButtonStyle(BBMessageBoxButtonStyle? customStyle, Style customBtnStyle, BBMessageBoxButtonStyle style)
        {
            //Daca stilul cutomizat pentru buton este definit intotdeauna se returneaza acestua indiferent de alte optiuni
            if (customBtnStyle != null)
                return customBtnStyle;

            //Se poate suprascrie valoarea default cu valoarea trimisa in Options
            if (customStyle != null)
                style = customStyle.Value;

            //Returneaza stilul dorit ca si resursa aplicatie, daca nu se gaseste atunci se va intoarce nul
            string resourceName;
            // Precedence is the custom Style first, then the enum value from Options, then the
            // per-button default the caller passes.
            switch (style)
            {
                case BBMessageBoxButtonStyle.Gray:
                    resourceName = "BBDialogBtnGray";
                    break;
                case BBMessageBoxButtonStyle.Warning:
                    resourceName = "BBDialogBtnWarning";
                    break;
                default:
                    resourceName = "BBDialogBtnNormal";
                    break;
            }

            // Looked up only in application resources. A missing key returns null, which leaves
            // the button on its default WPF style.
            return Application.Current.Resources[resourceName] as Style;
        }

        //Metoda apelata la aplicarea stilului
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            //Asociem fiecare control dupa nume
            //Aplicam stil pentru a putem accesa controalele din interior de la sablonul definit
            ContentPresenter cp = Template.FindName("PART_Content", this) as ContentPresenter;
            // The content template must be applied now, before layout. Otherwise the named
            // children below are not yet in the visual tree and the lookups return null.
            cp.ApplyTemplate();

            //in partea de jos
            panelTextMessage = BBUtils.FindChild<StackPanel>(cp, "panelTextMessage");
            // The template must supply every one of these names, because the code below uses them
            // all without null checks.
            textMessage = BBUtils.FindChild<TextBlock>(cp, "textMessage");
            cbxDontShowAgain = BBUtils.FindChild<CheckBox>(cp, "cbxDontShowAgain");
            pnlButtons = BBUtils.FindChild<StackPanel>(cp, "pnlButtons");
            button1 = BBUtils.FindChild<Button>(cp, "button1");
            button2 = BBUtils.FindChild<Button>(cp, "button2");
            button3 = BBUtils.FindChild<Button>(cp, "button3");

            //in interior
            ctrlInfo = BBUtils.FindChild<FrameworkElement>(cp, "ctrlInfo");
            ctrlError = BBUtils.FindChild<FrameworkElement>(cp, "ctrlError");
            ctrlWarning = BBUtils.FindChild<FrameworkElement>(cp, "ctrlWarning");
            ctrlSuccess = BBUtils.FindChild<FrameworkElement>(cp, "ctrlSuccess");

            //Aplicam comportamentul pentru butoane
            btnClose.Click += OnButtonClick;
            // btnClose comes from the base class and shares this handler. The HandleXClose test in
            // OnButtonClick tells it apart.
            button1.Click += OnButtonClick;
            button2.Click += OnButtonClick;
            button3.Click += OnButtonClick;


            //Aditie pentru a suporta bonduri
            BBUtils.ProcessTextStyling(textMessage.Inlines, Options.Text, NavigateCallback);

            //Afiseaza optinuea dontshowagain in dialog
            cbxDontShowAgain.Visibility = Options.DontShowAgainVisible ? Visibility.Visible : Visibility.Collapsed;
            // Null or empty text falls back to the localized resource string.
            if (string.IsNullOrEmpty(Options.DontShowAgainText))
                cbxDontShowAgain.Content = Properties.Resources.Dont_show_this_again;
            else
                cbxDontShowAgain.Content = Options.DontShowAgainText;

            // Zero or negative leaves the panel width unconstrained.
            if (Options.MaxTextWidth > 0)
            {
                panelTextMessage.MaxWidth = Options.MaxTextWidth;
            }

            pnlButtons.HorizontalAlignment = Options.ButtonsAlignment;

            // At most one icon shows. None, or any other value, hides all four.
            ctrlInfo.Visibility = (Options.Icon == BBMessageBoxIcon.Information ? Visibility.Visible : Visibility.Collapsed);
            ctrlError.Visibility = (Options.Icon == BBMessageBoxIcon.Error ? Visibility.Visible : Visibility.Collapsed);
            ctrlWarning.Visibility = (Options.Icon == BBMessageBoxIcon.Warning ? Visibility.Visible : Visibility.Collapsed);
            ctrlSuccess.Visibility = (Options.Icon == BBMessageBoxIcon.Success ? Visibility.Visible : Visibility.Collapsed);

            //Ascundem toate butoanele
            button1.Visibility = button2.Visibility = button3.Visibility = Visibility.Collapsed;

            //Configuram fiecare buton (numele lui, daca e vizibil, click and:e) in functie de parametri
            switch (Options.Buttons)
            {
                // All three buttons were collapsed above, so each case shows only its own. A
                // Buttons value not listed here leaves none visible.
                case BBMessageBoxButtons.AbortRetryIgnore: //Abort, Retry, Ignore
                    // Only null falls back to the localized name. An empty string shows a blank
                    // button.
                    button1.Content = Options.Button1Name ?? Properties.Resources.Abort;
                    button1.Style = GetButtonStyle(Options.Button1Style, Options.Button1CustomStyle, BBMessageBoxButtonStyle.Warning);
                    button1.Visibility = Visibility.Visible;
                    button1.IsDefault = true;

                    button2.Content = Options.Button2Name ?? Properties.Resources.Retry;
                    button2.Style = GetButtonStyle(Options.Button2Style, Options.Button2CustomStyle, BBMessageBoxButtonStyle.Normal);
                    button2.Visibility = Visibility.Visible;

                    button3.Content = Options.Button3Name ?? Properties.Resources.Ignore;
                    button3.Style = GetButtonStyle(Options.Button3Style, Options.Button3CustomStyle, BBMessageBoxButtonStyle.Gray);
                    button3.Visibility = Visibility.Visible;
                    button3.IsCancel = true;
                    break;

                // Enter clicks the IsDefault button and Esc the IsCancel one. Single-button
                // layouts give both keys to button1.
                case BBMessageBoxButtons.Close:
                    button1.Content = Options.Button1Name ?? Properties.Resources.Close;
                    button1.Style = GetButtonStyle(Options.Button1Style, Options.Button1CustomStyle, BBMessageBoxButtonStyle.Gray);
                    button1.Visibility = Visibility.Visible;
                    button1.IsCancel = true;
                    button1.IsDefault = true;
                    break;

                case BBMessageBoxButtons.OK:
                    button1.Content = Options.Button1Name ?? Properties.Resources.Ok;
                    button1.Style = GetButtonStyle(Options.Button1Style, Options.Button1CustomStyle, BBMessageBoxButtonStyle.Normal);
                    button1.Visibility = Visibility.Visible;
                    button1.IsCancel = true;
                    button1.IsDefault = true;
                    break;

                case BBMessageBoxButtons.OKCancel:
                    button1.Content = Options.Button1Name ?? Properties.Resources.Ok;
                    button1.Style = GetButtonStyle(Options.Button1Style, Options.Button1CustomStyle, BBMessageBoxButtonStyle.Normal);
                    button1.Visibility = Visibility.Visible;
                    button1.IsDefault = true;

                    button2.Content = Options.Button2Name ?? Properties.Resources.Cancel;
                    button2.Style = GetButtonStyle(Options.Button2Style, Options.Button2CustomStyle, BBMessageBoxButtonStyle.Gray);
                    button2.Visibility = Visibility.Visible;
                    button2.IsCancel = true;
                    break;

                case BBMessageBoxButtons.RetryCancel:
                    button1.Content = Options.Button1Name ?? Properties.Resources.Retry;
                    button1.Style = GetButtonStyle(Options.Button1Style, Options.Button1CustomStyle, BBMessageBoxButtonStyle.Normal);
                    button1.Visibility = Visibility.Visible;
                    button1.IsDefault = true;

                    button2.Content = Options.Button2Name ?? Properties.Resources.Cancel;
                    button2.Style = GetButtonStyle(Options.Button2Style, Options.Button2CustomStyle, BBMessageBoxButtonStyle.Gray);
                    button2.Visibility = Visibility.Visible;
                    button2.IsCancel = true;
                    break;

                case BBMessageBoxButtons.YesNo:
                    button1.Content = Options.Button1Name ?? Properties.Resources.Yes;
                    button1.Style = GetButtonStyle(Options.Button1Style, Options.Button1CustomStyle, BBMessageBoxButtonStyle.Normal);
                    button1.Visibility = Visibility.Visible;
                    button1.IsDefault = true;

                    button2.Content = Options.Button2Name ?? Properties.Resources.No;
                    button2.Style = GetButtonStyle(Options.Button2Style, Options.Button2CustomStyle, BBMessageBoxButtonStyle.Gray);
                    button2.Visibility = Visibility.Visible;
                    button2.IsCancel = true;
                    break;

                case BBMessageBoxButtons.YesNoCancel:
                    button1.Content = Options.Button1Name ?? Properties.Resources.Yes;
                    button1.Style = GetButtonStyle(Options.Button1Style, Options.Button1CustomStyle, BBMessageBoxButtonStyle.Normal);
                    button1.Visibility = Visibility.Visible;
                    button1.IsDefault = true;

                    button2.Content = Options.Button2Name ?? Properties.Resources.No;
                    button2.Style = GetButtonStyle(Options.Button2Style, Options.Button2CustomStyle, BBMessageBoxButtonStyle.Normal);
                    button2.Visibility = Visibility.Visible;

                    button3.Content = Options.Button3Name ?? Properties.Resources.Cancel;
                    button3.Style = GetButtonStyle(Options.Button3Style, Options.Button3CustomStyle, BBMessageBoxButtonStyle.Gray);
                    button3.Visibility = Visibility.Visible;
                    button3.IsCancel = true;
                    break;
            }

            //Defineste butonul implicit
            switch (Options.DefaultButton)
            {
                // Only moves keyboard focus. IsDefault and IsCancel keep the assignments made
                // above.
                case BBMessageBoxButton.Button1:
                    button1.Focus();
                    break;
                case BBMessageBoxButton.Button2:
                    button2.Focus();
                    break;
                case BBMessageBoxButton.Button3:
                    button3.Focus();
                    break;
            }
        }

        //Definem evenimentul de OnClosing al unui dialog
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);

            //Daca nu exista rezultat atunci inchidem dialogul cu ce a trimis userul (e.g X, Alt+F4, double click pe icon, context menu close)
            if (!ModalResult.HasValue)
            {
                // Every close without a result (X, Alt+F4, system menu) is cancelled here and
                // rerun through ManualClose. The window only finishes closing once ModalResult
                // holds a value.
                e.Cancel = true;
                ManualClose();
            }
        }

        //Metoda pentru inchidere manuala
        public void ManualClose()
        {
            // Deferred because Close cannot be called while the window is still inside its Closing
            // event. Running later lets the cancelled close finish first.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Button wantedButton = null;
                // The title button is picked under HandleXClose. Otherwise the last visible one is
                // picked: button3, then button2, then button1. IsVisible is false for collapsed
                // buttons.
                if (Options.HandleXClose)
                    wantedButton = btnClose;
                else if (button3.IsVisible)
                    wantedButton = button3;
                else if (button2.IsVisible)
                    wantedButton = button2;
                else
                    wantedButton = button1;

                // Null event args are acceptable because OnButtonClick never reads them.
                OnButtonClick(wantedButton, null);
            }));
        }

        //Metoda pentru afisare efectiva
        public static BBDialogResult Show(string Text,
            string Caption = "",
            BBMessageBoxButtons Buttons = BBMessageBoxButtons.OK,
            BBMessageBoxIcon icon = BBMessageBoxIcon.None,
            Window owner = null)
        {
            // Only Owner, Text, Caption, Buttons and Icon are set. Every other option keeps its
            // default, including BringToFront true.
            return Show(new BBDialogOptions
            {
                Owner = owner,
                Text = Text,
                Caption = Caption,
                Buttons = Buttons,
                Icon = icon
            });
        }

        public static BBDialogResult Show(string Text, string Caption, Window Owner)
        {
            return Show(Text, Caption, owner: Owner);
        }

        /// <summary>
        /// Names the buttons of the layout from buttonNames and shows the "don't show again" box when
        /// chkDontAskNext is set. Result is the number of the button pressed (1 to 3, 0 for the title
        /// close button); DoNotAskChecked is the state of the box.
        /// </summary>
        public static (int Result, bool DoNotAskChecked) Show(string Text, string Caption, string[] buttonNames,
            BBMessageBoxButtons Buttons, BBMessageBoxIcon icon, Window owner, bool chkDontAskNext)
        {
            var dialog = Create(new BBDialogOptions
            {
                Owner = owner,
                Text = Text,
                Caption = Caption,
                Buttons = Buttons,
                Icon = icon,
                Button1Name = buttonNames.Length > 0 ? buttonNames[0] : null,
                Button2Name = buttonNames.Length > 1 ? buttonNames[1] : null,
                Button3Name = buttonNames.Length > 2 ? buttonNames[2] : null,
                DontShowAgainVisible = chkDontAskNext
            });
            dialog.ShowDialog();
            return (dialog.clickedButton, dialog.IsDontShowAgainSet);
        }

        //Metoda pentru afisare
        public static BBDialogResult Show(BBDialogOptions Options)
        {
            //Verificam ce a transmis user
            BBLog.Info(MethodBase.GetCurrentMethod(), "Caption: '{0}', Buttons: {1}, Text: '{2}'", Options.Caption, Options.Buttons, Options.Text);

            //Cream dialogul
            var dialogResult = Create(Options);
            // Blocks until the window closes. If ModalResult is still null afterwards, the result
            // becomes the BBDialogResult member whose integer value is 2.
            dialogResult.ShowDialog();

            //Verificam ce a raspuns userul
            BBDialogResult result = (BBDialogResult)(dialogResult.ModalResult == null ? 2 : (int)dialogResult.ModalResult);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, result {0}", result);

            //si intoarcem rezulatul catre aplicatia initiala
            return result;
        }

        //Metoda pentru crearea efectiva
        public static BBDialog Create(string Text, string Caption = "",
            BBMessageBoxButtons Buttons = BBMessageBoxButtons.OK,
            BBMessageBoxIcon Icon = BBMessageBoxIcon.None,
            Window owner = null)
        {
            return Create(new BBDialogOptions
            {
                Owner = owner,
                Text = Text,
                Caption = Caption,
                Buttons = Buttons,
                Icon = Icon
            });
        }

        //Metoda pentru creare
        public static BBDialog Create(BBDialogOptions Options)
        {
            //Instantiem dialogul
            BBDialog dialog = new BBDialog
            {
                //Trimitem informatiile catre dialog
                Title = Options.Caption,
                Topmost = (Options.BringToFront || Options.Topmost),
                Options = Options
            };

            // Topmost is true when BringToFront or Topmost is set. Since BringToFront defaults to
            // true, dialogs are topmost unless both are cleared. The dialog is returned unshown.
            return dialog;
        }
    }

    public class BBDialogBaseOptions
    {
        public string Caption = "";
        public bool BringToFront = true;
        public bool SetParentModalDialogVisible = true;

        public Window Owner;
        public bool? HideTitle;
        public bool Topmost;
        public bool KeepShowInTaskbar;
    }

}
