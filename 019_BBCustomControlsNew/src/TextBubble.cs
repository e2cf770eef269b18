namespace BBCustomControlsNew
{
    /// <summary>
    /// Named only by a "using static" in 022 MainWindow.2.cs, which takes nothing from it.
    /// </summary>
    public static class TextBubble
    {
    }
}

namespace BBCustomControlsNew.RibbonButtonExtenders
{
    /// <summary>
    /// Ribbon controls that 022 MainWindow.2.cs names in its using aliases (so they win over the
    /// System.Windows.Controls.Ribbon ones); no member of theirs is called.
    /// </summary>
    public class RibbonWindow : System.Windows.Controls.Ribbon.RibbonWindow
    {
        public enum Alignment { Left, Right }
    }

    public class RibbonCheckBox : System.Windows.Controls.Ribbon.RibbonCheckBox
    {
    }

    public class RibbonComboBox : System.Windows.Controls.Ribbon.RibbonComboBox
    {
    }
}
