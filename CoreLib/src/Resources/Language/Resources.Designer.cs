namespace CoreLib.Resources.Language {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Resources() {
        }
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("CoreLib.Resources.Language.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        internal static string Error_Msg_Record_Already_Exist {
            get {
                return ResourceManager.GetString("Error_Msg_Record_Already_Exist", resourceCulture);
            }
        }

        internal static string Error_Msg_TimeOut {
            get {
                return ResourceManager.GetString("Error_Msg_TimeOut", resourceCulture);
            }
        }

        internal static string Error_Msg_Request_TimeOut {
            get {
                return ResourceManager.GetString("Error_Msg_Request_TimeOut", resourceCulture);
            }
        }

        internal static string Error_Msg_Request_Error {
            get {
                return ResourceManager.GetString("Error_Msg_Request_Error", resourceCulture);
            }
        }
    }
}
