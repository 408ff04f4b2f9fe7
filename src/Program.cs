/*
 * Drives a serial instrument on COM4 at 9600 baud and logs each LF-terminated line it sends back.
 * Main opens the port with CTDPortDataReceived attached, then calls sendCommand to drive the Mode
 * and DR lines and to start a timer. sendCommand either writes CR-terminated text commands with
 * fixed sleeps between them, or starts one of three timer state machines that share timerState,
 * SBE41Timer and the port. While those state machines hold pin 7 as an output, the port is closed,
 * so serial traffic can only flow between pulse sequences. parse extracts the field that starts at
 * the first space in a zero-terminated byte buffer and converts it to a double.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using GHI.Premium.Hardware;

namespace SBE41Gen2
{
    public class Program
    {
        /// <summary>
        /// The ports are shared by the serial handler, the command sequences and the timer
        /// callbacks. Each Torvono callback closes this port for a while, so a write made during
        /// that window has no open port to go to.
        /// </summary>
        private static SerialPort SBE41Port = new SerialPort("COM4", 9600, Parity.None, 8, StopBits.One);
        /// <summary>
        /// Created by the HWCommand cases of sendCommand. The Torvono callbacks reschedule it with
        /// Change, so it must be assigned before their first step runs.
        /// </summary>
        private static Timer SBE41Timer = null;
        /// <summary>
        /// Mark and Space name the line levels (true and false) written to Mode, DR and the TX pin
        /// by the state machines.
        /// </summary>
        private static readonly bool Mark = true;
        private static readonly bool Space = false;
        /// <summary>
        /// DR starts low and Mode starts high, which matches the levels exitCommandMode sets.
        /// </summary>
        private static OutputPort DR = new OutputPort((Cpu.Pin)32, false);
        private static OutputPort Mode = new OutputPort((Cpu.Pin)37, true);
        /// <summary>
        /// Holds pin 7 only between step 0 and step 4 of a state machine, and is disposed before
        /// the port is reopened.
        /// </summary>
        private static OutputPort serialTX;
        private static byte[] pressureBytes = new byte[16];
        private static byte[] portReadBytes = new byte[32];
        private static byte[] messageBytes = new byte[4096];
        private static byte[] header = Encoding.UTF8.GetBytes("CTD ");
        private static byte[] message = new byte[256];
        private static byte space = 32;
        private static byte LF = 10;
        /// <summary>
        /// STX and ETX both equal LF. The receive handler splits lines on LF directly.
        /// </summary>
        private static byte STX = LF;
        /// <summary>
        /// parse starts the field copy at the first byte equal to this token, a space (32).
        /// </summary>
        private static byte token = space;
        /// <summary>
        /// Counts completed LF-terminated lines from the receive handler. It is printed next to
        /// each command so logged sends can be lined up with replies.
        /// </summary>
        private static int messageNum = 0;
        /// <summary>
        /// This is the step counter shared by TorvonoPOnly, TorvonoPT and TorvonoPTS. Only one
        /// of them should drive SBE41Timer at a time, or they will advance each other's steps.
        /// </summary>
        private static int timerState = 0;
        private static object SBE41Lock = new object();
        /// <summary>
        /// Shared by CTDPortDataReceived and parse as a scratch buffer, so its contents last only
        /// until the next use by either.
        /// </summary>
        private static StringBuilder sbTemp = new StringBuilder(256);
        private static StringBuilder sbInArray = new StringBuilder(64);
        private static StringBuilder crlf = new StringBuilder("\r\n");
        /// <summary>
        /// Each command ends in a single CR. sendCommand sends Length bytes, which equals the UTF-8
        /// byte count only because these strings are ASCII.
        /// </summary>
        private static StringBuilder startProfile0 = new StringBuilder("startprofile0\r");
        private static StringBuilder stopProfile = new StringBuilder("stopprofile\r");
        private static StringBuilder pts = new StringBuilder("pts\r");
        private static StringBuilder fp = new StringBuilder("fp\r");
        private static StringBuilder powerDown = new StringBuilder("qsr\r");
        private static StringBuilder pcutoff1 = new StringBuilder("pcutoff=1\r");
        private static StringBuilder tswait2 = new StringBuilder("tswait=2\r");
        private static StringBuilder slp = new StringBuilder("slp\r");
        private static StringBuilder outputptsNo = new StringBuilder("outputpts=n\r");
        private static StringBuilder outputptsYes = new StringBuilder("outputpts=y\r");
        private static StringBuilder ds = new StringBuilder("ds\r");
        private static StringBuilder dd = new StringBuilder("dd\r");
        private static StringBuilder prange = new StringBuilder("prange\r");
        /// <summary>
        /// Also sets the state-machine cycle: step 4 waits SBE41SamplePeriod - 400 ms, so changing
        /// this changes the idle gap between pulse sequences.
        /// </summary>
        private static int SBE41SamplePeriod = 5000;
        private static byte ETX = LF;
        /// <summary>
        /// Set at the start of each receive event to the bytes waiting, and used as both the read
        /// count and the copy-loop bound.
        /// </summary>
        private static int CTDPortBytesToRead = 0;
        /// <summary>
        /// Write position in CTDPortInBytes for the current line. It carries over between receive
        /// events until an LF resets it to 0.
        /// </summary>
        private static int CTDPortInBytesIndex = 0;
        /// <summary>
        /// CTDPortReadBytes holds one event's raw read. CTDPortInBytes builds up the current line
        /// across events.
        /// </summary>
        private static byte[] CTDPortReadBytes = new byte[4096];
        private static byte[] CTDPortInBytes = new byte[4096];
        private static byte[] CTDMessageBytes = new byte[4096];
        private static double parsedPressure = double.NaN;
        private static int inArrayLength = 0;
        private static int pressureBytesIndex = 0;
        private static byte CR = 13;
        private static byte comma = 44;

        public static void Main()
        {
            Debug.Print("Program Started\r\n");
            Utility.SetLocalTime(RealTimeClock.GetTime()); //Set the system time to be the same as the RTC.

            Array.Clear(messageBytes, 0, messageBytes.Length);
            Array.Clear(portReadBytes, 0, portReadBytes.Length);

            // The handler is attached before Open so the first unsolicited line from the
            // instrument is not missed.
            SBE41Port.DataReceived += new SerialDataReceivedEventHandler(CTDPortDataReceived);
            SBE41Port.ReadTimeout = 8000;
            // A 20 ms write timeout keeps a blocked write short. At 9600 baud one byte takes about
            // 1 ms, so the short commands here fit within it.
            SBE41Port.WriteTimeout = 20;
            SBE41Port.Open();

            Debug.Print("Waiting for random first message from CTD");
            // The 10 s waits give the instrument time to send its first message and then to settle
            // after the mode-line change, before the timer starts.
            Thread.Sleep(10000);
            sendCommand("exitCommand");
            Thread.Sleep(10000);
            // Starts the TorvonoPT state machine. Its first step fires 500 ms later and closes the
            // port.
            sendCommand("HWCommand");

            // Main blocks here for 20 s while the timer and the receive handler run on their own
            // threads.
            Thread.Sleep(20000);

        }

        /// <summary>
        /// Sets Mode high, then 100 ms later DR low, and waits 1 s. These are the opposite levels,
        /// in the same order, to setCommandMode.
        /// </summary>
        private static void exitCommandMode()
        {
            Debug.Print("Setting Exit Command Mode");
            Debug.Print("Message Number = " + messageNum);
            Mode.Write(true);
            Thread.Sleep(100);
            DR.Write(false);
            Thread.Sleep(1000);

        }

        /// <summary>
        /// Every text-command case in sendCommand calls this first. It drives Mode low, then DR
        /// high, waits 1 s, and sends three wake-up writes one second apart, so it blocks for about
        /// 4.1 s.
        /// </summary>
        private static void setCommandMode()
        {
            Debug.Print("Setting Command Mode");
            Mode.Write(false);
            Thread.Sleep(100);
            DR.Write(true);
            Thread.Sleep(1000);
            for (int i = 0; i < 3; i++)
            {

                // The count of 1 sends only the first byte of the two-byte array.
                SBE41Port.Write(Encoding.UTF8.GetBytes("\r\n"), 0, 1);
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Selects a sequence by exact string match. A string matching no case does nothing. Every
        /// text case blocks the caller for the sum of its sleeps, and the timer cases return at
        /// once.
        /// </summary>
        static void sendCommand(string command)
        {
            switch (command)
            {
                case "ds":
                    setCommandMode();
                    Debug.Print("Sending ds command");
                    Debug.Print("Message Number = " + messageNum);
                    SBE41Port.Write(Encoding.UTF8.GetBytes(ds.ToString()), 0, ds.Length);
                    Thread.Sleep(2000);
                    break;
                case "pcutoff1":
                    setCommandMode();
                    Debug.Print("Sending pcutoff1 command");
                    Debug.Print("Message Number = " + messageNum);
                    SBE41Port.Write(Encoding.UTF8.GetBytes(pcutoff1.ToString()), 0, pcutoff1.Length);
                    Thread.Sleep(2000);
                    break;
                case "outputptsNo":
                    setCommandMode();
                    Debug.Print("Sending outputptsNo command");
                    Debug.Print("Message Number = " + messageNum);
                    SBE41Port.Write(Encoding.UTF8.GetBytes(outputptsNo.ToString()), 0, outputptsNo.Length);
                    Thread.Sleep(10000);
                    break;
                // Sends pcutoff=1, outputpts=y and startprofile0, records for 200 s, then sends
                // stopprofile and dd. With setCommandMode this blocks for about 4.1 + 2 + 2 + 200
                // + 5 + 10 = 223 s.
                case "startProfile0":
                    setCommandMode();
                    Debug.Print("Sending pcutoff1 command");
                    Debug.Print("Message Number = " + messageNum);
                    SBE41Port.Write(Encoding.UTF8.GetBytes(pcutoff1.ToString()), 0, pcutoff1.Length);
                    Thread.Sleep(2000);
                    Debug.Print("Sending outputptsYes command");
                    Debug.Print("Message Number = " + messageNum);
                    SBE41Port.Write(Encoding.UTF8.GetBytes(outputptsYes.ToString()), 0, outputptsYes.Length);
                    Thread.Sleep(2000);
                    Debug.Print("Sending startProfile0 command");
                    Debug.Print("Message Number = " + messageNum);
                    SBE41Port.Write(Encoding.UTF8.GetBytes(startProfile0.ToString()), 0, startProfile0.Length);
                    //collect 200 seconds of ctd data
                    Thread.Sleep(200000);
                    Debug.Print("Sending stopProfile command");
                    Debug.Print("Message Number = " + messageNum);
                    SBE41Port.Write(Encoding.UTF8.GetBytes(stopProfile.ToString()), 0, stopProfile.Length);
                    Thread.Sleep(5000);
                    Debug.Print("Sending dd command");
                    Debug.Print("Message Number = " + messageNum);
                    SBE41Port.Write(Encoding.UTF8.GetBytes(dd.ToString()), 0, dd.Length);
                    Thread.Sleep(10000);
                    break;
                case "slp":
                    setCommandMode();
                    // Sends slp twice, 10 s apart, so this case blocks for about 20 s after the
                    // mode setup.
                    for (int i = 0; i < 2; i++)
                    {
                        Debug.Print("Sending slp command");
                        Debug.Print("Message Number = " + messageNum);
                        SBE41Port.Write(Encoding.UTF8.GetBytes(slp.ToString()), 0, slp.Length);
                        Thread.Sleep(10000);
                    }
                    break;
                case "fp":
                    setCommandMode();
                    for (int i = 0; i < 5; i++)
                    {
                        Debug.Print("Sending fp command");
                        Debug.Print("Message Number = " + messageNum);
                        SBE41Port.Write(Encoding.UTF8.GetBytes(fp.ToString()), 0, fp.Length);
                        Thread.Sleep(5000);
                    }
                    break;
                case "pts":
                    setCommandMode();
                    // Five pts requests 20 s apart keep the caller blocked for 100 s after the
                    // mode setup.
                    for (int i = 0; i < 5; i++)
                    {
                        Debug.Print("Sending pts command: " + pts);
                        Debug.Print("Message Number = " + messageNum);
                        SBE41Port.Write(Encoding.UTF8.GetBytes(pts.ToString()), 0, pts.Length);
                        Thread.Sleep(20000);
                    }
              break;
                case "exitCommand":
                    exitCommandMode();
                    break;
                // The timer is created with a 500 ms start and a period of SBE41SamplePeriod.
                // After the first step, each callback switches it to single-shot with Change(n,
                // 0).
                case "HWCommand":
                    Debug.Print("Starting Torvono's PT sequence");
                    SBE41Timer = new Timer(new TimerCallback(TorvonoPT), null, 500, SBE41SamplePeriod);

                    break;
                case "HWCommandPOnly":
                    Debug.Print("Starting Torvono's P only sequence");
                    SBE41Timer = new Timer(new TimerCallback(TorvonoPOnly), null, 500, SBE41SamplePeriod);

                    break;
                case "HWCommandPTS":
                    Debug.Print("Starting Torvono's PTS sequence");
                    SBE41Timer = new Timer(new TimerCallback(TorvonoPTS), null, 500, SBE41SamplePeriod);

                    break;
            }
        }

        /// <summary>
        /// Builds lines from incoming bytes. When an LF arrives it logs the line without its last
        /// two bytes, increments messageNum and starts a new line.
        /// </summary>
        static void CTDPortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {

            CTDPortBytesToRead = SBE41Port.BytesToRead;
            try
            {
                SBE41Port.Read(CTDPortReadBytes, 0, CTDPortBytesToRead);
            }
            catch
            {
                Debug.Print("CTD Read Exception");
                // Nothing was read, so the buffer still holds the last event's bytes.
                return;
            }

            for (int i = 0; i < CTDPortBytesToRead; ++i)
            {

                // Copies the byte into the line buffer before testing it, so the LF itself lands
                // at CTDPortInBytesIndex.
                CTDPortInBytes[CTDPortInBytesIndex] = CTDPortReadBytes[i];

                // sbTemp gets just this one character. It is overwritten by the line text when an
                // LF arrives.
                sbTemp.Clear();
                sbTemp.Append(Encoding.UTF8.GetChars(CTDPortReadBytes, i, 1));

                if (CTDPortInBytes[CTDPortInBytesIndex] == LF)
                {

                    //reset sbTemp
                    sbTemp.Clear();
                    // With a count of index - 1, the byte just before the LF is dropped. For
                    // "12.3\r\n" the LF sits at index 5, and 4 bytes give "12.3" without the CR.
                    sbTemp.Append(Encoding.UTF8.GetChars(CTDPortInBytes, 0, CTDPortInBytesIndex-1));

                    Debug.Print("Message Number = " + messageNum + "  SBE41 Message = " + sbTemp + "\r\n");
                    messageNum++;
                    CTDPortInBytesIndex = 0;
                    // Clearing the whole buffer lets the next line start from zeros, not from the
                    // previous line's bytes.
                    Array.Clear(CTDPortInBytes, 0, CTDPortInBytes.Length);

                }

                else
                    CTDPortInBytesIndex++;
            }

        }

        /// <summary>
        /// This takes the same steps as TorvonoPT, except that the TX pin is held at Space and is
        /// not written in step 1.
        /// </summary>
        private static void TorvonoPOnly(object state)
        {

            switch (timerState)
            {
                case 0:
                    // Step 0 runs when the 5000 ms cycle begins. Each later step is a one-shot
                    // Change, so if a step is missed the state machine stops.
                    SBE41Port.Close();
                    serialTX = new OutputPort((Cpu.Pin)7, Space);
                    Mode.Write(Mark);
                    timerState = 1;
                    SBE41Timer.Change(100, 0);
                    break;
                case 1:
                    DR.Write(Mark);
                    timerState = 2;
                    SBE41Timer.Change(50, 0);
                    break;
                case 2:
                    DR.Write(Space);
                    timerState = 3;
                    SBE41Timer.Change(50, 0);
                    break;
                case 3:
                    Mode.Write(Space);
                    timerState = 4;
                    SBE41Timer.Change(200, 0);
                    break;
                case 4:
                    serialTX.Dispose();
                    SBE41Port.Open();
                    timerState = 0;
                    // timerState is set back to 0 before the reschedule, so the next firing starts
                    // a new cycle at step 0.
                    SBE41Timer.Change(SBE41SamplePeriod - 400, 0);
                    break;
            }
        }

        /// <summary>
        /// This is a timer state machine that triggers a sample by using the serial TX pin as a
        /// GPIO. The port must be closed before pin 7 can be taken as an OutputPort, and that
        /// OutputPort must be disposed before the port is reopened. Each Change(n, 0) runs the
        /// next step once, n ms later. With a 5000 ms period, the steps take 100 + 50 + 50 + 200 =
        /// 400 ms, and the last step waits 4600 ms.
        /// </summary>
        private static void TorvonoPT(object state)
        {
            switch (timerState)
            {
                case 0:
                    SBE41Port.Close();
                    serialTX = new OutputPort((Cpu.Pin)7, Mark);
                    Mode.Write(Mark);
                    timerState = 1;
                    SBE41Timer.Change(100, 0);
                    break;
                case 1:
                    // Pin 7 was already claimed at Mark in step 0, so this write keeps TX at Mark
                    // while DR pulses.
                    serialTX.Write(Mark);
                    timerState = 2;
                    DR.Write(Mark);
                    SBE41Timer.Change(50, 0);
                    break;
                case 2:
                    DR.Write(Space);
                    timerState = 3;
                    SBE41Timer.Change(50, 0);
                    break;
                case 3:
                    // Mode goes back to Space only after the 50 ms DR pulse has finished, so the
                    // DR pulse happens entirely while Mode is at Mark.
                    Mode.Write(Space);
                    timerState = 4;
                    SBE41Timer.Change(200, 0);
                    break;
                case 4:
                    serialTX.Dispose();
                    SBE41Port.Open();
                    timerState = 0;
                    SBE41Timer.Change(SBE41SamplePeriod - 400, 0);
                    break;
            }
        }

        /// <summary>
        /// Follows the same five steps as TorvonoPOnly, with TX held at Space, but holds DR at
        /// Space for 500 ms instead of 50 ms before Mode drops. The active steps take 100 + 50 +
        /// 500 + 200 = 850 ms, and step 4 still waits SBE41SamplePeriod - 400, so one cycle spans
        /// 850 + 4600 = 5450 ms with the default period.
        /// </summary>
        private static void TorvonoPTS(object state)
        {

            switch (timerState)
            {
                case 0:
                    SBE41Port.Close();
                    serialTX = new OutputPort((Cpu.Pin)7, Space);
                    Mode.Write(Mark);
                    timerState = 1;
                    SBE41Timer.Change(100, 0);
                    break;
                case 1:
                    timerState = 2;
                    DR.Write(Mark);
                    SBE41Timer.Change(50, 0);
                    break;
                case 2:
                    DR.Write(Space);
                    timerState = 3;
                    SBE41Timer.Change(500, 0);
                    break;
                case 3:
                    Mode.Write(Space);
                    timerState = 4;
                    SBE41Timer.Change(200, 0);
                    break;
                case 4:
                    serialTX.Dispose();
                    SBE41Port.Open();
                    timerState = 0;
                    SBE41Timer.Change(SBE41SamplePeriod - 400, 0);
                    break;
            }
        }

        /// <summary>
        /// Finds the first zero byte to get the data length, and the first space to get the field
        /// start. It copies bytes from that space until a CR or a comma, parses them with
        /// Double.Parse, and returns the result. The result is also stored in parsedPressure.
        /// </summary>
        public static double parse(byte[] inArray)
        {

            int pos = 0; //Used to identify the location of the token

            // The first 0x00 marks the end of the data, so inArray must be zero-filled after its
            // content.
            inArrayLength = Array.IndexOf(inArray, (byte)0x00);
            // pos starts on the space itself, so the copied text keeps that leading space.
            pos = Array.IndexOf(inArray, token);

            // Start from an empty field even when an earlier call threw before the clearing below.
            Array.Clear(pressureBytes, 0, pressureBytes.Length);
            pressureBytesIndex = 0;

            // For "P 12.34,5\r" followed by zeros: pos starts at 1, and bytes 1 to 6 (" 12.34")
            // are copied before the comma at index 7 ends the loop.
            for (; inArray[pos] != CR && inArray[pos] != comma && pos < inArrayLength; pos++)
            {

                pressureBytes[pressureBytesIndex] = inArray[pos];
                pressureBytesIndex++;

            }

            sbTemp.Clear();
            // All 16 bytes of pressureBytes are converted, including the zero bytes after the
            // copied field.
            sbTemp.Append(Encoding.UTF8.GetChars(pressureBytes));
            parsedPressure = Double.Parse(sbTemp.ToString());

            //Clear the pressureBytes array
            Array.Clear(pressureBytes, 0, pressureBytes.Length);
            //Clear the pressureBytesIndex counter
            pressureBytesIndex = 0;

            return parsedPressure;
        }
    }

}
