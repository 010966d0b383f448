namespace LanmeRen.Droid
{
    /// <summary>
    /// Image resources the shared code asks for by number through IAppInfoService.ResourceName.
    /// </summary>
    public enum ResourceNameID
    {
        Hamburger,
        Checkmark,
        Logout,
        NoSignal,
        Icon,
        BootIcon,
        Commands,
        Events,
        Points,
        Search,
        Settings,
        Help,
        Filter,
        Alarm
    }
}
