namespace CoreLib.Wpf.Resources.Language {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources() {
        }

        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("CoreLib.Wpf.Resources.Language.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        public static string MessageBox_Caption_Error => ResourceManager.GetString("MessageBox_Caption_Error", resourceCulture)!;


        public static string MessageBox_Caption_Confirm => ResourceManager.GetString("MessageBox_Caption_Confirm", resourceCulture)!;

        public static string MessageBox_Button_OK => ResourceManager.GetString("MessageBox_Button_OK", resourceCulture)!;

        public static string MessageBox_Button_Cancel => ResourceManager.GetString("MessageBox_Button_Cancel", resourceCulture)!;

        public static string MessageBox_Button_Yes => ResourceManager.GetString("MessageBox_Button_Yes", resourceCulture)!;

        public static string MessageBox_Button_No => ResourceManager.GetString("MessageBox_Button_No", resourceCulture)!;

        public static string MessageBox_Button_Abort => ResourceManager.GetString("MessageBox_Button_Abort", resourceCulture)!;

        public static string MessageBox_Button_Retry => ResourceManager.GetString("MessageBox_Button_Retry", resourceCulture)!;

        public static string MessageBox_Button_Ignore => ResourceManager.GetString("MessageBox_Button_Ignore", resourceCulture)!;

        public static string Progress_Text_Working => ResourceManager.GetString("Progress_Text_Working", resourceCulture)!;

        public static string DateTimePicker_Now => ResourceManager.GetString("DateTimePicker_Now", resourceCulture)!;
    }
}
