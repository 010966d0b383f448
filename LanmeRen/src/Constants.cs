/*
 * Holds the application name as one shared static string.
 */
namespace LanmeRen
{
    public static class Constants
    {
        public static string ApplicationName = "SOLVETOR Mobile";
    }
}
