// Stand-in for the WIRC device, which isn't here: it opens a pseudo-terminal
// pair, prints the slave's path, and speaks ZalveVia.Uart's framing from the
// device's side on the master, answering from the device state it keeps.
// Typed commands: "log TEXT" and "radiotest CHN VALUE [SEQ]"; it ends at end of input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Stubs
{
   public class WircDevice : IDisposable
   {
      private const byte DLE = 0x10, STX = 0x02, ETX = 0x03;
      private const byte SIGNAL_ACK_REQ = 0x01, SIGNAL_ACK = 0x10, SIGNAL_ACK_WDATA = 0x30;
      private const byte MSGID_PARAM_WR = 0x02, MSGID_PARAM_RD = 0x03, MSGID_PARAM = 0x04, MSGID_RADIO_TEST = 0x84;
      private const byte PARAMID_INPUT_LOCKTIME = 0x0A, PARAMID_BUZZER_CTRL = 0x0B;
      private const int O_RDWR = 2, O_NOCTTY = 0x100, TCSANOW = 0, EINTR = 4;

      // parameter id -> value bytes, as the device sends them after [0x04, id]
      public readonly ConcurrentDictionary<byte, byte[]> Params = new ConcurrentDictionary<byte, byte[]>();
      public string PortName { get; private set; }
      // sequence numbers of the acknowledgements received
      public readonly ConcurrentBag<byte> Acknowledged = new ConcurrentBag<byte>();

      private readonly int master, slave;
      private readonly byte[] inBuf = new byte[256];
      private readonly object writeLock = new object();
      private int inLen, inPos;

      public WircDevice()
      {
         Params[0x01] = [1]; // protocol version
         Params[0x02] = [2, .. BitConverter.GetBytes((UInt16)0x0105), .. BitConverter.GetBytes(20261210u)]; // hw, fw, serial
         Params[0x05] = [0, .. BitConverter.GetBytes((Int16)(-25))]; // RADIO_LOC_EUROPE, frequency offset
         Params[0x04] = [0x03, 87]; // power on and USB power, 87 % charge
         Params[PARAMID_BUZZER_CTRL] = [1];
         Params[PARAMID_INPUT_LOCKTIME] = BitConverter.GetBytes((UInt16)300);
         Params[0x0C] = [7]; // radio channel

         master = posix_openpt(O_RDWR | O_NOCTTY);
         if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
            throw new IOException("no pseudo-terminal");
         PortName = Marshal.PtrToStringAnsi(ptsname(master));
         // kept open, so that the client's ClosePort doesn't hang up the line
         slave = open(PortName, O_RDWR | O_NOCTTY);
         byte[] termios = new byte[256];
         tcgetattr(slave, termios);
         cfmakeraw(termios);
         tcsetattr(slave, TCSANOW, termios);
         new Thread(Listen) { IsBackground = true }.Start();
      }

      public void Log(string text)
      {
         Write(Encoding.ASCII.GetBytes(text + "\r\n"));
      }

      // sequence number 0 asks no acknowledgement
      public void RadioTest(byte channel, UInt16 value, byte seq = 0)
      {
         Send(seq, seq == 0 ? (byte)0 : SIGNAL_ACK_REQ, MSGID_RADIO_TEST, 0, (byte)value, (byte)(value >> 8), channel);
      }

      public void Dispose()
      {
         close(slave);
      }

      private int Next()
      {
         if (inPos == inLen)
         {
            long n;
            while ((n = read(master, inBuf, inBuf.Length)) < 0 && Marshal.GetLastPInvokeError() == EINTR) { }
            if (n <= 0) throw new EndOfStreamException();
            inLen = (int)n;
            inPos = 0;
         }
         return inBuf[inPos++];
      }

      private void Listen()
      {
         try
         {
            while (true)
            {
               if (Next() != DLE || Next() != STX) continue;
               var frame = new List<byte>(); // header and data, DLEs undoubled
               int b;
               while ((b = Next()) != DLE || (b = Next()) == DLE)
               {
                  frame.Add((byte)b);
               }
               if (b != ETX || frame.Count < 2) continue;
               byte sums = (byte)Next(), sum = (byte)Next();
               if ((sums, sum) == CheckBytes(frame)) Answer(frame.ToArray());
            }
         }
         catch (EndOfStreamException)
         {
            close(master);
         }
      }

      private void Answer(byte[] frame)
      {
         byte seq = frame[0];
         byte[] data = frame[2..];
         if (frame[1] == SIGNAL_ACK)
         {
            Console.WriteLine("acknowledgement for frame {0}", seq);
            Acknowledged.Add(seq);
            return;
         }
         bool written = data.Length >= 3 && data[0] == MSGID_PARAM_WR && (data[1] == PARAMID_BUZZER_CTRL || data[1] == PARAMID_INPUT_LOCKTIME);
         if (written)
         {
            Params[data[1]] = data[2..];
            Console.WriteLine("wrote parameter 0x{0:X2}: {1}", data[1], Convert.ToHexString(data[2..]));
         }
         if ((frame[1] & SIGNAL_ACK_REQ) == 0) return;
         if (data.Length >= 2 && data[0] == MSGID_PARAM_RD && Params.TryGetValue(data[1], out byte[] value))
         {
            Console.WriteLine("read parameter 0x{0:X2}: {1}", data[1], Convert.ToHexString(value));
            Send([seq, SIGNAL_ACK_WDATA, MSGID_PARAM, data[1], .. value]);
            return;
         }
         if (!written) Console.WriteLine("acknowledged {0}", Convert.ToHexString(data));
         Send(seq, SIGNAL_ACK);
      }

      // first the running sum of sums, then the sum, of the bytes before escaping
      private static (byte, byte) CheckBytes(IEnumerable<byte> frame)
      {
         byte sum = 0, sums = 0;
         foreach (byte b in frame)
         {
            sum += b;
            sums += sum;
         }
         return (sums, sum);
      }

      private void Send(params byte[] frame)
      {
         var bytes = new List<byte> { DLE, STX };
         foreach (byte b in frame)
         {
            bytes.Add(b);
            if (b == DLE) bytes.Add(DLE);
         }
         (byte sums, byte sum) = CheckBytes(frame);
         bytes.AddRange([DLE, ETX, sums, sum]);
         Write(bytes.ToArray());
      }

      private void Write(byte[] bytes)
      {
         lock (writeLock)
         {
            write(master, bytes, bytes.Length);
         }
      }

      public static void Main()
      {
         using var device = new WircDevice();
         Console.WriteLine(device.PortName);
         string line;
         while ((line = Console.ReadLine()) != null)
         {
            string[] words = line.Split(' ');
            if (words[0] == "log" && words.Length > 1)
               device.Log(line.Substring(4));
            else if (words[0] == "radiotest" && words.Length >= 3 && byte.TryParse(words[1], out byte channel) && UInt16.TryParse(words[2], out UInt16 value) && byte.TryParse(words.Length > 3 ? words[3] : "0", out byte seq))
               device.RadioTest(channel, value, seq);
            else
               Console.WriteLine("commands: log TEXT, radiotest CHN VALUE [SEQ]");
         }
      }

      [DllImport("libc")] private static extern int posix_openpt(int flags);
      [DllImport("libc")] private static extern int grantpt(int fd);
      [DllImport("libc")] private static extern int unlockpt(int fd);
      [DllImport("libc")] private static extern IntPtr ptsname(int fd);
      [DllImport("libc")] private static extern int open(string path, int flags);
      [DllImport("libc")] private static extern int close(int fd);
      [DllImport("libc", SetLastError = true)] private static extern long read(int fd, byte[] buf, long count);
      [DllImport("libc")] private static extern long write(int fd, byte[] buf, long count);
      [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
      [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
      [DllImport("libc")] private static extern int tcsetattr(int fd, int actions, byte[] termios);
   }
}
