using System;

namespace dotnetfx20_msg
{
    /// <summary>
    /// dotnetfx20-msg.exe: run by dotnetfx20-install.cmd inside the booted WinPE, once the .NET
    /// Framework 2.0 files are set up. That it runs at all shows that the runtime works.
    /// </summary>
    static class dotnetfx20_msg
    {
        public static void Main()
        {
            Console.WriteLine("The .NET Framework is ready to use (Runtime Version " + Environment.Version.ToString() + ").");
        }
    }
}
