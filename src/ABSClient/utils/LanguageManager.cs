/*
 * Serves interface captions from resources in a switchable culture, through one shared instance
 * whose indexer views bind to.
 */
using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace ABSClient.utils
{
    /// <summary>
    /// 语言管理类: 界面文字从 Lang.resx (中文) / Lang.en.resx (英文) 读取
    /// </summary>
    public class LanguageManager : INotifyPropertyChanged
    {
        public static LanguageManager Instance { get; } = new LanguageManager();

        private readonly ResourceManager resourceManager = new ResourceManager("ABSClient.Lang", typeof(LanguageManager).Assembly);

        // 默认中文
        private CultureInfo culture = new CultureInfo("zh-CN");

        public event PropertyChangedEventHandler PropertyChanged;

        public string this[string key]
        {
            // Looks the key up in the current culture, so a missing key gives null.
            get { return resourceManager.GetString(key, culture); }
        }

        public void ChangeLanguage(CultureInfo cultureInfo)
        {
            culture = cultureInfo;
            // "Item[]" tells bindings that every indexer value changed, so all captions re-read at
            // once.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }
    }
}
