namespace LanmeRen
{
    /// <summary>
    /// Menu and toolbar images, valued as the platform's resource ids for IAppInfoService.ResourceName.
    /// </summary>
    public enum FileSrc
    {
        LOGOUT = 2,
        NETWORK_MENU = 3,
        COMMAND_MENU = 6,
        EVENT_MENU = 7,
        LOCATION_MENU = 8,
        SEARCH_MENU = 9,
        SETTINGS_MENU = 10,
        HELP_MENU = 11
    }
}
