/*
 * Models a transition placed on a timeline against one movie object: Kind picks where it starts
 * and how long it lasts, and Position uses Duration, so the same length caps apply to both. Kind,
 * ReplaceExist and IsMouseOver notify on change through SetProperty.
 */
using PrideVex;
using FBProEditorUI.Data;
using FBProEditorUI.MovieObjects;
using FBProEditorUI.Properties;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace FBProEditorUI.Controls
{
	public class TransitionPlaceholder : BBModelBase
	{
		public MovieObject MovieObject { get; set; }
		public TransitionItem TransitionItem { get; set; }

		public double Position
		{
			get
			{
				switch (this.Kind)
				{
					case TransitionKind.FadeIn:
						return this.MovieObject.StartTime;
					case TransitionKind.FadeOut:
						return this.MovieObject.EndTime - this.Duration;
					default:
						// Any kind other than fade in or fade out is centred on the object's end.
						// For example, EndTime 10 and Duration 2 give Position 9.
						return this.MovieObject.EndTime - this.Duration / 2;
				}
			}
		}

		public double Duration
		{
			get
			{
				switch (this.Kind)
				{
					case TransitionKind.FadeIn:
						// A fade lasts at most half the object's length. For example, a 3 s item
						// on a 4 s object gives 2.
						return Math.Min(this.TransitionItem.Duration, this.MovieObject.Duration / 2);
					case TransitionKind.FadeOut:
						return Math.Min(this.TransitionItem.Duration, this.MovieObject.Duration / 2);
					default:
						// A transition between objects is limited by this object's length and,
						// when there is one, by the next object's length on the same track.
						var nextMovieObject = this.MovieObject.MOTrack.GetNextObject(this.MovieObject);
						var duration = Math.Min(this.TransitionItem.Duration, this.MovieObject.Duration);
						if (nextMovieObject != null)
						{
							duration = Math.Min(duration, nextMovieObject.Duration);
						}
						return duration;
				}
			}
		}

		TransitionKind _Kind;
		public TransitionKind Kind { get => this._Kind; set => this.SetProperty(ref this._Kind, value); }

		bool _ReplaceExist;
		public bool ReplaceExist { get => this._ReplaceExist; set => this.SetProperty(ref this._ReplaceExist, value); }

		bool _IsMouseOver;
		public bool IsMouseOver { get => this._IsMouseOver; set => this.SetProperty(ref this._IsMouseOver, value); }
	}
}
