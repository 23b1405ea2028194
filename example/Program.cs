// The start: builds the scenes, then reads one command a line from standard input and prints what the screen shows
// after each. End of input quits the game as `quit` does.
using System;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            Session session = new Session();
            session.Start();
            Console.Write(session.Screen());
            string line;
            while (!session.Quit && (line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                Console.WriteLine("> " + line.Trim());
                Console.Write(session.Run(line));
            }
            if (!session.Quit) session.Run("quit");
        }
    }
}
