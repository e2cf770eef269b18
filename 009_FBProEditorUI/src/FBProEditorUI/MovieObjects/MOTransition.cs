/*
 * Describes a transition movie object: a template looked up by id in the owner's transition
 * library, its placement and curve type, and a duration stored in FixedLength. Cross-fade owners
 * show twice the stored length as the duration.
 */
using FBProEditorUI.Data;
using System;
using System.Linq;
using System.Windows;

namespace FBProEditorUI.MovieObjects
{
	public class MOTransition : MOBase
	{
		private string _TemplateId;

		public string TemplateId
		{
			get { return _TemplateId; }
			set
			{
				if (SetProperty(ref _TemplateId, value))
				{
					OnPropertyChanged("Template");
				}
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public TransitionItem Template
		{
			get
			{
				// Null without an owner or when no library item has this TemplateId.
				var owner = Owner;
				if (owner == null)
					return null;
				return owner.moManager.MainParams.TransitionLibrary.Items.
					FirstOrDefault(x => x.Id == TemplateId);
			}
		}

		/// <summary>
		/// Показывает, как размещен переход на таймлайне
		/// </summary>
		public MOTransitionType TransitionType { get; set; }

		/// <summary>
		/// Показывает, какому типу кривой соответствует переход
		/// </summary>
		public MOTransitionCurve TransitionCurve { get; set; }

		/// <summary>
		/// Длительность. Для Cross Fade она в два раза больше FixedLength
		/// </summary>
		[Newtonsoft.Json.JsonIgnore]
		public double TransitionDuration
		{
			get
			{
				return GetTransitionDuration();
			}
			set
			{
				double oldDuration = TransitionDuration;

				if (SetTransitionDuration(value))
				{
					SetProperty(ref oldDuration, value);
				}
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public double DurationMin
		{
			get
			{
				return 0.1;
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public double DurationMax
		{
			get
			{
				return 10;
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public double DurationSmallChange
		{
			get
			{
				return 0.1;
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public double DurationLargeChange
		{
			get
			{
				return 1;
			}
		}

		protected virtual double GetTransitionDuration()
		{
			// For a cross-fade owner a FixedLength of 1.5 reads as 3; other owners read it
			// unchanged.
			double result = FixedLength;
			if (Owner is MovieObjectCrossFadeIn || Owner is MovieObjectCrossFadeOut)
				result *= 2;
			return result; 
		}

		protected virtual bool SetTransitionDuration(double duration)
		{
			// Halves for cross-fade owners so GetTransitionDuration returns the value passed in: 3
			// stores 1.5. Any result below 0.001, including zero or negative input, is raised to
			// 0.001.
			if (Owner is MovieObjectCrossFadeIn || Owner is MovieObjectCrossFadeOut)
				duration /= 2;

			duration = Math.Max(duration, 0.001);

			bool result = FixedLength != duration;
			FixedLength = duration;
			return result;
		}
	}
}
