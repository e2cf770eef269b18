namespace FBEditor.Properties {

    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings (Resources.resx).
    /// </summary>
    internal class Resources {

        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (resourceMan == null) {
                    resourceMan = new global::System.Resources.ResourceManager("FBEditor.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Open Project.
        /// </summary>
        internal static string Open_Project {
            get {
                return ResourceManager.GetString("Open_Project");
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Projects (*.fbprj)|*.fbprj.
        /// </summary>
        internal static string Project_Dialog_Filter {
            get {
                return ResourceManager.GetString("Project_Dialog_Filter");
            }
        }
    }
}
