namespace LocalResource
{
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    public class Resource
    {
        private static System.Resources.ResourceManager resourceMan;

        private static System.Globalization.CultureInfo resourceCulture;

        internal Resource()
        {
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        public static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("LocalResource.Resource", typeof(Resource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        public static System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        private static string GetText(string key)
        {
            return ResourceManager.GetString(key, resourceCulture);
        }

        public static string About { get { return GetText("About"); } }
        public static string Accept { get { return GetText("Accept"); } }
        public static string AccessionNO { get { return GetText("AccessionNO"); } }
        public static string Add { get { return GetText("Add"); } }
        public static string AETitle { get { return GetText("AETitle"); } }
        public static string Angle { get { return GetText("Angle"); } }
        public static string AnnotationSetting { get { return GetText("AnnotationSetting"); } }
        public static string AppliedNextTime { get { return GetText("AppliedNextTime"); } }
        public static string Apply { get { return GetText("Apply"); } }
        public static string Area { get { return GetText("Area"); } }
        public static string Arrow { get { return GetText("Arrow"); } }
        public static string AskSave { get { return GetText("AskSave"); } }
        public static string AskSaveFirst { get { return GetText("AskSaveFirst"); } }
        public static string AsynchronizeAll { get { return GetText("AsynchronizeAll"); } }
        public static string BodyPartExamined { get { return GetText("BodyPartExamined"); } }
        public static string Cancel { get { return GetText("Cancel"); } }
        public static string Center { get { return GetText("Center"); } }
        public static string Circle { get { return GetText("Circle"); } }
        public static string Clear { get { return GetText("Clear"); } }
        public static string Client { get { return GetText("Client"); } }
        public static string Close { get { return GetText("Close"); } }
        public static string Color { get { return GetText("Color"); } }
        public static string ColorPalleteSetting { get { return GetText("ColorPalleteSetting"); } }
        public static string ColorScheme { get { return GetText("ColorScheme"); } }
        public static string Columns { get { return GetText("Columns"); } }
        public static string Completed { get { return GetText("Completed"); } }
        public static string Confirm { get { return GetText("Confirm"); } }
        public static string Connecting { get { return GetText("Connecting"); } }
        public static string CopyToClipbord { get { return GetText("CopyToClipbord"); } }
        public static string DateOfBirth { get { return GetText("DateOfBirth"); } }
        public static string Decline { get { return GetText("Decline"); } }
        public static string Default { get { return GetText("Default"); } }
        public static string Delete { get { return GetText("Delete"); } }
        public static string DeleteAll { get { return GetText("DeleteAll"); } }
        public static string DeleteAllAnnotation { get { return GetText("DeleteAllAnnotation"); } }
        public static string DeleteAnnotation { get { return GetText("DeleteAnnotation"); } }
        public static string Deleting { get { return GetText("Deleting"); } }
        public static string Description { get { return GetText("Description"); } }
        public static string Detail { get { return GetText("Detail"); } }
        public static string Diameter { get { return GetText("Diameter"); } }
        public static string DICOMDIR { get { return GetText("DICOMDIR"); } }
        public static string DisplayAtStartup { get { return GetText("DisplayAtStartup"); } }
        public static string DisplayItem { get { return GetText("DisplayItem"); } }
        public static string DisplySetting { get { return GetText("DisplySetting"); } }
        public static string Downloading { get { return GetText("Downloading"); } }
        public static string Echo { get { return GetText("Echo"); } }
        public static string Edit { get { return GetText("Edit"); } }
        public static string Element { get { return GetText("Element"); } }
        public static string Erase { get { return GetText("Erase"); } }
        public static string Exit { get { return GetText("Exit"); } }
        public static string ExprotToTex { get { return GetText("ExprotToTex"); } }
        public static string Failed { get { return GetText("Failed"); } }
        public static string File { get { return GetText("File"); } }
        public static string FileCount { get { return GetText("FileCount"); } }
        public static string FillViewport { get { return GetText("FillViewport"); } }
        public static string Filter { get { return GetText("Filter"); } }

        public static System.Drawing.Bitmap Flag
        {
            get
            {
                object obj = ResourceManager.GetObject("Flag", resourceCulture);
                return (System.Drawing.Bitmap)obj;
            }
        }

        public static string FlipHorizontal { get { return GetText("FlipHorizontal"); } }
        public static string FlipVertical { get { return GetText("FlipVertical"); } }
        public static string Folder { get { return GetText("Folder"); } }
        public static string FontColor { get { return GetText("FontColor"); } }
        public static string FontSize { get { return GetText("FontSize"); } }
        public static string FrameCount { get { return GetText("FrameCount"); } }
        public static string GammaSetting { get { return GetText("GammaSetting"); } }
        public static string GeneralSetting { get { return GetText("GeneralSetting"); } }
        public static string GetSeries { get { return GetText("GetSeries"); } }
        public static string Group { get { return GetText("Group"); } }
        public static string Hello { get { return GetText("Hello"); } }
        public static string Help { get { return GetText("Help"); } }
        public static string Hide { get { return GetText("Hide"); } }
        public static string HidePrivateTag { get { return GetText("HidePrivateTag"); } }
        public static string HideZeroLenghtTag { get { return GetText("HideZeroLenghtTag"); } }
        public static string Image { get { return GetText("Image"); } }
        public static string ImageDirectory { get { return GetText("ImageDirectory"); } }
        public static string Inverse { get { return GetText("Inverse"); } }
        public static string JumpList { get { return GetText("JumpList"); } }
        public static string Language { get { return GetText("Language"); } }
        public static string LanguageOfUserInterfase { get { return GetText("LanguageOfUserInterfase"); } }
        public static string Length { get { return GetText("Length"); } }
        public static string LineWidth { get { return GetText("LineWidth"); } }
        public static string Load { get { return GetText("Load"); } }
        public static string LoadAllSeries { get { return GetText("LoadAllSeries"); } }
        public static string Loading { get { return GetText("Loading"); } }
        public static string LoadSeries { get { return GetText("LoadSeries"); } }
        public static string Local { get { return GetText("Local"); } }
        public static string LocaServer { get { return GetText("LocaServer"); } }
        public static string LogicalName { get { return GetText("LogicalName"); } }
        public static string Measurement { get { return GetText("Measurement"); } }
        public static string Modality { get { return GetText("Modality"); } }
        public static string MSG_ALREADY_EXIST { get { return GetText("MSG_ALREADY_EXIST"); } }
        public static string MSG_ASK_NETWORKSETTINGS { get { return GetText("MSG_ASK_NETWORKSETTINGS"); } }
        public static string MSG_CANCELING { get { return GetText("MSG_CANCELING"); } }
        public static string MSG_CMDLINE_LOAD_ERROR { get { return GetText("MSG_CMDLINE_LOAD_ERROR"); } }
        public static string MSG_CONFIRM_REMOVE { get { return GetText("MSG_CONFIRM_REMOVE"); } }
        public static string MSG_CONFIRM_REMOVEALL_ANNOTATION { get { return GetText("MSG_CONFIRM_REMOVEALL_ANNOTATION"); } }
        public static string MSG_DICOMDIR_LOAD_ERROR { get { return GetText("MSG_DICOMDIR_LOAD_ERROR"); } }
        public static string MSG_DISCARD { get { return GetText("MSG_DISCARD"); } }
        public static string MSG_EMPTY_AETITLE { get { return GetText("MSG_EMPTY_AETITLE"); } }
        public static string MSG_EMPTY_HOST { get { return GetText("MSG_EMPTY_HOST"); } }
        public static string MSG_EMPTY_NAME { get { return GetText("MSG_EMPTY_NAME"); } }
        public static string MSG_EMPTY_PORT { get { return GetText("MSG_EMPTY_PORT"); } }
        public static string MSG_EMPTY_WL { get { return GetText("MSG_EMPTY_WL"); } }
        public static string MSG_EMPTY_WW { get { return GetText("MSG_EMPTY_WW"); } }
        public static string MSG_FOLDER_LOAD_ERROR { get { return GetText("MSG_FOLDER_LOAD_ERROR"); } }
        public static string MSG_IMAGE_LOAD_ERROR { get { return GetText("MSG_IMAGE_LOAD_ERROR"); } }
        public static string MSG_IMAGE_OUTPUT_ERROR { get { return GetText("MSG_IMAGE_OUTPUT_ERROR"); } }
        public static string MSG_IMAGE_SAVE_ERROR { get { return GetText("MSG_IMAGE_SAVE_ERROR"); } }
        public static string MSG_INVALID_DICTIONARY { get { return GetText("MSG_INVALID_DICTIONARY"); } }
        public static string MSG_INVALID_NAME { get { return GetText("MSG_INVALID_NAME"); } }
        public static string MSG_INVALID_PORT { get { return GetText("MSG_INVALID_PORT"); } }
        public static string MSG_INVALID_WL_VALUE { get { return GetText("MSG_INVALID_WL_VALUE"); } }
        public static string MSG_INVALID_WW_VALUE { get { return GetText("MSG_INVALID_WW_VALUE"); } }
        public static string MSG_LOAD_DICTIONARY_ERROR { get { return GetText("MSG_LOAD_DICTIONARY_ERROR"); } }
        public static string MSG_OVERLAY_LOAD_ERROR { get { return GetText("MSG_OVERLAY_LOAD_ERROR"); } }
        public static string MSG_SCPSERVER_EXEC { get { return GetText("MSG_SCPSERVER_EXEC"); } }
        public static string MSG_TRANSFER_CMD_ERROR { get { return GetText("MSG_TRANSFER_CMD_ERROR"); } }
        public static string Name { get { return GetText("Name"); } }
        public static string NetworkSetting { get { return GetText("NetworkSetting"); } }
        public static string No { get { return GetText("No"); } }
        public static string Number { get { return GetText("Number"); } }
        public static string OK { get { return GetText("OK"); } }
        public static string Open { get { return GetText("Open"); } }
        public static string OpenDIR { get { return GetText("OpenDIR"); } }
        public static string OpenFile { get { return GetText("OpenFile"); } }
        public static string OpenFolder { get { return GetText("OpenFolder"); } }
        public static string OpenTransfered { get { return GetText("OpenTransfered"); } }
        public static string OperationFail { get { return GetText("OperationFail"); } }
        public static string OperationSuccess { get { return GetText("OperationSuccess"); } }
        public static string Option { get { return GetText("Option"); } }
        public static string Others { get { return GetText("Others"); } }
        public static string OverlaySetting { get { return GetText("OverlaySetting"); } }
        public static string OverlayType { get { return GetText("OverlayType"); } }
        public static string PACS { get { return GetText("PACS"); } }
        public static string Paging { get { return GetText("Paging"); } }
        public static string Pan { get { return GetText("Pan"); } }
        public static string PatientID { get { return GetText("PatientID"); } }
        public static string PatientName { get { return GetText("PatientName"); } }
        public static string PortNumber { get { return GetText("PortNumber"); } }
        public static string Prefix { get { return GetText("Prefix"); } }
        public static string ProtocolName { get { return GetText("ProtocolName"); } }
        public static string Question { get { return GetText("Question"); } }
        public static string Remaining { get { return GetText("Remaining"); } }
        public static string Remove { get { return GetText("Remove"); } }
        public static string RemoveFromaList { get { return GetText("RemoveFromaList"); } }
        public static string RotateLeft { get { return GetText("RotateLeft"); } }
        public static string RotateRight { get { return GetText("RotateRight"); } }
        public static string Save { get { return GetText("Save"); } }
        public static string SaveDefaultDictionary { get { return GetText("SaveDefaultDictionary"); } }
        public static string SaveToJpeg { get { return GetText("SaveToJpeg"); } }
        public static string SaveToLocalDB { get { return GetText("SaveToLocalDB"); } }
        public static string SavetToFile { get { return GetText("SavetToFile"); } }
        public static string SaveWLWW { get { return GetText("SaveWLWW"); } }
        public static string Saving { get { return GetText("Saving"); } }
        public static string Search { get { return GetText("Search"); } }
        public static string Searching { get { return GetText("Searching"); } }
        public static string SearchSeries { get { return GetText("SearchSeries"); } }
        public static string SearchLocalDB { get { return GetText("SearchLocalDB"); } }
        public static string SearchServer { get { return GetText("SearchServer"); } }
        public static string Select { get { return GetText("Select"); } }
        public static string SelectAll { get { return GetText("SelectAll"); } }
        public static string Send { get { return GetText("Send"); } }
        public static string Sending { get { return GetText("Sending"); } }
        public static string SendToLocal { get { return GetText("SendToLocal"); } }
        public static string SendToPacs { get { return GetText("SendToPacs"); } }
        public static string Series { get { return GetText("Series"); } }
        public static string SeriesDate { get { return GetText("SeriesDate"); } }
        public static string SeriesDescription { get { return GetText("SeriesDescription"); } }
        public static string SeriesNumber { get { return GetText("SeriesNumber"); } }
        public static string SeriesTabContext { get { return GetText("SeriesTabContext"); } }
        public static string SOPInstanceUID { get { return GetText("SOPInstanceUID"); } }
        public static string Server { get { return GetText("Server"); } }
        public static string ServerError { get { return GetText("ServerError"); } }
        public static string ServerRunning { get { return GetText("ServerRunning"); } }
        public static string ServerSetting { get { return GetText("ServerSetting"); } }
        public static string ServerStop { get { return GetText("ServerStop"); } }
        public static string ShowAnnotation { get { return GetText("ShowAnnotation"); } }
        public static string ShowHeader { get { return GetText("ShowHeader"); } }
        public static string ShowOverlay { get { return GetText("ShowOverlay"); } }
        public static string ShowRuler { get { return GetText("ShowRuler"); } }
        public static string Size { get { return GetText("Size"); } }
        public static string StartUpMessage { get { return GetText("StartUpMessage"); } }
        public static string StudyDate { get { return GetText("StudyDate"); } }
        public static string StudyDateFrom { get { return GetText("StudyDateFrom"); } }
        public static string StudyDateTo { get { return GetText("StudyDateTo"); } }
        public static string StudyDescription { get { return GetText("StudyDescription"); } }
        public static string Suffix { get { return GetText("Suffix"); } }
        public static string Synchronize { get { return GetText("Synchronize"); } }
        public static string SynchronizeAll { get { return GetText("SynchronizeAll"); } }
        public static string SynchronizeScale { get { return GetText("SynchronizeScale"); } }
        public static string SynchronizeScroll { get { return GetText("SynchronizeScroll"); } }
        public static string SynchronizeThis { get { return GetText("SynchronizeThis"); } }
        public static string SynchronizeWindowing { get { return GetText("SynchronizeWindowing"); } }
        public static string Tag { get { return GetText("Tag"); } }
        public static string Text { get { return GetText("Text"); } }
        public static string Today { get { return GetText("Today"); } }
        public static string Total { get { return GetText("Total"); } }
        public static string TransferFolder { get { return GetText("TransferFolder"); } }
        public static string UseExternalDictionary { get { return GetText("UseExternalDictionary"); } }
        public static string Value { get { return GetText("Value"); } }
        public static string VersionInfo { get { return GetText("VersionInfo"); } }
        public static string VewTypeThumbnail { get { return GetText("VewTypeThumbnail"); } }
        public static string ViewTypeImage { get { return GetText("ViewTypeImage"); } }
        public static string ViewTypeMpr { get { return GetText("ViewTypeMpr"); } }
        public static string Warning { get { return GetText("Warning"); } }
        public static string Windowing { get { return GetText("Windowing"); } }
        public static string WLWW { get { return GetText("WLWW"); } }
        public static string WLWWSetting { get { return GetText("WLWWSetting"); } }
        public static string Yes { get { return GetText("Yes"); } }
        public static string Yesterday { get { return GetText("Yesterday"); } }
        public static string Zoom { get { return GetText("Zoom"); } }
    }
}
