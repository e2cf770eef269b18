/*
 * Hosts an SVG movie object on the editing canvas with resize, rotate and move handles, and keeps
 * its SVG fields in step with the edited MOSvg. Edit mode shows or hides the handle grid, and the
 * edit box follows the parent's scale. Property or geometry changes that affect the picture raise
 * a Changed action event for the movie object.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using FBProEditorUI.Data;
using PrideVex;
using BBLogLibraryCore;
using System.Reflection;

namespace FBProEditorUI.MovieObjects
{
	/// <summary>
	/// Interaction logic for MOSvgControl.xaml
	/// </summary>
	public partial class MOSvgControl : MOVisualBaseControl 
	{
		public MOSvg PropsSvg
		{
			get
			{
				return Props as MOSvg;
			}
		}

		public MOSvgControl(MovieObject obj) : 
			base(obj)
		{
			InitializeComponent();

			UpdateControl();

			// Move is the control itself, so dragging anywhere on it moves the object; the other
			// anchors are the handle elements.
			visualControlHandler.Anchors = new BBVisualControlAnchors
			{
				LeftTop = ctrlLeftTop,
				RightTop = ctrlRightTop,
				RightBottom = ctrlRightBottom,
				LeftBottom = ctrlLeftBottom,
				Left = ctrlLeft,
				Top = ctrlTop,
				Right = ctrlRight,
				Bottom = ctrlBottom,
				Rotate = ctrlRotate,
				Move = this
			};
		}

		protected override void IsEditModeChanged()
		{
			base.IsEditModeChanged();
			UpdateControl();
		}

		public override void StartEdit(bool StartDrag)
		{
			base.StartEdit(StartDrag);
			if (StartDrag)
			{
				// after all visual updates
				this.Dispatcher.Invoke(new Action(() =>
				{
					// Null event args stand for a synthetic mouse press, so the drag begins
					// without a real click.
					OnMouseLeftButtonDown(this, null);
				}), DispatcherPriority.Render);
			}
		}

		void UpdateControl()
		{
			gridEdit.Visibility = IsEditMode ? Visibility.Visible : Visibility.Collapsed;
		}

		protected override void UpdateResizeCursors()
		{
			base.UpdateResizeCursors();
			// Edges use 0 or 90 degrees; corners use the diagonals, with opposite corners 180
			// apart.
			ctrlLeft.Cursor = GetResizeCursor(0);
			ctrlTop.Cursor = GetResizeCursor(90);
			ctrlRight.Cursor = GetResizeCursor(0);
			ctrlBottom.Cursor = GetResizeCursor(90);
			ctrlLeftTop.Cursor = GetResizeCursor(135);
			ctrlRightTop.Cursor = GetResizeCursor(45);
			ctrlRightBottom.Cursor = GetResizeCursor(315);
			ctrlLeftBottom.Cursor = GetResizeCursor(225);
		}
		public override void SetProperties(MOBase props)
		{
			BBLog.InfoD(MethodInfo.GetCurrentMethod(), "Enter");
			base.SetProperties(props);
			UpdateResizeCursors();
			BBLog.InfoD(MethodInfo.GetCurrentMethod(), "Exit");
		}

		public override bool HasChanged(MOBase props, out bool visualChanged)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			var result = base.HasChanged(props, out visualChanged);

			var p = props as MOSvg;
			// Only Data, the override flag, the stored colour and stroke width count as visual
			// changes here, and any of them also makes the result true.
			visualChanged |= 
				p.Data != PropsSvg.Data ||
				p.UseOverrideColor != PropsSvg.UseOverrideColor ||
				p.ColorStored != PropsSvg.ColorStored ||
				p.StrokeWidth != PropsSvg.StrokeWidth;

			result |= visualChanged;

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}, visualChanged {1}", result, visualChanged);

			return result;
		}

		public override bool GetProperties(MOBase props, out bool visualChanged)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			// The returned flag comes only from the base call; the four SVG fields are then copied
			// from this control's props into the target.
			var result = base.GetProperties(props, out visualChanged);

			(props as MOSvg).Data = PropsSvg.Data;
			(props as MOSvg).ColorStored = PropsSvg.ColorStored;
			(props as MOSvg).UseOverrideColor = PropsSvg.UseOverrideColor;
			(props as MOSvg).StrokeWidth = PropsSvg.StrokeWidth;

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}, visualChanged {1}", result, visualChanged);

			return result;
		}

		protected override void Props_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.Props_PropertyChanged(sender, e);
			// While holdPropertyChanged is set, the base handler still runs but no Changed event
			// is raised.
			if (holdPropertyChanged)
				return;
			if (e.PropertyName == "ColorStored" ||
				e.PropertyName == "UseOverrideColor" ||
				e.PropertyName == "StrokeWidth")
				RaiseActionEvent(MOBaseControlActionKind.Changed, this.MovieObject);
		}

		protected override void OnAfterUpdateVisual(object anchor, bool oneDimension)
		{
			base.OnAfterUpdateVisual(anchor, oneDimension);
			RaiseActionEvent(MOBaseControlActionKind.Changed, this.MovieObject);
		}

		private void OnSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
		{
			UpdateEditBox();
		}

		protected override void OnParentScaleChanged()
		{
			base.OnParentScaleChanged();
			UpdateEditBox();
		}

		private void UpdateEditBox()
		{
			// Margins make the edit box the control's size times the parent scale, centred: width
			// 200 at scale 0.5 gives 50 on each side, leaving 100; scale 2 gives -100, widening it
			// to 400.
			var marginH = this.ActualWidth * (1 - ParentScaleX) / 2;
			var marginV = this.ActualHeight * (1 - ParentScaleY) / 2;
			gridEdit.Margin = new Thickness(marginH, marginV, marginH, marginV);
		}
	}
}
