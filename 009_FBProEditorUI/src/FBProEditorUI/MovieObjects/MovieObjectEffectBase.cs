/*
 * Timeline item for effects, whose allowed start and end range is limited by neighboring effects
 * and transitions among the parent's siblings. The nearest earlier effect or transition, chosen by
 * start time, caps the left limit at its end. The nearest later one caps the right limit at its
 * start. Both limits begin from the base limits and can only narrow them.
 */
using FBEditorWrappersAndHelpers;
using System;
using System.Linq;
using BBLogLibraryCore;
using PrideVex;

namespace FBProEditorUI.MovieObjects
{
	public class MovieObjectEffectBase : MovieObject
	{
		public override int GetDepthOrder()
		{
			return 2;
		}

		protected override double GetLeftLimitTime()
		{
			double limit = base.GetLeftLimitTime();
			// Of the earlier effects, the one that starts last is used, not the one that ends
			// last. MaxBy yields null when there is none, which leaves the limit unchanged.
			var pl = Parent.Siblings.Where(x => x is MovieObjectEffectBase && x != this && x.StartTime < StartTime).MaxBy(x => x.StartTime);
			if (pl != null)
				limit = Math.Max(limit, pl.EndTime);
			pl = Parent.Siblings.Where(x => x is MovieObjectTransition && x.StartTime < StartTime).MaxBy(x => x.StartTime);
			if (pl != null)
				limit = Math.Max(limit, pl.EndTime);
			return limit;
		}

		protected override double GetRightLimitTime()
		{
			double limit = base.GetRightLimitTime();
			// Equal start times match neither filter, so a sibling starting at the same time never
			// limits this effect.
			var pl = Parent.Siblings.Where(x => x is MovieObjectEffectBase && x != this && x.StartTime > StartTime).MinBy(x => x.StartTime);
			if (pl != null)
				limit = Math.Min(limit, pl.StartTime);

			pl = Parent.Siblings.Where(x => x is MovieObjectTransition && x.StartTime > StartTime).MinBy(x => x.StartTime);
			if (pl != null)
				limit = Math.Min(limit, pl.StartTime);

			return limit;
		}

		public MovieObjectEffectBase(MOManager moManager, MovieObjectTrack moTrack, TSegment segment) : base(moManager, moTrack, segment)
        {
        }
	}
}
