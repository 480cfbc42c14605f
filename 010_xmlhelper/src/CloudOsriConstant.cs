/*
 * Holds the XML tag and attribute names shared by the cloud file-list parser. Each group pairs a
 * container tag with its child tag and, for most groups, the attribute that describes a child;
 * shared attribute names and two text prefixes follow.
 */
namespace xmlhelper
{
    public class CloudOsriConstant
    {
        public const string NodeTagImages = "images";
        public const string NodeTagImage = "image";
        public const string NodeAttrImage = "name";
        public const string NodeAttrImageKey = "key";
        
        public const string NodeTagDrvs = "drivers";
        public const string NodeTagDrv = "driver";
        public const string NodeAttrDrv = "category";

        public const string NodeTagApps = "apps";
        public const string NodeTagApp = "app";
        public const string NodeAttrApp = "desc";

        public const string NodeTagConifigSet = "configs";
        public const string NodeTagConfig = "config";
        public const string NodeAttrConfigCat = "category";

        public const string NodeTagSosSet = "serviceos";
        public const string NodeTagSOS = "sospart";
        public const string NodeAttrSosCat = "category";

        /// <summary>
        /// The sha256 attribute name is kept apart from any one group, as are the image index and
        /// language attribute names.
        /// </summary>
        public const string NodeAttrSha = "sha256";
        public const string NodeTagWinreSet = "winresets";
        public const string NodeTagWinre = "winre";
        public const string ImageIndex = "index";
        public const string ImageLanguage = "language";

        public const string OsriPrefix = "[cosri]";
        public const string OsriMediaPrefix = "[osrimedia]";
    }
}
