// Stand-in for the GHI board's .NET Micro Framework libraries (Microsoft.SPOT, Microsoft.SPOT.Hardware,
// GHI.Premium.Hardware). The board is a device: these classes only let the program run on this machine,
// printing each pin level to standard output instead of driving a pin.
using System;
using System.Resources;

namespace Microsoft.SPOT
{
    public static class Debug
    {
        public static void Print(string text)
        {
            Console.WriteLine(text);
        }
    }

    public class ResourceUtility : Attribute
    {
        public enum AccessSpecifier { Internal }

        public ResourceUtility(AccessSpecifier access)
        {
        }

        public static object GetObject(ResourceManager manager, Enum id)
        {
            return manager.GetObject(id.ToString());
        }
    }
}

namespace Microsoft.SPOT.Hardware
{
    public static class Cpu
    {
        public enum Pin { }
    }

    /// <summary>A pin driven as an output: each level set is printed instead.</summary>
    public class OutputPort : IDisposable
    {
        private readonly Cpu.Pin pin;

        public OutputPort(Cpu.Pin pin, bool initialState)
        {
            this.pin = pin;
            Write(initialState);
        }

        public void Write(bool state)
        {
            Console.WriteLine("Pin " + (int)pin + " = " + state);
        }

        /// <summary>Releases the pin; the stand-in holds nothing for it.</summary>
        public void Dispose()
        {
        }
    }

    public static class Utility
    {
        /// <summary>Prints the time that the board's clock is set to. This machine's clock is never changed.</summary>
        public static void SetLocalTime(DateTime time)
        {
            Console.WriteLine("Local time set to " + time.ToString("yyyy-MM-dd HH:mm:ss"));
        }
    }
}

namespace GHI.Premium.Hardware
{
    public static class RealTimeClock
    {
        public static DateTime GetTime()
        {
            return DateTime.Now;
        }
    }
}
