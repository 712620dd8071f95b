/*
 * A console front end for the wrapper: each board from RefreshList goes through open, send, drain
 * and close in that order, and a board that fails to open is reported by serial and skipped.
 */
using System;
using WrapperChameleon;

namespace Example
{
    /// <summary>
    /// Opens each attached board, sends each command-line argument as a command and prints the
    /// decoded replies.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            foreach (ClsChameleon cham in ClsChameleon.RefreshList())
            {
                cham.Open();
                if (!cham.IsOpen)
                {
                    Console.WriteLine("{0}: not opened", cham.Serial);
                    continue;
                }
                Console.WriteLine("{0}: driver {1:X8}, library {2:X8}", cham.Serial, cham.VersionDriver, cham.VersionLibrary);
                foreach (string cmd in args)
                    cham.Send(cmd);
                ClsChamData data;
                // Read gives null when no full line is waiting and also for an unknown or
                // malformed line, so printing stops at the first such line.
                while ((data = cham.Read()) != null)
                    Console.WriteLine("  {0} {1} = {2}", data.m_type, data.m_NumPin, data.m_Value);
                cham.Close();
            }
        }
    }
}
