/*
 * Shared literals for AooConverter: the registry location, the per-user configuration folder and
 * file, the XML names used to find or add the FirstStartWizardCompleted setting, the UNO property
 * names, and the helper assembly path.
 */
using System;

namespace Torlatix.OfficeDocuments.Converters
{
    class Consts
    {
        public const int SemaphoreMaxCount = int.MaxValue;
        public const string OpenOfficeRegistryPath = @"SOFTWARE\OpenOffice\UNO\InstallPath";
        public const string OpenOfficeUserConfigSubPath = @"OpenOffice\4\user";
        public const string OpenOfficeUserConfigFileName = @"registrymodifications.xcu";

        public const string Element_prop = @"prop";
        public const string Element_item = @"item";
        public const string Element_value = @"value";
        public const string AttributeName_path = @"path";
        public const string AttributeName_name = @"name";
        public const string AttributeName_op = @"op";
        public const string AttributeValue_path = @"/org.openoffice.Setup/Office";
        public const string AttributeValue_name = @"FirstStartWizardCompleted";
        public const string AttributeValue_op = @"fuse";
        public const string Prefix_oor = @"oor";
        public const string InnerText_true = @"true";
        /// <summary>
        /// The oor prefix resolves through a namespace manager bound to the root's namespace, while
        /// item and prop carry no prefix, so those steps match elements without a namespace.
        /// </summary>
        public const string Query_xpath = @"/oor:items/item/prop[@oor:name='FirstStartWizardCompleted']";

        public const string PropertyName_Hidden = "Hidden";
        public const string PropertyName_FilterName = "FilterName";
        public const string PropertyName_Version = "Version";
        public const string PropertyName_FilterData = "FilterData";
        public const string PropertyName_PageRange = "PageRange";

        /// <summary>
        /// Relative to AooBinPath, with which initLoader combines it.
        /// </summary>
        public const string FilePath_cli_cppuhelper = @"..\sdk\cli\cli_cppuhelper.dll";
    }
}
