namespace BatteryAnalyzer.Gui
{
    // The picture above a message. Battery is first so a new MessageSpec shows it by default.
    internal enum MessageIcon
    {
        Battery,
        Busy,
        Desktop,
        Ups,
        FileProblem
    }
}
