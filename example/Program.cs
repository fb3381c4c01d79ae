// Drives WircCom the way a front end does: example PORT, then type
// read NAME | buzzer on|off | locktime N | close
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Threading;
using ElsaBex;

namespace Example
{
   public static class Program
   {
      /// <summary>
      /// Opens the port named by the first argument at 115200 baud, then loops on this thread: one
      /// HandleCom, every queued command, a 10 ms sleep; only a close command or an OpenPort error
      /// ends it.
      /// </summary>
      public static void Main(string[] args)
      {
         var wirc = new WircCom(new SerialPort());
         wirc.NewConnectionSts += () => Console.WriteLine("connected: {0}", wirc.connected);
         wirc.NewParameters += (sender, param) => Console.WriteLine("{0}: {1}", param, Describe(wirc, param));
         wirc.NewLog += (sender, text) => Console.Write("log: {0}", text);
         wirc.RadioTestEvent += (sender, text) => Console.Write("radio test: {0}", text);

         // With no argument the name is empty; any nonzero code ends the program before the input
         // thread starts.
         int err = wirc.OpenPort(args.Length > 0 ? args[0] : "", 115200, false);
         if (err != 0)
         {
            Console.WriteLine("OpenPort error {0}", err);
            return;
         }

         // WircCom is not thread-safe: typed commands are handed to this thread
         var commands = new BlockingCollection<string>();
         // The reader only queues lines. As a background thread it cannot keep the process alive,
         // and at end of input it queues close so the main loop closes the port and returns.
         new Thread(() =>
         {
            string line;
            while ((line = Console.ReadLine()) != null) commands.Add(line);
            commands.Add("close");
         }) { IsBackground = true }.Start();

         while (true)
         {
            wirc.HandleCom();
            while (commands.TryTake(out string command))
            {
               // Empty entries are dropped, so "buzzer   on" still splits into two words.
               string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
               if (words.Length == 1 && words[0] == "close")
               {
                  wirc.ClosePort();
                  return;
               }
               // Enum.TryParse also accepts numeric words, so "read 2" passes here as the
               // parameter with value 2, whether or not a member has that value.
               if (words.Length == 2 && words[0] == "read" && Enum.TryParse(words[1], out WircParameters param))
                  wirc.readParameter(param);
               else if (words.Length == 2 && words[0] == "buzzer" && (words[1] == "on" || words[1] == "off"))
                  wirc.setBuzzerCtrl(words[1] == "on");
               else if (words.Length == 2 && words[0] == "locktime" && UInt16.TryParse(words[1], out UInt16 lockTime))
                  wirc.setInputLockTime(lockTime);
               else
                  Console.WriteLine("commands: read {0} | buzzer on|off | locktime N | close", string.Join('|', Enum.GetNames<WircParameters>()));
            }
            Thread.Sleep(10);
         }
      }

      /// <summary>
      /// Formats the values wirc holds for the parameter just announced; RadioChn and any other
      /// value take the default branch.
      /// </summary>
      private static string Describe(WircCom wirc, WircParameters param)
      {
         switch (param)
         {
            case WircParameters.Info:
               // A firmware version of 0x0105 prints as 0x0105.
               return string.Format("hwVersion {0}, fwVersion 0x{1:X4}, serialNumber {2}", wirc.deviceInfo.hwVersion, wirc.deviceInfo.fwVersion, wirc.deviceInfo.serialNumber);
            case WircParameters.RadioInfo:
               return string.Format("radioLoc {0}, frequOffset {1}", wirc.radioInfo.radioLoc, wirc.radioInfo.frequOffset);
            case WircParameters.Power:
               return string.Format("status 0x{0:X2}, charge {1} %", wirc.paramPwrSts, wirc.paramPwrSoc);
            case WircParameters.BuzzerCtrl:
               return wirc.paramBuzzerOn ? "on" : "off";
            case WircParameters.InputLockTime:
               return wirc.paramInputLockTime.ToString();
            default:
               return wirc.paramRadioChn.ToString();
         }
      }
   }
}
