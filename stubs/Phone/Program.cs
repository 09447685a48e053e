// The phone stand-in's console: `dotnet run --project stubs/Phone -- [--data DIR] [--settings FILE]`.
// Prints the screen after each command; type `help` for the commands.
using System;
using System.IO;

namespace Phone
{
    static class Program
    {
        static int Main(string[] args)
        {
            string data = Path.Combine(Directory.GetCurrentDirectory(), "phone-data");
            string settings = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--data")
                    data = args[i + 1];
                else if (args[i] == "--settings")
                    settings = args[i + 1];
            }
            var phone = Phone.Start(data, PhoneSettings.Load(settings));
            Console.WriteLine($"phone on, data in {phone.DataFolder}");
            Console.Write(phone.Screen);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    Console.Write(phone.Do(line == "help" ? "?" : line));
                }
                catch (Exception e)
                {
                    Console.WriteLine("phone: " + (e.InnerException ?? e).Message);
                    Console.Write(phone.Screen);
                }
            }
            phone.Dispose();
            return 0;
        }
    }
}
