// Stand-in for the desktop program's control library: the settings view model, loaded from the
// settings file.
using System.IO;
using Newtonsoft.Json;
using ObdeNix.ALPR.UserControls.Models;

namespace ObdeNix.ALPR.UserControls.ViewModels.Setting
{
    public class APIAndServerSettingViewModel
    {
        private static APIAndServerSettingViewModel _instance;

        public static APIAndServerSettingViewModel Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new APIAndServerSettingViewModel();
                }
                return _instance;
            }
        }

        public APIAndServerSettingModel Setting { get; private set; } = new APIAndServerSettingModel();

        public void Load(string settingsFile)
        {
            Setting = JsonConvert.DeserializeObject<APIAndServerSettingModel>(File.ReadAllText(settingsFile));
        }
    }
}
