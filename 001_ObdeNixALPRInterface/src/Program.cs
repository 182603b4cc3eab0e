namespace ObdeNix.ALPR.Interface;

using ObdeNix.ALPR.Engine;
using ObdeNix.ALPR.Repository.Base;
using ObdeNix.ALPR.UserControls.Base;
using ObdeNix.ALPR.UserControls.ViewModels.Setting;
using ObdeNix.ALPR.WebServer;
using ObdeNix.ALPR.WebServer.Base;
using ObdeNix.ALPR.WebServer.Helpers;
using ObdeNix.Common.Base;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

public static class Program
{
    /// <summary>The first argument may name a settings file other than the one beside the program.</summary>
    public static void Main(string[] args)
    {
        if (Start(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "settings.json")))
        {
            // Serves until Ctrl+C ends the process.
            Thread.Sleep(Timeout.Infinite);
        }
    }

    /// <summary>
    /// Reads the settings, starts the web server when it is turned on and opens the playback
    /// website; false when the web server is off.
    /// </summary>
    public static bool Start(string settingsFile)
    {
        APIAndServerSettingViewModel.Instance.Load(settingsFile);
        var setting = APIAndServerSettingViewModel.Instance.Setting;
        if (setting.ActiveWebServer)
        {
            WebServerHelper.StorageFolder = setting.StorageFolder;
            RepositoryBase.DatabaseFile = setting.DatabaseFile;
            if (setting.ActiveHttps)
            {
                MyHttpServer.Instance.Start(setting.WebServerPort, setting.HttpsPort, Wrapper);
            }
            else
            {
                MyHttpServer.Instance.Start(setting.WebServerPort, Wrapper);
            }
        }
        PlaybackWebsiteLauncher.Open();
        return setting.ActiveWebServer;
    }

    private static APIResponse Wrapper(WRAPPER_MESSAGE_ENUM message, object data)
    {
        switch (message)
        {
            case WRAPPER_MESSAGE_ENUM.RECOGNITION:
                var request = (IDictionary<string, object>)data;
                return new APIResponse(true, RecognitionEngine.Recognize((string)request["imgData"], (string)request["location"]));
            case WRAPPER_MESSAGE_ENUM.MASTER_SYNC_SETTING:
                return new APIResponse(true, JsonConvert.SerializeObject(APIAndServerSettingViewModel.Instance.Setting));
            default:
                Global.WriteLog("master resurrected");
                return new APIResponse(true, "Ok");
        }
    }
}
