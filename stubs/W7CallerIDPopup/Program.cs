// Stand-in for W7CallerIDPopup.exe, the popup program that a "(Speak)" receiver starts: another
// program, not part of this one. It records the arguments it was started with, one start a line,
// tab-separated, in W7CallerIDPopup.txt beside itself.
using System;
using System.IO;

namespace W7CallerIDPopup
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "W7CallerIDPopup.txt"), string.Join("\t", args) + Environment.NewLine);
        }
    }
}
