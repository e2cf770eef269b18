/*
 * Exposes the effect's length as EffectDuration and stores it in the inherited FixedLength through
 * two virtual hooks that subclasses can override. The property also gives an editor a fixed range
 * of 0 to 10 with step sizes; these are marked JsonIgnore, so they are left out of serialization.
 */
namespace FBProEditorUI.MovieObjects
{
    public class MOAudioEffect : MOBase
    {

        #region Properties

        public MOAudioEffectType EffectType { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public double EffectDuration
        {
            get
            {
                return GetEffectDuration();
            }
            set
            {
                // The ref target is a throwaway local because SetEffectDuration has already stored
                // the value, so only the call's side effects matter here.
                var oldValue = EffectDuration;
                if (SetEffectDuration(value))
                    SetProperty(ref oldValue, value);
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public double DurationMin => 0.0;

        [Newtonsoft.Json.JsonIgnore]
        public double DurationMax => 10.0;

        [Newtonsoft.Json.JsonIgnore]
        public double DurationSmallChange => 0.1;

        [Newtonsoft.Json.JsonIgnore]
        public double DurationLargeChange => 1.0;

        protected virtual double GetEffectDuration()
        {
            return FixedLength;
        }

        protected virtual bool SetEffectDuration(double duration)
        {
            // The value is stored even when unchanged, and the return value reports whether it
            // differed, e.g. 2.0 to 2.0 gives false.
            bool changed = FixedLength != duration;
            FixedLength = duration;
            return changed;
        }

        #endregion

    }
}
