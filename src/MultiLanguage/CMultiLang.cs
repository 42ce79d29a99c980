using System.Globalization;
using System.IO;
using System.Resources;

namespace MultiLanguage
{
    /// <summary>
    /// Texts of the plug-in in the current UI language, and the folder that holds its files.
    /// </summary>
    public class CMultiLang
    {
        private readonly ResourceManager texts = new ResourceManager("eNet.MultiLanguage.CMultiLang", typeof(CMultiLang).Assembly);

        public string getText(string id)
        {
            return texts.GetString(id, CultureInfo.CurrentUICulture);
        }

        public string getInstallPath()
        {
            return Path.GetDirectoryName(typeof(CMultiLang).Assembly.Location);
        }
    }
}
