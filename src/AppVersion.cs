/*
 * Reports the running assembly's version as its first three parts, major.minor.build.
 */
namespace MelmeVex;
public static class AppVersion{public static string Current=>System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);}
