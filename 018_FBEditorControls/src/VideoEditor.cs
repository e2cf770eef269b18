using System;

namespace FBEditorControls
{
    /// <summary>
    /// Задача выполняемая в WPF фоне с ожиданием выполнения
    /// </summary>
    public class CommandItem
    {
        /// <summary>
        /// Work to run; the bool result reports success.
        /// </summary>
        public Func<bool> Func;

        public bool DoProgress;
	 }
}
