// Stand-in for Unity: screen, cursor, clipboard and system information (plain state; a 1920 x 1080 screen).
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    /// <summary>
    /// Plain static state; processorType gives the process architecture name, not the CPU model
    /// Unity reports.
    /// </summary>
    public enum CursorLockMode { None, Locked }

    public static class Screen
    {
        public static bool fullScreen { get; set; } = true;
        public static int height { get; } = 1080;
        public static int width { get; } = 1920;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class SystemInfo
    {
        public static bool supportsInstancing => true;
        public static bool usesReversedZBuffer => true;
        public static int processorCount => Environment.ProcessorCount;
        public static string graphicsDeviceName => "Null Device";
        public static string processorType => RuntimeInformation.ProcessArchitecture.ToString();
    }
}
