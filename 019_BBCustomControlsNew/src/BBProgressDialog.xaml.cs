/*
 * Adds plain public fields with defaults to the shared dialog options: two strings, a range from 0
 * to 100, several flags, two alignment values of 0.5 and a visibility delay of zero.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BBLogLibraryCore;
using PrideVex;
using System.Windows.Media.Animation;

namespace BBCustomControlsNew
{
    public class BBProgressDialogOptions : BBDialogBaseOptions
    {
        public string Text = "";
        public string TextRight = "";
        public double Minimum = 0;
        public double Maximum = 100;
        public bool TextUnderProgress = false;
        public bool InfiniteProgress = false;
        public bool HandleCancel = true;
        public bool HideCancel = false;
        public bool DisableCancel = false;
        public double AlignCenterX = 0.5;
        public double AlignBottomY = 0.5;

        public TimeSpan VisibilityDelay = TimeSpan.Zero;
    }

}
