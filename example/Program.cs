// The start: builds the world with the plug-in loaded, then reads commands, one a line, until input ends.
public static class Program
{
    public static void Main()
    {
        using var host = new Host(System.Console.WriteLine);
        string line;
        while ((line = System.Console.ReadLine()) != null) host.Run(line);
    }
}
