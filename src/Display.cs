namespace TellaNex;

public static class Display
{
    public static List<MonitorMode> Monitors() => throw new NotImplementedException();
}
