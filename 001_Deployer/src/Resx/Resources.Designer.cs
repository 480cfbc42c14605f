namespace Deployer.Resx {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc. (the texts of the windows).
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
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
                    resourceMan = new global::System.Resources.ResourceManager("Deployer.Resx.Resources", typeof(Resources).Assembly);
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
        
        internal static string PowerCheck_Cancel {
            get {
                return ResourceManager.GetString("PowerCheck_Cancel", resourceCulture);
            }
        }
        
        internal static string PowerCheck_Continue {
            get {
                return ResourceManager.GetString("PowerCheck_Continue", resourceCulture);
            }
        }
        
        internal static string PowerCheck_PwInfo {
            get {
                return ResourceManager.GetString("PowerCheck_PwInfo", resourceCulture);
            }
        }
        
        internal static string Result_ResultTextLabelTextSucceeded {
            get {
                return ResourceManager.GetString("Result_ResultTextLabelTextSucceeded", resourceCulture);
            }
        }
        
        internal static string Result_UpdateResultNoticeOKBtnContent {
            get {
                return ResourceManager.GetString("Result_UpdateResultNoticeOKBtnContent", resourceCulture);
            }
        }
        
        internal static string SOS_Installer_DisplayName {
            get {
                return ResourceManager.GetString("SOS_Installer_DisplayName", resourceCulture);
            }
        }
        
        internal static string TitleLabelContent {
            get {
                return ResourceManager.GetString("TitleLabelContent", resourceCulture);
            }
        }
        
        internal static string Update_Error {
            get {
                return ResourceManager.GetString("Update_Error", resourceCulture);
            }
        }
        
        internal static string Updating_NoticeUpdatingTBText {
            get {
                return ResourceManager.GetString("Updating_NoticeUpdatingTBText", resourceCulture);
            }
        }
        
        internal static string Updating_RemainedTimeTipLabelContent {
            get {
                return ResourceManager.GetString("Updating_RemainedTimeTipLabelContent", resourceCulture);
            }
        }
        
        internal static string Updating_RemainedTimeTipMinLabelContent {
            get {
                return ResourceManager.GetString("Updating_RemainedTimeTipMinLabelContent", resourceCulture);
            }
        }
        
        internal static string Updating_RemainedTimeTipSecondLabelContent {
            get {
                return ResourceManager.GetString("Updating_RemainedTimeTipSecondLabelContent", resourceCulture);
            }
        }
        
        internal static string Updating_UpdatingProgramLabelContent {
            get {
                return ResourceManager.GetString("Updating_UpdatingProgramLabelContent", resourceCulture);
            }
        }
        
        internal static string WIM_Installer_DisplayName {
            get {
                return ResourceManager.GetString("WIM_Installer_DisplayName", resourceCulture);
            }
        }
        
        internal static string Welcom_ActionExplainLabelContent {
            get {
                return ResourceManager.GetString("Welcom_ActionExplainLabelContent", resourceCulture);
            }
        }
        
        internal static string Welcom_OrUpdateLaterLableContent {
            get {
                return ResourceManager.GetString("Welcom_OrUpdateLaterLableContent", resourceCulture);
            }
        }
        
        internal static string Welcom_PostponeUpdateBtnLabel {
            get {
                return ResourceManager.GetString("Welcom_PostponeUpdateBtnLabel", resourceCulture);
            }
        }
        
        internal static string Welcom_UpdateNowBtnLabel {
            get {
                return ResourceManager.GetString("Welcom_UpdateNowBtnLabel", resourceCulture);
            }
        }
        
        internal static string Welcom_period_1hour {
            get {
                return ResourceManager.GetString("Welcom_period_1hour", resourceCulture);
            }
        }
        
        internal static string Welcom_period_2hours {
            get {
                return ResourceManager.GetString("Welcom_period_2hours", resourceCulture);
            }
        }
        
        internal static string Welcom_period_30mins {
            get {
                return ResourceManager.GetString("Welcom_period_30mins", resourceCulture);
            }
        }
    }
}
