// Stand-in for the MAUI platform host: reads commands from standard input, one a line, and prints what each does.
namespace MauiHost
{
    public static class Program
    {
        public static void Main()
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            using var host = new Host();
            Console.WriteLine("FlowController is running. Commands: screen, tap, doubletap, back, enter, pick, slide, item, check, answer, plot, drag, wifi, bluetooth, wait, quit.");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line == "quit" || line == "exit")
                {
                    break;
                }
                Console.WriteLine("> " + line);
                var output = host.Run(line);
                if (output.Length > 0)
                {
                    Console.WriteLine(output);
                }
            }
        }
    }
}
