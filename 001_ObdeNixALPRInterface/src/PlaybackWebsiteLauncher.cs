namespace ObdeNix.ALPR.Interface;

using Common.Internationalization;
using ObdeNix.ALPR.UserControls.Base;
using ObdeNix.ALPR.UserControls.CustomControls.FormControls;
using ObdeNix.ALPR.UserControls.Models;
using ObdeNix.ALPR.UserControls.ViewModels.Setting;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

public static class PlaybackWebsiteLauncher
{
    public static void Open()
    {
        var setting = APIAndServerSettingViewModel.Instance.Setting;

        // Kiểm tra WebServer có bật không
        if (!setting.ActiveWebServer)
        {
            CustomMessageBox.Info(StringResources.Find("PLAYBACK_WEBSITE_SERVER_DISABLED"));
            return;
        }

        try
        {
            // Only the port matching the active scheme is used: HttpsPort when ActiveHttps is set,
            // otherwise WebServerPort.
            var url = setting.ActiveHttps
                ? $"https://{GetLocalIPAddress()}:{setting.HttpsPort}/playback"
                : $"http://{GetLocalIPAddress()}:{setting.WebServerPort}/playback";

            // UseShellExecute lets the shell open the URL in the default browser.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Global.WriteLog(ex);
            CustomMessageBox.Error(ex);
        }
    }

    /// <summary>
    /// Lấy IP hiện tại của máy tính, không bao gồm localhost
    /// </summary>
    private static string GetLocalIPAddress()
    {
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP);
            // A UDP connect sends no packet; it only makes the OS pick the outgoing interface, so
            // LocalEndPoint then holds that card's IPv4 address.
            socket.Connect(APIAndServerSettingViewModel.Instance.Setting.ProbeAddress, 65530); // Kết nối ảo DNS để lấy IP card mạng hiện tại
            
            if (socket.LocalEndPoint is IPEndPoint endPoint)
            {
                return endPoint.Address.ToString(); // Trả về IP card mạng (VD: 192.168.1.15)
            }
        }
        catch (SocketException ex)
        {
            Global.WriteLog(ex);
        }

        // Reached when no route exists or the endpoint is not an IPEndPoint; the URL then points
        // at this machine.
        return "localhost"; // Fallback an toàn
    }
}
