namespace TorsaLio.Editing;

/// <summary>
/// The decision behind the window a launch opens with: whether to ask about recovering the documents waiting from a crash
/// (not when a file was named at launch), whether to show the start window (likewise), and whether to show the recovery bar
/// (whenever documents are waiting).
/// </summary>
public readonly record struct StartupPlan(bool AskRecovery, bool ShowDoor, bool ShowRecoveryBar)
{
    public static StartupPlan For(bool fileNamed, bool doorOn, int waiting)
    {
        bool any = waiting > 0;
        // Example: a named file with two documents waiting shows only the recovery bar, neither
        // the question nor the start window.
        return new StartupPlan(AskRecovery: any && !fileNamed, ShowDoor: doorOn && !fileNamed, ShowRecoveryBar: any);
    }
}
