using System.Windows.Media;
using System.Windows.Media.Effects;

namespace FBProCommon
{
    /// <summary>
    /// Shared visual values; the recorder lights its Videos button with the glow while new
    /// recordings wait.
    /// </summary>
    public static class PropertyHolder
    {
        public static readonly Effect EffectFirmExtrasLarge = CreateGlow();

        private static Effect CreateGlow()
        {
            var effect = new DropShadowEffect { Color = Color.FromRgb(247, 107, 21), BlurRadius = 16, ShadowDepth = 0, Opacity = 0.9 };
            effect.Freeze();
            return effect;
        }
    }
}
