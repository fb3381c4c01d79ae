/*
 * Tests WircCom end to end against the pseudo-terminal device, checking both the values WircCom
 * caches and what the device stored or acknowledged. xUnit builds a new instance for each test, so
 * each test gets its own device, port and WircCom, and Dispose closes the port before the device.
 * On the WircCom side nothing happens except inside Poll, which calls HandleCom, while the device
 * answers on its own listening thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using ElsaBex;
using Stubs;
using Xunit;

namespace Tests
{
   // WircCom over the stand-in device's pseudo-terminal; the process needs
   // stubs/ptymodem.so preloaded (see README).
   public class WircComTests : IDisposable
   {
      /// <summary>
      /// Field initializers run before the constructor, so the device's pseudo-terminal and
      /// PortName exist before WircCom is built.
      /// </summary>
      private readonly WircDevice device = new WircDevice();
      private readonly SerialPort port = new SerialPort();
      private readonly WircCom wirc;

      public WircComTests()
      {
         wirc = new WircCom(port);
      }

      public void Dispose()
      {
         wirc.ClosePort();
         device.Dispose();
      }

      // HandleCom every 10 ms until done, or a few seconds have passed
      private bool Poll(Func<bool> done)
      {
         var watch = Stopwatch.StartNew();
         while (!done() && watch.ElapsedMilliseconds < 3000)
         {
            wirc.HandleCom();
            Thread.Sleep(10);
         }
         return done();
      }

      private void Connect()
      {
         Assert.Equal(0, wirc.OpenPort(device.PortName, 115200, false));
         // OpenPort returning 0 only means the port opened; connected turns true later, inside
         // HandleCom.
         Assert.True(Poll(() => wirc.connected));
      }

      [Fact]
      public void ConnectReadsTheDeviceParameters()
      {
         int statusEvents = 0;
         var received = new HashSet<WircParameters>();
         wirc.NewConnectionSts += () => statusEvents++;
         wirc.NewParameters += (sender, param) => received.Add(param);
         Connect();
         Assert.Equal(1, statusEvents);
         // The set counts distinct parameters, so a repeated answer cannot reach 5 early; the
         // expected values are the ones the device constructor puts in Params.
         Assert.True(Poll(() => received.Count == 5));
         Assert.Equal(2, wirc.deviceInfo.hwVersion);
         Assert.Equal(0x0105, wirc.deviceInfo.fwVersion);
         Assert.Equal(20261210u, wirc.deviceInfo.serialNumber);
         Assert.Equal(wirc.RADIO_LOC_EUROPE, wirc.radioInfo.radioLoc);
         Assert.Equal(-25, wirc.radioInfo.frequOffset);
         // The device sends status 0x03, so these two flags together must equal 0x03.
         Assert.Equal(WircCom.PWR_STS_POWER_ON_FLAG | WircCom.PWR_STS_USB_POWER_FLAG, wirc.paramPwrSts);
         Assert.Equal(87, wirc.paramPwrSoc);
         Assert.True(wirc.paramBuzzerOn);
         Assert.Equal(300, wirc.paramInputLockTime);
      }

      [Fact]
      public void ReadParameterBringsTheRadioChannel()
      {
         Connect();
         wirc.readParameter(WircParameters.RadioChn);
         Assert.True(Poll(() => wirc.paramRadioChn == 7));
      }

      [Fact]
      public void SetBuzzerCtrlChangesTheDevice()
      {
         Connect();
         // Waiting for the connect-time value first means the later off can only come from the
         // write.
         Assert.True(Poll(() => wirc.paramBuzzerOn));
         wirc.setBuzzerCtrl(false);
         Assert.True(Poll(() => device.Params[0x0B][0] == 0));
         wirc.readParameter(WircParameters.BuzzerCtrl);
         Assert.True(Poll(() => !wirc.paramBuzzerOn));
      }

      // 0x1010 holds DLE twice: escaped and unescaped on both sides
      [Fact]
      public void SetInputLockTimeWithDleBytesGoesBothWays()
      {
         Connect();
         Assert.True(Poll(() => wirc.paramInputLockTime == 300));
         // The device reads the value back with BitConverter, and both of its bytes are 0x10
         // whatever the byte order.
         wirc.setInputLockTime(0x1010);
         Assert.True(Poll(() => BitConverter.ToUInt16(device.Params[0x0A]) == 0x1010));
         wirc.readParameter(WircParameters.InputLockTime);
         Assert.True(Poll(() => wirc.paramInputLockTime == 0x1010));
      }

      // the second text shorter than the first: each event carries its own text only
      [Fact]
      public void EachDeviceLogTextArrivesAloneThroughNewLog()
      {
         var logs = new List<string>();
         wirc.NewLog += (sender, text) => logs.Add(text);
         Connect();
         device.Log("a longer first message");
         Assert.True(Poll(() => logs.Count == 1));
         device.Log("hi");
         Assert.True(Poll(() => logs.Count == 2));
         Assert.Equal(["a longer first message\r\n", "hi\r\n"], logs);
      }

      [Fact]
      public void RadioTestReportArrivesThroughRadioTestEvent()
      {
         string report = null;
         wirc.RadioTestEvent += (sender, text) => report = text;
         Connect();
         // Sequence 0 asks for no acknowledgement; the report arrives as the channel, a space, the
         // value and CRLF.
         device.RadioTest(5, 1234);
         Assert.True(Poll(() => report != null));
         Assert.Equal("5 1234\r\n", report);
         // sequence number 16 is DLE: the acknowledgement must escape it
         device.RadioTest(6, 4321, 16);
         Assert.True(Poll(() => report == "6 4321\r\n"));
         // The device records 16 only if the acknowledgement frame it receives still carries that
         // sequence number after undoubling.
         Assert.True(Poll(() => device.Acknowledged.Contains((byte)16)));
      }

      [Fact]
      public void ClosePortDisconnectsAndOpenPortConnectsAgain()
      {
         Connect();
         int statusEvents = 0;
         // Subscribed after Connect, so only the close is counted; ClosePort reports it at once,
         // without HandleCom.
         wirc.NewConnectionSts += () => statusEvents++;
         wirc.ClosePort();
         Assert.False(wirc.connected);
         Assert.False(port.IsOpen);
         Assert.Equal(1, statusEvents);
         Connect();
      }

      // more than the 31 frames the sending queue holds
      [Fact]
      public void ReadsAfterSetInputLockTimeAreAllAnswered()
      {
         int powerAnswers = 0;
         wirc.NewParameters += (sender, param) => powerAnswers += param == WircParameters.Power ? 1 : 0;
         Connect();
         Assert.True(Poll(() => powerAnswers == 1));
         wirc.setInputLockTime(500);
         // Forty reads follow one another, each awaited before the next. The count starts at 2
         // because the connect-time read already gave 1.
         for (int i = 2; i <= 41; i++)
         {
            wirc.readParameter(WircParameters.Power);
            Assert.True(Poll(() => powerAnswers == i));
         }
      }

      [Fact]
      public void OpenPortReportsAMissingNameOrPort()
      {
         Assert.Equal(-2, wirc.OpenPort("", 115200, false));
         Assert.Equal(-1, wirc.OpenPort("/dev/nonexistent0", 115200, false));
      }

      [Fact]
      public void OtherProtocolVersionClosesThePort()
      {
         // Set before OpenPort, so the connect handshake sees version 2. OpenPort still returns 0,
         // and the port is closed later, during a poll.
         device.Params[0x01] = [2];
         Assert.Equal(0, wirc.OpenPort(device.PortName, 115200, false));
         Assert.True(Poll(() => !port.IsOpen));
         Assert.False(wirc.connected);
      }
   }
}
