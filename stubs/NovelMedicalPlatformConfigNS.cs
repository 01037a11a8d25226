// Stand-in for the platform's NovelMedicalPlatformConfigNS: loads the platform's XML config;
// GetConfigValue takes a backslash-separated element path such as SystemConfig\ShareDirection\Localpath.
using System.Xml.Linq;

namespace NovelMedicalPlatformConfigNS
{
    public class NovelMedicalPlatformConfig
    {
        private static readonly NovelMedicalPlatformConfig m_instance = new NovelMedicalPlatformConfig();
        private XDocument m_doc = null;

        public static NovelMedicalPlatformConfig Instance()
        {
            return m_instance;
        }

        public void LoadConfig(string strConfigFilePathFileName)
        {
            m_doc = XDocument.Load(strConfigFilePathFileName);
        }

        // the text of the element at the path, null when there is none
        public string GetConfigValue(string strKey)
        {
            XElement element = m_doc?.Root;
            string[] names = strKey.Split('\\');
            if (element == null || element.Name.LocalName != names[0])
            {
                return null;
            }
            for (int i = 1; i < names.Length && element != null; i++)
            {
                element = element.Element(names[i]);
            }
            return element?.Value.Trim();
        }
    }
}
