/*
 * Platform contract that SettingsPage gets through DependencyService for its version text and
 * toolbar icon.
 */
using System;


namespace LanmeRen
{
    public interface IAppInfoService
    {
        string AppVersion { get; }

        string ResourceName(int resourceType);
        int GetScreenHeight();
        int GetScreenWidth();
        float GetPixelScale();
        void LogIt(String msg, int type);
        int GetSdkVersion();


    }
}
