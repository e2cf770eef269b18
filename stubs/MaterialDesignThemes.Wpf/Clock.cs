// Stands in for MaterialDesignThemes.Wpf.Clock: a time picker. It shows the time and a grid of
// choices (hours, then minutes in steps of 5); a choice sets that part of Time and raises
// ClockChoiceMadeEvent; with DisplayAutomation Cycle it then moves on to the other part
// (template in Themes/Generic.xaml).
using System;
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf
{
    public enum ClockDisplayMode
    {
        Hours,
        Minutes
    }

    public enum ClockDisplayAutomation
    {
        None,
        Cycle
    }

    public class ClockChoiceMadeEventArgs : RoutedEventArgs
    {
        public ClockChoiceMadeEventArgs(RoutedEvent routedEvent, ClockDisplayMode mode) : base(routedEvent)
        {
            Mode = mode;
        }

        /// <summary>The part of the time that was chosen.</summary>
        public ClockDisplayMode Mode { get; }
    }

    public delegate void ClockChoiceMadeEventHandler(object sender, ClockChoiceMadeEventArgs e);

    [TemplatePart(Name = "PART_Choices", Type = typeof(Panel))]
    public class Clock : Control
    {
        public static readonly DependencyProperty TimeProperty =
            DependencyProperty.Register("Time", typeof(DateTime), typeof(Clock), new FrameworkPropertyMetadata(DateTime.MinValue, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty Is24HoursProperty =
            DependencyProperty.Register("Is24Hours", typeof(bool), typeof(Clock), new PropertyMetadata(false, (d, e) => ((Clock)d).ShowChoices()));

        public static readonly DependencyProperty DisplayModeProperty =
            DependencyProperty.Register("DisplayMode", typeof(ClockDisplayMode), typeof(Clock), new PropertyMetadata(ClockDisplayMode.Hours, (d, e) => ((Clock)d).ShowChoices()));

        public static readonly DependencyProperty DisplayAutomationProperty =
            DependencyProperty.Register("DisplayAutomation", typeof(ClockDisplayAutomation), typeof(Clock), new PropertyMetadata(ClockDisplayAutomation.None));

        public static readonly RoutedEvent ClockChoiceMadeEvent =
            EventManager.RegisterRoutedEvent("ClockChoiceMade", RoutingStrategy.Bubble, typeof(ClockChoiceMadeEventHandler), typeof(Clock));

        private Panel choices;

        static Clock()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Clock), new FrameworkPropertyMetadata(typeof(Clock)));
        }

        public DateTime Time { get { return (DateTime)GetValue(TimeProperty); } set { SetValue(TimeProperty, value); } }
        public bool Is24Hours { get { return (bool)GetValue(Is24HoursProperty); } set { SetValue(Is24HoursProperty, value); } }
        public ClockDisplayMode DisplayMode { get { return (ClockDisplayMode)GetValue(DisplayModeProperty); } set { SetValue(DisplayModeProperty, value); } }
        public ClockDisplayAutomation DisplayAutomation { get { return (ClockDisplayAutomation)GetValue(DisplayAutomationProperty); } set { SetValue(DisplayAutomationProperty, value); } }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            choices = GetTemplateChild("PART_Choices") as Panel;
            ShowChoices();
        }

        /// <summary>
        /// Choices are plain buttons added to PART_Choices in order and laid out by that panel,
        /// unlike the MaterialDesignThemes Clock, which places them round a clock face.
        /// </summary>
        private void ShowChoices()
        {
            if (choices == null)
                return;
            choices.Children.Clear();
            if (DisplayMode == ClockDisplayMode.Hours)
            {
                for (int i = 0; i < (Is24Hours ? 24 : 12); i++)
                    AddChoice(Is24Hours ? i.ToString("00") : (i == 0 ? 12 : i).ToString(), i, 0);
                if (!Is24Hours)
                {
                    AddChoice("AM", -1, 0);
                    AddChoice("PM", -1, 12);
                }
            }
            else
            {
                for (int i = 0; i < 60; i += 5)
                    AddChoice(i.ToString("00"), i, 0);
            }
        }

        /// <summary>value is the hour or minute chosen (-1 for AM/PM, which sets the half of the day).</summary>
        private void AddChoice(string text, int value, int halfDay)
        {
            var button = new Button { Content = text, Margin = new Thickness(1), MinWidth = 32 };
            button.Click += (s, e) =>
            {
                DateTime t = Time;
                var mode = DisplayMode;
                if (value < 0)
                {
                    Time = t.AddHours(halfDay - (t.Hour >= 12 ? 12 : 0));
                    return;
                }
                if (mode == ClockDisplayMode.Hours)
                    Time = t.Date.AddHours(Is24Hours ? value : value + (t.Hour >= 12 ? 12 : 0)).AddMinutes(t.Minute).AddSeconds(t.Second);
                else
                    Time = t.Date.AddHours(t.Hour).AddMinutes(value).AddSeconds(t.Second);
                if (DisplayAutomation == ClockDisplayAutomation.Cycle)
                    DisplayMode = mode == ClockDisplayMode.Hours ? ClockDisplayMode.Minutes : ClockDisplayMode.Hours;
                RaiseEvent(new ClockChoiceMadeEventArgs(ClockChoiceMadeEvent, mode));
            };
            choices.Children.Add(button);
        }
    }
}
