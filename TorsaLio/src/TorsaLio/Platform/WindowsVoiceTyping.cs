using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TorsaLio.Platform;

/// <summary>
/// Windows' own voice typing and Voice Access. TorsaLio cannot drive those
/// programs, so it asks Windows to open them and stays out of the way while the
/// member's own voice is turned into text.
/// </summary>
public static class WindowsVoiceTyping
{
    public static bool IsAvailable => OperatingSystem.IsWindows();

    /// <summary>
    /// The member's own online-speech choice, if this computer has one: the key
    /// Windows' privacy settings write when online speech recognition is
    /// switched. Null off Windows or when the key cannot be read.
    /// </summary>
    public static bool? OnlineSpeechOn()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Speech_OneCore\Settings\OnlineSpeechPrivacy");
            // Only an int value of 1 counts as on. A missing key or any other value gives false;
            // null comes only off Windows or when reading throws.
            return key?.GetValue("HasAccepted") is int accepted && accepted == 1;
        }
        catch { return null; }
    }

    /// <summary>
    /// Open Voice Access from the system folder, when it is there. Returns
    /// whether the program was told to open.
    /// </summary>
    public static bool StartVoiceAccess()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            var exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "VoiceAccess.exe");
            if (!File.Exists(exe)) return false;
            // Shell execute starts it the way Explorer would. True means it was started, not that
            // it is still running.
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }
    /// <summary>
    /// Open one page of Windows' own Settings by its ms-settings: address.
    /// Returns whether Windows was asked to open it.
    /// </summary>
    public static bool OpenSettings(string page)
    {
        if (!OperatingSystem.IsWindows()) return false;
        // The page is appended as given: "speech" becomes "ms-settings:speech".
        try { Process.Start(new ProcessStartInfo("ms-settings:" + page) { UseShellExecute = true }); return true; }
        catch { return false; }
    }

    private const byte VK_LWIN = 0x5B, VK_H = 0x48;
    private const uint KEYEVENTF_KEYUP = 2;

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

    /// <summary>
    /// Start Windows' voice typing in the document by sending the Win+H chord.
    /// Returns whether the keystroke was sent.
    /// </summary>
    public static bool Open()
    {
        if (!IsAvailable) return false;
        try
        {
            // Windows key down, H down, H up, Windows key up: the Windows key stays held while H
            // is pressed, so the input is seen as one chord. Keystrokes go to whichever window has
            // focus, and keybd_event reports nothing back, so true only means no exception was
            // thrown.
            keybd_event(VK_LWIN, 0, 0, UIntPtr.Zero);
            keybd_event(VK_H, 0, 0, UIntPtr.Zero);
            keybd_event(VK_H, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
            keybd_event(VK_LWIN, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
            return true;
        }
        catch { return false; }
    }
}
